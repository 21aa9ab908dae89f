using System;

namespace ALIVE.Core.Economy
{
    /// <summary>
    /// How much a merchant pays for things, as pure arithmetic over integers so every
    /// machine reads the same number. Basis points throughout: 10000 is the whole value.
    ///
    /// Nothing here reads a catalogue or a player.
    /// </summary>
    public static class SellMath
    {
        /// <summary>The whole value, in basis points.</summary>
        public const int Whole = 10000;

        /// <summary>
        /// The most pieces one sale may price. The merchant's day cap is the thing that stops a
        /// big payout; this stops a hostile <c>int.MaxValue</c> from making a sale cost ~2.1
        /// billion loop iterations before the cap ever sees the number.
        /// </summary>
        public const int MaxQty = 999;

        /// <summary>The most whole VU one piece may be worth to this formula; bounds <see cref="Value"/>'s intermediate product so it cannot overflow.</summary>
        public const long MaxUnitVu = 1000000L;

        /// <summary>
        /// The price fraction for the <paramref name="index"/>-th sale of one asset today, in basis
        /// points, never below <see cref="SellDecay.FloorBps"/>. Stepwise rather than continuous, so
        /// a merchant that changes between two machines changes in the same step on both.
        /// </summary>
        public static int Factor(SellDecay decay, int index)
        {
            if (decay == null) throw new ArgumentNullException("decay");
            // Sales 0..Bucket-1 are at full price, and each further Bucket sales is one more step.
            // With RateBps 8500 and Bucket 10, index 25 is 2 steps: 10000 → 8500 → 7225.
            var steps = Math.Max(0, index) / decay.Bucket;
            long factor = Whole;
            // Each step truncates downward. The loop ends early once the floor is reached, so a
            // large index stops there.
            for (var step = 0; step < steps && factor > decay.FloorBps; step++)
                factor = factor * decay.RateBps / Whole;
            return (int)Math.Max(decay.FloorBps, factor);
        }

        /// <summary>
        /// What <paramref name="qty"/> of one asset, worth <paramref name="unitVu"/> each, is paid
        /// at <paramref name="rateBps"/> when <paramref name="alreadySold"/> of it were sold before,
        /// each piece priced by its own <see cref="Factor"/>.
        /// </summary>
        public static long Value(long unitVu, int rateBps, SellDecay decay, int alreadySold, int qty)
        {
            if (decay == null) throw new ArgumentNullException("decay");
            if (qty <= 0 || unitVu <= 0 || rateBps <= 0) return 0;
            // This is at most 1e6 × 1e4 = 1e10. With a factor of at most Whole, each piece adds at
            // most 1e14, and 999 pieces stay under 1e17, far below long.MaxValue.
            var bounded = Math.Min(MaxUnitVu, unitVu) * Math.Min(Whole, rateBps);
            long paid = 0;
            // Bounded: one piece at a time, and never more than MaxQty pieces.
            var pieces = Math.Min(MaxQty, qty);
            for (var piece = 0; piece < pieces; piece++)
                paid = checked(paid + bounded * Factor(decay, Math.Max(0, alreadySold) + piece));
            // Dividing once at the end lets each piece's fractions of a VU add up before
            // truncation. For example, unit 10, rate 3000 and factor 10000 give 3e8 / 1e8 = 3.
            return paid / Whole / Whole;
        }

        /// <summary>
        /// The price of <paramref name="qty"/> pieces, <paramref name="unmarked"/> of which carry
        /// no maker: those keep <paramref name="provenanceBps"/> of the value and the rest the
        /// whole.
        /// </summary>
        public static long WithProvenance(long full, int qty, int unmarked, int provenanceBps)
        {
            if (full <= 0 || qty <= 0) return 0;
            // The unmarked count is held to 0..qty, so a bad count can neither add value nor
            // remove more than everything.
            var gaming = Math.Max(0, Math.Min(qty, unmarked));
            var kept = Math.Max(0, Math.Min(Whole, provenanceBps));
            if (gaming == 0 || kept == Whole) return full;
            var removed = (long)full * gaming * (Whole - kept);
            var denominator = (long)qty * Whole;
            // Rounds the loss up.
            var keepsLost = (removed + denominator - 1) / denominator;
            return Math.Max(0, full - keepsLost);
        }

        /// <summary>A fraction in <c>0..1</c> as basis points, rounded to the nearest whole one.</summary>
        public static int Bps(double fraction)
        {
            // For example, 0.12345 becomes 1235. Negative fractions give 0 and fractions over 1
            // give Whole.
            return (int)Math.Max(0.0, Math.Min(Whole, Math.Floor(fraction * Whole + 0.5)));
        }
    }
}
