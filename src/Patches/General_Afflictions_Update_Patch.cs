/*
 * After each afflictions update, removes the statuses and afflictions that certain classes ignore.
 * Before any weight status is stored, it also scales the amount by class. The update postfix runs
 * three separate class checks in turn, so a character that matches more than one class gets every
 * matching cleanup. Each check passes either for the local player through the active-class flags
 * or for any character the class check recognizes. The SetStatus prefix changes the amount only
 * for the local character, so other players' weight is left to their own clients.
 */
using HarmonyLib;
using UnityEngine;
using Peak.Afflictions;
using PeakClassMod.Utils;

namespace PeakClassMod.Patches
{
    /// <summary>
    /// Cleans afflictions on update (including Gobelin's ChaosAffliction).
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "Update")]
    public static class General_Afflictions_Update_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(CharacterAfflictions __instance)
        {
            // Both objects are required because the class checks and IsLocal read the owning
            // character, not the afflictions component.
            if (__instance == null || __instance.character == null) return;

            Character ch = __instance.character;
            bool isLocal = ch.IsLocal;

            // --- GOBELIN ---
            if ((isLocal && ClassManager.IsGobelinActive()) || ClassCheckUtil.IsGobelin(ch))
            {
                if (__instance.currentStatuses != null)
                {
                    // This is zeroed after every vanilla update, so whatever builds up in this
                    // slot during a frame never carries into the next one.
                    __instance.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Spores] = 0f; 
                }

                if (__instance.afflictionList != null)
                {
                    // The loop walks backwards so RemoveAt does not shift entries still to be
                    // visited. A forward loop would skip the entry after each removal.
                    for (int i = __instance.afflictionList.Count - 1; i >= 0; i--)
                    {
                        var affliction = __instance.afflictionList[i];
                        if (affliction == null) continue;

                        string name = affliction.GetType().Name;
                        // A match by runtime type, by declared affliction type or by a substring
                        // of the class name is enough. Any affliction type whose name contains one
                        // of these words is removed, even if it is unrelated.
                        if (affliction is Affliction_Chaos || 
                            affliction.GetAfflictionType() == Affliction.AfflictionType.Chaos ||
                            name.Contains("Chaos") || name.Contains("Confus") || name.Contains("Spore") || name.Contains("ZombieBite"))
                        {
                            __instance.afflictionList.RemoveAt(i);
                        }
                    }
                }
            }

            // --- MUSHROOMANCER ---
            if ((isLocal && ClassManager.IsMushroomancerActive()) || ClassCheckUtil.IsMushroom(ch))
            {
                if (__instance.currentStatuses != null)
                {
                    // This is the same slot that the Plague branch below clears.
                    __instance.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison] = 0f;
                }

                if (__instance.afflictionList != null)
                {
                    for (int i = __instance.afflictionList.Count - 1; i >= 0; i--)
                    {
                        var affliction = __instance.afflictionList[i];
                        if (affliction == null) continue;

                        string name = affliction.GetType().Name;
                        // The substring test removes any affliction whose type name contains
                        // "Poison", not only the over-time kind.
                        if (affliction is Affliction_PoisonOverTime ||
                            affliction.GetAfflictionType() == Affliction.AfflictionType.PoisonOverTime || 
                            name.Contains("Poison"))
                        {
                            __instance.afflictionList.RemoveAt(i);
                        }
                    }
                }
            }

            // --- PLAGUE (Corrupteur) ---
            if ((isLocal && ClassManager.IsPlagueActive()) || ClassCheckUtil.IsPlague(ch))
            {
                if (__instance.currentStatuses != null)
                {
                    // Plague clears only this status slot, and its afflictions list is left
                    // untouched.
                    __instance.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison] = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Adjusts the amount of the weight status (via SetStatus) depending on the local character's class.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SetStatus))]
    public static class General_SetStatus_Patch
    {
        /// <summary>
        /// As a prefix, this changes the amount before the original SetStatus stores it.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            Character ch = __instance?.character;
            if (ch == null || !ch.IsLocal) return;

            // The class branches are exclusive and tried in this order, so a character matching
            // several classes gets only the first. For example, a requested weight of 0.4 becomes
            // 0 for a Tech-Priest, 0.2 for a Scout and 0.8 for a General.
            if (statusType == CharacterAfflictions.STATUSTYPE.Weight)
            {
                if (ClassCheckUtil.IsTechPriest(ch))
                {
                    amount = 0f; // Tech-Priest is immune to weight
                }
                else if (ClassCheckUtil.IsScout(ch))
                {
                    amount = amount * ClassBalance.SCOUT_WEIGHT_MULT; // Scout takes half the weight
                }
                else if (ClassCheckUtil.IsGeneral(ch))
                {
                    amount = amount * ClassBalance.GENERAL_WEIGHT_MULT; // General takes double weight
                }
                else if (ClassCheckUtil.IsPlague(ch))
                {
                    // The plague penalty is added to the requested amount rather than multiplying
                    // it, so it applies even when the requested weight is 0.
                    amount += PeakClassMod.Handlers.PlagueHandler.GetTickWeightPenalty(ch);
                }
            }
        }
    }
}
