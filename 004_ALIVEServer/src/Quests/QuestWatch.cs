/*
 * Turns what players do into progress on the objectives of accepted quest instances, passing every
 * change through the quest engine's Progress and Reset calls and, when a required no_death
 * objective is broken, through the lifecycle's FailInstance. Some events arrive ready-made: joins,
 * departures, deaths, ledger postings and shop trades. Everything else comes from Tick, which
 * reads each watched player's position once and dispatches each sampled objective type to its own
 * step routine. Timers, fractional amounts not yet credited, carried minor units and raid tracking
 * are kept in memory per instance and objective. Facts that must hold only once, such as
 * discovered places, distinct traded items and death counts, are stored as player counters. Scan
 * caches which objective types the current content pack uses, so an entry point returns at once
 * when nothing it feeds is loaded.
 */
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Economy;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.World;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ALIVE.Server.Quests
{
    /// <summary>
    /// Turns player behaviour into objective progress. Everything it notices
    /// funnels through <see cref="QuestEngine.Progress"/> / <see cref="QuestEngine.Reset"/> - the
    /// engine stays the only thing that decides what is counted.
    ///
    /// The watch runs from the world's tick. Time between two ticks is read
    /// from the clock and capped at five seconds; objectives timed in the
    /// world domain use the world's own seconds instead, capped at half an
    /// hour.
    ///
    /// Each entry point returns at once when no loaded quest uses what it
    /// watches.
    /// </summary>
    public sealed class QuestWatch
    {
        public const double TeleportMetresPerSecond = 25.0;

        /// <summary>How far a player must have moved before
        /// <c>require_activity</c> time starts counting.</summary>
        public const double ActivityMetres = 20.0;

        /// <summary>A death this soon after joining is forgiven without
        /// counting against any objective.</summary>
        public const long ActivityWindowMs = 60_000;

        public const long DeathGraceMs = 60_000;

        /// <summary>How often accrued progress that does not complete a step
        /// is handed to the engine, in milliseconds.</summary>
        public const long CreditEveryMs = 10_000;

        public const double RaidShare = 0.5;

        /// <summary>
        /// Kinds of trade parts, as compared with each part's Kind in ValueOf and Items: items,
        /// coin currency counted in minor units, and pack currency taken as whole units.
        /// </summary>
        private const int ItemPart = 1;
        private const int CurrencyPart = 2;
        private const int PackCurrencyPart = 4;

        /// <summary>
        /// Holds join times and movement history per player; when the caller passes one in, it is
        /// shared with the caller, otherwise this watch makes its own.
        /// </summary>
        private readonly PlayerSteps _playerSteps;
        /// <summary>
        /// Reader over _playerSteps that Take uses to turn a raw position into distance, speed,
        /// teleport and moved figures.
        /// </summary>
        private readonly PlayerStepsReader _looks;
        private readonly QuestEngine _quests;
        private readonly IAliveStore _store;
        private readonly ContentService _content;
        /// <summary>
        /// Built from the content service in the constructor; Definition resolves quest ids through
        /// it.
        /// </summary>
        private readonly QuestCatalog _catalog;
        private readonly NpcPlacements _placements;
        private readonly QuestLifecycle _lifecycle;
        private readonly IAliveLog _log;
        private readonly IClock _clock;

        /// <summary>
        /// In-memory step state, keyed by Key(instance, objective) as "instanceId/objectiveId". It
        /// lives only as long as this object, so timers and carried remainders start over on
        /// restart.
        /// </summary>
        private readonly Dictionary<string, StepState> _steps =
            new Dictionary<string, StepState>(StringComparer.Ordinal);
        /// <summary>
        /// The content pack the flags below were computed for; it is compared by reference, not by
        /// contents.
        /// </summary>
        private object _scannedFor;
        private bool _anySampled;
        private bool _anyLedgered;
        private bool _anyLairs;
        /// <summary>
        /// Zero means no tick has run yet, so the first Tick credits no elapsed time.
        /// </summary>
        private long _lastTickMs;
        /// <summary>
        /// Null until the world clock has reported a value once; world-domain time accrues only
        /// between two known readings.
        /// </summary>
        private double? _lastWorldSeconds;

        public QuestWatch(
            QuestEngine quests,
            IAliveStore store,
            ContentService content,
            NpcPlacements placements,
            QuestLifecycle lifecycle,
            IAliveLog log,
            IClock clock,
            PlayerSteps steps = null)
        {
            _quests = quests ?? throw new ArgumentNullException(nameof(quests));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _catalog = new QuestCatalog(_content);
            _placements = placements ?? throw new ArgumentNullException(nameof(placements));
            _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _playerSteps = steps ?? new PlayerSteps();
            _looks = _playerSteps.NewReader();
        }

        /// <summary>
        /// Objective types read from position samples in Tick. Open also falls back to this set
        /// when it is given no type, so Died only ever looks at these types.
        /// </summary>
        private static readonly HashSet<string> Sampled = new HashSet<string>(StringComparer.Ordinal)
        {
            "enter_biome", "reach_altitude",
            "travel_distance", "survive_duration",
            "no_death", "survive_event",
            "endure_weather", "reach_relationship",
            "discover_location"
        };
        /// <summary>
        /// Objective types fed from Posted and Traded rather than from the tick; their step state
        /// is exempt from the pruning in Tick.
        /// </summary>
        private static readonly HashSet<string> Ledgered = new HashSet<string>(StringComparer.Ordinal)
        {
            "spend_currency", "earn_currency", "trade_value"
        };

        /// <summary>Every type this watches.</summary>
        public static IReadOnlyCollection<string> Types =>
            Sampled.Concat(Ledgered).ToList();

        // --- events that arrive already decided --------------------------

        /// <summary>A player joined. Journeys restart from here.</summary>
        public void SessionStarted(string platformId)
        {
            if (string.IsNullOrEmpty(platformId)) return;
            // Stores the join time that Died compares against when deciding whether a death is
            // forgiven.
            _playerSteps.Joined(platformId, NowMs());
        }

        /// <summary>A player left. A contiguous journey does not span the
        /// gap, so it is reset.</summary>
        public void SessionEnded(string platformId)
        {
            if (string.IsNullOrEmpty(platformId)) return;
            _playerSteps.Left(platformId);
            // The contiguous argument defaults to false, so only journeys that ask for it are
            // reset on leaving.
            foreach ((var instance, var quest, var objective) in Open(platformId, "travel_distance", false))
            {
                if (Bool(objective, "contiguous", false))
                    Reset(instance, objective, "left the world");
            }
        }

        /// <summary>Called when a player dies. A death within a minute of
        /// joining is forgiven and changes nothing.
        ///
        /// Returns how many objectives or quests were reset or failed.</summary>
        public int Died(string platformId)
        {
            if (string.IsNullOrEmpty(platformId)) return 0;

            var now = NowMs();
            var joined = _playerSteps.JoinedMs(platformId);
            // Example: joined at 1_000_000 ms and died at 1_050_000 ms, a gap of 50_000, which is
            // under 60_000, so the death is forgiven. A player with no recorded join time is never
            // forgiven.
            var forgiven = joined.HasValue && now - joined.Value < ActivityWindowMs;
            // Runs whether or not the death is forgiven, but only for a player with a recorded
            // join time.
            if (joined.HasValue) _playerSteps.Lost(platformId);

            if (forgiven)
            {
                Record(platformId, "quest.death_forgiven", string.Empty,
                    "within a minute of joining", string.Empty);
                return 0;
            }

            var advanced = 0;
            // One correlation for the whole death, shared by every no_death count and any quest
            // failure it causes.
            var correlation = Guid.NewGuid().ToString("D");

            // A contiguous journey or a survival that forbids dying starts
            // over; an event being watched remembers the death so it is not
            // credited as survived.
            foreach ((var instance, var quest, var objective) in Open(platformId, null, true))
            {
                switch (objective.Type)
                {
                    case "no_death":
                    {
                        advanced += Death(instance, quest, objective, correlation);
                        break;
                    }
                    case "survive_duration":
                    {
                        // Pending is cleared before the reset so that distance or seconds accrued
                        // before dying cannot be flushed into the fresh count later.
                        if (!Bool(objective, "no_death", false) || Done(instance, objective)) break;
                        State(instance, objective).Pending = 0;
                        if (Reset(instance, objective, "died")) advanced++;
                        break;
                    }
                    case "travel_distance":
                    {
                        if (!Bool(objective, "contiguous", false) || Done(instance, objective)) break;
                        State(instance, objective).Pending = 0;
                        if (Reset(instance, objective, "died")) advanced++;
                        break;
                    }
                    case "survive_event":
                    {
                        // Marked even when the objective is done; Raid reads the flag when the
                        // watched raid ends and then clears it.
                        State(instance, objective).Died = true;
                        break;
                    }
                }
            }

            return advanced;
        }

        /// <summary>Told a set of ledger postings landed. A
        /// <c>spend_currency</c> step counts the debit legs in its currency,
        /// an <c>earn_currency</c> step the credit legs; minor units are
        /// converted into whole coins and the remainder carried.</summary>
        public int Posted(IReadOnlyList<LedgerPosting> legs)
        {
            if (legs == null || legs.Count == 0) return 0;
            if (!AnyLedgered()) return 0;

            var advanced = 0;
            foreach (var leg in legs)
            {
                // A zero delta is neither spending nor earning and is skipped.
                if (leg.DeltaMinor == 0) continue;
                var spending = leg.DeltaMinor < 0;
                var type = spending ? "spend_currency" : "earn_currency";

                foreach ((var instance, var quest, var objective) in Open(leg.PlatformId, type, false))
                {
                    // Ref renders an id argument as its string form, so the currency must match
                    // the leg's id exactly, case included.
                    if (!string.Equals(Ref(objective, "currency"), leg.CurrencyId, StringComparison.Ordinal)) continue;
                    if (spending ? !Spends(leg, objective) : !Earns(leg, objective)) continue;

                    var state = State(instance, objective);
                    // Example: a unit of 100 with 250 pending gives 2 whole coins and carries 50;
                    // a later leg of 70 makes 120, which gives 1 coin and carries 20. The
                    // remainder is kept even when Credit reports failure.
                    var unit = MinorPerCoin(leg.CurrencyId);
                    // Debit legs are negative, so the magnitude is used for both directions.
                    state.PendingMinor += Math.Abs(leg.DeltaMinor);
                    var whole = state.PendingMinor / unit;
                    if (whole <= 0) continue;
                    state.PendingMinor -= whole * unit;
                    if (Credit(instance, quest, objective, whole, leg.Correlation)) advanced++;
                }
            }
            return advanced;
        }

        /// <summary>Told a shop deal finished.
        /// Credits a <c>trade_value</c> step with the trade's value.</summary>
        public int Traded(ShopTradeRecord trade)
        {
            if (trade == null) return 0;
            if (!AnyLedgered()) return 0;

            var advanced = 0;
            foreach ((var instance, var quest, var objective) in Open(trade.PlatformId, "trade_value", false))
            {
                var shop = Ref(objective, "shop");
                // An empty shop argument means a trade at any shop counts.
                if (shop.Length > 0 && !string.Equals(shop, trade.ShopId, StringComparison.Ordinal)) continue;
                // Direction defaults to "any", which accepts every kind except withdrawals.
                if (!Direction(Text(objective, "direction", "any"), trade.Kind)) continue;

                var value = ValueOf(trade);
                if (value <= 0) continue;

                // distinct_items is read only when the argument is stored as a long; otherwise it
                // is 0 and no distinct tracking happens.
                var distinct = Number(objective, "distinct_items", 0);
                if (distinct > 0)
                {
                    // Each distinct item is a counter of its own, bumped at
                    // most once per instance, so the same item never counts
                    // twice.
                    foreach (var item in Items(trade))
                    {
                        // One marker per instance, objective and item id. It is checked before
                        // counting, so each item adds to the distinct counter at most once.
                        var marker = "tv:" + instance.InstanceId.ToString(CultureInfo.InvariantCulture)
                             + "/" + objective.ObjectiveId + ":" + item;
                        if (_store.Counter(instance.PlatformId, marker) > 0) continue;
                        // Group ids are built from the trade and item, so the same trade applied
                        // twice is grouped as one change.
                        Count(instance.PlatformId, marker, 1, "tv-" + trade.TradeId + "-" + item);
                        Count(instance.PlatformId, DistinctCounter(instance, objective), 1,
                            "tvd-" + trade.TradeId + "-" + item);
                    }
                }

                var progress = Progress(instance, objective);
                if (progress == null) continue;

                // Example: required 500, current 450, distinct 3 with only 2 counted gives a
                // ceiling of 49, and a trade worth 80 credits 49. Holding back that last unit
                // keeps value alone from completing the step before enough distinct items are
                // traded.
                var ceiling = progress.Required - progress.Current;
                if (distinct > 0 && _store.Counter(instance.PlatformId, DistinctCounter(instance, objective)) < distinct)
                    ceiling -= 1;

                // A ceiling of zero or less credits nothing.
                var delta = Math.Min(value, ceiling);
                if (delta > 0 && Credit(instance, quest, objective, delta, string.Empty)) advanced++;
            }
            return advanced;
        }

        /// <summary>Spawn steps the host should place right now: ones whose
        /// quest is accepted and whose objective is not yet done and still
        /// counts. Empty unless a pack asks.</summary>
        public IReadOnlyList<LairStep> Lairs()
        {
            // Scan refreshes _anyLairs for the current pack before it is read.
            Scan();
            if (!_anyLairs) return Array.Empty<LairStep>();

            var steps = new List<LairStep>();
            // Asks for at most 1000 accepted instances across all players.
            var rows = _store.SearchQuestInstances(new QuestInstanceQuery
            { States = new[] { QuestState.Accepted }, Limit = 1000 });

            foreach (var instance in rows)
            {
                var quest = JobViews.ForJob(Definition(instance.QuestId), instance);
                if (quest == null) continue;

                foreach (var objective in quest.Objectives)
                {
                    if (!objective.Args.TryGetValue("spawn_when_near", out var raw)) continue;
                    // Only a SpawnWhenNear value qualifies; any other value under this key is
                    // ignored.
                    if (!(raw is SpawnWhenNear when)) continue;
                    var progress = Progress(instance, objective);
                    if (progress == null || progress.IsDone) continue;
                    // The engine decides whether the objective still counts, for example when it
                    // is not yet open in the quest's flow.
                    if (!_quests.Counts(instance, objective.ObjectiveId)) continue;

                    steps.Add(new LairStep(
                        instance.PlatformId, instance.QuestId, objective.ObjectiveId, when));
                }
            }
            return steps;
        }

        // --- the world runtime's tick ------------------------------------

        /// <summary>Samples every watched player, once, and advances their
        /// steps. Called from the world's own tick.
        ///
        /// One position query per player per tick, and only when some open
        /// quest actually watches positions.
        ///
        /// Returns how many objectives moved.</summary>
        public int Tick()
        {
            var now = NowMs();
            // Example: ticks at 10_000 and 10_250 give 250 ms; a 12 s gap is capped at 5000; a
            // clock that goes backwards gives 0.
            var elapsed = _lastTickMs == 0 ? 0 : Math.Max(0, Math.Min(5000, now - _lastTickMs));
            _lastTickMs = now;

            // World-domain timers follow the world's own seconds rather than
            // the clock, capped so a long jump is not credited at once.
            var worldNow = _lifecycle.WorldSeconds?.Invoke();
            // The cap is 1800 world seconds per tick.
            var worldElapsed = worldNow.HasValue && _lastWorldSeconds.HasValue
                ? Math.Max(0, Math.Min(1800, worldNow.Value - _lastWorldSeconds.Value))
                : 0;
            _lastWorldSeconds = worldNow;

            // Both clocks are updated before this early return, so a stretch with no watched
            // quests is never credited later as one large gap.
            if (!AnySampled()) return 0;

            var world = _placements.World;
            if (world == null) return 0;

            var rows = _store.SearchQuestInstances(new QuestInstanceQuery
            { States = new[] { QuestState.Accepted }, Limit = 1000 });

            // Read once per tick and shared by every survive_event objective.
            var raid = world.Raid();
            // Caches one sample per player, including null for a player who is absent, so several
            // instances of one player cost one position query.
            var positions = new Dictionary<string, Sample?>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var moved = 0;

            foreach (var instance in rows)
            {
                var quest = JobViews.ForJob(Definition(instance.QuestId), instance);
                if (quest == null) continue;
                if (!quest.Objectives.Any(o => Sampled.Contains(o.Type))) continue;

                if (!positions.TryGetValue(instance.PlatformId, out var at))
                {
                    at = Take(world, instance.PlatformId, now);
                    positions[instance.PlatformId] = at;
                }

                foreach (var objective in quest.Objectives)
                {
                    if (!Sampled.Contains(objective.Type)) continue;
                    var progress = Progress(instance, objective);
                    if (progress == null) continue;

                    // The key is marked as seen before the done and counts checks, so the state of
                    // an instance that is still accepted survives pruning.
                    var key = Key(instance, objective);
                    seen.Add(key);

                    if (progress.IsDone) continue;
                    if (!_quests.Counts(instance, objective.ObjectiveId)) continue;

                    // A failure in one objective is logged and the remaining objectives still run
                    // this tick.
                    try
                    {
                        if (Step(instance, quest, objective, progress, at, world, raid, now, elapsed, worldElapsed)) moved++;
                    }
                    catch (Exception ex)
                    {
                        _log.Failure(
                            "ALIVE quests: watching " + quest.Envelope.Id + "/" + objective.ObjectiveId
                            + " for " + instance.PlatformId + " failed.", ex);
                    }
                }
            }

            // Drop state for instances that have closed, so the map does not
            // grow for the life of the server.
            foreach (var closed in _steps.Keys.Where(k => !seen.Contains(k) && !_steps[k].Ledger).ToList())
                _steps.Remove(closed);

            return moved;
        }

        private bool Step(
            QuestInstanceRecord instance,
            QuestDefinition quest,
            Objective objective,
            ObjectiveProgress progress,
            Sample? sample,
            IWorldView world,
            WorldRaid raid,
            long now,
            long elapsed,
            double worldElapsed)
        {
            // Created on first use with LastCreditMs set to now.
            var state = State(instance, objective);

            if (objective.Type == "reach_relationship")
            {
                // Uses the npc argument, or the place argument when npc is empty. The threshold is
                // the value argument read as a long, defaulting to 0. This is checked every tick
                // without needing a position.
                var key = Ref(objective, "npc");
                if (key.Length == 0) key = Ref(objective, "place");
                if (key.Length > 0 && _store.Relationship(instance.PlatformId, key) >= Number(objective, "value", 0))
                    return Credit(instance, quest, objective, 1, string.Empty);
                return false;
            }
            // Decided from stored counters and the other objectives, not from position.
            if (objective.Type == "no_death")
                return NoDeath(instance, quest, objective);

            // Without a sample the player is offline or not found, so any dwell timer restarts.
            // survive_event still books watched time with no nearness, which counts against the
            // half-time share.
            if (sample == null) { state.DwellMs = 0; return objective.Type == "survive_event"
                    ? Raid(instance, quest, objective, state, default(Sample?), raid, elapsed) : false; }
            var at = sample.Value;

            switch (objective.Type)
            {
                case "enter_biome":
                {
                    var inside = string.Equals(world.BiomeAt(at.X, at.Z), Text(objective, "biome", string.Empty), StringComparison.Ordinal);
                    return Dwell(instance, quest, objective, state, inside, elapsed);
                }

                case "reach_altitude":
                {
                    var value = Real(objective, "threshold_m", 0);
                    // With axis "depth" the player must be at or below the threshold, otherwise at
                    // or above it; the threshold defaults to 0.
                    var reached = string.Equals(Text(objective, "axis", "altitude"), "depth", StringComparison.Ordinal)
                        ? at.Y <= value : at.Y >= value;
                    return Dwell(instance, quest, objective, state, reached && InArea(objective, world, at), elapsed);
                }

                case "discover_location":
                {
                    return Discover(instance, quest, objective, world.PlaceAt(at.X, at.Z));
                }

                case "travel_distance":
                {
                    return Travel(instance, quest, objective, progress, state, world, at, now);
                }

                case "survive_duration":
                {
                    var inside = InArea(objective, world, at) && InBiome(objective, world, at) &&
                                 (!Bool(objective, "require_activity", true) || at.Moved > ActivityMetres);
                    // With domain "world" the capped world seconds are used; otherwise tick
                    // milliseconds are converted, so 250 ms becomes 0.25 s.
                    var seconds = string.Equals(Text(objective, "domain", "real"), "world", StringComparison.Ordinal)
                        ? worldElapsed : elapsed / 1000.0;
                    return Accrue(instance, quest, objective, progress, state, inside ? seconds : 0, now);
                }

                case "endure_weather":
                {
                    var weather = world.WeatherAt(at.X, at.Z);
                    // Weather names are compared ignoring case, unlike biome names.
                    var inside = string.Equals(weather, Text(objective, "weather", string.Empty), StringComparison.OrdinalIgnoreCase);
                    return Accrue(instance, quest, objective, progress, state, inside ? elapsed / 1000.0 : 0, now);
                }

                case "survive_event":
                {
                    return Raid(instance, quest, objective, state, at, raid, elapsed);
                }
            }
            return false;
        }

        // --- steps ------------------------------------------------------

        private bool Dwell(QuestInstanceRecord instance, QuestDefinition quest, Objective objective, StepState state, bool inside, long elapsed)
        {
            // Stepping outside resets the timer, so presence must be continuous. With the default
            // of 3 seconds and 1000 ms ticks, the credit lands on the third tick inside and timing
            // then starts again from zero.
            if (!inside) { state.DwellMs = 0; return false; }
            state.DwellMs += elapsed;
            // A negative dwell_seconds is clamped to 0, which credits on the first tick inside.
            var needed = Math.Max(0, Number(objective, "dwell_seconds", 3)) * 1000;
            if (state.DwellMs < needed) return false;
            state.DwellMs = 0;
            return Credit(instance, quest, objective, 1, string.Empty);
        }

        private bool Travel(QuestInstanceRecord instance, QuestDefinition quest, Objective objective,
            ObjectiveProgress progress, StepState state, IWorldView world, Sample at, long now)
        {
            if (at.Teleported)
            {
                // A non-contiguous journey keeps what it has but gets nothing for the jump,
                // because the segment is never read.
                if (Bool(objective, "contiguous", false))
                {
                    state.Pending = 0;
                    Reset(instance, objective, "teleported");
                }
                return false;
            }

            var metres = at.Segment;
            // A standing player still flushes, so distance already pending is delivered when the
            // beat comes round.
            if (metres <= 0) return Flush(instance, quest, objective, progress, state, now);

            var mode = Text(objective, "mode", "any");
            if (!string.Equals(mode, "any", StringComparison.Ordinal))
            {
                var water = world.OverWater(at.X, at.Z);
                // Sailing means known to be over water and moving at 3 or more.
                var sailing = water == true && at.Speed >= 3;
                // Mode "sail" keeps the segment only while sailing. Any other mode except "any"
                // keeps it only when the position is known not to be over water, so an unknown
                // water state drops it.
                if (string.Equals(mode, "sail", StringComparison.Ordinal) ? !sailing : water != false)
                    metres = 0;
            }

            if (!InBiome(objective, world, at)) metres = 0;
            return Accrue(instance, quest, objective, progress, state, metres, now);
        }

        private bool Accrue(QuestInstanceRecord instance, QuestDefinition quest, Objective objective,
            ObjectiveProgress progress, StepState state, double amount, long now)
        {
            if (amount > 0) state.Pending += amount;
            return Flush(instance, quest, objective, progress, state, now);
        }

        private bool Flush(QuestInstanceRecord instance, QuestDefinition quest, Objective objective,
            ObjectiveProgress progress, StepState state, long now)
        {
            // Only whole units are credited and the fraction stays pending. Example: 7.6 pending
            // with current 50 of 100 gives 7, which does not finish the step, so it waits until 10
            // s have passed since the last credit and then credits 7, keeping 0.6.
            var whole = (long)Math.Floor(state.Pending);
            if (whole <= 0) return false;

            // A beat rather than a stream - and always at once when the step
            // is about to complete, so finishing never waits on the clock.
            var done = progress.Current + whole >= progress.Required;
            // LastCreditMs starts at the time the state was created, so the first partial credit
            // also waits a full beat.
            if (!done && now - state.LastCreditMs < CreditEveryMs) return false;

            state.Pending -= whole;
            state.LastCreditMs = now;
            return Credit(instance, quest, objective, whole, string.Empty);
        }

        private bool Discover(QuestInstanceRecord instance, QuestDefinition quest, Objective objective, WorldPlace place)
        {
            if (place == null) return false;

            var wanted = Text(objective, "location", string.Empty);
            // The place name must start with the location argument, ignoring case; an empty
            // location never matches.
            if (wanted.Length == 0 || !place.Name.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)) return false;

            // Each place counts once per quest instance and objective,
            // recorded as a counter so noticing it again changes nothing.
            var marker = "loc:" + instance.InstanceId.ToString(CultureInfo.InvariantCulture) + "/" + objective.ObjectiveId + ":" + place.Key;
            if (_store.Counter(instance.PlatformId, marker) > 0) return false;

            // The group equals the marker, so repeating the same discovery groups as one change.
            Count(instance.PlatformId, marker, 1, marker);
            Record(instance.PlatformId, "quest.discovered", place.Name, place.Key, string.Empty);
            return Credit(instance, quest, objective, 1, string.Empty);
        }

        private bool Raid(QuestInstanceRecord instance, QuestDefinition quest, Objective objective,
            StepState state, Sample? at, WorldRaid raid, long elapsed)
        {
            var wanted = Text(objective, "event", "any");
            // A raid is identified by its name plus X and Z truncated to whole numbers, so the
            // same name at another spot is a different raid. A raid whose name does not match the
            // event argument is treated as no raid.
            var current = raid != null && (string.Equals(wanted, "any", StringComparison.Ordinal) ||
                string.Equals(wanted, raid.Name, StringComparison.OrdinalIgnoreCase))
                ? string.Concat(raid.Name, "@", ((long)raid.X).ToString(CultureInfo.InvariantCulture),
                    ",", ((long)raid.Z).ToString(CultureInfo.InvariantCulture))
                : null;

            // A different raid than before, or none now: close out the last.
            if (state.Raid != null && !string.Equals(state.Raid, current, StringComparison.Ordinal))
            {
                // Example: watched for 60_000 ms and near for 30_000 ms means the player took
                // part. A raid never watched, at 0 ms, never does.
                var joined = state.RaidWatchedMs > 0 && state.RaidNearMs >= state.RaidWatchedMs * 0.5;
                // must_survive defaults to true, so a death during the raid denies the credit.
                var survived = !Bool(objective, "must_survive", true) || !state.Died;
                var finished = state.Raid;
                // The tracking is cleared before crediting, so a raid is judged only once whether
                // or not the credit succeeds.
                state.Raid = null;
                state.RaidWatchedMs = state.RaidNearMs = 0;
                state.Died = false;

                if (joined && survived)
                {
                    Record(instance.PlatformId, "quest.raid_survived", finished, instance.QuestId, string.Empty);
                    if (Credit(instance, quest, objective, 1, string.Empty)) return true;
                }
            }

            if (current == null) return false;

            // Starting a new raid also clears any death flag left from before it.
            if (state.Raid == null) { state.Raid = current; state.Died = false; }
            state.RaidWatchedMs += elapsed;

            // "Took part": within the participation radius for at least half
            // of the time the raid was watched.
            if (at != null)
            {
                var radius = Real(objective, "participation_radius", 80);
                var dx = at.Value.X - raid.X;
                var dz = at.Value.Z - raid.Z;
                // Horizontal distance only, compared squared; the radius defaults to 80.
                if (dx * dx + dz * dz <= radius * radius) state.RaidNearMs += elapsed;
            }
            return false;
        }

        private bool NoDeath(QuestInstanceRecord instance, QuestDefinition quest, Objective objective)
        {
            var deaths = _store.Counter(instance.PlatformId, DeathCounter(instance, objective));
            // grace_deaths defaults to 1; once the stored deaths exceed it, this never credits.
            if (deaths > Number(objective, "grace_deaths", 1)) return false;

            // Optional: passing it as soon as the deaths are within grace is
            // how the branch resolves.
            if (objective.Optional) return Credit(instance, quest, objective, 1, string.Empty);

            // Required: completes once every other required objective that is
            // not itself a no_death is done.
            var everythingElse = instance.Objectives
                .Where(o => !o.Optional && !string.Equals(o.ObjectiveId, objective.ObjectiveId, StringComparison.Ordinal))
                .Where(o => !string.Equals(quest.Objectives.FirstOrDefault(d => d.ObjectiveId == o.ObjectiveId)?.Type,
                    "no_death", StringComparison.Ordinal))
                .All(o => o.IsDone);

            // Objectives whose definition cannot be found are treated as not no_death and must be
            // done. With no other required objectives, All is true over an empty set, so the
            // objective credits at once.
            return everythingElse && Credit(instance, quest, objective, 1, string.Empty);
        }

        /// <summary>A death counted against a <c>no_death</c> objective. The
        /// counter is the truth and the activity record a notification.</summary>
        private int Death(QuestInstanceRecord instance, QuestDefinition quest, Objective objective, string correlation)
        {
            // scope defaults to "quest". With "objective", a death is not counted when the
            // engine's flow exists and Refuses returns a value for this objective; with no flow,
            // the death is always counted.
            var objectiveScope = string.Equals(Text(objective, "scope", "quest"), "objective", StringComparison.Ordinal);
            if (objectiveScope && _quests.Flow?.Refuses(instance, objective.ObjectiveId) != null) return 0;

            var marker = DeathCounter(instance, objective);
            // The group combines the death's correlation with the objective, so one death is
            // counted once per objective.
            Count(instance.PlatformId, marker, 1, "death-" + correlation + "-" + objective.ObjectiveId);

            // Read back from the store so the total includes every death recorded before this one.
            var deaths = _store.Counter(instance.PlatformId, marker);
            var grace = Number(objective, "grace_deaths", 1);
            Record(instance.PlatformId, "quest.death", instance.QuestId, objective.ObjectiveId,
                deaths.ToString(CultureInfo.InvariantCulture) + " of " + grace.ToString(CultureInfo.InvariantCulture) + " forgiven");

            // Example with a grace of 1: the first death records "1 of 1 forgiven" and changes
            // nothing; the second gives 2, which is above 1.
            if (deaths <= grace) return 0;

            // Optional: the objective's progress is reset.
            if (objective.Optional)
                return Reset(instance, objective, "died") ? 1 : 0;

            // Required: the quest fails.
            var step = _lifecycle.FailInstance(instance, quest,
                "died " + deaths.ToString(CultureInfo.InvariantCulture) + " time(s); " +
                grace.ToString(CultureInfo.InvariantCulture) + " forgiven", correlation);
            return step.Ok ? 1 : 0;
        }

        // --- the engine, from two doors ----------------------------------

        private bool Credit(QuestInstanceRecord instance, QuestDefinition quest, Objective objective, long delta, string correlation)
        {
            // Zero or negative amounts are never sent to the engine.
            if (delta <= 0) return false;
            // Also tells the engine whether the quest names a turn-in NPC, and uses a fresh
            // correlation when the caller has none.
            var step = _quests.Progress(instance.InstanceId, objective.ObjectiveId, delta,
                quest.TurnInNpc != null, correlation.Length > 0 ? correlation : Guid.NewGuid().ToString("D"));
            return step.Ok;
        }

        private bool Reset(QuestInstanceRecord instance, Objective objective, string why)
        {
            var step = _quests.Reset(instance.InstanceId, objective.ObjectiveId, why, Guid.NewGuid().ToString("D"));
            // Counts as a reset only when the engine reports success with an empty Detail.
            return step.Ok && step.Detail.Length == 0;
        }

        // --- reading the world -------------------------------------------

        private Sample? Take(IWorldView world, string platformId, long now)
        {
            // A player who is offline or missing from the world returns no sample.
            if (!_lifecycle.IsOnline(platformId) ||
                !world.TryGetPlayer(platformId, out var x, out var y, out var z, out _))
            {
                // Gone for now. Do not carry a journey across the gap.
                _playerSteps.Lost(platformId);
                return null;
            }

            // The reader is given only X and Z, so vertical movement adds no distance.
            var step = _looks.Look(platformId, x, z, now);
            return new Sample(x, y, z, step.Metres, step.Speed, step.Teleported, step.Moved);
        }

        private bool InArea(Objective objective, IWorldView world, Sample at)
        {
            var area = objective.Area;
            if (area == null) return true;
            // A landmark area is decided entirely by InPlace; an unknown (null) answer counts as
            // outside.
            if (area.Landmark != null)
                return QuestObjectives.InPlace(area, _placements, at.X, at.Y, at.Z) == true;
            // A centre is checked only when it has at least three coordinates; the area's biome is
            // then checked as well.
            if (area.Center != null && area.Center.Count >= 3 && !QuestObjectives.Inside(area, at.X, at.Y, at.Z))
                return false;
            return area.Biome == null || string.Equals(world.BiomeAt(at.X, at.Z), area.Biome, StringComparison.Ordinal);
        }

        /// <summary>The objective's own <c>biome</c> argument, checked apart
        /// from its area.</summary>
        private static bool InBiome(Objective objective, IWorldView world, Sample at)
        {
            var biome = Text(objective, "biome", string.Empty);
            return biome.Length == 0 || string.Equals(world.BiomeAt(at.X, at.Z), biome, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only purchase, trade recipe and adjustment legs count as spending. A non-empty at_shop
        /// must equal the leg's source id or sub-source.
        /// </summary>
        private static bool Spends(LedgerPosting leg, Objective objective) =>
            (leg.Reason == LedgerReason.Purchase || leg.Reason == LedgerReason.TradeRecipe
                || leg.Reason == LedgerReason.Adjustment)
            && (Ref(objective, "at_shop") is var shop && (shop.Length == 0
                || string.Equals(leg.SourceId, shop, StringComparison.Ordinal)
                || string.Equals(leg.SourceSub, shop, StringComparison.Ordinal)));

        private static bool Earns(LedgerPosting leg, Objective objective)
        {
            // Maps the ledger reason to the label that source_filter lists; an adjustment counts
            // as "quest" when its source kind is a quest and as "system" otherwise.
            var source = leg.Reason switch
            {
                LedgerReason.SaleToShop => "sell",
                LedgerReason.QuestReward => "quest",
                LedgerReason.TradeRecipe => "trade_recipe",
                LedgerReason.AdminGrant => "admin",
                LedgerReason.Adjustment => leg.SourceKind == LedgerSourceKind.Quest ? "quest" : "system",
                _ => string.Empty,
            };
            if (source.Length == 0) return false;

            // A filter not stored as a sequence of strings is treated as no filter, and so is an
            // empty list.
            var filter = objective.Args.TryGetValue("source_filter", out var list)
                ? list as IEnumerable<string> : null;
            var allowed = filter?.ToList();
            return allowed == null || allowed.Count == 0 || allowed.Contains(source, StringComparer.Ordinal);
        }

        /// <summary>
        /// "any" and any unknown direction accept every kind except withdrawals.
        /// </summary>
        private static bool Direction(string direction, ShopTradeKind kind) => direction switch
        {
            "buy" => kind == ShopTradeKind.Buy,
            "barter" => kind == ShopTradeKind.Barter,
            _ => kind != ShopTradeKind.Withdrawal,
        };

        /// <summary>What a shop trade is worth in whole units: the recorded
        /// value when it has one, otherwise currency parts divided by the
        /// default minor unit plus pack-currency parts as they are, rounded
        /// down. A barter worth nothing in coin counts the items received.</summary>
        private static long ValueOf(ShopTradeRecord trade)
        {
            // Example: paid parts of 250 minor units in coin plus 3 pack currency give 250 / 100 =
            // 2, plus 3, for a value of 5. A withdrawal reads what was got instead of what was
            // paid.
            if (trade.ValueVu > 0) return trade.ValueVu;
            var parts = trade.Kind == ShopTradeKind.Withdrawal ? trade.Got : trade.Paid;
            var coins = parts.Where(p => p.Kind == CurrencyPart).Sum(p => p.Amount) / DefaultMinorUnit
                + parts.Where(p => p.Kind == PackCurrencyPart).Sum(p => p.Amount);
            if (coins > 0) return coins;
            // Only a barter falls back to counting the items received; any other trade with no
            // coin value is worth 0.
            return trade.Kind != ShopTradeKind.Barter
                ? 0
                : trade.Got.Where(p => p.Kind == ItemPart).Sum(p => p.Amount);
        }

        /// <summary>
        /// Distinct item ids from both sides of the trade; parts with an empty id are skipped.
        /// </summary>
        private static IEnumerable<string> Items(ShopTradeRecord trade) =>
            trade.Paid.Concat(trade.Got).Where(p => p.Kind == ItemPart && p.Id.Length > 0)
                .Select(p => p.Id).Distinct(StringComparer.Ordinal);

        // --- the currency basis, read from content ------------------------

        /// <summary>Minor units in one coin when the currency cannot be read
        /// from the loaded content.</summary>
        private const long DefaultMinorUnit = 100;

        /// <summary>
        /// Falls back to 100 when no pack is loaded, the id does not parse, is not published or is
        /// not a currency, or the conversion of one coin fails or gives no minor units.
        /// </summary>
        private long MinorPerCoin(string currencyId)
        {
            var pack = _content.Current;
            if (pack != null && AliveId.TryParse(currencyId, out var id, out _) &&
                pack.Published.TryGetValue(id, out var loaded) && loaded.Definition is CurrencyDefinition currency)
            {
                return CurrencyUnits.TryToMoney(1, currency.Decimals, out var one) && one.Minor > 0
                    ? one.Minor : DefaultMinorUnit;
            }
            return DefaultMinorUnit;
        }

        // --- helpers ------------------------------------------------------

        private IEnumerable<(QuestInstanceRecord Instance, QuestDefinition Quest, Objective Objective)> Open(
            string platformId, string type, bool includeDone = false)
        {
            // The query runs lazily, only when the caller enumerates the result.
            if (string.IsNullOrEmpty(platformId)) yield break;

            // Asks for at most 100 accepted instances for this one player.
            var rows = _store.SearchQuestInstances(new QuestInstanceQuery
            { PlatformId = platformId, States = new[] { QuestState.Accepted }, Limit = 100 });

            foreach (var instance in rows)
            {
                var quest = JobViews.ForJob(Definition(instance.QuestId), instance);
                if (quest == null) continue;
                foreach (var objective in quest.Objectives)
                {
                    // A named type must match exactly; with no type, any sampled type qualifies.
                    if (type != null
                        ? !string.Equals(objective.Type, type, StringComparison.Ordinal)
                        : !Sampled.Contains(objective.Type)) continue;
                    // With includeDone any objective that has progress is
                    // returned; otherwise only those that still count.
                    if (!includeDone && !_quests.Counts(instance, objective.ObjectiveId)) continue;
                    if (includeDone && Progress(instance, objective) == null) continue;

                    yield return (instance, quest, objective);
                }
            }
        }

        /// <summary>
        /// Null when the instance has no progress row for this objective.
        /// </summary>
        private static ObjectiveProgress Progress(QuestInstanceRecord instance, Objective objective) =>
            instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objective.ObjectiveId, StringComparison.Ordinal));

        private static bool Done(QuestInstanceRecord instance, Objective objective) =>
            Progress(instance, objective)?.IsDone ?? false;

        private StepState State(QuestInstanceRecord instance, Objective objective)
        {
            var key = Key(instance, objective);
            if (!_steps.TryGetValue(key, out var state))
            {
                // The Ledger flag exempts this state from pruning in Tick, and LastCreditMs starts
                // the beat clock now.
                state = new StepState { Ledger = Ledgered.Contains(objective.Type), LastCreditMs = NowMs() };
                _steps[key] = state;
            }
            return state;
        }

        /// <summary>
        /// The instance id is written with invariant culture so keys and counter names stay stable.
        /// </summary>
        private static string Key(QuestInstanceRecord instance, Objective objective) =>
            instance.InstanceId.ToString(CultureInfo.InvariantCulture) + "/" + objective.ObjectiveId;

        private static string DeathCounter(QuestInstanceRecord instance, Objective objective) =>
            "deaths:" + Key(instance, objective);

        private static string DistinctCounter(QuestInstanceRecord instance, Objective objective) =>
            "tv:" + Key(instance, objective) + ":distinct";

        /// <summary>Adds to a player counter, grouped so the same change is
        /// applied once.</summary>
        private void Count(string platformId, string counter, long delta, string group)
        {
            // Group ids longer than 64 characters are cut to their first 64.
            _store.ApplyPlayerState(new PlayerStateChange
            {
                GroupId = group.Length > 64 ? group.Substring(0, 64) : group,
                PlatformId = platformId,
                Counters = new Dictionary<string, long>(StringComparer.Ordinal) { [counter] = delta },
                AtMs = NowMs(),
            });
        }

        private bool AnySampled() { Scan(); return _anySampled; }
        private bool AnyLedgered() { Scan(); return _anyLedgered; }

        private void Scan()
        {
            var pack = _content.Current;
            // A new pack object triggers a rescan even if its contents are unchanged.
            if (ReferenceEquals(pack, _scannedFor)) return;
            _scannedFor = pack;

            var types = pack == null ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(pack.Published.Values.Select(l => l.Definition).OfType<QuestDefinition>()
                    .SelectMany(q => q.Objectives).Select(o => o.Type), StringComparer.Ordinal);
            _anySampled = types.Overlaps(Sampled);
            _anyLedgered = types.Overlaps(Ledgered);
            // Only the presence of a spawn_when_near argument is checked here; Lairs checks the
            // value's type.
            _anyLairs = pack != null && pack.Published.Values.Select(l => l.Definition).OfType<QuestDefinition>()
                .SelectMany(q => q.Objectives).Any(o => o.Args.ContainsKey("spawn_when_near"));
        }

        private QuestDefinition Definition(string questId) => _catalog.Find(questId);

        private void Record(string platformId, string eventName, string subject, string sub, string detail)
        {
            // Failures are logged and swallowed, so a failed activity write never stops progress
            // from being credited.
            try
            {
                _store.AppendActivity(new ActivityEntry
                {
                    AtUnixMs = NowMs(),
                    PlatformId = platformId,
                    Category = ActivityCategory.Quest,
                    Event = eventName,
                    SubjectId = subject ?? string.Empty,
                    SubjectSub = sub ?? string.Empty,
                    Detail = detail ?? string.Empty,
                });
            }
            catch (Exception ex) { _log.Failure("ALIVE quests: an event could not be recorded in the activity log.", ex); }
        }

        /// <summary>
        /// Accepts an id or a string; any other value, or a missing argument, gives an empty
        /// string.
        /// </summary>
        private static string Ref(Objective objective, string name) =>
            objective.Args.TryGetValue(name, out var raw) ? raw switch
            {
                AliveId id => id.ToString(),
                string s => s,
                _ => string.Empty,
            } : string.Empty;

        /// <summary>
        /// An empty string counts as missing and gives the fallback.
        /// </summary>
        private static string Text(Objective objective, string name, string fallback) =>
            objective.Args.TryGetValue(name, out var raw) && raw is string s && s.Length > 0 ? s : fallback;

        /// <summary>
        /// Only a value stored as a long is accepted; int or double values give the fallback.
        /// </summary>
        private static long Number(Objective objective, string name, long fallback) =>
            objective.Args.TryGetValue(name, out var raw) && raw is long l ? l : fallback;

        /// <summary>
        /// Accepts a double or a long; anything else gives the fallback.
        /// </summary>
        private static double Real(Objective objective, string name, double fallback) =>
            objective.Args.TryGetValue(name, out var raw) ? raw switch
            {
                double d => d,
                long l => l,
                _ => fallback,
            } : fallback;

        private static bool Bool(Objective objective, string name, bool fallback) =>
            objective.Args.TryGetValue(name, out var raw) && raw is bool b ? b : fallback;

        /// <summary>
        /// The clock value's kind is forced to UTC before conversion to Unix milliseconds.
        /// </summary>
        private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        /// <summary>Where a player is at this tick, reduced to what watching
        /// needs: a position, how far they went since the last sample, their
        /// speed, and whether that movement was a teleport.</summary>
        private readonly struct Sample
        {
            internal Sample(double x, double y, double z, double segment, double speed, bool teleported, double moved)
            {
                X = x; Y = y; Z = z; Segment = segment; Speed = speed; Teleported = teleported; Moved = moved;
            }

            internal double X { get; }
            internal double Y { get; }
            internal double Z { get; }
            /// <summary>
            /// Segment is the distance reported by the reader for this step and feeds travel; Moved
            /// is the reader's separate figure, which require_activity compares with
            /// ActivityMetres.
            /// </summary>
            internal double Segment { get; }
            internal double Speed { get; }
            internal bool Teleported { get; }
            internal double Moved { get; }
        }

        /// <summary>
        /// Mutable per-instance, per-objective state kept between ticks and events; it is created
        /// by State and pruned in Tick.
        /// </summary>
        private sealed class StepState
        {
            internal bool Ledger { get; set; }
            internal long DwellMs { get; set; }
            /// <summary>
            /// Fractional metres or seconds accrued but not yet credited; Flush moves only whole
            /// units out of it.
            /// </summary>
            internal double Pending { get; set; }
            /// <summary>
            /// Minor currency units carried between postings until they make a whole coin.
            /// </summary>
            internal long PendingMinor { get; set; }
            internal long LastCreditMs { get; set; }
            /// <summary>
            /// Identity of the raid being watched as "name@x,z", or null when none is being
            /// watched.
            /// </summary>
            internal string Raid { get; set; }
            internal long RaidWatchedMs { get; set; }
            internal long RaidNearMs { get; set; }
            /// <summary>
            /// Set by Died while a survive_event objective is open and cleared whenever a raid is
            /// opened or closed out.
            /// </summary>
            internal bool Died { get; set; }
        }
    }
}
