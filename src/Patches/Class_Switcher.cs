/*
 * Reacts to local hat changes by recording the hat's name and forcing an immediate class re-check.
 * It also refreshes the item bar when the local player's inventory sync arrives.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using PeakClassMod.Utils;

namespace PeakClassMod.Patches
{
    /// <summary>
    /// CharacterCustomization.SetCharacterHat
    /// จับตอนเครื่องเราเปลี่ยนหมวก — บันทึกชื่อ แล้วให้ WatcherHandler ตรวจ class ใหม่
    /// </summary>
    [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.SetCharacterHat))]
    public class SetHat_Patch
    {
        /// <summary>
        /// An index out of range or a null entry records "Unknown", and a blank hat records "None".
        /// Exceptions are logged as warnings, so the hat change itself is unaffected.
        /// </summary>
        static void Postfix(int index)
        {
            try
            {
                CustomizationOption[] hats = Customization.Instance?.hats;
                string hatName = "Unknown";
                if (hats != null && index >= 0 && index < hats.Length && hats[index] != null)
                    hatName = hats[index].isBlank ? "None" : hats[index].name;

                HatUtils.SetLastLocalHatName(hatName);

                // แจ้ง WatcherHandler ให้ตรวจทันที
                var watcher = Character.localCharacter?.GetComponent<PeakClassMod.Handlers.ClassWatcherHandler>();
                if (watcher != null) watcher.CheckAndApplyClass(forceReapply: true);
            }
            catch (System.Exception e) { PeakClassModPlugin.Log?.LogWarning($"[SetHat_Patch] {e.Message}"); }
        }
    }

    /// <summary>
    /// Player.SyncInventoryRPC — refresh item bar for own player
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SyncInventoryRPC))]
    public static class Player_SyncInventoryRPC_Patch
    {
        static void Postfix(Player __instance)
        {
            // อัปเดต UI แถบ Item เมื่อ Inventory เปลี่ยน
            try
            {
                // Syncs for players whose PhotonView is not this client's are ignored, and any
                // exception here is swallowed silently.
                if (__instance == null || __instance.photonView == null || !__instance.photonView.IsMine) return;
                GUIManager.instance?.UpdateItems();
            }
            catch { }
        }
    }
}
