using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Content.Schema;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Economy
{
    /// <summary>
    /// The values the Job Pool has when there is no part for it: the numbers, the words, and the holes. <see cref="Default"/> is this Job Pool with nothing written in it.
    /// </summary>
    public sealed class JobPoolRules
    {
        public const int MaxLines = 200;
        public const int MaxCount = 999;
        public const int MinWeight = 1;
        public const int MaxWeight = 10;
        /// <summary>
        /// The default entry weight of 3 lies inside MinWeight to MaxWeight, so an add that gives
        /// no weight is still in range.
        /// </summary>
        public const int DefaultEntryWeight = 3;
        public const int MaxHuntRows = 16;
        public const int MaxHealth = 1000000;

        /// <summary>How many of the wordings one entry offers at most.</summary>
        public const int MaxWordings = 8;

        /// <summary>The longest one wording may be.</summary>
        public const int MaxWording = 240;

        public string Title(string kind)
        {
            // A null kind is looked up as empty. A title stored as an empty string also falls
            // back, and an unknown kind gets the hunt default.
            return Words.Titles.TryGetValue(kind ?? string.Empty, out var part) && part.Length > 0
                ? part
                : JobPoolWords.DefaultTitle(kind ?? string.Empty);
        }

        public IReadOnlyList<string> HandIn(string kind)
        {
            // A kind that is present with zero lines returns those zero lines rather than anything
            // else. The reader allows an empty hand-in list, so that empty list is a real choice
            // in the file.
            return Words.HandIn.TryGetValue(kind ?? string.Empty, out var part) ? part : Array.Empty<string>();
        }

        public IReadOnlyList<string> Thanks(string kind)
        {
            return Words.Thanks.TryGetValue(kind ?? string.Empty, out var part) ? part : Array.Empty<string>();
        }

        /// <summary>The entry of <paramref name="kind"/> on <paramref name="target"/> the file changes, or null.</summary>
        public JobPoolAdjust JobLine(string kind, string target)
        {
            // A collect entry is matched on its item and every other kind, hunt_and_bring
            // included, on its creature. Changing this mapping would make existing adjust lines
            // stop matching.
            var item = string.Equals(kind, "collect", StringComparison.Ordinal);
            foreach (var line in Adjust)
            {
                // The first matching line wins, and later duplicates for the same kind and target
                // are never seen.
                if (!string.Equals(line.Kind, kind, StringComparison.Ordinal)) continue;
                if (string.Equals(item ? line.Item : line.Creature, target, StringComparison.Ordinal)) return line;
            }

            return null;
        }

        /// <summary>The wording lines the entry of <paramref name="kind"/> on <paramref name="target"/> on land <paramref name="land"/> carries from the file — null when no line carries some. An add is walked first, then the adjust lines.</summary>
        public JobPoolJobWords OwnWords(string kind, string target, string land)
        {
            // An add only counts when it carries words and its land matches exactly, compared
            // ordinally. A wordless add does not hide an adjust line's words for the same target.
            foreach (var line in Add)
            {
                if (line.Words == null || !string.Equals(line.Land, land, StringComparison.Ordinal)) continue;
                if (string.Equals(line.Kind, kind, StringComparison.Ordinal) && string.Equals(line.Target, target, StringComparison.Ordinal)) return line.Words;
            }

            // Adjust lines carry no land, so their words apply on every land where no add for it
            // has words.
            return JobLine(kind, target)?.Words;
        }

        /// <summary>What <paramref name="prefab"/> is replaced with before any lines are made, or the empty string when the file does not name it.</summary>
        public string SwappedFor(string prefab)
        {
            // The first swap naming the prefab wins. Its result is not looked up again, so a chain
            // of swaps is not followed.
            foreach (var swap in Swaps)
                if (string.Equals(swap.From, prefab, StringComparison.Ordinal)) return swap.To;

            return string.Empty;
        }

        /// <summary>
        /// The picker weight of a kind of job — <see cref="HuntWeight"/>, <see cref="CollectWeight"/>, or <see cref="HuntAndBringWeight"/> — and 0 for a kind that is not one.
        /// </summary>
        public int KindWeight(string kind)
        {
            // Kinds are compared ordinally. Anything other than the three kinds weighs 0.
            return kind == "hunt" ? HuntWeight
                : kind == "collect" ? CollectWeight
                : kind == "hunt_and_bring" ? HuntAndBringWeight
                : 0;
        }

        /// <summary>
        /// The game's wording lines for a kind of job — <see cref="HuntWordings"/>, <see cref="CollectWordings"/>, or <see cref="HuntAndBringWordings"/> — and nothing for a kind that is not one.
        /// </summary>
        public IReadOnlyList<string> Wordings(string kind)
        {
            // An unknown kind gets no lines, not the hunt lines.
            return kind == "hunt" ? HuntWordings
                : kind == "collect" ? CollectWordings
                : kind == "hunt_and_bring" ? HuntAndBringWordings
                : Array.Empty<string>();
        }

        /// <summary>
        /// How many a hunt of a creature with that many healths asks the player to kill, from <see cref="HuntCounts"/>'s row for the creature. A creature past every bound takes the last row's count, and an empty table asks for one.
        /// </summary>
        public JobPoolRange HuntCountFor(double health)
        {
            JobPoolHuntCount last = null;
            foreach (var row in HuntCounts)
            {
                last = row;
                // Rows are read in order and the first row whose bound is null or at least the
                // health wins, so the table must rise. With the default rows, health 50 gives 8 to
                // 12 because the bound is inclusive, 120 gives 6 to 10, and 5000 reaches the null
                // row and gives 1 to 1. A NaN health passes no bound and lands on a null row or
                // the last row.
                if (row.HealthTo == null || health <= row.HealthTo.Value) return new JobPoolRange(row.From, row.To);
            }

            // Only reached when no row has a null bound and the health passes every bound. The
            // last row then stands for everything above it. An empty table asks for exactly one.
            return last == null ? new JobPoolRange(1, 1) : new JobPoolRange(last.From, last.To);
        }

        /// <summary>The hunt's picker weight, and 0 when a part takes the hunt off the board.</summary>
        public int HuntWeight { get; init; } = 5;

        /// <summary>The collect's picker weight, and 0 when a part takes the gathering off the board.</summary>
        public int CollectWeight { get; init; } = 4;

        /// <summary>The hunt-and-bring's picker weight, and 0 when a part takes it off the board.</summary>
        public int HuntAndBringWeight { get; init; } = 2;

        /// <summary>The hunt rows a creature's healths fall past and the count its hunt asks, in order.</summary>
        public IReadOnlyList<JobPoolHuntCount> HuntCounts { get; set; } = DefaultHuntCounts;

        /// <summary>The count range a pickup asks.</summary>
        public JobPoolRange Pickups { get; set; } = new JobPoolRange(15, 30);

        /// <summary>The count range the randomised drop asks.</summary>
        public JobPoolRange Drops { get; set; } = new JobPoolRange(8, 16);

        /// <summary>What the chop-and-mine list holds.</summary>
        public JobPoolRange ChoppedAndMined { get; set; } = new JobPoolRange(20, 40);

        /// <summary>The creatures every hunt on the pool leaves out, in the order the file names them.</summary>
        public IReadOnlyList<string> LeaveOutCreatures { get; set; } = Array.Empty<string>();

        /// <summary>The items every kind of job leaves out, in the order the file names them.</summary>
        public IReadOnlyList<string> LeaveOutItems { get; set; } = Array.Empty<string>();

        /// <summary>The entries every pool carries from the file, in the order it names them.</summary>
        public IReadOnlyList<JobPoolAdjust> Adjust { get; set; } = Array.Empty<JobPoolAdjust>();

        /// <summary>The entries the pack made fresh.</summary>
        public IReadOnlyList<JobPoolAdd> Add { get; set; } = Array.Empty<JobPoolAdd>();

        /// <summary>The prefabs replaced with another before any lines are made, in the order the file names them.</summary>
        public IReadOnlyList<JobPoolSwap> Swaps { get; set; } = Array.Empty<JobPoolSwap>();

        /// <summary>The game's hunt wording lines.</summary>
        public IReadOnlyList<string> HuntWordings { get; set; } = DefaultHuntWordings;

        /// <summary>The game's collect wording lines.</summary>
        public IReadOnlyList<string> CollectWordings { get; set; } = DefaultCollectWordings;

        /// <summary>The game's hunt-and-bring wording lines.</summary>
        public IReadOnlyList<string> HuntAndBringWordings { get; set; } = DefaultHuntAndBringWordings;

        /// <summary>The words of the jobs these rules tell, or <see cref="JobPoolWords.None"/>.</summary>
        public JobPoolWords Words { get; set; } = JobPoolWords.None;

        public JobPoolRules() { }

        /// <summary>The game's hunt lines per creature health, in the order the engine reads them (the last past every bound).</summary>
        private static readonly IReadOnlyList<JobPoolHuntCount> DefaultHuntCounts = new[]
        {
            new JobPoolHuntCount { HealthTo = 50,   From = 8, To = 12 },
            new JobPoolHuntCount { HealthTo = 150,  From = 6, To = 10 },
            new JobPoolHuntCount { HealthTo = 400,  From = 3, To = 6 },
            new JobPoolHuntCount { HealthTo = 1000, From = 1, To = 3 },
            new JobPoolHuntCount { HealthTo = null, From = 1, To = 1 },
        };

        /// <summary>The game's hunt lines.</summary>
        private static readonly IReadOnlyList<string> DefaultHuntWordings = new[]
        {
            "Too many %target% in the %land%. Kill %count%. Pay: %pay%.",
            "Wanted: %count% %target%, dead. See %handin%. Pay: %pay%.",
        };

        /// <summary>The game's collect lines.</summary>
        private static readonly IReadOnlyList<string> DefaultCollectWordings = new[]
        {
            "%count% %target% wanted. Bring them to %handin%. Pay: %pay%.",
            "Short of %target%. Bring %count%. Pay: %pay%.",
        };

        /// <summary>The game's hunt-and-bring lines.</summary>
        private static readonly IReadOnlyList<string> DefaultHuntAndBringWordings = new[]
        {
            "Kill %count% %target% and bring %itemcount% %item%. Pay: %pay%.",
            "Thin the %target% by %count%, and bring back %itemcount% %item%. Pay: %pay%.",
        };

        /// <summary>
        /// The rules with nothing written. It shares the static default tables with every instance
        /// that does not set its own.
        /// </summary>
        public static readonly JobPoolRules Default = new JobPoolRules();
    }

    /// <summary>
    /// A whole min-to-max. A range whose top is below its bottom is the bottom number twice.
    /// </summary>
    public readonly struct JobPoolRange : IEquatable<JobPoolRange>
    {
        public JobPoolRange(int from, int to)
        {
            From = from;
            // A top below the bottom is raised to the bottom, so (10, 5) becomes 10 to 10. The
            // bottom itself is never clamped and may be zero or negative.
            To = Math.Max(from, to);
        }

        public int From { get; }

        public int To { get; }

        public bool Equals(JobPoolRange other)
        {
            return From == other.From && To == other.To;
        }

        public override bool Equals(object obj)
        {
            return obj is JobPoolRange other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Unchecked so the multiply wraps instead of throwing in a checked build. For example,
            // (2, 3) hashes to 794 ^ 3 = 793.
            unchecked { return (From * 397) ^ To; }
        }

        public static bool operator ==(JobPoolRange left, JobPoolRange right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(JobPoolRange left, JobPoolRange right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// One row of the hunt's count table: creatures with healths up to <see cref="HealthTo"/> (null for every creature past them) are asked to be killed <see cref="From"/> to <see cref="To"/> times.
    /// </summary>
    public sealed class JobPoolHuntCount
    {
        /// <summary>The creature's healths up to which this row's count holds — null for every creature past them all.</summary>
        public int? HealthTo { get; init; }

        /// <summary>
        /// This row does not clamp To against From itself. HuntCountFor passes both through
        /// JobPoolRange, which raises a low To.
        /// </summary>
        public int From { get; init; } = 1;

        public int To { get; init; } = 1;
    }

    /// <summary>
    /// One game-written entry the pool changes by the file's line: turned off (<see cref="Off"/>), or given its own count, weight or words. <see cref="SetsCount"/> and <see cref="Weight"/> are independent.
    /// </summary>
    public sealed class JobPoolAdjust
    {
        /// <summary>True when the file turns the entry off.</summary>
        public bool Off { get; init; }

        /// <summary>The words the file gives it, null when it does not.</summary>
        public JobPoolJobWords Words { get; init; }

        /// <summary>What the entry is of.</summary>
        public string Kind { get; init; } = string.Empty;

        /// <summary>The creature on a line of a hunt, empty otherwise.</summary>
        public string Creature { get; init; } = string.Empty;

        /// <summary>The item on a line of a collect, empty otherwise.</summary>
        public string Item { get; init; } = string.Empty;

        /// <summary>True when the file fixes the count the entry asks, on both halves.</summary>
        public bool SetsCount => CountFrom > 0 && CountTo >= CountFrom;

        /// <summary>The bottom of the count range the entry asks.</summary>
        public int CountFrom { get; init; }

        /// <summary>The top of the range <see cref="CountFrom"/> sets.</summary>
        public int CountTo { get; init; }

        /// <summary>What the entry's picking weight is set to; 0 when the file does not set it.</summary>
        public int Weight { get; init; }
    }

    /// <summary>
    /// One entry the pack added: written for its land, with its kind, target, count range (<see cref="CountFrom"/>, <see cref="CountTo"/>) and picking weight.
    /// </summary>
    public sealed class JobPoolAdd
    {
        /// <summary>The land the entry's quest is written for.</summary>
        public string Land { get; init; } = string.Empty;

        /// <summary>What the entry is of.</summary>
        public string Kind { get; init; } = "hunt";

        /// <summary>The target the entry asks.</summary>
        public string Target { get; init; } = string.Empty;

        /// <summary>What the entry asks: the bottom of the count range.</summary>
        public int CountFrom { get; init; } = 1;

        /// <summary>
        /// The count defaults to 1 to 1, so an add without a count asks for exactly one.
        /// </summary>
        public int CountTo { get; init; } = 1;

        /// <summary>The entry's picking weight, <see cref="JobPoolRules.MinWeight"/> to <see cref="JobPoolRules.MaxWeight"/>.</summary>
        public int Weight { get; init; } = JobPoolRules.DefaultEntryWeight;

        /// <summary>The item a collect, and a hunt-and-bring's second leg, brings, empty otherwise.</summary>
        public string Item { get; init; } = string.Empty;

        /// <summary>The bottom of the item count range a hunt-and-bring asks.</summary>
        public int ItemCountFrom { get; init; }

        /// <summary>The top of <see cref="ItemCountFrom"/>'s range.</summary>
        public int ItemCountTo { get; init; }

        /// <summary>The words this entry shows; null when the file writes none.</summary>
        public JobPoolJobWords Words { get; init; }
    }

    /// <summary>The prefab the pack replaces everywhere a swap names.</summary>
    public sealed class JobPoolSwap
    {
        public string From { get; init; } = string.Empty;

        public string To { get; init; } = string.Empty;
    }

    /// <summary>
    /// What a job says about itself, other than its numbers: its wording lines, journal titles, hand-in lines and thanks lines, each keyed by kind.
    /// </summary>
    public sealed class JobPoolWords
    {
        public const int MaxLines = 8;
        public const int MaxLine = 240;
        public const int MaxTitle = 64;

        public bool IsEmpty => Wordings.Count == 0 && Titles.Count == 0 && HandIn.Count == 0 && Thanks.Count == 0;

        public static string DefaultTitle(string kind)
        {
            // Every kind other than collect and hunt_and_bring, null or unknown ones included,
            // gets the hunt title.
            return kind == "collect" ? "Collect: %target%"
                : kind == "hunt_and_bring" ? "Hunt and bring: %target%"
                : "Hunt: %target%";
        }

        /// <summary>
        /// The roll kind "bring" is the word kind "collect". Any unknown roll kind maps to hunt.
        /// </summary>
        public static string KindOf(string rollKind)
        {
            return rollKind == "bring" ? "collect" : rollKind == "hunt_and_bring" ? "hunt_and_bring" : "hunt";
        }

        public static string RollKindOf(string kind)
        {
            // This is the inverse of KindOf for the three kinds, so collect becomes bring and back
            // again. Unknown kinds become hunt, so they do not round-trip.
            return kind == "collect" ? "bring" : kind == "hunt_and_bring" ? "hunt_and_bring" : "hunt";
        }

        public static IReadOnlyList<string> TitleVariables(string kind)
        {
            return kind == "hunt_and_bring" ? HuntAndBringTitleVariables : CountTitleVariables;
        }

        public static IReadOnlyList<string> TalkVariables(string kind)
        {
            return kind == "hunt_and_bring" ? HuntAndBringTalkVariables : CountTalkVariables;
        }

        /// <summary>The lines a conversation may say to a player of a <paramref name="kind"/> job: the job's own lines (<paramref name="job"/>), else <paramref name="board"/>'s, else <paramref name="rules"/>'.</summary>
        public static IReadOnlyList<string> WordingsFor(JobPoolRules rules, NpcBoardPool board, string kind, JobPoolJobWords job = null)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            // Job wordings need at least one line to win. An empty list falls through to the board
            // and then to the rules, so a notice never ends up with no line at all.
            if (job is {Wordings.Count: > 0}) return job.Wordings;
            // A board list only wins when it has at least one line, so an empty board list falls
            // through to the rules.
            return board != null && board.Words.Wordings.TryGetValue(kind, out var part) && part.Count > 0 ? part : rules.Wordings(kind);
        }

        /// <summary>The journal title of a job of a <paramref name="kind"/>: the job's own title first (<paramref name="job"/>), else <paramref name="board"/>'s, else the rules'.</summary>
        public static string TitleFor(JobPoolRules rules, NpcBoardPool board, string kind, JobPoolJobWords job = null)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            if (job is {Title.Length: > 0}) return job.Title;
            // An empty board title falls through to the rules, which have their own default.
            return board != null && board.Words.Titles.TryGetValue(kind, out var part) && part.Length > 0 ? part : rules.Title(kind);
        }

        /// <summary>The lines of a <paramref name="kind"/> job's hand-in option: the job's own lines first (<paramref name="job"/>), else <paramref name="board"/>'s, else the rules'.</summary>
        public static IReadOnlyList<string> HandInFor(JobPoolRules rules, NpcBoardPool board, string kind, JobPoolJobWords job = null)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            // A hand-in list the file writes wins even when it is empty, so an empty list silences
            // the hand-in lines instead of inheriting the board's or the rules'. Wordings and
            // titles fall through when they are empty.
            if (job?.HandIn != null) return job.HandIn;
            // The board's hand-in lines are also taken when present, not only when they have a
            // count, so an empty list there stops the fallback to the rules.
            return board != null && board.Words.HandIn.TryGetValue(kind, out var part) ? part : rules.HandIn(kind);
        }

        /// <summary>As <see cref="HandInFor"/>, for the NPC's thanks once the reward is handed over.</summary>
        public static IReadOnlyList<string> ThanksFor(JobPoolRules rules, NpcBoardPool board, string kind, JobPoolJobWords job = null)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            if (job?.Thanks != null) return job.Thanks;
            // This follows the same presence rule as HandInFor, so an empty thanks list the file
            // writes silences the thanks lines.
            return board != null && board.Words.Thanks.TryGetValue(kind, out var part) ? part : rules.Thanks(kind);
        }

        /// <summary>The wording lines, by kind.</summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Wordings { get; init; } = NoLines;

        /// <summary>The journal titles, by kind.</summary>
        public IReadOnlyDictionary<string, string> Titles { get; init; } = NoTitles;

        /// <summary>The hand-in lines, by kind.</summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> HandIn { get; init; } = NoLines;

        /// <summary>The thanks lines, by kind.</summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Thanks { get; init; } = NoLines;

        /// <summary>
        /// These empty dictionaries are shared by every set that does not write that part. They are
        /// static, so all instances see the same object.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> NoLines = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        private static readonly IReadOnlyDictionary<string, string> NoTitles = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The tags a count-kind job's title may use.
        /// </summary>
        private static readonly string[] CountTitleVariables = { "%target%", "%count%", "%land%" };

        /// <summary>The five a hunt-and-bring's title may use — both targets, both counts, and the land.</summary>
        private static readonly string[] HuntAndBringTitleVariables = { "%target%", "%count%", "%item%", "%itemcount%", "%land%" };

        /// <summary>
        /// The tags a count-kind job's conversation lines may use.
        /// </summary>
        private static readonly string[] CountTalkVariables =
        {
            "%target%", "%count%", "%land%", "%handin%", "%playername%", "%npcname%", "%questname%",
            "%reputation%", "%placereputation%", "%place%",
        };

        /// <summary>A hunt-and-bring's are the same, plus the item and its count.</summary>
        private static readonly string[] HuntAndBringTalkVariables =
        {
            "%target%", "%count%", "%item%", "%itemcount%", "%land%", "%handin%", "%playername%", "%npcname%", "%questname%",
            "%reputation%", "%placereputation%", "%place%",
        };

        /// <summary>
        /// A shared empty set. The reader returns this same instance whenever nothing is written.
        /// </summary>
        public static readonly JobPoolWords None = new JobPoolWords();
    }

    /// <summary>
    /// One job's own words, shown in place of the words its kind is written with: <see cref="Wordings"/> its lines and <see cref="Title"/> its title.
    /// </summary>
    public sealed class JobPoolJobWords
    {
        /// <summary>
        /// The job's own journal title, or empty when it has none.
        /// </summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>The job's own wording lines.</summary>
        public IReadOnlyList<string> Wordings { get; init; } = Array.Empty<string>();

        /// <summary>The lines of the hand-in option — null when the file writes none.</summary>
        public IReadOnlyList<string> HandIn { get; init; }

        /// <summary>The lines of the NPC's reply once the reward is handed over — null when the file writes none.</summary>
        public IReadOnlyList<string> Thanks { get; init; }
    }

    /// <summary>
    /// Reads a set of job words from a file object: the wording lines, the journal titles, the hand-in and thanks lines, each keyed by kind.
    /// </summary>
    internal static class JobPoolWordsReader
    {
        /// <summary>
        /// These are the field names content files use. Renaming any of them stops existing files
        /// from being read.
        /// </summary>
        internal const string Wordings = "wordings";
        internal const string Titles = "titles";
        internal const string Title = "title";
        internal const string HandIn = "hand_in";
        internal const string Thanks = "thanks";

        /// <summary>
        /// A set's parts together: each kind's wording lines (when <paramref name="withWordings"/>), titles, hand-in and thanks lines.
        /// </summary>
        internal static JobPoolWords Read(FieldReader r, JObject o, bool withWordings, string impact)
        {
            // Wordings need at least one line per kind, while hand-in and thanks allow none. Known
            // tags come from JobRoll under the roll kind name, which is why collect is first
            // turned into bring.
            var wordings = withWordings ? Lines(r, o, Wordings, 1,
                kind => JobRoll.Variables(JobPoolWords.RollKindOf(kind)), "notice", impact)
                : new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            var titles = ReadTitles(r, o, impact);
            var handIn = Lines(r, o, HandIn, 0, JobPoolWords.TalkVariables, "hand-in", impact);
            // The field name doubles as the word shown in messages, so a message reads "thanks
            // lines".
            var thanks = Lines(r, o, Thanks, 0, JobPoolWords.TalkVariables, Thanks, impact);
            // When nothing was read, the shared None instance is returned, so every empty set is
            // the same object.
            return wordings.Count == 0 && titles.Count == 0 && handIn.Count == 0 && thanks.Count == 0
                ? JobPoolWords.None
                : new JobPoolWords
                {
                    Wordings = wordings,
                    Titles = titles,
                    HandIn = handIn,
                    Thanks = thanks,
                };
        }

        /// <summary>
        /// The named object of a set of copy: null when absent, and an error where it is not an object.
        /// </summary>
        private static JObject Block(FieldReader r, JObject parent, string field, string example, string impact)
        {
            // A JSON null is treated the same as a missing field.
            var token = parent[field];
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token is JObject o)
            {
                r.UnknownFields(o, NpcBoardPool.AllKinds, "\"" + field + "\"");
                return o;
            }

            // After a wrong type is reported, null makes the caller return an empty set, so every
            // kind falls back to what stands behind it.
            r.Add("VE_S2-048", token, "\"" + field + "\" must be an object in curly braces with a part for each kind of job, but the file has " + FieldReader.Describe(token) + ".",
                impact,
                "Write it like this: " + example + ".");
            return null;
        }

        /// <summary>
        /// One set of lines by name (<paramref name="field"/>), each kind's lines read by <see cref="KindLines"/> against the tags <paramref name="known"/> gives that kind.
        /// </summary>
        private static Dictionary<string, IReadOnlyList<string>> Lines(FieldReader r, JObject parent, string field, int min, Func<string, IReadOnlyList<string>> known, string what, string impact)
        {
            var set = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            // The example in the message matches the field being read, so an author sees a sample
            // of the right kind of line.
            var example = "\"" + field + "\": { \"hunt\": [ \""
                          + (field == Thanks ? "Good work, %playername%."
                             : field == HandIn ? "The %target% are dealt with."
                             : "Wanted: %count% %target%, dead. Pay: %pay%.") + "\" ] }";
            var o = Block(r, parent, field, example, impact);
            if (o == null) return set;
            // Only the kinds in AllKinds are read. Any other key in the object is never looked up
            // here.
            foreach (var kind in NpcBoardPool.AllKinds)
            {
                var token = o[kind];
                // An explicit null for one kind counts as absent for that kind alone.
                if (token == null || token.Type == JTokenType.Null) continue;
                var part = KindLines(r, token, field, kind, min, known(kind), what, example, impact);
                // A kind whose list was rejected is left out, so it falls back instead of showing
                // a partial list.
                if (part != null) set[kind] = part;
            }

            return set;
        }

        /// <summary>
        /// One job's own words from the file's line: its wordings, title, hand-in and thanks lines, or null when it has none of them.
        /// </summary>
        internal static JobPoolJobWords ReadJob(FieldReader r, JObject line, string kind, string impact)
        {
            IReadOnlyList<string> wordings = null;
            IReadOnlyList<string> handIn = null;
            IReadOnlyList<string> thanks = null;
            var title = string.Empty;
            var wordingsToken = line[Wordings];
            // On a job's own line each field is a plain list or text, not an object keyed by kind.
            // The job's kind picks the limits and tags.
            if (wordingsToken != null && wordingsToken.Type != JTokenType.Null)
                wordings = KindLines(r, wordingsToken, Wordings, kind, 1, JobRoll.Variables(JobPoolWords.RollKindOf(kind)),
                    "notice", "\"wordings\": [ \"Darkhorns in the barley again. Kill %count%. Pay: %pay%.\" ]", impact);
            var titleToken = line[Title];
            if (titleToken != null && titleToken.Type != JTokenType.Null)
                title = TitleOf(r, titleToken, Title, kind, "\"title\": \"Darkhorns in the barley\"", impact) ?? string.Empty;
            var handInToken = line[HandIn];
            if (handInToken != null && handInToken.Type != JTokenType.Null)
                handIn = KindLines(r, handInToken, HandIn, kind, 0, JobPoolWords.TalkVariables(kind), "hand-in", "\"hand_in\": [ \"The %target% are dealt with.\" ]", impact);
            var thanksToken = line[Thanks];
            if (thanksToken != null && thanksToken.Type != JTokenType.Null)
                thanks = KindLines(r, thanksToken, Thanks, kind, 0, JobPoolWords.TalkVariables(kind), Thanks, "\"thanks\": [ \"Good work, %playername%.\" ]", impact);
            // A present hand-in or thanks list, even an empty one, keeps the result non-null,
            // because that list overrides the fallback. An empty wordings list can never get here,
            // since its minimum is one line.
            if ((wordings == null || wordings.Count == 0) && title.Length == 0 && handIn == null && thanks == null) return null;
            return new JobPoolJobWords
            {
                Wordings = wordings ?? Array.Empty<string>(),
                Title = title,
                HandIn = handIn,
                Thanks = thanks,
            };
        }

        /// <summary>
        /// One kind's list of lines: from <paramref name="min"/> to <see cref="JobPoolWords.MaxLines"/> lines, each non-empty text. The list stands whole or not at all.
        /// </summary>
        private static List<string> KindLines(FieldReader r, JToken t, string field, string kind, int min, IReadOnlyList<string> known, string what, string example, string impact)
        {
            if (!(t is JArray a))
            {
                r.Add("VE_S2-048", t, "The " + what + " lines for " + kind + " must be a list in square brackets, but the file has " + FieldReader.Describe(t) + ".",
                    impact,
                    "Write it like this: " + example + ".");
                return null;
            }

            // The whole list is rejected when the count is out of range. Wordings take 1 to 8
            // lines and hand-in or thanks 0 to 8, so a ninth line drops all nine.
            if (a.Count < min || a.Count > JobPoolWords.MaxLines)
            {
                r.Add("VE_S2-048", t, string.Format(CultureInfo.InvariantCulture, "\"{0}\" has {1} lines for {2}, but it must have {3} to {4}.", field, a.Count, kind, min, JobPoolWords.MaxLines),
                    impact,
                    a.Count < min ? "Add a line, or remove \"" + kind + "\" from \"" + field + "\" to use what stands behind it." : string.Format(CultureInfo.InvariantCulture, "Keep at most {0} lines for {1}.", JobPoolWords.MaxLines, kind));
                return null;
            }

            var lines = new List<string>();
            var ok = true;
            foreach (var line in a)
            {
                // A non-string entry is read as empty, so a number or an object is reported as a
                // missing line. Whitespace-only text counts as empty too.
                var words = line.Type == JTokenType.String ? FieldReader.Str(line) : string.Empty;
                if (words.Trim().Length == 0)
                {
                    // The loop keeps going after a bad line so that every bad line is reported in
                    // one pass, though the list is still dropped at the end.
                    ok = false;
                    r.Add("VE_S2-048", line, "One of the " + what + " lines for " + kind + " is empty, or is not text in double quotes.",
                        impact,
                        "Write the line, or remove it.");
                    continue;
                }

                // Lines longer than MaxWording, 240 characters, are refused here. Kept lines are
                // stored untrimmed, unlike titles.
                if (!r.CheckText(line, field, words, JobPoolRules.MaxWording)) ok = false;
                else
                {
                    lines.Add(words);
                    // An unknown tag is only warned about, and the line is still kept.
                    WarnVariables(r, line, words, known, kind, what);
                }
            }

            return ok ? lines : null;
        }

        /// <summary>
        /// The parent's journal title for each of its kinds.
        /// </summary>
        private static Dictionary<string, string> ReadTitles(FieldReader r, JObject parent, string impact)
        {
            var set = new Dictionary<string, string>(StringComparer.Ordinal);
            var example = "\"titles\": { \"hunt\": \"Hunt: %target%\" }";
            var o = Block(r, parent, Titles, example, impact);
            if (o == null) return set;
            foreach (var kind in NpcBoardPool.AllKinds)
            {
                var token = o[kind];
                if (token == null || token.Type == JTokenType.Null) continue;
                var title = TitleOf(r, token, Titles, kind, example, impact);
                if (title != null) set[kind] = title;
            }

            return set;
        }

        /// <summary>A journal title: non-empty text of at most <see cref="JobPoolWords.MaxTitle"/> characters.</summary>
        private static string TitleOf(FieldReader r, JToken t, string field, string kind, string example, string impact)
        {
            var words = t.Type == JTokenType.String ? FieldReader.Str(t) : string.Empty;
            // The emptiness test trims the title, but the length check below runs on the untrimmed
            // text, so surrounding spaces count toward the 64-character limit.
            if (words.Trim().Length == 0)
            {
                r.Add("VE_S2-048", t, "The journal title for " + kind + " is empty, or is not text in double quotes.",
                    impact,
                    "Write it like this: " + example + ", or remove it to use what stands behind it.");
                return null;
            }

            if (!r.CheckText(t, field, words, JobPoolWords.MaxTitle)) return null;
            WarnVariables(r, t, words, JobPoolWords.TitleVariables(kind), kind, "journal title");
            // The stored title is trimmed.
            return words.Trim();
        }

        /// <summary>Names every %tag a line uses that the kind's job cannot fill there.</summary>
        private static void WarnVariables(FieldReader r, JToken at, string words, IReadOnlyList<string> known, string kind, string what)
        {
            // Only lowercase letters and underscores between percent signs count as a tag. Forms
            // like %Count% or %count2% are not matched and get no warning. A tag used twice is
            // warned about twice.
            foreach (Match match in Variable.Matches(words))
            {
                var unknown = true;
                foreach (var name in known)
                    if (string.Equals(name, match.Value, StringComparison.Ordinal)) unknown = false;
                if (unknown)
                    r.Add("VE_S2-049", at, "The " + what + " uses " + match.Value + ", which a made-up " + kind.Replace('_', ' ') + " job does not fill there.",
                        "Players would read \"" + match.Value + "\".",
                        "Use one of " + string.Join(" ", known) + ".");
            }
        }

        /// <summary>Some words written in between the percent signs.</summary>
        private static readonly Regex Variable = new Regex("%([a-z_]+)%", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The rules the jobs a player holds live under: how many open jobs it holds at most, how many handed-in jobs it remembers, and <see cref="OverMornings"/>.
    /// </summary>
    public sealed class JobRules
    {
        public int MostOpen { get; init; } = 6;

        public int MostHandedIn { get; init; } = 6;

        public int OverMornings { get; init; } = 2;

        public static readonly JobRules Default = new JobRules();
    }
}
