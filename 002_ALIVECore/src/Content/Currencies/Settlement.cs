namespace ALIVE.Core.Content.Currencies;

/// <summary>
/// How a currency is held: a balance the server keeps, or an item in the player's pack, which is
/// settled outside the ledger.
/// </summary>
public enum Settlement
{
    Ledger,
    Commodity,

    Item = Commodity,
    External = Commodity,
    Externally = Commodity,
}

/// <summary>How an amount is rounded for display.</summary>
public enum DisplayRounding
{
    HalfUp,
    Floor,
    Ceil,
    Bankers,
}
