using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// The shop document of a merchant, edited over its JSON body.
    /// </summary>
    public sealed class ShopForm : JsonForm
    {
        /// <summary>The most buyable lines one shop holds.</summary>
        public const int MaxLines = 64;

        /// <summary>The id of the default coin currency.</summary>
        public const string CoinCurrency = "alive:currency/coin";

        public ShopForm(JObject root)
            : base(root)
        {
        }

        /// <summary>A new, empty shop whose window title is its display
        /// name.</summary>
        public static ShopForm New(string name, string displayName)
        {
            return new ShopForm(new JObject
            {
                ["kind"] = "shop",
                ["id"] = "alive:shop/" + name,
                ["schema_version"] = 1,
                ["display_name"] = displayName ?? string.Empty,
                ["window_title"] = displayName ?? string.Empty,
                ["buy_entries"] = new JArray()
            });
        }

        public string WindowTitle
        {
            get { return Text(Root, "window_title"); }
            set { SetText(Root, "window_title", value); }
        }

        /// <summary>What the shop says when it greets a visitor.</summary>
        public string Greeting
        {
            get { return Text(Root, "greeting"); }
            set { SetText(Root, "greeting", value); }
        }

        /// <summary>The NPC that owns this shop.</summary>
        public string OwnerNpc
        {
            get { return Text(Root, "owner_npc"); }
            set { SetText(Root, "owner_npc", value); }
        }

        /// <summary>The currencies this shop accepts, in their stored
        /// order.</summary>
        public IReadOnlyList<string> AcceptedCurrencies
        {
            get { return Strings(Root, "accepted_currencies"); }
            set { SetStrings(Root, "accepted_currencies", value ?? new List<string>()); }
        }

        /// <summary>Makes the currency the only accepted and the primary one
        /// when the shop accepts none yet; returns whether it did.</summary>
        public bool TakeByDefault(string currency)
        {
            // An empty currency, or a shop that already accepts any currency, leaves everything
            // unchanged.
            if (string.IsNullOrEmpty(currency) || AcceptedCurrencies.Count > 0)
            {
                return false;
            }
            // The accepted list is written before the primary, so both name the same currency.
            AcceptedCurrencies = new List<string> { currency };
            PrimaryCurrency = currency;
            return true;
        }

        /// <summary>The currency new lines are priced in; when empty, the
        /// first accepted currency is used.</summary>
        public string PrimaryCurrency
        {
            get { return Text(Root, "primary_currency"); }
            set { SetText(Root, "primary_currency", value); }
        }

        /// <summary>Opening time; null when the shop has no hours.</summary>
        public double? OpensAt
        {
            get { return Real(Child(Root, "open_hours", false), "from"); }
        }

        public double? ClosesAt
        {
            get { return Real(Child(Root, "open_hours", false), "to"); }
        }

        public void SetHours(double? from, double? to)
        {
            // The hours are kept only when both ends are given; a missing end removes them
            // entirely.
            if (from == null || to == null)
            {
                Root.Remove("open_hours");
                return;
            }
            Root["open_hours"] = new JObject { ["from"] = from.Value, ["to"] = to.Value };
        }

        /// <summary>The line spoken to a visitor while the shop is
        /// closed.</summary>
        public string ClosedMessage
        {
            get { return Text(Root, "closed_message"); }
            set { SetText(Root, "closed_message", value); }
        }

        /// <summary>The player's menu line that opens trade.</summary>
        public string PlayerLine
        {
            get { return Text(Root, "player_line"); }
            set { SetText(Root, "player_line", value); }
        }

        /// <summary>The player's menu line while the shop is closed.</summary>
        public string PlayerLineClosed
        {
            get { return Text(Root, "player_line_closed"); }
            set { SetText(Root, "player_line_closed", value); }
        }

        /// <summary>How the shop restocks.</summary>
        public string RestockMode
        {
            get { return Text(Root, "restock_mode"); }
            set { SetText(Root, "restock_mode", value); }
        }

        public long RestockIntervalSeconds
        {
            get { return Number(Root, "restock_interval_seconds", 0L); }
            set
            {
                // Zero or a negative interval removes the field, which then reads back as 0.
                if (value <= 0L)
                {
                    Root.Remove("restock_interval_seconds");
                    return;
                }
                Root["restock_interval_seconds"] = value;
            }
        }

        /// <summary>The shop's denomination ladder, written largest rung
        /// first. Rungs without an item are dropped, and an empty ladder
        /// removes the denomination altogether.</summary>
        public IReadOnlyList<LadderRung> Ladder
        {
            get
            {
                JArray array = Child(Root, "denomination", false)?["ladder"] as JArray;
                return array == null ? new List<LadderRung>()
                    : array.OfType<JObject>().Select(r => new LadderRung
                    {
                        Item = Text(r, "item"),
                        Vu = Number(r, "vu", 1L)
                    }).ToList();
            }
            set
            {
                List<LadderRung> rungs = (value ?? new List<LadderRung>())
                    .Where(r => !string.IsNullOrEmpty(r.Item)).ToList();
                // An empty ladder removes the whole denomination, its credit limit included.
                if (rungs.Count == 0)
                {
                    Root.Remove("denomination");
                    return;
                }
                JObject mode = Child(Root, "denomination", true);
                mode["mode"] = "item_ladder";
                // Rungs are stored largest vu first; the sort is stable, so rungs of equal vu keep
                // their given order.
                mode["ladder"] = new JArray(rungs
                    .OrderByDescending(r => r.Vu)
                    .Select(r => new JObject { ["item"] = r.Item, ["vu"] = r.Vu }));
            }
        }

        /// <summary>The credit limit of the denomination, in vu, clamped to
        /// 0 ... 1,000,000 on write; only set when a denomination
        /// exists.</summary>
        public long? CreditLimit
        {
            get
            {
                JToken raw = Child(Root, "denomination", false)?["credit_limit"];
                // An absent or JSON-null limit reads as null, which keeps it apart from a stored
                // 0.
                return raw == null || raw.Type == JTokenType.Null
                    ? (long?)null : Number(Child(Root, "denomination", false), "credit_limit", 0L);
            }
            set
            {
                JObject mode = Child(Root, "denomination", false);
                // Without a denomination the write is ignored, so a ladder must be set before a
                // credit limit.
                if (mode == null)
                {
                    return;
                }
                if (value == null)
                {
                    mode.Remove("credit_limit");
                    return;
                }
                // The limit is clamped on write: -5 is stored as 0 and 2,000,000 as 1,000,000.
                mode["credit_limit"] = Math.Max(0L, Math.Min(1000000L, value.Value));
            }
        }

        /// <summary>The buyable lines of this shop, by display order.</summary>
        public IReadOnlyList<LineForm> Lines
        {
            get
            {
                // OrderBy is stable, so lines with equal display orders keep their stored
                // sequence.
                return (ArrayOf(Root, "buy_entries", false) ?? new JArray()).OfType<JObject>()
                    .Select(o => new LineForm(o)).OrderBy(l => l.DisplayOrder).ToList();
            }
        }

        /// <summary>One line for this item, appended after the existing
        /// ones, with a count of one and a price of one in the primary
        /// currency (or the first accepted one), or one vu when the shop
        /// names no currency.</summary>
        public LineForm AddLine(string item)
        {
            JArray lines = ArrayOf(Root, "buy_entries", true);
            // Adding is refused once the shop holds MaxLines entries; the array is left unchanged.
            if (lines.Count >= MaxLines)
            {
                throw new InvalidOperationException(
                    "A shop has at most " + MaxLines + " lines here.");
            }
            string slug = Slug(item);
            string id = slug;
            HashSet<string> taken = new HashSet<string>(
                lines.OfType<JObject>().Select(e => Text(e, "entry_id")),
                StringComparer.Ordinal);
            // Ids are compared ordinally and the first free suffix from 2 upward is taken; if
            // "iron_sword" is taken, the next is "iron_sword_2", then "iron_sword_3".
            for (int suffix = 2; taken.Contains(id); suffix++)
            {
                id = slug + "_" + suffix.ToString(CultureInfo.InvariantCulture);
            }
            JObject entry = new JObject
            {
                ["entry_id"] = id,
                ["item"] = item,
                ["count"] = 1L
            };
            IReadOnlyList<string> accepted = AcceptedCurrencies;
            // The price currency is the primary one, then the first accepted one; with neither,
            // the line is priced at one vu.
            string currency = PrimaryCurrency.Length > 0 ? PrimaryCurrency
                : accepted.Count > 0 ? accepted[0] : string.Empty;
            entry["price"] = currency.Length > 0
                ? (JToken)new JObject { ["currency"] = currency, ["amount"] = 1L }
                : new JObject { ["vu"] = 1L };
            // The next order is the highest stored order plus one, not the count, so gaps never
            // cause a clash; orders 1, 2 and 5 give 6.
            entry["display_order"] = lines.Count == 0 ? 1L
                : lines.OfType<JObject>().Max(e => Number(e, "display_order", 0L)) + 1;
            lines.Add(entry);
            return new LineForm(entry);
        }

        public void RemoveLine(LineForm line)
        {
            if (line == null)
            {
                throw new ArgumentNullException("line");
            }
            line.Entry.Remove();
            // The lines are re-read after the removal and renumbered from 1, which closes the gap
            // it left.
            Renumber(Lines);
        }

        /// <summary>Moves a line one place up or down, by the sign of the
        /// step; a line already at that end stays put.</summary>
        public void MoveLine(LineForm line, int step)
        {
            if (line == null)
            {
                throw new ArgumentNullException("line");
            }
            List<LineForm> lines = Lines.ToList();
            // Lines builds new wrappers on every read, so the line is found by its underlying
            // entry rather than by the wrapper itself.
            int index = lines.FindIndex(l => ReferenceEquals(l.Entry, line.Entry));
            int target = index + Math.Sign(step);
            // A line not in this shop gives index -1 and is left alone. Only the sign of step
            // counts, so a step of 5 still moves one place. A step of 0 swaps the line with itself
            // and only renumbers.
            if (index < 0 || target < 0 || target >= lines.Count)
            {
                return;
            }
            LineForm moved = lines[index];
            lines[index] = lines[target];
            lines[target] = moved;
            // Renumbering writes 1 to n in the new order, so any earlier gaps disappear.
            Renumber(lines);
        }

        /// <summary>The ids of the barter recipes this shop offers.</summary>
        public IReadOnlyList<string> Trades
        {
            get { return Strings(Root, "barter_recipes"); }
            set { SetStrings(Root, "barter_recipes", value ?? new List<string>()); }
        }

        /// <summary>Whether the shop buys goods from players. A sell_policy
        /// body without "enabled" reads as on; switching off writes
        /// "enabled": false and keeps the rest of the body. Switching on
        /// removes that flag, and a new body starts in the "unset" mode
        /// with the default refusals.</summary>
        public bool Buys
        {
            get
            {
                JObject body = Child(Root, "sell_policy", false);
                // A shop with no sell_policy never buys; one with a body buys unless "enabled" is
                // false.
                return body != null && Flag(body, "enabled", true);
            }
            set
            {
                JObject body = Child(Root, "sell_policy", false);
                if (!value)
                {
                    if (body != null)
                    {
                        // Without a body there is nothing to switch off, since an absent body
                        // already reads as off.
                        body["enabled"] = false;
                    }
                    return;
                }
                if (body == null)
                {
                    body = Child(Root, "sell_policy", true);
                    body["mode"] = "unset";
                    // The default refusals go only into a new body; an existing deny list is left
                    // as it is.
                    body["deny"] = new JArray(DefaultRefused.Select(i => new JObject { ["prefab"] = i }));
                }
                // Removing the flag turns buying on, since a missing "enabled" reads as true.
                body.Remove("enabled");
            }
        }

        /// <summary>Turns off bank payment for this shop; false removes the
        /// field.</summary>
        public bool DisableBankPayment
        {
            get { return Flag(Root, "disable_bank_payment", false); }
            set
            {
                if (value)
                {
                    Root["disable_bank_payment"] = true;
                    return;
                }
                Root.Remove("disable_bank_payment");
            }
        }

        /// <summary>What the shop buys: "biome", "items" or "unset".
        /// Switching to "biome" clears the items and defaults the biome;
        /// any other mode clears the biome.</summary>
        public string BuyMode
        {
            get
            {
                JObject body = Child(Root, "sell_policy", false);
                if (body == null)
                {
                    return "unset";
                }
                string mode = Text(body, "mode");
                // A body with no mode reads as "selectors", a mode this setter never writes.
                return mode.Length > 0 ? mode : "selectors";
            }
            set
            {
                JObject body = Child(Root, "sell_policy", true);
                // Any value other than "biome" or "items", "selectors" included, is stored as
                // "unset".
                body["mode"] = value == "biome" || value == "items" ? value : "unset";
                if (value == "biome")
                {
                    body.Remove("items");
                    // An existing biome is kept; the default is filled in only when the field is
                    // absent or null.
                    if (body["biome"] == null || body["biome"].Type == JTokenType.Null)
                    {
                        body["biome"] = "Meadows";
                    }
                }
                else
                {
                    body.Remove("biome");
                }
                // The allow list is cleared on every mode change.
                body.Remove("allow");
            }
        }

        /// <summary>The first entry of <see cref="BuyBiomes"/>.</summary>
        public string BuyBiome
        {
            get { return BuyBiomes.Count > 0 ? BuyBiomes[0] : string.Empty; }
            // An empty value passes an empty list, which BuyBiomes leaves unwritten.
            set { BuyBiomes = !string.IsNullOrEmpty(value) ? new List<string> { value } : new List<string>(); }
        }

        /// <summary>The biomes the shop buys from; "biome" is a single string
        /// or an array. One entry is written as a bare string, more as an
        /// array, and an empty set leaves the field as it is.</summary>
        public IReadOnlyList<string> BuyBiomes
        {
            get
            {
                JToken biome = Child(Root, "sell_policy", false)?["biome"];
                List<JToken> tokens = biome is JArray array ? array.ToList()
                    : biome != null ? new List<JToken> { biome } : new List<JToken>();
                // Non-string and empty entries are skipped, whether the field is a string or an
                // array.
                return tokens.Where(t => t.Type == JTokenType.String)
                    .Select(t => (string)t ?? string.Empty).Where(b => b.Length > 0).ToList();
            }
            set
            {
                List<string> biomes = (value ?? new List<string>())
                    .Where(b => !string.IsNullOrWhiteSpace(b)).Distinct(StringComparer.Ordinal).ToList();
                if (biomes.Count == 0)
                {
                    // Returning before the body lookup means an empty set creates no sell_policy.
                    return;
                }
                JObject body = Child(Root, "sell_policy", true);
                // A single biome is written as a bare string, so a round trip of a one-element
                // array turns it into a string.
                body["biome"] = biomes.Count == 1
                    ? (JToken)biomes[0] : new JArray(biomes.Cast<object>().ToArray());
            }
        }

        /// <summary>The one-day buying limit, 0 being none; capped at
        /// 100,000.</summary>
        public long BuyDailyLimit
        {
            get { return Number(Child(Root, "sell_policy", false), "daily_limit", 0L); }
            set
            {
                JObject body = Child(Root, "sell_policy", value > 0L);
                // Zero or less removes the limit, and larger values are capped: 250,000 is stored
                // as 100,000.
                if (value <= 0L) { body?.Remove("daily_limit"); return; }
                body["daily_limit"] = Math.Min(100000L, value);
            }
        }

        /// <summary>The per-item buy terms, one row per item: an amount, a
        /// currency and a daily limit, each optional.</summary>
        public IReadOnlyList<BuyItemRow> BuyItems
        {
            get
            {
                JArray list = Child(Root, "sell_policy", false)?["items"] as JArray;
                return list == null ? new List<BuyItemRow>()
                    : list.OfType<JObject>().Select(o => new BuyItemRow
                    {
                        Item = Text(o, "item"),
                        Amount = o["amount"] is JValue amount && amount.Type == JTokenType.Integer ? (long)amount : (long?)null,
                        Currency = Text(o, "currency"),
                        DailyLimit = Number(o, "daily_limit", 0L)
                    }).ToList();
            }
            set
            {
                JObject body = Child(Root, "sell_policy", false);
                // Rows without an item are dropped, and for a repeated item only the first row is
                // kept.
                List<BuyItemRow> rows = (value ?? new List<BuyItemRow>())
                    .Where(r => !string.IsNullOrEmpty(r.Item)).GroupBy(r => r.Item, StringComparer.Ordinal).Select(g => g.First()).ToList();
                if (rows.Count == 0) { body?.Remove("items"); return; }
                (body ?? Child(Root, "sell_policy", true))["items"] = new JArray(rows.Select(r =>
                {
                    JObject entry = new JObject { ["item"] = r.Item };
                    // A null amount is left out, and a negative one is stored as 0.
                    if (r.Amount != null) { entry["amount"] = Math.Max(0L, r.Amount.Value); }
                    if (!string.IsNullOrEmpty(r.Currency)) { entry["currency"] = r.Currency; }
                    // A row limit of 0 is left out, and larger ones are capped at 100,000 like the
                    // shop limit.
                    if (r.DailyLimit > 0L) { entry["daily_limit"] = Math.Min(100000L, r.DailyLimit); }
                    return entry;
                }));
            }
        }

        /// <summary>The refused prefab prefixes; deny entries of any other
        /// shape are kept as they are.</summary>
        public IReadOnlyList<string> RefusedPrefixes
        {
            get
            {
                JArray deny = Child(Root, "sell_policy", false)?["deny"] as JArray;
                return deny == null ? new List<string>()
                    : deny.OfType<JObject>().Select(o => Text(o, "prefab_prefix"))
                        .Where(p => p.Length > 0).ToList();
            }
            set
            {
                JObject body = Child(Root, "sell_policy", false);
                JArray deny = body?["deny"] as JArray;
                List<JObject> kept = deny == null ? new List<JObject>()
                    : deny.OfType<JObject>().Where(d => d["prefab_prefix"] == null).ToList();
                List<JObject> entries = kept.Concat((value ?? new List<string>())
                    .Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal)
                    .Select(v => new JObject { ["prefab_prefix"] = v })).ToList();
                if (entries.Count == 0) { body?.Remove("deny"); return; }
                (body ?? Child(Root, "sell_policy", true))["deny"] = new JArray(entries);
            }
        }

        /// <summary>The rate the shop pays for goods it buys; null removes
        /// it.</summary>
        public double? SellRate
        {
            get { return Real(Child(Root, "sell_policy", false), "rate"); }
            set
            {
                JObject body = Child(Root, "sell_policy", value != null);
                if (value == null) { body?.Remove("rate"); return; }
                body["rate"] = value.Value;
            }
        }

        /// <summary>The daily buying budget, 0 being none.</summary>
        public long SellBudget
        {
            get { return Number(Child(Root, "sell_policy", false), "daily_budget", 0L); }
            set
            {
                JObject body = Child(Root, "sell_policy", value > 0L);
                if (value <= 0L) { body?.Remove("daily_budget"); return; }
                // Unlike the daily limit, the budget is stored without an upper cap.
                body["daily_budget"] = value;
            }
        }

        /// <summary>What the shop says when it refuses to buy.</summary>
        public string RefuseMessage
        {
            get { return Text(Child(Root, "sell_policy", false), "refuse_message"); }
            set { if (Child(Root, "sell_policy", !string.IsNullOrEmpty(value)) is JObject body) SetText(body, "refuse_message", value); }
        }

        /// <summary>The refused prefabs; deny entries of any other shape are
        /// kept as they are.</summary>
        public IReadOnlyList<string> Refused
        {
            get
            {
                JArray deny = Child(Root, "sell_policy", false)?["deny"] as JArray;
                return deny == null ? new List<string>()
                    : deny.OfType<JObject>().Select(o => Text(o, "prefab")).Where(p => p.Length > 0).ToList();
            }
            set
            {
                JObject body = Child(Root, "sell_policy", false);
                JArray deny = body?["deny"] as JArray;
                List<JObject> kept = deny == null ? new List<JObject>()
                    : deny.OfType<JObject>().Where(d => d["prefab"] == null).ToList();
                List<JObject> entries = (value ?? new List<string>()).Where(v => !string.IsNullOrEmpty(v))
                    .Distinct(StringComparer.Ordinal).Select(v => new JObject { ["prefab"] = v }).Concat(kept).ToList();
                if (entries.Count == 0) { body?.Remove("deny"); return; }
                (body ?? Child(Root, "sell_policy", true))["deny"] = new JArray(entries);
            }
        }

        /// <summary>The per-item price overrides that carry an "amount";
        /// other overrides are kept as they are.</summary>
        public IReadOnlyList<PriceRow> SellPrices
        {
            get
            {
                JObject prices = Child(Root, "sell_policy", false)?["per_item_overrides"] as JObject;
                return prices == null ? new List<PriceRow>()
                    : prices.Properties().Where(p => p.Value is JObject v && v["amount"] != null)
                        .Select(p => new PriceRow { Item = p.Name, Vu = Number((JObject)p.Value, "amount", 0L) }).ToList();
            }
            set
            {
                JObject body = Child(Root, "sell_policy", true);
                JObject prices = Child(body, "per_item_overrides", true);
                // The matching properties are copied to a list first, because removing them while
                // enumerating the object itself would change it mid-loop.
                foreach (var p in prices.Properties().Where(p => p.Value is JObject v && v["amount"] != null).ToList())
                {
                    p.Remove();
                }
                // Rows are written in turn, so a later row for the same item replaces an earlier
                // one; negative values are stored as 0.
                foreach (PriceRow r in (value ?? new List<PriceRow>()).Where(r => !string.IsNullOrEmpty(r.Item)))
                {
                    prices[r.Item] = new JObject { ["amount"] = Math.Max(0L, r.Vu) };
                }
                // The overrides object is dropped only when no override of any shape is left.
                if (prices.Count == 0) { body.Remove("per_item_overrides"); }
            }
        }

        private static void Renumber(IEnumerable<LineForm> lines)
        {
            int next = 1;
            foreach (LineForm line in lines)
            {
                line.Entry["display_order"] = next++;
            }
        }

        /// <summary>The refusals a newly enabled sell policy starts
        /// with.</summary>
        public static readonly IReadOnlyList<string> DefaultRefused = new[]
        {
            "Wood", "Stone", "Resin", "GreydwarfEye", "Feathers"
        };

        /// <summary>A lower-case id of letters, digits and underscores, at
        /// most 48 characters long.</summary>
        private static string Slug(string item)
        {
            // A null item slugs to "line". Every character outside a to z and 0 to 9 becomes an
            // underscore, so "Iron Sword+1" gives "iron_sword_1".
            char[] chars = (item ?? "line").ToLowerInvariant().Select(c =>
                c >= 'a' && c <= 'z' || c >= '0' && c <= '9' ? c : '_').ToArray();
            string slug = new string(chars).Trim('_');
            // Truncation to 48 comes after trimming, so the slug can end in an underscore, and a
            // suffix added later can take the id past 48 characters.
            return slug.Length == 0 ? "line" : slug.Length > 48 ? slug.Substring(0, 48) : slug;
        }
    }
}
