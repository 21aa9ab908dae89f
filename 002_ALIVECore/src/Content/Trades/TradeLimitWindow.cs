namespace ALIVE.Core.Content.Trades
{
    /// <summary>The window a trade recipe's per-player limit counts over.</summary>
    public enum TradeLimitWindow
    {
        Day,
        Week,
        Ever,

        Daily = Day,
        Weekly = Week,
        Lifetime = Ever,
    }
}
