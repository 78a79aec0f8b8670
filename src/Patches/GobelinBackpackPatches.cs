/*
 * Cancels both backpack stash entry points when the interacting character is a Gobelin holding a
 * blowgun. Both prefixes share one guard, so the rule stays the same on either path.
 */
using HarmonyLib;
using PeakClassMod.Utils;
using UnityEngine;

namespace PeakClassMod.Patches
{
    // Shared guard: Gobelin holding a blowgun → block stashing.
    internal static class GobelinStashGuard
    {
        /// <summary>
        /// Returns false at once when the plugin-wide Gobelin flag is off. Otherwise a held item,
        /// the Gobelin check and the blowgun check must all hold.
        /// </summary>
        internal static bool ShouldBlock(Character interactor)
        {
            if (!PeakClassModPlugin.gobelinActive || interactor == null)
                return false;

            Item currentItem = interactor.data?.currentItem;
            return currentItem != null
                && ClassCheckUtil.IsGobelin(interactor)
                && GobelinBlowgunEnforcer.IsBlowgun(currentItem);
        }
    }

    // Blocks Backpack.Stash when Gobelin holds a blowgun.
    [HarmonyPatch(typeof(Backpack), "Stash")]
    public static class GobelinBackpackStashBlocker
    {
        /// <summary>
        /// Returning the negated guard skips the original Stash only when the guard blocks.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Character interactor) => !GobelinStashGuard.ShouldBlock(interactor);
    }

    // Same guard for CharacterBackpackHandler.StashInBackpack.
    [HarmonyPatch(typeof(CharacterBackpackHandler), "StashInBackpack")]
    public static class GobelinBackpackHandlerStashBlocker
    {
        [HarmonyPrefix]
        public static bool Prefix(Character interactor) => !GobelinStashGuard.ShouldBlock(interactor);
    }
}
