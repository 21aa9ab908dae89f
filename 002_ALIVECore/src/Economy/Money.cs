using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ALIVE.Core.Economy;

/// <summary>
/// An exact, signed amount of money, stored as whole minor units.
/// </summary>
public readonly struct Money : IEquatable<Money>, IComparable<Money>
{
    /// <summary>One coin is this many minor units.</summary>
    public const long MinorUnitsPerCoin = 100;

    /// <summary>
    /// The largest balance representable, in either direction: 10¹² minor units —
    /// ten billion coins.
    /// </summary>
    public const long MaxBalanceMinor = 1_000_000_000_000;

    /// <summary>The longest text <see cref="TryParse"/> will look at; anything longer is refused before it is scanned.</summary>
    const int MaxParseLength = 32;

    /// <summary>The raw constructor; the public factories check the range first.</summary>
    Money(long minor)
    {
        // No range check here; every caller checks first.
        Minor = minor;
    }

    /// <summary>The raw amount, in whole minor units.</summary>
    public long Minor { get; }

    /// <summary>Zero money — also what <c>default(Money)</c> is.</summary>
    public static Money Zero => default;

    /// <summary>Whether this amount is below zero.</summary>
    public bool IsNegative => Minor < 0;

    /// <summary>
    /// Construct directly from minor units. Throws <see cref="MoneyException"/>
    /// (<see cref="MoneyError.RangeExceeded"/>) outside ±<see cref="MaxBalanceMinor"/>.
    /// </summary>
    public static Money FromMinor(long minor)
    {
        if (minor > MaxBalanceMinor || minor < -MaxBalanceMinor)
            throw new MoneyException(MoneyError.RangeExceeded,
                string.Format(CultureInfo.InvariantCulture, "{0} minor units is outside the allowed range of +/-{1}.", minor, MaxBalanceMinor));
        return new Money(minor);
    }

    /// <summary>Construct from a whole number of coins. Throws <see cref="MoneyException"/> (<see cref="MoneyError.RangeExceeded"/>) past ten billion coins either way.</summary>
    public static Money FromCoins(long coins)
    {
        // The bound is 10¹⁰ coins, so the multiplication after it cannot overflow.
        if (coins > MaxBalanceMinor / MinorUnitsPerCoin || coins < -(MaxBalanceMinor / MinorUnitsPerCoin))
            throw new MoneyException(MoneyError.RangeExceeded,
                string.Format(CultureInfo.InvariantCulture, "{0} coins is outside the allowed range of +/-{1}.", coins, MaxBalanceMinor / MinorUnitsPerCoin));
        return new Money(checked(coins * MinorUnitsPerCoin));
    }

    /// <summary>
    /// Construct from a floating-point coin amount. Rounds half away from zero to a
    /// whole minor unit within a tolerance of 0.000001 minor units, and throws
    /// <see cref="MoneyException"/> with <see cref="MoneyError.NotFinite"/> for NaN or
    /// ±Infinity, <see cref="MoneyError.RangeExceeded"/> outside
    /// ±<see cref="MaxBalanceMinor"/>, or <see cref="MoneyError.TooPrecise"/> when the
    /// value is not that close to a whole minor unit.
    /// </summary>
    public static Money FromCoinsUnsafe(double coins)
    {
        if (double.IsNaN(coins) || double.IsInfinity(coins))
            throw new MoneyException(MoneyError.NotFinite, "A coin value must be a finite number.");

        const double tolerance = 1e-6;
        double scaled = coins * MinorUnitsPerCoin;
        if (scaled > MaxBalanceMinor || scaled < -MaxBalanceMinor)
            throw new MoneyException(MoneyError.RangeExceeded,
                string.Format(CultureInfo.InvariantCulture, "{0} coins is outside the allowed range.", coins));
        // Half away from zero: 2.5 → 3, −2.5 → −3.
        double rounded = scaled >= 0 ? Math.Floor(scaled + 0.5) : Math.Ceiling(scaled - 0.5);
        // The tolerance absorbs binary noise: 1.1 coins scales to 110.00000000000001 and is
        // accepted as 110. 0.125 coins scales to 12.5 and is refused.
        if (Math.Abs(scaled - rounded) > tolerance)
            throw new MoneyException(MoneyError.TooPrecise,
                string.Format(CultureInfo.InvariantCulture, "{0} has more than two decimal places. Coin amounts are exact to one hundredth.", coins));
        // rounded is within ±MaxBalanceMinor here, so the cast is exact; FromMinor checks again.
        return FromMinor(checked((long)rounded));
    }

    /// <summary>
    /// Strict, fixed-form parse, never a culture's number grammar: an optional
    /// leading hyphen, at least one ASCII digit, then optionally a point and one or
    /// two digits — no grouping separators, no exponents, at most 32 characters.
    /// </summary>
    public static bool TryParse(string text, out Money value)
    {
        value = Zero;
        if (text is null || text.Length == 0 || text.Length > MaxParseLength) return false;

        int i = 0;
        bool negative = false;
        // Only a hyphen is accepted as a sign; "+1" is refused. "-0" parses as zero.
        if (text[i] == '-')
        {
            negative = true;
            i++;
        }

        long whole = 0;
        int wholeDigits = 0;
        while (i < text.Length && text[i] >= '0' && text[i] <= '9')
        {
            if (whole > MaxBalanceMinor) return false;   // any further digit only makes it bigger: stop before a long run of digits overflows
            whole = checked(whole * 10 + (text[i] - '0'));
            wholeDigits++;
            i++;
        }
        // A bare "-", or text starting with a point such as ".5", is refused.
        if (wholeDigits == 0) return false;

        long frac = 0;
        if (i < text.Length)
        {
            // Anything but a point after the digits is refused, for example "1e3" or "1,000".
            if (text[i] != '.') return false;
            i++;
            int fracDigits = 0;
            while (i < text.Length && text[i] >= '0' && text[i] <= '9')
            {
                // A third fractional digit is refused, not rounded.
                if (fracDigits == 2) return false;
                frac = checked(frac * 10 + (text[i] - '0'));
                fracDigits++;
                i++;
            }
            // "3." is refused, as is anything left after the fraction.
            if (fracDigits == 0 || i != text.Length) return false;
            if (fracDigits == 1) frac = checked(frac * 10);   // "3.7" means 370 minor units, not 37
        }

        // Past this many coins the amount cannot fit a balance.
        if (whole > MaxBalanceMinor / MinorUnitsPerCoin) return false;
        // "12.34" gives 12·100 + 34 = 1234 minor units.
        long absMinor = checked(whole * MinorUnitsPerCoin + frac);
        if (absMinor > MaxBalanceMinor) return false;

        // "-0.00" gives plain zero, since a long has no negative zero.
        value = new Money(negative ? -absMinor : absMinor);
        return true;
    }

    /// <summary>Exact addition — throws <see cref="MoneyException"/> (<see cref="MoneyError.RangeExceeded"/>), or <see cref="OverflowException"/> when the underlying <c>long</c> overflows, rather than wrapping.</summary>
    public Money Add(Money other) => FromMinor(checked(Minor + other.Minor));

    /// <summary>Exact subtraction — same overflow contract as <see cref="Add"/>.</summary>
    public Money Subtract(Money other) => FromMinor(checked(Minor - other.Minor));

    /// <summary>Exact multiplication by a non-negative whole quantity — throws
    /// (<see cref="MoneyError.NegativeQuantity"/>) for a negative
    /// <paramref name="quantity"/> and (<see cref="MoneyError.RangeExceeded"/>)
    /// for a product outside ±<see cref="MaxBalanceMinor"/>, both checked before
    /// the multiplication itself.</summary>
    public Money MultiplyByQuantity(int quantity)
    {
        if (quantity < 0)
            throw new MoneyException(MoneyError.NegativeQuantity, "A quantity cannot be negative.");
        // Comparing by division avoids overflowing the product. For example, 400 000 000 000 × 3
        // is refused because it is over 10¹²/3. A quantity of 0 always gives zero.
        if (quantity != 0 && (Minor > MaxBalanceMinor / quantity || Minor < -MaxBalanceMinor / quantity))
            throw new MoneyException(MoneyError.RangeExceeded,
                string.Format(CultureInfo.InvariantCulture, "{0} x {1} would exceed the maximum amount.", this, quantity));
        return new Money(checked(Minor * quantity));
    }

    /// <summary>Scale this non-negative amount by a <c>numerator / denominator</c> rate, rounding a remainder up when <paramref name="direction"/> is <see cref="RoundingDirection.AgainstPlayerWhenPaying"/> and down otherwise. Throws <see cref="MoneyException"/> (<see cref="MoneyError.InvalidRate"/>) for a non-positive denominator or a negative numerator, (<see cref="MoneyError.NegativeAmount"/>) for a negative amount, and (<see cref="MoneyError.RangeExceeded"/>) when the product would overflow or the result is outside ±<see cref="MaxBalanceMinor"/>.</summary>
    public Money ApplyRate(long numerator, long denominator, RoundingDirection direction)
    {
        if (denominator <= 0 || numerator < 0)
            throw new MoneyException(MoneyError.InvalidRate,
                string.Format(CultureInfo.InvariantCulture, "{0}/{1} is not a valid rate. The denominator must be positive and the numerator not negative.", numerator, denominator));
        if (Minor < 0)
            throw new MoneyException(MoneyError.NegativeAmount, "A rate can only be applied to a non-negative amount.");
        // Checked before multiplying, so the product below fits in a long.
        if (numerator != 0 && Minor > long.MaxValue / numerator)
            throw new MoneyException(MoneyError.RangeExceeded, "The rate is too large for this amount.");

        long product = Minor * numerator;   // non-negative here by the two checks above
        // 1000 minor units at 3/7: 3000/7 is 428 remainder 4. That becomes 429 against the player
        // when paying, and 428 otherwise.
        long quotient = product / denominator;
        long remainder = product % denominator;
        if (remainder != 0 && direction == RoundingDirection.AgainstPlayerWhenPaying)
            quotient = checked(quotient + 1);

        return FromMinor(quotient);
    }

    /// <summary>Order by minor units.</summary>
    public int CompareTo(Money other) => Minor.CompareTo(other.Minor);

    /// <summary>By minor units.</summary>
    public override int GetHashCode() => Minor.GetHashCode();

    /// <summary>Exact equality by minor units.</summary>
    public bool Equals(Money other) => Minor == other.Minor;

    /// <summary>Same, for when it is not statically known to be a <see cref="Money"/>.</summary>
    public override bool Equals([NotNullWhen(true)] object? obj) => obj is Money other && Equals(other);

    /// <summary>Equality by minor units.</summary>
    public static bool operator ==(Money left, Money right) => left.Equals(right);

    /// <summary>Inequality by minor units.</summary>
    public static bool operator !=(Money left, Money right) => !left.Equals(right);

    /// <summary>Order by minor units.</summary>
    public static bool operator <(Money left, Money right) => left.CompareTo(right) < 0;

    /// <summary>Order by minor units.</summary>
    public static bool operator >(Money left, Money right) => left.CompareTo(right) > 0;

    /// <summary>Order by minor units.</summary>
    public static bool operator <=(Money left, Money right) => left.CompareTo(right) <= 0;

    /// <summary>Order by minor units.</summary>
    public static bool operator >=(Money left, Money right) => left.CompareTo(right) >= 0;

    /// <summary>Exact addition — same overflow contract as <see cref="Add"/>.</summary>
    public static Money operator +(Money left, Money right) => left.Add(right);

    /// <summary>Exact subtraction — same overflow contract as <see cref="Subtract"/>.</summary>
    public static Money operator -(Money left, Money right) => left.Subtract(right);

    /// <summary>The one form this type writes, always invariant culture: sign, whole coins, a point and exactly two places (<c>"12.34"</c>; -1234 minor units is <c>"-12.34"</c>). Never a currency symbol or a thousands separator.</summary>
    public override string ToString()
    {
        // Every constructed Minor is within ±MaxBalanceMinor, so negating it cannot overflow.
        long abs = Minor < 0 ? -Minor : Minor;
        long whole = abs / MinorUnitsPerCoin;
        long frac = abs % MinorUnitsPerCoin;
        // −5 minor units is written "-0.05"; the sign is written separately because whole is 0.
        return string.Format(CultureInfo.InvariantCulture, "{0}{1}.{2:00}", Minor < 0 ? "-" : string.Empty, whole, frac);
    }
}

/// <summary>What went wrong with a <see cref="Money"/> rule check.</summary>
public enum MoneyError
{
    /// <summary>The value is outside ±<see cref="Money.MaxBalanceMinor"/>.</summary>
    RangeExceeded,

    /// <summary>A coin value was NaN or ±Infinity.</summary>
    NotFinite,

    /// <summary>The value lands more than 0.000001 of a minor unit away from any whole one.</summary>
    TooPrecise,

    /// <summary>A rate with a non-positive denominator or a negative numerator.</summary>
    InvalidRate,

    /// <summary>A rate applied to a negative amount.</summary>
    NegativeAmount,

    /// <summary>A negative multiplication quantity.</summary>
    NegativeQuantity
}

/// <summary>
/// Raised by <see cref="Money"/>'s rule checks. Raw arithmetic overflow in
/// <see cref="Money.Add"/>/<see cref="Money.Subtract"/> still throws
/// <see cref="OverflowException"/>.
/// </summary>
public sealed class MoneyException : Exception
{
    /// <summary>The wire error code for this exception.</summary>
    public const int WireErrorCode = 7001;

    /// <summary>
    /// Without a MoneyError, Error is left at its default, RangeExceeded.
    /// </summary>
    public MoneyException() : base() { }

    public MoneyException(string message) : base(message) { }

    public MoneyException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Pairs the precise <see cref="MoneyError"/> with its message.</summary>
    public MoneyException(MoneyError error, string message) : base(message) => Error = error;

    /// <summary>What precisely went wrong.</summary>
    public MoneyError Error { get; }
}
