using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.World;

namespace ALIVE.Server.Quests
{
    /// <summary>
    /// The jobs a Viking can do without going through the board.
    ///
    /// Harvesting, keeping something built standing, taming, refining and
    /// cooking are things the server can see for itself: a stone that stops
    /// existing, a piece that is still there a while later, a creature that
    /// now answers to someone. This class owns the counting.
    ///
    /// Everything it sees becomes progress only for a Viking who has the job and
    /// only inside its area.
    /// </summary>
    public sealed class QuestWork
    {
        public const double BesideMetres = 12;

        /// <summary>What one Viking can take out of the world as a job, over a minute.</summary>
        public const int NodesPerMinute = 60;

        /// <summary>What one Viking's pick-ups can count for, over a minute.</summary>
        public const int PickupsPerMinute = 240;

        /// <summary>
        /// How close a pick-up has to be to somewhere a matching job was
        /// harvested to count as it.
        /// </summary>
        public const double DropMetres = 40;

        /// <summary>
        /// How long before the first and after the last sighting of a gathered
        /// stack a drop may have spawned and still be matched to it.
        /// </summary>
        public const long DropBeforeMs = 5_000;
        public const long DropAfterMs = 30_000;

        /// <summary>How long a gathered stack is going to mean anything.</summary>
        public const long SourceMs = 10 * 60_000;

        /// <summary>How many gathered stacks are worth remembering between sightings.</summary>
        private const int MostSources = 20_000;

        /// <summary>
        /// How long the server waits for the client to say what a pick-up was
        /// before it decides the client is not going to.
        /// </summary>
        public const long PickupWaitMs = 10_000;

        /// <summary>How many of one thing one message may be taken to mean.</summary>
        public const int MostOnePickup = 9_999;

        /// <summary>
        /// How many pick-ups are held waiting for the other half of their report.
        /// </summary>
        private const int MostWaitingPickups = 4_096;

        private readonly QuestEngine _quests;
        private readonly IAliveStore _store;
        private readonly ContentService _content;
        private readonly QuestCatalog _catalog;
        private readonly NpcPlacements _placements;
        private readonly QuestLifecycle _lifecycle;
        private readonly IAliveLog _log;
        private readonly IClock _clock;

        private object _scannedFor;
        private long _lastTickMs;
        private long _latestWorldMs;
        private long _prunedAtMs;

        private readonly List<Pending> _pending = new List<Pending>();
        private readonly HashSet<string> _credited = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Queue<long>> _recent = new Dictionary<string, Queue<long>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Guard> _guards = new Dictionary<string, Guard>(StringComparer.Ordinal);
        private readonly Dictionary<string, Source> _sources = new Dictionary<string, Source>(StringComparer.Ordinal);
        private readonly Dictionary<string, Queue<long>> _pickups = new Dictionary<string, Queue<long>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Vanish> _vanished = new Dictionary<string, Vanish>(StringComparer.Ordinal);
        private readonly Dictionary<string, ToldPickup> _told = new Dictionary<string, ToldPickup>(StringComparer.Ordinal);
        private readonly HashSet<string> _reporters = new HashSet<string>(StringComparer.Ordinal);

        private WorkWanted _wanted = new WorkWanted(
            0,
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            false);

        public QuestWork(
            QuestEngine quests,
            IAliveStore store,
            ContentService content,
            NpcPlacements placements,
            QuestLifecycle lifecycle,
            IAliveLog log,
            IClock clock)
        {
            _quests = quests ?? throw new ArgumentNullException(nameof(quests));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _catalog = new QuestCatalog(_content);
            _placements = placements ?? throw new ArgumentNullException(nameof(placements));
            _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// Every objective type this one can move, used to work out what to ask
        /// the clients for.
        /// </summary>
        public static IReadOnlyCollection<string> Counted => Types;

        public Func<string, bool> Exists { get; set; }
        public Func<string, bool> Testing { get; set; }
        public Func<string, bool> ReportsPickups { get; set; }
        public Func<string, bool> StillTame { get; set; }
        public Func<double, double, double, double, StructureHealth> Health { get; set; }

        /// <summary>
        /// Which jobs need anything watched in the world at all.
        /// Recomputed only when pack content changes.
        /// </summary>
        public WorkWanted Wanted
        {
            get
            {
                // Reading Wanted is what refreshes it, so the list follows content changes lazily.
                Scan();
                return _wanted;
            }
        }

        /// <summary>
        /// Progress held against instances, waiting to be confirmed.
        /// </summary>
        public int Waiting => _pending.Count;

        /// <summary>
        /// A stone or a tree has been cut down.
        /// </summary>
        public int Harvested(string platformId, string prefab, string uid,
            double x, double y, double z)
        {
            // Cleared wholesale past 200 000 keys so the set cannot grow without end. The
            // once-only rule holds between clears.
            if (_credited.Count > 200_000)
            {
                _credited.Clear();
            }

            // A node is counted once, however many times its destruction is
            // reported.
            if (!_credited.Add("node|" + uid))
            {
                return 0;
            }

            long now = NowMs();
            bool testing = Tests(platformId);

            // No ceiling in test mode.
            if (!testing && !UnderCeiling(_recent, NodesPerMinute, platformId, now))
            {
                Record(platformId, "quest.harvest_refused", prefab, uid,
                    "more than " + NodesPerMinute.ToString(CultureInfo.InvariantCulture) + " a minute", severity: 2);

                return 0;
            }

            int count = 0;

            foreach ((QuestInstanceRecord instance, QuestDefinition quest, Objective objective) in
                Open(platformId, "harvest_node"))
            {
                if (!Same(Text(objective, "node"), prefab))
                {
                    continue;
                }

                if (!InArea(objective, x, y, z))
                {
                    continue;
                }

                // A node counts towards one objective at most. Both a successful credit and a
                // refusal stop the search.
                if (!Credit(instance, quest, objective, delta: 1))
                {
                    break;
                }

                count++;
                break;
            }

            return count;
        }

        /// <summary>
        /// How many stacks are being kept in case their drop shows up.
        /// </summary>
        public int Sources => _sources.Count;

        /// <summary>Where something above the server's notice was cut down, and what came out of it.</summary>
        public void Harvest(string uid, IReadOnlyDictionary<string, int> yields, double x, double y, double z, long atMs)
        {
            if (string.IsNullOrEmpty(uid) || yields == null || yields.Count == 0)
            {
                return;
            }

            // The furthest forward the world has been seen, not the clock: the
            // prune window has to move with the world.
            _latestWorldMs = Math.Max(_latestWorldMs, atMs);
            Prune();

            if (!_sources.TryGetValue(uid, out Source source))
            {
                // At the cap a new uid is ignored, but the Prune just above has already had its
                // chance to make room.
                if (_sources.Count >= MostSources)
                {
                    return;
                }

                // FirstMs is fixed here and never changes. Later sightings only push LastMs
                // forward.
                _sources[uid] = source = new Source(atMs);
            }

            source.X = x;
            source.Y = y;
            source.Z = z;
            source.LastMs = Math.Max(source.LastMs, atMs);

            foreach (KeyValuePair<string, int> yield in yields)
            {
                if (yield.Value > 0)
                {
                    // TryAdd keeps the first yield reported for each item, so later sightings of
                    // the same uid never refill what is left. Only the window end and the position
                    // move.
                    source.Left.TryAdd(yield.Key, yield.Value);
                }
            }
        }

        /// <summary>
        /// A pickup item has been removed - picked up, or despawned.
        /// </summary>
        public int Vanished(string platformId, string item, string uid, long spawnedMs, double x, double y, double z)
        {
            if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(item) || string.IsNullOrEmpty(uid))
            {
                return 0;
            }

            // A client that does not report its pick-ups is counted one at a
            // time, here.
            if (ReportsPickups?.Invoke(platformId) != true)
            {
                return PickedUp(platformId, item, 1, uid, spawnedMs, x, y, z);
            }

            long now = NowMs();
            // Expired halves are settled on every message, not only on Tick, and this runs before
            // the caps below are checked.
            int due = Unclaimed(now);

            // The removal and the client's report are paired by platform and uid. Whichever
            // arrives first waits up to PickupWaitMs for the other.
            string key = platformId + "|" + uid;

            if (_told.TryGetValue(key, out ToldPickup report))
            {
                _told.Remove(key);

                // A report naming a different item drops both halves without counting either.
                if (Same(report.Item, item))
                {
                    due += PickedUp(platformId, item, report.Stack, uid, spawnedMs, x, y, z);
                }

                return due;
            }

            // When the wait list is full, this removal is not held, and its later report will wait
            // alone until it expires.
            if (_vanished.Count < MostWaitingPickups)
            {
                _vanished[key] = new Vanish(platformId, item, uid, spawnedMs, x, y, z, now);
            }

            return due;
        }

        /// <summary>What came out of things, as the client's own feed names it.</summary>
        public int Told(
            string platformId,
            IEnumerable<(string uid, string item, int stack)> pickups)
        {
            if (string.IsNullOrEmpty(platformId) || pickups == null)
            {
                return 0;
            }

            long now = NowMs();
            int due = Unclaimed(now);

            // Once a client has reported, its unreported removals are no
            // longer counted on their own.
            if (_reporters.Count > 100_000)
            {
                _reporters.Clear();
            }

            // Marked before any pairing, so from the first report on, this client's removals wait
            // for its own counts. The set is cleared past 100 000 entries to bound it.
            _reporters.Add(platformId);

            foreach ((string uid, string item, int stack) in pickups)
            {
                if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(item) || stack <= 0)
                {
                    continue;
                }

                string key = platformId + "|" + uid;

                if (_vanished.TryGetValue(key, out Vanish seen))
                {
                    _vanished.Remove(key);

                    if (Same(seen.Item, item))
                    {
                        // The stack is clamped to MostOnePickup, so a client can claim at most 9
                        // 999 from one item.
                        due += PickedUp(platformId, seen.Item, Math.Min(stack, MostOnePickup), uid, seen.SpawnedMs, seen.X, seen.Y, seen.Z);
                    }

                    continue;
                }

                if (_told.Count < MostWaitingPickups)
                {
                    _told[key] = new ToldPickup(item, Math.Min(stack, MostOnePickup), now);
                }
            }

            return due;
        }

        /// <summary>How many pick-ups are being held.</summary>
        public int WaitingPickups => checked(_vanished.Count + _told.Count);

        /// <summary>Settles the pick-ups that have waited too long for the rest of their report.</summary>
        private int Unclaimed(long now)
        {
            int due = 0;

            if (_vanished.Count > 0)
            {
                foreach (KeyValuePair<string, Vanish> entry in _vanished
                    .Where(p => checked(now - p.Value.AtMs) >= PickupWaitMs).ToList())
                {
                    _vanished.Remove(entry.Key);
                    Vanish seen = entry.Value;

                    // Only a client that never reports is counted as one.
                    if (!_reporters.Contains(seen.PlatformId))
                    {
                        due += PickedUp(seen.PlatformId, seen.Item, 1, seen.Uid, seen.SpawnedMs, seen.X, seen.Y, seen.Z);
                    }
                }
            }

            if (_told.Count > 0)
            {
                foreach (string key in _told
                    .Where(p => checked(now - p.Value.AtMs) >= PickupWaitMs).Select(p => p.Key).ToList())
                {
                    _told.Remove(key);
                }
            }

            return due;
        }

        /// <summary>Something has been picked up by a Viking.</summary>
        public int PickedUp(string platformId, string item, int stack, string uid, long spawnedMs, double x, double y, double z)
        {
            if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(item) || stack <= 0)
            {
                return 0;
            }

            // A drop is counted once, however many times it is reported.
            if (_credited.Count > 200_000)
            {
                _credited.Clear();
            }

            // The uid is keyed separately from nodes, so a drop and a node sharing a uid do not
            // block each other.
            if (!_credited.Add("drop|" + uid))
            {
                return 0;
            }

            List<(QuestInstanceRecord instance, QuestDefinition quest, Objective objective)> open =
                Open(platformId, "harvest_node").Where(s => Gathers(s.objective, item)).ToList();

            Source source = SourceOf(item, spawnedMs, x, y, z);
            bool testing = Tests(platformId);

            int counted;
            double pickupX = x, pickupY = y, pickupZ = z;

            // With no matching source, only test mode counts the stack, and then as reported, at
            // the pick-up spot.
            if (source == null)
            {
                if (open.Count == 0)
                {
                    return 0;
                }

                // Nothing gathered nearby produced it. In test mode, which is
                // for doing one's own quests, counting it is the useful
                // behaviour; out of it, it is somebody who has grabbed things
                // the world never handed over.
                if (!testing)
                {
                    Record(platformId, "quest.gather_unmatched", item, uid,
                        stack.ToString(CultureInfo.InvariantCulture) + " not from anything harvested nearby",
                        severity: 1);

                    return 0;
                }

                counted = stack;

                Record(platformId, "quest.gather_test", item, uid,
                    stack.ToString(CultureInfo.InvariantCulture) + " counted in test mode", severity: 0);
            }
            else
            {
                // What came out, not what is in the pile.
                counted = Math.Min(stack, source.Left[item]);
                // SourceOf only returns a source whose Left holds this item with more than zero,
                // so the indexer cannot miss here. The source is drawn down before the rate
                // ceiling below, so a pick-up refused by the ceiling still uses up its share of
                // the pile.
                source.Left[item] -= counted;
                pickupX = source.X;
                pickupY = source.Y;
                pickupZ = source.Z;

                // Used up from the source even when nobody here wants it, so
                // the pile counts once.
                if (open.Count == 0)
                {
                    return 0;
                }
            }

            // No ceiling in test mode.
            if (!testing && !UnderCeiling(_pickups, PickupsPerMinute, platformId, NowMs()))
            {
                Record(platformId, "quest.gather_refused", item, uid,
                    "more than " + PickupsPerMinute.ToString(CultureInfo.InvariantCulture) + " pick-ups a minute",
                    severity: 2);

                return 0;
            }

            // Where it came out, not where it was picked up, decides the area.
            int count = 0;

            foreach ((QuestInstanceRecord instance, QuestDefinition quest, Objective objective) in open)
            {
                if (!InArea(objective, pickupX, pickupY, pickupZ))
                {
                    continue;
                }

                if (!Gathered(instance, quest, objective, item, counted, uid))
                {
                    break;
                }

                count++;
                break;
            }

            return count;
        }

        private Source SourceOf(string item, long spawnedMs, double x, double y, double z)
        {
            Source best = null;
            double bestMetres = DropMetres;

            foreach (Source source in _sources.Values)
            {
                // The window runs from the first sighting of what came out to
                // the last of it, not only from when the node was destroyed.
                if (spawnedMs < source.FirstMs - DropBeforeMs || spawnedMs > source.LastMs + DropAfterMs)
                {
                    continue;
                }

                if (!source.Left.TryGetValue(item, out int left) || left <= 0)
                {
                    continue;
                }

                double metres = Math.Sqrt(
                    (source.X - x) * (source.X - x) +
                    (source.Y - y) * (source.Y - y) +
                    (source.Z - z) * (source.Z - z));

                // The search starts at DropMetres, so nothing further than 40 m is ever returned.
                // At equal distance, the source met later in the loop wins.
                if (metres > bestMetres)
                {
                    continue;
                }

                bestMetres = metres;
                best = source;
            }

            return best;
        }

        /// <summary>A structure has been placed.</summary>
        public int Built(string platformId, string prefab, string uid, double x, double y, double z)
        {
            if (!Types.Contains("build_structure"))
            {
                return 0;
            }

            int count = 0;
            long now = NowMs();

            foreach ((QuestInstanceRecord instance, _, Objective objective) in Open(platformId, "build_structure"))
            {
                if (!Pieces(objective).Any(p => Same(p.Key, prefab)))
                {
                    continue;
                }

                if (!InArea(objective, x, y, z))
                {
                    continue;
                }

                long holdSeconds = Tests(platformId) ? 0 : Number(objective, "must_persist_seconds", 300);
                _pending.Add(new Pending(instance.InstanceId, objective.ObjectiveId, platformId, prefab, uid, now + holdSeconds * 1000, tame: false));
                count++;
            }

            return count;
        }

        /// <summary>A creature has been tamed by a Viking.</summary>
        public int Tamed(string platformId, string prefab, string uid, double x, double y, double z)
        {
            int count = 0;
            long now = NowMs();

            foreach ((QuestInstanceRecord instance, _, Objective objective) in Open(platformId, "tame"))
            {
                if (!Same(Text(objective, "creature"), prefab))
                {
                    continue;
                }

                if (!InArea(objective, x, y, z))
                {
                    continue;
                }

                // Test mode confirms on the next tick. Otherwise the creature has to stay tame for
                // 600 s unless the objective says otherwise.
                long holdSeconds = Tests(platformId) ? 0 : Number(objective, "must_persist_seconds", 600);
                _pending.Add(new Pending(instance.InstanceId, objective.ObjectiveId, platformId, prefab, uid, now + holdSeconds * 1000, tame: true));
                count++;
                // A creature is held for one objective at most.
                break;
            }

            return count;
        }

        /// <summary>A station has produced something.</summary>
        public int Refined(IReadOnlyList<string> platformIds, string station, string output, int count)
        {
            if (platformIds == null || count <= 0)
            {
                return 0;
            }

            int credited = 0;

            // Distinct keeps a player listed twice from being credited twice for one batch.
            foreach (string platformId in platformIds.Distinct(StringComparer.Ordinal))
            {
                foreach ((QuestInstanceRecord instance, QuestDefinition quest, Objective objective) in Open(platformId, "refine"))
                {
                    if (!Same(Text(objective, "station"), station))
                    {
                        continue;
                    }

                    if (!Same(Text(objective, "output"), output))
                    {
                        continue;
                    }

                    // The whole batch count is offered, and Credit clamps it to what is left.
                    if (!Credit(instance, quest, objective, count))
                    {
                        break;
                    }

                    credited++;
                    break;
                }
            }

            return credited;
        }

        /// <summary>One thing has been cooked by one Viking.</summary>
        public int Cooked(string platformId, string station, string output)
        {
            int count = 0;

            foreach ((QuestInstanceRecord instance, QuestDefinition quest, Objective objective) in Open(platformId, "cook"))
            {
                if (!Same(Text(objective, "station"), station))
                {
                    continue;
                }

                if (!Same(Text(objective, "output"), output))
                {
                    continue;
                }

                if (!Credit(instance, quest, objective, delta: 1))
                {
                    break;
                }

                count++;
                break;
            }

            return count;
        }

        /// <summary>
        /// Resolves what has waited long enough, and times out anything left behind.
        /// The time a guarded structure is credited with is capped per pass.
        /// </summary>
        public int Tick()
        {
            long now = NowMs();
            // This is capped at 5 000 ms per pass and is 0 on the first pass, so a long stall
            // between ticks adds at most 5 s of guarding. Example: ticks 30 s apart credit 5 000
            // ms.
            long elapsed = _lastTickMs == 0 ? 0 : Math.Max(0, Math.Min(DropBeforeMs, checked(now - _lastTickMs)));
            _lastTickMs = now;

            // Pending holds are settled first and expired pick-up halves second. Guards are
            // updated last, and only when some published job protects a structure.
            int credited = Due(now);
            credited += Unclaimed(now);

            if (Wanted.Structures)
            {
                credited += Protect(elapsed);
            }

            return credited;
        }

        private int Due(long now)
        {
            int credited = 0;

            foreach (Pending pending in _pending.Where(p => p.DueMs <= now).ToList())
            {
                _pending.Remove(pending);

                // A missing Exists delegate counts as gone, and for a tame so does a missing
                // StillTame. Either way the hold is logged and nothing is credited.
                bool stillThere = Exists?.Invoke(pending.Uid) == true &&
                    (!pending.Tame || StillTame?.Invoke(pending.Uid) == true);

                if (!stillThere)
                {
                    Record(pending.PlatformId, pending.Tame ? "quest.tame_lost" : "quest.piece_gone", pending.Prefab, pending.Uid, "did not last", severity: 1);
                    continue;
                }

                // Pending.Key is instance/objective|uid, so one piece or creature is credited to
                // one objective at most once between clears of _credited.
                if (!_credited.Add(pending.Key))
                {
                    continue;
                }

                // The instance is read again from the store because the hold may have lasted
                // minutes, and its state and progress may have moved on since it was queued.
                QuestInstanceRecord instance = _store.QuestInstance(pending.InstanceId);
                QuestDefinition quest = instance == null ? null : JobViews.ForJob(Definition(instance.QuestId), instance);
                Objective objective = quest?.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, pending.ObjectiveId, StringComparison.Ordinal));
                if (instance == null || quest == null || objective == null)
                {
                    continue;
                }

                // The objective could have been abandoned or ended in the
                // meantime; nothing is credited to one that no longer counts.
                if (!_quests.Counts(instance, objective.ObjectiveId))
                {
                    continue;
                }

                if (pending.Tame)
                {
                    if (Credit(instance, quest, objective, delta: 1))
                    {
                        credited++;
                    }

                    continue;
                }

                // Remembered as a counter on the Viking's record, so it
                // survives a restart.
                KeyValuePair<string, long> piece = Pieces(objective).FirstOrDefault(p => Same(p.Key, pending.Prefab));
                string counter = "bs:" + Key(instance, objective) + ":" + piece.Key;

                // Each piece type is credited only up to the count its objective lists. The
                // counter is written before Credit, so it advances even when Credit then declines.
                if (_store.Counter(instance.PlatformId, counter) >= piece.Value)
                {
                    continue;
                }

                Count(instance.PlatformId, counter, "bs-" + pending.Key);

                if (Credit(instance, quest, objective, delta: 1))
                {
                    credited++;
                }
            }

            return credited;
        }

        private int Protect(long elapsed)
        {
            Func<double, double, double, double, StructureHealth> health = Health;

            if (health == null)
            {
                return 0;
            }

            int credited = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // Only 1 000 accepted instances are read per pass, across all players.
            foreach (QuestInstanceRecord instance in _store.SearchQuestInstances(new QuestInstanceQuery
            {
                States = new[] { QuestState.Accepted },
                Limit = 1000,
            }))
            {
                QuestDefinition quest = JobViews.ForJob(Definition(instance.QuestId), instance);
                if (quest == null)
                {
                    continue;
                }

                foreach (Objective objective in quest.Objectives.Where(o =>
                    string.Equals(o.Type, "protect_structure", StringComparison.Ordinal)))
                {
                    if (!_quests.Counts(instance, objective.ObjectiveId))
                    {
                        continue;
                    }

                    ObjectiveArea area = objective.Area;
                    if (area?.Center == null || area.Center.Count < 3)
                    {
                        continue;
                    }

                    string guardKey = Key(instance, objective);
                    // The key is marked as seen before the health is measured, so an unsampleable
                    // region keeps its guard and its held time.
                    seen.Add(guardKey);

                    StructureHealth measured = health(area.Center[0], area.Center[1], area.Center[2], area.Radius);

                    if (measured == null)
                    {
                        // The region cannot be sampled, which is not the same
                        // as the structure being gone.
                        continue;
                    }

                    if (!_guards.TryGetValue(guardKey, out Guard guard))
                    {
                        // A measure that came back empty is not a baseline of
                        // zero: it is nothing having been measured yet, most
                        // often a reload still registering the pieces. Cached
                        // as zero, the next reading would look like damage
                        // above the cap.
                        if (measured.Pieces == 0 || measured.Current <= 0)
                        {
                            continue;
                        }

                        _guards[guardKey] = guard = new Guard(measured.Current);
                        Record(instance.PlatformId, "quest.guard_started", instance.QuestId, objective.ObjectiveId, measured.Pieces.ToString(CultureInfo.InvariantCulture) + " piece(s)", 0);
                    }

                    // Loss is a fraction of the first baseline, and healing above it counts as 0.
                    // Example: baseline 1 000 and current 400 give 0.6, which is over the default
                    // 0.5 and fails the job.
                    double loss = Math.Max(0, (guard.Baseline - measured.Current) / guard.Baseline);
                    if (loss > Real(objective, "max_damage_pct", 0.5))
                    {
                        _guards.Remove(guardKey);

                        // Failed through the lifecycle, which is what pays the
                        // cost and starts the cooldown. Doing it here alone
                        // would let a Viking re-accept at once.
                        QuestResult failed = _lifecycle.FailInstance(
                            instance,
                            quest,
                            "the structure took " + ((long)(loss * 100)).ToString(CultureInfo.InvariantCulture) + "% damage",
                            Guid.NewGuid().ToString("D"));

                        if (!failed.Ok)
                        {
                            // Either way the loop stops. Once a failure has been attempted, the
                            // instance's other objectives are not looked at this pass.
                            break;
                        }

                        credited++;
                        break;
                    }

                    // Held time only accumulates while the owner is online. Time spent offline
                    // neither counts towards the duration nor ends the guard.
                    if (_lifecycle.IsOnline(instance.PlatformId))
                    {
                        guard.HeldMs += elapsed;
                    }

                    if (guard.HeldMs < Number(objective, "duration_seconds", 60) * 1000)
                    {
                        continue;
                    }

                    _guards.Remove(guardKey);

                    if (Credit(instance, quest, objective, delta: 1))
                    {
                        credited++;
                    }
                }
            }

            // A guard whose objective was not reached this pass is forgotten, and it starts over
            // from a fresh baseline if it comes back. This covers a quest that is no longer
            // accepted, an objective that no longer counts, or an area without a centre.
            foreach (string stale in _guards.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                _guards.Remove(stale);
            }

            return credited;
        }

        /// <summary>
        /// Credits the objective directly - for these types the server saw it
        /// happen.
        /// </summary>
        private bool Credit(QuestInstanceRecord instance, QuestDefinition quest, Objective objective, long delta)
        {
            ObjectiveProgress progress = instance.Objectives.FirstOrDefault(o =>
                string.Equals(o.ObjectiveId, objective.ObjectiveId, StringComparison.Ordinal));

            if (progress == null || progress.IsDone)
            {
                return false;
            }

            // Delta is clamped to what is still required. Example: required 10, current 8 and
            // delta 5 credit 2, and a delta that clamps to 0 credits nothing.
            long count = Math.Min(delta, progress.Required - progress.Current);
            if (count <= 0)
            {
                return false;
            }

            // A new Guid is passed on every call, so two calls here are never treated as the same
            // request.
            return _quests.Progress(
                instance.InstanceId,
                objective.ObjectiveId,
                count,
                quest.TurnInNpc.HasValue,
                Guid.NewGuid().ToString("D")).Ok;
        }

        private static bool UnderCeiling(Dictionary<string, Queue<long>> recent, int ceiling, string platformId, long now)
        {
            if (!recent.TryGetValue(platformId, out Queue<long> times))
            {
                recent[platformId] = times = new Queue<long>();
            }

            // This is a sliding window of the last 60 000 ms. A refused attempt is not enqueued,
            // so the 61st node in a minute waits only until the oldest one ages out.
            while (times.Count > 0 && now - times.Peek() > 60_000)
            {
                times.Dequeue();
            }

            if (times.Count >= ceiling)
            {
                return false;
            }

            times.Enqueue(now);
            return true;
        }

        private void Prune()
        {
            // SourceMs back from the furthest forward any sighting has been,
            // not from the clock.
            if (checked(_latestWorldMs - _prunedAtMs) < DropAfterMs && _sources.Count < MostSources)
            {
                return;
            }

            _prunedAtMs = _latestWorldMs;

            foreach (string uid in _sources.Where(p => p.Value.LastMs < checked(_latestWorldMs - SourceMs)).Select(p => p.Key).ToList())
            {
                _sources.Remove(uid);
            }
        }

        /// <summary>
        /// An area with no landmark, centre or biome counts anywhere.
        /// </summary>
        private bool InArea(Objective objective, double x, double y, double z)
        {
            ObjectiveArea area = objective.Area;
            if (area == null)
            {
                return true;
            }

            // A landmark wins over a centre, and a centre over a biome. A landmark that cannot be
            // placed counts as outside.
            if (area.Landmark != null)
            {
                return QuestObjectives.InPlace(area, _placements, x, y, z) ?? false;
            }

            if (area.Center != null && area.Center.Count >= 3)
            {
                return QuestObjectives.Inside(area, x, y, z);
            }

            if (area.Biome != null)
            {
                // With no world loaded the biome is null, so nothing is inside.
                return string.Equals(_placements.World?.BiomeAt(x, z), area.Biome, StringComparison.Ordinal);
            }

            return true;
        }

        private IEnumerable<(QuestInstanceRecord instance, QuestDefinition quest, Objective objective)> Open(string platformId, string type)
        {
            if (string.IsNullOrEmpty(platformId))
            {
                yield break;
            }

            // At most 100 accepted instances per player are looked at. An objective that no longer
            // counts is skipped here, so every caller sees only live ones.
            foreach (QuestInstanceRecord instance in _store.SearchQuestInstances(new QuestInstanceQuery
            {
                PlatformId = platformId,
                States = new[] { QuestState.Accepted },
                Limit = 100,
            }))
            {
                QuestDefinition quest = JobViews.ForJob(Definition(instance.QuestId), instance);
                if (quest == null)
                {
                    continue;
                }

                foreach (Objective objective in quest.Objectives)
                {
                    if (!string.Equals(objective.Type, type, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (!_quests.Counts(instance, objective.ObjectiveId))
                    {
                        continue;
                    }

                    yield return (instance, quest, objective);
                }
            }
        }

        private void Scan()
        {
            PackLoadResult catalog = _content.Current;
            // Content is rescanned only when the loaded result is a different object. Version goes
            // up by one per rescan, so clients can tell a changed list.
            if (ReferenceEquals(catalog, _scannedFor))
            {
                return;
            }

            _scannedFor = catalog;

            List<Objective> countable = catalog == null
                ? new List<Objective>()
                : catalog.Published.Values.Select(l => l.Definition).OfType<QuestDefinition>()
                    .SelectMany(q => q.Objectives).Where(o => Types.Contains(o.Type)).ToList();

            HashSet<string> Set(IEnumerable<string> names)
            {
                // Empty names and "tag:" names are left out, and matching is case-blind like Same.
                return new HashSet<string>(
                    names.Where(n => n.Length > 0 && !n.StartsWith("tag:", StringComparison.Ordinal)),
                    StringComparer.OrdinalIgnoreCase);
            }

            _wanted = new WorkWanted(
                checked(_wanted.Version + 1),
                Set(countable.Where(o => o.Type == "harvest_node")
                    .SelectMany(o => GatherItems(o).Select(p => p.Key).Append(Text(o, "item")))),
                Set(countable.Where(o => o.Type == "harvest_node").Select(o => Text(o, "node"))),
                Set(countable.Where(o => o.Type == "build_structure").SelectMany(o => Pieces(o).Select(p => p.Key))),
                Set(countable.Where(o => o.Type == "tame").Select(o => Text(o, "creature"))),
                Set(countable.Where(o => o.Type == "refine" || o.Type == "cook").Select(o => Text(o, "station"))),
                countable.Any(o => o.Type == "protect_structure"));
        }

        private QuestDefinition Definition(string questId)
        {
            return _catalog.Find(questId);
        }

        /// <summary>
        /// Remembers a count on the Viking's own record.
        /// </summary>
        private void Count(string platformId, string counter, string group, long delta = 1)
        {
            _store.ApplyPlayerState(new PlayerStateChange
            {
                // Capped: an id arriving over the wire must not become an
                // arbitrarily long primary key.
                GroupId = group.Length > 64 ? group.Substring(0, 64) : group,
                PlatformId = platformId,
                Counters = new Dictionary<string, long>(StringComparer.Ordinal) { [counter] = delta },
                AtMs = NowMs(),
            });
        }

        /// <summary>The per-instance counter one job uses for one thing.</summary>
        public static string GatherCounter(long instanceId, string objectiveId, string item)
        {
            // The item is upper-cased invariantly so the key matches however the item is cased, in
            // line with the case-blind matching in Same. A null item becomes empty.
            return "hv:" + instanceId.ToString(CultureInfo.InvariantCulture) + "/" + objectiveId + ":" + (item ?? string.Empty).ToUpperInvariant();
        }

        /// <summary>What a gathering objective asks for, item by item.</summary>
        public static List<KeyValuePair<string, long>> GatherItems(Objective objective)
        {
            return objective != null && objective.Args.TryGetValue("items", out object items)
                && items is IEnumerable<KeyValuePair<string, long>> counted
                    ? counted.ToList()
                    : new List<KeyValuePair<string, long>>();
        }

        /// <summary>
        /// Who the hand-in npc of this objective is. Where it names the board,
        /// the job's own hand-in stands for it.
        /// </summary>
        public static string HandInTo(Objective objective, QuestInstanceRecord instance)
        {
            string declared = HandInTo(objective);
            // A declared board npc is replaced by the job's own hand-in. With no instance or job,
            // the result is empty, which means not handed in.
            return JobInfo.IsBoardNpc(declared) ? instance?.Job?.HandIn ?? string.Empty : declared;
        }

        public static string HandInTo(Objective objective) => objective != null
            && objective.Args.TryGetValue("hand_in_to", out object to)
            ? (to is AliveId id ? id.ToString() : to as string ?? string.Empty)
            : string.Empty;

        /// <summary>
        /// The same list for what a client asks around for, which differs only
        /// in that an old job with nothing but the plain item names it still
        /// names something.
        /// </summary>
        public static List<KeyValuePair<string, long>> WantedItems(Objective objective)
        {
            List<KeyValuePair<string, long>> items = GatherItems(objective);

            if (items.Count > 0 || objective == null)
            {
                return items;
            }

            string single = Text(objective, "item");

            // An old single-item objective asks for its "count", at least 1 and 1 when missing.
            return single.Length > 0
                ? new List<KeyValuePair<string, long>> { new KeyValuePair<string, long>(single, Math.Max(1, Number(objective, "count", 1))) }
                : items;
        }

        /// <summary>
        /// How much of one item in one stack a person has already gathered for
        /// a job that is handed in.
        /// </summary>
        public static string GatheredCounter(long instanceId, string objectiveId, string item)
        {
            return "hg:" + instanceId.ToString(CultureInfo.InvariantCulture) + "/" + objectiveId + ":" + (item ?? string.Empty).ToUpperInvariant();
        }

        /// <summary>Whom to tell that something has been gathered for a job.</summary>
        public Action<QuestInstanceRecord> Gained { get; set; }

        /// <summary>Whether a pick-up of this item is this job's to count.</summary>
        private static bool Gathers(Objective objective, string item) =>
            Same(Text(objective, "item"), item) ||
            GatherItems(objective).Any(p => Same(p.Key, item));

        /// <summary>
        /// Credits a pick-up to a gathering objective, up to what each item
        /// asks for. A job that is handed in only remembers what was gathered.
        /// </summary>
        private bool Gathered(
            QuestInstanceRecord instance,
            QuestDefinition quest,
            Objective objective,
            string item,
            long take,
            string uid)
        {
            // A hand-in job never moves progress here. It only records what was gathered, up to
            // what is still owed.
            if (HandInTo(objective, instance).Length > 0)
            {
                return Earned(instance, objective, item, take, uid);
            }

            List<KeyValuePair<string, long>> items = GatherItems(objective);
            if (items.Count == 0)
            {
                // An objective with no item list takes the whole amount. Credit still clamps it to
                // what is required.
                return Credit(instance, quest, objective, take);
            }

            KeyValuePair<string, long> wanted = items.FirstOrDefault(p => Same(p.Key, item));
            if (wanted.Key == null)
            {
                return false;
            }

            string counter = GatherCounter(instance.InstanceId, objective.ObjectiveId, wanted.Key);
            long already = _store.Counter(instance.PlatformId, counter);
            // Example: 20 wanted, 15 already counted and a stack of 8 give 5. The counter is
            // written before Credit, so it advances even if Credit declines.
            long earned = Math.Min(take, wanted.Value - already);
            if (earned <= 0)
            {
                return false;
            }

            Count(instance.PlatformId, counter, "hv-" + instance.InstanceId.ToString(CultureInfo.InvariantCulture) + "-" + uid, earned);
            return Credit(instance, quest, objective, earned);
        }

        /// <summary>
        /// Remembers what was gathered for a job that is handed in, and tells
        /// the Viking.
        /// </summary>
        /// <returns>Whether anything was counted.</returns>
        private bool Earned(
            QuestInstanceRecord instance,
            Objective objective,
            string item,
            long take,
            string uid)
        {
            KeyValuePair<string, long> wanted = WantedItems(objective).FirstOrDefault(p => Same(p.Key, item));
            if (wanted.Key == null)
            {
                return false;
            }

            long earnedAlready = _store.Counter(instance.PlatformId, GatherCounter(instance.InstanceId, objective.ObjectiveId, wanted.Key));

            string seen = GatheredCounter(instance.InstanceId, objective.ObjectiveId, wanted.Key);
            long counted = _store.Counter(instance.PlatformId, seen);
            // Both what was credited and what was merely gathered use up the allowance. Example:
            // 20 wanted, 5 credited, 10 gathered and a take of 8 give 5.
            long earned = Math.Min(take, wanted.Value - earnedAlready - counted);
            if (earned <= 0)
            {
                return false;
            }

            Count(instance.PlatformId, seen, "hg-" + instance.InstanceId.ToString(CultureInfo.InvariantCulture) + "-" + uid, earned);

            try
            {
                // The listener gets the instance as stored now, falling back to the one passed in.
                // A throwing listener is logged and does not undo the count.
                Gained?.Invoke(_store.QuestInstance(instance.InstanceId) ?? instance);
            }
            catch (Exception ex)
            {
                _log.Warning("ALIVE quests: could not tell " + instance.PlatformId + " what they have gathered: " + ex.Message);
            }

            // True means the gathered counter moved, not that the objective's progress did.
            return true;
        }

        private bool Tests(string platformId)
        {
            return Testing?.Invoke(platformId) == true;
        }

        private void Record(string platformId, string eventName, string subject, string sub, string detail, int severity)
        {
            try
            {
                _store.AppendActivity(new ActivityEntry
                {
                    AtUnixMs = NowMs(),
                    PlatformId = platformId,
                    Category = ActivityCategory.Quests,
                    Event = eventName,
                    SubjectId = subject ?? string.Empty,
                    SubjectSub = sub ?? string.Empty,
                    Detail = detail ?? string.Empty,
                    Severity = severity,
                });
            }
            catch (Exception ex)
            {
                _log.Failure("ALIVE quests: an event could not be recorded in the activity log.", ex);
            }
        }

        private static List<KeyValuePair<string, long>> Pieces(Objective objective)
        {
            return objective.Args.TryGetValue("pieces", out object pieces)
                && pieces is IEnumerable<KeyValuePair<string, long>> counted ? counted.ToList()
                : new List<KeyValuePair<string, long>>();
        }

        private static bool Same(string a, string b)
        {
            // An empty first argument never matches, so an objective missing the named arg matches
            // nothing.
            return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Key(QuestInstanceRecord instance, Objective objective)
        {
            return instance.InstanceId.ToString(CultureInfo.InvariantCulture) + "/" + objective.ObjectiveId;
        }

        private static string Text(Objective objective, string name)
        {
            return objective.Args.TryGetValue(name, out object value) && value is string text
                ? text
                : string.Empty;
        }

        private static long Number(Objective objective, string name, long fallback)
        {
            // Only a boxed long is read. Any other type gives the fallback.
            return objective.Args.TryGetValue(name, out object value) && value is long number
                ? number
                : fallback;
        }

        private static double Real(Objective objective, string name, double fallback)
        {
            if (!objective.Args.TryGetValue(name, out object value))
            {
                return fallback;
            }

            // Accepts a double or a whole number. Anything else falls back.
            if (value is double real)
            {
                return real;
            }

            if (value is long whole)
            {
                return whole;
            }

            return fallback;
        }

        private long NowMs()
        {
            // SpecifyKind makes the clock's value read as UTC whatever Kind it carries, so
            // local-time offsets never shift it.
            return new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        // The kinds of objective this ever acts on.
        private static readonly HashSet<string> Types = new HashSet<string>(StringComparer.Ordinal)
        {
            "harvest_node",
            "protect_structure",
            "tame",
            "refine",
            "cook",
        };

        private sealed class Pending
        {
            internal Pending(long instanceId, string objectiveId, string platformId, string prefab, string uid, long dueMs, bool tame)
            {
                InstanceId = instanceId;
                ObjectiveId = objectiveId;
                PlatformId = platformId;
                Prefab = prefab;
                Uid = uid;
                DueMs = dueMs;
                Tame = tame;
            }

            internal long InstanceId { get; }
            internal string ObjectiveId { get; }
            internal string PlatformId { get; }
            internal string Prefab { get; }
            internal string Uid { get; }
            internal long DueMs { get; }
            internal bool Tame { get; }
            /// <summary>
            /// The same shape as Key(instance, objective) plus the uid. It is added to _credited
            /// when the hold resolves.
            /// </summary>
            internal string Key => InstanceId.ToString(CultureInfo.InvariantCulture) + "/" + ObjectiveId + "|" + Uid;
        }

        /// <summary>A pick-up the server has seen leave, waiting on being said how much.</summary>
        private sealed class Vanish
        {
            internal Vanish(string platformId, string item, string uid, long spawnedMs, double x, double y, double z, long atMs)
            {
                PlatformId = platformId;
                Item = item;
                Uid = uid;
                SpawnedMs = spawnedMs;
                X = x;
                Y = y;
                Z = z;
                AtMs = atMs;
            }

            internal string PlatformId { get; }
            internal string Item { get; }
            internal string Uid { get; }
            internal long SpawnedMs { get; }
            internal double X { get; }
            internal double Y { get; }
            internal double Z { get; }
            internal long AtMs { get; }
        }

        /// <summary>What a client said came out of something, waiting on the removal of it.</summary>
        private sealed class ToldPickup
        {
            internal ToldPickup(string item, int stack, long atMs)
            {
                Item = item;
                Stack = stack;
                AtMs = atMs;
            }

            internal string Item { get; }
            internal int Stack { get; }
            internal long AtMs { get; }
        }

        private sealed class Source
        {
            internal Source(long atMs)
            {
                FirstMs = atMs;
                LastMs = atMs;
            }

            internal Dictionary<string, int> Left { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            internal long FirstMs { get; }
            internal long LastMs { get; set; }
            internal double X { get; set; }
            internal double Y { get; set; }
            internal double Z { get; set; }
        }

        private sealed class Guard
        {
            internal Guard(double baseline)
            {
                Baseline = baseline;
            }

            internal double Baseline { get; }
            internal long HeldMs { get; set; }
        }
    }
}
