using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Economy;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// The server's one economy: what sheets may pay from the coin and at what
    /// rate, plus the spendable catalog.
    /// </summary>
    public sealed class EconomyForm : JsonForm
    {
        /// <summary>
        /// Fixed id of the single economy document; New always stamps this one.
        /// </summary>
        public const string ServerId = "alive:economy/server";

        public EconomyForm(JObject root) : base(root) { }

        /// <summary>
        /// Starts from EconomySettings.Default and writes each basis-point rate as a fraction, so a
        /// fresh form reads back the same percentages the getters fall back to.
        /// </summary>
        public static EconomyForm New()
        {
            EconomySettings d = EconomySettings.Default;
            return new EconomyForm(new JObject
            {
                ["kind"] = "economy", ["id"] = ServerId, ["schema_version"] = 1,
                ["display_name"] = "Economy",
                ["sell_rate"] = Fraction(d.SellRateBps),
                ["daily_sell_cap"] = d.DailySellCap,
                ["per_item_cap"] = d.PerItemCap,
                ["bulk_item_cap"] = d.BulkItemCap,
                ["bulk_items"] = new JArray((object)d.BulkItems),
                ["decay"] = new JObject { ["rate"] = Fraction(d.Decay.RateBps), ["floor"] = Fraction(d.Decay.FloorBps), ["bucket"] = d.Decay.Bucket },
                ["merchant_daily_budget"] = d.MerchantDailyBudget,
                ["provenance_rate"] = Fraction(d.ProvenanceRateBps),
                ["sell_clock"] = "real",
                // The catalog: every price there is, one sheet.
                ["prices"] = new JObject(),
            });
        }

        // Percentages, not basis points: the numbers a designer says out loud.
        // Stored as the fraction the `_rate` fields mean everywhere else.

        /// <summary>The single price sheet, every item with its vū.</summary>
        public IReadOnlyList<PriceRow> Prices
        {
            get
            {
                // A missing prices object gives an empty list, and a non-integer price reads as 0.
                // Rows come sorted by ordinal item name, not in document order.
                return (Root["prices"] as JObject)?.Properties()
                    .Select(p => new PriceRow { Item = p.Name, Vu = p.Value.Type == JTokenType.Integer ? (long)p.Value : 0 })
                    .OrderBy(r => r.Item, StringComparer.Ordinal).ToList() ?? new List<PriceRow>();
            }
            set
            {
                // The catalog is rebuilt from scratch, so items left out of the new list are
                // removed, and a null list clears it.
                JObject o = new JObject();
                foreach (PriceRow row in (value ?? new List<PriceRow>()).Where(r => !String.IsNullOrEmpty(r.Item)))
                    o[row.Item] = Math.Max(0, Math.Min(1000000, row.Vu));
                Root["prices"] = o;
            }
        }

        public long? ValueOf(string item)
        {
            // A catalog entry wins even at 0, which hides the default price for that item.
            PriceRow row = Prices.FirstOrDefault(r => String.Equals(r.Item, item, StringComparison.Ordinal));
            if (row != null) return row.Vu;
            // Falls back to the default price sheet, so a dropdown over items
            // is never empty for anything shipped.
            long v;
            // Null when neither the catalog nor the default sheet has the item.
            return PriceSheet.Default.TryGetValue(item ?? String.Empty, out v) ? (long?)v : null;
        }

        /// <summary>Pays a sheet earns, as a percentage of its value.</summary>
        public long SellRatePercent { get { return Percent(Root, "sell_rate", EconomySettings.Default.SellRateBps); } set { Root["sell_rate"] = Math.Max(0, Math.Min(76, value)) / 100.0; } }

        /// <summary>Whole coins a player can earn from selling per day.</summary>
        public long DailySellCap { get { return Number(Root, "daily_sell_cap", EconomySettings.Default.DailySellCap); } set { Root["daily_sell_cap"] = Math.Max(1, value); } }

        /// <summary>whole coins one sheet of any item may ever earn.</summary>
        public long PerItemCap { get { return Number(Root, "per_item_cap", EconomySettings.Default.PerItemCap); } set { Root["per_item_cap"] = Math.Max(1, value); } }

        /// <summary>A bulk sale earns at most this many units.</summary>
        public long BulkItemCap { get { return Number(Root, "bulk_item_cap", EconomySettings.Default.BulkItemCap); } set { Root["bulk_item_cap"] = Math.Max(1, value); } }

        /// <summary>Items sold in bulk.</summary>
        public IReadOnlyList<string> BulkItems { get { return Root["bulk_items"] is JArray ? Strings(Root, "bulk_items") : EconomySettings.Default.BulkItems.ToList(); } set { Root["bulk_items"] = new JArray((value ?? new List<string>()).Where(v => !String.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal)); } }

        /// <summary>How fast yesterday's sales stop counting toward today's pay.</summary>
        public long DecayRatePercent { get { return Percent(Child(Root, "decay", false), "rate", EconomySettings.Default.Decay.RateBps); } set { Child(Root, "decay", true)["rate"] = Math.Max(1, Math.Min(100, value)) / 100.0; } }

        /// <summary>Pay never falls below this share of the sheet.</summary>
        public long DecayFloorPercent { get { return Percent(Child(Root, "decay", false), "floor", EconomySettings.Default.Decay.FloorBps); } set { Child(Root, "decay", true)["floor"] = Math.Max(0, Math.Min(100, value)) / 100.0; } }

        /// <summary>Days of sales that count at once.</summary>
        public long DecayBucket { get { return Number(Child(Root, "decay", false), "bucket", EconomySettings.Default.Decay.Bucket); } set { Child(Root, "decay", true)["bucket"] = Math.Max(1, Math.Min(1000, value)); } }

        /// <summary>
        /// Floored at 1 when set, with no upper clamp.
        /// </summary>
        public long MerchantDailyBudget { get { return Number(Root, "merchant_daily_budget", EconomySettings.Default.MerchantDailyBudget); } set { Root["merchant_daily_budget"] = Math.Max(1, value); } }

        public long ProvenancePercent { get { return Percent(Root, "provenance_rate", EconomySettings.Default.ProvenanceRateBps); } set { Root["provenance_rate"] = Math.Max(0, Math.Min(100, value)) / 100.0; } }

        /// <summary>real | game.</summary>
        public string SellClock { get { return String.IsNullOrEmpty(Text(Root, "sell_clock")) ? "real" : Text(Root, "sell_clock"); } set { Root["sell_clock"] = value == "game" ? "game" : "real"; } }

        /// <summary>
        /// Basis points to fraction: 2500 becomes 0.25.
        /// </summary>
        private static double Fraction(int bps) { return bps / 10000.0; }
        private static long Percent(JObject o, string name, int fallbackBps)
        {
            // The default's rate is used whenever the field yields no number.
            double v = (double?)Real(o, name) ?? Fraction(fallbackBps);
            // Rounds half up to a whole percent, so 0.125 reads as 13 and 0.334 as 33. Writing
            // that percent back stores 0.33, so finer stored rates are lost. checked makes an
            // out-of-range or NaN value throw OverflowException instead of wrapping.
            return checked((long)Math.Floor(v * 100 + 0.5));
        }
    }
}
