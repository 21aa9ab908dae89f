using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Pricing;
using ALIVE.Core.Content.Shops;

namespace ALIVE.Server.Shops
{
    /// <summary>
    /// The ONE price calculation (SHOPS.md P.3) — computed here, applied
    /// atomically, NEVER trusted from the client. Pure static functions over
    /// the resolved content; the same inputs always give the same answer.
    /// </summary>
    public static class ShopPricing
    {
        /// <summary>
        /// Applies the merchant's rules to a base price and clamps the final
        /// result to the rules' Floor/Ceiling and the server-wide hard
        /// maximum; never negative. Markups use integer math in basis points
        /// and round up only when buying. Specific and ungrouped rules
        /// (<see cref="PriceStacking.Specific"/>) always apply; of each
        /// Exclusive group the rule best for the customer applies; of each
        /// Best group the highest-priority rule applies. All chosen rules
        /// apply in priority order.
        /// </summary>
        public static long ApplyRules(long basePrice, IReadOnlyList<PriceRule> rules, bool buying, out string label)
        {
            // With no rules the base price comes back untouched, without the Floor, Ceiling or
            // MaxPrice clamps applied below.
            label = string.Empty;
            if (rules == null || rules.Count == 0)
                return basePrice;
            // Specific and ungrouped rules always apply.
            var specific = rules.Where(r => r.Stacking == PriceStacking.Specific
                                            || string.IsNullOrEmpty(r.Group)).ToList();
            // Each Exclusive group contributes one rule, judged by its effect on the base price
            // alone. Buying picks the lowest result and selling the highest, so the customer gets
            // the better side. Sorting by envelope id first makes ties go to the lowest id, since
            // OrderBy is stable.
            foreach (var exclusiveGroup in rules.Where(
                         r => r.Stacking == PriceStacking.Exclusive && !string.IsNullOrEmpty(r.Group))
                         .GroupBy(r => r.Group, StringComparer.Ordinal))
            {
                var ordered = exclusiveGroup.OrderBy(r => r.Envelope.Id.ToString(), StringComparer.Ordinal).ToList();
                specific.Add(buying
                    ? ordered.OrderBy(r => Apply(basePrice, r, buying)).First()       // best for customer
                    : ordered.OrderByDescending(r => Apply(basePrice, r, buying)).First());
            }
            // Each Best group contributes its highest-priority rule, and equal priorities fall to
            // the lowest envelope id.
            foreach (var bestGroup in rules.Where(
                         r => r.Stacking == PriceStacking.Best && !string.IsNullOrEmpty(r.Group))
                         .GroupBy(r => r.Group, StringComparer.Ordinal))
            {
                specific.Add(bestGroup
                    .OrderByDescending(r => r.Priority)
                    .ThenBy(r => r.Envelope.Id.ToString(), StringComparer.Ordinal)
                    .First());
            }
            long price = basePrice;
            // Order matters because the ops do not commute. Base 100 with Markup 1.5 then Flat +10
            // gives 160; with the Flat first it gives 165.
            foreach (var rule in specific.OrderBy(r => r.Priority)
                         .ThenBy(r => r.Envelope.Id.ToString(), StringComparer.Ordinal))
                price = Apply(price, rule, buying);
            // Clamp: never below the highest Floor nor above the lowest
            // Ceiling; globally always within [0, MaxPrice] (P.8.1).
            long floor = specific.Max(r => r.Floor);
            long ceiling = specific.Select(r => r.Ceiling).Where(c => c != null).Select(c => c!.Value)
                               .DefaultIfEmpty(MaxPrice).Min();
            // If the highest Floor exceeds the lowest Ceiling, the Floor wins.
            long result = Math.Max(floor, Math.Min(ceiling, price));
            label = string.Join(", ", specific.Where(r => !string.IsNullOrEmpty(r.DisplayLabel))
                                              .OrderBy(r => r.Priority)
                                              .Select(r => r.DisplayLabel));
            // The global clamp runs last, so even a rule Floor above MaxPrice or a negative Set
            // still ends within [0, MaxPrice].
            return Math.Max(0L, Math.Min(MaxPrice, result));
        }

        /// <summary>
        /// Server-wide hard cap on any final price (SHOPS.md P.8.1): 1e12
        /// whole units.
        /// </summary>
        public const long MaxPrice = 1_000_000_000_000L;

        private const long Bps = 10000; // markup ×10000 (P.8.1: up to 10×, 0.01% steps)

        private static long Apply(long price, PriceRule rule, bool buying)
        {
            switch (rule.Op)
            {
                case PriceOp.Markup:
                    // value is a multiplier (10 = 10x, 0.0001 = 0.01% step),
                    // clamped to [0, 10] and rounded to the nearest bps.
                    long markup = checked((long)Math.Floor(
                        Math.Max(0, Math.Min(10, rule.Value)) * Bps + 0.5));
                    // Magnitude is bounded by the hard maximum (P.8.1); checked
                    // math throws loudly rather than wrapping if that ever fails.
                    long multiplied = checked(price * markup);
                    // Both roundings favour the merchant. Value 1.25 gives 12500 bps, and price
                    // 101 gives 1,262,500: 127 when buying, 126 when selling.
                    return buying ? CeilDiv(multiplied, Bps) : multiplied / Bps;
                case PriceOp.Flat:
                    // A negative Flat lowers the price but never below zero.
                    return Math.Max(0, checked(price + Whole(rule.Value)));
                case PriceOp.Set:
                    // Set replaces the price and may be negative here; the final clamp in
                    // ApplyRules lifts it to zero.
                    return Whole(rule.Value);
                case PriceOp.Cap:
                    return Math.Min(price, Whole(rule.Value));
                case PriceOp.Floor:
                    return Math.Max(price, Whole(rule.Value));
                default:
                    // An unknown op leaves the price unchanged.
                    return price;
            }
        }

        private static long Whole(double value)
        {
            // Clamped to ±1e12 before converting, so a huge double (1e30)
            // cannot overflow the conversion.
            return checked((long)Math.Max(-1e12, Math.Min(1e12, Math.Floor(value))));
        }

        private static long CeilDiv(long a, long b)
        {
            if (b <= 0) throw new ArgumentOutOfRangeException(nameof(b));
            // Division truncates toward zero, so only a positive remainder needs the extra 1.
            // Negative dividends are already rounded up: -15 / 10 gives -1.
            return checked(a / b + ((a % b) > 0 ? 1 : 0));
        }

        /// <summary>Does a merchant rule's selector match this item (P.2)?</summary>
        public static bool Matches(ItemSelector selector, string item, string? itemType)
        {
            if (selector == null) throw new ArgumentNullException(nameof(selector));
            if (item == null) throw new ArgumentNullException(nameof(item));
            // All comparisons are ordinal and case-sensitive. An empty Prefix matches every item,
            // and a Type selector never matches an item without a type.
            switch (selector.Kind)
            {
                case ItemSelectorKind.All: return true;
                case ItemSelectorKind.Exact: return string.Equals(selector.Value, item, StringComparison.Ordinal);
                case ItemSelectorKind.Prefix: return selector.Value != null && item.StartsWith(selector.Value, StringComparison.Ordinal);
                case ItemSelectorKind.Type: return itemType != null && string.Equals(selector.Value, itemType, StringComparison.Ordinal);
                default: return false;
            }
        }

        /// <summary>
        /// Renders an amount from its minor-unit integer (hundredths) with the
        /// given decimals and plurality — display only (P.8.5). 125 → "1",
        /// 1050 + 2 decimals → "10.50".
        /// </summary>
        public static string Show(long minor, int decimals, string singular, string plural)
        {
            // Integer division truncates without rounding: 125 shows as "1", and with one decimal
            // 1059 shows as "10.5".
            long whole = minor / 100;
            long frac = Math.Abs(minor % 100);
            string text = decimals switch
            {
                1 => whole.ToString(CultureInfo.InvariantCulture) + "." + (frac / 10).ToString(CultureInfo.InvariantCulture),
                2 => whole.ToString(CultureInfo.InvariantCulture) + "."
                     + frac.ToString("00", CultureInfo.InvariantCulture),
                _ => whole.ToString(CultureInfo.InvariantCulture),
            };
            // Only exactly one whole unit (100 minor) takes the singular, so 150 is plural. An
            // empty plural falls back to the singular.
            bool one = minor == 100;
            return text + " " + (one || string.IsNullOrEmpty(plural) ? singular : plural);
        }
    }
}
