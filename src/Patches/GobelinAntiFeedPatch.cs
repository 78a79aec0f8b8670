/*
 * Stops a character from being fed food that its class refuses, checking both sides of the
 * exchange. The first patch looks at the feeder's secondary use: it reads the interaction system's
 * current best target by reflection and cancels the use before it starts. The second patch guards
 * the receiving character's FeedItem, so feeding is refused even when it reaches that method by
 * another path. Returning false from either prefix skips the original method.
 */
using HarmonyLib;
using UnityEngine;
using PeakClassMod.Utils;

namespace PeakClassMod.Patches
{
    /// <summary>
    /// RCM Anti-Feed patch for Gobelin.
    /// Blocks secondary use of industrial food when the targeted character is a Gobelin or a Tech-Priest.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.StartUseSecondary))]
    public class GobelinAntiFeedPatch
    {
        static bool Prefix(Item __instance)
        {
            if (__instance == null) return true;

            if (GobelinDiet.IsPackagedFood(__instance))
            {
                // Check if the current target is a Gobelin or a Tech-Priest
                Interaction interaction = Interaction.instance;
                // With no interaction system there is no target to inspect, so the secondary use
                // goes ahead unchanged.
                if (interaction == null) return true;

                // bestCharacter is read as a MonoBehaviour; its 'character' field gives the targeted character.
                MonoBehaviour targetMb = Traverse.Create(interaction).Field("bestCharacter").GetValue<MonoBehaviour>();
                // The private field is read by name, so a null target or a null character on it
                // lets the use through.
                if (targetMb != null)
                {
                    Character targetCharacter = Traverse.Create(targetMb).Field("character").GetValue<Character>();
                    if (targetCharacter != null)
                    {
                        if (ClassCheckUtil.IsGobelin(targetCharacter) && GobelinDiet.IsPackagedFood(__instance))
                        {
                            PeakClassModPlugin.Log?.LogInfo("[Anti-Feed] Blocked feeding industrial food to Gobelin!");
                            return false;
                        }
                        // This Tech-Priest check is reached only for items that already passed the
                        // packaged-food test above.
                        if (ClassCheckUtil.IsTechPriest(targetCharacter) && TechPriestBlocker.ShouldBlock(__instance))
                        {
                            PeakClassModPlugin.Log?.LogInfo("[Anti-Feed] Blocked feeding to Tech-Priest!");
                            return false;
                        }
                    }
                }
            }

            return true; // allow food action
        }
    }

    /// <summary>
    /// Verrouille la consommation d'aliment sur le personnage Gobelin.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.FeedItem))]
    public class GobelinAntiFeed_Character_Patch
    {
        static bool Prefix(Character __instance, Item item)
        {
            if (__instance == null || item == null) return true;

            // Gobelin is tested first, so a character that matches both classes is held only to
            // the Gobelin diet.
            if (ClassCheckUtil.IsGobelin(__instance) || (__instance.IsLocal && ClassManager.IsGobelinActive()))
            {
                if (GobelinDiet.IsPackagedFood(item))
                {
                    PeakClassModPlugin.Log?.LogInfo($"[Anti-Feed] Gobelin refused to be fed {item.name}!");
                    return false; // block the food consumption
                }
            }
            else if (ClassCheckUtil.IsTechPriest(__instance) || (__instance.IsLocal && ClassManager.IsTechPriestActive()))
            {
                // The Tech-Priest rule is decided by TechPriestBlocker rather than GobelinDiet, so
                // the two classes can refuse different items.
                if (TechPriestBlocker.ShouldBlock(item))
                {
                    PeakClassModPlugin.Log?.LogInfo($"[Anti-Feed] Tech-Priest refused to be fed {item.name}!");
                    return false;
                }
            }

            return true; // allow others
        }
    }
}
