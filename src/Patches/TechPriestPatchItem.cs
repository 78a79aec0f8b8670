/*
 * Harmony prefixes on Item skip direct consumption and the secondary-use flow whenever
 * TechPriestItemChecker.ShouldBlock flags the item. Consume and ConsumeDelayed are skipped
 * outright. ContinueUseSecondary and FinishCastSecondary run at high priority and cancel the
 * secondary use before skipping it. The exception is an item that can or must be used on a friend
 * while the interaction has a valid target character.
 */
using Peak.Afflictions;
using UnityEngine;
using HarmonyLib;
using PeakClassMod.Utils;
using Zorro.Core;

namespace PeakClassMod.Patches
{
    // ============================================================
    // ==================== PATCHES DE ÍTEMS ======================
    // ============================================================

    [HarmonyPatch(typeof(Item), "Consume")]
    public class TechPriest_Item_Consume_Patch
    {
        /// <summary>
        /// A null item falls through to the original.
        /// </summary>
        static bool Prefix(Item __instance)
        {
            if (__instance != null && TechPriestItemChecker.ShouldBlock(__instance))
            {
                return false; // Bloquear consumo completamente
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Item), "ConsumeDelayed")]
    public class TechPriest_Item_ConsumeDelayed_Patch
    {
        /// <summary>
        /// Same rule as the Consume prefix, for the delayed path.
        /// </summary>
        static bool Prefix(Item __instance, ref System.Collections.IEnumerator __result)
        {
            if (__instance != null && TechPriestItemChecker.ShouldBlock(__instance))
            {
                __result = new object[0].GetEnumerator();
                return false; // Bloquear consumo con delay
            }
            return true;
        }
    }

    // ============================================================
    // ================= PATCHES PARA CONSUMAR ÍTEMS ==========
    // ============================================================

    [HarmonyPatch(typeof(Item), "ContinueUseSecondary")]
    [HarmonyPriority(Priority.High)]
    public class TechPriestConsumableSecondary_ContinueUse
    {
        static bool Prefix(Item __instance)
        {
            // isFriendCast is true only when the item can or must target a friend and Interaction
            // reports a valid target. In that case use on another player is never blocked.
            bool isFriendCast = __instance != null &&
              (__instance.canUseOnFriend || __instance.mustUseOnFriend) &&
              Interaction.instance != null &&
              Interaction.instance.hasValidTargetCharacter;

            if (
                !isFriendCast && TechPriestItemChecker.ShouldBlock(__instance))
            {
                // CancelUseSecondary ends the use in progress, so the player is not left stuck
                // mid-use once the original is skipped.
                __instance.CancelUseSecondary();
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Item), "FinishCastSecondary")]
    [HarmonyPriority(Priority.High)]
    public class TechPriestConsumableSecondary_FinishCast
    {
        static bool Prefix(Item __instance)
        {

            // Same test as in ContinueUseSecondary, so a cast that was allowed to continue is also
            // allowed to finish.
            bool isFriendCast = __instance != null &&
              (__instance.canUseOnFriend || __instance.mustUseOnFriend) &&
              Interaction.instance != null &&
              Interaction.instance.hasValidTargetCharacter;

            if (
                !isFriendCast && TechPriestItemChecker.ShouldBlock(__instance))

            {
                __instance.CancelUseSecondary();
                return false;
            }
            return true;
        }
    }
}
