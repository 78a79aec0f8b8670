/*
 * Decides whether an item counts as a consumable, healing or stamina item that the Techpriest
 * class must not use. It tests the item's object name, its UI name and interact prompts, and the
 * action components on it and its children. ShouldBlock first checks an allowlist of tool
 * keywords. An allowlisted item is cleared at once only if it carries none of the consume, status
 * or stamina actions; otherwise it goes through the same checks as any other item. Those checks
 * run from component types, through status types, animation names, tag bits and affliction type
 * names, to keyword lists, and the first hit returns true. Whether the holder is a Techpriest is
 * left to callers.
 */
using System;

namespace PeakClassMod.Utils
{
    internal static class TechPriestBlocker
    {
        // Items that the Techpriest is allowed to use (allowlist).
        private static readonly string[] AllowedKeywords = new[]
        {
            "balloon", "ballon",
            "chainshooter", "launcher", "grapple", "rope", "ropespool", "corde",
            "compass", "boussole", "binoculars", "jumelles",
            "glider", "parapente", "parasol", "parachute",
            "flare", "fumigene",
            "torch", "torche", "lantern", "lanterne", "candle", "bougie",
            "piton", "backpack", "sac",
            "bugle", "trompette", "horn", "frisbee", "basketball", "ball",
            "portablestovetop", "stove", "radio",
            "passport", "guidebook"
        };

        // Drink, water and beverage keywords. Catch-all for anything with these keywords.
        private static readonly string[] DrinkAndWaterKeywords = new[]
        {
            "water", "eau", "drink", "boire", "boisson", "bottle", "bouteille", 
            "canteen", "gourde", "flask", "soda", "can", "canette", "cola", 
            "energy", "juice", "jus", "tea", "the", "coffee", "cafe", 
            "beer", "biere", "soup", "soupe", "potage", "broth", "coconut", 
            "coco", "potion", "canned", "pop"
        };

        // Food keywords.
        private static readonly string[] FoodKeywords = new[]
        {
            "food", "nourriture", "aliment", "manger", "eat", "snack", "bar",
            "energybar", "granola", "ration", "mre", "apple", "pomme", "berry", "baie",
            "shroom", "mushroom", "champi", "meat", "viande", "fish", "poisson",
            "bread", "pain", "cookie", "biscuit", "candy", "bonbon",
            "lollipop", "sucette", "marshmallow", "cracker", "chips", "crisps",
            "pasta", "pizza", "burger", "sandwich", "cheese", "fromage",
            "sausage", "saucisse", "bacon", "tuna", "sardine", "noodles",
            "ramen", "cereal", "pie", "pastry", "cake", "hotdog"
        };

        // Healing catch-all list.
        private static readonly string[] HealingKeywords = new[]
        {
            "heal", "cure", "cureall", "cure-all", "medicine", "medecine", "restorehealth",
            "bandage", "bandages", "firstaid", "firstaidkit", "medkit", "salve", "splint",
            "pill", "pilule", "healingpuff", "puff", "trousse", "pansement",
            "soin", "soigner", "aloe", "remedy", "remede", "medicinal",
            "blessure", "injury", "injuries",
            "antidote"
        };

        // Stamina dash candies list catch-all.
        private static readonly string[] StaminaKeywords = new[]
        {
            "lollipop", "sucette", "candy", "energy", 
            "fasterboi", "stamina", "endurance", 
            "amulet_infinitestam", "infinitestam", "extrastam"
        };

        // Interact prompts keywords catch-all.
        private static readonly string[] PromptKeywords = new[]
        {
            "eat", "manger", "drink", "boire", "consume", "consommer",
            "heal", "soign", "cure", "nourrir"
        };

        // Centralized consumable detection logic matching vanilla interact prompt and name lookups.
        public static bool ShouldBlock(Item item)
        {
            // A null item is never blocked. Every name and prompt is lowercased and a null becomes
            // an empty string, so the keyword tests below never throw, and an item without UIData
            // simply matches no name or prompt keyword.
            if (item == null) return false;
            string goName = (item.name ?? "").ToLowerInvariant();
            string uiName = (item.UIData?.itemName ?? "").ToLowerInvariant();
            string primaryPrompt = (item.UIData?.mainInteractPrompt ?? "").ToLowerInvariant();
            string altPrompt = (item.UIData?.secondaryInteractPrompt ?? "").ToLowerInvariant();

            // First, check if it's on the whitelist
            bool isWhitelisted = false;
            // The allowlist is matched against the object name and the display name only, not the
            // interact prompts. Contains is a substring test, so a keyword also matches inside a
            // longer name: an object named HotAirBalloon_Red is allowlisted through "balloon".
            foreach (var keyword in AllowedKeywords)
            {
                if (goName.Contains(keyword) || uiName.Contains(keyword))
                {
                    isWhitelisted = true;
                    break;
                }
            }

            // Whitelisted items are allowed unless they carry consumable, status or stamina actions.
            if (isWhitelisted)
            {
                // The flag is true when any consume, status, stamina or hunger action exists
                // anywhere under the item, inactive children included through the true argument. A
                // rope with none of them returns false here, while an allowlisted name on an item
                // carrying Action_RestoreHunger falls through and is blocked by the first check
                // below.
                bool hasConsumableActions = item.GetComponentInChildren<Action_ModifyStatus>(true) != null ||
                                      item.GetComponentInChildren<Action_ClearAllStatus>(true) != null ||
                                      item.GetComponentInChildren<Action_GiveExtraStamina>(true) != null ||
                                      item.GetComponentInChildren<Action_ApplyInfiniteStamina>(true) != null ||
                                      item.GetComponentInChildren<Action_Consume>(true) != null ||
                                      item.GetComponentInChildren<Action_ConsumeAndSpawn>(true) != null ||
                                      item.GetComponentInChildren<Action_RestoreHunger>(true) != null;

                // Allowlisted items that do carry such an action are not returned here and run
                // through every check below like any other item.
                if (!hasConsumableActions)
                {
                    return false; // Truly safe Techpriest tool (balloons, ropes, flares, etc.)
                }
            }

            // 1. Instantaneous vanilla food restore actions
            if (item.GetComponentInChildren<Action_RestoreHunger>(true) != null) return true;

            // 2. Instantaneous vanilla consumption / clear status actions
            if (item.GetComponentInChildren<Action_Consume>(true) != null ||
                item.GetComponentInChildren<Action_ConsumeAndSpawn>(true) != null) return true;

            // Clearing all statuses counts as a consumable effect on its own, even when no consume
            // action is present.
            if (item.GetComponentInChildren<Action_ClearAllStatus>(true) != null) return true;

            // Block Healing Gem items
            if (item.GetComponentInChildren<Peak.Action_HealingGem>(true) != null) return true;

            // 3. Active stamina / dash candies and fasterboi gems (Action_GiveExtraStamina / Action_ApplyInfiniteStamina)
            if (item.GetComponentInChildren<Action_GiveExtraStamina>(true) != null ||
                item.GetComponentInChildren<Action_ApplyInfiniteStamina>(true) != null) return true;

            // 4. Check all Action_ModifyStatus components in children
            var mods = item.GetComponentsInChildren<Action_ModifyStatus>(true);
            // Only Injury, Hunger and Poison status changes block, whatever the sign of the
            // change; Action_ModifyStatus for any other status type lets the item continue to the
            // later checks.
            if (mods != null)
            {
                foreach (var m in mods)
                {
                    if (m.statusType == CharacterAfflictions.STATUSTYPE.Injury ||
                        m.statusType == CharacterAfflictions.STATUSTYPE.Hunger ||
                        m.statusType == CharacterAfflictions.STATUSTYPE.Poison)
                    {
                        return true;
                    }
                }
            }

            // 5. Check animations via ItemUseFeedback components in children
            var feedbacks = item.GetComponentsInChildren<ItemUseFeedback>(true);
            if (feedbacks != null)
            {
                foreach (var fb in feedbacks)
                {
                    if (fb != null && !string.IsNullOrEmpty(fb.useAnimation))
                    {
                        // Animation names are matched by substring after lowercasing, so any name
                        // containing eat, drink, heal, antidote or consume blocks; null or empty
                        // names are skipped.
                        string anim = fb.useAnimation.ToLowerInvariant();
                        if (anim.Contains("eat") || anim.Contains("drink") || anim.Contains("heal") || anim.Contains("antidote") || anim.Contains("consume"))
                        {
                            return true;
                        }
                    }
                }
            }

            var animations = item.GetComponentsInChildren<Action_PlayAnimation>(true);
            if (animations != null)
            {
                foreach (var anim in animations)
                {
                    if (anim != null && !string.IsNullOrEmpty(anim.animationName))
                    {
                        // Action_PlayAnimation names are tested with the same words as above
                        // except antidote.
                        string name = anim.animationName.ToLowerInvariant();
                        if (name.Contains("eat") || name.Contains("drink") || name.Contains("heal") || name.Contains("consume"))
                        {
                            return true;
                        }
                    }
                }
            }

            // 6. Check item tag bits
            if ((((int)item.itemTags) & 2) != 0 ||
                (((int)item.itemTags) & 4) != 0 ||
                (((int)item.itemTags) & 8) != 0 ||
                (((int)item.itemTags) & 128) != 0)
            {
                // Any one of the four tag bits is enough; CookFoodHelper.IsRawFood reads the same
                // four bits as its food tags.
                return true;
            }

            // 7. Check Action_ApplyAffliction
            var affliApplies = item.GetComponentsInChildren<Action_ApplyAffliction>(true);
            if (affliApplies != null)
            {
                foreach (var apply in affliApplies)
                {
                    if (apply != null)
                    {
                        if (apply.affliction != null)
                        {
                            // Only the runtime type name of each affliction is read, lowercased.
                            // The main affliction and every non-null entry of extraAfflictions are
                            // tested with the same six substrings, and null afflictions or entries
                            // are skipped.
                            string typeName = apply.affliction.GetType().Name.ToLowerInvariant();
                            if (typeName.Contains("fasterboi") || typeName.Contains("stamina") || typeName.Contains("energy") || typeName.Contains("heal") || typeName.Contains("bonus") || typeName.Contains("nohunger"))
                            {
                                return true;
                            }
                        }
                        if (apply.extraAfflictions != null)
                        {
                            foreach (var extra in apply.extraAfflictions)
                            {
                                if (extra != null)
                                {
                                    string typeName = extra.GetType().Name.ToLowerInvariant();
                                    if (typeName.Contains("fasterboi") || typeName.Contains("stamina") || typeName.Contains("energy") || typeName.Contains("heal") || typeName.Contains("bonus") || typeName.Contains("nohunger"))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 8. Unconditional keyword catch-alls (match all drinks, healing, food, stamina boosts)
            foreach (var k in DrinkAndWaterKeywords)
            {
                // These keyword lists again read only the object name and display name, where a
                // keyword of three letters or fewer must stand as a word of its own. The order
                // of the four loops does not change the outcome, since every hit returns true; a
                // keyword held by two lists, such as candy, simply stops at the first.
                if (GobelinDiet.HasKeyword(goName, k) || GobelinDiet.HasKeyword(uiName, k)) return true;
            }

            foreach (var k in FoodKeywords)
            {
                if (GobelinDiet.HasKeyword(goName, k) || GobelinDiet.HasKeyword(uiName, k)) return true;
            }

            foreach (var k in HealingKeywords)
            {
                if (GobelinDiet.HasKeyword(goName, k) || GobelinDiet.HasKeyword(uiName, k)) return true;
            }

            foreach (var k in StaminaKeywords)
            {
                if (GobelinDiet.HasKeyword(goName, k) || GobelinDiet.HasKeyword(uiName, k)) return true;
            }

            // GobelinDiet's three food tests come after the keyword lists, so an item whose names
            // match no keyword can still be blocked by them.
            if (GobelinDiet.IsFood(item) || GobelinDiet.IsNaturalFood(item) || GobelinDiet.IsPackagedFood(item))
            {
                return true;
            }

            // 9. Interactive text prompts in world
            foreach (var k in PromptKeywords)
            {
                // Only this step reads the main and secondary interact prompts, so an item whose
                // names match nothing but whose prompt contains a word such as eat or drink is
                // still blocked.
                if (primaryPrompt.Contains(k) || altPrompt.Contains(k)) return true;
            }

            // Reached only when no step matched; an allowlisted item without consume, status or
            // stamina actions never gets here, because it returned false earlier.
            return false;
        }

        // Kept for compatibility.
        public static bool ShouldBlockSelfUse(Item item)
        {
            // Gives the same result as ShouldBlock for every item, including false for null.
            return ShouldBlock(item);
        }
    }
}
