using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Schema;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Shops;

/// <summary>The price of one buy entry: an amount in a currency, or a value in VU, plus the pack price rules applied to it.</summary>
public sealed class ShopPrice
{
    public AliveId? Currency { get; }
    public long Amount { get; }
    /// <summary>
    /// IsFree looks at Vu when it is set and ignores Amount. Vu 0 with Amount 50 is free, Vu null
    /// with Amount 0 is free, and Vu 10 with Amount 0 is not.
    /// </summary>
    public long? Vu { get; }
    public IReadOnlyList<AliveId> Rules { get; }

    /// <summary>True when the entry costs nothing.</summary>
    public bool IsFree => (Vu ?? Amount) == 0L;

    internal ShopPrice(AliveId? currency, long amount, long? vu, IReadOnlyList<AliveId> rules)
    { Currency = currency; Amount = amount; Vu = vu; Rules = rules; }
}

/// <summary>How much of one buy entry a shop holds, and how it refills.</summary>
public sealed class StockPolicy
{
    public StockMode Mode { get; }
    public int Initial { get; }
    public int Max { get; }
    public int RestockAmount { get; }
    public int? RestockIntervalSeconds { get; }
    public bool ShowRemaining { get; }

    /// <summary>
    /// One shared instance for every entry with no stock limit. Its counts are all zero and it has
    /// no restock interval.
    /// </summary>
    public static StockPolicy Infinite { get; } = new StockPolicy(StockMode.Infinite, 0, 0, 0, null, true);

    internal StockPolicy(StockMode mode, int initial, int max, int restockAmount, int? restockIntervalSeconds, bool showRemaining)
    {
        Mode = mode; Initial = initial; Max = max; RestockAmount = restockAmount;
        RestockIntervalSeconds = restockIntervalSeconds; ShowRemaining = showRemaining;
    }
}

/// <summary>How many of one entry a single player may buy within a window.</summary>
public sealed class EntryLimit
{
    public LimitClock Clock { get; }
    public int Count { get; }
    public EntryLimitWindow Window { get; }

    /// <summary>
    /// Arguments come as count, window, clock, not in the order the properties are listed.
    /// </summary>
    internal EntryLimit(int count, EntryLimitWindow window, LimitClock clock) { Count = count; Window = window; Clock = clock; }
}

/// <summary>
/// What a shop has for SALE: one entry of a BUY tab. Buying and selling are different tables now, not one table read
/// in two directions, because a list of items you can buy and a list of things you will buy are never the same list.
/// </summary>
public sealed class ShopEntry
{
    public string EntryId { get; }
    /// <summary>The item prefab: its ZNetView name, the same string the VE_S0 block and the recipe files use.</summary>
    public string Item { get; }
    public int Count { get; }
    public int Quality { get; }
    public int Variant { get; }
    public double DurabilityPct { get; }

    public ShopPrice Price { get; }
    public StockPolicy Stock { get; }

    /// <summary>Pack logic that must hold to SEE and BUY this entry. None shows it to everyone.</summary>
    public Condition Gates { get; }
    /// <summary>Appended to the reason the shop gives when these gates fail: where to find the missing thing.</summary>
    public string GateHint { get; }
    public EntryLimit LimitPerPlayer { get; }

    /// <summary>Lower numbers first. Ties fall back to file order, which is always the same on every machine.</summary>
    public int DisplayOrder { get; }
    public bool Featured { get; }

    /// <summary>
    /// Count, quality, variant and displayOrder are all int and positional, so a swapped argument
    /// still compiles.
    /// </summary>
    internal ShopEntry(string entryId, string item, int count, int quality, int variant, double durabilityPct, ShopPrice price,
                       StockPolicy stock, Condition gates, string gateHint, EntryLimit limitPerPlayer, int displayOrder, bool featured)
    {
        EntryId = entryId; Item = item; Count = count; Quality = quality; Variant = variant; DurabilityPct = durabilityPct;
        Price = price; Stock = stock; Gates = gates; GateHint = gateHint; LimitPerPlayer = limitPerPlayer;
        DisplayOrder = displayOrder; Featured = featured;
    }
}

/// <summary>One per-item line in a sell policy: its own amount, its own rate, or both.</summary>
public sealed class SellOverride
{
    public long? Amount { get; }
    /// <summary>
    /// The fraction of what this item is WORTH that is paid for it. Null means the policy's own behaviour.
    /// </summary>
    public double? Rate { get; }
    /// <summary>
    /// Either or both may be null. This constructor does not require one to be set.
    /// </summary>
    internal SellOverride(long? amount, double? rate) { Amount = amount; Rate = rate; }
}

/// <summary>
/// One row of a shop's sell TABLE (block M of VE_S0.SHOP). Which items the shop buys, and what it pays.
/// </summary>
public sealed class SellItemRule
{
    public string Item { get; }
    /// <summary>The sale price in VU, or null when only the market itself may set it.</summary>
    public long? Amount { get; }
    /// <summary>The currency it sells for; null when only the market itself may set it.</summary>
    public AliveId? Currency { get; }
    /// <summary>The most of this one item it will take per day, or null for no such ceiling.</summary>
    public int? DailyLimit { get; }

    internal SellItemRule(string item, long? amount, AliveId? currency, int? dailyLimit)
    { Item = item; Amount = amount; Currency = currency; DailyLimit = dailyLimit; }
}

/// <summary>
/// Whether a shop's pack pricing goes through Markets, or stands on its own (block M).
/// </summary>
public sealed class SellPolicy
{
    public bool Enabled { get; }
    public AliveId? Currency { get; }
    /// <summary>The one rate the whole table pays at. Null when Markets may set the prices itself.</summary>
    public double? Rate { get; }
    /// <summary>Mode.Own only: which items the shop buys, one rule each.</summary>
    public IReadOnlyList<SellItemRule> Items { get; internal init; } = System.Array.Empty<SellItemRule>();
    public IReadOnlyList<ItemSelector> Allow { get; }
    public IReadOnlyList<ItemSelector> Deny { get; }
    public IReadOnlyDictionary<string, SellOverride> PerItemOverrides { get; }
    public SellMode Mode { get; internal init; }
    /// <summary>
    /// Returns only the first entry of Biomes, or an empty string when the list is empty. Later
    /// biomes are not seen through this property.
    /// </summary>
    public string Biome
    {
        get
        {
            if (Biomes.Count <= 0)
            {
                return string.Empty;
            }
            return Biomes[0];
        }
    }
    /// <summary>
    /// Defaults to an empty array, so Biome gives an empty string rather than failing on index 0.
    /// </summary>
    public IReadOnlyList<string> Biomes { get; internal init; } = System.Array.Empty<string>();
    public int? DailyLimit { get; internal init; }
    public long? DailyBudget { get; }
    public int MinQuality { get; }
    public string RefuseMessage { get; }

    /// <summary>
    /// Items, Mode, Biomes and DailyLimit are not taken here. They are set by initialiser, so
    /// without one Items and Biomes stay empty, DailyLimit stays null and Mode keeps its enum
    /// default.
    /// </summary>
    internal SellPolicy(bool enabled, AliveId? currency, double? rate, IReadOnlyList<ItemSelector> allow, IReadOnlyList<ItemSelector> deny,
                        IReadOnlyDictionary<string, SellOverride> perItemOverrides, long? dailyBudget, int minQuality, string refuseMessage)
    { Enabled = enabled; Currency = currency; Rate = rate; Allow = allow; Deny = deny; PerItemOverrides = perItemOverrides;
      DailyBudget = dailyBudget; MinQuality = minQuality; RefuseMessage = refuseMessage; }
}

/// <summary>One step of the fixed price ladder. Items are game prefab names; units are VU.</summary>
public sealed class LadderStep
{
    public string Item { get; }
    public long Vu { get; }
    internal LadderStep(string item, long vu) { Item = item; Vu = vu; }
}

/// <summary>How a shop splits a price into the currency it actually takes. The ladder is never invented at run time.</summary>
public sealed class Denomination
{
    public IReadOnlyList<LadderStep> Ladder { get; }
    public int MaxComponents { get; }
    /// <summary>
    /// The biggest sum a prepaid card on this ladder may hold, or null when this shop never issues one.
    /// </summary>
    public long? CreditLimit { get; }
    /// <summary>
    /// Leaving creditLimit out means the shop never issues a prepaid card.
    /// </summary>
    internal Denomination(IReadOnlyList<LadderStep> ladder, int maxComponents, long? creditLimit = null)
    { Ladder = ladder; MaxComponents = maxComponents; CreditLimit = creditLimit; }
}

/// <summary>Local game hours, 0.0 to 24.0. A window may cross midnight: from 21 to 4 is a real trading night.</summary>
public sealed class OpenHours
{
    /// <summary>
    /// From greater than To marks a window across midnight. From 21, To 4 is open from 21:00 to
    /// 04:00.
    /// </summary>
    public double From { get; }
    public double To { get; }
    internal OpenHours(double from, double to) { From = from; To = to; }
}

/// <summary>An optional satellite model mirroring a pack-spawned chest's contents.</summary>
public sealed class ContainerBinding
{
    public long ZdoHint { get; }
    public string Prefab { get; }
    public bool TwoWay { get; }
    internal ContainerBinding(long zdoHint, string prefab, bool twoWay) { ZdoHint = zdoHint; Prefab = prefab; TwoWay = twoWay; }
}

/// <summary>
/// A merchant's trading post (block M), compiled.
/// </summary>
public sealed class ShopDefinition : ContentDefinition
{
    public AliveId? OwnerNpc { get; }
    public string WindowTitle { get; }
    public string Greeting { get; }
    /// <summary>
    /// Defaults to an empty string, not null, unless an initialiser sets it.
    /// </summary>
    public string PlayerLine { get; internal init; } = string.Empty;
    public string PlayerLineClosed { get; internal init; } = string.Empty;

    public IReadOnlyList<AliveId> AcceptedCurrencies { get; }
    /// <summary>
    /// Nothing here checks that it is among AcceptedCurrencies.
    /// </summary>
    public AliveId? PrimaryCurrency { get; }
    public Denomination Denomination { get; }

    /// <summary>Buy tab: what the shop has for sale.</summary>
    public IReadOnlyList<ShopEntry> BuyEntries { get; }
    public SellPolicy SellPolicy { get; }
    public IReadOnlyList<AliveId> BarterRecipes { get; }
    /// <summary>Pack price_rule ids applied to every BUY entry the pack did not price itself, for prices that track a live game value.</summary>
    public IReadOnlyList<AliveId> PriceRules { get; }

    public OpenHours OpenHours { get; }
    public string ClosedMessage { get; }
    /// <summary>
    /// Pack logic that must hold for the shop to trade AT ALL. Closed HOURS are the player's choice; these gates are the
    /// pack author's.
    /// </summary>
    public Condition Gates { get; }
    /// <summary>
    /// What the shop says when its gate is shut. It is carried on the compiled definition and never guessed.
    /// </summary>
    public string GateDeniedMessage { get; }
    /// <summary>How the shop's stock refills.</summary>
    public RestockMode RestockMode { get; }
    /// <summary>
    /// A plain int here, while StockPolicy keeps its interval nullable.
    /// </summary>
    public int RestockIntervalSeconds { get; }
    /// <summary>
    /// Init-only and outside the constructor, so it is false unless an initialiser sets it.
    /// </summary>
    public bool DisableBankPayment { get; internal init; }
    public ContainerBinding ContainerBinding { get; }
    /// <summary>0 means no cap.</summary>
    public long MaxTransactionValue { get; }

    /// <summary>
    /// PlayerLine, PlayerLineClosed and DisableBankPayment are not parameters. They come only from
    /// an object initialiser.
    /// </summary>
    internal ShopDefinition(ContentEnvelope envelope, AliveId? ownerNpc, string windowTitle, string greeting,
        IReadOnlyList<AliveId> acceptedCurrencies, AliveId? primaryCurrency, Denomination denomination,
        IReadOnlyList<ShopEntry> buyEntries, SellPolicy sellPolicy, IReadOnlyList<AliveId> barterRecipes, IReadOnlyList<AliveId> priceRules,
        OpenHours openHours, string closedMessage, Condition gates, string gateDeniedMessage, RestockMode restockMode, int restockIntervalSeconds,
        ContainerBinding containerBinding, long maxTransactionValue)
        : base(envelope)
    {
        OwnerNpc = ownerNpc; WindowTitle = windowTitle; Greeting = greeting; AcceptedCurrencies = acceptedCurrencies;
        PrimaryCurrency = primaryCurrency; Denomination = denomination; BuyEntries = buyEntries;
        SellPolicy = sellPolicy; BarterRecipes = barterRecipes; PriceRules = priceRules; OpenHours = openHours;
        ClosedMessage = closedMessage; Gates = gates; GateDeniedMessage = gateDeniedMessage;
        RestockMode = restockMode; RestockIntervalSeconds = restockIntervalSeconds;
        ContainerBinding = containerBinding; MaxTransactionValue = maxTransactionValue;
    }
}
