/*
 * Applies the Techpriest item block only when the item's user is a Techpriest, resolving that user
 * first and then deferring the item test to TechPriestBlocker.ShouldBlock.
 */
namespace PeakClassMod.Utils
{
    // Shared utility that determines whether a given item should be blocked for the Techpriest.
    internal static class TechPriestItemChecker
    {
        // Returns true if the Techpriest should be prevented from using this item.
        public static bool ShouldBlock(Item item, Character targetChar = null)
        {
            if (item == null) return false;

            // The first non-null of the given target, holder, true holder, override holder and
            // finally the local character is taken, so an unheld item is judged against the local
            // player.
            Character holder = targetChar ?? item.holderCharacter ?? item.trueHolderCharacter ?? item.overrideHolderCharacter ?? Character.localCharacter;
            if (holder == null) return false;

            if (!(holder.IsLocal && ClassManager.IsTechPriestActive()) && !ClassCheckUtil.IsTechPriest(holder))
            {
                return false;
            }

            return TechPriestBlocker.ShouldBlock(item);
        }

        // Directly blocks all self-usage of consumable items for Techpriest
        public static bool ShouldBlockSelfUse(Item item)
        {
            return ShouldBlock(item);
        }
    }
}
