using System;
using System.Collections.Generic;

namespace ALIVE.Core.Economy;

/// <summary>How a chosen set of items fits an owed amount.</summary>
public enum BarterFit
{
    /// <summary>No owed amount was given to fit.</summary>
    None,
    /// <summary>The items add up to at least the amount owed, and setting back one of the cheapest would leave too little.</summary>
    Covers,
    /// <summary>The items add up to less than the amount owed.</summary>
    TooLittle,
    /// <summary>Setting back one of the cheapest would still pay the amount owed, or nothing was owed but something was chosen.</summary>
    TooMuch,
    /// <summary>Nothing was chosen.</summary>
    Empty,
    /// <summary>An item was chosen more than once.</summary>
    Repeated,
    /// <summary>An item named in the choice is not one the list buys.</summary>
    NotOnList,
    /// <summary>A count of zero or less, more than <see cref="BarterMath.MaxItems"/> in all, or a worth too large to add up.</summary>
    BadCount
}

public static class BarterMath
{
    /// <summary>The most items, in all, one deal may hold.</summary>
    public const long MaxItems = 100_000;

    /// <summary>
    /// Reports the first failing item in chosen order. paid is only complete when no error is
    /// returned.
    /// </summary>
    public static BarterFit Check(long owed,
        IReadOnlyList<(string Item, long Higgles)> list,
        IReadOnlyList<(string Item, long N)> chosen,
        out long paid, out string item)
    {
        if (list   is null) throw new ArgumentNullException(nameof(list));
        if (chosen is null) throw new ArgumentNullException(nameof(chosen));
        paid = 0;
        item = string.Empty;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        long count = 0;
        long lowest = long.MaxValue;   // the cheapest item chosen, ties broken by name
        string lowestItem = string.Empty;

        foreach (var (name, many) in chosen)
        {
            // The count is checked before the repeat check, so a repeated name with a bad count
            // reports BadCount.
            if (many <= 0 || many > MaxItems) { item = name ?? string.Empty; return BarterFit.BadCount; }
            if (!seen.Add(name ?? string.Empty)) { item = name ?? string.Empty; return BarterFit.Repeated; }

            // A missing name and a worth of zero or less both count as not on the list.
            long each = PointsOf(list, name ?? string.Empty);
            if (each <= 0) { item = name ?? string.Empty; return BarterFit.NotOnList; }

            // Both terms are at most MaxItems here, so this sum cannot overflow.
            count = checked(count + many);
            if (count > MaxItems) { item = name ?? string.Empty; return BarterFit.BadCount; }
            // Refuse a line whose worth would overflow the total.
            if (many > (long.MaxValue - paid) / each) { item = name ?? string.Empty; return BarterFit.BadCount; }
            paid = checked(paid + many * each);

            // Ties go to the ordinally smaller name, so the same item is named whatever the choice
            // order.
            if (each < lowest || (each == lowest && string.CompareOrdinal(name, lowestItem) < 0))
            {
                lowest = each;
                lowestItem = name ?? string.Empty;
            }
        }

        // With nothing owed, an empty choice covers, and any choice is too much, naming the
        // cheapest item.
        if (owed <= 0)
        {
            if (seen.Count == 0) return BarterFit.Covers;
            item = lowestItem;
            return BarterFit.TooMuch;
        }

        if (seen.Count == 0) return BarterFit.Empty;
        if (paid < owed) return BarterFit.TooLittle;
        // One unit of the cheapest item is set back. Owed 10 with worths 6 and 5: 11 − 5 = 6 is
        // under 10, so Covers. Adding a 4: 15 − 4 = 11 ≥ 10, so TooMuch, naming the 4.
        if (checked(paid - lowest) >= owed)
        {
            item = lowestItem;
            return BarterFit.TooMuch;
        }
        return BarterFit.Covers;
    }

    /// <summary>
    /// Add <paramref name="over"/> to what is already carried and, past
    /// <paramref name="limit"/>, pin the result at the limit instead, reporting what
    /// is thereby lost. A limit below what is already carried keeps what is carried
    /// rather than taking it back. Negative inputs count as zero.
    /// </summary>
    public static long CreditAfter(long creditLeft, long over, long? limit, out long lost)
    {
        long before = Math.Max(0, creditLeft);
        long add = Math.Max(0, over);
        // Saturates at long.MaxValue instead of overflowing.
        long boundless = add > long.MaxValue - before ? long.MaxValue : checked(before + add);
        // Before 50, add 30, limit 60 gives 60 with 20 lost. A limit of 40 keeps 50 with 30 lost.
        long after = !limit.HasValue
            ? boundless
            : Math.Max(before, Math.Min(boundless, Math.Max(0, limit.Value)));
        lost = checked(boundless - after);
        return after;
    }

    public static long PointsOf(IReadOnlyList<(string Item, long Higgles)> list, string item)
    {
        if (list is null) throw new ArgumentNullException(nameof(list));
        // The first matching name wins; later duplicates are never read.
        foreach (var (name, higgles) in list)
            if (string.Equals(name, item, StringComparison.Ordinal)) return higgles;
        return 0;
    }
}
