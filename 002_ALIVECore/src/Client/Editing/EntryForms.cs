/*
 * Wraps JSON entries for shop lines, trade recipes and currencies as editable forms. Getters read
 * fields through the JsonForm helpers, and setters write straight back into the root object.
 * Setters clamp numbers to valid ranges. They often remove a key or a whole sub-object instead of
 * storing a default, so a missing key means "off", "none" or the default value.
 */
namespace ALIVE.Core.Client.Editing;

using System;
using System.Linq;
using Newtonsoft.Json.Linq;

public sealed class BuyItemRow
{
    public string Item { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public long? Amount { get; set; }
    public long DailyLimit { get; set; }
}

/// <summary>A line of a shop or store: item, count, price — and stock or a limit.</summary>
public sealed class LineForm : JsonForm
{
    public LineForm(JObject entry) : base(entry) { }

    public JObject Entry => Root;
    public string EntryId => Text(Root, "entry_id");

    public string Item { get => Text(Root, "item"); set => SetText(Root, "item", value); }
    /// <summary>
    /// The setter clamps to at least 1, so setting 0 or -5 stores 1.
    /// </summary>
    public long Count { get => Number(Root, "count", 1); set => Root["count"] = Math.Max(1, value); }

    /// <summary>Empty means the price is given in vu.</summary>
    public string Currency => Text(Child(Root, "price"), "currency");
    /// <summary>
    /// The key read here depends on Currency, matching the two shapes SetPrice writes: "amount"
    /// with a currency, "vu" without one.
    /// </summary>
    public long Price => Currency.Length > 0 ? Number(Child(Root, "price"), "amount") : Number(Child(Root, "price"), "vu");

    public void SetPrice(string currency, long amount)
    {
        // Replaces the whole price object. A vu price is clamped to at least 1 and a currency
        // price to at least 0, so SetPrice("", 0) stores vu 1 and SetPrice("gold", -3) stores
        // amount 0.
        JObject old = Child(Root, "price");
        JObject price = string.IsNullOrEmpty(currency)
            ? new JObject { ["vu"] = Math.Max(1, amount) }
            : new JObject { ["currency"] = currency, ["amount"] = Math.Max(0, amount) };
        // Any existing "rules" are copied into the new object, because overwriting "price" below
        // would otherwise drop them.
        JToken? rules = old?["rules"];
        if (rules is not null) price["rules"] = rules.DeepClone();
        Root["price"] = price;
    }

    public bool Limited => string.Equals(Text(Child(Root, "stock"), "mode"), "limited", StringComparison.Ordinal);
    public long StockInitial => Number(Child(Root, "stock"), "initial");
    public long StockMax => Number(Child(Root, "stock"), "max");
    public long StockRestock => Number(Child(Root, "stock"), "restock_amount");

    public void SetStock(bool limited, long initial = 0, long max = 0, long restock = 0)
    {
        // Passing false deletes the stock object, and that is what makes Limited read false.
        if (!limited) { Root.Remove("stock"); return; }
        // The cap is at least 1, and the initial stock is clamped into 0..cap. SetStock(true, 50,
        // 20) stores initial 20 and max 20. A negative restock becomes 0.
        long cap = Math.Max(1, max);
        Root["stock"] = new JObject
        {
            ["mode"] = "limited",
            ["initial"] = Math.Min(cap, Math.Max(0, initial)),
            ["max"] = cap,
            ["restock_amount"] = Math.Max(0, restock),
        };
    }

    /// <summary>Count per player; zero means no limit.</summary>
    public long LimitCount => Number(Child(Root, "limit_per_player"), "count");
    public string LimitWindow => Text(Child(Root, "limit_per_player"), "window");

    /// <summary>Which clock "day" means: "game" (the default) or another named clock.</summary>
    public string LimitClock
    {
        // A missing or empty clock reads as "game".
        get { string v = Text(Child(Root, "limit_per_player"), "clock"); return v.Length == 0 ? "game" : v; }
        set
        {
            JObject? rule = Child(Root, "limit_per_player");
            // The setter does nothing when no limit rule exists, so SetLimit must run first.
            // "game" is stored by removing the key.
            if (rule is null) return;
            if (string.IsNullOrEmpty(value) || value == "game") rule.Remove("clock");
            else rule["clock"] = value;
        }
    }

    public void SetLimit(long count, string window)
    {
        // A count of zero or below deletes the whole rule, including any clock.
        if (count <= 0) { Root.Remove("limit_per_player"); return; }
        // The rule is created if missing. An existing rule keeps its other keys, such as "clock",
        // when count and window are rewritten. An empty window defaults to "day".
        JObject rule = Child(Root, "limit_per_player", make: true)!;
        rule["count"] = count;
        rule["window"] = string.IsNullOrEmpty(window) ? "day" : window;
    }

    /// <summary>
    /// False is stored by removing the key, not by writing false.
    /// </summary>
    public bool Featured { get => Flag(Root, "featured"); set { if (value) Root["featured"] = true; else Root.Remove("featured"); } }
    /// <summary>
    /// A missing display_order falls back to long.MaxValue.
    /// </summary>
    public long DisplayOrder => Number(Root, "display_order", long.MaxValue);
}

/// <summary>One side's item of a trade: one line, two sides (give/get).</summary>
public sealed class TradeItem
{
    public string Item { get; set; } = string.Empty;
    public long Count { get; set; } = 1;
}

/// <summary>A trade recipe entry.</summary>
public sealed class TradeForm : JsonForm
{
    public TradeForm(JObject root) : base(root) { }

    /// <summary>
    /// The name is concatenated into the id unchecked, and inputs and outputs start empty.
    /// </summary>
    public static TradeForm New(string name, string displayName) =>
        new(new JObject
        {
            ["kind"] = "trade_recipe",
            ["id"] = "alive:trade_recipe/" + name,
            ["schema_version"] = 1,
            ["display_name"] = displayName ?? string.Empty,
            ["inputs"] = new JArray(),
            ["outputs"] = new JArray(),
        });

    public string Description { get => Text(Root, "description"); set => SetText(Root, "description", value); }

    /// <summary>
    /// Gives maps to "inputs" and Gets to "outputs". Each getter returns a fresh list, so the JSON
    /// changes only when a list is assigned back.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TradeItem> Gives { get => Items("inputs"); set => SetItems("inputs", value); }
    public System.Collections.Generic.IReadOnlyList<TradeItem> Gets { get => Items("outputs"); set => SetItems("outputs", value); }

    /// <summary>
    /// The same limit pattern as LineForm, but kept under "limit". SetLimit must create the rule
    /// before LimitClock can be set.
    /// </summary>
    public long LimitCount => Number(Child(Root, "limit"), "count");
    public string LimitWindow => Text(Child(Root, "limit"), "window");
    public string LimitClock
    {
        get { string v = Text(Child(Root, "limit"), "clock"); return v.Length == 0 ? "game" : v; }
        set
        {
            JObject? rule = Child(Root, "limit");
            if (rule is null) return;
            if (string.IsNullOrEmpty(value) || value == "game") rule.Remove("clock");
            else rule["clock"] = value;
        }
    }

    public void SetLimit(long count, string window)
    {
        if (count <= 0) { Root.Remove("limit"); return; }
        JObject rule = Child(Root, "limit", make: true)!;
        rule["count"] = count;
        rule["window"] = string.IsNullOrEmpty(window) ? "day" : window;
    }

    /// <summary>Seconds between trades. Zero removes the cooldown.</summary>
    public long CooldownSeconds
    {
        get => Number(Root, "cooldown_seconds");
        // Zero or a negative value removes the key, so the getter then reads it as absent.
        set { if (value <= 0) Root.Remove("cooldown_seconds"); else Root["cooldown_seconds"] = value; }
    }


    private System.Collections.Generic.List<TradeItem> Items(string field) =>
        ((ArrayOf(Root, field) ?? new JArray()).OfType<JObject>()
            .Where(o => o["item"] is not null)
            .Select(o => new TradeItem { Item = Text(o, "item"), Count = Number(o, "count", 1) }))
        .ToList();

    // Existing lines keep their other fields, and lines without an item
    // (currency lines) are kept at the end.
    private void SetItems(string field, System.Collections.Generic.IReadOnlyList<TradeItem> items)
    {
        JArray array = ArrayOf(Root, field, make: true)!;
        // Both groups are captured before Clear, holding the removed line objects for reuse below.
        var currencyLines = array.OfType<JObject>().Where(o => o["item"] is null).ToList();
        var oldItems = array.OfType<JObject>().Where(o => o["item"] is not null).ToList();
        array.Clear();
        int index = 0;
        // Rows with an empty item are skipped.
        foreach (TradeItem t in items ?? new System.Collections.Generic.List<TradeItem>())
        {
            if (string.IsNullOrEmpty(t.Item)) continue;
            // Lines are matched by position. The nth kept row starts from a clone of the nth old
            // item line, so its extra fields carry over. With old [A{x:1}, B] and new [C], C keeps
            // x:1 and B is dropped. Skipped rows do not advance index.
            JObject jo = index < oldItems.Count ? (JObject)oldItems[index].DeepClone() : new JObject();
            jo["item"] = t.Item;
            // Counts are clamped to at least 1.
            jo["count"] = Math.Max(1, t.Count);
            array.Add(jo);
            index++;
        }
        // Currency lines come back after all item lines, in their original order.
        foreach (JObject kept in currencyLines) array.Add(kept);
    }
}

public sealed class CurrencyForm : JsonForm
{
    public CurrencyForm(JObject root) : base(root) { }

    public static CurrencyForm NewBanked(
        string name, string displayName, string plural, string item)
    {
        // A banked currency starts with ledger settlement, no decimals, a zero starting balance, a
        // 1000000 cap, floor rounding and no transfers.
        var root = new JObject
        {
            ["kind"] = "currency",
            ["id"] = "alive:currency/" + name,
            ["schema_version"] = 1,
            ["display_name"] = displayName ?? string.Empty,
            ["plural_name"] = plural ?? string.Empty,
            ["settlement"] = "ledger",
            ["decimals"] = 0,
            ["visible"] = true,
            ["starting_balance"] = 0,
            ["max_balance"] = 1000000,
            ["transferable"] = false,
            ["rounding"] = "floor",
        };
        // A blank item leaves both icon and bank_item unset.
        if (!string.IsNullOrWhiteSpace(item))
        {
            root["icon"] = item;
            root["bank_item"] = item;
        }
        return new CurrencyForm(root);
    }

    public string PluralName { get => Text(Root, "plural_name"); set => SetText(Root, "plural_name", value); }
    public string BankItem { get => Text(Root, "bank_item"); set => SetText(Root, "bank_item", value); }
    /// <summary>
    /// Only the exact, case-sensitive value "ledger" counts.
    /// </summary>
    public bool Ledger => string.Equals(Text(Root, "settlement"), "ledger", StringComparison.Ordinal);

    /// <summary>The most one player can hold. Zero removes the cap.</summary>
    public long MaxBalance
    {
        get => Number(Root, "max_balance");
        // Zero or a negative value removes the cap key instead of storing 0.
        set { if (value <= 0) Root.Remove("max_balance"); else Root["max_balance"] = value; }
    }
}
