namespace PeakClassMod.Handlers
{
    // Resultaat van de Jester-coin flip.
    public enum JesterCoinOutcome { Heads_InfiniteStamina, Tails_Poison, Tails_Exhaustion, Tails_DrowsySlip }
}
