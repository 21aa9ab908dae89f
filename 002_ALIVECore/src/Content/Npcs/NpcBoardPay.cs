/*
 * Reads and writes the pay of a board's made-up jobs as a Newtonsoft JSON object. TryRead first
 * notes any unknown top-level field, then runs Read. Read walks each field and sends every
 * problem, with its token, message and suggested fix, to a callback; small helpers for whole
 * numbers, ranges, item lines and reputation ids share that callback. Any reported problem makes
 * Read return null. ToJson writes the same shape back, and NpcBoardCoinPerRep turns a reputation
 * into capped extra coin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Quests;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Npcs
{
    /// <summary>
    ///     What a board's made-up jobs pay: coin, items or both, and optionally extra coin for the reputation
    ///     the player holds with someone.
    /// </summary>
    public sealed class NpcBoardPay
    {
        public const string PaysCoin = "coin";
        public const string PaysItems = "items";
        public const string PaysBoth = "both";

        public static readonly IReadOnlyList<string> PaysChoices = new[] { PaysCoin, PaysItems, PaysBoth };

        public const int MaxCoin = 10000;
        public const int DefaultCoinFrom = 20;
        public const int DefaultCoinTo = 40;

        public const int MaxItems = 32;
        public const int MaxItemCount = 999;

        public const int MinWeight = 1, MaxWeight = 10, DefaultWeight = 3;
        public const int MaxQuality = 4;

        /// <summary>"coin", "items" or "both".</summary>
        public string Pays { get; init; } = PaysCoin;

        /// <summary>The coin range an ordinary job on this board pays.</summary>
        public int CoinFrom { get; init; } = DefaultCoinFrom;
        public int CoinTo { get; init; } = DefaultCoinTo;

        /// <summary>
        ///     Extra coin paid for the player's reputation with someone. Left out, the board pays no extra.
        /// </summary>
        public NpcBoardCoinPerRep? CoinPerReputation { get; init; }

        /// <summary>
        ///     The items this board pays with, each with its count range and odds — what "items" pays with and
        ///     "both" pays alongside the coin.
        /// </summary>
        public IReadOnlyList<NpcBoardPayItem> Items { get; init; } = System.Array.Empty<NpcBoardPayItem>();

        /// <summary>
        /// Any Pays other than "items" includes coin, so "both" counts. HasItems also needs at
        /// least one item, so an object built in code as "both" with an empty list pays coin only.
        /// </summary>
        public bool HasCoin => !string.Equals(Pays, PaysItems, StringComparison.Ordinal);
        public bool HasItems => !string.Equals(Pays, PaysCoin, StringComparison.Ordinal) && Items.Count > 0;

        /// <summary>
        /// Built from the property defaults: coin only, 20 to 40, no reputation bonus and no items.
        /// </summary>
        public static readonly NpcBoardPay Default = new NpcBoardPay();

        /// <summary>
        /// PaysCoin and PaysItems also spell the field names "coin" and "items", so one string
        /// serves as both a pay word and a JSON key.
        /// </summary>
        internal static readonly string[] Fields = { "pays", PaysCoin, "coin_per_reputation", PaysItems };
        internal static readonly string[] PerRepFields = { "enabled", PaysCoin, "per", "with", "most" };
        internal static readonly string[] ItemFields = { "prefab", "count", "weight", "quality" };

        private static readonly string[] PaysWords = { PaysCoin, PaysItems, PaysBoth };

        /// <summary>Writes this pay as the object <see cref="TryRead" /> reads.</summary>
        public JObject ToJson()
        {
            // The coin range is always written, even for an items-only board, to match Read, which
            // keeps the numbers for any pays word.
            var o = new JObject
            {
                ["pays"] = Pays,
                [PaysCoin] = new JArray(CoinFrom, CoinTo)
            };

            // "enabled" is never written, so reading the output back takes Read's default of true.
            if (CoinPerReputation != null)
                o["coin_per_reputation"] = new JObject
                {
                    [PaysCoin] = CoinPerReputation.Coin,
                    ["per"] = CoinPerReputation.Per,
                    ["with"] = CoinPerReputation.With.ToString(),
                    ["most"] = CoinPerReputation.Most
                };

            if (Items.Count > 0)
            {
                var lines = new JArray();
                foreach (var item in Items)
                {
                    var line = new JObject
                    {
                        ["prefab"] = item.Prefab,
                        ["count"] = new JArray(item.CountFrom, item.CountTo),
                        ["weight"] = item.Weight
                    };
                    // Quality 0 is left out, not written, because Read accepts quality only from 1
                    // to 4 and falls back to 0 when the field is absent.
                    if (item.Quality > 0) line["quality"] = item.Quality;
                    lines.Add(line);
                }

                o[PaysItems] = lines;
            }

            return o;
        }

        /// <summary>
        ///     Reads a pays object. Returns the first problem it finds on its way through, an unknown field included.
        /// </summary>
        public static bool TryRead(JToken? json, [NotNullWhen(true)] out NpcBoardPay? pay, out string problem)
        {
            pay = null;
            problem = string.Empty;

            if (json is not JObject o)
            {
                problem = "The pay must be an object with \"pays\" and \"coin\".";
                return false;
            }

            // Only the first unknown name is kept. It is recorded before Read runs, so it is
            // reported ahead of any problem Read finds, even though Read still runs.
            var first = string.Empty;
            foreach (var p in o.Properties())
                if (System.Array.IndexOf(Fields, p.Name) < 0 && first.Length == 0)
                    first = "\"" + p.Name + "\" is not a part of a board's pay.";

            // Only the message of the first problem is kept; the token and the fix are dropped.
            var result = Read(o, (at, what, fix) =>
            {
                if (first.Length == 0) first = what;
            });

            // Fails both when Read reported something and when Read succeeded but an unknown field
            // was found.
            if (result == null || first.Length > 0)
            {
                problem = first.Length > 0 ? first : "The pay cannot be read.";
                return false;
            }

            pay = result;
            return true;
        }

        /// <summary>
        /// Reports every problem it finds rather than stopping at the first. It does not check for
        /// unknown fields; only TryRead does that.
        /// </summary>
        internal static NpcBoardPay? Read(JObject o, Action<JToken, string, string> problem)
        {
            var bad = false;
            // Each helper is handed this local in place of the caller's callback, so a problem
            // found anywhere sets the one flag that decides the null result.
            void say(JToken at, string what, string fix)
            {
                bad = true;
                problem(at, what, fix);
            }

            var pays = PaysCoin;
            // An absent or null "pays" keeps "coin". A non-string value becomes an empty word,
            // which fails the lookup and is reported.
            if (o["pays"] is { } paysToken && paysToken.Type != JTokenType.Null)
            {
                var word = paysToken is JValue { Type: JTokenType.String, Value: string w } ? w : string.Empty;
                if (System.Array.IndexOf(PaysWords, word) >= 0) pays = word;
                else say(paysToken, "\"pays\" says what the board's made-up jobs pay: coin, items or both.",
                    "Set \"pays\": \"coin\", \"items\" or \"both\".");
            }

            // What an ordinary job on this board pays; written out even when the board pays in items, so
            // switching it back doesn't lose the numbers again.
            var coinFrom = DefaultCoinFrom;
            var coinTo = DefaultCoinTo;
            // A single number such as 30 gives 30 to 30. When Range fails, its outputs are the
            // minimum, 0, so both are reset to the 20 to 40 defaults.
            if (o["coin"] is { } coinToken && coinToken.Type != JTokenType.Null &&
                !Range(coinToken, "coin", 0, MaxCoin, say, out coinFrom, out coinTo))
            {
                coinFrom = DefaultCoinFrom;
                coinTo = DefaultCoinTo;
            }

            NpcBoardCoinPerRep? perRep = null;
            // "enabled": false drops the bonus, but coin, per, most and with are still checked and
            // reported. Absent fields fall back to 1 coin per 1 reputation, capped at 50.
            if (o["coin_per_reputation"] is JObject per)
            {
                var on = true;
                if (per["enabled"] is { Type: not JTokenType.Null } onToken)
                {
                    if (onToken.Type == JTokenType.Boolean) on = (bool)onToken!;
                    else say(onToken, "\"enabled\" must be true or false, written without quotes.",
                        "Set \"enabled\": true, or remove \"coin_per_reputation\".");
                }

                var coin = Whole(per[PaysCoin], PaysCoin, 1, NpcBoardCoinPerRep.MaxCoin, NpcBoardCoinPerRep.DefaultCoin, say);
                var reputationPer = Whole(per["per"], "per", 1, NpcBoardCoinPerRep.MaxPer, NpcBoardCoinPerRep.DefaultPer, say);
                // Checked against the board's MaxCoin of 10000, the same value as
                // NpcBoardCoinPerRep.MaxMost.
                var most = Whole(per["most"], "most", 1, MaxCoin, NpcBoardCoinPerRep.DefaultMost, say);
                // A bad "with" is reported and leaves this default in place.
                AliveId aimAt = JobInfo.BoardNpc;
                if (per["with"] is { Type: not JTokenType.Null } withToken &&
                    ReputationWith(withToken, "with", say) is { } named)
                    aimAt = named;

                if (on) perRep = new NpcBoardCoinPerRep { Coin = coin, Per = reputationPer, With = aimAt, Most = most };
            }
            else if (o["coin_per_reputation"] is { Type: not JTokenType.Null } misread)
                say(misread, "\"coin_per_reputation\" must be an object.",
                    "Write it like this: \"coin_per_reputation\": { \"coin\": 1, \"per\": 2, \"with\": \"alive:npc/boards_own_npc\", \"most\": 50 }.");

            var items = new List<NpcBoardPayItem>();
            if (o["items"] is JArray line)
            {
                // More than 32 lines is reported once, and then no line is read at all. Otherwise
                // each bad line is reported and skipped.
                if (line.Count > MaxItems)
                    say(line, string.Format(CultureInfo.InvariantCulture, "\"items\" has {0} lines. The most is {1}.", line.Count, MaxItems),
                        string.Format(CultureInfo.InvariantCulture, "Keep at most {0} item lines.", MaxItems));
                else
                    foreach (var t in line)
                    {
                        var item = ReadItem(t, say);
                        if (item != null) items.Add(item);
                    }
            }
            else if (o["items"] is { Type: not JTokenType.Null } notLines)
                say(notLines, "\"items\" must be a list of item lines in square brackets.",
                    "Write it like this: \"items\": [ { \"prefab\": \"Honey\", \"count\": [2, 4], \"weight\": 3 } ].");

            // Raised only when nothing else was wrong, so broken item lines don't also bring the
            // "lists none" message.
            if (!bad && !string.Equals(pays, PaysCoin, StringComparison.Ordinal) && items.Count == 0)
                say(o["pays"] ?? o, "This board pays " + (pays == PaysBoth ? "Coin and items" : PaysItems) + ", but \"items\" lists none.",
                    "Add 1 to 32 lines to \"items\", for example { \"prefab\": \"Honey\", \"count\": [2, 4] }, or set \"pays\": \"coin\".");

            return bad ? null : new NpcBoardPay { Pays = pays, CoinFrom = coinFrom, CoinTo = coinTo, CoinPerReputation = perRep, Items = items };
        }

        /// <summary>
        /// A local flag drops just this line on any problem, while the outer callback still marks
        /// the whole read as failed.
        /// </summary>
        private static NpcBoardPayItem? ReadItem(JToken t, Action<JToken, string, string> say)
        {
            if (t is not JObject o)
            {
                say(t, "Each line of \"items\" is an object with the item and how many.",
                    "Write it like this: { \"prefab\": \"Honey\", \"count\": [2, 4], \"weight\": 3 }.");
                return null;
            }

            var bad = false;
            void again(JToken at, string what, string fix)
            {
                bad = true;
                say(at, what, fix);
            }

            // The name must be a string of 1 to 128 characters with no surrounding whitespace, for
            // which TextRules.FindDisallowed returns null.
            var prefab = o["prefab"] is { Type: JTokenType.String } p ? (string)p! : string.Empty;
            if (prefab.Length == 0 || prefab.Length > 128 || prefab.Trim().Length != prefab.Length ||
                TextRules.FindDisallowed(prefab, false) != null)
                again(o["prefab"] ?? o, "A pay item line needs \"prefab\": the item's prefab name, as the game spells it.",
                    "Write it like this: { \"prefab\": \"Honey\", \"count\": [2, 4], \"weight\": 3 }.");

            // Without "count", one item is paid. A failed Range reports the problem and leaves 1
            // to 1.
            var from = 1;
            var to = 1;
            if (o["count"] is { Type: not JTokenType.Null } c)
                Range(c, "count", 1, MaxItemCount, again, out from, out to);

            var weight = Whole(o["weight"], "weight", MinWeight, MaxWeight, DefaultWeight, again);
            // Absent means 0, but an explicit 0 is reported, since the accepted range starts at 1.
            var quality = Whole(o["quality"], "quality", 1, MaxQuality, 0, again);

            return bad ? null : new NpcBoardPayItem { Prefab = prefab, CountFrom = from, CountTo = to, Weight = weight, Quality = quality };
        }

        /// <summary>
        ///     Whose reputation is counted: the id of an NPC or of a landmark.
        /// </summary>
        internal static AliveId? ReputationWith(JToken t, string field, Action<JToken, string, string> say)
        {
            // Accepts only a string that parses as an AliveId of kind Npc or Landmark; anything
            // else is reported and gives null.
            if (t.Type != JTokenType.String || !AliveId.TryParse((string)t!, out var id, out _) ||
                (id.Kind != AliveIdKind.Npc && id.Kind != AliveIdKind.Landmark))
            {
                say(t, "\"" + field + "\" says whose reputation counts: it must be the id of an NPC or of a place.",
                    "Name an NPC (alive:npc/hakon), a place (alive:landmark/fort_alpha), \"alive:npc/boards_own_npc\" for whoever it is handed in to, or \"alive:landmark/boards_own_place\" for the place the board stands in.");
                return null;
            }
            return id;
        }

        /// <summary>
        /// Absent or null returns the fallback silently. A JSON integer inside min..max is
        /// returned. Anything else, such as 3.0, a string or an out-of-range number, is reported
        /// and also gets the fallback.
        /// </summary>
        private static int Whole(JToken? t, string field, int min, int max, int fallback, Action<JToken, string, string> say)
        {
            if (t == null || t.Type == JTokenType.Null) return fallback;
            if (t is JValue v && v.Type == JTokenType.Integer && AsLong(v) is { } n && n >= min && n <= max)
                return (int)n;
            say(t, string.Format(CultureInfo.InvariantCulture, "\"{0}\" must be a whole number from {1} to {2}.", field, min, max),
                string.Format(CultureInfo.InvariantCulture, "Set \"{0}\" to a whole number from {1} to {2}.", field, min, max));
            return fallback;
        }

        /// <summary>
        /// Takes one integer, used as both ends, or a two-element array. Both outputs start at min,
        /// so a caller sees min on any failure.
        /// </summary>
        private static bool Range(JToken t, string field, int min, int max, Action<JToken, string, string> say, out int from, out int to)
        {
            from = to = min;
            var what = string.Format(CultureInfo.InvariantCulture, "\"{0}\" must be one whole number, or two in square brackets (the " +
                                                                   "fewest, then the most), each from {1} to {2}.", field, min, max);
            var fix = string.Format(CultureInfo.InvariantCulture, "Write it like this: \"{0}\": [{1}, {2}].", field, min, max);

            var a = t;
            var b = t;
            if (t is JArray pair)
            {
                // A one-element or three-element array is rejected whole, before either end is
                // looked at.
                if (pair.Count != 2) { say(t, what, fix); return false; }
                a = pair[0];
                b = pair[1];
            }

            if (a is not JValue { Type: JTokenType.Integer } av || b is not JValue { Type: JTokenType.Integer } bv ||
                AsLong(av) is not { } x || x < min || x > max ||
                AsLong(bv) is not { } y || y < min || y > max) { say(t, what, fix); return false; }

            // [40, 20] is reported with the fix [20, 40]; equal ends, such as [5, 5], are
            // accepted.
            if (x > y)
            {
                say(t, string.Format(CultureInfo.InvariantCulture, "\"{0}\" is from {1} to {2}; the first number must be the smaller.", field, x, y),
                    string.Format(CultureInfo.InvariantCulture, "Set \"{0}\": [{1}, {2}].", field, y, x));
                return false;
            }

            from = (int)x;
            to = (int)y;
            return true;
        }

        /// <summary>
        /// Newtonsoft usually holds parsed integers as long. An int covers values built in code.
        /// Anything else, such as a BigInteger for a number too large for long, gives null and is
        /// reported as out of range.
        /// </summary>
        private static long? AsLong(JValue v) => v.Value switch
        {
            long l => l,
            int i => i,
            _ => null
        };
    }

    /// <summary>
    ///     Extra coin a board pays in proportion to the player's reputation with someone, up to a cap.
    /// </summary>
    public sealed class NpcBoardCoinPerRep
    {
        /// <summary>
        /// The cap on coin per step of reputation, separate from the board's own 10000 coin cap.
        /// </summary>
        public const int MaxCoin = 1000;

        public const int MaxPer = 100;
        public const int MaxMost = NpcBoardPay.MaxCoin;

        public int Coin { get; init; } = DefaultCoin;
        public int Per { get; init; } = DefaultPer;

        /// <summary>
        ///     Whose reputation this pays out of: an NPC or a place, or <c>BoardNpc</c> for whoever the job is
        ///     handed in to, or <c>BoardLandmark</c> for the place the board stands in.
        /// </summary>
        public AliveId With { get; init; } = JobInfo.BoardNpc;

        /// <summary>The most a single posting can pay out this way, no matter how high the player's own reputation gets.</summary>
        public int Most { get; init; } = DefaultMost;

        public const int DefaultCoin = 1;
        public const int DefaultPer = 1;
        public const int DefaultMost = 50;

        /// <summary>The coin paid at a given reputation: <see cref="Coin" /> for every <see cref="Per" /> in it, capped at <see cref="Most" />.</summary>
        public long CoinAt(long reputation)
        {
            // Returns 0 for zero or negative reputation. The Per check stops a division by zero
            // when an object is built in code with Per 0. The division comes first, so reputation
            // 7 with Per 2 and Coin 3 gives 7/2 = 3, times 3 = 9, under a Most of 50. A product
            // too large for long throws OverflowException rather than wrapping.
            if (reputation <= 0 || Per <= 0) return 0;
            return Math.Min(Most, checked(reputation / Per * Coin));
        }
    }

    /// <summary>
    ///     One item line of a board's pay: the item, how many, and its odds.
    /// </summary>
    public sealed class NpcBoardPayItem
    {
        /// <summary>
        /// Defaults: one item, weight 3 and quality 0, the same values Read fills in for absent
        /// fields.
        /// </summary>
        public string Prefab { get; init; } = string.Empty;
        public int CountFrom { get; init; } = 1;
        public int CountTo { get; init; } = 1;
        public int Weight { get; init; } = NpcBoardPay.DefaultWeight;

        /// <summary>A quality 1-4 for gear the game tiers, or 0 for one it doesn't — a copper ring, a torch, food.</summary>
        public int Quality { get; init; }
    }
}
