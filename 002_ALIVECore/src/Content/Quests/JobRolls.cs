using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Quests
{
    // Inside the namespace, so ALIVE.Core.Content.Json does not hide it.
    using Json = Newtonsoft.Json.Linq;

    /// <summary>
    /// Static helpers that turn a job roll into quest steps, pay and text. Rolled kinds are
    /// compared by ordinal string, so a new kind must be added to MakesSteps, Step, StepWords and
    /// DefaultWords together.
    /// </summary>
    public static class JobRolls
    {
        /// <summary>
        /// The objective a roll's <c>hunt_and_bring</c> kind adds after its
        /// kill: a delivery of the rolled item to the board, whose items are
        /// taken on turn-in.
        /// </summary>
        public const string BringStepId = "job_bring";

        /// <summary>The steps of a rolled quest, from the roll and the job's handing-in NPC.</summary>
        public static QuestDefinition View(QuestDefinition quest, string? rolledJson)
        {
            if (quest == null)
                throw new ArgumentNullException(nameof(quest));
            // A quest that is not rolled, or has no roll text, is returned as the same object and
            // nothing is cached for it.
            if (quest.Roll == null || string.IsNullOrEmpty(rolledJson))
                return quest;

            // The same quest is resolved for the same roll many times, so the view is cached per roll text: rebuilding it each
            // time would give fresh objects for what is the same quest.
            Dictionary<string, QuestDefinition> cache = Views.GetOrCreateValue(quest);
            // The table hands out the dictionary safely, but the dictionary itself is not
            // thread-safe, so every read and write of it happens under this lock.
            lock (cache)
            {
                if (cache.TryGetValue(rolledJson!, out QuestDefinition? hit))
                    return hit;
            }

            // Roll text that does not parse, or whose kind makes no step, caches the quest itself,
            // so the same text is not parsed again.
            JobRolled? rolled = JobRolled.Parse(rolledJson);
            QuestDefinition view = rolled == null || !MakesSteps(rolled) ? quest : View(quest, rolled);
            // The view is built outside the lock. Two callers that miss at once may each build and
            // return their own view; the later store is the one kept.
            lock (cache)
            {
                // Past 512 roll texts for one quest, the whole map is dropped rather than evicted
                // piecemeal. A later call then builds a new view object for a roll it has seen
                // before.
                if (cache.Count >= 512)
                    cache.Clear();
                cache[rolledJson!] = view;
            }
            return view;
        }

        /// <summary>
        /// Keyed by reference to the quest. The table does not keep the quest alive, so its views
        /// go when it is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<QuestDefinition, Dictionary<string, QuestDefinition>> Views
            = new ConditionalWeakTable<QuestDefinition, Dictionary<string, QuestDefinition>>();

        /// <summary>An invariant view from an already-parsed roll -- same claim as <see cref="View(QuestDefinition,string?)"/>.</summary>
        public static QuestDefinition View(QuestDefinition quest, JobRolled? rolled)
        {
            if (quest == null)
                throw new ArgumentNullException(nameof(quest));
            if (rolled == null || quest.Roll == null)
                return quest;
            // A made-up job's roll IS its steps, whole; a generic template's steps
            // are a named shape (hunt-and-bring) and the card supplies the names.
            bool made = string.Equals(quest.Roll.Kind, "made_up", StringComparison.Ordinal);
            // These two kinds replace every objective. Any other kind swaps only the objective
            // whose id is "job".
            if (made || string.Equals(quest.Roll.Kind, "hunt_and_bring", StringComparison.Ordinal))
            {
                // Step throws for a kind other than hunt, bring, deliver and hunt_and_bring. The
                // string overload filters with MakesSteps first; this overload does not.
                List<Objective> steps = Steps(rolled);
                // With an empty rolled title, the made-up job keeps its envelope name, MadeUpName.
                if (!made || rolled.Title.Length == 0)
                    return quest.WithObjectives(steps);
                // A made-up job with a rolled title is shown under that title.
                ContentEnvelope from = quest.Envelope;
                // Rebuilt field by field, so a field added to ContentEnvelope must be copied here
                // as well.
                ContentEnvelope env = new ContentEnvelope(
                    from.Id, from.SchemaVersion, from.ContentVersion, rolled.Title, from.Enabled,
                    from.Tags, from.Notes, from.AllowOverride, from.Localization, from.Folder);
                // TurnInTalk, Job and Roll are not constructor arguments and are copied by hand; a
                // new property of that kind needs the same treatment.
                return new QuestDefinition(env, quest.Settings, steps, quest.Groups, quest.Rewards, quest.Prerequisites,
                    quest.GiverNpc, quest.TurnInNpc, quest.ChainNext, quest.Failure, quest.Endings)
                {
                    TurnInTalk = quest.TurnInTalk,
                    Job = quest.Job,
                    Roll = quest.Roll
                };
            }

            // Every objective with id "job" is replaced by this one instance. A quest with no such
            // objective comes back with its objectives unchanged.
            Objective step = Step(rolled, "job");
            List<Objective> replaced = quest.Objectives
                .Select(o => string.Equals(o.ObjectiveId, "job", StringComparison.Ordinal) ? step : o)
                .ToList();
            return quest.WithObjectives(replaced);
        }

        /// <summary>Whether a roll's kind is one this phase makes a step from.</summary>
        public static bool MakesSteps(JobRolled? rolled)
        {
            if (rolled == null)
                return false;
            // These cases must match the kinds Step handles. A kind added there but not here
            // leaves View(string) returning the quest unrolled.
            switch (rolled.Kind)
            {
                case "hunt": case "bring": case "deliver": case "hunt_and_bring":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A made-up board job: a quest under an id no content file carries, with no objectives and no rewards of its own. Its
        /// steps come from its roll (<see cref="View(QuestDefinition,JobRolled)"/>) and its coin from <see cref="Pay(QuestRewards,JobRolled)"/>.
        /// The same id always gives the same definition while it is cached.
        /// </summary>
        public static QuestDefinition MadeUp(string questId)
        {
            if (questId == null)
                throw new ArgumentNullException(nameof(questId));
            if (!MadeUpIds.IsMadeUp(questId))
                throw new ArgumentException("'" + questId + "' is not the id of a made-up job.", nameof(questId));

            // Locked on the private dictionary itself, because Dictionary is not thread-safe.
            lock (MadeUpJobs)
            {
                if (MadeUpJobs.TryGetValue(questId, out QuestDefinition? hit))
                    return hit;
            }

            // Built outside the lock so that parsing and construction do not hold it.
            QuestDefinition made = MakeMadeUp(AliveId.Parse(questId));
            lock (MadeUpJobs)
            {
                // Another caller may have stored this id between the two locks. Returning its copy
                // keeps one definition per id while it stays cached.
                if (MadeUpJobs.TryGetValue(questId, out QuestDefinition? raced))
                    return raced;
                // Cleared rather than evicted piecemeal.
                if (MadeUpJobs.Count >= MostMadeUp)
                    MadeUpJobs.Clear();
                MadeUpJobs[questId] = made;
            }
            return made;
        }

        /// <summary>How many made-up jobs are kept before the cache is cleared.</summary>
        private const int MostMadeUp = 4096;
        private static readonly Dictionary<string, QuestDefinition> MadeUpJobs
            = new Dictionary<string, QuestDefinition>(StringComparer.Ordinal);

        /// <summary>The title '<c>MakeMadeUp</c>' gives a job before anyone names it.</summary>
        public const string MadeUpName = "A job";

        /// <summary>
        /// A quest with no objectives and no rewards, repeatable per posting and per player.
        /// Everything it does comes from the roll that View and Pay are given.
        /// </summary>
        private static QuestDefinition MakeMadeUp(AliveId id)
        {
            ContentEnvelope env = new ContentEnvelope(
                id, schemaVersion: 1, contentVersion: 1, displayName: MadeUpName, enabled: true,
                tags: global::System.Array.Empty<string>(), notes: string.Empty, allowOverride: false,
                localization: new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal),
                folder: string.Empty);

            // The same keys a written quest's settings carry: abandonable, trackable and visible while locked.
            Dictionary<string, object?> settings = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["summary"] = "A job from the board.", ["description"] = string.Empty, ["category"] = "jobs",
                ["difficulty"] = string.Empty, ["suggested_biome"] = null, ["auto_offer"] = false,
                ["prerequisite_hint"] = null, ["abandonable"] = true, ["track_by_default"] = true,
                ["visible_when_locked"] = true, ["remote_turn_in"] = false, ["migration_policy"] = null,
                ["objective_mode"] = "parallel", ["repeatable.mode"] = "posting",
                ["repeatable.repeat_scope"] = "player", ["repeatable.max_completions"] = 0L, ["failure.message"] = null
            };

            // Nothing is paid by the quest itself: the coin is the roll's.
            QuestRewards rewards = new QuestRewards(
                global::System.Array.Empty<KeyValuePair<AliveId, long>>(), global::System.Array.Empty<RewardItem>(),
                global::System.Array.Empty<RewardItem>(), global::System.Array.Empty<KeyValuePair<string, long>>(),
                global::System.Array.Empty<AliveId>(), global::System.Array.Empty<KeyValuePair<AliveId, long>>(),
                global::System.Array.Empty<KeyValuePair<AliveId, long>>(), global::System.Array.Empty<AliveId>(),
                global::System.Array.Empty<KeyValuePair<AliveId, string>>(), "mail", global::System.Array.Empty<RewardTable>());

            // This Roll has no entries, so Roll draws nothing from it and returns null. The steps
            // and coin come from a JobRolled supplied by the caller.
            return new QuestDefinition(env, settings, global::System.Array.Empty<Objective>(), global::System.Array.Empty<ObjectiveGroup>(), rewards,
                prerequisites: null, giverNpc: null, turnInNpc: null, chainNext: null, failure: null, endings: null)
            {
                Job = new JobInfo(global::System.Array.Empty<AliveId>(), string.Empty, 3, false, null),
                Roll = new JobRoll("made_up", global::System.Array.Empty<JobRollEntry>(), global::System.Array.Empty<string>(), JobRoll.Coin, 0L)
            };
        }

        /// <summary>The JSON of a rolled job's single step, as a quest file would write it.</summary>
        internal static Json.JObject StepJson(string kind, string target, int count, string parcel)
        {
            // The id "job" is the one View replaces and StepWords treats as the rolled step.
            Json.JObject step = new Json.JObject { ["objective_id"] = "job", ["description"] = "The job" };
            switch (kind)
            {
                case "bring":
                    step["type"] = "deliver";
                    step["target"] = JobInfo.BoardNpc.ToString();
                    step["target_item"] = target;
                    // A count of zero or below is written as 1.
                    step["count"] = Math.Max(1, count);
                    break;
                case "deliver":
                    // With no parcel, the delivery is a talk_to with no count.
                    if (parcel.Length > 0)
                    {
                        step["type"] = "deliver";
                        step["target"] = target;
                        step["target_item"] = parcel;
                        step["count"] = Math.Max(1, count);
                        break;
                    }
                    step["type"] = "talk_to";
                    step["target"] = target;
                    break;
                // Every kind other than bring and deliver, hunt_and_bring included, is written as
                // a single kill; no bring step is emitted.
                default:
                    step["type"] = "kill";
                    step["target"] = target;
                    step["count"] = Math.Max(1, count);
                    break;
            }
            return step;
        }

        /// <summary>The steps, from the roll: one, or two where a hunt's item is what pays.</summary>
        private static List<Objective> Steps(JobRolled rolled)
        {
            // The rolled step always comes first under "job". A hunt_and_bring adds the bring
            // under BringStepId, the id StepWords keys its second phrase on.
            List<Objective> steps = new List<Objective> { Step(rolled, "job") };
            if (string.Equals(rolled.Kind, "hunt_and_bring", StringComparison.Ordinal))
                steps.Add(Step(rolled, BringStepId));
            return steps;
        }

        private static Objective Step(JobRolled rolled, string stepId)
        {
            Dictionary<string, object?> settings = new Dictionary<string, object?>(StringComparer.Ordinal);
            string type;
            switch (rolled.Kind)
            {
                case "bring":
                    type = "deliver";
                    // Brought to the board.
                    settings["target"] = JobInfo.BoardNpc;
                    settings["target_item"] = rolled.Target;
                    // Counts are boxed as long in every branch, 1L included.
                    settings["count"] = (long)Math.Max(1, rolled.Count);
                    // Handed over, the job's own items go, so one copy cannot be turned in twice.
                    settings["consume_on_turn_in"] = true;
                    break;
                case "deliver":
                    if (rolled.HasParcel)
                    {
                        // The same delivery step, against a citizen: the parcel is an item like any other.
                        type = "deliver";
                        // A citizen target becomes an AliveId when it parses. Bring steps use the
                        // board's id, while hunt targets stay strings.
                        settings["target"] = Npc(rolled.Target);
                        settings["target_item"] = rolled.Parcel;
                        settings["count"] = (long)Math.Max(1, rolled.ParcelCount);
                        // The parcel is NOT the player's to keep.
                        settings["consume_on_turn_in"] = true;
                        break;
                    }
                    type = "talk_to";
                    settings["target"] = Npc(rolled.Target);
                    settings["count"] = 1L;
                    break;
                case "hunt":
                    type = "kill";
                    settings["target"] = rolled.Target;
                    settings["count"] = (long)Math.Max(1, rolled.Count);
                    break;
                case "hunt_and_bring":
                    // Any step id other than BringStepId gets the kill, not just "job".
                    if (!string.Equals(stepId, BringStepId, StringComparison.Ordinal))
                    {
                        type = "kill";
                        settings["target"] = rolled.Target;
                        settings["count"] = (long)Math.Max(1, rolled.Count);
                        break;
                    }
                    // Brought to the board.
                    type = "deliver";
                    settings["target"] = JobInfo.BoardNpc;
                    settings["target_item"] = rolled.Item;
                    settings["count"] = (long)Math.Max(1, rolled.ItemCount);
                    // The items are taken when the job is turned in.
                    settings["consume_on_turn_in"] = true;
                    break;
                default:
                    throw new InvalidOperationException(
                        "A job's roll is of the kind '" + rolled.Kind + "', which no step can be made from.");
            }

            ObjectiveCatalog.TypeInfo info = ObjectiveCatalog.Get(type);
            // Mandatory where the objective type's fallback says so; every other step stays optional.
            Verification verification = new Verification(
                tier: info.MaxTier,
                fallbackToC: info.Fallback == ObjectiveCatalog.Fallback.Mandatory,
                creditRadius: 60d, contributionFloor: 0.25, plausibility: "normal");
            // The description is fixed text; StepWords builds the phrase the player sees.
            return new Objective(stepId, type, "The job", settings, null, false, false, null,
                global::System.Array.Empty<Effect>(), null, verification, null, false);
        }

        /// <summary>
        /// The result is either a boxed AliveId or the original string, so whatever reads "target"
        /// must take both.
        /// </summary>
        private static object Npc(string id)
        {
            // An id that parses is passed as an id; anything else stays as written.
            return AliveId.TryParse(id, out AliveId parsed, out _) ? (object)parsed : id;
        }

        /// <summary>
        /// Rolls one offer from an expanded roll block. An entry is drawn by its <paramref name="weight"/>; a deliver roll is paid
        /// its flat coin plus its <c>coin_per_100m</c> rate over the metres <paramref name="distance"/> gives, capped at 100 000,
        /// and keeps both numbers so a hand-in can be paid again from the road walked (<see cref="Pay(QuestRewards,JobRolled,double?)"/>).
        /// Null where there is nothing to draw.
        /// </summary>
        public static JobRolled? Roll(JobRoll roll, Random random, Func<JobRollEntry, int> weight,
            Func<JobRollEntry, int> distance, Func<JobRollEntry, string> land)
        {
            if (roll == null)
                throw new ArgumentNullException(nameof(roll));
            if (random == null)
                throw new ArgumentNullException(nameof(random));
            if (weight == null)
                throw new ArgumentNullException(nameof(weight));
            // Weights below 1 drop an entry from the draw; the entry order is kept.
            List<(JobRollEntry entry, int weight)> weighted = roll.Entries
                .Select(e => (entry: e, weight: Math.Max(0, weight(e))))
                .Where(p => p.weight > 0)
                .ToList();
            if (weighted.Count == 0)
                return null;
            // Worked numbers: weights 3 and 1 give a total of 4, and a pick of 0 to 2 draws the
            // first entry while 3 draws the second.
            long total = weighted.Sum(p => p.weight);
            // NextDouble is below 1, so pick runs from 0 to total minus 1.
            long pick = (long)(random.NextDouble() * total);
            // Stands only if the loop never takes pick below zero.
            JobRollEntry drawn = weighted[weighted.Count - 1].entry;
            foreach ((JobRollEntry entry, int w) in weighted)
            {
                pick -= w;
                if (pick < 0)
                {
                    drawn = entry;
                    break;
                }
            }

            // The notice is picked uniformly, and Min guards the index against reaching Count. The
            // draw order (entry, notice, then counts) fixes what a seeded Random yields, so
            // reordering changes every roll for the same seed.
            string notice = roll.Notices.Count == 0
                ? string.Empty
                : roll.Notices[Math.Min(roll.Notices.Count - 1, (int)(random.NextDouble() * roll.Notices.Count))];

            // A deliver entry pays its flat coin and its rate per whole 100 m of the distance the caller measured; a target with
            // no road gives -1 and pays the flat coin only.
            if (roll.IsDeliver)
            {
                // A null measurer gives -1. A distance of 0 or -1 pays the flat coin only.
                int metres = distance != null ? distance(drawn) : -1;
                // Worked numbers: coin 50, rate 10 and 1 250 m give 50 + 10 × 12 = 170. The last
                // 50 m, short of a whole 100 m, pay nothing.
                long pay = drawn.Coin + (metres > 0 ? drawn.CoinPer100m * (metres / 100L) : 0L);
                // Deliveries always count 1. With no land resolver they get an empty land, not the
                // entry's own tag.
                return new JobRolled
                {
                    Kind = roll.Kind,
                    Target = drawn.Target,
                    Count = 1,
                    Land = land?.Invoke(drawn) ?? string.Empty,
                    Parcel = drawn.Parcel,
                    ParcelCount = drawn.Parcel.Length > 0 ? Math.Max(1, drawn.ParcelCount) : 0,
                    Distance = metres,
                    Coin = Math.Min(100000L, pay),
                    Currency = roll.Currency.ToString(),
                    Words = notice,
                    // The formula's two numbers, raw, so a hand-in walked afterwards can pay from what is carried NOW -- see PaidMetres.
                    FlatCoin = drawn.Coin,
                    CoinPer100m = drawn.CoinPer100m
                };
            }

            // The bounds are put in order and floored at 1. Min 5 with Max 3 gives 3..3, and Min 0
            // gives a minimum of 1.
            int minimum = Math.Max(1, Math.Min(drawn.Min, drawn.Max));
            int maximum = Math.Max(minimum, drawn.Max);
            // Worked numbers: 2..5 gives 2 + floor(r × 4), so each of 2, 3, 4 and 5 is equally
            // likely.
            int count = minimum + (int)(random.NextDouble() * (maximum - minimum + 1));
            // Keeps the count in range whatever the floating-point product gives.
            count = Math.Max(minimum, Math.Min(maximum, count));

            if (roll.IsHuntAndBring)
            {
                // The item count is drawn from the same entry, like the kill count.
                int itemMinimum = Math.Max(1, Math.Min(drawn.ItemCountFrom, drawn.ItemCountTo));
                int itemMaximum = Math.Max(itemMinimum, drawn.ItemCountTo);
                // Drawn after the kill count, which fixes where it falls in a seeded sequence.
                int itemCount = itemMinimum + (int)(random.NextDouble() * (itemMaximum - itemMinimum + 1));
                itemCount = Math.Max(itemMinimum, Math.Min(itemMaximum, itemCount));
                // The coin is checked, so an overflow throws, and unlike a delivery it has no 100
                // 000 cap. Worked numbers: 5 per kill × 3 plus 2 per item × 4 gives 23.
                return new JobRolled
                {
                    Kind = roll.Kind,
                    Target = drawn.Target,
                    Count = count,
                    Land = land?.Invoke(drawn) ?? drawn.Land,
                    Item = drawn.Item,
                    ItemCount = itemCount,
                    // The kill and the items are one job, paid as one sum.
                    Coin = checked(drawn.CoinEach * count + drawn.ItemCoinEach * itemCount),
                    Currency = roll.Currency.ToString(),
                    Words = notice
                };
            }

            return new JobRolled
            {
                Kind = roll.Kind,
                Target = drawn.Target,
                Count = count,
                Land = land?.Invoke(drawn) ?? drawn.Land,
                Coin = checked(drawn.CoinEach * count),
                Currency = roll.Currency.ToString(),
                Words = notice
            };
        }

        /// <summary>
        /// Folds an accepted job's coin and items into a quest's rewards.
        /// </summary>
        /// <param name="rewards">The quest's own rewards.</param>
        /// <param name="rolled">The job's roll, or null when the quest has none; the quest's rewards are returned unchanged then.</param>
        /// <remarks>The rolled coin is added under the roll's <see cref="JobRolled.Currency"/> to whatever the quest already pays
        /// there; every other reward the quest declares is carried through.</remarks>
        public static QuestRewards Pay(QuestRewards rewards, JobRolled? rolled)
        {
            // With no carried distance, the roll's own Coin is paid as it was offered.
            return Pay(rewards, rolled, null);
        }

        /// <summary>
        /// Like Pay(QuestRewards,JobRolled), but a distance-paid delivery is paid for carriedMetres
        /// through DeliveryCoin.
        /// </summary>
        public static QuestRewards Pay(QuestRewards rewards, JobRolled? rolled, double? carriedMetres)
        {
            if (rewards == null)
                throw new ArgumentNullException(nameof(rewards));
            if (rolled == null)
                return rewards;
            // Paid for how far the player walked when the call says so and the roll pays by distance; otherwise the roll's own coin stands.
            long coin = carriedMetres != null && PaysByDistance(rolled) ? DeliveryCoin(rolled, carriedMetres.Value) : rolled.Coin;
            // A zero coin, or a currency that does not parse as an AliveId, adds no coin; the
            // items below are still added.
            QuestRewards coined = coin > 0L && AliveId.TryParse(rolled.Currency, out AliveId currency, out _)
                ? WithCoin(rewards, currency, coin)
                : rewards;
            if (rolled.PayItems.Count == 0)
                return coined;

            // Items the roll pays go into the same rewards as its coin.
            List<RewardItem> items = coined.Items.ToList();
            // The rewards passed in are never changed; a new QuestRewards is built from a copied
            // item list.
            foreach (JobPayItem pay in rolled.PayItems)
            {
                // Entries with an empty prefab or a count below 1 are skipped. A quality of 0 or
                // below means no quality.
                if (pay.Prefab.Length != 0 && pay.Count > 0)
                    items.Add(new RewardItem(pay.Prefab, pay.Count, pay.Quality > 0 ? (int?)pay.Quality : null, null));
            }
            // FlagsCleared and PovXp are not constructor arguments and must be carried by hand, as
            // in WithCoin.
            return new QuestRewards(coined.Currency, items, coined.ChoiceItems, coined.Xp, coined.FlagsSet, coined.Counters,
                coined.Relationship, coined.UnlockQuests, coined.UnlockShopEntries, coined.OverflowPolicy, coined.Tables) { FlagsCleared = coined.FlagsCleared, PovXp = coined.PovXp };
        }

        /// <summary>The quest's reward map with a coin amount of <paramref name="currency"/> added to whatever it pays there, or the
        /// map unchanged for a zero amount. Every other reward shape is carried through untouched.</summary>
        public static QuestRewards WithCoin(QuestRewards rewards, AliveId currency, long coin)
        {
            if (rewards == null)
                throw new ArgumentNullException(nameof(rewards));
            if (coin <= 0L)
                return rewards;
            List<KeyValuePair<AliveId, long>> pays = rewards.Currency.ToList();
            // Only the first entry for this currency is added to.
            int at = pays.FindIndex(p => p.Key == currency);
            // An existing amount is added to with overflow checking. A new currency is inserted
            // first in the list.
            if (at >= 0)
                pays[at] = new KeyValuePair<AliveId, long>(currency, checked(pays[at].Value + coin));
            else
                pays.Insert(0, new KeyValuePair<AliveId, long>(currency, coin));
            return new QuestRewards(pays, rewards.Items, rewards.ChoiceItems, rewards.Xp, rewards.FlagsSet, rewards.Counters,
                rewards.Relationship, rewards.UnlockQuests, rewards.UnlockShopEntries, rewards.OverflowPolicy, rewards.Tables) { FlagsCleared = rewards.FlagsCleared, PovXp = rewards.PovXp };
        }

        /// <summary>Whether a roll's coin is paid for how far the road is: a deliver roll whose formula the roll carried OPEN.</summary>
        public static bool PaysByDistance(JobRolled? rolled)
        {
            // FlatCoin and CoinPer100m are set by Roll's deliver branch. A roll without both keeps
            // its fixed Coin.
            return rolled != null && rolled.IsDeliver && rolled.FlatCoin != null && rolled.CoinPer100m != null;
        }

        /// <summary>The metres a hand-in walked worth paying, from what the player says the road cost and the roll's own distance.</summary>
        /// <remarks>
        /// Nothing is paid past the distance that was accepted, and a walk that ends short is paid where it ended, in whole metres.
        /// </remarks>
        public static long PaidMetres(JobRolled rolled, double carriedMetres)
        {
            if (rolled == null)
                throw new ArgumentNullException(nameof(rolled));
            // A roll with no road (Distance -1) owes 0 m, so any walk is paid as 0 m.
            long owed = Math.Max(0, rolled.Distance);
            // Not a number, not a walk: a negative or NaN reading pays nothing rather than something clamped into range by accident.
            if (double.IsNaN(carriedMetres) || carriedMetres <= 0.0)
                return 0L;
            // Worked numbers: with 1 200 m owed, 850.7 carried pays 850 and 1 500 pays 1 200.
            // Positive infinity pays what is owed.
            return carriedMetres < owed ? checked((long)Math.Floor(carriedMetres)) : owed;
        }

        /// <summary>The road worth of a hand-in: the coin the roll's open formula pays for the walk that was done.</summary>
        public static long DistanceCoin(JobRolled rolled, double carriedMetres)
        {
            if (rolled == null)
                throw new ArgumentNullException(nameof(rolled));
            if (!PaysByDistance(rolled))
                return 0L;
            // The rate is clamped to 0..1000 here, while Roll's offer used it unclamped, so a
            // hand-in can come to a different sum than the offered Coin.
            long rate = Math.Max(0L, Math.Min(1000L, rolled.CoinPer100m ?? 0L));
            // Worked numbers: a rate of 10 over 850 paid metres gives 10 × 8 = 80.
            return checked(rate * (PaidMetres(rolled, carriedMetres) / 100L));
        }

        /// <summary>The whole reward of a hand-in: flat coin plus walk, never past 100 000.</summary>
        public static long DeliveryCoin(JobRolled rolled, double carriedMetres)
        {
            if (rolled == null)
                throw new ArgumentNullException(nameof(rolled));
            // A roll that is not distance-paid gets its Coin as is, without the cap below.
            if (!PaysByDistance(rolled))
                return rolled.Coin;
            // The flat part is clamped to 0..10 000. Worked numbers: 50 flat plus 1 200 m at 10
            // gives 50 + 120 = 170.
            long flat = Math.Max(0L, Math.Min(10000L, rolled.FlatCoin ?? 0L));
            return Math.Min(100000L, checked(flat + DistanceCoin(rolled, carriedMetres)));
        }

        /// <summary>A contract's words with its roll expanded: <c>%target%</c> is the thing's name, <c>%count%</c> how many
        /// of it, <c>%land%</c> where it is (the entry's own tag, else "these parts"), <c>%to%</c> the name of the
        /// delivery's destination, <c>%parcel%</c> the parcel's words, <c>%distance%</c> the road's length in words
        /// and <c>%pay%</c> the coin line the caller renders. Deterministic, and a template with no placeholders is returned
        /// unchanged.</summary>
        /// <remarks>
        /// Delivery words hand the NPC NAME to the caller's <paramref name="npc"/> resolver.
        /// The default phrase follows the contract's shape: what is wanted says "Wanted: x", and a delivery names what is carried and to whom.
        /// </remarks>
        public static string Fill(JobRolled rolled, Func<string, string> thing, Func<string, string> npc, Func<string, string> land, string? pay)
        {
            if (rolled == null)
                throw new ArgumentNullException(nameof(rolled));
            // Empty Words fall back to the kind's default. A null pay becomes empty, so %pay% is
            // filled with nothing.
            return Fill(rolled, rolled.Words.Length > 0 ? rolled.Words : DefaultWords(rolled), thing, npc, land, pay ?? string.Empty);
        }

        /// <summary>
        /// The filling every phrase key shares: the roll's own words, a step phrase, and the author's line on a template all go
        /// through one place, so a new placeholder means one place too.
        /// </summary>
        public static string Fill(JobRolled rolled, string? words, Func<string, string> thing, Func<string, string> npc, Func<string, string> land, string pay)
        {
            if (rolled == null)
                throw new ArgumentNullException(nameof(rolled));
            if (thing == null)
                throw new ArgumentNullException(nameof(thing));
            if (npc == null)
                throw new ArgumentNullException(nameof(npc));
            if (land == null)
                throw new ArgumentNullException(nameof(land));
            // Text with no '%' is returned as it is, and null comes back as empty.
            if (string.IsNullOrEmpty(words) || words!.IndexOf('%') < 0)
                return words ?? string.Empty;
            // A delivery's %target% is a person.
            string count = rolled.Count.ToString(CultureInfo.InvariantCulture);
            // Every resolver is called whether or not its placeholder appears. The replacements
            // run in order, so a resolved name holding a later placeholder is filled as well. For
            // a delivery, %count% is always 1.
            string filled = words
                .Replace("%target%", rolled.IsDeliver ? npc(rolled.Target) : thing(rolled.Target))
                .Replace("%count%", count)
                .Replace("%land%", rolled.Land.Length > 0 ? land(rolled.Land) : "these parts")
                .Replace("%to%", rolled.IsDeliver ? npc(rolled.Target) : string.Empty)
                .Replace("%parcel%", ParcelWords(rolled, thing))
                .Replace("%distance%", DistanceWords(rolled.Distance));
            // A null pay leaves %pay% in the text as written.
            if (pay != null)
                filled = filled.Replace("%pay%", pay);
            // The extra items an accepted job also wants: a hunt's trophies ride
            // these, so a rolled extras line reads as the full ask without any
            // other template having to change.
            if (rolled.Item.Length > 0)
                filled = filled
                    .Replace("%itemcount%", rolled.ItemCount.ToString(CultureInfo.InvariantCulture))
                    .Replace("%item%", thing(rolled.Item));
            return filled;
        }

        /// <summary>
        /// What the player is asked to CARRY: the parcel, counted, or "a sealed message" when no parcel was rolled.
        /// Empty for a non-deliver contract.
        /// </summary>
        public static string ParcelWords(JobRolled rolled, Func<string, string> thing)
        {
            // A null roll gives empty rather than throwing.
            if (rolled == null || !rolled.IsDeliver)
                return string.Empty;
            if (!rolled.HasParcel)
                return "a sealed message";
            // Worked numbers: a ParcelCount of 2 with "crate" gives "2 crate", with no plural.
            return rolled.ParcelCount.ToString(CultureInfo.InvariantCulture) + " " + thing(rolled.Parcel);
        }

        /// <summary>The road in words: "not far" with no road, "a few steps" under fifty metres, and past that the metres rounded to fifty.</summary>
        public static string DistanceWords(int metres)
        {
            // -1 is the roll's no-road value.
            if (metres < 0)
                return "not far";
            // Worked numbers: 1 234 gives (1 259 / 50) × 50, "about 1250 m"; 74 gives 50, and 75
            // gives 100.
            return metres < 50 ? "a few steps" : "about " + checked((metres + 25) / 50 * 50).ToString(CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// The step phrase a rolled contract shows the player, naming the rolled item or citizen and, for a collection, where to
        /// bring it. Empty for a kind with no step this phase has, and for an objective id it was not asked to claim.
        /// </summary>
        /// <remarks>
        /// A hunt's second objective is the bring, and it reads like one, with the item named.
        /// </remarks>
        public static string StepWords(JobRolled rolled, Func<string, string> thing, Func<string, string> npc, string handIn)
        {
            return StepWords(rolled, "job", thing, npc, handIn);
        }

        /// <summary>The phrase for one named step, so a step that is not the rolled one (<see cref="BringStepId"/>) speaks too.</summary>
        public static string StepWords(JobRolled rolled, string objectiveId, Func<string, string> thing, Func<string, string> npc, string handIn)
        {
            if (rolled == null)
                throw new ArgumentNullException(nameof(rolled));
            if (thing == null)
                throw new ArgumentNullException(nameof(thing));
            if (npc == null)
                throw new ArgumentNullException(nameof(npc));
            // Only the id "job" is the rolled step.
            bool rolledStep = string.Equals(objectiveId, "job", StringComparison.Ordinal);
            // Where the job is handed in; the board when the caller names no one.
            string arrival = string.IsNullOrEmpty(handIn) ? " to the board" : " to " + handIn;
            switch (rolled.Kind)
            {
                case "bring":
                    return rolledStep ? "Bring " + thing(rolled.Target) + arrival : string.Empty;
                case "deliver":
                    // A delivery ends at the citizen, so the hand-in place is not used.
                    return rolledStep
                        ? (rolled.HasParcel ? "Carry " + ParcelWords(rolled, thing) + " to " + npc(rolled.Target) : "Take a sealed message to " + npc(rolled.Target))
                        : string.Empty;
                // The BringStepId check comes before the rolled-step check.
                case "hunt_and_bring":
                    // The kill is the rolled step and the bring its second one.
                    if (string.Equals(objectiveId, BringStepId, StringComparison.Ordinal))
                        return "Bring " + thing(rolled.Item) + arrival;
                    return rolledStep ? "Kill " + thing(rolled.Target) : string.Empty;
                case "hunt":
                    return rolledStep ? "Kill " + thing(rolled.Target) : string.Empty;
            }
            // Any other kind, made_up included, has no phrase.
            return string.Empty;
        }

        /// <summary>
        /// The contract words a template with none of its own gets, filled the way an authored line is.
        /// </summary>
        private static string DefaultWords(JobRolled rolled)
        {
            // The default covers hunt and any kind not listed.
            switch (rolled.Kind)
            {
                case "bring":
                    return "Wanted: %count% %target%. %pay%.";
                case "deliver":
                    return "Take %parcel% to %to%. %pay%.";
                case "hunt_and_bring":
                    return "Kill %count% %target% and bring %itemcount% %item%. Pay: %pay%.";
                default:
                    return "Wanted: %count% %target%, dead. %pay%.";
            }
        }
    }

    /// <summary>
    /// Content-level idents the runtime addresses directly, named once.
    /// </summary>
    public static class KnownIds
    {
        /// <summary>The board's own owner.</summary>
        public static readonly AliveId BoardsOwnNpc = JobInfo.BoardNpc;

        /// <summary>The board's own place.</summary>
        public static readonly AliveId BoardsOwnPlace = JobInfo.BoardPlace;
    }
}
