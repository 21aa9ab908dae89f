/*
 * Reads one pack's economy JSON into an EconomyDefinition, or into null when this file cannot be
 * used. Read parses the text and reads the envelope. It then reads each selling setting through
 * one FieldReader that carries the pack, the file and the shared report, so every helper records
 * its problems against this file rather than throwing. A setting left out falls back to
 * EconomySettings.Default. The "job_pool" block goes through JobPool and its Pool* helpers into
 * JobPoolRules, and any part left out there keeps JobPoolRules.Default or comes back as an empty
 * list. Two signals sink the whole definition: a helper returning null for a setting written
 * wrongly, and a rise in the report's error count since Read began.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using ALIVE.Core.Economy;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Economy
{
    // The "job_pool" block in an economy file. Optional, and in the same file:
    // most servers keep every job setting in one place, and a second file to edit
    // is the same list written twice.
    //
    // A pack that writes none of it gets the jobs ALIVE has always made up.
    //
    // What can be left out. Every name is checked against the game's own prefab
    // list, because a typo changes nothing — ALIVE would still post a Boar job,
    // and a mod that adds the Boar back would be changing a server that meant it
    // left Boars out.
    public static class EconomyReader
    {
        /// <summary>
        /// The most entries Prices accepts in "prices". A file with more is refused whole; it is
        /// not cut down to this many.
        /// </summary>
        public const int MaxPrices = 500;
        /// <summary>
        /// The upper bound handed to the array check for "bulk_items" in Names.
        /// </summary>
        public const int MaxBulkItems = 64;

        // The highest "sell_rate" a pack may set.
        public const double MaxSellRate = 0.76;

        /// <summary>
        /// Returns null when the text gives no object, when a required part comes back null, or
        /// when the report's error count rose during this call. Otherwise it returns the settings,
        /// the "jobs" rules and the job pool. The report may already hold errors from other files,
        /// which is why a count is taken here rather than testing for zero.
        /// </summary>
        public static EconomyDefinition Read(string pack, string file, string json, ValidationReport report)
        {
            // Null arguments are the only case thrown. Every problem with the content itself goes
            // to the report.
            if (pack == null) { throw new ArgumentNullException(nameof(pack)); }
            if (file == null) { throw new ArgumentNullException(nameof(file)); }
            if (json == null) { throw new ArgumentNullException(nameof(json)); }
            if (report == null) { throw new ArgumentNullException(nameof(report)); }

            // Errors already on the report before this file. The final check compares against
            // this, so earlier files' errors do not sink this one.
            int before = report.ErrorCount;
            JObject root = ContentJson.Parse(json, pack, file, report);
            // When ContentJson.Parse gives no object, nothing else is read.
            if (root == null) { return null; }

            // One reader, shared by every helper below, so all of them add to the same report
            // under this pack and file.
            FieldReader r = new FieldReader(
                pack,
                file,
                "economy",
                report,
                "the server would use its default selling rules",
                "This economy would not load, and the server would sell by its built-in defaults until it is fixed.");

            // Every selling setting's fallback comes from this one default, so a key the pack
            // leaves out keeps the built-in value.
            EconomySettings d = EconomySettings.Default;
            // KindFields lists the top-level keys this reader handles itself, handed to the
            // envelope reader along with the root.
            ContentEnvelope envelope = EnvelopeReader.Read(r, root, AliveIdKind.Economy, KindFields);

            // Only the name part of the id is compared, ordinally, so "Server" fails too. When the
            // envelope could not be read, this check is skipped and the null envelope stops Read
            // below.
            if (envelope != null && !string.Equals(envelope.Id.Name, "server", StringComparison.Ordinal))
            {
                r.Add("VE_S1-004", root["id"], "This economy is \"" + envelope.Id.ToString() + "\". A server has one economy, and its id is always \"alive:economy/server\".", "The server would ignore it and sell by its defaults.", "Set \"id\": \"alive:economy/server\".");
            }

            // Example: "sell_rate": 0.4 comes back as 0.4. With the key absent, the default's
            // basis points are divided by 10000. A value above MaxSellRate is refused by the range
            // check and also gives the default.
            double sellRate = Fraction(r, root, "sell_rate", 0d, MaxSellRate, d.SellRateBps, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.");
            // Values above 0.5 but within 0.76 pass the range check and are still used; this only
            // adds a notice. For example, 0.6 lands here.
            if (sellRate > 0.5)
            {
                r.Add("VE_ECON-023", root["sell_rate"], "\"sell_rate\" is " + sellRate.ToString("0.##", CultureInfo.InvariantCulture) + ". Merchants would pay more than half of what things are worth.", "Within a month someone will have bought out every shop using money made selling what they gather.", "Keep it at 0.50 or below. The Frontier default is 0.30.");
            }

            // The lower bound of 1 keeps the cap from being zero. The upper bound is one trillion.
            long dailyCap = r.OptionalLongInRange(root, "daily_sell_cap", 1, 1000000000000L, d.DailySellCap, "This is the most one player — or one cheat menu — can make from selling in a day. It is never unlimited.");
            int perItem = r.OptionalIntInRange(root, "per_item_cap", 1, 100000, d.PerItemCap, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.");
            int bulkItem = r.OptionalIntInRange(root, "bulk_item_cap", 1, 100000, d.BulkItemCap, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.");

            // One bad name makes the whole list null, and a null here makes Read return null.
            IReadOnlyList<string> bulkItems = Names(r, root, "bulk_items", d.BulkItems, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.");
            SellDecay decay = Decay(r, root, d.Decay, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.");
            long budget = r.OptionalLongInRange(root, "merchant_daily_budget", 1, 1000000000000L, d.MerchantDailyBudget, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.");
            double provenance = Fraction(r, root, "provenance_rate", 0d, 1d, d.ProvenanceRateBps, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.");
            // Absent, "real" is used. A value that is not in Clocks gives null, which the final
            // check turns into a refused file.
            string clock = r.Enum(root, "sell_clock", Clocks, "real", false, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.", "which clock a selling day follows");
            // An absent "prices" gives an empty dictionary, not null. Only a malformed block stops
            // the load.
            Dictionary<string, long> prices = Prices(r, root, "Merchants would pay players more, or less, than you meant — and selling is where money is made from nothing.");

            // The pool is read before the final check, so anything it reports also counts against
            // this file.
            JobPoolRules jobPool = JobPool(r, root);

            // The null tests catch helpers that return null for a broken setting. The count test
            // catches every problem that was only reported.
            if (report.ErrorCount > before || envelope == null || clock == null || bulkItems == null || decay == null || prices == null)
            {
                return null;
            }

            // Both fractions are handed to SellMath.Bps. Only "game" maps to SellClock.Game;
            // everything that reaches this point otherwise is "real".
            EconomySettings economy = new EconomySettings(
                SellMath.Bps(sellRate),
                dailyCap,
                perItem,
                bulkItem,
                bulkItems,
                decay,
                budget,
                SellMath.Bps(provenance),
                clock == Clocks[1] ? SellClock.Game : SellClock.Real,
                prices);

            // "jobs" is read only here, while the result is built, after the final check has
            // passed.
            return new EconomyDefinition(envelope, economy) { Jobs = Jobs(r, root), JobPool = jobPool };
        }

        // ---- the job pool -------------------------------------------------

        static readonly string[] KindFields = new[]
        {
            "sell_rate", "daily_sell_cap", "per_item_cap", "bulk_item_cap", "bulk_items",
            "decay", "merchant_daily_budget", "provenance_rate", "sell_clock", "prices",
            "jobs", "job_pool",
        };

        /// <summary>
        /// The keys allowed directly inside "job_pool". UnknownFields reports any other key, but
        /// reading goes on.
        /// </summary>
        static readonly string[] JobPoolFields =
        {
            "kind_weights", "hunt_counts", "collect_counts", "leave_out", "adjust", "add",
            "swaps", "wordings", "titles", "hand_in", "thanks",
        };

        // The three kinds, shared by "kind_weights" and by the word blocks in
        // "adjust" and "add". Every copy of the list used to add a kind to one
        // place and forget the other.
        static readonly string[] PoolKindFields = { "hunt", "collect", "hunt_and_bring" };

        /// <summary>
        /// The keys one "hunt_counts" row may hold.
        /// </summary>
        static readonly string[] HuntCountFields = { "health_to", "count" };
        /// <summary>
        /// The keys of "collect_counts", each read by PoolRange with its own default.
        /// </summary>
        static readonly string[] CollectCountFields = { "pickups", "drops", "chopped_and_mined" };
        /// <summary>
        /// The keys of "leave_out", each read by PoolNames.
        /// </summary>
        static readonly string[] LeaveOutFields = { "creatures", "items" };
        /// <summary>
        /// The keys an "adjust" line may hold. PoolAdjust checks them with UnknownFields.
        /// </summary>
        static readonly string[] AdjustFields =
        {
            "creature", "item", "kind", "count", "weight", "off",
            "wordings", "title", "hand_in", "thanks",
        };
        /// <summary>
        /// "item" and "item_count" are used only on a hunt_and_bring line. PoolAdd reports them as
        /// unused on other kinds.
        /// </summary>
        static readonly string[] AddFields =
        {
            // A job's words ride on a job line exactly as on a kind of job, so a
            // new job is not the odd one out.
            "land", "kind", "target", "count", "weight", "item", "item_count",
            "wordings", "title", "hand_in", "thanks",
        };
        /// <summary>
        /// If any of these keys is present on an adjust line, the line must name a kind, and the
        /// words are read only then.
        /// </summary>
        static readonly string[] JobWordFields = { "wordings", "title", "hand_in", "thanks" };
        /// <summary>
        /// The two names of one "swaps" line, both checked by GameName.
        /// </summary>
        static readonly string[] SwapFields = { "from", "to" };

        // What an "adjust" line can say about a creature and about an item — not
        // the whole of a job's kinds, because one "off" option cannot mean a new
        // kind of hunt.
        static readonly string[] CreatureKinds = { "hunt", "hunt_and_bring" };
        /// <summary>
        /// An item can only be collected, so this is the one kind an item's adjust line may name.
        /// </summary>
        static readonly string[] ItemKinds = { "collect" };

        /// <summary>
        /// Matches a run of lowercase letters and underscores between percent signs. The whole
        /// match, percent signs included, is compared against the kind's variables. A token such as
        /// "%Count%" does not match at all, so it is never checked.
        /// </summary>
        static readonly Regex Variable = new Regex(@"%([a-z_]+)%", RegexOptions.CultureInvariant);

        // The whole block, or the built-in pool when the pack writes none of it —
        // which is every server that has never heard of an economy file.
        static JobPoolRules JobPool(FieldReader r, JObject root)
        {
            // The defaults for every part of the pool the block leaves out.
            JobPoolRules d = JobPoolRules.Default;
            // A "job_pool" that is not an object is reported and treated as absent, so the
            // defaults are returned.
            JObject block = PoolBlock(r, root, "job_pool", "\"job_pool\": { \"kind_weights\": { \"hunt\": 5, \"collect\": 4, \"hunt_and_bring\": 2 } }", "The jobs ALIVE makes up for job boards would not be what you meant.");
            if (block == null)
            {
                return d;
            }

            // Unknown keys are reported here, and the known ones below are still read.
            r.UnknownFields(block, JobPoolFields, "\"job_pool\"");

            // These start from the defaults, so a missing "kind_weights", or a missing key in it,
            // keeps the built-in weight.
            int hunt = d.HuntWeight;
            int collect = d.CollectWeight;
            int huntAndBring = d.HuntAndBringWeight;

            JObject weights = PoolBlock(r, block, "kind_weights", "\"kind_weights\": { \"hunt\": 5, \"collect\": 4, \"hunt_and_bring\": 2 }", "The jobs ALIVE makes up for job boards would not be what you meant.");
            if (weights != null)
            {
                r.UnknownFields(weights, PoolKindFields, "\"kind_weights\"");
                // Each weight must be 1 to 10, with the default passed as the fallback. A weight
                // of 0 is out of range, so a kind cannot be weighted out this way.
                hunt = (int)Quests.JobChecks.WholeOr(r, weights, "hunt", 1, 10, d.HuntWeight, "The jobs ALIVE makes up for job boards would not be what you meant.");
                collect = (int)Quests.JobChecks.WholeOr(r, weights, "collect", 1, 10, d.CollectWeight, "The jobs ALIVE makes up for job boards would not be what you meant.");
                huntAndBring = (int)Quests.JobChecks.WholeOr(r, weights, "hunt_and_bring", 1, 10, d.HuntAndBringWeight, "The jobs ALIVE makes up for job boards would not be what you meant.");
            }

            // Like the weights, each count pair starts from its default and is replaced only by a
            // valid pair.
            JobPoolRange pickups = d.Pickups;
            JobPoolRange drops = d.Drops;
            JobPoolRange chopped = d.ChoppedAndMined;
            JObject counts = PoolBlock(r, block, "collect_counts", "\"collect_counts\": { \"pickups\": [15, 30], \"drops\": [8, 16], \"chopped_and_mined\": [20, 40] }", "The jobs ALIVE makes up for job boards would not be what you meant.");
            if (counts != null)
            {
                r.UnknownFields(counts, CollectCountFields, "\"collect_counts\"");
                // Each is a [fewest, most] pair within 1 to 999. A bad or missing pair keeps the
                // default for that key only.
                pickups = PoolRange(r, counts, "pickups", d.Pickups, "The jobs ALIVE makes up for job boards would not be what you meant.");
                drops = PoolRange(r, counts, "drops", d.Drops, "The jobs ALIVE makes up for job boards would not be what you meant.");
                chopped = PoolRange(r, counts, "chopped_and_mined", d.ChoppedAndMined, "The jobs ALIVE makes up for job boards would not be what you meant.");
            }

            // These lists start empty rather than from the default's lists, so a pack without
            // "leave_out" leaves nothing out.
            List<string> leaveCreatures = new List<string>();
            List<string> leaveItems = new List<string>();
            JObject leaveOut = PoolBlock(r, block, "leave_out", "\"leave_out\": { \"creatures\": [ \"Deer\" ], \"items\": [ \"Resin\" ] }", "The jobs ALIVE makes up for job boards would not be what you meant.");
            if (leaveOut != null)
            {
                r.UnknownFields(leaveOut, LeaveOutFields, "\"leave_out\"");
                // Bad names are dropped one at a time and the rest still apply. This differs from
                // "bulk_items", where one bad name refuses the whole list.
                leaveCreatures = PoolNames(r, leaveOut, "creatures", "a creature's prefab name", "Deer", "The jobs ALIVE makes up for job boards would not be what you meant.");
                leaveItems = PoolNames(r, leaveOut, "items", "an item's prefab name", "Resin", "The jobs ALIVE makes up for job boards would not be what you meant.");
            }

            // The three wording blocks share one shape; a fourth kind of wording
            // is one more block here.
            JObject wordings = PoolBlock(r, block, "wordings", "\"wordings\": { \"hunt\": [ \"Wanted: %count% %target%, dead. Pay: %pay%.\" ] }", "The jobs ALIVE makes up for job boards would not be what you meant.");
            // Only the keys are checked here. Each kind's list is read below by PoolWordings,
            // which also keeps the default when this block is null.
            if (wordings != null)
            {
                r.UnknownFields(wordings, PoolKindFields, "\"wordings\"");
            }

            // The pool is filled in piece by piece below, beginning with the three weights.
            JobPoolRules pool = new JobPoolRules
            {
                HuntWeight = hunt,
                CollectWeight = collect,
                HuntAndBringWeight = huntAndBring,
            };
            // This is null when the key is absent or when any row is wrong. Either way the default
            // table is used whole, never a partly valid one.
            IReadOnlyList<JobPoolHuntCount> huntCounts = PoolHuntCounts(r, block, "The jobs ALIVE makes up for job boards would not be what you meant.");
            pool.HuntCounts = huntCounts ?? d.HuntCounts;
            pool.Pickups = pickups;
            pool.Drops = drops;
            pool.ChoppedAndMined = chopped;
            pool.LeaveOutCreatures = leaveCreatures;
            pool.LeaveOutItems = leaveItems;
            // Adjust, Add and Swaps come back as empty lists, not null, when their keys are
            // absent.
            pool.Adjust = PoolAdjust(r, block, "The jobs ALIVE makes up for job boards would not be what you meant.");
            pool.Add = PoolAdd(r, block, "The jobs ALIVE makes up for job boards would not be what you meant.");
            pool.Swaps = PoolSwaps(r, block, "The jobs ALIVE makes up for job boards would not be what you meant.");

            // The first kind is the key in "wordings". The second is the one JobRoll.Variables is
            // asked about, and for collect that is "bring".
            pool.HuntWordings = PoolWordings(r, wordings, "hunt", "hunt", d.HuntWordings, "\"wordings\": { \"hunt\": [ \"Wanted: %count% %target%, dead. Pay: %pay%.\" ] }", "The jobs ALIVE makes up for job boards would not be what you meant.");
            pool.CollectWordings = PoolWordings(r, wordings, "collect", "bring", d.CollectWordings, "\"wordings\": { \"hunt\": [ \"Wanted: %count% %target%, dead. Pay: %pay%.\" ] }", "The jobs ALIVE makes up for job boards would not be what you meant.");
            pool.HuntAndBringWordings = PoolWordings(r, wordings, "hunt_and_bring", "hunt_and_bring", d.HuntAndBringWordings, "\"wordings\": { \"hunt\": [ \"Wanted: %count% %target%, dead. Pay: %pay%.\" ] }", "The jobs ALIVE makes up for job boards would not be what you meant.");
            // The pool's remaining words come from the same block, read by JobPoolWordsReader.
            pool.Words = JobPoolWordsReader.Read(r, block, false, "The jobs ALIVE makes up for job boards would not be what you meant.");
            return pool;
        }

        // An object (or absent). A list, here, is answered rather than read:
        // each caller wants different elements, and reading it here would check
        // every element twice.
        static JObject PoolBlock(FieldReader r, JObject parent, string field, string example, string impact)
        {
            // An absent key and an explicit JSON null both count as not written.
            JToken token = parent[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            JObject item = token as JObject;
            if (item != null)
            {
                return item;
            }

            // A list or a plain value here is reported, and the caller treats it as absent.
            r.Add("VE_S2-048", token, "\"" + field + "\" must be an object in curly braces, but the file has " + FieldReader.Describe(token) + ".", impact, "Write it like this: " + example + ".");
            return null;
        }

        // A list with its length checked. null when the block is absent; an empty
        // list is returned as is, so "this pool is empty" arrives as a pool with no
        // lines rather than as the packaged pool.
        static JArray PoolList(FieldReader r, JObject parent, string field, int min, int max, string example, string impact)
        {
            // An absent key and an explicit null both mean the caller keeps its default.
            JToken token = parent[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            JArray list = token as JArray;
            if (list == null)
            {
                r.Add("VE_S2-048", token, "\"" + field + "\" must be a list in square brackets, but the file has " + FieldReader.Describe(token) + ".", impact, "Write it like this: " + example + ".");
                return null;
            }

            // Example: "hunt_counts" allows 1 to 16 rows. With 17 rows the hint is "Keep at most
            // 16 lines"; with an empty list it is "Add at least 1". In both cases null is returned
            // and the caller falls back.
            if (list.Count < min || list.Count > max)
            {
                r.Add("VE_S2-048", token, string.Format(CultureInfo.InvariantCulture, "\"{0}\" has {1} lines, but it must have {2} to {3}.", field, list.Count, min, max), impact, list.Count < min ? string.Format(CultureInfo.InvariantCulture, "Add at least {0} to \"{1}\", or remove \"{1}\" to use what ALIVE comes with.", min, field) : string.Format(CultureInfo.InvariantCulture, "Keep at most {0} lines in \"{1}\".", max, field));
                return null;
            }

            return list;
        }

        static JobPoolRange PoolRange(FieldReader r, JObject o, string field, JobPoolRange fallback, string impact)
        {
            // An absent key keeps the fallback silently.
            JToken token = o[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }

            int from;
            int to;
            // Both ends must be 1 to 999. When Range refuses the pair, the fallback is used for
            // this key only.
            return Quests.JobChecks.Range(r, token, field, 1, 999, impact, out from, out to)
                ? new JobPoolRange(from, to)
                : fallback;
        }

        static List<string> PoolNames(FieldReader r, JObject o, string field, string what, string example, string impact)
        {
            List<string> names = new List<string>();
            // From 0 to 200 entries. An empty list is allowed and yields no names.
            JArray list = PoolList(r, o, field, 0, 200, "\"" + field + "\": [ \"" + example + "\" ]", impact);
            if (list == null)
            {
                return names;
            }

            foreach (JToken element in list)
            {
                // Names that GameName does not return are skipped. A repeated name keeps only its
                // first copy, compared ordinally.
                string name = r.GameName(element, field, what, example, true);
                if (name != null && !names.Contains(name))
                {
                    names.Add(name);
                }
            }

            return names;
        }

        static List<JobPoolHuntCount> PoolHuntCounts(FieldReader r, JObject o, string impact)
        {
            // At least 1 row and at most 16.
            JArray list = PoolList(r, o, "hunt_counts", 1, 16, "\"hunt_counts\": [ { \"health_to\": 50, \"count\": [8, 12] }, { \"health_to\": null, \"count\": [1, 1] } ]", impact);
            if (list == null)
            {
                return null;
            }

            List<JobPoolHuntCount> counts = new List<JobPoolHuntCount>();
            bool ok = true;
            // The upper bound of the last row accepted. It starts at 0, so the first row's bound
            // only needs to be its minimum of 1.
            long lastTo = 0;

            for (int i = 0; i < list.Count; i++)
            {
                // A row that is not an object marks failure, but the loop goes on, so every bad
                // row is reported in one pass.
                JObject row = list[i] as JObject;
                if (row == null)
                {
                    r.Add("VE_S2-048", list[i], "Each row of \"hunt_counts\" is an object with \"health_to\" and \"count\".", impact, "Write it like this: \"hunt_counts\": [ { \"health_to\": 50, \"count\": [8, 12] }, { \"health_to\": null, \"count\": [1, 1] } ].");
                    ok = false;
                    continue;
                }

                r.UnknownFields(row, HuntCountFields, "a \"hunt_counts\" row");

                int? healthTo = null;
                JToken ht = row["health_to"];
                // Example: bounds 50 then 120 are accepted. With 50 then 40, the second row fails
                // because 40 <= 50, and lastTo stays 50 for the row after it.
                if (ht != null && ht.Type != JTokenType.Null)
                {
                    long? v = Quests.JobChecks.Whole(r, ht, "health_to", 1, 1000000, impact);
                    if (!v.HasValue)
                    {
                        ok = false;
                    }
                    else if (v.Value <= lastTo)
                    {
                        r.Add("VE_S2-048", ht, string.Format(CultureInfo.InvariantCulture, "\"health_to\" is {0}, which is not above the row before it ({1}).", v.Value, lastTo), impact, "Put the rows in rising order of \"health_to\".");
                        ok = false;
                    }
                    else
                    {
                        lastTo = v.Value;
                        healthTo = (int)v.Value;
                    }
                }
                else if (i < list.Count - 1)
                {
                    // A row without a bound is allowed only as the last row, where HealthTo stays
                    // null. A list in which every row has a bound is also accepted.
                    r.Add("VE_S2-048", row, "Only the last row of \"hunt_counts\" may leave \"health_to\" out; it is the row for everything tougher.", impact, "Give this row a \"health_to\", or move it to the end.");
                    ok = false;
                }

                // These default to 1 so a row can still be built when its count is missing or
                // refused; by then ok is already false.
                int from = 1;
                int to = 1;
                JToken ct = row["count"];
                if (ct == null || ct.Type == JTokenType.Null)
                {
                    r.Add("VE_S2-048", row, "This row of \"hunt_counts\" does not say how many to kill.", impact, "Add \"count\": [fewest, most], for example \"count\": [6, 10].");
                    ok = false;
                }
                else if (!Quests.JobChecks.Range(r, ct, "count", 1, 999, impact, out from, out to))
                {
                    ok = false;
                }

                // Rows are added even when they are bad. The whole list is thrown away below if
                // any row failed.
                counts.Add(new JobPoolHuntCount { HealthTo = healthTo, From = from, To = to });
            }

            // One bad row discards the list, so the caller falls back to the default table.
            return ok ? counts : null;
        }

        // No cross-check with "swaps" or with the job's kinds here: those
        // relationships hold on a job *line* (land, kind AND target), and a line
        // can cancel or override an "adjust" line at the same creature — so a set
        // check aimed at the parts would reject files that write one thing, and
        // pass files that this never judges at all.
        static List<JobPoolAdjust> PoolAdjust(FieldReader r, JObject o, string impact)
        {
            List<JobPoolAdjust> adjust = new List<JobPoolAdjust>();
            // From 0 to 200 lines. An empty list gives no adjustments.
            JArray list = PoolList(r, o, "adjust", 0, 200, "\"adjust\": [ { \"creature\": \"Boar\", \"count\": [10, 10], \"weight\": 5 }, { \"item\": \"Raspberry\", \"count\": [20, 30] } ]", impact);
            if (list == null)
            {
                return adjust;
            }

            foreach (JToken line in list)
            {
                JObject o2 = line as JObject;
                if (o2 == null)
                {
                    r.Add("VE_S2-048", line, "Each line of \"adjust\" is an object with a creature or an item, and its new count or weight.", impact, "Write it like this: \"adjust\": [ { \"creature\": \"Boar\", \"count\": [10, 10], \"weight\": 5 }, { \"item\": \"Raspberry\", \"count\": [20, 30] } ].");
                    continue;
                }

                r.UnknownFields(o2, AdjustFields, "an \"adjust\" line");

                // An absent key and an explicit null both count as not naming that target.
                bool creature = o2["creature"] != null && o2["creature"].Type != JTokenType.Null;
                bool item = o2["item"] != null && o2["item"].Type != JTokenType.Null;
                // A line must name exactly one target. Both or neither is reported, and the line
                // is skipped.
                if (creature == item)
                {
                    r.Add("VE_S2-048", o2, creature ? "This \"adjust\" line names both a creature and an item." : "This \"adjust\" line names neither a creature nor an item.", impact, "Keep exactly one of \"creature\" and \"item\".");
                    continue;
                }
                string target = creature
                    ? r.GameName(o2["creature"], "creature", "a creature's prefab name", "Boar", true)
                    : r.GameName(o2["item"], "item", "an item's prefab name", "Raspberry", true);

                // A value of 0 means no count was written. A valid pair from Range always starts
                // at 1 or above.
                int from = 0;
                int to = 0;
                bool countOk = true;
                JToken ct = o2["count"];
                if (ct != null && ct.Type != JTokenType.Null)
                {
                    countOk = Quests.JobChecks.Range(r, ct, "count", 1, 999, impact, out from, out to);
                }

                // A weight of 0 means no weight was written, because a written weight must be 1 to
                // 10.
                int weight = (int)Quests.JobChecks.WholeOr(r, o2, "weight", 1, 10, 0, impact);

                // What this line buys on a job that does not exist yet: leaving a
                // job out, or giving a job its own words. The kind has to be said,
                // because the same creature can be both a hunt and a hunt and bring,
                // and one adjust line cannot mean either of them alone.
                string kind = AdjustKind(r, o2, creature, impact);
                bool off = r.OptionalBool(o2, "off", false);
                bool hasWords = JobWordFields.Any(f => o2[f] != null && o2[f].Type != JTokenType.Null);

                // AdjustKind returns "" both when no kind was written and when a bad one was.
                // Checking the "kind" key tells these apart.
                if (kind.Length == 0 && o2["kind"] != null && o2["kind"].Type != JTokenType.Null)
                {
                    // A kind was written but is not one of this line's kinds: the
                    // check above already said so, and a line with nothing to do is
                    // not added on top of it.
                    continue;
                }

                // Example: { "creature": "Boar", "off": true } without a kind lands here, because
                // a creature may be either a hunt or a hunt_and_bring.
                if (kind.Length == 0 && (off || hasWords))
                {
                    r.Add("VE_S2-048", o2, "This \"adjust\" line " + (off ? "leaves a job out" : "gives a job its own words") + " but does not say which kind of job: " + string.Join(", ", AdjustKinds(creature)) + ".", impact, off ? "Add \"kind\", or put the " + (creature ? "creature" : "item") + " in \"leave_out\" to leave out every job about it." : "Add \"kind\": the job the words are for.");
                    continue;
                }

                // Words are read only when a valid kind is given and at least one word key is
                // present. Otherwise Words is null.
                JobPoolJobWords words = kind.Length > 0 && hasWords ? JobPoolWordsReader.ReadJob(r, o2, kind, impact) : null;

                // A bad name or count skips the line only after its kind and words have been
                // checked, so all of the line's problems are reported together.
                if (target == null || !countOk)
                {
                    continue;
                }

                // The line would change nothing: no count, no weight, not off and no words. For
                // example, { "item": "Raspberry" } on its own lands here.
                if (from == 0 && weight == 0 && !off && words == null)
                {
                    r.Add("VE_S2-049", o2, "This \"adjust\" line for " + target + " sets neither a count nor a weight" + (kind.Length > 0 ? ", leaves nothing out and gives no words" : string.Empty) + ".", "It changes nothing.", "Add \"count\": [fewest, most] or \"weight\": 1 to 10, or remove the line.");
                    continue;
                }

                // The side the line does not name is stored as an empty string, not null.
                adjust.Add(new JobPoolAdjust
                {
                    Creature = creature ? target : string.Empty,
                    Item = creature ? string.Empty : target,
                    CountFrom = from,
                    CountTo = to,
                    Weight = weight,
                    Kind = kind,
                    Off = off,
                    Words = words
                });
            }

            return adjust;
        }

        // A job the built-in pool does not have: its own land, kind, target and
        // count, with its own words if the pack gives it.
        static List<JobPoolAdd> PoolAdd(FieldReader r, JObject o, string impact)
        {
            List<JobPoolAdd> add = new List<JobPoolAdd>();
            // From 0 to 200 lines. An empty list adds no jobs.
            JArray list = PoolList(r, o, "add", 0, 200, "\"add\": [ { \"land\": \"Swamp\", \"kind\": \"hunt\", \"target\": \"Draugr\", \"count\": [4, 8] } ]", impact);
            if (list == null)
            {
                return add;
            }

            // Built once, for the messages below.
            string lands = string.Join(", ", JobInfo.Lands);
            string kinds = string.Join(", ", NpcBoardPool.AllKinds);

            foreach (JToken line in list)
            {
                JObject o2 = line as JObject;
                if (o2 == null)
                {
                    r.Add("VE_S2-048", line, "Each line of \"add\" is an object with a land, a kind, a target and a count.", impact, "Write it like this: \"add\": [ { \"land\": \"Swamp\", \"kind\": \"hunt\", \"target\": \"Draugr\", \"count\": [4, 8] } ].");
                    continue;
                }

                // The error count before this line. Only a line that raises no error while it is
                // read is kept.
                int before = r.Report.ErrorCount;
                r.UnknownFields(o2, AddFields, "an \"add\" line");

                JToken landToken = o2["land"];
                // A missing or non-string land becomes "", which is never a land, so one message
                // covers both a missing land and a misspelled one.
                string land = landToken != null && landToken.Type == JTokenType.String ? FieldReader.Str(landToken) : string.Empty;
                if (!JobInfo.Lands.Contains(land, StringComparer.Ordinal))
                {
                    // The problem points at the "land" value when there is one, and at the whole
                    // line otherwise.
                    r.Add("VE_S2-048", o2["land"] ?? (JToken)o2, "An \"add\" line needs \"land\": the land whose boards may post it. The lands are: " + lands + "." + FieldReader.DidYouMean(land, JobInfo.Lands), impact, "Write the land as the game spells it, for example \"land\": \"Swamp\".");
                }

                JToken kindToken = o2["kind"];
                string kind = kindToken != null && kindToken.Type == JTokenType.String ? FieldReader.Str(kindToken) : string.Empty;
                if (!NpcBoardPool.AllKinds.Contains(kind, StringComparer.Ordinal))
                {
                    r.Add("VE_S2-048", o2["kind"] ?? (JToken)o2, "An \"add\" line needs \"kind\": the kind of job. The kinds are: " + kinds + "." + FieldReader.DidYouMean(kind, NpcBoardPool.AllKinds), impact, "Set \"kind\" to one of " + kinds + ".");
                }

                bool bring = string.Equals(kind, "hunt_and_bring", StringComparison.Ordinal);
                // A collect line's target is an item. Any other kind, including an unknown one,
                // has its target checked as a creature.
                string target = string.Equals(kind, "collect", StringComparison.Ordinal)
                    ? r.GameName(o2["target"], "target", "an item's prefab name", "Raspberry", true, o2)
                    : r.GameName(o2["target"], "target", "a creature's prefab name", "Draugr", true, o2);

                int from = 1;
                int to = 1;
                JToken ct = o2["count"];
                if (ct != null && ct.Type != JTokenType.Null)
                {
                    // The result of Range is not kept here. Whether the line survives rests on the
                    // error count at the end.
                    Quests.JobChecks.Range(r, ct, "count", 1, 999, impact, out from, out to);
                }
                else
                {
                    // A missing count is reported, and the defaults of 1 only keep the record
                    // well-formed.
                    r.Add("VE_S2-048", o2, "This \"add\" line does not say how many.", impact, "Add \"count\": [fewest, most], for example \"count\": [4, 8].");
                }

                // The weight is 3 when none is written.
                int weight = (int)Quests.JobChecks.WholeOr(r, o2, "weight", 1, 10, 3, impact);

                string fetch = null;
                int fetchFrom = 0;
                int fetchTo = 0;
                // A bring line needs both an item and a valid "item_count". fetchFrom stays 0 when
                // "item_count" is absent or refused, which fails the check below.
                if (bring)
                {
                    fetch = r.GameName(o2["item"], "item", "an item's prefab name", "RawMeat", false);
                    JToken fetchCount = o2["item_count"];
                    if (fetchCount != null && fetchCount.Type != JTokenType.Null)
                    {
                        Quests.JobChecks.Range(r, fetchCount, "item_count", 1, 999, impact, out fetchFrom, out fetchTo);
                    }
                    if (fetch == null || fetchFrom == 0)
                    {
                        r.Add("VE_S2-048", o2, "A hunt and bring line needs what to bring and how many.", impact, "Add \"item\": \"RawMeat\" and \"item_count\": [15, 20], or make the line a hunt.");
                    }
                }
                else if ((o2["item"] != null && o2["item"].Type != JTokenType.Null) || (o2["item_count"] != null && o2["item_count"].Type != JTokenType.Null))
                {
                    // On any other kind these keys are reported as unused. The problem points at
                    // "item" when present, and at "item_count" otherwise.
                    r.Add("VE_S2-049", o2["item"] ?? (JToken)o2["item_count"], "\"item\" and \"item_count\" are only for a hunt and bring line.", "They are not used.", "Remove them, or set \"kind\": \"hunt_and_bring\".");
                }

                // Words are read only for a kind from AllKinds, since what a line may say depends
                // on its kind.
                JobPoolJobWords words = NpcBoardPool.AllKinds.Contains(kind, StringComparer.Ordinal) ? JobPoolWordsReader.ReadJob(r, o2, kind, impact) : null;

                // The line is kept only when its reading raised no error and a target came back.
                // For example, a misspelled land on its own drops the line.
                if (r.Report.ErrorCount <= before && target != null)
                {
                    add.Add(new JobPoolAdd
                    {
                        Land = land,
                        Kind = kind,
                        Target = target,
                        CountFrom = from,
                        CountTo = to,
                        Weight = weight,
                        Item = fetch ?? string.Empty,
                        ItemCountFrom = fetchFrom,
                        ItemCountTo = fetchTo,
                        Words = words
                    });
                }
            }

            return add;
        }

        /// <summary>
        /// A creature can be hunted or hunted and brought; an item can only be collected.
        /// </summary>
        static string[] AdjustKinds(bool creature)
        {
            return creature ? CreatureKinds : ItemKinds;
        }

        // "" when the line names no kind, or names one that is not its own.
        static string AdjustKind(FieldReader r, JObject line, bool creature, string impact)
        {
            JToken kind = line["kind"];
            if (kind == null || kind.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            // A non-string kind becomes "", which is never allowed, so it is reported with its
            // JSON description.
            string value = kind.Type == JTokenType.String ? FieldReader.Str(kind) : string.Empty;
            string[] allowed = AdjustKinds(creature);
            if (allowed.Contains(value, StringComparer.Ordinal))
            {
                return value;
            }

            // The problem is reported and then "" is returned. The caller checks the "kind" key to
            // tell this case from a kind that was never written.
            r.Add("VE_S2-048", kind, "An \"adjust\" line for " + (creature ? "a creature" : "an item") + " can name the kind " + string.Join(" or ", allowed) + ", but it has " + FieldReader.Describe(kind) + "." + FieldReader.DidYouMean(value, allowed), impact, "Set \"kind\" to " + string.Join(" or ", allowed.Select(k => "\"" + k + "\"")) + ", or remove it to change every kind of job about it.");
            return string.Empty;
        }

        static List<JobPoolSwap> PoolSwaps(FieldReader r, JObject o, string impact)
        {
            List<JobPoolSwap> swaps = new List<JobPoolSwap>();
            // From 0 to 200 lines. An empty list gives no swaps.
            JArray list = PoolList(r, o, "swaps", 0, 200, "\"swaps\": [ { \"from\": \"Boar\", \"to\": \"Sheep_TW\" } ]", impact);
            if (list == null)
            {
                return swaps;
            }

            foreach (JToken line in list)
            {
                JObject o2 = line as JObject;
                if (o2 == null)
                {
                    r.Add("VE_S2-048", line, "Each line of \"swaps\" is an object with \"from\" and \"to\".", impact, "Write it like this: \"swaps\": [ { \"from\": \"Boar\", \"to\": \"Sheep_TW\" } ].");
                    continue;
                }

                r.UnknownFields(o2, SwapFields, "a \"swaps\" line");

                // Names are checked but not sorted into creatures and items, so a swap may name
                // either.
                string from = r.GameName(o2["from"], "from", "a creature's or an item's prefab name", "Boar", true, o2);
                string to = r.GameName(o2["to"], "to", "a creature's or an item's prefab name", "Sheep_TW", true, o2);
                if (from == null || to == null)
                {
                    continue;
                }

                // A swap onto itself is reported and not kept.
                if (string.Equals(from, to, StringComparison.Ordinal))
                {
                    r.Add("VE_S2-049", o2, "This \"swaps\" line puts " + from + " in its own place.", "It changes nothing.", "Remove the line.");
                    continue;
                }

                // The first line for a name wins. Later lines for the same "from" are reported and
                // dropped.
                if (swaps.Any(s => string.Equals(s.From, from, StringComparison.Ordinal)))
                {
                    r.Add("VE_S2-048", o2, from + " is swapped twice in \"swaps\".", impact, "Keep one line for " + from + ".");
                    continue;
                }

                swaps.Add(new JobPoolSwap { From = from, To = to });
            }

            // The chain check runs after the full list is built. With Boar to Sheep_TW and
            // Sheep_TW to Deer, the Boar line is reported because its target is itself swapped
            // away. Both lines stay in the result.
            foreach (JobPoolSwap swap in swaps)
            {
                if (swaps.Any(s => string.Equals(s.From, swap.To, StringComparison.Ordinal)))
                {
                    // This problem points at the whole list, because it involves two lines.
                    r.Add("VE_S2-049", list, swap.From + " is swapped for " + swap.To + ", which is itself swapped away.", "No job asks for " + swap.From + " or " + swap.To + ".", "Swap " + swap.From + " straight for what you want asked for.");
                }
            }

            return swaps;
        }

        // One kind's wording block, checked to the cap and to what that kind of
        // job says. null when the pack writes none, so the built-in wording stays.
        static IReadOnlyList<string> PoolWordings(FieldReader r, JObject wordings, string kind, string rollKind, IReadOnlyList<string> fallback, string example, string impact)
        {
            // With no "wordings" block at all, every kind keeps its built-in wording.
            if (wordings == null)
            {
                return fallback;
            }

            // From 1 to 8 lines. An empty list or a wrong type keeps the default.
            JArray list = PoolList(r, wordings, kind, 1, 8, example, impact);
            if (list == null)
            {
                return fallback;
            }

            // The variables that this kind's roll is asked to fill. They are compared as whole
            // tokens, percent signs included.
            IReadOnlyList<string> variables = Quests.JobRoll.Variables(rollKind);
            List<string> lines = new List<string>();

            foreach (JToken element in list)
            {
                // A value that is not a string becomes "", so it gets the same message as an empty
                // or blank wording.
                string text = element.Type == JTokenType.String ? FieldReader.Str(element) : string.Empty;
                if (text.Trim().Length == 0)
                {
                    r.Add("VE_S2-048", element, "One of the wordings for " + kind + " is empty, or is not text in double quotes.", impact, "Write the wording, or remove it.");
                    continue;
                }

                // CheckText is passed 240 and false. A wording it refuses is dropped.
                if (!r.CheckText(element, "wordings", text, 240, false))
                {
                    continue;
                }

                // The wording is added before its variables are checked. An unfilled variable is
                // reported, but the wording stays.
                lines.Add(text);

                foreach (Match used in Variable.Matches(text))
                {
                    if (!variables.Contains(used.Value, StringComparer.Ordinal))
                    {
                        r.Add("VE_S2-049", element, "The wording uses " + used.Value + ", which a made-up " + kind.Replace('_', ' ') + " job does not fill.", "Players would read \"" + used.Value + "\" on the notice.", "Use one of " + string.Join(" ", variables) + ".");
                    }
                }
            }

            // When every wording was dropped, the fallback is used, so a kind never ends up with
            // no wording.
            return lines.Count > 0 ? (IReadOnlyList<string>)lines : fallback;
        }

        static JobRules Jobs(FieldReader r, JObject root)
        {
            const string example = "\"jobs\": { \"most_open\": 6, \"most_handed_in\": 6, \"over_mornings\": 2 }";

            // Without a usable "jobs" object, the built-in rules are returned.
            JObject o = r.OptionalObject(root, "jobs", example);
            if (o == null)
            {
                return JobRules.Default;
            }

            // Unknown keys are reported, and the three known ones are still read.
            r.UnknownFields(o, JobRuleFields, "\"jobs\"");

            JobRules d = JobRules.Default;
            // Each limit has its own range: 1 to 50 open jobs, 1 to 100 handed in, 1 to 14
            // mornings. Anything missing or refused keeps its default.
            return new JobRules
            {
                MostOpen = r.OptionalIntInRange(o, "most_open", 1, 50, d.MostOpen, "Players could take or hand in more jobs, or fewer, than you meant."),
                MostHandedIn = r.OptionalIntInRange(o, "most_handed_in", 1, 100, d.MostHandedIn, "Players could take or hand in more jobs, or fewer, than you meant."),
                OverMornings = r.OptionalIntInRange(o, "over_mornings", 1, 14, d.OverMornings, "Players could take or hand in more jobs, or fewer, than you meant.")
            };
        }

        // ---- helpers ------------------------------------------------------

        // The field as a 0..1 fraction, or the fallback's basis points as one.
        static double Fraction(FieldReader r, JObject root, string field, double min, double max, int fallbackBps, string impact)
        {
            // An absent key or a null value gives the default. For example, a fallback of 3000
            // basis points becomes 0.3.
            JToken token = root[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallbackBps / 10000d;
            }

            // A value that NumberInRange refuses also gives the fallback, so Read always receives
            // a number here.
            double? value = r.NumberInRange(token, field, min, max, false, impact);
            return value.HasValue ? value.Value : fallbackBps / 10000d;
        }

        static SellDecay Decay(FieldReader r, JObject root, SellDecay fallback, string impact)
        {
            const string example = "\"decay\": { \"rate\": 0.85, \"floor\": 0.3, \"bucket\": 10 }";

            // OptionalObject is called before the presence test so that a "decay" which is not an
            // object is reported. The test after it tells an absent block from a malformed one.
            JObject o = r.OptionalObject(root, "decay", example);
            if (root["decay"] == null || root["decay"].Type == JTokenType.Null)
            {
                return fallback;
            }

            // Present but not a usable object: null, which stops Read.
            if (o == null)
            {
                return null;
            }

            r.UnknownFields(o, DecayFields, "\"decay\"");

            // Only a missing key takes the fallback's value; a written null goes to NumberInRange.
            // Both the rate and the floor must be 0 to 1.
            double? rate = o["rate"] == null
                ? (double?)(fallback.RateBps / 10000d)
                : r.NumberInRange(o["rate"], "rate", 0, 1, true, impact);
            double? floor = o["floor"] == null
                ? (double?)(fallback.FloorBps / 10000d)
                : r.NumberInRange(o["floor"], "floor", 0, 1, false, impact);
            int bucket = r.OptionalIntInRange(o, "bucket", 1, 1000, fallback.Bucket, impact);

            // The bucket always has a value. The rate and the floor are null only when they were
            // refused.
            if (!rate.HasValue || !floor.HasValue)
            {
                return null;
            }

            return new SellDecay(SellMath.Bps(rate.Value), SellMath.Bps(floor.Value), bucket);
        }

        static IReadOnlyList<string> Names(FieldReader r, JObject root, string field, IReadOnlyList<string> fallback, string impact)
        {
            string example = "\"" + field + "\": [ \"Wood\", \"Stone\" ]";

            // Array is called before the presence test, so a wrong type, or a list longer than
            // MaxBulkItems, is reported there.
            JArray array = r.Array(root, field, 0, MaxBulkItems, false, "item prefab names", example, impact);
            if (root[field] == null || root[field].Type == JTokenType.Null)
            {
                return fallback;
            }

            if (array == null)
            {
                return null;
            }

            List<string> names = new List<string>();
            bool ok = true;
            // Unlike PoolNames, one bad name refuses the whole list with null, which stops Read. A
            // repeated name is simply dropped.
            foreach (JToken element in array)
            {
                string name = r.GameName(element, field, "an item's prefab name", "Wood", true);
                if (name == null)
                {
                    ok = false;
                }
                else if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }

            return ok ? (IReadOnlyList<string>)names : null;
        }

        static Dictionary<string, long> Prices(FieldReader r, JObject root, string impact)
        {
            const string example = "\"prices\": { \"Amber\": 30 }";

            // Keys are ordinal, so "Amber" and "amber" are separate entries.
            Dictionary<string, long> result = new Dictionary<string, long>(StringComparer.Ordinal);

            JObject o = r.OptionalObject(root, "prices", example);
            // With no "prices" key there are no price entries, and Read carries on.
            if (root["prices"] == null || root["prices"].Type == JTokenType.Null)
            {
                return result;
            }

            if (o == null)
            {
                return null;
            }

            // A sheet with more than 500 entries is refused whole, not trimmed to the first 500.
            if (o.Count > MaxPrices)
            {
                r.Add("VE_S1-003", o, string.Format(CultureInfo.InvariantCulture, "\"prices\" has {0} items. The most is {1}.", o.Count, MaxPrices), impact, "Keep the items your merchants should buy; the built-in price sheet covers the common materials.");
                return null;
            }

            bool ok = true;
            foreach (JProperty property in o.Properties())
            {
                // A name that fails the check is reported and skipped, and it also marks the whole
                // sheet as failed.
                if (!FieldReader.IsGameName(property.Name))
                {
                    r.Add("VE_S1-002", property, "\"" + FieldReader.Clip(property.Name) + "\" cannot be an item's prefab name: names are 1 to 128 characters with no spaces at either end and no invisible characters.", impact, "Use the item's prefab name exactly as the game spells it, for example \"Amber\".");
                    ok = false;
                    continue;
                }

                // A price must be 0 to 1000000, and 0 is accepted.
                long? price = r.LongInRange(property.Value, property.Name, 0, 1000000, impact);
                if (!price.HasValue)
                {
                    ok = false;
                    continue;
                }

                result[property.Name] = price.Value;
            }

            // Any bad entry returns null, which stops Read, even though the good entries were
            // already read.
            return ok ? result : null;
        }

        // Only these two exist; anything else is refused.
        static readonly string[] Clocks = { "real", "game" };

        /// <summary>
        /// The keys allowed inside "jobs".
        /// </summary>
        static readonly string[] JobRuleFields = { "most_open", "most_handed_in", "over_mornings" };
        /// <summary>
        /// The keys allowed inside "decay".
        /// </summary>
        static readonly string[] DecayFields = { "rate", "floor", "bucket" };
    }
}
