/*
 * Makes consumables ineffective for TechPriest characters. Prefixes on each effect action's
 * RunAction return false to skip it, and high-priority prefixes on Item use cancel the use when
 * TechPriestItemChecker says so. Each action prefix finds the Item on the object or a parent and
 * checks its holder. When there is no holder, it checks the local character instead.
 */
using HarmonyLib;
using PeakClassMod.Handlers;
using PeakClassMod.Utils;
using UnityEngine;
using Peak.Afflictions;

namespace PeakClassMod.Patches
{
    [HarmonyPatch(typeof(CharacterAfflictions), "statusSum", MethodType.Getter)]
    public static class StatusSum_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(CharacterAfflictions __instance, ref float __result)
        {
        }
    }

    // TechPriest: block Injury, Hunger and Poison changes from consumables; other status types pass.
    [HarmonyPatch(typeof(Action_ModifyStatus), nameof(Action_ModifyStatus.RunAction))]
    public class TechPriest_Action_ModifyStatus_Patch
    {
        /// <summary>
        /// Only Injury, Hunger and Poison changes are cancelled, whether the amount is positive or
        /// negative; every other status type runs normally.
        /// </summary>
        static bool Prefix(Action_ModifyStatus __instance)
        {
            if (__instance == null) return true;
            Item item = __instance.GetComponent<Item>() ?? __instance.GetComponentInParent<Item>();
            // With no holder, the local character is tested, so an unheld item's action is
            // cancelled whenever the local player is a TechPriest.
            Character ch = item?.holderCharacter ?? Character.localCharacter;
            if (ch != null && ClassCheckUtil.IsTechPriest(ch))
            {
                if (__instance.statusType == CharacterAfflictions.STATUSTYPE.Injury ||
                    __instance.statusType == CharacterAfflictions.STATUSTYPE.Hunger ||
                    __instance.statusType == CharacterAfflictions.STATUSTYPE.Poison)
                    return false;
            }
            return true;
        }
    }

    // TechPriest: stamina, hunger and cure consumables have no effect.
    [HarmonyPatch(typeof(Action_ApplyInfiniteStamina), nameof(Action_ApplyInfiniteStamina.RunAction))]
    public class TechPriest_Action_ApplyInfiniteStamina_Patch
    {
        /// <summary>
        /// Uses the same holder-or-local test as above; a TechPriest never gets the
        /// infinite-stamina effect.
        /// </summary>
        static bool Prefix(Action_ApplyInfiniteStamina __instance)
        {
            Item item = __instance?.GetComponent<Item>() ?? __instance?.GetComponentInParent<Item>();
            Character interactor = item?.holderCharacter ?? Character.localCharacter;
            if (interactor != null && ClassCheckUtil.IsTechPriest(interactor))
                return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Action_GiveExtraStamina), nameof(Action_GiveExtraStamina.RunAction))]
    public class TechPriest_Action_GiveExtraStamina_Patch
    {
        /// <summary>
        /// Extra stamina is skipped the same way for a TechPriest.
        /// </summary>
        static bool Prefix(Action_GiveExtraStamina __instance)
        {
            Item item = __instance?.GetComponent<Item>() ?? __instance?.GetComponentInParent<Item>();
            Character interactor = item?.holderCharacter ?? Character.localCharacter;
            if (interactor != null && ClassCheckUtil.IsTechPriest(interactor))
                return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Action_RestoreHunger), nameof(Action_RestoreHunger.RunAction))]
    public class TechPriest_Action_RestoreHunger_Patch
    {
        /// <summary>
        /// Hunger restoration is skipped the same way.
        /// </summary>
        static bool Prefix(Action_RestoreHunger __instance)
        {
            Item item = __instance?.GetComponent<Item>() ?? __instance?.GetComponentInParent<Item>();
            Character interactor = item?.holderCharacter ?? Character.localCharacter;
            if (interactor != null && ClassCheckUtil.IsTechPriest(interactor))
                return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Action_ClearAllStatus), nameof(Action_ClearAllStatus.RunAction))]
    public class TechPriest_Action_ClearAllStatus_Patch
    {
        /// <summary>
        /// Clear-all is skipped for a TechPriest.
        /// </summary>
        static bool Prefix(Action_ClearAllStatus __instance)
        {
            Item item = __instance?.GetComponent<Item>() ?? __instance?.GetComponentInParent<Item>();
            Character interactor = item?.holderCharacter ?? Character.localCharacter;
            if (interactor != null && ClassCheckUtil.IsTechPriest(interactor))
                return false;
            return true;
        }
    }

    /// <summary>
    /// High priority makes this prefix run before normal-priority prefixes on ContinueUsePrimary.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.ContinueUsePrimary))]
    [HarmonyPriority(Priority.High)]
    public class TechPriestConsumablePrimary_ContinueUse
    {
        /// <summary>
        /// On a block, CancelUsePrimary stops the use in progress, and returning false skips
        /// ContinueUsePrimary for this call.
        /// </summary>
        static bool Prefix(Item __instance)
        {
            if (TechPriestItemChecker.ShouldBlock(__instance, null))
            {
                // Cancel the use and skip the original
                __instance.CancelUsePrimary();
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.FinishCastPrimary))]
    [HarmonyPriority(Priority.High)]
    public class TechPriestConsumablePrimary_FinishCast
    {
        /// <summary>
        /// Applies the same block at FinishCastPrimary, so a use that reaches the end of its cast
        /// is cancelled before the original finishes it.
        /// </summary>
        static bool Prefix(Item __instance)
        {
            if (TechPriestItemChecker.ShouldBlock(__instance, null))
            {
                // Cancel the use and skip the original
                __instance.CancelUsePrimary();
                return false;
            }
            return true;
        }
    }
}
