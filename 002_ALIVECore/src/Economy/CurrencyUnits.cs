using System;

namespace ALIVE.Core.Economy;

/// <summary>
/// The mapping from a currency label's decimal places to integer minor units. A
/// balance, an earning and a quote are whole minor units everywhere; an amount in
/// authored units is converted here.
/// </summary>
public static class CurrencyUnits
{
    /// <summary>
    /// The most decimal places a currency label may have;
    /// <see cref="MinorPerAuthoredUnit"/> throws past it.
    /// </summary>
    public const int MaxDecimals = 2;

    /// <summary>
    /// How many minor units one authored unit is worth, given how many decimal
    /// places the currency's label has: 0, 1 or 2. Throws
    /// <see cref="ArgumentOutOfRangeException"/> for anything else.
    /// </summary>
    public static long MinorPerAuthoredUnit(int decimals) => decimals switch
    {
        0 => 100,
        1 => 10,
        2 => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(decimals), decimals,
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "decimals must be 0 to {0} (ADR-012).", MaxDecimals))
    };

    /// <summary>
    /// Convert an amount in whole authored currency units to money, or say it does
    /// not fit a balance.
    /// </summary>
    public static bool TryToMoney(long authored, int decimals, out Money money)
    {
        // Throws for decimals outside 0 to 2 before any range check.
        long unit = MinorPerAuthoredUnit(decimals);
        // Decimals 0 gives a max of 10¹⁰ authored units, and decimals 2 gives 10¹². The bound is
        // checked before multiplying, so the product cannot overflow.
        long max = Money.MaxBalanceMinor / unit;
        if (authored > max || authored < -max)
        {
            money = Money.Zero;
            return false;
        }
        money = Money.FromMinor(authored * unit);
        return true;
    }

    /// <summary>
    /// The most a currency of this many decimal places can state as one amount
    /// without exceeding a balance.
    /// </summary>
    public static long MaxAuthored(int decimals) => Money.MaxBalanceMinor / MinorPerAuthoredUnit(decimals);
}
