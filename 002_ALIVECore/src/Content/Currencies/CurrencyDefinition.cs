using System.Collections.Generic;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Economy;

namespace ALIVE.Core.Content.Currencies;

/// <summary>
/// Balance decay toward a floor (simplifiedspecs.md §8.1.3).
/// </summary>
public sealed class CurrencyDecay
{
    /// <summary>
    /// Stored as given; PctPerDay and Floor are not checked here.
    /// </summary>
    internal CurrencyDecay( double pctPerDay, Money floor )
    {
        PctPerDay = pctPerDay;
        Floor = floor;
    }

    public double PctPerDay { get; }
    public Money Floor { get; }
}

/// <summary>One conversion offered at a tradepoint (simplifiedspecs.md §8.1.4).</summary>
public sealed class CurrencyExchange
{
    /// <summary>
    /// Rate, Spread and Requires are stored as given, with no range check here.
    /// </summary>
    internal CurrencyExchange( AliveId to, double rate, double spread, Condition? requires )
    {
        To = to;
        Rate = rate;
        Spread = spread;
        Requires = requires;
    }

    public AliveId To { get; }
    public double Rate { get; }
    public double Spread { get; }
    public Condition? Requires { get; }
}

/// <summary>
/// A settlement's counting unit, its display face, its exchange graph and its
/// ledger policy. One currency per settlement (simplifiedspecs.md §7.3).
/// </summary>
public sealed class CurrencyDefinition : ContentDefinition
{
    /// <summary>
    /// The one settlement this currency belongs to.
    /// </summary>
    public Settlement Settlement { get; }
    public string NumeraireItem { get; }
    public string Symbol { get; }
    public string PluralName { get; }
    public string? Icon { get; }
    public int Decimals { get; }
    public bool Visible { get; }
    public DisplayRounding Rounding { get; }
    public IReadOnlyList<CurrencyExchange> Exchange { get; }
    public LedgerSettings Ledger { get; }

    /// <summary>
    /// Not set by the constructor. It stays null unless given in an object initializer.
    /// </summary>
    public string? BankItem { get; init; }

    internal CurrencyDefinition( ContentEnvelope envelope, Settlement settlement, string numeraireItem, string symbol, string pluralName, string? icon, int decimals, bool visible, DisplayRounding rounding, IReadOnlyList<CurrencyExchange> exchange, LedgerSettings ledger )
        : base( envelope )
    {
        Settlement = settlement;
        NumeraireItem = numeraireItem;
        Symbol = symbol;
        PluralName = pluralName;
        Icon = icon;
        Decimals = decimals;
        Visible = visible;
        Rounding = rounding;
        Exchange = exchange;
        Ledger = ledger;
    }
}

/// <summary>
/// The ledger half of a currency's policy (simplifiedspecs.md §8.1.3).
/// Balance limits; decay is the other half the same block names.
/// </summary>
public sealed class LedgerSettings
{
    /// <summary>
    /// All limits are stored as given. No ordering between minimum, starting and maximum balance is
    /// enforced here.
    /// </summary>
    internal LedgerSettings( Money minBalance, Money maxBalance, Money startingBalance, Money? softCapWarning, bool transferable, CurrencyDecay? decay )
    {
        MinBalance = minBalance;
        MaxBalance = maxBalance;
        StartingBalance = startingBalance;
        SoftCapWarning = softCapWarning;
        Transferable = transferable;
        Decay = decay;
    }

    public Money MinBalance { get; }
    public Money MaxBalance { get; }
    public Money StartingBalance { get; }
    /// <summary>
    /// Nullable, unlike the three required balance limits.
    /// </summary>
    public Money? SoftCapWarning { get; }
    public bool Transferable { get; }
    /// <summary>
    /// Null leaves the ledger without decay.
    /// </summary>
    public CurrencyDecay? Decay { get; }
}
