using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Economy;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Economy;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Economy;
using ALIVE.Server.Quests;
using ALIVE.Server.Rewards;
using ALIVE.Server.World;

namespace ALIVE.Server.Jobs;

/// <summary>
/// Job boards.
/// </summary>
public sealed class JobBoards : IDisposable
{
    private static readonly AliveId EconomyId = AliveId.Parse("alive:economy/server");

    /// <summary>
    /// LandKeys and LandNames are read by index alongside Lands. Entry i of each belongs to
    /// Lands[i].
    /// </summary>
    private static readonly string[] Lands = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };

    /// <summary>
    /// A null key means the land needs no unlocking and is always open.
    /// </summary>
    private static readonly string?[] LandKeys = { null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

    private static readonly string[] LandNames = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };

    private static readonly QuestState[] OpenStates = { QuestState.Offered, QuestState.Active, QuestState.ReadyToClaim, QuestState.Paused, QuestState.Stale };

    private static readonly QuestState[] HandedStates = { QuestState.Complete, QuestState.Cooldown };

    private static readonly QuestState[] OverStates = { QuestState.Complete, QuestState.Cooldown, QuestState.Failed, QuestState.Abandoned };

    private readonly IAliveStore _store;
    private readonly ContentService _content;
    private readonly QuestCatalog _catalog;
    private readonly PlaceService _places;
    private readonly NpcPlacements _placements;
    private readonly QuestLifecycle _lifecycle;
    private readonly QuestGates _gates;
    private readonly QuestEngine _quests;
    private readonly IAliveLog _log;
    private readonly Func<long> _clock;

    /// <summary>
    /// This is the last morning the game reported. It stays 0 until one is read.
    /// </summary>
    private long _lastMorning;

    /// <summary>
    /// It is set when made-up rolls are posted or loaded, or when a made-up job ends. Tick clears
    /// it and raises MadeUpTargetsChanged.
    /// </summary>
    private bool _targetsChanged;

    /// <summary>
    /// While true, pay is read as posted, with no distance carried.
    /// </summary>
    private bool _asPosted;

    private readonly Dictionary<long, JobPosting> _latest = new Dictionary<long, JobPosting>();

    /// <summary>
    /// How much further the board lets them reach than the NPC themselves allows.
    /// </summary>
    public const double ExtraReach = 2.5;

    public static readonly Version Since059 = new("0.59.0");

    public static readonly Version Since060 = new("0.60.0");

    /// <summary>
    /// How long after a job is done its reputation problems are still reported.
    /// </summary>
    public const long StandInSaidMs = 300000L;

    /// <summary>
    /// Why no parcel was given: the ways are used up.
    /// </summary>
    public const string NoMoreParcels =
        "The board has no more parcels for that job. Find the one you have, or give the job up.";

    /// <summary>
    /// Why a posted notice cannot be taken.
    /// </summary>
    public const string CannotBeTaken = "That notice cannot be taken just now.";

    /// <summary>
    /// The largest 'rolled' blob a player may be handed.
    /// </summary>
    public const int MostRolledCharacters = 4096;

    /// <summary>
    /// On a notice and every line that says what a job pays.
    /// </summary>
    public const string UpTo = "up to ";

    /// <summary>
    /// On the words of a notice that pays by the distance carried.
    /// </summary>
    public const string PaysForDistance = "Pays for the distance you carry it. Portals do not count.";

    public void Dispose()
    {
        // The engine no longer calls into these boards once they are disposed.
        _quests.Moved -= OnMoved;

        _quests.HandInHeld = null;
    }

    /// <summary>
    /// The game's current morning, or null when it is not known.
    /// </summary>
    public Func<long?>? Morning { get; set; }

    /// <summary>
    /// When unset, every land counts as open.
    /// </summary>
    public Func<string, bool?>? WorldKey { get; set; }

    /// <summary>
    /// Switches text sent to one player into their preferred language.
    /// </summary>
    public Func<string, string, string>? Words { get; set; }

    public QuestObjectives? Objectives { get; set; }

    /// <summary>
    /// A result above zero is read as the player being reached.
    /// </summary>
    public Func<string, IWireMessage, int>? Push { get; set; }

    /// <summary>
    /// Whether this player's own game hands in through a board.
    /// </summary>
    public Func<string, bool>? ReadsHandIns { get; set; }

    /// <summary>
    /// Whether this player's own game can be handed a parcel at a board.
    /// </summary>
    public Func<string, bool>? ReadsParcels { get; set; }

    public GrantService? Grants { get; set; }

    public LedgerService? Ledger { get; set; }

    /// <summary>
    /// A prefab's display name, when this server has it on a shelf.
    /// </summary>
    public Func<string, string?>? ThingName { get; set; }

    public JobTravel? Travel { get; set; }

    /// <summary>
    /// Called when the targets of made-up jobs may have changed.
    /// </summary>
    public Action? MadeUpTargetsChanged { get; set; }
    public JobCounts? Counts { get; set; }

    /// <summary>
    /// Where problems with a board's reputation are reported.
    /// </summary>
    public Reputation? Reputation { get; set; }

    /// <summary>
    /// The pools the boards draw from.
    /// </summary>
    public JobPool? Pool { get; set; }
    public JobBoards(IAliveStore store, ContentService content, PlaceService places,
        NpcPlacements placements,
        QuestLifecycle lifecycle, QuestGates gates, QuestEngine quests, IAliveLog log,
        Func<long>? clock = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _catalog = new QuestCatalog(_content);
        _places = places ?? throw new ArgumentNullException(nameof(places));
        _placements = placements ?? throw new ArgumentNullException(nameof(placements));
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        _gates = gates ?? throw new ArgumentNullException(nameof(gates));
        _quests = quests ?? throw new ArgumentNullException(nameof(quests));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        _quests.Moved += OnMoved;

        _quests.HandInHeld = Held;
    }

    public const string GaveUp = "the player gave it up";
    public const string NotYourJob = "That is not one of your jobs.";
    public const string OnlyJobs = "Only a job taken from a board can be given up.";
    public const string JobOver = "That job is over already.";

    // ------------------------------------------------------------------ Hand-ins

    /// <summary>
    /// Hands a job in at the board itself, for a job that has no NPC to hand
    /// it in to. Done at the board the job was taken from. Returns the board's
    /// state, and pushes it again once the hand-in is through.
    /// </summary>
    public BoardState? HandIn(string platformId, uint objectId, ulong instanceId,
        uint seq, string correlation, out string refusal)
    {
        var placed = Placed(platformId, objectId, out var board, out refusal);
        if (placed == null || board == null)
        {
            return null;
        }

        var jobRecord = instanceId == 0 || instanceId > long.MaxValue
            ? null : _store.QuestInstance((long)instanceId);

        string? why;

        if (jobRecord == null || !string.Equals(jobRecord.PlatformId, platformId, StringComparison.Ordinal)
            || jobRecord.Job == null || jobRecord.Job.PlacedId != placed.Id)
        {
            why = "That is not one of your jobs from this board.";
        }
        else if (jobRecord.Job.HandIn.Length > 0)
        {
            why = "Hand that one in to " + NameOf(jobRecord.Job.HandIn) + ".";
        }
        else if (Objectives == null)
        {
            why = "Nothing can be handed in at this board.";
        }
        else
        {
            // Pushed once the hand-in is through, so the player is shown the state it has reached.
            var sentPlacement = placed;
            var sentBoard = board;
            // The board is captured for the later push. Seq 0 and an empty reason go with it,
            // because the push answers no request.
            why = Objectives.HandAtBoard(platformId, placed.Id, jobRecord.InstanceId, correlation,
                () => Push?.Invoke(platformId, StateFor(platformId, sentPlacement, sentBoard, 0, string.Empty))
                    );
        }

        return StateFor(platformId, placed, board, seq, why);
    }

    /// <summary>
    /// Gives a player a replacement for a parcel they have dropped or lost, if
    /// their job still needs one. At most one, and only while theirs is gone.
    /// </summary>
    public BoardState? Parcel(string platformId, uint objectId, ulong instanceId,
        uint seq, string correlation, out string refusal)
    {
        var placed = Placed(platformId, objectId, out var board, out refusal);
        if (placed == null || board == null)
        {
            return null;
        }

        var why = NewParcel(platformId, placed, instanceId, correlation);

        return StateFor(platformId, placed, board, seq, why);
    }

    // ------------------------------------------------------------------ Rules

    /// <summary>
    /// The job rules from the economy definition, or the defaults.
    /// </summary>
    public JobRules Rules()
    {
        // When the economy definition is missing or of another type, the defaults are used.
        if (_content.Current?.Published.TryGetValue(EconomyId, out var loaded) == true
            && loaded.Definition is EconomyDefinition economy)
        {
            return economy.Jobs;
        }

        return JobRules.Default;
    }

    /// <summary>
    /// Posts the next notices on every board whose time has come. Returns how
    /// many postings went up.
    /// </summary>
    public int Tick()
    {
        var posted = 0;

        foreach (var placed in Boards())
        {
            var board = BoardOf(placed);

            if (board == null)
            {
                continue;
            }

            // A pool that has not been read yet made up nothing rather than something wrong; the next tick, once it is read, puts up a notice.
            if (Waits(board))
            {
                continue;
            }

            var due = DueNow(board);

            if (due == null)
            {
                continue;
            }

            var latest = Latest(placed.Id);

            // Each period gets one posting. A board whose latest posting is for this period, or a
            // later one, is left alone.
            if (latest != null && latest.Due >= due.Value)
            {
                continue;
            }

            if (Post(placed, board, due.Value, latest) != null)
            {
                posted++;
            }
        }

        // This is raised at most once per tick, after every board has had its turn.
        if (_targetsChanged)
        {
            _targetsChanged = false;

            MadeUpTargetsChanged?.Invoke();
        }

        return posted;
    }

    /// <summary>
    /// Targets this server holds a made-up hunt on, posted or taken.
    /// </summary>
    public IReadOnlyCollection<string> MadeUpTargets()
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Reading postings through Latest can set the flag. It is restored afterwards, so this
        // read neither raises nor swallows a change that Tick would report.
        var changed = _targetsChanged;

        foreach (var placed in Boards())
        {
            var posting = Latest(placed.Id);

            if (posting == null)
            {
                continue;
            }

            foreach (var json in posting.Rolls.Values)
            {
                AddMadeUpTarget(targets, JobRolled.Parse(json));
            }
        }

        // Only the first 1000 open jobs the store returns are read here.
        foreach (var record in _store.SearchQuestInstances(new QuestInstanceQuery
        {
            States = OpenStates,
            Limit = 1000
        }))
        {
            if (record.Job != null && record.Job.Rolled.Length > 0)
            {
                AddMadeUpTarget(targets, JobRolled.Parse(record.Job.Rolled));
            }
        }

        _targetsChanged = changed;

        return targets;
    }

    private static void AddMadeUpTarget(HashSet<string> targets, JobRolled? rolled)
    {
        if (rolled == null || !IsMadeUp(rolled) || rolled.Target.Length == 0)
        {
            return;
        }

        if (string.Equals(rolled.Kind, "hunt", StringComparison.Ordinal)
            || string.Equals(rolled.Kind, "hunt_and_bring", StringComparison.Ordinal))
        {
            targets.Add(rolled.Target);
        }
    }

    private static bool IsMadeUp(JobRolled rolled) =>
        string.Equals(rolled.Source, "made_up", StringComparison.Ordinal);

    private static bool IsMadeUp(QuestDefinition quest) =>
        quest.Roll != null && string.Equals(quest.Roll.Kind, "made_up", StringComparison.Ordinal);

    /// <summary>
    /// Puts up a posting now, for an admin. Returns the posting, or null with a
    /// reason. Recorded as the admin's doing.
    /// </summary>
    public JobPosting? PostNow(string admin, long placedId, string? correlation,
        out string refusal)
    {
        refusal = string.Empty;

        var placed = Boards().FirstOrDefault(o => o.Id == placedId);
        var board = placed == null ? null : BoardOf(placed);

        if (placed == null || board == null)
        {
            refusal = "that is not a job board in this world";

            return null;
        }

        if (Waits(board))
        {
            refusal = "the game's lands have not been read yet, so a board that uses the job pool cannot post; try again in a moment";

            return null;
        }

        var latest = Latest(placed.Id);

        // The posting is due for the current period when one is known, otherwise for the latest
        // posting's. Math.Max keeps it from ever falling below the latest. A posting put up by
        // hand within a period therefore makes Tick wait for the next period.
        var due = DueNow(board) ?? latest?.Due ?? 0L;

        var posting = Post(placed, board, Math.Max(due, latest?.Due ?? due), latest);

        if (posting == null)
        {
            refusal = "the notices could not be kept; try again";

            return null;
        }

        _store.AppendActivity(new ActivityEntry
        {
            AtUnixMs = _clock(),
            PlatformId = admin ?? string.Empty,
            Category = ActivityCategory.Admin,
            Event = "board.posted",
            SubjectId = placed.Uid,
            Detail = "posting " + posting.Number.ToString(CultureInfo.InvariantCulture) + " put up by hand: " + string.Join(", ", posting.Notices),
            Correlation = correlation ?? string.Empty
        });

        return posting;
    }

    /// <summary>
    /// Draws and keeps the next posting for a board. When another server kept
    /// one first, the posting the board then holds is returned.
    /// </summary>
    private JobPosting? Post(ObjectRecord placed, NpcBoard board, long due, JobPosting? latest)
    {
        // Numbering starts at 1 on a board that has no posting yet.
        var number = (latest?.Number ?? 0) + 1;

        // One Spots serves the whole posting, so placements are read from the store at most once
        // for all its rolls.
        var spots = new Spots(_store);

        var rolls = new Dictionary<string, string>(StringComparer.Ordinal);

        // The standing orders are rolled as well and filed with the posting.
        var notices = Draw(placed, board, number, rolls, spots);

        // Standing orders are filed in 'rolls' but never added to the notices. StateFor adds them
        // to every view of the board.
        foreach (var quest in JobsOf(placed.NpcId)
            .Where(q => q.Job.Standing && q.Roll != null && LandOpen(Land(q))))
        {
            var rolled = Roll(placed, board, number, quest, spots);

            if (rolled != null)
            {
                rolls[quest.Envelope.Id.ToString()] = rolled.ToJson();
            }
        }

        // A posting holding a made-up roll can change the hunt targets, so Tick will raise
        // MadeUpTargetsChanged.
        if (rolls.Values.Any(r =>
        {
            var v = JobRolled.Parse(r);

            return v != null && IsMadeUp(v);
        }))
        {
            _targetsChanged = true;
        }

        var posting = new JobPosting
        {
            PlacedId = placed.Id,
            Number = number,
            Due = due,
            PostedMs = _clock(),
            Notices = notices,
            Rolls = rolls
        };

        // A false result means another server saved this posting first. Dropping the cached copy
        // and reading the store returns that server's posting, and this may be null.
        if (!_store.SaveJobPosting(posting))
        {
            // Another server has put it up: what we hold next to it is theirs,
            // and wrong. What is there is what this board says.
            _latest.Remove(placed.Id);

            return Latest(placed.Id);
        }

        _latest[placed.Id] = posting;

        _log.Info("ALIVE jobs: " + placed.Name + " (" + placed.NpcId + ") put up posting " + number.ToString(CultureInfo.InvariantCulture)
            + ": " + (notices.Count == 0 ? "nothing to post (" + WhyNothing(placed, board) + ")"
                : string.Join(", ", notices.Select(d => rolls.TryGetValue(d, out var r)
                    ? d + " (" + Short(JobRolled.Parse(r)) + ")" : d))) + ".");

        return posting;
    }

    // ------------------------------------------------------------------ Views

    /// <summary>
    /// Why nothing would be put up on this board just now. Empty when the
    /// placed id is not a board.
    /// </summary>
    public string WhyNothing(long placedId)
    {
        var placed = Boards().FirstOrDefault(o => o.Id == placedId);
        var board = placed == null ? null : BoardOf(placed);

        return placed == null || board == null ? string.Empty : WhyNothing(placed, board);
    }

    private string WhyNothing(ObjectRecord placed, NpcBoard board)
    {
        var reasons = new List<string>();

        var jobs = JobsOf(placed.NpcId).ToList();

        if (jobs.Count == 0)
        {
            reasons.Add("No job names this board.");
        }
        else if (jobs.All(q => q.Job.Standing))
        {
            reasons.Add("Its own jobs are all standing orders, which are up all the time.");
        }
        else if (!jobs.Any(q => !q.Job.Standing && LandOpen(Land(q))))
        {
            reasons.Add("Its own jobs are for lands this world has not opened yet.");
        }
        else
        {
            reasons.Add("Its own job templates have nothing they can roll here.");
        }

        if (!board.UsesPool)
        {
            reasons.Add("It does not use the job pool.");
        }
        else if (Pool == null)
        {
            reasons.Add("The job pool is not running.");
        }
        else
        {
            var why = Pool.WhyNot(placed, board, null);

            reasons.Add(why.Length > 0 ? why : "The job pool made nothing up for it.");
        }

        return string.Join(" ", reasons);
    }

    private List<string> Draw(ObjectRecord placed, NpcBoard board, long number,
        Dictionary<string, string> rolls, Spots spots)
    {
        var rolled = new Dictionary<string, JobRolled>(StringComparer.Ordinal);

        // This Where rolls each template and files what it made in 'rolled' while it filters.
        // ToList runs it exactly once, here, before the picks below read 'rolled'. A template with
        // a roll stays a candidate only when the roll made something.
        var quests = JobsOf(placed.NpcId)
            .Where(q => !q.Job.Standing && LandOpen(Land(q)))
            .Where(q =>
            {
                if (q.Roll == null)
                {
                    return true;
                }

                var made = Roll(placed, board, number, q, spots);

                if (made != null)
                {
                    rolled[q.Envelope.Id.ToString()] = made;
                }

                return made != null;
            })
            .ToList();

        // Jobs for the newest land this world has opened lean by the board's factor.
        var newest = NewestLand();

        // The checked multiply throws when weight times lean factor overflows int, rather than
        // wrapping. Example: weight 5 with a lean factor of 3 counts as 15 for a job in the newest
        // open land, and as 5 elsewhere.
        var candidates = quests.Select(q => (q, w: checked(q.Job.Weight * (LandIndex(Land(q)) == newest ? board.LeanFactor : 1)))).ToList();

        // The draw is seeded from the board's id and the posting number alone. Every server
        // therefore draws the same notices for the same posting, and drawing one posting again
        // gives the same list. The unchecked cast keeps only the low 32 bits of the mixed value.
        var rng = new Random(unchecked((int)((placed.Id * 73856093L) ^ (number * 19349663L))));

        var howMany = placed.Notices > 0 ? placed.Notices : board.Notices;

        // The pool's notices go up first, where this board uses it.
        var pool = board.UsesPool && placed.Land.Length > 0 ? Pool : null;

        JobPoolPosting? sofar = null;

        if (pool != null && pool.Ready)
        {
            sofar = new JobPoolPosting { Assigned = PoolQuests(placed, board, number, spots) };

            // The pool goes first. It is capped both by how many notices the board shows and by
            // the pool's own share for this board.
            FromPool(pool, placed, number, Math.Min(howMany, board.Pool.Notices), rng, sofar, rolls);
        }

        // The board's own picks build on whatever the pool has already put up.
        var notices = sofar?.Ids ?? new List<string>();

        // This is a weighted draw without replacement. Each pass picks one candidate with a chance
        // of its weight over the sum of the weights still left. That candidate is then removed,
        // whether it goes up or not.
        while (notices.Count < howMany && candidates.Count > 0)
        {
            var total = candidates.Sum(c => (long)c.w);

            // Example: weights 2, 3 and 5 give a total of 10. A pick of 4 becomes 2 after the
            // first candidate and -1 after the second, so index 1 is taken.
            var pick = (long)(rng.NextDouble() * total);

            var index = 0;

            // The loop stops one short of the end. The last candidate is taken whenever the pick
            // outlasts the others, and that includes the case where every weight left is zero.
            for (; index < candidates.Count - 1; index++)
            {
                pick -= candidates[index].w;

                if (pick < 0)
                {
                    break;
                }
            }

            var candidate = candidates[index];

            candidates.RemoveAt(index);

            var id = candidate.q.Envelope.Id.ToString();

            // A job the pool already put up is skipped here. It has still left the candidate list.
            if (notices.Contains(id))
            {
                continue;
            }

            notices.Add(id);

            if (rolled.TryGetValue(id, out var made))
            {
                rolls[id] = made.ToJson();

                // The board's own non-delivery targets are noted on the pool's running posting,
                // which the later fill is handed.
                if (sofar != null && !made.IsDeliver && made.Target.Length > 0)
                {
                    sofar.Targets.Add(made.Target);
                }
            }
        }

        // The pool fills whatever the board's own jobs left.
        if (pool != null && sofar != null && notices.Count < howMany)
        {
            FromPool(pool, placed, number, howMany - notices.Count, rng, sofar, rolls);
        }

        return notices;
    }

    /// <summary>
    /// Draws the pool's jobs onto the board, each one by the notices already on it.
    /// </summary>
    private static void FromPool(JobPool pool, ObjectRecord placed, long number,
        int slots, Random random, JobPoolPosting sofar, Dictionary<string, string> rolls)
    {
        foreach (var notice in pool.Draw(placed, number, slots, random, sofar))
        {
            if (notice.Rolled != null)
            {
                rolls[notice.QuestId] = notice.Rolled.ToJson();
            }
        }
    }

    /// <summary>
    /// The jobs the pool may draw for this board's land, with how likely each
    /// one is. In order, so the same one is asked for the same notice every time.
    /// </summary>
    private List<JobPoolQuest> PoolQuests(ObjectRecord placed, NpcBoard board, long number, Spots spots)
    {
        var quests = new List<JobPoolQuest>();

        if (_content.Current is not { } current)
        {
            return quests;
        }

        var candidates = current.Published.Values.Select(l => l.Definition)
            .OfType<QuestDefinition>()
            .Where(q => q.Job != null && q.Job.InPoolFor(placed.Land) && LandOpen(Land(q)))
            .OrderBy(q => q.Envelope.Id.ToString(), StringComparer.Ordinal);

        foreach (var quest in candidates)
        {
            if (quest.Job!.Standing && quest.Job.Boards.Any(b => string.Equals(
                b.ToString(), placed.NpcId, StringComparison.Ordinal)))
            {
                // A standing order of this board is up on it already.
                continue;
            }

            JobRolled? rolled = null;

            if (quest.Roll != null)
            {
                rolled = Roll(placed, board, number, quest, spots, placed.Land);

                if (rolled == null)
                {
                    // Nothing it can ask for left here.
                    continue;
                }
            }

            quests.Add(new JobPoolQuest
            {
                QuestId = quest.Envelope.Id.ToString(),

                Weight = quest.Job.Weight,

                Rolled = rolled
            });
        }

        return quests;
    }

    private long? DueNow(NpcBoard board)
    {
        if (string.Equals(board.Every, "real_day", StringComparison.Ordinal))
        {
            // The local day is shifted back by board.Hour, so the day turns at that hour. With
            // Hour 6, 05:30 still counts as the day before. The result is whole days since 1970,
            // in the server's local time zone.
            var now = DateTimeOffset.FromUnixTimeMilliseconds(_clock()).ToLocalTime().DateTime;

            var today = now.AddHours(-board.Hour).Date;

            return (long)(today - new DateTime(1970, 1, 1)).TotalDays;
        }

        var morning = MorningNow();

        // Example: with Days 3, morning 7 falls in period 2, which mornings 6 to 8 share. Math.Max
        // guards against Days of zero or less. While no morning is known the result is null, and
        // nothing is due.
        return morning == null ? null : morning.Value / Math.Max(1, board.Days);
    }

    /// <summary>
    /// The game's own morning, when it says; the last one read is kept for
    /// when it does not.
    /// </summary>
    private long? MorningNow()
    {
        var morning = Morning?.Invoke();

        if (morning != null)
        {
            _lastMorning = morning.Value;
        }

        return morning;
    }

    private JobPosting? Latest(long placedId)
    {
        // Postings are cached per board after the first store read. TakenDown and a lost save both
        // drop the entry.
        if (_latest.TryGetValue(placedId, out var hit))
        {
            return hit;
        }

        var posting = _store.LatestJobPosting(placedId);

        if (posting != null)
        {
            _latest[placedId] = posting;

            // A posting first read from the store that holds a made-up roll counts as a target
            // change.
            if (posting.Rolls.Values.Any(json =>
            {
                var v = JobRolled.Parse(json);

                return v != null && IsMadeUp(v);
            }))
            {
                _targetsChanged = true;
            }
        }

        return posting;
    }

    /// <summary>
    /// Opens a board's card for a player.
    /// </summary>
    public BoardState? Open(string platformId, uint objectId, uint seq, out string refusal)
    {
        var placed = Placed(platformId, objectId, out var board, out refusal);

        if (placed == null || board == null)
        {
            return null;
        }

        return StateFor(platformId, placed, board, seq, string.Empty);
    }

    /// <summary>
    /// Takes a job from a posted notice. Returns the new state, or null with
    /// a reason when the post itself is wrong.
    /// </summary>
    public BoardState? Take(string platformId, uint objectId, string questId,
        uint seq, string correlation, out string refusal)
    {
        var placed = Placed(platformId, objectId, out var board, out refusal);

        if (placed == null || board == null)
        {
            return null;
        }

        var why = TakeOne(platformId, placed, board, questId ?? string.Empty, correlation);

        return StateFor(platformId, placed, board, seq, why);
    }

    /// <summary>
    /// Pays out a done job that is handed in at the board.
    /// </summary>
    public BoardState? Collect(string platformId, uint objectId, ulong instanceId,
        uint seq, string correlation, out string refusal)
    {
        var placed = Placed(platformId, objectId, out var board, out refusal);

        if (placed == null || board == null)
        {
            return null;
        }

        var jobRecord = instanceId == 0 || instanceId > long.MaxValue
            ? null : _store.QuestInstance((long)instanceId);

        string why = string.Empty;

        if (jobRecord == null || !string.Equals(jobRecord.PlatformId, platformId, StringComparison.Ordinal)
            || jobRecord.Job == null || jobRecord.Job.PlacedId != placed.Id)
        {
            why = "That is not one of your jobs from this board.";
        }
        else if (jobRecord.Job.HandIn.Length > 0)
        {
            why = "Hand that one in to " + NameOf(jobRecord.Job.HandIn) + ".";
        }
        else if (jobRecord.State != QuestState.ReadyToClaim)
        {
            why = jobRecord.State == QuestState.Complete ? "You were paid for that one already." : "That job is not done yet.";
        }
        else
        {
            // The key is built from the instance id alone, so every turn-in of one instance
            // carries the same key.
            var result = _quests.TurnIn(jobRecord.InstanceId,
                "turnin-" + jobRecord.InstanceId.ToString(CultureInfo.InvariantCulture), correlation);

            if (!result.Ok)
            {
                why = Sentence(result.Detail);
            }
        }

        return StateFor(platformId, placed, board, seq, why);
    }

    private string TakeOne(string platformId, ObjectRecord placed, NpcBoard board,
        string questId, string correlation)
    {
        var posting = CurrentPosting(placed, board);

        var quest = Quest(questId);

        // A notice can be taken in two cases. It is on the current posting, or it is a standing
        // order that names this board and whose land is open. Anything else reads as gone.
        if (quest?.Job == null || posting == null
            || (!posting.Notices.Contains(questId)
                && (!quest.Job.Standing
                    || !quest.Job.Boards.Any(b => string.Equals(b.ToString(), placed.NpcId, StringComparison.Ordinal))
                    || !LandOpen(Land(quest)))))
        {
            return "That notice is not up any more.";
        }

        // A player takes a notice at most once per posting. Once it is handed in, it stays closed
        // to them until the next posting.
        if (HandedInHere(platformId, questId, placed, posting))
        {
            return "That notice is not up any more.";
        }

        JobRolled? rolled = null;

        if (quest.Roll != null)
        {
            rolled = RollFor(placed, board, posting, quest);

            if (IsMadeUp(quest))
            {
                // A made-up job is refused when its roll makes no steps, or when its JSON is
                // longer than MostRolledCharacters.
                if (!JobRolls.MakesSteps(rolled) || rolled!.ToJson().Length > MostRolledCharacters)
                {
                    return CannotBeTaken;
                }
            }

            if (rolled == null)
            {
                return "That notice is not up any more.";
            }
        }

        // The same checks the board shows decide the take: held, done, gates, and the open limit.
        // The refusal is the note the player would see on the notice.
        var refused = NoticeFor(platformId, placed, board, posting, quest, OpenJobs(platformId));

        if (refused.State != BoardNoticeState.Available)
        {
            return refused.Note.Length > 0 ? refused.Note : "You cannot take that one now.";
        }

        // This is checked before the job starts. A parcel job is never started for a game that
        // cannot receive the parcel, or at a board that cannot grant one.
        if (rolled != null && rolled.HasParcel)
        {
            if (ReadsParcels?.Invoke(platformId) != true)
            {
                return "Carrying a parcel needs ALIVE 0.60 or later in your game.";
            }

            if (Grants == null)
            {
                return "This board cannot hand out parcels.";
            }
        }

        var handIn = HandInFor(quest, placed, rolled);

        var offer = _lifecycle.OfferFor(rolled == null ? quest
            : JobRolls.View(quest, rolled), platformId, active: true);

        var job = new JobTake
        {
            Board = placed.NpcId,

            PlacedId = placed.Id,

            Posting = posting.Number,

            BoardNpc = placed.HandIn,

            HandIn = handIn,

            Rolled = rolled?.ToJson() ?? string.Empty
        };

        // The job is stamped with the posting and with the board as it stands.
        var result = _quests.Start(new QuestOffer
        {
            PlatformId = offer.PlatformId, QuestId = offer.QuestId, DefinitionVersion = offer.DefinitionVersion, Policy = offer.Policy, Snapshot = offer.Snapshot, Objectives = offer.Objectives, DeadlineAfterAcceptMs = offer.DeadlineAfterAcceptMs, Clock = offer.Clock, HasTurnInNpc = handIn.Length > 0, Job = job

        }, correlation);

        if (!result.Ok)
        {
            return Sentence(result.Detail);
        }

        // The parcel is with the player once the job is taken.
        if (rolled != null && rolled.HasParcel && result.Instance != null)
        {
            GiveParcel(platformId, result.Instance.InstanceId, rolled, "taken");
        }

        // Only deliveries are tracked for distance carried.
        if (rolled != null && rolled.IsDeliver && result.Instance != null)
        {
            Travel?.Started(result.Instance.InstanceId);
        }

        _log.Info("ALIVE jobs: " + platformId + " took " + questId + (rolled == null ? string.Empty
            : " (" + Short(rolled) + ")") + " from " + placed.Name + " (posting " + posting.Number.ToString(CultureInfo.InvariantCulture) + ")"
            + (handIn.Length > 0 ? ", to hand in to " + handIn : ", to hand in at the board") + ".");

        return string.Empty;
    }

    private BoardState StateFor(string platformId, ObjectRecord placed, NpcBoard board,
        uint seq, string why)
    {
        var posting = CurrentPosting(placed, board);

        var rules = Rules();

        var open = OpenJobs(platformId);

        var notices = new List<BoardNotice>();

        var shown = new HashSet<string>(StringComparer.Ordinal);

        if (posting != null)
        {
            // Posted notices come first, then this board's standing orders in open lands. 'shown'
            // drops any id that appears twice.
            foreach (var id in posting.Notices
                .Concat(JobsOf(placed.NpcId).Where(q => q.Job.Standing && LandOpen(Land(q)))
                    .Select(q => q.Envelope.Id.ToString())))
            {
                var quest = Quest(id);

                if (quest?.Job == null || !shown.Add(id))
                {
                    continue;
                }

                // A notice handed in this posting is hidden, unless the player holds an open copy
                // of it.
                if (open.Any(i => string.Equals(i.QuestId, id, StringComparison.Ordinal))
                    || !HandedInHere(platformId, id, placed, posting))
                {
                    notices.Add(NoticeFor(platformId, placed, board, posting, quest, open));

                    // The posting and the standing orders together show at most 24 notices.
                    if (notices.Count >= 24)
                    {
                        break;
                    }
                }
            }
        }

        // Jobs taken from this board but no longer posted, in hand or handed in.
        foreach (var mine in open.Where(i =>
        {
            // A job taken here stays on the view after its notice has gone when it is handed in at
            // the board or carries a parcel. The view holds up to 32 notices in all.
            if (i.Job!.PlacedId == placed.Id)
            {
                return i.Job.HandIn.Length == 0 || Carries(i);
            }

            return false;
        }).Where(i => !shown.Contains(i.QuestId)))
        {
            var quest = Quest(mine.QuestId);

            // Shown even when the notice has gone: the job is still theirs to hand in here.
            if (quest?.Job != null && notices.Count < 32)
            {
                shown.Add(mine.QuestId);

                notices.Add(Mine(platformId, placed, board, quest, mine));
            }
        }

        // This falls back to the last morning read, which is 0 if none was ever read.
        var morning = MorningNow() ?? _lastMorning;

        // The window covers the last OverMornings game mornings. Example: morning 10 with
        // OverMornings 3 gives fromDawn 8, so mornings 8, 9 and 10 count. Jobs handed in on
        // morning 8 leave the window at the next dawn, and freeFromDawn reports how many.
        var fromDawn = morning - (rules.OverMornings - 1);

        var handed = _store.JobsHandedSince(platformId, fromDawn);

        var freeFromDawn = _store.JobsHandedOn(platformId, fromDawn);

        var foot = Foot(platformId, placed, board);

        // Parcel lines are sent only to games that read both parcels and board hand-ins.
        var readsParcels = ReadsParcels?.Invoke(platformId) == true && ReadsHandIns?.Invoke(platformId) == true;

        return new BoardState
        {
            InReplyToSeq = seq,

            ObjectId = (uint)Math.Min(uint.MaxValue, placed.Id),

            Title = WireText.Clip(_placements.Npc(placed.NpcId)?.Envelope.DisplayName ?? placed.Name, 64),

            Subtitle = WireText.Clip((placed.Label.Length > 0 ? placed.Label + " · " : string.Empty)
                + (placed.HandIn.Length > 0 ? "Hand-ins: " + NameOf(placed.HandIn) : "Hand-ins at the board"), 128),

            Posting = (uint)Math.Min(uint.MaxValue, posting?.Number ?? 0),

            Next = WireText.Clip(NextWords(board), 128),

            Jobs = WireText.Clip("Your jobs: " + open.Count.ToString(CultureInfo.InvariantCulture)
                + " of " + rules.MostOpen.ToString(CultureInfo.InvariantCulture), 128),

            Handed = WireText.Clip("Handed in: " + handed.ToString(CultureInfo.InvariantCulture)
                + " of " + rules.MostHandedIn.ToString(CultureInfo.InvariantCulture)
                + (freeFromDawn > 0 ? " (" + freeFromDawn.ToString(CultureInfo.InvariantCulture) + " free up at dawn)" : string.Empty), 128),

            Reputation = WireText.Clip(foot, 256),

            WhyNot = WireText.Clip(why, 256),

            Notices = notices,

            WithHandIns = ReadsHandIns?.Invoke(platformId) == true,

            HandIns = notices.Select(n => HandInWords(platformId, placed, n)).ToList(),

            WithParcels = readsParcels,

            Given = !readsParcels ? Array.Empty<string>()
                : notices.Select(n => GivenWords(placed, board, posting, n)).ToList(),

            Parcels = !readsParcels ? Array.Empty<string>()
                : notices.Select(n => ParcelWords(placed, n, open)).ToList()
        };
    }

    /// <summary>
    /// What a job in hand asks to be handed in at this board, for a notice
    /// that is the player's own. Empty when there is nothing to hand in here.
    /// </summary>
    private string HandInWords(string platformId, ObjectRecord placed,
        BoardNotice notice)
    {
        if (notice.InstanceId == 0 || notice.State != BoardNoticeState.Mine
            || Objectives == null)
        {
            return string.Empty;
        }

        var delivery = Objectives.DeliveriesAtBoard(platformId, placed.Id)
            .FirstOrDefault(d => (ulong)d.InstanceId == notice.InstanceId);

        return delivery == null
            ? string.Empty
            : WireText.Clip("Hand in [[" + delivery.Item + "]] ×"
                + delivery.Count.ToString(CultureInfo.InvariantCulture), 128);
    }

    /// <summary>
    /// One posted notice as this player sees it.
    /// </summary>
    private BoardNotice NoticeFor(string platformId, ObjectRecord placed, NpcBoard board,
        JobPosting posting, QuestDefinition quest, IReadOnlyList<QuestInstanceRecord> open)
    {
        var questId = quest.Envelope.Id.ToString();

        // Their own copy comes first: a job they hold is shown as theirs.
        var copy = open.FirstOrDefault(i => string.Equals(i.QuestId, questId, StringComparison.Ordinal));

        if (copy != null)
        {
            return Mine(platformId, placed, board, quest, copy);
        }

        var rolled = quest.Roll != null ? RollFor(placed, board, posting, quest) : null;

        var handIn = HandInFor(quest, placed, rolled);

        var state = BoardNoticeState.Available;

        var refusal = string.Empty;

        var rules = Rules();

        // The checks run in order, and the first that fails sets the state. The order is: done
        // this posting, gates, the open limit, an unusable made-up roll, then a roll that made
        // nothing.
        if (OverHere(platformId, questId, placed, posting, OverStates))
        {
            state = BoardNoticeState.Done;

            refusal = "Done this posting.";
        }
        else if (!_gates.CanStart(quest, platformId, out var failed, out var prerequisite))
        {
            state = BoardNoticeState.Locked;

            // A job's own hint stands in for a missing prerequisite.
            var own = quest.Settings.TryGetValue("prerequisite_hint", out var h) && h is string text ? text.Trim() : string.Empty;

            // The job's own hint replaces the failure text only when the failing gate is a
            // prerequisite.
            refusal = prerequisite && own.Length > 0 ? own : Sentence(failed);
        }
        else if (open.Count >= rules.MostOpen)
        {
            state = BoardNoticeState.TooMany;

            refusal = "You have " + rules.MostOpen.ToString(CultureInfo.InvariantCulture) + " jobs already.";
        }
        else if (IsMadeUp(quest) && (!JobRolls.MakesSteps(rolled)
            || rolled!.ToJson().Length > MostRolledCharacters))
        {
            state = BoardNoticeState.Locked;

            refusal = CannotBeTaken;
        }
        else if (quest.Roll != null && rolled == null)
        {
            state = BoardNoticeState.Locked;

            refusal = "There is nothing to send you after just now.";
        }

        return Notice(platformId, quest, board, handIn, state, refusal, instanceId: 0, rolled, placed);
    }

    /// <summary>
    /// One job in hand, on the board it was taken from or another.
    /// </summary>
    private BoardNotice Mine(string platformId, ObjectRecord placed, NpcBoard board,
        QuestDefinition quest, QuestInstanceRecord mine)
    {
        var ready = mine.State == QuestState.ReadyToClaim;

        // ReadyHere applies only to a job that is done and handed in at this same board. A job
        // handed to an NPC, or taken from another board, shows as Mine.
        var here = mine.Job!.HandIn.Length == 0 && mine.Job.PlacedId == placed.Id;

        var state = ready && here ? BoardNoticeState.ReadyHere : BoardNoticeState.Mine;

        var note = string.Empty;

        if (ready)
        {
            note = here
                ? "Done. Collect your pay here."
                : "Done. Hand it in to " + NameOf(mine.Job.HandIn) + ".";
        }
        else
        {
            note = mine.Job.PlacedId == placed.Id ? "Taken by you." : "You have this job, from another board.";
        }

        return Notice(platformId, quest, board, mine.Job.HandIn, state, note,
            (ulong)mine.InstanceId, JobRolled.Parse(mine.Job.Rolled), placed);
    }

    /// <summary>
    /// What a job in hand says it is about and what it pays.
    /// </summary>
    public string NoticeOf(QuestInstanceRecord instance, QuestDefinition quest)
    {
        if (instance?.Job == null || quest?.Job == null)
        {
            return string.Empty;
        }

        var rolled = quest.Roll == null ? null : JobRolled.Parse(instance.Job.Rolled);

        // A delivery that pays by distance shows what it was posted at.
        var pay = Varies(rolled) ? Posted(quest, instance, quest.Rewards) : Adjust(quest, instance, quest.Rewards);

        return NoticeWords(instance.PlatformId, quest, instance.Job.HandIn, rolled, UpToFor(rolled, pay) + MoneyWords(pay, rolled), PlacedOf(instance.Job.PlacedId));
    }

    /// <summary>
    /// The current step, in the player's words, for what a job's holders see.
    /// Empty when the job is not rolled.
    /// </summary>
    public string StepOf(QuestInstanceRecord instance, string objectiveId)
    {
        var rolled = instance?.Job == null ? null : JobRolled.Parse(instance.Job.Rolled);

        return rolled == null ? string.Empty : JobRolls.StepWords(rolled, objectiveId ?? string.Empty, Thing, NameOf,
            instance!.Job!.HandIn.Length > 0 ? NameOf(instance.Job.HandIn) : string.Empty);
    }

    private string NoticeWords(string platformId, QuestDefinition quest, string handIn,
        JobRolled? rolled, string pay, ObjectRecord? placed = null)
    {
        string words;

        if (rolled != null && quest.Roll != null)
        {
            words = JobRolls.Fill(rolled, Thing, NameOf, LandName, pay);
        }
        else if (quest.Job!.Notice.Length > 0)
        {
            words = quest.Job.Notice;
        }
        else
        {
            words = Setting(quest, "summary");
        }

        words = words.Replace("%handin%", handIn.Length > 0 ? NameOf(handIn) : "the board");

        words = ReputationWords(platformId, words, handIn, PlacesAt(placed));

        return Words?.Invoke(platformId, words) ?? words;
    }

    /// <summary>
    /// Switches a notice's tokens for this player's reputation, and where it is
    /// taken from. Only for a player the words are being written for.
    /// </summary>
    private string ReputationWords(string platformId, string words, string handIn,
        IReadOnlyList<AliveId> places)
    {
        if (!words.Contains('%', StringComparison.Ordinal))
        {
            return words;
        }

        var place = places.Count > 0 ? places[0].ToString() : string.Empty;

        // An empty platform id comes from admin previews. The reputation tokens then become empty
        // instead of a standing.
        var known = platformId.Length > 0;

        return words
            .Replace("%reputation%", known && handIn.Length > 0
                ? _store.Relationship(platformId, handIn).ToString(CultureInfo.InvariantCulture) : string.Empty)
            .Replace("%placereputation%", known && place.Length > 0
                ? _store.Relationship(platformId, place).ToString(CultureInfo.InvariantCulture) : string.Empty)
            .Replace("%place%", place.Length > 0 ? NameOf(place) : string.Empty);
    }

    private BoardNotice Notice(string platformId, QuestDefinition quest, NpcBoard board,
        string handIn, BoardNoticeState state, string note, ulong instanceId, JobRolled? rolled,
        ObjectRecord? placed = null)
    {
        var npc = AliveId.TryParse(handIn, out var parsed, out _) ? (AliveId?)parsed : null;

        var places = PlacesAt(placed);

        var rise = Rise(platformId, board, handIn, places);

        // The shown pay is the rolled pay, then the board's rise for this player, then the places
        // where the board stands.
        var shown = JobPay.Adjust(
            JobRolls.Pay(quest.Rewards, quest.Roll == null ? null : rolled), npc, board, rise, places);

        var uptoOf = UpToFor(quest.Roll == null ? null : rolled, shown);

        // The distance line takes the note only on an available notice that has nothing else to
        // say.
        if (uptoOf.Length > 0 && state == BoardNoticeState.Available && note.Length == 0)
        {
            note = PaysForDistance;
        }

        // A made-up job says what reputation adds to its pay.
        if (note.Length == 0 && state == BoardNoticeState.Available
            && quest.Roll != null && rolled != null && rolled.IsMadeUp)
        {
            note = PerPointLine(placed, board, handIn, places);
        }

        var words = NoticeWords(platformId, quest, handIn, quest.Roll == null ? null : rolled, uptoOf + MoneyWords(shown, quest.Roll == null ? null : rolled), placed);

        var kind = rolled != null && rolled.Land.Length > 0 ? rolled.Land : Land(quest);

        var difficulty = Setting(quest, "difficulty");

        var kindWords = LandName(kind.Length > 0 ? kind : "Anywhere")
            + (difficulty.Length > 0 ? " · " + difficulty : string.Empty);

        var handIns = handIn.Length > 0 ? "Hand in to " + NameOf(handIn) : "Collect the pay at the board";

        if (rolled != null && rolled.IsDeliver)
        {
            handIns = "Deliver to " + NameOf(rolled.Target) + " · " + JobRolls.DistanceWords(rolled.Distance);
        }

        return new BoardNotice
        {
            QuestId = WireText.Clip(quest.Envelope.Id.ToString(), 128),

            Words = WireText.Clip(words, 512),

            Kind = WireText.Clip(kindWords, 64),

            Pay = WireText.Clip(uptoOf + PayWords(shown, rise), 256),

            HandIn = WireText.Clip(handIns, 128),

            State = state,

            Note = WireText.Clip(note, 256),

            Standing = quest.Job!.Standing,

            InstanceId = instanceId
        };
    }

    /// <summary>
    /// Gives a job up and puts its notice back on the board. Done through the
    /// engine, like every other route out of a job.
    /// </summary>
    public ErrorCode? GiveUp(string platformId, ulong instanceId, string correlation, out string why)
    {
        why = string.Empty;

        // An id of 0, or one above long.MaxValue, cannot name a record, so it reads as not theirs.
        var record = instanceId == 0 || instanceId > long.MaxValue
            ? null : _store.QuestInstance((long)instanceId);

        if (record == null || !string.Equals(record.PlatformId, platformId, StringComparison.Ordinal))
        {
            why = NotYourJob;

            return ErrorCode.UnknownQuest;
        }

        if (record.Job == null)
        {
            why = OnlyJobs;

            return ErrorCode.InvalidArgument;
        }

        if (!record.IsOpen)
        {
            why = JobOver;

            return ErrorCode.WrongState;
        }

        // This goes through the engine. OnMoved then sees GaveUp and asks for any parcel back.
        var result = _quests.Abandon(record.InstanceId, correlation ?? string.Empty, GaveUp);

        if (!result.Ok)
        {
            why = Sentence(result.Detail);

            return ErrorCode.WrongState;
        }

        _log.Info("ALIVE jobs: " + platformId + " gave up " + record.QuestId + " (#" + record.InstanceId.ToString(CultureInfo.InvariantCulture) + "); its notice is open to them again.");

        return null;
    }

    /// <summary>
    /// Gives a job up at a board and re-reads that board.
    /// </summary>
    public BoardState? GiveUpAt(string platformId, uint objectId, ulong instanceId,
        uint seq, string correlation, out string refusal)
    {
        var placed = Placed(platformId, objectId, out var board, out refusal);

        if (placed == null || board == null)
        {
            return null;
        }

        GiveUp(platformId, instanceId, correlation, out var why);

        return StateFor(platformId, placed, board, seq, why);
    }

    /// <summary>
    /// Whether the delivery coin line already says what was paid.
    /// </summary>
    public bool SaysOwnPay(QuestDefinition quest, QuestInstanceRecord instance, QuestRewards rewards)
    {
        var coin = DeliveryCoinOf(quest, instance, rewards);

        return coin != null && coin.Value.Value.StartsWith("Paid ", StringComparison.Ordinal);
    }

    private bool HandedInHere(string platformId, string questId, ObjectRecord placed,
        JobPosting posting) => OverHere(platformId, questId, placed, posting, HandedStates);

    private bool OverHere(string platformId, string questId, ObjectRecord placed,
        JobPosting posting, QuestState[] states)
    {
        // A viewer with no platform id has done nothing at this board.
        if (platformId.Length == 0)
        {
            return false;
        }

        // Only 20 records of this quest in these states are read.
        var handed = _store.SearchQuestInstances(new QuestInstanceQuery
        {
            PlatformId = platformId,
            QuestId = questId,
            States = states,
            Limit = 20
        });

        // Records are matched on board and posting number. The same quest handed in on an earlier
        // posting does not count.
        return handed.Any(i => i.Job != null
            && i.Job.PlacedId == placed.Id && i.Job.Posting == posting.Number);
    }

    /// <summary>
    /// Why a handed-in job is waiting rather than being paid, or null when it
    /// would be paid now.
    /// </summary>
    public string? Held(QuestInstanceRecord instance)
    {
        if (instance?.Job == null)
        {
            return null;
        }

        var rules = Rules();

        var morning = MorningNow() ?? _lastMorning;

        var handed = _store.JobsHandedSince(instance.PlatformId, morning - (rules.OverMornings - 1));

        // Example: with MostHandedIn 5 and five jobs handed in within the window, the sixth is
        // held. It is paid once dawn drops the oldest morning out of the window.
        if (handed < rules.MostHandedIn)
        {
            return null;
        }

        return "You have handed in " + handed.ToString(CultureInfo.InvariantCulture) + " jobs over the last "
            + (rules.OverMornings == 1 ? "game day" : rules.OverMornings.ToString(CultureInfo.InvariantCulture) + " game mornings")
            + ". This one waits until dawn frees a place; it is not lost.";
    }

    /// <summary>
    /// The rewards a job's pay becomes: the rolled pay, with the board's rise
    /// and a made-up job's reputation coin.
    /// </summary>
    public QuestRewards Adjust(QuestDefinition quest, QuestInstanceRecord instance,
        QuestRewards rewards)
    {
        if (instance?.Job == null || rewards == null)
        {
            // Rewards are returned unchanged when there is no job record or no rewards.
            return rewards!;
        }

        var board = _placements.Npc(instance.Job.Board)?.Board;

        JobRolled? rolled = null;

        if (quest?.Roll != null)
        {
            rolled = JobRolled.Parse(instance.Job.Rolled);

            // This is the rolled pay, with the distance carried added unless the pay is being read
            // as posted.
            rewards = JobRolls.Pay(rewards, rolled, CarriedFor(instance, rolled));
        }

        AliveId? handInId = AliveId.TryParse(instance.Job.HandIn, out var hand, out _) ? hand : null;

        var placed = PlacedOf(instance.Job.PlacedId);

        var places = PlacesAt(placed);

        // Problems are reported only while the job is open or just done.
        if (instance.IsOpen
            || (instance.CompletedMs != null && _clock() - instance.CompletedMs.Value < StandInSaidMs))
        {
            SayStandIns(placed?.Name ?? NameOf(instance.Job.Board), rewards, board, handInId, places);
        }

        // The board's rise and places are applied first. A made-up job's reputation coin is added
        // after them.
        rewards = JobPay.Adjust(rewards, handInId, board, Rise(instance.PlatformId, board, instance.Job.HandIn, places), places);

        if (rolled == null || !rolled.IsMadeUp)
        {
            return rewards;
        }

        return JobRolls.WithCoin(rewards, JobRoll.Coin, PerPointCoin(instance.PlatformId, placed, board, instance.Job.HandIn, places, out _));
    }

    /// <summary>
    /// What a made-up job's extra coin comes to now, and whose standing it is
    /// done on; zero and empty when there is nothing to add.
    /// </summary>
    private long PerPointCoin(string platformId, ObjectRecord? placed, NpcBoard? board,
        string handIn, IReadOnlyList<AliveId> places, out string whose)
    {
        whose = string.Empty;

        var every = JobPool.PayOf(placed, board).CoinPerReputation;

        if (every == null)
        {
            return 0;
        }

        whose = Whose(every.With, handIn, places);

        // The result is zero when the setting names no one or there is no player.
        return whose.Length == 0 || string.IsNullOrEmpty(platformId)
            ? 0
            : every.CoinAt(_store.Relationship(platformId, whose));
    }

    private string PerPointLine(ObjectRecord? placed, NpcBoard board, string handIn,
        IReadOnlyList<AliveId> places)
    {
        var every = JobPool.PayOf(placed, board).CoinPerReputation;

        if (every == null)
        {
            return string.Empty;
        }

        var whose = Whose(every.With, handIn, places);

        return whose.Length == 0 ? string.Empty
            : "More with reputation: +" + CoinWords(JobRoll.Coin, every.Coin) + " for every "
            + (every.Per == 1 ? "point" : every.Per.ToString(CultureInfo.InvariantCulture) + " points")
            + " with " + NameOf(whose) + ", up to " + every.Most.ToString(CultureInfo.InvariantCulture) + ".";
    }

    /// <summary>
    /// What a job's coin comes to, in the money it pays: a delivery's by
    /// distance, else a made-up job's reputation coin. Null when there is
    /// nothing more to say.
    /// </summary>
    public KeyValuePair<AliveId, string>? CoinWordsOf(QuestDefinition quest,
        QuestInstanceRecord instance, QuestRewards rewards)
    {
        var delivery = DeliveryCoinOf(quest, instance, rewards);

        // Delivery coin words take precedence. Made-up coin words are only tried for a rolled job
        // with no delivery words.
        if (delivery != null || quest?.Roll == null || instance?.Job == null || rewards == null)
        {
            return delivery;
        }

        var rolled = JobRolled.Parse(instance.Job.Rolled);

        if (rolled == null || !rolled.IsMadeUp)
        {
            return null;
        }

        var settled = instance.State == QuestState.Complete
            || instance.State == QuestState.TurnedIn;

        // Nothing is said for a job that ended other than by completing.
        if (!settled && !instance.IsOpen)
        {
            return null;
        }

        var placed = PlacedOf(instance.Job.PlacedId);

        var per = PerPointCoin(instance.PlatformId, placed, _placements.Npc(
            instance.Job.Board)?.Board, instance.Job.HandIn, PlacesAt(placed), out var whose);

        if (per <= 0)
        {
            return null;
        }

        var paid = CoinIn(Adjust(quest, instance, rewards), JobRoll.Coin);

        // This is the pay without the reputation coin. Example: 30 paid with 8 per point reads
        // "Paid 30 …: 22, and 8 for your reputation".
        var basic = paid - per;

        var withRep = per.ToString(CultureInfo.InvariantCulture);

        var words = settled
            ? (basic > 0
                ? "Paid " + CoinWords(JobRoll.Coin, paid) + ": " + basic.ToString(CultureInfo.InvariantCulture) + ", and " + withRep + " for your reputation with " + NameOf(whose) + "."
                : "Paid " + CoinWords(JobRoll.Coin, paid) + " for your reputation with " + NameOf(whose) + ".")
            : (basic > 0
                ? CoinWords(JobRoll.Coin, basic) + ", +" + withRep + " for reputation as it stands"
                : "+" + CoinWords(JobRoll.Coin, per) + " for reputation as it stands");

        return new KeyValuePair<AliveId, string>(JobRoll.Coin, words);
    }

    /// <summary>
    /// What is said at the hand-in of a made-up job, picked once per job from
    /// the pool's words for its kind. Null when the job was not made up, or its
    /// kind has no words.
    /// </summary>
    public TurnInTalk? TalkOf(QuestInstanceRecord instance)
    {
        if (instance?.Job == null || !MadeUpIds.IsMadeUp(instance.QuestId))
        {
            return null;
        }

        var rolled = JobRolled.Parse(instance.Job.Rolled);

        if (rolled == null || !rolled.IsMadeUp)
        {
            return null;
        }

        var poolRules = PoolRules();

        var board = _placements.Npc(instance.Job.Board)?.Board;

        var kind = JobPoolWords.KindOf(rolled.Kind);

        var own = poolRules.OwnWords(kind, rolled.Target, rolled.Land);

        var asks = JobPoolWords.HandInFor(poolRules, board?.Pool, kind, own);

        var thanks = JobPoolWords.ThanksFor(poolRules, board?.Pool, kind, own);

        if (asks.Count == 0 && thanks.Count == 0)
        {
            return null;
        }

        // The generator is seeded with the instance id, so one job picks the same lines every
        // time. The ask is drawn before the thanks, and swapping the two draws changes both picks.
        var random = new Random(unchecked((int)instance.InstanceId));

        var ask = asks.Count == 0 ? string.Empty
            : TalkWords(rolled, asks[random.Next(asks.Count)], instance.Job.HandIn);

        var reply = thanks.Count == 0 ? string.Empty
            : TalkWords(rolled, thanks[random.Next(thanks.Count)], instance.Job.HandIn);

        return new TurnInTalk
        {
            Ask = ask,

            Reply = reply.Length == 0 ? null : new TalkReply { Say = reply }
        };
    }

    /// <summary>
    /// A phrase filled in for the job it was rolled for.
    /// </summary>
    private string TalkWords(JobRolled rolled, string words, string handIn) =>
        JobRolls.Fill(rolled, words, Thing, NameOf, LandName, null)
            .Replace("%handin%", handIn.Length > 0 ? NameOf(handIn) : "the board");

    /// <summary>
    /// The pool's own rules, for the words a job's talk is taken from.
    /// </summary>
    private JobPoolRules PoolRules()
    {
        if (_content.Current?.Published.TryGetValue(EconomyId, out var loaded) == true
            && loaded.Definition is EconomyDefinition economy)
        {
            return economy.JobPool;
        }

        return JobPoolRules.Default;
    }

    /// <summary>
    /// The job pool's lines about an NPC whose board uses it.
    /// </summary>
    public IEnumerable<string> PoolLines(NpcDefinition? npc)
    {
        return Pool is { } pool && npc?.Board is { UsesPool: true }
            ? pool.WorldLines(npc, BoardRecords())
            : Enumerable.Empty<string>();
    }

    /// <summary>
    /// What the pool would make up for a board just now, for an admin to check,
    /// rolled with the seed given. Null with a reason when nothing can be.
    /// </summary>
    public JobPreview? PreviewMadeUp(long placedId, int seed, out string refusal) =>
        PreviewMadeUp(placedId, seed, (JobPoolRules?)null, null, out refusal);

    /// <summary>
    /// The same, under unsaved settings, with a 'taken' list standing in for
    /// the jobs a player already carries.
    /// </summary>
    public JobPreview? PreviewMadeUp(long placedId, int seed, JobPoolRules? rules,
        ICollection<string>? taken, out string refusal)
    {
        refusal = string.Empty;

        var placed = Boards().FirstOrDefault(o => o.Id == placedId);
        var board = placed == null ? null : BoardOf(placed);
        var pool = Pool;

        if (placed == null || board == null || pool == null)
        {
            refusal = "that is not a job board in this world";

            return null;
        }

        refusal = pool.WhyNot(placed, board, rules);

        var made = refusal.Length > 0 ? null : pool.MakeUp(placed, board, new Random(seed), taken, rules);

        if (made == null)
        {
            if (refusal.Length == 0)
            {
                refusal = "nothing can be made up there";
            }

            return null;
        }

        var quest = JobRolls.MadeUp(MadeUpIds.Make(placed.Id, 0, 0));

        var handIn = HandInFor(quest, placed, made);

        var place = AliveId.TryParse(handIn, out var hand, out _) ? (AliveId?)hand : null;

        var reachedPlaces = PlacesAt(placed);

        // A rise of 0 is used because a preview has no player whose reputation counts.
        var shown = JobPay.Adjust(JobRolls.Pay(quest.Rewards, made), place, board, 0, reachedPlaces);

        return new JobPreview
        {
            Rolled = made,

            Title = made.Title,

            Words = NoticeWords(string.Empty, quest, handIn, made, MoneyWords(shown, made), placed),

            Step = PreviewSteps(made, handIn),

            HandIn = handIn.Length > 0 ? "Hand in to " + NameOf(handIn) : "Collect the pay at the board",

            Pay = PayWords(shown, 0),

            Note = PerPointLine(placed, board, handIn, reachedPlaces)
        };
    }

    /// <summary>
    /// How far a delivery that pays by distance has been carried, for its holder.
    /// Empty once it is delivered, or when it does not vary.
    /// </summary>
    public string CarriedOf(QuestInstanceRecord? instance)
    {
        var travel = Travel;

        if (travel == null || instance?.Job == null || !instance.IsOpen)
        {
            return string.Empty;
        }

        var rolled = JobRolled.Parse(instance.Job.Rolled);

        if (rolled == null || !Varies(rolled) || Delivered(instance) || travel.Done(instance.InstanceId))
        {
            return string.Empty;
        }

        return "Carried " + JobRolls.PaidMetres(rolled, travel.Carried(instance.InstanceId)).ToString(CultureInfo.InvariantCulture)
            + " m of " + Math.Max(0, rolled.Distance).ToString(CultureInfo.InvariantCulture) + " m";
    }

    /// <summary>
    /// The current steps in words, for the preview.
    /// </summary>
    private string PreviewSteps(JobRolled rolled, string handIn)
    {
        var ask = handIn.Length > 0 ? NameOf(handIn) : string.Empty;

        var first = JobRolls.StepWords(rolled, "job", Thing, NameOf, ask);

        if (!rolled.IsHuntAndBring)
        {
            return first;
        }

        return first + " · " + JobRolls.StepWords(rolled, "job_bring", Thing, NameOf, ask);
    }

    /// <summary>
    /// Where the rolled job is handed in. A delivery is made to its target;
    /// otherwise to the template's hand-in, else the board's own.
    /// </summary>
    private static string HandInFor(QuestDefinition quest, ObjectRecord placed, JobRolled? rolled)
    {
        return rolled is { IsDeliver: true } ? rolled.Target : (quest.Job?.HandIn?.ToString() ?? placed.HandIn);
    }

    /// <summary>
    /// This is the seed for one template's roll. The board's id and posting number are mixed as in
    /// Draw, then xored with a hash of the quest id built one character at a time. Two templates on
    /// one posting roll apart, and each rolls the same on every server and on every re-roll.
    /// </summary>
    private static int Seed(long placedId, long number, string questId)
    {
        unchecked
        {
            var hash = 2166136261u;

            foreach (var c in questId)
            {
                hash ^= c;

                hash *= 16777619;
            }

            return (int)((placedId * 73856093L) ^ (number * 19349663L) ^ hash);
        }
    }

    private static string Short(JobRolled? rolled)
    {
        if (rolled == null)
        {
            return "nothing rolled";
        }

        return rolled.IsDeliver
            ? "to " + rolled.Target + (rolled.HasParcel ? ", " + rolled.Parcel + " ×" + rolled.ParcelCount.ToString(CultureInfo.InvariantCulture) : ", a sealed message") + ", " + rolled.Distance.ToString(CultureInfo.InvariantCulture) + " m, " + rolled.Coin.ToString(CultureInfo.InvariantCulture)
            : rolled.Target + " ×" + rolled.Count.ToString(CultureInfo.InvariantCulture) + ", " + rolled.Coin.ToString(CultureInfo.InvariantCulture);
    }

    private string Thing(string prefab)
    {
        // Failures in the host's lookup are caught, and the prefab id is used instead.
        var name = Safe(() => ThingName?.Invoke(prefab));

        return string.IsNullOrWhiteSpace(name) ? prefab : name!;
    }

    private static string LandName(string land)
    {
        var at = Array.IndexOf(Lands, land);

        return at < 0 ? land : LandNames[at];
    }

    private string MoneyWords(QuestRewards r, JobRolled? rolled = null)
    {
        var posted = _content.Current?.Published;

        var parts = new List<string>();

        foreach (var pair in r.Currency.Where(p => p.Value > 0))
        {
            parts.Add(pair.Value.ToString(CultureInfo.InvariantCulture) + " "
                + (posted?.TryGetValue(pair.Key, out var l) == true && l.Definition is CurrencyDefinition c
                    ? (pair.Value == 1 ? c.Envelope.DisplayName : c.PluralName) : pair.Key.Name ?? string.Empty));
        }

        // Items the roll pays as well.
        if (rolled != null)
        {
            foreach (var extra in rolled.PayItems)
            {
                parts.Add(extra.Count.ToString(CultureInfo.InvariantCulture) + " " + Thing(extra.Prefab));
            }
        }

        return parts.Count == 0 ? "a reward" : string.Join(" and ", parts);
    }

    private static string? Safe(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private string NameOf(string id)
    {
        var posted = _content.Current?.Published;

        if (posted != null && AliveId.TryParse(id, out var parsed, out _)
            && posted.TryGetValue(parsed, out var loaded) && loaded.Definition.Envelope.DisplayName.Length > 0)
        {
            return loaded.Definition.Envelope.DisplayName;
        }

        var place = _places.Place(id);

        if (place != null)
        {
            return place.Name;
        }

        // Without a name from content or places, the part after the first slash is used.
        var slash = id.IndexOf('/');

        return slash < 0 ? id : id.Substring(slash + 1);
    }

    /// <summary>
    /// What the notice says about when the board is next added to.
    /// </summary>
    private static string NextWords(NpcBoard board)
    {
        if (!string.Equals(board.Every, "real_day", StringComparison.Ordinal))
        {
            return board.Days == 1 ? "New notices each game morning"
                : "New notices every " + board.Days.ToString(CultureInfo.InvariantCulture) + " game mornings";
        }

        // The hour is padded to two digits, so Hour 6 reads "06:00".
        return "New notices each day at " + board.Hour.ToString("00", CultureInfo.InvariantCulture) + ":00";
    }

    private static string Setting(QuestDefinition quest, string name) =>
        quest.Settings.TryGetValue(name, out var v) && v is string s ? s.Trim() : string.Empty;

    private static string Land(QuestDefinition quest) => Setting(quest, "suggested_biome");

    private static int LandIndex(string land) => Array.IndexOf(Lands, land);

    /// <summary>
    /// True when this world has opened that land. A land not known, or
    /// with no key to tell, is open.
    /// </summary>
    private bool LandOpen(string land)
    {
        var at = LandIndex(land);

        // A WorldKey answer of null counts as closed. Only true opens a keyed land.
        return at < 0 || LandKeys[at] == null || WorldKey == null ? true : WorldKey(LandKeys[at]!) == true;
    }

    /// <summary>
    /// The index into Lands of the newest land this world has opened: what a board's lean favours.
    /// </summary>
    private int NewestLand()
    {
        // The highest index whose land is open wins. Index 0 is the result when no later land is
        // open.
        var newest = 0;

        for (var at = 1; at < Lands.Length; at++)
        {
            if (LandOpen(Lands[at]))
            {
                newest = at;
            }
        }

        return newest;
    }

    private static string Sentence(string? text)
    {
        text = (text ?? string.Empty).Trim();

        if (text.Length == 0)
        {
            return text;
        }

        text = char.ToUpperInvariant(text[0]) + text.Substring(1);

        return text.EndsWith('.') ? text : text + ".";
    }

    /// <summary>
    /// What a delivery that pays by distance says about its coin, in its
    /// currency. Null for a job that does not vary.
    /// </summary>
    public KeyValuePair<AliveId, string>? DeliveryCoinOf(QuestDefinition quest, QuestInstanceRecord instance,
        QuestRewards rewards)
    {
        if (Travel == null || quest?.Roll == null || instance?.Job == null || rewards == null)
        {
            return null;
        }

        var rolled = JobRolled.Parse(instance.Job.Rolled);

        if (rolled == null || !Varies(rolled)
            || !AliveId.TryParse(rolled.Currency, out var currency, out _))
        {
            return null;
        }

        var asPosted = JobRolls.DeliveryCoin(rolled, 0);

        // While the job is open and not yet delivered, the coin is shown open-ended.
        if (instance.IsOpen && !Delivered(instance) && !Travel.Done(instance.InstanceId))
        {
            // Shown open-ended before then: the posted coin may grow with the distance carried.
            var posted = CoinIn(Posted(quest, instance, rewards), currency);

            // This counts whole 100 m steps. Example: 750 m gives 7.
            var carriable = Math.Max(0, rolled.Distance) / 100;

            var max = JobRolls.DeliveryCoin(rolled, double.MaxValue);

            // The per-100 m rate is given only when the posted coin equals the maximum. Example:
            // max 40, posted 12 and 7 steps give 4 per step, and integer division drops any rest.
            var metres = posted == max && carriable > 0
                ? " (" + asPosted.ToString(CultureInfo.InvariantCulture) + ", and " + ((max - asPosted) / carriable).ToString(CultureInfo.InvariantCulture) + " for each 100 m carried)"
                : string.Empty;

            return new KeyValuePair<AliveId, string>(currency,
                UpTo + CoinWords(currency, posted) + metres);
        }

        var settled = instance.State == QuestState.Complete
            || instance.State == QuestState.TurnedIn;

        if (!settled && instance.State != QuestState.ReadyToClaim)
        {
            return null;
        }

        var carried = Travel.Carried(instance.InstanceId);

        var paid = CoinIn(Adjust(quest, instance, rewards), currency);

        var extra = JobRolls.DistanceCoin(rolled, carried);

        // The words are given only when the pay matches the posted coin plus the distance coin
        // exactly. The checked add throws on overflow.
        if (paid != checked(asPosted + extra))
        {
            // The game paid something else: nothing is said about it.
            return null;
        }

        return new KeyValuePair<AliveId, string>(currency, (settled ? "Paid " : string.Empty)
            + CoinWords(currency, paid) + ": " + asPosted.ToString(CultureInfo.InvariantCulture)
            + ", and " + extra.ToString(CultureInfo.InvariantCulture) + " for "
            + JobRolls.PaidMetres(rolled, carried).ToString(CultureInfo.InvariantCulture) + " m carried.");
    }

    private double? CarriedFor(QuestInstanceRecord instance, JobRolled? rolled)
    {
        // Null here means no distance is added. This is the case while pay is read as posted, with
        // no travel tracker, or when the host does not pay by distance covered.
        if (_asPosted || Travel == null || !ByDistance(rolled))
        {
            return null;
        }

        return Travel.Carried(instance.InstanceId);
    }

    /// <summary>
    /// Whether the host pays only the distance covered and this delivery pays by distance.
    /// </summary>
    private bool ByDistance(JobRolled? rolled) =>
        Travel is { PayOnlyDistanceCovered: true } && JobRolls.PaysByDistance(rolled);

    /// <summary>
    /// True when this notice pays differently depending on how far it is carried.
    /// </summary>
    private bool Varies(JobRolled? rolled) =>
        rolled != null && ByDistance(rolled) && JobRolls.DistanceCoin(rolled, double.MaxValue) > 0;

    /// <summary>
    /// "up to " is added only when the pay's first currency is the one the roll pays by distance.
    /// </summary>
    private string UpToFor(JobRolled? rolled, QuestRewards pay) =>
        rolled == null || !Varies(rolled) || pay.Currency.Count == 0
            || !string.Equals(pay.Currency[0].Key.ToString(), rolled.Currency, StringComparison.Ordinal)
            ? string.Empty : UpTo;

    /// <summary>
    /// What a job pays before its holder carries it anywhere.
    /// </summary>
    private QuestRewards Posted(QuestDefinition quest, QuestInstanceRecord instance, QuestRewards rewards)
    {
        // The flag makes Adjust leave out the distance carried. The finally block resets it, so a
        // throw cannot leave later pay computed as posted.
        _asPosted = true;

        try
        {
            return Adjust(quest, instance, rewards);
        }
        finally
        {
            _asPosted = false;
        }
    }

    private static long CoinIn(QuestRewards rewards, AliveId currency)
    {
        var coin = 0L;

        foreach (var pair in rewards.Currency)
        {
            if (pair.Key == currency)
            {
                // Every entry of the currency is summed. The checked add throws on overflow.
                coin = checked(coin + pair.Value);
            }
        }

        return coin;
    }

    /// <summary>
    /// The currency's own words for a figure: its display name read off the
    /// loaded currency definition, its id's name when this server has none.
    /// </summary>
    private string CoinWords(AliveId id, long amount)
    {
        var loaded = _content.Current?.Published.TryGetValue(id, out var found) == true
            ? found.Definition as CurrencyDefinition
            : null;

        var name = loaded == null ? id.Name ?? string.Empty
            : amount == 1 ? loaded.Envelope.DisplayName : loaded.PluralName;

        return amount.ToString(CultureInfo.InvariantCulture) + " " + name;
    }

    /// <summary>
    /// The places that keep reputation where a job's board stands.
    /// </summary>
    public IReadOnlyList<AliveId> PlacesOf(QuestInstanceRecord? instance) =>
        instance?.Job == null ? Array.Empty<AliveId>() : PlacesAt(PlacedOf(instance.Job.PlacedId));

    /// <summary>
    /// How many jobs taken from a board are still open.
    /// </summary>
    public int OpenFrom(long placedId) => _store.SearchQuestInstances(new QuestInstanceQuery
    {
        States = OpenStates,
        Limit = 1000
    }).Count(i => i.Job != null && i.Job.PlacedId == placedId);

    /// <summary>
    /// This player's jobs ready to be handed in at the given NPC, with why
    /// each is held, if it is.
    /// </summary>
    public IReadOnlyList<(QuestInstanceRecord Instance, QuestDefinition Definition, string Held)>
        HandInsAt(string platformId, string npcId)
    {
        var waiting = new List<(QuestInstanceRecord, QuestDefinition, string)>();

        foreach (var record in OpenJobs(platformId).Where(i => i.State == QuestState.ReadyToClaim
            && string.Equals(i.Job!.HandIn, npcId, StringComparison.Ordinal)))
        {
            var quest = JobViews.ForJob(Quest(record.QuestId), record);

            if (quest != null)
            {
                waiting.Add((record, quest, Held(record) ?? string.Empty));
            }
        }

        return waiting;
    }

    /// <summary>
    /// Forgets a board that was taken down; its postings are retired once no
    /// job taken from it is open.
    /// </summary>
    public void TakenDown(long placedId)
    {
        // This uses the same id range that AsBoard accepts. Ids outside it are ignored.
        if (placedId <= 0 || placedId > int.MaxValue)
        {
            return;
        }

        // Postings are retired only once no job taken from the board is still open. The cache
        // entry is dropped either way.
        if (OpenFrom(placedId) == 0)
        {
            _store.RetireJobPostings(placedId);
        }

        _latest.Remove(placedId);
    }

    private void OnMoved(object? sender, QuestMovedEventArgs e)
    {
        if (e.Instance.Job == null)
        {
            return;
        }

        // A made-up job that has ended may free a hunt target.
        if (!e.Instance.IsOpen && MadeUpIds.IsMadeUp(e.Instance.QuestId))
        {
            _targetsChanged = true;
        }

        if (e.Kind == QuestEventKind.GaveUp || e.Kind == QuestEventKind.Failed)
        {
            TakeBack(e.Instance);

            return;
        }

        if (e.Kind != QuestEventKind.Completed)
        {
            return;
        }

        var morning = MorningNow() ?? _lastMorning;

        // MarkJobHanded returns true only the first time, so Counts hears of each hand-in once.
        if (_store.MarkJobHanded(e.Instance.InstanceId, morning))
        {
            Counts?.Handed(e.Instance);
        }
    }

    /// <summary>
    /// The board a placed id stands for: a villager's work, or a placed piece
    /// with a board. Null when it is neither.
    /// </summary>
    public ObjectRecord? BoardRecord(long placedId)
    {
        // Ids at or above ObjectIdBase are villagers' work. The placement id is what remains after
        // taking the base away.
        return placedId >= NpcPlacements.ObjectIdBase
            ? Villager(placedId - NpcPlacements.ObjectIdBase)
            : _places.PieceObjects.FirstOrDefault(o => o.Id == placedId && BoardOf(o) != null);
    }

    /// <summary>
    /// Every board in this world: placed pieces that are still there, and
    /// villagers' work.
    /// </summary>
    public IReadOnlyList<ObjectRecord> BoardRecords() =>
        _places.PieceObjects.Where(o => !o.Gone && BoardOf(o) != null)
            .Concat(Villagers()).ToList();

    /// <summary>
    /// Each board, with its latest posting and who took from it.
    /// </summary>
    public IReadOnlyList<PlacedBoardView> Placed()
    {
        return PlacedViews();
    }

    /// <summary>
    /// The placed boards that hold things and have no NPC to hand in to.
    /// </summary>
    public IReadOnlyList<ObjectRecord> PlacedWithDropBox() =>
        _places.PieceObjects.Where(p => p.Holds && p.HandIn.Length == 0
            && BoardOf(p) != null).ToList();

    /// <summary>
    /// Whether an NPC has a board of its own and is not one that jobs are
    /// handed in to.
    /// </summary>
    public bool IsVillagerBoard(string npcId) =>
        _placements.Npc(npcId) is { Board: not null } npc && npc.NpcKind != NpcKind.Handin;

    /// <summary>
    /// Shows a villager's notices to a player who is standing by them. The
    /// refusal explains when they are not.
    /// </summary>
    public BoardState? OpenVillager(string platformId, string npcId, out string refusal)
    {
        refusal = string.Empty;

        var placement = _placements.PlacementInReach(platformId, npcId);

        var placed = placement == null ? null : Villager(placement.PlacementId);

        var board = placed == null ? null : BoardOf(placed);

        if (placed == null || board == null)
        {
            refusal = "I have no work for you just now.";

            return null;
        }

        return StateFor(platformId, placed, board, 0, string.Empty);
    }

    private IEnumerable<ObjectRecord> Boards()
    {
        return _places.SpeakingObjects()
            .Concat(Villagers());
    }

    /// <summary>
    /// Every enabled villager's own work.
    /// </summary>
    private IEnumerable<ObjectRecord> Villagers()
    {
        foreach (var placement in _store.Placements(false))
        {
            var virtualBoard = AsBoard(placement);

            if (virtualBoard != null)
            {
                yield return virtualBoard;
            }
        }
    }

    private ObjectRecord? Villager(long placementId)
    {
        var placement = _store.Placements(false).FirstOrDefault(p => p.PlacementId == placementId);

        return placement == null ? null : AsBoard(placement);
    }

    /// <summary>
    /// A villager's work viewed as a placed board, so the board machinery need
    /// not know the difference. Null when there is no work to stand at.
    /// </summary>
    private ObjectRecord? AsBoard(NpcPlacementRecord placement)
    {
        // The same id range is checked by TakenDown. Ids outside it give no board.
        if (!placement.Enabled || placement.PlacementId <= 0 || placement.PlacementId > int.MaxValue)
        {
            return null;
        }

        var npc = _placements.Npc(placement.NpcId);

        if (npc?.Board == null || npc.NpcKind == NpcKind.Handin)
        {
            return null;
        }

        return new ObjectRecord
        {
            // Offset into a range no game gives an object.
            Id = NpcPlacements.ObjectIdBase + placement.PlacementId,

            Uid = "npc:" + placement.PlacementId.ToString(CultureInfo.InvariantCulture),

            X = placement.X,

            Y = placement.Y,

            Z = placement.Z,

            NpcId = placement.NpcId,

            Label = npc.Envelope.DisplayName + "'s work",

            Key = PlaceService.VillagerBoardKey(placement.PlacementId),

            // The land the villager stands in.
            Land = Safe(() => _placements.World?.BiomeAt(placement.X, placement.Z)) ?? string.Empty,

            Pay = npc.Board.Pay,

            By = placement.PlacedBy,

            HandIn = npc.Board.HandInDefault?.ToString() ?? placement.NpcId
        };
    }

    private List<PlacedBoardView> PlacedViews()
    {
        var list = new List<PlacedBoardView>();

        foreach (var placed in _places.PieceObjects.Concat(Villagers()))
        {
            var board = BoardOf(placed);

            if (board == null)
            {
                continue;
            }

            var posting = Latest(placed.Id);

            list.Add(new PlacedBoardView
            {
                Placed = placed,

                Board = board,

                BoardName = _placements.Npc(placed.NpcId)?.Envelope.DisplayName ?? placed.NpcId,

                Posting = posting,

                WhyNothing = posting != null && posting.Notices.Count > 0 ? string.Empty : WhyNothing(placed, board),

                Takers = posting == null ? Array.Empty<KeyValuePair<string, string>>()
                    : _store.JobTakers(placed.Id, posting.Number),

                Villager = placed.Id >= NpcPlacements.ObjectIdBase
            });
        }

        return list;
    }

    /// <summary>
    /// The board the client meant: only for a viewer who really is standing at
    /// it, so a job cannot be taken from a board just by naming its id.
    /// </summary>
    private ObjectRecord? Placed(string platformId, uint objectId, out NpcBoard? board,
        out string refusal)
    {
        board = null;

        refusal = string.Empty;

        var isVillager = BoardState.IsVillager(objectId);

        var placed = isVillager
            ? Villager(objectId - NpcPlacements.ObjectIdBase)
            : _places.SpeakingObjects().FirstOrDefault(o => o.Id == objectId);

        board = placed == null ? null : BoardOf(placed);

        if (placed == null || board == null)
        {
            refusal = "That is not a job board.";

            return null;
        }

        // A villager's work is only open to a player within that villager's reach.
        if (isVillager && _placements.World is { } view
            && view.TryGetPlayer(platformId, out _, out _, out _, out _)
            && _placements.PlacementInReach(platformId, placed.NpcId)?.PlacementId != objectId - NpcPlacements.ObjectIdBase)
        {
            refusal = "You are too far from " + (_placements.Npc(placed.NpcId)?.Envelope.DisplayName ?? placed.Name) + ".";

            return null;
        }

        // Boards that are not villagers are checked only when the player's position is known. With
        // no position, no distance is checked.
        if (!isVillager && _placements.World is { } world && world.TryGetPlayer(platformId, out var px, out _, out var pz, out _))
        {
            var boardNpc = _placements.Npc(placed.NpcId);

            // The NPC's own reach, plus some room to stand at a board.
            var reach = Math.Max(3, boardNpc?.Interaction.Range ?? 3) + ExtraReach;

            if ((px - placed.X) * (px - placed.X) + (pz - placed.Z) * (pz - placed.Z) > reach * reach)
            {
                refusal = "You are too far from the board.";

                return null;
            }
        }

        return placed;
    }

    private JobPosting? CurrentPosting(ObjectRecord placed, NpcBoard board)
    {
        var due = DueNow(board);

        var latest = Latest(placed.Id);

        // A board that uses the pool waits until the pool has been read.
        if (due != null && (latest == null || latest.Due < due.Value) && !Waits(board))
        {
            latest = Post(placed, board, due.Value, latest) ?? latest;
        }

        return latest;
    }

    private bool Waits(NpcBoard board) => board.UsesPool && Pool is { Ready: false };

    private NpcBoard? BoardOf(ObjectRecord placed) => _placements.Npc(placed.NpcId)?.Board;

    // ------------------------------------------------------------------ Sources

    /// <summary>
    /// The board-jobs a board may offer, in a fixed order so every server chooses
    /// the same one for the same draw. Published jobs only.
    /// </summary>
    private IEnumerable<QuestDefinition> JobsOf(string boardId)
    {
        if (_content.Current is not { } current)
        {
            return Array.Empty<QuestDefinition>();
        }

        return current.Published.Values.Select(l => l.Definition)
            .OfType<QuestDefinition>()
            .Where(q => q.Job != null && q.Job.Boards.Any(b => string.Equals(
                b.ToString(), boardId, StringComparison.Ordinal)))
            .OrderBy(q => q.Envelope.Id.ToString(), StringComparer.Ordinal);
    }

    private List<QuestInstanceRecord> OpenJobs(string platformId)
    {
        // Only the first 500 open jobs of the player are read.
        var records = _store.SearchQuestInstances(new QuestInstanceQuery
        {
            PlatformId = platformId,
            States = OpenStates,
            Limit = 500
        });

        return records.Where(i => i.Job != null).ToList();
    }

    private QuestDefinition? Quest(string questId) => _catalog.Find(questId);

    // ------------------------------------------------------------------ Reputation

    private int Rise(string platformId, NpcBoard? board, string boardNpc, IReadOnlyList<AliveId>? places = null)
    {
        var payRise = board?.PayRise;

        if (payRise == null)
        {
            return 0;
        }

        var whose = Whose(payRise.With, boardNpc, places);

        return whose.Length == 0 ? 0 : payRise.PercentAt(_store.Relationship(platformId, whose));
    }

    /// <summary>
    /// Whose reputation a board's setting names: the board's NPC, the place it
    /// stands in, or a place or NPC by id. Empty when there is no one.
    /// </summary>
    private string Whose(AliveId named, string boardNpc, IReadOnlyList<AliveId>? places)
    {
        if (JobInfo.IsBoardNpc(named))
        {
            return boardNpc;
        }

        if (JobInfo.IsBoardPlace(named))
        {
            return places == null || places.Count == 0 ? string.Empty : places[0].ToString();
        }

        // A place that keeps no reputation yields no one.
        if (named.Kind == AliveIdKind.Place && _places.KeepsReputation(named.ToString()) != true)
        {
            return string.Empty;
        }

        return named.ToString();
    }

    private ObjectRecord? PlacedOf(long placedId)
    {
        return placedId < NpcPlacements.ObjectIdBase
            ? _places.PieceObjects.FirstOrDefault(o => o.Id == placedId)
            : Villager(placedId - NpcPlacements.ObjectIdBase);
    }

    private IReadOnlyList<AliveId> PlacesAt(ObjectRecord? placed)
    {
        if (placed == null)
        {
            return Array.Empty<AliveId>();
        }

        var places = new List<AliveId>();

        foreach (var id in _places.ReputationPlacesAt(placed.X, placed.Y, placed.Z))
        {
            if (AliveId.TryParse(id, out var parsed, out _))
            {
                places.Add(parsed);
            }
        }

        return places;
    }

    /// <summary>
    /// Reports a board whose reputation rewards name a hand-in NPC or a place
    /// that it does not have.
    /// </summary>
    private void SayStandIns(string boardName, QuestRewards rewards, NpcBoard? board, AliveId? npc,
        IReadOnlyList<AliveId> places)
    {
        var reputation = Reputation;

        if (reputation == null || (npc != null && places.Count > 0))
        {
            return;
        }

        var toNpc = false;

        var toPlace = false;

        foreach (var pair in rewards.Relationship.Concat(
            board?.AlsoRelationship ?? Enumerable.Empty<KeyValuePair<AliveId, long>>()))
        {
            if (pair.Value == 0)
            {
                continue;
            }

            if (JobInfo.IsBoardNpc(pair.Key))
            {
                toNpc = true;
            }

            if (JobInfo.IsBoardPlace(pair.Key))
            {
                toPlace = true;
            }
        }

        if (toNpc && npc == null)
        {
            reputation.Problem("The board '" + boardName + "' has no NPC, so 'Whoever it's handed in to' gives no reputation there.");
        }

        if (toPlace && places.Count == 0)
        {
            reputation.Problem("The board '" + boardName + "' gives reputation with the place it stands in, but it stands in no place that keeps reputation.");
        }
    }

    /// <summary>
    /// The player's reputation with the board's places and NPCs, and what it
    /// adds to the pay, cut down to fit.
    /// </summary>
    private string Foot(string platformId, ObjectRecord placed, NpcBoard board)
    {
        var places = PlacesAt(placed);

        var payRise = board.PayRise;

        var riseWith = payRise == null ? string.Empty : Whose(payRise.With, placed.HandIn, places);

        var every = board.UsesPool ? JobPool.PayOf(placed, board).CoinPerReputation : null;

        var everyWith = every == null ? string.Empty : Whose(every.With, placed.HandIn, places);

        var ids = places.Select(p => p.ToString()).ToList();

        var placeCount = ids.Count;

        if (placed.HandIn.Length > 0)
        {
            ids.Add(placed.HandIn);
        }

        if (riseWith.Length > 0 && !ids.Contains(riseWith))
        {
            ids.Add(riseWith);
        }

        if (everyWith.Length > 0 && !ids.Contains(everyWith))
        {
            ids.Add(everyWith);
        }

        if (ids.Count == 0)
        {
            return string.Empty;
        }

        var said = new List<string>();

        var pay = new List<string>();

        for (var at = 0; at < ids.Count; at++)
        {
            var standing = _store.Relationship(platformId, ids[at]);

            said.Add(NameOf(ids[at]) + ": " + standing.ToString(CultureInfo.InvariantCulture));

            var adds = string.Empty;

            if (payRise != null && string.Equals(ids[at], riseWith, StringComparison.Ordinal))
            {
                adds = " (pay +" + payRise.PercentAt(standing).ToString(CultureInfo.InvariantCulture) + "%)";
            }

            if (every != null && string.Equals(ids[at], everyWith, StringComparison.Ordinal))
            {
                adds += " (adds " + CoinWords(JobRoll.Coin, every.CoinAt(standing)) + ")";
            }

            pay.Add(adds);
        }

        // The text is tried three ways, each shorter than the last. First everything, then without
        // the pay lines, then places only.
        var full = FootWords(said, said.Count, pay);

        if (FitsFoot(full))
        {
            return full;
        }

        var bare = FootWords(said, said.Count, null);

        if (FitsFoot(bare))
        {
            return bare;
        }

        // At least one entry is kept, so the hand-in NPC shows when the board stands in no place.
        return WireText.Clip(FootWords(said, Math.Max(1, placeCount), null), 256);
    }

    private static string FootWords(IReadOnlyList<string> said, int count, IReadOnlyList<string>? pay)
    {
        var words = new StringBuilder("Reputation with ");

        for (var at = 0; at < count; at++)
        {
            if (at > 0)
            {
                words.Append(" · with ");
            }

            words.Append(said[at]);

            if (pay != null)
            {
                words.Append(pay[at]);
            }
        }

        return words.ToString();
    }

    /// <summary>
    /// This limit is counted in UTF-8 bytes, not characters. The "·" separator takes more than one
    /// byte.
    /// </summary>
    private static bool FitsFoot(string words) => Encoding.UTF8.GetByteCount(words) <= 256;

    private string PayWords(QuestRewards r, int rise)
    {
        var posted = _content.Current?.Published;

        var parts = new List<string>();

        foreach (var pair in r.Currency)
        {
            var currency = posted != null && posted.TryGetValue(pair.Key, out var l)
                ? l.Definition as CurrencyDefinition
                : null;

            var name = currency == null ? pair.Key.Name ?? string.Empty
                : pair.Value == 1 ? currency.Envelope.DisplayName : currency.PluralName;

            parts.Add(pair.Value.ToString(CultureInfo.InvariantCulture) + " " + name
                + (rise > 0 ? " (+" + rise.ToString(CultureInfo.InvariantCulture) + "%)" : string.Empty));
        }

        foreach (var pair in r.Relationship.Where(p => p.Value != 0))
        {
            parts.Add((pair.Value > 0 ? "+" : string.Empty) + pair.Value.ToString(CultureInfo.InvariantCulture)
                + " with " + NameOf(pair.Key.ToString()));
        }

        foreach (var item in r.Items)
        {
            parts.Add("[[" + item.Prefab + "]]" + (item.Count > 1 ? " ×" + item.Count.ToString(CultureInfo.InvariantCulture) : string.Empty));
        }

        if (r.ChoiceItems.Count > 0)
        {
            parts.Add("your pick of " + string.Join(", ", r.ChoiceItems.Select(i => "[[" + i.Prefab + "]]")));
        }

        if (r.Tables.Count > 0)
        {
            parts.Add("something extra");
        }

        foreach (var entry in r.UnlockShopEntries)
        {
            parts.Add("new stock at " + NameOf(entry.Key.ToString()));
        }

        return string.Join(" · ", parts);
    }

    // ------------------------------------------------------------------ Parcels

    private void GiveParcel(string platformId, long instanceId, JobRolled rolled, string which)
    {
        var grants = Grants;

        if (grants == null)
        {
            return;
        }

        grants.Give(platformId, 8, "job_parcel",
            instanceId.ToString(CultureInfo.InvariantCulture) + ":" + which,
            "The parcel for " + NameOf(rolled.Target),
            new[] { new GrantItem { Prefab = rolled.Parcel, Count = rolled.ParcelCount, Quality = 1 } });
    }

    private string NewParcel(string platformId, ObjectRecord placed, ulong instanceId, string correlation)
    {
        var record = instanceId == 0 || instanceId > long.MaxValue
            ? null : _store.QuestInstance((long)instanceId);

        if (record == null || !string.Equals(record.PlatformId, platformId, StringComparison.Ordinal)
            || record.Job == null || record.Job.PlacedId != placed.Id)
        {
            return "That is not one of your jobs from this board.";
        }

        var quest = Quest(record.QuestId);

        var rolled = JobRolled.Parse(record.Job.Rolled);

        if (quest?.Roll == null || rolled == null || !rolled.HasParcel)
        {
            return "That job has no parcel.";
        }

        if (!record.IsOpen || Delivered(record))
        {
            return "That parcel has been handed over already.";
        }

        if (Grants == null)
        {
            return "This board cannot hand out parcels.";
        }

        if (ReadsParcels?.Invoke(platformId) != true)
        {
            return "Carrying a parcel needs ALIVE 0.60 or later in your game.";
        }

        // The first parcel came with the job; one more is allowed.
        var given = _store.CountGrantsFrom("job_parcel", record.InstanceId.ToString(CultureInfo.InvariantCulture) + ":");

        // Refused at two grants or more, which is the first parcel plus one replacement.
        if (given - 1 >= 1)
        {
            return NoMoreParcels;
        }

        var fee = quest.Roll.LostParcelCoin;

        // The fee is taken before the parcel is granted. When charging fails, nothing is given.
        if (fee > 0)
        {
            var refused = Charge(platformId, quest, record, fee, correlation);

            if (refused != null)
            {
                return refused;
            }
        }

        // The clock suffix keeps this grant's key apart from the "taken" one and from other
        // replacements.
        GiveParcel(platformId, record.InstanceId, rolled, _clock().ToString(CultureInfo.InvariantCulture));

        _log.Info("ALIVE jobs: " + platformId + " was given a new parcel for " + record.QuestId + " (#"
            + record.InstanceId.ToString(CultureInfo.InvariantCulture) + ")"
            + (fee > 0 ? ", for " + fee.ToString(CultureInfo.InvariantCulture) + " " + quest.Roll.Currency.ToString() : ", free") + ".");

        return string.Empty;
    }

    /// <summary>
    /// Warnings for a delivery template whose parcels are worth more on this
    /// server's price list than a new one costs.
    /// </summary>
    public IEnumerable<string> ParcelLines(QuestDefinition? quest)
    {
        var roll = quest?.Roll;

        if (roll == null || !roll.IsDeliver || roll.Currency != JobRoll.Coin)
        {
            yield break;
        }

        var economy = Prices();

        var fee = roll.LostParcelCoin;

        var said = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in roll.Entries)
        {
            if (entry.Parcel.Length == 0 || entry.ParcelCount <= 0)
            {
                continue;
            }

            var value = economy.ValueOf(entry.Parcel) ?? 0;

            if (value <= 0)
            {
                continue;
            }

            // The checked multiply throws rather than wrapping.
            var worth = checked(value * entry.ParcelCount);

            // Goods worth no more than the fee are not warned about. Each parcel and count pair is
            // warned about once, joined with a control character to form one key.
            if (worth <= fee
                || !said.Add(entry.Parcel + "\u001F" + entry.ParcelCount.ToString(CultureInfo.InvariantCulture)))
            {
                continue;
            }

            yield return "Warning /roll/lost_parcel_coin: a new parcel "
                + (fee > 0 ? "costs " + fee.ToString(CultureInfo.InvariantCulture) : "is free")
                + ", but its goods (" + entry.ParcelCount.ToString(CultureInfo.InvariantCulture) + " " + entry.Parcel
                + ") are worth " + worth.ToString(CultureInfo.InvariantCulture)
                + " on this server's price list. A player can buy them from the board for less than they sell for.";
        }
    }

    private EconomySettings Prices()
    {
        if (_content.Current?.Published.TryGetValue(EconomyId, out var loaded) == true
            && loaded.Definition is EconomyDefinition economy)
        {
            return economy.Settings;
        }

        return EconomySettings.Default;
    }

    /// <summary>
    /// Takes the fee for a new parcel. Null when it was taken, else why not.
    /// </summary>
    private string? Charge(string platformId, QuestDefinition quest, QuestInstanceRecord instance,
        long fee, string correlation)
    {
        var currencyId = quest.Roll!.Currency;

        var currency = _content.Current?.Published.TryGetValue(currencyId, out var loaded) == true
            ? loaded.Definition as CurrencyDefinition
            : null;

        var ledger = Ledger;

        // The fee is refused for a currency settled externally, or one whose fee cannot be
        // converted to money.
        if (ledger == null || currency == null || currency.Settlement == Settlement.External
            || !CurrencyUnits.TryToMoney(fee, currency.Decimals, out var money))
        {
            return "This board cannot take the fee for a new parcel.";
        }

        var price = fee.ToString(CultureInfo.InvariantCulture) + " "
            + (fee == 1 ? currency.Envelope.DisplayName : currency.PluralName);

        // The balance is compared in minor units.
        if (ledger.Balance(platformId, currencyId.ToString()) < money.Minor)
        {
            return "A new parcel costs " + price + ", and you have not enough.";
        }

        var result = ledger.Post(new[]
        {
            new LedgerPosting
            {
                GroupId = "parcel-" + instance.InstanceId.ToString(CultureInfo.InvariantCulture) + "-" + _clock().ToString(CultureInfo.InvariantCulture),
                PlatformId = platformId,
                CurrencyId = currencyId.ToString(),
                DeltaMinor = -money.Minor,
                Reason = LedgerReason.Fee,
                SourceKind = LedgerSourceKind.Quest,
                SourceId = instance.QuestId,
                Note = "a new parcel: " + quest.Envelope.DisplayName
            }
        }, correlation);

        if (!result.Accepted)
        {
            return "The fee could not be taken: " + result.Detail + ".";
        }

        return null;
    }

    /// <summary>
    /// Asks an ended delivery's parcel back, when it was not handed over.
    /// </summary>
    private void TakeBack(QuestInstanceRecord instance)
    {
        var rolled = JobRolled.Parse(instance.Job!.Rolled);

        if (rolled == null || !rolled.HasParcel || Delivered(instance))
        {
            return;
        }

        // A result above zero means the player was reached. With no Push this counts as 0, which
        // is logged as the player being offline.
        var reached = Push?.Invoke(instance.PlatformId, new JobParcelBack
        {
            InstanceId = (ulong)instance.InstanceId,
            Item = rolled.Parcel,
            Count = rolled.ParcelCount,
            Words = WireText.Clip("The parcel for " + NameOf(rolled.Target) + " goes back to the board.", 256)
        }) ?? 0;

        _log.Info("ALIVE jobs: " + instance.PlatformId + "'s delivery " + instance.QuestId + " (#"
            + instance.InstanceId.ToString(CultureInfo.InvariantCulture) + ") ended; "
            + (reached > 0 ? "its parcel was asked back." : "they are not online, so the parcel stays with them."));
    }

    /// <summary>
    /// The "job" objective being done means the parcel was handed over.
    /// </summary>
    private static bool Delivered(QuestInstanceRecord instance) =>
        instance.Objectives.Any(o => string.Equals(o.ObjectiveId, "job", StringComparison.Ordinal) && o.IsDone);

    private static bool Carries(QuestInstanceRecord instance) =>
        JobRolled.Parse(instance.Job?.Rolled)?.HasParcel ?? false;

    /// <summary>
    /// What an open delivery notice hands over with the job.
    /// </summary>
    private string GivenWords(ObjectRecord placed, NpcBoard board, JobPosting? posting, BoardNotice notice)
    {
        if (notice.State != BoardNoticeState.Available || posting == null)
        {
            return string.Empty;
        }

        var quest = Quest(notice.QuestId);

        if (quest?.Roll == null || !quest.Roll.IsDeliver)
        {
            return string.Empty;
        }

        var rolled = RollFor(placed, board, posting, quest);

        return rolled != null && rolled.HasParcel
            ? WireText.Clip("You'll be given [[" + rolled.Parcel + "]] ×" + rolled.ParcelCount.ToString(CultureInfo.InvariantCulture), 128)
            : string.Empty;
    }

    /// <summary>
    /// What a new parcel costs, for a job in hand still carrying one.
    /// </summary>
    private string ParcelWords(ObjectRecord placed, BoardNotice notice, IReadOnlyList<QuestInstanceRecord> open)
    {
        if (notice.State != BoardNoticeState.Mine || notice.InstanceId == 0)
        {
            return string.Empty;
        }

        var mine = open.FirstOrDefault(i => (ulong)i.InstanceId == notice.InstanceId);

        if (mine?.Job == null || mine.Job.PlacedId != placed.Id || !Carries(mine) || Delivered(mine))
        {
            return string.Empty;
        }

        var quest = Quest(mine.QuestId);

        if (quest?.Roll == null)
        {
            return string.Empty;
        }

        var fee = quest.Roll.LostParcelCoin;

        var currency = _content.Current?.Published.TryGetValue(quest.Roll.Currency, out var loaded) == true
            ? loaded.Definition as CurrencyDefinition
            : null;

        var price = fee <= 0 ? "free"
            : fee.ToString(CultureInfo.InvariantCulture) + " "
                + (currency == null ? quest.Roll.Currency.Name
                    : fee == 1 ? currency.Envelope.DisplayName : currency.PluralName);

        return WireText.Clip("Lost the parcel? A new one: " + price, 128);
    }

    // ------------------------------------------------------------------ Rolls

    /// <summary>
    /// A template's roll for a posting: the one filed with it, else rolled
    /// again the same way.
    /// </summary>
    private JobRolled? RollFor(ObjectRecord placed, NpcBoard board, JobPosting posting, QuestDefinition quest)
    {
        if (quest.Roll == null)
        {
            return null;
        }

        var kept = posting.Rolls.TryGetValue(quest.Envelope.Id.ToString(), out var json)
            ? JobRolled.Parse(json)
            : null;

        // Made-up jobs use only the filed roll and are never rolled again here.
        if (IsMadeUp(quest))
        {
            return kept;
        }

        // The filed roll is used when its kind still matches the template. Otherwise the roll is
        // made again from the same seed.
        if (kept != null && string.Equals(kept.Kind, quest.Roll.Kind, StringComparison.Ordinal))
        {
            return kept;
        }

        return Roll(placed, board, posting.Number, quest, new Spots(_store));
    }

    private JobRolled? Roll(ObjectRecord placed, NpcBoard board, long number, QuestDefinition quest,
        Spots spots, string? poolLand = null)
    {
        var weighed = Weigh(placed, board, quest.Roll!, spots, poolLand);

        return JobRolls.Roll(quest.Roll!, new Random(Seed(placed.Id, number, quest.Envelope.Id.ToString())),
            e => weighed[e].Weight, e => weighed[e].Distance, e => weighed[e].Land);
    }

    /// <summary>
    /// How likely each entry of a roll is at this board, and why it cannot be
    /// rolled at all.
    /// </summary>
    private Dictionary<JobRollEntry, Weighed> Weigh(ObjectRecord placed, NpcBoard board, JobRoll roll,
        Spots spots, string? poolLand = null)
    {
        var newest = NewestLand();

        var game = _content.Game;

        var weighed = new Dictionary<JobRollEntry, Weighed>();

        foreach (var entry in roll.Entries)
        {
            // A delivery goes to the nearest enabled placement of its target. Its land is the
            // biome at that spot.
            var at = roll.IsDeliver ? spots.Nearest(entry.Target, placed.X, placed.Z) : null;

            var land = roll.IsDeliver
                ? (at != null ? Safe(() => _placements.World?.BiomeAt(at.X, at.Z)) ?? string.Empty : string.Empty)
                : entry.Land;

            var distance = -1;

            if (at != null)
            {
                var dx = at.X - placed.X;

                var dz = at.Z - placed.Z;

                // The distance is rounded to the nearest metre. It is -1 when the target has no
                // placement.
                distance = (int)Math.Min(int.MaxValue, Math.Sqrt(dx * dx + dz * dz) + 0.5);
            }

            var why = string.Empty;

            if (roll.IsDeliver)
            {
                // The first reason found keeps an entry from being rolled.
                if (string.Equals(entry.Target, placed.HandIn, StringComparison.Ordinal)
                    || string.Equals(entry.Target, placed.NpcId, StringComparison.Ordinal))
                {
                    why = NameOf(entry.Target) + " is this board's own";
                }
                else if (_placements.Npc(entry.Target) == null)
                {
                    why = NameOf(entry.Target) + " is not loaded";
                }
                else if (at == null)
                {
                    why = NameOf(entry.Target) + " is not placed in this world";
                }
                else if (entry.Parcel.Length > 0 && game?.HasPrefab(entry.Parcel) == false)
                {
                    why = "this game has no " + entry.Parcel;
                }
            }
            else
            {
                var missing = roll.Kind == "hunt" || roll.IsHuntAndBring
                    ? game?.HasCreature(entry.Target) == false
                    : game?.HasPrefab(entry.Target) == false;

                if (missing)
                {
                    why = "this game has no " + entry.Target;
                }
                else if (roll.IsHuntAndBring && entry.Item.Length > 0 && game?.HasPrefab(entry.Item) == false)
                {
                    why = "this game has no " + entry.Item;
                }
            }

            if (why.Length == 0 && !LandOpen(land))
            {
                why = LandName(land) + " is not open in this world yet";
            }

            // A pool draw keeps only entries for the pool's land, or entries with no land.
            if (why.Length == 0 && poolLand != null && !roll.IsDeliver && entry.Land.Length > 0
                && !string.Equals(entry.Land, poolLand, StringComparison.Ordinal))
            {
                why = "it is for the " + LandName(entry.Land) + ", and this board draws from the " + LandName(poolLand);
            }

            // Example: weight 4 in the newest open land with a lean factor of 2 gives 8. Any
            // reason makes the weight 0.
            var weight = why.Length > 0 ? 0
                : checked(entry.Weight * (land.Length > 0 && LandIndex(land) == newest ? board.LeanFactor : 1));

            weighed[entry] = new Weighed(weight, why, land, distance);
        }

        return weighed;
    }

    /// <summary>
    /// What a template would roll at a board, for an admin to check, with the
    /// chance of each entry and why one cannot be rolled.
    /// </summary>
    public JobPreview? Preview(QuestDefinition? quest, long placedId, int seed, out string refusal)
    {
        refusal = string.Empty;

        if (quest?.Roll == null)
        {
            refusal = "that is not a template";

            return null;
        }

        var placed = Boards().FirstOrDefault(o => o.Id == placedId);
        var board = placed == null ? null : BoardOf(placed);

        if (placed == null || board == null)
        {
            refusal = "that is not a job board in this world";

            return null;
        }

        var weighed = Weigh(placed, board, quest.Roll, new Spots(_store));

        var rolled = JobRolls.Roll(quest.Roll, new Random(seed),
            e => weighed[e].Weight, e => weighed[e].Distance, e => weighed[e].Land);

        var handIn = HandInFor(quest, placed, rolled);

        var npc = AliveId.TryParse(handIn, out var parsed, out _) ? (AliveId?)parsed : null;

        var pay = JobPay.Adjust(JobRolls.Pay(quest.Rewards, rolled), npc, board, 0, PlacesAt(placed));

        var total = quest.Roll.Entries.Sum(e => (long)weighed[e].Weight);

        return new JobPreview
        {
            Rolled = rolled,

            Words = rolled == null ? string.Empty : NoticeWords(string.Empty, quest, handIn, rolled, MoneyWords(pay, null), placed),

            Step = rolled == null ? string.Empty : PreviewSteps(rolled, handIn),

            HandIn = rolled != null && rolled.IsDeliver
                ? "Deliver to " + NameOf(rolled.Target) + " · " + JobRolls.DistanceWords(rolled.Distance)
                : (handIn.Length > 0 ? "Hand in to " + NameOf(handIn) : "Collect the pay at the board"),

            Pay = PayWords(pay, 0),

            Entries = quest.Roll.Entries.Select(e => new JobPreviewEntry
            {
                Chance = total <= 0 ? 0d : (double)weighed[e].Weight / total,

                Why = weighed[e].Why,

                Land = weighed[e].Land,

                Distance = weighed[e].Distance
            }).ToList()
        };
    }

    private sealed class Weighed
    {
        internal Weighed(int weight, string why, string land, int distance)
        {
            Weight = weight;
            Why = why;
            Land = land;
            Distance = distance;
        }

        internal int Weight { get; }

        internal string Why { get; }

        internal string Land { get; }

        internal int Distance { get; }
    }

    /// <summary>
    /// The enabled NPC placements, read once per draw.
    /// </summary>
    private sealed class Spots
    {
        private readonly IAliveStore _store;

        private List<NpcPlacementRecord>? _all;

        internal Spots(IAliveStore store)
        {
            _store = store;
        }

        internal NpcPlacementRecord? Nearest(string npcId, double x, double z)
        {
            _all ??= _store.Placements(false).Where(p => p.Enabled).ToList();

            NpcPlacementRecord? nearest = null;

            var best = double.MaxValue;

            foreach (var placement in _all)
            {
                if (!string.Equals(placement.NpcId, npcId, StringComparison.Ordinal))
                {
                    continue;
                }

                var distance = (placement.X - x) * (placement.X - x) + (placement.Z - z) * (placement.Z - z);

                // On a tie the first placement found is kept.
                if (!(distance >= best))
                {
                    nearest = placement;

                    best = distance;
                }
            }

            return nearest;
        }
    }
}
