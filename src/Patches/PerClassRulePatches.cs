/*
 * Harmony patches that apply the per-class rules to game methods: a prefix that returns false
 * skips the original method, and setting __result chooses the value the caller sees. Class
 * membership is tested in two ways throughout: the character is local and ClassManager reports
 * that class active, or ClassCheckUtil recognises the class on the character itself. Backpack and
 * item patches stop the Wolf wearing backpacks and the Cook eating raw food. Character.Start
 * attaches the class components, UseStamina scales costs and takes over air jump payment, and the
 * affliction patches grant immunities and scale incoming status amounts.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PeakClassMod.Utils;
using PeakClassMod.Handlers;
using Photon.Pun;
using System;

namespace PeakClassMod.Patches
{
    // Backpack patch that blocks the Wolf from wearing a backpack.
    [HarmonyPatch(typeof(Backpack), "Wear")]
    public static class BackpackBlocker
    {
        /// <summary>
        /// Returning false skips Backpack.Wear entirely, so nothing is worn; a null interactor is
        /// left to the original method.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Backpack __instance, Character interactor)
        {
            if (interactor == null) return true;

            // Block Wolf from equipping a backpack directly
            if (ClassCheckUtil.IsWolf(interactor) || 
                (interactor.IsLocal && ClassManager.IsWolfActive()))
            {
                return false; // Prevent wearing
            }

            return true; // Allow wearing for other roles
        }
    }

    [HarmonyPatch(typeof(Backpack), "Interact")]
    public static class BackpackInteractBlocker
    {
        [HarmonyPrefix]
        public static bool Prefix(Backpack __instance, Character interactor)
        {
            // Uses the same Wolf test as the Wear prefix, so the Wolf is turned away at Interact
            // as well as at Wear.
            if (interactor == null) return true;

            // Block Wolf from interacting with backpack gate (preventing wearing)
            if (ClassCheckUtil.IsWolf(interactor) || 
                (interactor.IsLocal && ClassManager.IsWolfActive()))
            {
                return false; // Prevent interaction
            }

            return true; // Allow interaction for other roles
        }
    }

    // BarAffliction patch set.
    [HarmonyPatch(typeof(BarAffliction), "ChangeAffliction")]
    public class BarAffliction_Patch
    {
        static void Postfix(BarAffliction __instance)
        {
        }
    }

    // Character start patch set.
    [HarmonyPatch(typeof(Character), "Start")]
    public class Character_Start_AddNetComp_Patch
    {
        static void Postfix(Character __instance)
        {
            // Runs for every character that starts, local or remote, so each player object is
            // given the full set of class components whatever its class.
            if (__instance != null)
            {
                var plugin = PeakClassModPlugin.Instance;
                plugin.EnsureComponent<ClassModNetwork>(__instance.gameObject);
                plugin.EnsureComponent<ClassWatcherHandler>(__instance.gameObject);
                plugin.EnsureComponent<AstronautStatHandler>(__instance.gameObject);
                plugin.EnsureComponent<MedicStatHandler>(__instance.gameObject);
                plugin.EnsureComponent<TechPriestWeightEnforcer>(__instance.gameObject);
                plugin.EnsureComponent<GobelinSizeHandler>(__instance.gameObject);
                plugin.EnsureComponent<GobelinBlowgunHandler>(__instance.gameObject);
                plugin.EnsureComponent<WolfHandler>(__instance.gameObject);
                plugin.EnsureComponent<RogueMovementHandler>(__instance.gameObject);
                plugin.EnsureComponent<CookHandler>(__instance.gameObject);
                plugin.EnsureComponent<JesterHandler>(__instance.gameObject);
                plugin.EnsureComponent<PlagueHandler>(__instance.gameObject);
                plugin.EnsureComponent<ClassHudUI>(__instance.gameObject);
            }
        }
    }

    // Stamina usage patch set.
    [HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    public static class Character_UseStamina_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, [HarmonyArgument(0)] ref float stamina, [HarmonyArgument(1)] bool useBonusStamina, [HarmonyArgument(2)] bool ignoreAscents, ref bool __result)
        {
            // Only the local character's stamina spend is altered; for any other character the
            // original runs unchanged.
            if (__instance == null || !__instance.IsLocal) return true;

            // The cost is scaled in place before the original runs, since stamina is passed by
            // ref: a cost of 0.1 becomes 0.08 for the Scout, or 0.17 for the Rogue below. When the
            // Scout test succeeds, the Rogue branch is never checked.
            if (ClassManager.IsScoutActive() || ClassCheckUtil.IsScout(__instance))
            {
                // Scout consumes only 80% of base stamina.
                stamina *= ClassBalance.SCOUT_STAMINA_MULT;
            }
            else if (RogueJumpHelper.IsRogue(__instance))
            {
                // Rogue pays more stamina; pending air jumps are handled here.
                stamina *= ClassBalance.ROGUE_STAMINA_MULT;

                // Bonus-stamina spends never take this path. When ConsumePendingAirJump returns
                // true, the prefix pays the already scaled cost itself and skips the original
                // method.
                if (!useBonusStamina && RogueJumpHelper.ConsumePendingAirJump(__instance))
                {
                    // A zero cost or missing data reports failure without spending; infinite
                    // stamina reports success without spending.
                    if (stamina == 0f || __instance.data == null)
                    {
                        __result = false;
                        return false;
                    }
                    if (__instance.infiniteStam)
                    {
                        __result = true;
                        return false;
                    }

                    // Unless ascents are ignored, the Ascents climb stamina multiplier is applied
                    // on top of the Rogue's 1.7 scaling.
                    float cost = ignoreAscents ? stamina : stamina * Ascents.climbStaminaMultiplier;

                    // For a view not owned here nothing is spent; the result only says whether
                    // current plus extra stamina exceed the cost.
                    if (__instance.refs?.view != null && !__instance.refs.view.IsMine)
                    {
                        __result = __instance.data.currentStamina + __instance.data.extraStamina > cost;
                        return false;
                    }

                    // Bonus stamina is drained before regular stamina. With a cost of 0.17 and
                    // 0.05 extra stamina, extra drops to 0 and the remaining 0.12 comes off
                    // current stamina, which ClampStamina then bounds.
                    float remaining = cost;

                    // Consume bonus stamina first.
                    if (__instance.data.extraStamina > 0f)
                    {
                        float used = Mathf.Min(__instance.data.extraStamina, remaining);
                        __instance.data.extraStamina = Mathf.Clamp(__instance.data.extraStamina - used, 0f, 1f);
                        remaining -= used;
                    }

                    // Consume the rest from regular stamina.
                    if (remaining > 0f)
                    {
                        __instance.data.currentStamina -= remaining;
                        __instance.ClampStamina();
                    }

                    // Zeroing the time since last use records that stamina was just spent.
                    __instance.data.sinceUseStamina = 0f;

                    // The bar refresh is wrapped so that an exception from the UI is swallowed;
                    // the spend has already been applied by this point.
                    try
                    {
                        GUIManager.instance?.bar?.ChangeBar();
                    }
                    catch { }

                    // Success means some stamina, regular or extra, is left after paying, not that
                    // the full cost was covered.
                    __result = __instance.data.currentStamina > 0f || __instance.data.extraStamina > 0f;
                    return false;
                }
            }

            return true;
        }
    }

    // Cook item helper.
    public static class CookFoodHelper
    {
        /// <summary>
        /// Returns true when the item is food the Cook must not eat yet. Backpacks, constructables,
        /// spawners, balloons, clear-all-status items and healing gems are excluded. The item then
        /// needs a consume or hunger-restore action on its own object, since GetComponent does not
        /// search children. It also needs one food sign: a hunger restore, a hunger-lowering status
        /// change, one of four tag bits, or a natural-food word in its object name.
        /// </summary>
        public static bool IsRawFood(Item item)
        {
            if (item == null) return false;

            // Exclude backpacks, constructables, spawn actions, balloons, or objects that spawn stuff.
            if (item is Backpack ||
                item.GetComponent<Constructable>() != null ||
                item.GetComponent<Action_Spawn>() != null ||
                item.GetComponent<Action_Balloon>() != null ||
                item.GetComponent<Balloon>() != null ||
                item.GetComponent<Action_ClearAllStatus>() != null ||
                item.GetComponent<Peak.Action_HealingGem>() != null)
            {
                return false;
            }

            if (item.GetComponent<Action_Consume>() == null &&
                item.GetComponent<Action_ConsumeAndSpawn>() == null &&
                item.GetComponent<Action_RestoreHunger>() == null)
            {
                return false;
            }

            // Check actual hunger reduction modifications
            bool hasHealingEffect = item.GetComponent<Action_RestoreHunger>() != null;

            if (!hasHealingEffect)
            {
                foreach (var mod in item.GetComponents<Action_ModifyStatus>())
                {
                    if (mod != null && mod.statusType == CharacterAfflictions.STATUSTYPE.Hunger && mod.changeAmount < 0f)
                    {
                        hasHealingEffect = true;
                        break;
                    }
                }
            }

            bool hasFoodTag = (((int)item.itemTags) & 4) != 0 ||
                              (((int)item.itemTags) & 8) != 0 ||
                              (((int)item.itemTags) & 128) != 0 ||
                              (((int)item.itemTags) & 2) != 0;

            string goName = item.gameObject.name.ToLowerInvariant();
            bool isNaturalItem = goName.Contains("berry") || goName.Contains("shroom") ||
                                 goName.Contains("marshmallow") || goName.Contains("root") ||
                                 goName.Contains("egg") || goName.Contains("meat") || goName.Contains("coconut");

            if (!hasHealingEffect && !hasFoodTag && !isNaturalItem)
            {
                return false;
            }

            // Check cooked state
            int cookedAmount = 0;
            // A missing data entry leaves cookedAmount at 0, so an item counts as uncooked unless
            // its data or its ItemCooking preCooked value says otherwise.
            if (item.data != null && item.data.TryGetDataEntry<IntItemData>(DataEntryKey.CookedAmount, out var cookedData))
            {
                cookedAmount = cookedData.Value;
            }

            var cookComp = item.GetComponent<ItemCooking>();

            // Already cooked
            if (cookedAmount > 0 || (cookComp != null && cookComp.preCooked > 0))
            {
                // Any cooking at all, counted in the item data or preset on the cooking component,
                // makes the food edible for the Cook.
                return false;
            }

            // Wrecked
            if (cookComp != null && cookComp.wreckWhenCooked)
            {
                // Items flagged to be wrecked when cooked are never treated as raw, so the Cook
                // may eat them as they are.
                return false;
            }

            // Standard vanilla cooking
            if (cookComp != null && cookComp.canBeCooked)
            {
                return true;
            }

            // Natural foods (meat, berries, mushrooms, etc.)
            if ((((int)item.itemTags) & 4) != 0 ||
                (((int)item.itemTags) & 8) != 0 ||
                (((int)item.itemTags) & 128) != 0)
            {
                // This final tag test omits bit 2, which did count as a food tag above; an item
                // with only bit 2 falls through to the name test.
                return true;
            }
            // A berry with Action_Consume, no ItemCooking and no tags is raw through its name;
            // once its CookedAmount is 1, it returns false at the cooked check instead.
            return isNaturalItem;
        }
    }

    // Cook check patch set.
    [HarmonyPatch(typeof(Item), nameof(Item.CanUsePrimary))]
    public static class Cook_ItemCanUsePrimary_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Item __instance, ref bool __result)
        {
            // Only the holder character is consulted, and an item with no holder keeps the
            // original result. Forcing false makes the primary use unavailable for raw food in the
            // Cook's hands.
            if (__instance == null || __instance.holderCharacter == null) return true;
            if (ClassCheckUtil.IsCook(__instance.holderCharacter))
            {
                if (CookFoodHelper.IsRawFood(__instance))
                {
                    __result = false;
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Action_Consume), "RunAction")]
    public static class Cook_ActionConsume_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Action_Consume __instance)
        {
            if (__instance == null) return true;

            // The consumer is taken from the item holder, then any Character above the action,
            // then the local player. A null item makes IsRawFood return false, so the action runs.
            var item = __instance.GetComponent<Item>();
            var holder = item?.holderCharacter
                      ?? __instance.GetComponentInParent<Character>()
                      ?? Character.localCharacter;
            if (holder != null && ClassCheckUtil.IsCook(holder))
            {
                if (CookFoodHelper.IsRawFood(item))
                {
                    return false; // Skip eating completely
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Action_ConsumeAndSpawn), "RunAction")]
    public static class Cook_ActionConsumeAndSpawn_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Action_ConsumeAndSpawn __instance)
        {
            if (__instance == null) return true;

            // Uses the same holder resolution and raw-food test as the Action_Consume prefix,
            // applied to the consume-and-spawn action.
            var item = __instance.GetComponent<Item>();
            var holder = item?.holderCharacter
                      ?? __instance.GetComponentInParent<Character>()
                      ?? Character.localCharacter;
            if (holder != null && ClassCheckUtil.IsCook(holder))
            {
                if (CookFoodHelper.IsRawFood(item))
                {
                    return false; // Skip vanilla consume and spawn
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Item), "Consume")]
    public static class Cook_ItemConsume_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Item __instance, int consumerID)
        {
            if (__instance == null) return;

            // consumerID is a Photon view ID; an unknown view, or one without a Character, ends
            // the postfix.
            var view = PhotonNetwork.GetPhotonView(consumerID);
            if (view == null) return;

            var consumerChar = view.GetComponent<Character>();
            if (consumerChar == null) return;

            if (ClassCheckUtil.IsCook(consumerChar))
            {
                // Cooked food grants the Cook a stamina bonus
                int cookedAmount = 0;
                if (__instance.data != null && __instance.data.TryGetDataEntry<IntItemData>(DataEntryKey.CookedAmount, out var cookedData))
                {
                    cookedAmount = cookedData.Value;
                }

                // Runs after the original Consume. Any CookedAmount of at least 1 counts as
                // cooked, and the Cook gets 0.25 extra stamina plus 0.25 regular stamina; this
                // test is not limited to the local character.
                if (cookedAmount >= 1) // If this food is cooked (including overcooked and ultra-overcooked)
                {
                    consumerChar.AddExtraStamina(ClassBalance.COOK_STAMINA_BONUS);
                    consumerChar.AddStamina(ClassBalance.COOK_STAMINA_BONUS);
                    PeakClassModPlugin.Log?.LogInfo($"[Cook] {consumerChar.gameObject.name} consumed cooked food! +25% Stamina bonus granted.");
                }
            }
        }
    }

    // General affliction patch set.
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    public static class General_AddStatus_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount, ref bool __result)
        {
            // The checks run in a fixed order and the first immunity returns. Setting amount to 0
            // and __result to false before skipping means the caller sees no status added.
            Character character = __instance?.character;
            if (character == null) return true;

            bool isLocal = character.IsLocal;

            if (statusType == CharacterAfflictions.STATUSTYPE.Spores)
            {
                if ((isLocal && ClassManager.IsGobelinActive()) || ClassCheckUtil.IsGobelin(character))
                {
                    amount = 0f;
                    __result = false;
                    return false;
                }
            }

            // Mushroomancer immunity is checked before the Plague rule, so a character matching
            // both gets plain immunity with no healing.
            if (statusType == CharacterAfflictions.STATUSTYPE.Poison)
            {
                if ((isLocal && ClassManager.IsMushroomancerActive()) || ClassCheckUtil.IsMushroom(character))
                {
                    amount = 0f;
                    __result = false;
                    return false;
                }
            }

            if (statusType == CharacterAfflictions.STATUSTYPE.Poison)
            {
                if ((isLocal && ClassManager.IsPlagueActive()) || ClassCheckUtil.IsPlague(character))
                {
                    // For the local Plague player, poison heals instead: 0.1 poison removes 0.1
                    // injury, and while PlaguePatches.IsBugfixPoisonTick is set it also adds 0.05
                    // extra stamina. Non-local characters only have the poison zeroed.
                    if (amount > 0f && isLocal)
                    {
                        __instance.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, amount);
                        if (PlaguePatches.IsBugfixPoisonTick)
                        {
                            character.AddExtraStamina(ClassBalance.PLAGUE_TICK_EXTRA_STAMINA);
                        }
                    }
                    amount = 0f;
                    __result = false;
                    return false;
                }
            }

            if (statusType == CharacterAfflictions.STATUSTYPE.Weight)
            {
                if ((isLocal && ClassManager.IsTechPriestActive()) || ClassCheckUtil.IsTechPriest(character))
                {
                    amount = 0f;
                    __result = false;
                    return false;
                }
            }

            // Class-based Hunger vulnerability.
            if (isLocal && statusType == CharacterAfflictions.STATUSTYPE.Hunger && amount > 0f)
            {
                // Only positive local hunger gains are scaled, and only the first matching class
                // applies: 0.02 hunger becomes 0.04 for the General or 0.034 for the Scout. The
                // Wolf is scaled only when DaySegmentUtils reports that it is not day.
                if (ClassCheckUtil.IsAstronaut(character))
                    amount *= ClassBalance.ASTRONAUT_HUNGER_MULT;
                else if (ClassCheckUtil.IsScout(character))
                    amount *= ClassBalance.SCOUT_HUNGER_MULT;
                else if (ClassCheckUtil.IsWolf(character) && !DaySegmentUtils.IsDay())
                    amount *= ClassBalance.WOLF_HUNGER_MULT;
                else if (ClassCheckUtil.IsTechPriest(character))
                    amount *= ClassBalance.TECH_PRIEST_HUNGER_MULT;
                else if (ClassCheckUtil.IsGeneral(character))
                    amount *= ClassBalance.GENERAL_HUNGER_MULT;
                else if (ClassCheckUtil.IsCook(character))
                    amount *= ClassBalance.COOK_HUNGER_MULT;
            }

            // Jester takes 20% more from these afflictions.
            if (isLocal)
            {
                // Runs after the hunger scaling. The six listed types gain 20% when positive, so
                // 0.1 injury becomes 0.12, while reductions and other types are untouched.
                if (ClassManager.IsJesterActive() || ClassCheckUtil.IsJester(character))
                {
                    switch (statusType)
                    {
                        case CharacterAfflictions.STATUSTYPE.Injury:
                        case CharacterAfflictions.STATUSTYPE.Hot:
                        case CharacterAfflictions.STATUSTYPE.Cold:
                        case CharacterAfflictions.STATUSTYPE.Poison:
                        case CharacterAfflictions.STATUSTYPE.Curse:
                        case CharacterAfflictions.STATUSTYPE.Spores:
                            if (amount > 0f)
                            {
                                amount *= ClassBalance.JESTER_DAMAGE_TAKEN_MULT;
                            }
                            break;
                    }
                }
            }

            // Minimum Curse cap for General.
            if (isLocal && ClassCheckUtil.IsGeneral(character) && statusType == CharacterAfflictions.STATUSTYPE.Curse && amount < 0f)
            {
                // Curse reductions for the local General stop at a floor of 0.35. With 0.5 curse
                // and amount -0.3, the result would be 0.2, so amount becomes -0.15 and curse ends
                // at 0.35. With 0.3 curse the computed reduction is 0.05, not negative, so the
                // call is skipped and reports false.
                float currentCurse = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
                if (currentCurse + amount < ClassBalance.GENERAL_CURSE_MIN)
                {
                    float clampedReduction = ClassBalance.GENERAL_CURSE_MIN - currentCurse;
                    if (clampedReduction >= 0f)
                    {
                        __result = false;
                        return false;
                    }
                    amount = clampedReduction;
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AdjustStatus))]
    public static class General_AdjustStatus_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            // Mirrors the AddStatus rules for immunities, Plague healing, hunger and Jester
            // scaling, without the Plague stamina bonus or the General's curse floor; no __result
            // is set.
            Character character = __instance?.character;
            if (character == null) return true;

            bool isLocal = character.IsLocal;

            if (statusType == CharacterAfflictions.STATUSTYPE.Spores)
            {
                if ((isLocal && ClassManager.IsGobelinActive()) || ClassCheckUtil.IsGobelin(character))
                {
                    // Because the whole call is skipped, an immunity here zeroes every adjustment
                    // of that status, reductions included.
                    amount = 0f;
                    return false;
                }
            }

            if (statusType == CharacterAfflictions.STATUSTYPE.Poison)
            {
                if ((isLocal && ClassManager.IsMushroomancerActive()) || ClassCheckUtil.IsMushroom(character))
                {
                    amount = 0f;
                    return false;
                }
            }

            if (statusType == CharacterAfflictions.STATUSTYPE.Poison)
            {
                if ((isLocal && ClassManager.IsPlagueActive()) || ClassCheckUtil.IsPlague(character))
                {
                    if (amount > 0f && isLocal)
                    {
                        __instance.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, amount);
                    }
                    amount = 0f;
                    return false;
                }
            }

            if (statusType == CharacterAfflictions.STATUSTYPE.Weight)
            {
                if ((isLocal && ClassManager.IsTechPriestActive()) || ClassCheckUtil.IsTechPriest(character))
                {
                    amount = 0f;
                    return false;
                }
            }

            // Class-based Hunger vulnerability.
            if (isLocal && statusType == CharacterAfflictions.STATUSTYPE.Hunger && amount > 0f)
            {
                if (ClassCheckUtil.IsAstronaut(character))
                    amount *= ClassBalance.ASTRONAUT_HUNGER_MULT;
                else if (ClassCheckUtil.IsScout(character))
                    amount *= ClassBalance.SCOUT_HUNGER_MULT;
                else if (ClassCheckUtil.IsWolf(character) && !DaySegmentUtils.IsDay())
                    amount *= ClassBalance.WOLF_HUNGER_MULT;
                else if (ClassCheckUtil.IsTechPriest(character))
                    amount *= ClassBalance.TECH_PRIEST_HUNGER_MULT;
                else if (ClassCheckUtil.IsGeneral(character))
                    amount *= ClassBalance.GENERAL_HUNGER_MULT;
                else if (ClassCheckUtil.IsCook(character))
                    amount *= ClassBalance.COOK_HUNGER_MULT;
            }

            // Jester takes 20% more from these afflictions.
            if (isLocal)
            {
                if (ClassManager.IsJesterActive() || ClassCheckUtil.IsJester(character))
                {
                    switch (statusType)
                    {
                        case CharacterAfflictions.STATUSTYPE.Injury:
                        case CharacterAfflictions.STATUSTYPE.Hot:
                        case CharacterAfflictions.STATUSTYPE.Cold:
                        case CharacterAfflictions.STATUSTYPE.Poison:
                        case CharacterAfflictions.STATUSTYPE.Curse:
                        case CharacterAfflictions.STATUSTYPE.Spores:
                            if (amount > 0f)
                            {
                                amount *= ClassBalance.JESTER_DAMAGE_TAKEN_MULT;
                            }
                            break;
                    }
                }
            }

            return true;
        }
    }

    // Poison patch set.
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddPoisonOverTime))]
    public static class General_AddPoisonOverTime_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterAfflictions __instance)
        {
            Character character = __instance?.character;
            if (character == null) return true;

            // The whole poison-over-time call is skipped for the Mushroomancer, so the original
            // method never runs for them.
            if ((character.IsLocal && ClassManager.IsMushroomancerActive()) || ClassCheckUtil.IsMushroom(character))
            {
                return false;
            }

            return true;
        }
    }
}
