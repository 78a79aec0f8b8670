/*
 * Guards a Gobelin's blowgun against every path that would empty its slot, drop it, destroy it or
 * count a use. It also stops a second blowgun from being picked up. Each prefix finds the item
 * from a player slot, the held item or the action's item field, applies the Gobelin-plus-blowgun
 * test and returns false to skip the original. This includes RPC handlers, so a remote request is
 * refused on the client that receives it. After a finished primary cast, the blowgun's cast state
 * is reset so it can fire again, and the DoUsing prefix stops native use handling for the blowgun
 * and for refused food.
 */
using HarmonyLib;
using Zorro.Core;
using PeakClassMod.Utils;
using System;
using System.Collections;
using UnityEngine;

namespace PeakClassMod.Patches
{
    // ── RPC Protection for Blowgun ──
    // Prevents the combat RPCs from destroying, dropping or consuming the Blowgun for Gobelin.
    // This keeps infinite use in sync across all members (co-op) and host/clients.

    [HarmonyPatch(typeof(Player), "EmptySlot")]
    public static class Player_EmptySlot_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Player __instance, Optionable<byte> slot)
        {
            // slot.IsNone means no slot was named, so there is nothing to protect and the original
            // runs.
            if (__instance == null || slot.IsNone || __instance.character == null) return true;
            if (!ClassCheckUtil.IsGobelin(__instance.character)) return true;

            // The slot's prefab is tested rather than a live instance, so the blowgun test sees
            // the prefab's name, ID and components.
            ItemSlot itemSlot = __instance.GetItemSlot(slot.Value);
            if (itemSlot != null && itemSlot.prefab != null && GobelinBlowgunEnforcer.IsBlowgun(itemSlot.prefab))
            {
                return false; // Block slot clearance for Gobelin's blowgun
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "RPCRemoveItemFromSlot")]
    public static class Player_RPCRemoveItemFromSlot_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Player __instance, byte slotID)
        {
            // Unlike the drop patches below, only IsGobelin is checked here and the local
            // active-class flag is not consulted.
            if (__instance == null || __instance.character == null) return true;
            if (!ClassCheckUtil.IsGobelin(__instance.character)) return true;

            ItemSlot itemSlot = __instance.GetItemSlot(slotID);
            if (itemSlot != null && itemSlot.prefab != null && GobelinBlowgunEnforcer.IsBlowgun(itemSlot.prefab))
            {
                return false; // Block deletion of the slot
            }
            return true;
        }
    }

    // ── Action blocking for Blowgun Gobelin ──

    [HarmonyPatch(typeof(Action_Consume), "RunAction")]
    public static class Action_Consume_RunAction_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Action_Consume __instance)
        {
            if (__instance == null) return true;
            // The item is taken from the action's "item" field first, then from the same object,
            // then from a parent; the chain stops at the first non-null result.
            Item item = Traverse.Create(__instance).Field("item").GetValue<Item>() ?? 
                        __instance.GetComponent<Item>() ?? 
                        __instance.GetComponentInParent<Item>();
                        
            // Only a blowgun currently held by a Gobelin is protected; with no holder the consume
            // action runs normally.
            if (item != null && item.holderCharacter != null && 
                ClassCheckUtil.IsGobelin(item.holderCharacter) && 
                GobelinBlowgunEnforcer.IsBlowgun(item))
            {
                return false; // Block ALL consumption actions for Gobelin's blowgun
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Action_ReduceUses), "RunAction")]
    public static class Action_ReduceUses_RunAction_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Action_ReduceUses __instance)
        {
            if (__instance == null) return true;
            Item item = Traverse.Create(__instance).Field("item").GetValue<Item>() ?? 
                        __instance.GetComponent<Item>() ?? 
                        __instance.GetComponentInParent<Item>();
                        
            if (item != null && item.holderCharacter != null && 
                ClassCheckUtil.IsGobelin(item.holderCharacter) && 
                GobelinBlowgunEnforcer.IsBlowgun(item))
            {
                // Blocking RunAction does not cover ReduceUsesRPC, which is a separate method, so
                // the next patch guards that one as well.
                return false; // Block ALL reduce uses actions for Gobelin's blowgun
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Action_ReduceUses), "ReduceUsesRPC")]
    public static class Action_ReduceUses_ReduceUsesRPC_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Action_ReduceUses __instance)
        {
            if (__instance == null) return true;
            Item item = Traverse.Create(__instance).Field("item").GetValue<Item>() ?? 
                        __instance.GetComponent<Item>() ?? 
                        __instance.GetComponentInParent<Item>();
                        
            if (item != null && item.holderCharacter != null && 
                ClassCheckUtil.IsGobelin(item.holderCharacter) && 
                GobelinBlowgunEnforcer.IsBlowgun(item))
            {
                return false; // Block ALL networked reduce uses RPCs for Gobelin's blowgun
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Item), "ConsumeDelayed")]
    public static class Item_ConsumeDelayed_Patch
    {
        /// <summary>
        /// When the prefix skips the original, the caller gets whatever is in __result, so an empty
        /// routine is supplied instead of leaving it null.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Item __instance, ref IEnumerator __result)
        {
            if (__instance != null && __instance.holderCharacter != null && 
                ClassCheckUtil.IsGobelin(__instance.holderCharacter) && 
                GobelinBlowgunEnforcer.IsBlowgun(__instance))
            {
                __result = EmptyRoutine();
                return false; // Block the coroutine that runs the Consume event later
            }
            return true;
        }

        /// <summary>
        /// This routine finishes on its first MoveNext, so starting it does nothing.
        /// </summary>
        private static IEnumerator EmptyRoutine()
        {
            yield break;
        }
    }

    /// <summary>
    /// Only the Consume overload that takes an int consumer ID is patched.
    /// </summary>
    [HarmonyPatch(typeof(Item), "Consume", new Type[] { typeof(int) })]
    public static class Item_Consume_Int_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Item __instance, int consumerID)
        {
            if (__instance != null && __instance.holderCharacter != null && 
                ClassCheckUtil.IsGobelin(__instance.holderCharacter) && 
                GobelinBlowgunEnforcer.IsBlowgun(__instance))
            {
                return false; // Block ALL direct Consume calls (such as the ones used by Action_RaycastDart)
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DestroyHeldItemRpc")]
    public static class CharacterItems_DestroyHeldItemRpc_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterItems __instance)
        {
            if (__instance == null) return true;
            // Only a Character on the same object is looked up here, whereas the drop patches
            // below also search parent objects.
            Character character = __instance.GetComponent<Character>();
            // This RPC destroys what is in hand rather than a slot, so the held item is what gets
            // tested.
            if (character != null && ClassCheckUtil.IsGobelin(character) && 
                character.data != null && character.data.currentItem != null && 
                GobelinBlowgunEnforcer.IsBlowgun(character.data.currentItem))
            {
                return false; // Block remote destruction of held item for Gobelin
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
    public static class CharacterItems_DropItemRpc_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterItems __instance, byte slotID)
        {
            if (__instance == null) return true;
            // The Character can be on the same object or a parent. Without it or its player no
            // slot can be read, so the drop is allowed.
            Character character = __instance.GetComponent<Character>() ?? __instance.GetComponentInParent<Character>();
            if (character == null || character.player == null) return true;

            // Either test is enough: the character is recognized as a Gobelin, or it is the local
            // player with the Gobelin class active.
            if (ClassCheckUtil.IsGobelin(character) || (character.IsLocal && ClassManager.IsGobelinActive()))
            {
                ItemSlot itemSlot = character.player.GetItemSlot(slotID);
                if (itemSlot != null && itemSlot.prefab != null && GobelinBlowgunEnforcer.IsBlowgun(itemSlot.prefab))
                {
                    return false; // Block remote drop of the blowgun
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DropItemFromSlotRPC")]
    public static class CharacterItems_DropItemFromSlotRPC_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterItems __instance, byte slotID)
        {
            if (__instance == null) return true;
            Character character = __instance.GetComponent<Character>() ?? __instance.GetComponentInParent<Character>();
            if (character == null || character.player == null) return true;

            // This uses the same two-way class test and slot lookup as DropItemRpc, so both drop
            // RPCs refuse the same blowgun.
            if (ClassCheckUtil.IsGobelin(character) || (character.IsLocal && ClassManager.IsGobelinActive()))
            {
                ItemSlot itemSlot = character.player.GetItemSlot(slotID);
                if (itemSlot != null && itemSlot.prefab != null && GobelinBlowgunEnforcer.IsBlowgun(itemSlot.prefab))
                {
                    return false; // Block remote discard from slot
                }
            }
            return true;
        }
    }

    // ── Forced Uses and Action completion Fix ──
    [HarmonyPatch(typeof(Item), "FinishCastPrimary")]
    public static class Item_FinishCastPrimary_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Item __instance)
        {
            if (__instance != null && __instance.holderCharacter != null && 
                ClassCheckUtil.IsGobelin(__instance.holderCharacter) && 
                GobelinBlowgunEnforcer.IsBlowgun(__instance))
            {
                // Reset the item to not-using-primary with no cast progress right after vanilla actions fired,
                // so the next press is accepted again.
                __instance.finishedCast = false;
                __instance.isUsingPrimary = false;
                // castProgress is written through Traverse as a property by name, which reaches
                // its setter even if that setter is not public.
                Traverse.Create(__instance).Property("castProgress").SetValue(0f);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DoUsing")]
    public static class CharacterItems_DoUsing_Patch
    {
        /// <summary>
        /// Returning false skips all of DoUsing for this character on this call, so no native use
        /// handling runs while a Gobelin holds a blowgun or packaged food.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(CharacterItems __instance)
        {
            if (__instance == null) return true;
            Character ch = __instance.GetComponent<Character>();
            if (ch == null || ch.data == null || ch.data.currentItem == null) return true;

            if (ClassCheckUtil.IsGobelin(ch))
            {
                if (ch.data.currentItem.itemID == 70 || GobelinBlowgunEnforcer.IsBlowgun(ch.data.currentItem))
                {
                    return false; // Block native prompt invocation (CastAction / CanUsePrimary) for Gobelin's blowgun
                }
                if (GobelinDiet.IsPackagedFood(ch.data.currentItem))
                {
                    return false; // Block native food usage invocation for Gobelin (GobelinDiet)
                }
            }
            else if (ClassCheckUtil.IsTechPriest(ch) || (ch.IsLocal && ClassManager.IsTechPriestActive()))
            {
                if (TechPriestBlocker.ShouldBlock(ch.data.currentItem))
                {
                    // A use already in progress is cancelled before skipping, so the item is not
                    // left part-way through a primary or secondary use.
                    if (ch.data.currentItem.isUsingPrimary) ch.data.currentItem.CancelUsePrimary();
                    if (ch.data.currentItem.isUsingSecondary) ch.data.currentItem.CancelUseSecondary();
                    return false; // Block native food/consumable casting for Tech-Priest
                }
            }

            return true;
        }
    }

    // ── Gobelin: only one blowgun can be owned ──
    [HarmonyPatch(typeof(Item), nameof(Item.Interact), new Type[] { typeof(Character) })]
    public static class GobelinPickupBlocker
    {
        /// <summary>
        /// Blocks pickup of a second Blowgun if Gobelin already owns one.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Item __instance, Character interactor)
        {
            // While the plugin's Gobelin flag is off, pickups are never restricted. A Gobelin can
            // pick up a blowgun only if none is already in hand or in a slot; any other item
            // always passes.
            if (!PeakClassModPlugin.gobelinActive) return true;
            if (__instance == null || interactor == null) return true;

            // Only for Gobelin
            if (!ClassCheckUtil.IsGobelin(interactor) && !(interactor.IsLocal && ClassManager.IsGobelinActive())) return true;

            // Block if picking up a blowgun and Gobelin already has one
            if (GobelinBlowgunEnforcer.IsBlowgun(__instance) && HasAnyBlowgun(interactor))
            {
                PeakClassModPlugin.Log?.LogInfo("[Gobelin] Déjà une sarbacane possédée : ramassage d'une 2ème sarbacane refusé.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Postfix: if Gobelin has the blowgun, block UI interaction prompt as well.
        /// Returns false for blowgun if one is already in inventory.
        /// </summary>
        [HarmonyPatch(typeof(Item), nameof(Item.IsInteractible), new Type[] { typeof(Character) })]
        [HarmonyPostfix]
        public static void PostfixCanInteract(Item __instance, Character interactor, ref bool __result)
        {
            // This postfix only ever turns a true result into false, so it never makes a
            // non-interactible item interactible.
            if (!__result || !PeakClassModPlugin.gobelinActive || __instance == null || interactor == null) return;
            
            if (ClassCheckUtil.IsGobelin(interactor) || (interactor.IsLocal && ClassManager.IsGobelinActive()))
            {
                if (GobelinBlowgunEnforcer.IsBlowgun(__instance) && HasAnyBlowgun(interactor))
                {
                    __result = false; // Hide the pickup prompt
                }
            }
        }

        // Checks the item in hand first, then every player slot's prefab. It returns true on the
        // first blowgun found and false if there is none, or if the character has no data or
        // player.
        private static bool HasAnyBlowgun(Character ch)
        {
            if (ch == null) return false;
            // Check if holding a blowgun in hand
            if (ch.data != null && ch.data.currentItem != null && GobelinBlowgunEnforcer.IsBlowgun(ch.data.currentItem))
                return true;

            // Check inventory player slots
            if (ch.player != null && ch.player.itemSlots != null)
            {
                foreach (var slot in ch.player.itemSlots)
                {
                    if (slot != null && slot.prefab != null && GobelinBlowgunEnforcer.IsBlowgun(slot.prefab))
                        return true;
                }
            }
            return false;
        }
    }
}
