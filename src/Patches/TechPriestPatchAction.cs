/*
 * Harmony prefixes on the consume actions stop an item's consume step from running when its use
 * should be refused. The two specific patches find the Item on the action or its parents, pick the
 * holder (or the local character when nobody holds it), and skip only for a Tech Priest whose item
 * TechPriestBlocker.ShouldBlock flags. The ItemActionBase fallback covers every item action and
 * leaves the whole decision to TechPriestItemChecker.ShouldBlock.
 */
using Peak.Afflictions;
using UnityEngine;
using HarmonyLib;
using PeakClassMod.Utils;
using Zorro.Core;

namespace PeakClassMod.Patches
{
    // ============================================================
    // ==================== PATCHES DE ITEM ACTIONS ===============
    // ============================================================

    [HarmonyPatch(typeof(Action_Consume), "RunAction")]
    public class TechPriest_Action_Consume_Patch
    {
        /// <summary>
        /// In a Harmony prefix, returning false skips the original RunAction and true lets it run.
        /// </summary>
        static bool Prefix(Action_Consume __instance)
        {
            Item item = __instance?.GetComponent<Item>();
            if (item == null)
            {
                // The action can sit on a child object of the item, so the parents are searched as
                // well.
                item = __instance?.GetComponentInParent<Item>();
            }

            // An item with no holder falls back to the local character, so a dropped item is
            // judged by the local player's class.
            Character character = item?.holderCharacter ?? Character.localCharacter;

            // ✅ SOLO PARA TECH PRIEST
            if (character != null && ClassCheckUtil.IsTechPriest(character) && item != null)
            {
                // Bloqueo ESPECÍFICO: consumibles Y remedios
                if (TechPriestBlocker.ShouldBlock(item))
                {
                    return false; // Bloquear comida/remedio para Tech Priest
                }
            }

            return true; // Permitir para todos los demás
        }
    }

    [HarmonyPatch(typeof(Action_ConsumeAndSpawn), "RunAction")]
    public class TechPriest_Action_ConsumeAndSpawn_Patch
    {
        /// <summary>
        /// Same lookup and rule as the Action_Consume prefix, applied to actions that consume an
        /// item and spawn another.
        /// </summary>
        static bool Prefix(Action_ConsumeAndSpawn __instance)
        {
            Item item = __instance?.GetComponent<Item>();
            if (item == null)
            {
                item = __instance?.GetComponentInParent<Item>();
            }

            Character character = item?.holderCharacter ?? Character.localCharacter;

            if (character != null && ClassCheckUtil.IsTechPriest(character) && item != null)
            {
                if (TechPriestBlocker.ShouldBlock(item))
                {
                    return false;
                }
            }

            return true;
        }
    }

    // ============================================================
    // =========== PATCH DE RESPALDO PARA ITEM ACTIONS ============
    // ============================================================

    [HarmonyPatch(typeof(ItemActionBase), "RunAction")]
    public class TechPriest_ItemActionBase_RunAction_Patch
    {
        static bool Prefix(ItemActionBase __instance)
        {
            // A null action is passed through to the original.
            if (__instance == null) return true;

            // Intentar obtener el item de diferentes maneras
            Item item = Traverse.Create(__instance).Field("item").GetValue<Item>() ??
                       __instance.GetComponent<Item>() ??
                       __instance.GetComponentInParent<Item>();

            // The item is read from the private field item first, then from the same object, then
            // from its parents. Unlike the two prefixes above, no holder or class is checked here.
            if (item != null && TechPriestItemChecker.ShouldBlock(item))
            {
                return false; // Bloquear todas las acciones de consumo para Tech Priest
            }

            return true;
        }
    }
}
