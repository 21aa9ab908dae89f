using System;
using System.Collections.Generic;

namespace ALIVE.Core.Economy
{
    /// <summary>
    /// What selling costs, as an immutable policy value.
    /// An empty <see cref="Prices"/> map means "use the game's own price sheet
    /// for everything", which is the default.
    /// </summary>
    public sealed class EconomySettings
    {
        /// <summary>Bulk materials get their own cap.</summary>
        public static readonly IReadOnlyList<string> DefaultBulkItems =
            new[] { "Wood", "Stone", "Resin", "GreydwarfEye" };

        /// <summary>
        /// Out-of-range numbers are clamped, not refused. A negative cap or budget becomes 0, which
        /// here means unlimited, and both rates are held to 0..Whole. Only bulkItems, decay and
        /// prices throw on null; clock is stored as given.
        /// </summary>
        public EconomySettings(
            int sellRateBps,
            long dailySellCap,
            int perItemCap,
            int bulkItemCap,
            IReadOnlyList<string> bulkItems,
            SellDecay decay,
            long merchantDailyBudget,
            int provenanceRateBps,
            SellClock clock,
            IReadOnlyDictionary<string, long> prices)
        {
            // A sell rate over 10000 is cut to the whole value, so a merchant never pays more than
            // the item's value.
            SellRateBps = Math.Max(0, Math.Min(SellMath.Whole, sellRateBps));
            DailySellCap = Math.Max(0L, dailySellCap);
            PerItemCap = Math.Max(0, perItemCap);
            BulkItemCap = Math.Max(0, bulkItemCap);
            BulkItems = bulkItems ?? throw new ArgumentNullException("bulkItems");
            Decay = decay ?? throw new ArgumentNullException("decay");
            MerchantDailyBudget = Math.Max(0L, merchantDailyBudget);
            ProvenanceRateBps = Math.Max(0, Math.Min(SellMath.Whole, provenanceRateBps));
            Clock = clock;
            Prices = prices ?? throw new ArgumentNullException("prices");
        }

        /// <summary>Fraction of the game's value a merchant pays, in basis points.</summary>
        public int SellRateBps { get; }

        /// <summary>Whole value one character may sell in one <see cref="Clock"/> day; 0 is unlimited.</summary>
        public long DailySellCap { get; }

        /// <summary>The cap for one item that is not a bulk material; 0 is unlimited.</summary>
        public int PerItemCap { get; }

        /// <summary>As <see cref="PerItemCap"/>, for the bulk materials. 0 is unlimited.</summary>
        public int BulkItemCap { get; }

        /// <summary>The materials that use <see cref="BulkItemCap"/> instead.</summary>
        public IReadOnlyList<string> BulkItems { get; }

        /// <summary>How the price falls with the sells already made this day.</summary>
        public SellDecay Decay { get; }

        /// <summary>Whole value (VU) the merchant pays in total across everyone on a day; 0 is unlimited.</summary>
        public long MerchantDailyBudget { get; }

        /// <summary>What share of the value an item carrying no maker keeps, in basis points.</summary>
        public int ProvenanceRateBps { get; }

        /// <summary>Which clock the caps and the decay count by.</summary>
        public SellClock Clock { get; }

        /// <summary>VU per item — the price list, consulted before the game's own price sheet.</summary>
        public IReadOnlyDictionary<string, long> Prices { get; }

        /// <summary>
        /// The value of one of an item — from <see cref="Prices"/> when it is there, else from
        /// the game's own price sheet. <c>null</c> when nothing prices it.
        /// </summary>
        public long? ValueOf(string item)
        {
            if (item == null) return null;
            long priced;
            // A listed price wins even when it is 0 or negative. SellMath.Value then pays nothing
            // for that item rather than falling back to the price sheet.
            if (Prices.TryGetValue(item, out priced)) return priced;
            long sheet;
            return PriceSheet.Default.TryGetValue(item, out sheet) ? (long?)sheet : null;
        }

        /// <summary>The cap that applies to one item.</summary>
        public int ItemCap(string item)
        {
            // Matching is ordinal and case-sensitive. A listed name gets BulkItemCap even when
            // that is 0 (unlimited) and PerItemCap is not. Duplicate entries change nothing.
            foreach (var bulk in BulkItems)
                if (string.Equals(bulk, item, StringComparison.Ordinal)) return BulkItemCap;
            return PerItemCap;
        }

        /// <summary>The default settings.</summary>
        public static EconomySettings Default { get; } = new EconomySettings(
            sellRateBps: 3000,
            dailySellCap: 600,
            perItemCap: 60,
            bulkItemCap: 300,
            bulkItems: DefaultBulkItems,
            decay: new SellDecay(8500, 3000, 10),
            merchantDailyBudget: 3000,
            provenanceRateBps: 10000,
            clock: SellClock.Real,
            prices: new Dictionary<string, long>(StringComparer.Ordinal));
    }
}
