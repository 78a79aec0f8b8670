/*
 * Cancels AddAffliction for poison-type afflictions on Mushroomancers, using the same
 * local-flag-or-detected test as the Gobelin prefix on the same method. If either prefix returns
 * false, the affliction is not added.
 */
using HarmonyLib;
using Peak.Afflictions;
using PeakClassMod.Utils;
using UnityEngine;

namespace PeakClassMod.Patches
{
    // Block Poison afflictions for Mushroomancer.
    [HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction")]
    public class MushroomancerPoisonAfflictionPatch
    {
        /// <summary>
        /// Any one of three tests blocks: the exact type, the reported affliction type, or a type
        /// name containing "Poison" (case-sensitive), which also catches other subclasses named
        /// with it.
        /// </summary>
        private static bool Prefix(CharacterAfflictions __instance, Affliction affliction)
        {
            if (__instance == null || __instance.character == null || affliction == null)
                return true;

            Character ch = __instance.character;
            // Local Mushroomancer flag, or Mushroomancer detected on the character
            if ((ch.IsLocal && ClassManager.IsMushroomancerActive()) || ClassCheckUtil.IsMushroom(ch))
            {
                // block Affliction_PoisonOverTime or any affliction named Poison
                if (affliction is Affliction_PoisonOverTime || affliction.GetAfflictionType() == Affliction.AfflictionType.PoisonOverTime || affliction.GetType().Name.Contains("Poison"))
                {
                    PeakClassModPlugin.Log?.LogInfo("[Mushroomancer] Poison affliction blocked!");
                    return false;
                }
            }
            return true;
        }
    }
}
