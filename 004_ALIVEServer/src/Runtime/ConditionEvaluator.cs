using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Economy;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Economy;

namespace ALIVE.Server.Runtime
{
    /// <summary>
    /// What one gate answered: a yes, a plain no, or a no with words to say about it.
    /// </summary>
    public sealed class ConditionResult
    {
        /// <summary>The result to agree with when there is nothing to check.</summary>
        public static ConditionResult True { get; } = new ConditionResult(true, false, string.Empty);

        internal ConditionResult(bool met, bool unknown, string reason)
        {
            Met = met;
            Unknown = unknown;
            Reason = reason ?? string.Empty;
        }

        /// <summary>Whether the rule holds for this player right now.</summary>
        public bool Met { get; }

        /// <summary>The rule could not be worked out here; a NOT passes this on
        /// rather than turning it into "so you meet it".</summary>
        public bool Unknown { get; }

        /// <summary>What to say when the rule does not hold.</summary>
        public string Reason { get; }
    }

    /// <summary>
    /// The conversation being asked about, before it has been written down.
    /// </summary>
    public sealed class TalkScope
    {
        public TalkScope(string npcId, long visitsBefore)
        {
            NpcId = npcId ?? string.Empty;
            VisitsBefore = visitsBefore;
        }

        /// <summary>The NPC the conversation is with.</summary>
        public string NpcId { get; }

        /// <summary>How many times this player had already spoken with that NPC,
        /// not counting this conversation.</summary>
        public long VisitsBefore { get; }
    }

    /// <summary>
    /// The story's own memory, kept as counters on the player: what they have
    /// heard, what they chose, who they know.
    /// </summary>
    public static class StoryMemory
    {
        /// <summary>That this line of dialogue has been read.</summary>
        public static string Heard(string dialogueId, string nodeId)
        {
            // These are the names the counters are stored under: Heard("d1", "n2") gives
            // "heard:d1/n2". Changing a prefix or separator leaves counters stored under the old
            // name unread.
            return "heard:" + dialogueId + "/" + nodeId;
        }

        /// <summary>That this answer was given.</summary>
        public static string Chose(string dialogueId, string nodeId, string optionId)
        {
            return "chose:" + dialogueId + "/" + nodeId + "/" + optionId;
        }

        /// <summary>Conversations held with this NPC.</summary>
        public static string Talks(string npcId)
        {
            return "talks:" + npcId;
        }

        /// <summary>Services used with this NPC.</summary>
        public static string Used(string npcId)
        {
            return "used:" + npcId;
        }

        /// <summary>When a service was last used with this NPC; one key per NPC.</summary>
        public static string UsedAt(string npcId)
        {
            return "usedat:" + npcId;
        }
    }

    /// <summary>
    /// Reads the shared part of a service's gate the same way whoever is asking for
    /// the service reads it, so the answer a conversation gives and the answer a
    /// shopkeeper's stock gives cannot disagree.
    /// </summary>
    public sealed class ConditionEvaluator
    {
        private readonly IAliveStore _store;
        private readonly LedgerService _ledger;
        private readonly AdminRoster _roster;

        public ConditionEvaluator(IAliveStore store, LedgerService ledger, AdminRoster roster)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
        }

        /// <summary>The story's variable, as the speaker sees it.</summary>
        public Func<string, string, string>? VarOf { get; set; }

        /// <summary>Is this quest on offer to this player.</summary>
        public Func<string, string, bool>? QuestAvailable { get; set; }

        /// <summary>How this quest has ended for this player, or null while
        /// it has not.</summary>
        public Func<string, string, string?>? QuestEndingOf { get; set; }

        /// <summary>Jobs the player has handed in at the board.</summary>
        public Func<string, string, int>? JobsDoneAtBoard { get; set; }

        /// <summary>Jobs the player has handed in within a place.</summary>
        public Func<string, string, int>? JobsDoneInPlace { get; set; }

        /// <summary>What this player has built, or null when it is not known.</summary>
        public Func<string, PovBuild>? PovBuild { get; set; }

        /// <summary>A server-wide story key, or null when the world cannot say.</summary>
        public Func<string, bool?>? WorldKey { get; set; }

        /// <summary>Whether a creature is alive, for a player, in a scope.</summary>
        public Func<string, string, string, bool>? CreatureAlive { get; set; }

        /// <summary>The biome the player is standing in, or null when the server does
        /// not know where they are (`content.md` 14).</summary>
        public Func<string, string?>? BiomeOf { get; set; }

        /// <summary>Whether the player is inside a named place (`content.md` 14).
        /// Null when the server does not know.</summary>
        public Func<string, string, bool?>? InPlace { get; set; }

        /// <summary>The world clock's hour (`content.md` 14). Null outside a game,
        /// which fails the gate rather than passing it.</summary>
        public Func<double?>? GameHour { get; set; }

        /// <summary>The server's wall clock (`dotnet-server.md` §11.1) -- injected so a
        /// test does not have to wait for the real one.</summary>
        public Func<DateTime>? UtcNow { get; set; }

        /// <summary>A null condition is met.</summary>
        public ConditionResult Evaluate(Condition? condition, string platformId,
            string context = "", TalkScope? talk = null)
        {
            if (condition == null) return ConditionResult.True;
            switch (condition.NodeKind)
            {
                case ConditionNodeKind.All:
                    // The first child that is not met is returned as is, so its reason and its
                    // Unknown reach the caller. An All with no children is met.
                    foreach (Condition child in condition.Children)
                    {
                        ConditionResult part = Evaluate(child, platformId, context, talk);
                        if (!part.Met) return part;
                    }
                    return ConditionResult.True;
                case ConditionNodeKind.Any:
                    // Only the last child's result is kept, so a plain no from the last child
                    // hides an Unknown from an earlier one.
                    ConditionResult? last = null;
                    foreach (Condition child in condition.Children)
                    {
                        last = Evaluate(child, platformId, context, talk);
                        if (last.Met) return ConditionResult.True;
                    }
                    // An Any with no children is met.
                    return last ?? ConditionResult.True;
                case ConditionNodeKind.Not:
                    // A Not with no child negates a null condition, which is met, so it comes out
                    // not met.
                    ConditionResult inner = Evaluate(condition.Children.Count > 0
                        ? condition.Children[0] : null, platformId, context, talk);
                    // Unknown passes through untouched, so NOT of an unknown is still not met.
                    return inner.Unknown
                        ? inner
                        : new ConditionResult(!inner.Met,
                            false, inner.Met ? "That is already the case." : string.Empty);
                default:
                    return Test(condition, platformId, context, talk);
            }
        }

        private ConditionResult Test(Condition condition, string platformId,
            string context, TalkScope? talk)
        {
            switch (condition.TestType)
            {
                case "server_switch":
                    return _store.ServerSwitchOn(Text(condition, "switch"))
                        ? ConditionResult.True : new ConditionResult(false, false, "Not yet.");
                case "npc_visits":
                    return Compare(Visits(Id(condition, "npc"), platformId, talk),
                            Text(condition, "op"), Number(condition, "value"))
                        ? ConditionResult.True : new ConditionResult(false, false, "Not yet.");
                case "first_meeting":
                    string who = Id(condition, "npc");
                    // With no NPC named, the gate means the NPC of the conversation. Outside one
                    // there is nobody to ask about, so the answer is Unknown. That earlier return
                    // is what keeps talk! below from being null.
                    if (who.Length == 0 && talk == null)
                    {
                        return new ConditionResult(false, true, "That can only be asked in a conversation.");
                    }
                    return Visits(who.Length == 0 ? talk!.NpcId : who, platformId, talk) == 0
                        ? ConditionResult.True : new ConditionResult(false, false, "You have met before.");
                case "heard_line":
                    // A missing at_least means the line must have been heard at least once.
                    long atLeast = condition.Args.ContainsKey("at_least")
                        ? Number(condition, "at_least") : 1L;
                    return _store.Counter(platformId, StoryMemory.Heard(
                        Id(condition, "dialogue"), Text(condition, "node"))) >= atLeast
                        ? ConditionResult.True : new ConditionResult(false, false, "Not yet.");
                case "chose_answer":
                    return _store.Counter(platformId, StoryMemory.Chose(
                        Id(condition, "dialogue"), Text(condition, "node"),
                        Text(condition, "option"))) > 0
                        ? ConditionResult.True : new ConditionResult(false, false, "Not yet.");
                case "world_key":
                    return WorldKeyTest(Text(condition, "key"));
                case "pov_level_at_least":
                case "pov_path":
                case "pov_node":
                    // What this player has built; this only reads it and grants nothing.
                    PovBuild? build = PovBuild?.Invoke(platformId);
                    // With no build known, the gate is a plain no, not Unknown.
                    bool povMet = build != null && (condition.TestType == "pov_level_at_least"
                        ? build.Level >= Number(condition, "level")
                        : condition.TestType == "pov_path"
                            ? string.Equals(build.Path, Text(condition, "path"),
                                StringComparison.OrdinalIgnoreCase)
                            : build.HasNode(Text(condition, "node")));
                    return povMet ? ConditionResult.True : new ConditionResult(false, false, "Not for you.");
                case "creature_alive":
                    Func<string, string, string, bool>? creatures = CreatureAlive;
                    if (creatures == null) return new ConditionResult(false, true, "The world is not ready to say.");
                    string scope = Text(condition, "scope");
                    // A missing scope means "mine".
                    return creatures(platformId, Id(condition, "creature"), scope.Length > 0 ? scope : "mine")
                        ? ConditionResult.True
                        : new ConditionResult(false, false, "Not now.");
                case "in_biome":
                    return InBiome(Text(condition, "biome"), platformId);
                case "in_place":
                    bool? isIn = InPlace?.Invoke(platformId, Id(condition, "place"));
                    return isIn == null ? new ConditionResult(false, true, "The server cannot tell where you are just now.")
                        : isIn.Value ? ConditionResult.True : new ConditionResult(false, false, "Not here.");
                case "time_of_day":
                    return TimeOfDay(Real(condition, "from"), Real(condition, "to"));
                case "real_time_window":
                    return RealTimeWindow(Text(condition, "from"), Text(condition, "to"));
                case "random":
                    return Chance(Real(condition, "chance"), Text(condition, "seed_scope"), platformId, context);
                case "quest_state":
                    return QuestState(condition, platformId);
                case "quest_objective_done":
                    return ObjectiveDone(condition, platformId);
                case "quest_ending":
                    // QuestEndingOf gives null while the quest has not ended, and null never
                    // equals the text. So an unended quest fails even against an empty ending, and
                    // so does a missing delegate.
                    return string.Equals(QuestEndingOf?.Invoke(platformId, Id(condition, "quest")),
                        Text(condition, "ending"), StringComparison.Ordinal)
                            ? ConditionResult.True
                            : new ConditionResult(false, false, "It has not ended that way.");
                case "currency_at_least":
                    return CurrencyAtLeast(condition, platformId);
                case "player_flag":
                    return _store.HasFlag(platformId, Id(condition, "flag"))
                        ? ConditionResult.True : new ConditionResult(false, false, "Not yet.");
                case "player_counter":
                    return Compare(_store.Counter(platformId, Id(condition, "counter")),
                            Text(condition, "op"), Number(condition, "value"))
                        ? ConditionResult.True : new ConditionResult(false, false, "Not yet.");
                case "var_is":
                    // A missing VarOf or variable reads as empty, so it matches a gate whose value
                    // is empty or blank. Both sides are trimmed and compared ignoring case.
                    string have = (VarOf?.Invoke(platformId, Id(condition, "var")) ?? string.Empty).Trim();
                    string want = Text(condition, "value").Trim();
                    return string.Equals(have, want, StringComparison.OrdinalIgnoreCase)
                        ? ConditionResult.True : new ConditionResult(false, false, "Not yet.");
                case "npc_relationship_at_least":
                    return _store.Relationship(platformId, Id(condition, "npc")) >= Number(condition, "value")
                        ? ConditionResult.True
                        : new ConditionResult(false, false, "They do not know you well enough yet.");
                case "jobs_done_at_board":
                    return JobsDone(JobsDoneAtBoard, platformId, Id(condition, "board"), Number(condition, "value"));
                case "jobs_done_in_place":
                    return JobsDone(JobsDoneInPlace, platformId, Id(condition, "place"), Number(condition, "value"));
                case "place_relationship_at_least":
                    return _store.Relationship(platformId, Id(condition, "place")) >= Number(condition, "value")
                        ? ConditionResult.True
                        : new ConditionResult(false, false, "You are not known well enough there yet.");
                case "is_admin":
                    // Only super admins pass.
                    return _roster.IsSuperAdmin(platformId)
                        ? ConditionResult.True
                        : new ConditionResult(false, false, "Only an admin can do that.");
                default:
                    // Any other test type answers Unknown. Supported names the types handled
                    // above, and the two lists should change together.
                    return new ConditionResult(false, true, "This server cannot check that yet (" + condition.TestType + ").");
            }
        }

        /// <summary>
        /// A job-count test, against a count the boundary has been given. A test
        /// with no count to ask is not a test that failed: it says so.
        /// </summary>
        private static ConditionResult JobsDone(Func<string, string, int>? count,
            string platformId, string at, long value)
        {
            // A missing count delegate is Unknown rather than a no.
            if (count == null)
                return new ConditionResult(false, true, "The server is not ready to say.");
            return count(platformId, at) >= value
                ? ConditionResult.True
                : new ConditionResult(false, false, "You have not done enough jobs there yet.");
        }

        /// <summary>
        /// A server-wide story key. When the world cannot say, the answer is
        /// unknown rather than a no.
        /// </summary>
        private ConditionResult WorldKeyTest(string key)
        {
            bool? met = WorldKey?.Invoke(key);
            return met == null ? new ConditionResult(false, true, "The world is not ready to say.")
                : met.Value ? ConditionResult.True : new ConditionResult(false, false, "Not yet.");
        }

        /// <summary>
        /// Where the player's server has them, matched against the named biome.
        /// </summary>
        private ConditionResult InBiome(string biome, string platformId)
        {
            string? have = BiomeOf?.Invoke(platformId);
            // Biome names compare exactly, case included.
            return have == null
                ? new ConditionResult(false, true, "The server cannot tell where you are just now.")
                : have.Equals(biome, StringComparison.Ordinal)
                    ? ConditionResult.True : new ConditionResult(false, false, "Not here.");
        }

        /// <summary>
        /// The world clock's hour against a window; a window whose start is not
        /// before its end wraps past midnight.
        /// </summary>
        private ConditionResult TimeOfDay(double from, double to)
        {
            double? hour = GameHour?.Invoke();
            // With no game clock this is a plain no, not Unknown.
            if (hour == null) return new ConditionResult(false, false, "Not at this hour.");
            // Equal bounds also count as wrapping, which lets every hour through. From 22 to 4,
            // hours 23 and 3 pass and hour 12 fails.
            bool wrapsMidnight = !(from < to);
            bool within = wrapsMidnight
                ? hour.Value >= from || hour.Value < to
                : hour.Value >= from && hour.Value < to;
            return within ? ConditionResult.True : new ConditionResult(false, false, "Not at this hour.");
        }

        /// <summary>
        /// The server's wall clock against a window, UTC against UTC.
        /// </summary>
        private ConditionResult RealTimeWindow(string from, string to)
        {
            DateTime now = Now();
            // Bounds without a zone are read as UTC. A bound that does not parse makes the gate
            // Unknown.
            if (!TryUtc(from, out DateTime a) || !TryUtc(to, out DateTime b))
                return new ConditionResult(false, true, "This window cannot be read.");
            // The window is half-open: the start instant is inside and the end instant is not. A
            // start at or after the end is never met.
            return now >= a && now < b ? ConditionResult.True : new ConditionResult(false, false, "That is for another time.");
        }

        /// <summary>
        /// Whether the chance has come off. "roll" draws afresh each time; any other
        /// scope rolls once per player, context and UTC day, from a SHA-256 of them.
        /// </summary>
        private ConditionResult Chance(double chance, string scope, string platformId, string context)
        {
            double roll;
            if (string.Equals(scope, "roll", StringComparison.Ordinal))
            {
                byte[] locallyRandom = new byte[8];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(locallyRandom);
                // The top 53 bits divided by 2^53 give a roll in [0, 1). So chance 0 never passes
                // and chance 1 always does.
                roll = (BitConverter.ToUInt64(locallyRandom, 0) >> 11) / 9007199254740992.0;
            }
            else
            {
                // The same player, context and chance on the same UTC day hash to the same roll,
                // so asking again cannot change the answer until the day turns. Putting the chance
                // into the hash makes gates with different chances roll apart.
                string day = Now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                byte[] hash;
                using (SHA256 sha = SHA256.Create())
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                        platformId + "|" + context + "|" + day + "|" + chance.ToString("R", CultureInfo.InvariantCulture)));
                roll = (BitConverter.ToUInt64(hash, 0) >> 11) / 9007199254740992.0;
            }
            return roll < chance
                ? ConditionResult.True : new ConditionResult(false, false, "Not this time.");
        }

        /// <summary>The server's clock, through the seam that gives it up.</summary>
        private DateTime Now()
        {
            // Without an injected clock this falls back to the real UTC time.
            return UtcNow?.Invoke() ?? DateTime.UtcNow;
        }

        private static bool TryUtc(string text, out DateTime at)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out at);
        }

        private static double Real(Condition condition, string key)
        {
            // Whole numbers are accepted as reals. A missing arg, or one of another type, reads as
            // 0.
            return condition.Args.TryGetValue(key, out object? value)
                ? value is double d ? d : value is long l ? l : 0d : 0d;
        }

        private ConditionResult QuestState(Condition condition, string platformId)
        {
            string quest = Id(condition, "quest");
            string state = Text(condition, "state");
            // "available" is answered by the delegate, not by stored instances. With no delegate
            // it is not met.
            if (string.Equals(state, "available", StringComparison.OrdinalIgnoreCase))
            {
                return (QuestAvailable?.Invoke(platformId, quest) ?? false)
                    ? ConditionResult.True : new ConditionResult(false, false, "That is for another time.");
            }
            IReadOnlyList<QuestInstanceRecord> rows = _store.SearchQuestInstances(new QuestInstanceQuery
            {
                PlatformId = platformId, QuestId = quest, Limit = 20
            });
            // Only the first row the store returns is read. A player with no row is "not_offered",
            // compared ignoring case.
            QuestInstanceRecord? instance = rows.Count == 0 ? null : rows[0];
            string current = instance == null ? "not_offered" : QuestStates.Name(instance.State);
            return string.Equals(current, state, StringComparison.OrdinalIgnoreCase)
                ? ConditionResult.True : new ConditionResult(false, false, "That is for another time.");
        }

        private ConditionResult ObjectiveDone(Condition condition, string platformId)
        {
            string quest = Id(condition, "quest");
            string objectiveId = Text(condition, "objective");
            QuestInstanceRecord? instance = _store.SearchQuestInstances(new QuestInstanceQuery
            {
                PlatformId = platformId, QuestId = quest, Limit = 1
            }).FirstOrDefault();
            // No instance, or no objective with exactly that id, fails the gate.
            ObjectiveProgress? objective = instance?.Objectives.FirstOrDefault(
                o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
            return objective is { IsDone: true }
                ? ConditionResult.True : new ConditionResult(false, false, "That part is not done yet.");
        }

        private ConditionResult CurrencyAtLeast(Condition condition, string platformId)
        {
            string currencyId = Id(condition, "currency");
            long amount = Number(condition, "amount");
            // A currency the ledger does not carry is Unknown, not a no.
            CurrencyDefinition? currency = _ledger.BoundsFor(currencyId) == null
                ? null : _ledger.LedgerCurrencies().FirstOrDefault(
                    c => string.Equals(c.Id.ToString(), currencyId, StringComparison.Ordinal));
            if (currency == null) return new ConditionResult(false, true, "This server has no such currency.");
            // amount is converted into Money using the currency's Decimals, and its Minor is
            // compared with the balance. An amount that will not convert is a plain no.
            if (!CurrencyUnits.TryToMoney(amount, currency.Decimals, out Money money))
                return new ConditionResult(false, false, "You do not have enough.");
            return _ledger.Balance(platformId, currencyId) >= money.Minor
                ? ConditionResult.True : new ConditionResult(false, false, "You do not have enough.");
        }

        /// <summary>How often the player had already spoken with this NPC when
        /// the conversation began -- `npc_visits` must agree with
        /// `first_meeting` about the first time through.</summary>
        private long Visits(string npcId, string platformId, TalkScope? talk)
        {
            // The conversation's own count is used only when it is with this NPC, so the
            // conversation under way is not counted. Any other NPC reads the stored talks counter.
            return talk != null && string.Equals(talk.NpcId, npcId, StringComparison.Ordinal)
                ? talk.VisitsBefore
                : _store.Counter(platformId, StoryMemory.Talks(npcId));
        }

        /// <summary>
        /// The id an id-typed arg carries, as text; empty when the arg is missing
        /// or not an id.
        /// </summary>
        private static string Id(Condition condition, string key)
        {
            // Only an AliveId counts; a plain string under an id key reads as empty.
            return condition.Args.TryGetValue(key, out object? value) && value is AliveId id ? id.ToString() : string.Empty;
        }

        private static string Text(Condition condition, string key)
        {
            return condition.Args.TryGetValue(key, out object? value)
                ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
        }

        private static bool Compare(long actual, string op, long value)
        {
            switch (op)
            {
                case "eq": return actual == value;
                case "ne": return actual != value;
                case "lt": return actual < value;
                case "lte": return actual <= value;
                case "gt": return actual > value;
                // A missing or unrecognised op compares as "at least".
                default: return actual >= value;
            }
        }

        private static long Number(Condition condition, string key)
        {
            // Only integer args count. A missing arg, or one of another type, reads as 0, which
            // every non-negative count meets under the default "at least".
            return condition.Args.TryGetValue(key, out object? value) && value is long l ? l : 0L;
        }

        /// <summary>
        /// The test types this evaluates at all; a rule over anything else
        /// evaluates "unknown".
        /// </summary>
        public static IReadOnlyCollection<string> Supported { get; } = new[]
        {
            "quest_state", "quest_objective_done", "quest_ending", "currency_at_least",
            "is_admin", "player_flag", "player_counter", "npc_relationship_at_least",
            "place_relationship_at_least", "world_key", "in_biome", "time_of_day",
            "real_time_window", "random", "server_switch", "npc_visits", "first_meeting",
            "heard_line", "chose_answer", "in_place", "creature_alive", "var_is",
            "pov_level_at_least", "pov_path", "pov_node",
            "jobs_done_at_board", "jobs_done_in_place",
        };
    }

    /// <summary>What a step through a dialogue led to.</summary>
    public sealed class DialogueStep
    {
        internal DialogueStep(DialogueNodeView node, DialogueEnd end)
        {
            Node = node;
            End = end;
        }

        /// <summary>The node the conversation is now on.</summary>
        public DialogueNodeView Node { get; }

        /// <summary>How the conversation ended, if it has.</summary>
        public DialogueEnd End { get; }
    }

    internal sealed class HandInContext
    {
        internal HandInContext(int arrived, string item, long instanceId, string objectiveId)
        {
            Arrived = arrived;
            Item = item ?? string.Empty;
            InstanceId = instanceId;
            ObjectiveId = objectiveId ?? string.Empty;
        }

        internal int Arrived { get; }

        internal string Item { get; }

        internal long InstanceId { get; }

        internal string ObjectiveId { get; }
    }
}
