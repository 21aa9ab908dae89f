using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Quests;

/// <summary>
/// One roll template: pool rows, notices, and variable palette by kind. Hard bounds are not
/// pack data.
/// </summary>
public sealed class JobRoll
{
    public const string Hunt = "hunt";
    public const string Bring = "bring";
    public const string Deliver = "deliver";
    public const string HuntAndBring = "hunt_and_bring";
    public const string MadeUp = "made_up";

    /// <summary>
    /// Deliver's palette has %to%, %parcel% and %distance% but no %target% or %count%.
    /// Hunt_and_bring adds %item% and %itemcount% to the count palette.
    /// </summary>
    private static readonly string[] DeliverVariables =
        {"%to%", "%parcel%", "%distance%", "%pay%", "%land%", "%handin%", "%playername%",
         "%reputation%", "%placereputation%", "%place%"};
    private static readonly string[] CountVariables =
        {"%target%", "%count%", "%pay%", "%land%", "%handin%", "%playername%",
         "%reputation%", "%placereputation%", "%place%"};
    private static readonly string[] HuntAndBringVariables =
        {"%target%", "%count%", "%item%", "%itemcount%", "%pay%", "%land%",
         "%handin%", "%playername%", "%reputation%", "%placereputation%", "%place%"};

    /// <summary>
    /// Includes made_up, so Parse accepts it. TemplateKinds leaves made_up out.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds = new[] {Hunt, Bring, Deliver, HuntAndBring, MadeUp};

    public static readonly IReadOnlyList<string> TemplateKinds = new[] {Hunt, Bring, Deliver, HuntAndBring};

    public static readonly AliveId Coin = AliveId.Parse("alive:currency/coin");

    public const string StepId = "job";
    public const string BringStepId = "job_bring";

    public const int MaxEntries = 32;
    public const int MaxNotices = 8;
    public const int MaxCount = 999;
    public const long MaxCoin = 10_000;
    public const long MaxPer100m = 1_000;
    public const long MaxLostParcelCoin = 1_000;
    public const int MaxNewParcels = 1;
    public const int MaxParcel = 100;

    public JobRoll(string kind, IReadOnlyList<JobRollEntry> entries, IReadOnlyList<string> notices,
        AliveId currency, long lostParcelCoin)
    {
        // A null kind becomes hunt. Other values are not checked against Kinds here.
        Kind = kind ?? Hunt;
        Entries = entries ?? throw new ArgumentNullException(nameof(entries));
        Notices = notices ?? throw new ArgumentNullException(nameof(notices));
        Currency = currency;
        // For example, -5 becomes 0 and 5000 becomes 1000.
        LostParcelCoin = Math.Max(0, Math.Min(MaxLostParcelCoin, lostParcelCoin));
    }

    public string Kind { get; }
    public IReadOnlyList<JobRollEntry> Entries { get; }
    public IReadOnlyList<string> Notices { get; }
    public AliveId Currency { get; }

    /// <summary>Pack default cap, clamped to <see cref="MaxLostParcelCoin"/>.</summary>
    public long LostParcelCoin { get; }
    public bool IsDeliver => string.Equals(Kind, Deliver, StringComparison.Ordinal);
    public bool IsHuntAndBring => string.Equals(Kind, HuntAndBring, StringComparison.Ordinal);

    /// <summary>
    /// Any other kind, including made_up, null or unknown values, gets the count palette. The
    /// comparison is ordinal, so "Deliver" does not match.
    /// </summary>
    public static IReadOnlyList<string> Variables(string kind)
        => string.Equals(kind, Deliver, StringComparison.Ordinal) ? DeliverVariables
            : string.Equals(kind, HuntAndBring, StringComparison.Ordinal) ? HuntAndBringVariables
            : CountVariables;
}

/// <summary>
/// One pool row. Targets and destinations stay ids until placement admits them.
/// </summary>
public sealed class JobRollEntry
{
    /// <summary>Concrete creature, interchangeable monster-tag id, or local SB item for hunt_and_bring.</summary>
    public string Target { get; init; } = string.Empty;

    /// <summary>Flat reward per target.</summary>
    public long CoinEach { get; init; }

    public long Coin { get; init; }

    public string Land { get; init; } = string.Empty;

    /// <summary>Named parcel prefab for deliver. Local ALIVE item, SB item, or dotted mod id.</summary>
    public string Parcel { get; init; } = string.Empty;
    public int Min { get; init; } = 1;
    public int Max { get; init; } = 1;

    /// <summary>Parcels that appear when the quest is accepted.</summary>
    public int ParcelCount { get; init; }
    public int Weight { get; init; } = 3;

    /// <summary>Required SB item for hunt_and_bring.</summary>
    public string Item { get; init; } = string.Empty;

    /// <summary>Required item amount for hunt_and_bring.</summary>
    public int ItemCountFrom { get; init; } = 1;
    public int ItemCountTo { get; init; } = 1;

    /// <summary>Per-item reward.</summary>
    public long ItemCoinEach { get; init; }

    /// <summary>Distance reward rate.</summary>
    public long CoinPer100m { get; init; }
}

/// <summary>
/// The frozen result of a roll, stored and re-read by every variable consumer. Kind and numbers
/// are enough to render offers and results without re-rolling.
/// </summary>
public sealed class JobRolled
{
    public const string MadeUpSource = "made_up";

    /// <summary>
    /// These defaults and literals must stay equal to the JobRoll kind constants, or Parse and the
    /// Is checks stop agreeing.
    /// </summary>
    public string Kind { get; init; } = "hunt";
    public string Target { get; init; } = string.Empty;
    public int Count { get; init; } = 1;

    public string Land { get; init; } = string.Empty;

    /// <summary>Deliver only: the named parcel prefab.</summary>
    public string Parcel { get; init; } = string.Empty;

    /// <summary>Deliver only: walkable distance, or -1 when unknown.</summary>
    public int Distance { get; init; } = -1;

    /// <summary>Deliver only: the parcel count this acceptance actually places.</summary>
    public int ParcelCount { get; init; }

    public string Currency { get; init; } = JobRoll.Coin.ToString();

    public long Coin { get; init; }
    public string Words { get; init; } = string.Empty;
    public string Item { get; init; } = string.Empty;
    public int ItemCount { get; init; }

    /// <summary>Flat coin amount, when set.</summary>
    public long? FlatCoin { get; init; }

    /// <summary>Distance rate, when set.</summary>
    public long? CoinPer100m { get; init; }

    /// <summary>Item rewards, at most <see cref="MaxPayItems"/> when read back.</summary>
    public IReadOnlyList<JobPayItem> PayItems { get; init; } = Array.Empty<JobPayItem>();

    public string Source { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;

    public bool IsMadeUp => string.Equals(Source, MadeUpSource, StringComparison.Ordinal);
    public bool IsHuntAndBring => string.Equals(Kind, "hunt_and_bring", StringComparison.Ordinal);
    public bool IsDeliver => string.Equals(Kind, "deliver", StringComparison.Ordinal);
    /// <summary>
    /// True only for deliver rolls with a named parcel and at least one placed parcel.
    /// </summary>
    public bool HasParcel => IsDeliver && Parcel.Length > 0 && ParcelCount > 0;

    /// <summary>
    /// Core fields are always written. Optional fields are omitted when empty, zero or null, and
    /// Parse restores the same defaults. The short keys are the stored format, so renaming one
    /// makes existing rolls read back as defaults.
    /// </summary>
    public string ToJson()
    {
        var o = new JObject
        {
            ["k"] = Kind, ["t"] = Target, ["n"] = Count, ["l"] = Land,
            ["p"] = Parcel, ["pn"] = ParcelCount, ["d"] = Distance,
            ["c"] = Coin, ["cu"] = Currency, ["w"] = Words,
        };
        if (Item.Length > 0) o["i"] = Item;
        if (ItemCount > 0) o["in"] = ItemCount;
        if (FlatCoin != null) o["cf"] = FlatCoin.Value;
        if (CoinPer100m != null) o["cr"] = CoinPer100m.Value;
        if (PayItems.Count > 0)
        {
            var items = new JArray();
            foreach (var item in PayItems) items.Add(item.ToJson());
            o["pi"] = items;
        }
        if (Source.Length > 0) o["s"] = Source;
        if (Title.Length > 0) o["ti"] = Title;
        return o.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>Parses a stored roll. Null when absent or corrupt.</summary>
    public static JobRolled Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var o = JToken.Parse(json) as JObject;
            if (o == null) return null;
            var kind = (string)o["k"] ?? string.Empty;
            // A missing or unknown kind rejects the whole roll. Matching is ordinal and
            // case-sensitive.
            if (!JobRoll.Kinds.Contains(kind)) return null;
            // Count is clamped to 1..999, ParcelCount to 0..100 and ItemCount to 0..999. Coin has
            // a floor of zero but no cap, and Distance is taken as stored.
            return new JobRolled
            {
                Kind = kind,
                Target = (string)o["t"] ?? string.Empty,
                Count = Math.Max(1, Math.Min(JobRoll.MaxCount, (int?)o["n"] ?? 1)),
                Land = (string)o["l"] ?? string.Empty,
                Parcel = (string)o["p"] ?? string.Empty,
                ParcelCount = Math.Max(0, Math.Min(JobRoll.MaxParcel, (int?)o["pn"] ?? 0)),
                Distance = (int?)o["d"] ?? -1,
                Coin = Math.Max(0, (long?)o["c"] ?? 0),
                Currency = (string)o["cu"] ?? JobRoll.Coin.ToString(),
                Words = (string)o["w"] ?? string.Empty,
                Item = (string)o["i"] ?? string.Empty,
                ItemCount = Math.Max(0, Math.Min(JobRoll.MaxCount, (int?)o["in"] ?? 0)),
                FlatCoin = NotBelowZero((long?)o["cf"]),
                CoinPer100m = NotBelowZero((long?)o["cr"]),
                PayItems = ReadPayItems(o["pi"]),
                Source = (string)o["s"] ?? string.Empty,
                Title = (string)o["ti"] ?? string.Empty,
            };
        }
        catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is ArgumentException
            || e is InvalidCastException || e is FormatException || e is OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null stays null, so an unset rate or flat amount stays distinct from zero after a round
    /// trip.
    /// </summary>
    private static long? NotBelowZero(long? value) => value == null ? null : Math.Max(0, value.Value);

    private static IReadOnlyList<JobPayItem> ReadPayItems(JToken token)
    {
        if (!(token is JArray array) || array.Count == 0) return Array.Empty<JobPayItem>();
        var items = new List<JobPayItem>();
        foreach (var child in array)
        {
            // Only valid items count toward the cap; invalid entries are skipped. The loop stops
            // once eight valid items are read.
            if (items.Count >= MaxPayItems) break;
            var item = JobPayItem.FromJson(child);
            if (item != null) items.Add(item);
        }
        return items;
    }

    /// <summary>Hard cap for the story-pay item reward.</summary>
    public const int MaxPayItems = 8;
}
