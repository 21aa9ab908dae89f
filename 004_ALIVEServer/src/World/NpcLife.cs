using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Life;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;

namespace ALIVE.Server.World;

/// <summary>
/// Runs each placed NPC's day and speaks its own lines to the players near it.
/// </summary>
public sealed class NpcLife
{
    /// <summary>The game version from which day timetables are understood.</summary>
    public static readonly Version TimetableSince = new(0, 52);

    /// <summary>How far round about an NPC may wander when nothing else is said, and how far past its reach it may stand.</summary>
    public const double Slack = 10;
    /// <summary>How near a player must be before lines start, as a multiple (over 20) of the distance a line is heard.</summary>
    public const double Near = 15;
    /// <summary>Milliseconds between lines at a gathering spot, where the NPCs there take turns.</summary>
    public const long RingEveryMs = 7000;

    public NpcLife(ContentService content, NpcPlacements placements, PlaceService places, IAliveStore store, IClock clock)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _placements = placements ?? throw new ArgumentNullException(nameof(placements));
        _places = places ?? throw new ArgumentNullException(nameof(places));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    private readonly ContentService _content;
    private readonly NpcPlacements _placements;
    private readonly PlaceService _places;
    private readonly IAliveStore _store;
    private readonly IClock _clock;
    private long _tickAtMs;
    private readonly Dictionary<long, long> _nextLineMs = new();
    private readonly Dictionary<long, int> _lastLine = new();
    private readonly Dictionary<string, (int Index, long Next)> _rings = new(StringComparer.Ordinal);
    private Dictionary<long, Planned> _plans = new();
    private (long, long, long) _plannedAt = (-1, -1, -1);

    /// <summary>The random source for line timing and choice.</summary>
    public System.Random Random { get; set; } = new();

    /// <summary>Where NPC placement ids stand, live; null when nothing is reported.</summary>
    public Func<long, (double X, double Y, double Z)?>? Where { get; set; }

    /// <summary>How far the sun has got, in [0, 24); null where there is no clock, and noon is used.</summary>
    public Func<double?>? GameHour { get; set; }

    /// <summary>Sends a session a message.</summary>
    public Action<string, IWireMessage>? Push { get; set; }

    /// <summary>Whether a session's game shows NPC lines at all.</summary>
    public Func<string, bool>? Understands { get; set; }

    /// <summary>Whether a session's game shows NPC lines with their gestures.</summary>
    public Func<string, bool>? UnderstandsNamed { get; set; }

    /// <summary>Whether a placement is busy in a talk, so its own lines wait.</summary>
    public Func<long, bool>? Busy { get; set; }

    /// <summary>Rewrites a line for the one hearer it is aimed at (hearer, text).</summary>
    public Func<string, string, string>? Words { get; set; }

    /// <summary>The game version a session reports, for the listener report.</summary>
    public Func<string, string>? GameVersion { get; set; }

    /// <summary>What an NPC does through its day, or null when it has no day.</summary>
    public LifePlan? Plan(long placementId) => Plans().TryGetValue(placementId, out var at) ? at.Plan : null;

    /// <summary>The plan as text for a client.</summary>
    public string PlanText(long placementId) => Plans().TryGetValue(placementId, out var at) ? at.Text : string.Empty;

    /// <summary>The plan's timetable as text.</summary>
    public string PlanTimetableText(long placementId) => Plans().TryGetValue(placementId, out var at) ? at.TimetableText : string.Empty;

    /// <summary>The plan's ways as text.</summary>
    public string PlanWaysText(long placementId) => Plans().TryGetValue(placementId, out var at) ? at.WaysText : string.Empty;

    /// <summary>The plan's sides as text.</summary>
    public string PlanSidesText(long placementId) => Plans().TryGetValue(placementId, out var at) ? at.SidesText : string.Empty;

    /// <summary>The spot a name stands for in this world, or null.</summary>
    public SpotRecord? Spot(string key) => _places.DaySpot(key);

    /// <summary>Where a placed NPC stands now: live when something reports it, else where it was placed.</summary>
    public (double X, double Y, double Z) Position(NpcPlacementRecord placement)
    {
        if (placement is null) throw new ArgumentNullException(nameof(placement));
        return Where?.Invoke(placement.PlacementId) ?? (placement.X, placement.Y, placement.Z);
    }

    /// <summary>Where a placed NPC stands now while its day is being carried out. Null for no NPC, no day, no report,
    /// or a reported position too far from where the placement says.</summary>
    public (double X, double Y, double Z)? WhereNow(NpcPlacementRecord? placement)
    {
        if (placement is null || Where is null) return null;
        if (!Plans().TryGetValue(placement.PlacementId, out var at)) return null;
        var reported = Where(placement.PlacementId);
        if (reported is null) return null;
        var dx = reported.Value.X - placement.X;
        var dz = reported.Value.Z - placement.Z;
        var home = at.Reach + Slack;
        // Only the horizontal distance is compared, and as squares. With Reach 20 and Slack 10 the
        // limit is 30 m: a report 18 m east and 24 m north gives 324 + 576 = 900, which is exactly
        // 30² and still accepted.
        return dx * dx + dz * dz <= home * home ? reported : null;
    }

    /// <summary>Warnings about an NPC's day: a route or spot named that is not in this world yet, a spot of the wrong kind
    /// for what the NPC is to do there, and a spot whose piece was not found.</summary>
    public IEnumerable<string> Warnings(NpcDefinition? npc)
    {
        // Only people that do not stay have a day to warn about: an object has none.
        if (npc is null || npc.NpcKind == NpcKind.Object || npc.Behavior.Stay) yield break;
        var day = npc.Behavior.Day;
        var slots = npc.Behavior.Times;
        (string Word, NpcDayPlan Plan)[] steps;
        if (slots is not null)
        {
            // Timetable entries are named "times/<index> (from hh:mm)" in the warning paths.
            steps = slots.Select((t, i) => ("times/" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (from " + Clock(t.From) + ")", t.Plan)).ToArray();
        }
        else
        {
            if (day is null) yield break;
            // An all-day behaviour uses only day[0]. Otherwise there is one entry per day part,
            // indexed by the part's number.
            steps = npc.Behavior.AllDay
                ? new[] { ("all", day[0]) }
                : DayParts.All.Select(p => (DayParts.Word(p), day[(int)p])).ToArray();
        }
        foreach (var (word, plan) in steps)
        {
            if (plan.By is not null)
            {
                var route = _places.DaySpot(plan.By.Value.ToString());
                if (route is null)
                    yield return "Warning /behavior/day/" + word + "/by: “" + plan.By.Value.Name + "” is not a route in this world yet; the game finds the way there until it is. Draw it on the World map, or walk it in game with the ALIVE Admin Tool.";
                else if (route.Kind != "route" || route.Points.Count < 2)
                    yield return "Warning /behavior/day/" + word + "/by: “" + route.Name + "” is " + KindPhrase(route.Kind) + ", not a route; the game finds the way there.";
            }
            if (plan.At is not null)
            {
                var spot = _places.DaySpot(plan.At.Value.ToString());
                var named = "“" + plan.At.Value.Name + "”";
                if (spot is null)
                    yield return "Warning /behavior/day/" + word + ": " + named + " is not a spot in this world yet; they stay where they are placed then. Make it on the World map or in game with the ALIVE Admin Tool.";
                else if (!Fits(plan.Do, spot.Kind))
                    yield return "Warning /behavior/day/" + word + ": “" + spot.Name + "” is " + KindPhrase(spot.Kind) + ", where they cannot " + DoPhrase(plan.Do) + "; they stay where they are placed then.";
                else if (_places.SpotMissing(spot))
                    yield return "Warning /behavior/day/" + word + ": the " + KindPhrase(spot.Kind)[2..] + " “" + spot.Name + "” was not found where it stood; they stand where it was.";
            }
        }
    }

    /// <summary>Whether an activity can be done at a spot of a kind.</summary>
    public static bool Fits(DayActivity what, string kind) => what switch
    {
        DayActivity.Stand => kind == "stand" || kind == "seat" || kind == "work" || kind == "bed",
        DayActivity.Wander => kind == "stand" || kind == "seat" || kind == "work",
        DayActivity.Sit => kind == "seat" || kind == "stand",
        DayActivity.Work => kind == "work",
        DayActivity.Sleep => kind == "bed",
        DayActivity.Gather => kind == "stand" || kind == "seat",
        DayActivity.Route => kind == "route",
        _ => false,
    };

    private Dictionary<long, Planned> Plans()
    {
        var stamp = (_content.Generation, _placements.Generation, _places.SpotGeneration);
        // Plans are rebuilt only when the content, placement or spot generation changes; otherwise
        // every caller, including each Tick, gets the same cached dictionary.
        if (stamp == _plannedAt) return _plans;
        var res = new Dictionary<long, Planned>();
        var wantsAt = new Dictionary<string, SortedSet<long>>(StringComparer.Ordinal);
        var made = new Dictionary<long, (NpcPlacementRecord P, List<(double, LifeStep)> Plan, string[] At, bool Stop)>();
        foreach (var p in _store.Placements(false))
        {
            if (!p.Enabled) continue;
            var npc = _placements.Npc(p.NpcId);
            // These NPCs keep no day plan and stay where placed: objects, ones that do not move,
            // ones with no appearance, and the two appearance bases excluded here.
            if (npc is null || npc.NpcKind == NpcKind.Object || !npc.Behavior.Moves || npc.Appearance is null || npc.Appearance.Base == "custom_prefab" || npc.Appearance.Base == "dvergr")
            {
                if (npc?.Behavior.Moves == true && ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life)) ALIVE.Core.Diagnostics.DebugLog.Server.Write(ALIVE.Core.Diagnostics.DebugArea.Life, Named(p, npc) + ": has a day, but stays where placed: " + (npc.NpcKind == NpcKind.Object ? "it is an object" : "it looks like " + (npc.Appearance?.Base ?? "nothing") + ", which cannot walk its day"));
                continue;
            }
            var times = npc.Behavior.Timetable();
            var steps = new List<(double, LifeStep)>();
            var at = new string[times.Count];
            for (var i = 0; i < times.Count; i++)
            {
                // A sentry only stands where its day would have taken it, unless the act is one a sentry does.
                var plan = times[i].Plan;
                // A sentry keeps the spot and route of the entry but stands there, with no wander
                // radius, unless NpcSentry allows the act.
                if (npc.Sentry is not null && !NpcSentry.Does(plan.Do)) plan = new NpcDayPlan(DayActivity.Stand, plan.At, 0, plan.By);
                var (word, lingers) = StepFor(p, npc.Behavior, plan);
                var step = word;
                var way = WayFor(plan);
                // A route is attached only when it has at least two points; otherwise the game
                // finds the way itself.
                if (way.Count >= 2) step = step.By(way);
                steps.Add((times[i].From, step));
                at[i] = lingers;
                // An empty key means this step does not gather. Keys are grouped by ordinal
                // comparison.
                if (lingers.Length > 0)
                {
                    if (!wantsAt.TryGetValue(lingers, out var who)) wantsAt[lingers] = who = new();
                    who.Add(p.PlacementId);
                }
            }
            made[p.PlacementId] = (p, steps, at, npc.Behavior.StopForPlayers);
        }
        // NPCs gathering at the same spot are spread around it, in placement order.
        foreach (var group in wantsAt)
        {
            // The ids come out of a SortedSet, so an NPC's place in the ring follows ascending
            // placement id. Three NPCs gathering at one spot get InRing(0, 3), InRing(1, 3) and
            // InRing(2, 3).
            var ids = group.Value.ToList();
            for (var i = 0; i < ids.Count; i++)
            {
                var (_, steps, at, _) = made[ids[i]];
                for (var j = 0; j < steps.Count; j++)
                {
                    // Only the steps that gather at this spot are spread out; the same NPC may
                    // gather at another spot at another time, and that spot's group handles those
                    // steps.
                    if (!string.Equals(at[j], group.Key, StringComparison.Ordinal)) continue;
                    steps[j] = (steps[j].Item1, steps[j].Item2.InRing(i, ids.Count));
                }
            }
        }
        foreach (var (placement, steps, at, stopForPlayers) in made.Values)
        {
            var plan = new LifePlan { HomeX = placement.X, HomeY = placement.Y, HomeZ = placement.Z, Times = steps, StopForPlayers = stopForPlayers };
            // The first plan carries no Steps. It is used only for its At, which fills one step
            // per day part on dayPlan. dayPlan is the plan that is stored and turned into text.
            var dayPlan = new LifePlan { HomeX = placement.X, HomeY = placement.Y, HomeZ = placement.Z, Times = steps, StopForPlayers = stopForPlayers, Steps = DayParts.All.Select(plan.At).ToArray() };
            res[placement.PlacementId] = new Planned(dayPlan, dayPlan.ToText(), dayPlan.ToTimetableText(), dayPlan.ToWaysText(), dayPlan.ToSidesText(), dayPlan.Reach(), at);
        }
        _plans = res;
        _plannedAt = stamp;
        if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life))
        {
            ALIVE.Core.Diagnostics.DebugLog.Server.Write(ALIVE.Core.Diagnostics.DebugArea.Life, "day plans made again (content " + stamp.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", placements " + stamp.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", spots " + stamp.Item3.ToString(System.Globalization.CultureInfo.InvariantCulture) + "): " + res.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " NPC(s) with a day");
            foreach (var entry in res)
                ALIVE.Core.Diagnostics.DebugLog.Server.Write(ALIVE.Core.Diagnostics.DebugArea.Life, "day plan for #" + entry.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + made[entry.Key].P.NpcId + ": " + entry.Value.SidesText);
        }
        return res;
    }

    /// <summary>
    /// The display name is used when it is not empty; otherwise the NPC id.
    /// </summary>
    private static string Named(NpcPlacementRecord p, NpcDefinition? npc) => "#" + p.PlacementId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (npc?.Envelope.DisplayName is { Length: > 0 } n ? n : p.NpcId);

    /// <summary>The route a day entry names to walk by, when it is a route of at least two points in this world.</summary>
    private IReadOnlyList<(double, double)> WayFor(NpcDayPlan plan)
    {
        if (plan.By is null) return Array.Empty<(double, double)>();
        var spot = _places.DaySpot(plan.By.Value.ToString());
        if (spot is null || spot.Kind != "route" || spot.Points.Count < 2) return Array.Empty<(double, double)>();
        return spot.Points;
    }

    /// <summary>One entry of a day as a step, and the spot key the NPC gathers at during it (empty when it does not gather).</summary>
    private (LifeStep Step, string Gather) StepFor(NpcPlacementRecord p, NpcBehavior behavior, NpcDayPlan plan)
    {
        if (plan.At is null)
        {
            switch (plan.Do)
            {
                case DayActivity.Wander:
                    // A wander radius of zero or less falls back to Slack, 10 m.
                    return (new LifeStep { Do = DayActivity.Wander, Wander = plan.Wander > 0 ? plan.Wander : Slack }, string.Empty);
                case DayActivity.Sit:
                    return (new LifeStep { Do = DayActivity.Sit }, string.Empty);
                case DayActivity.Route when behavior.PatrolRoute.Count >= 2:
                    // Patrol points are offsets from the placement's X and Z. Fewer than two
                    // points leaves the NPC at home.
                    return (new LifeStep { Do = DayActivity.Route, Route = behavior.PatrolRoute.Select(o => (p.X + o.X, p.Z + o.Z)).ToList() }, string.Empty);
            }
            return (LifeStep.Home, string.Empty);
        }
        var spot = _places.DaySpot(plan.At.Value.ToString());
        // An unknown spot, or one of a kind the act does not fit, leaves the NPC at home. This
        // matches what Warnings tells the user.
        if (spot is null || !Fits(plan.Do, spot.Kind)) return (LifeStep.Home, string.Empty);
        if (plan.Do == DayActivity.Route)
            return (new LifeStep { Do = DayActivity.Route, AtSpot = true, X = spot.X, Y = spot.Y, Z = spot.Z, Route = spot.Points, Round = spot.Round }, string.Empty);
        // The piece is used only when the act matches it: sitting on a seat, sleeping in a bed or
        // working at a work spot.
        var onPiece = spot.OnPiece && ((plan.Do == DayActivity.Sit && spot.Kind == "seat") || (plan.Do == DayActivity.Sleep && spot.Kind == "bed") || (plan.Do == DayActivity.Work && spot.Kind == "work"));
        // The stand offset counts from the spot and applies only to working or standing at a work
        // spot.
        var stand = spot.Kind == "work" && spot.Stand.HasValue && (plan.Do == DayActivity.Work || plan.Do == DayActivity.Stand) ? spot.Stand : null;
        var step = new LifeStep
        {
            Do = plan.Do,
            AtSpot = true,
            X = spot.X,
            Y = spot.Y,
            Z = spot.Z,
            Piece = onPiece && LifePlan.Safe(spot.Prefab) ? spot.Prefab : string.Empty,
            Wander = plan.Do == DayActivity.Wander ? (plan.Wander > 0 ? plan.Wander : Slack) : 0,
            Stand = stand.HasValue ? (spot.X + stand.Value.Item1, spot.Z + stand.Value.Item2) : null,
        };
        return (step, plan.Do == DayActivity.Gather ? spot.Key : string.Empty);
    }

    /// <summary>Runs once per real second at most: decides which NPCs say a line now, alone or in turn at a gathering spot.</summary>
    public void Tick()
    {
        var now = NowMs();
        // Ticks closer than one second apart by the clock return at once.
        if (now < _tickAtMs) return;
        _tickAtMs = now + 1000;
        var push = Push;
        if (push is null || _placements.World is null) return;
        var listeners = Listeners();
        if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life))
            ALIVE.Core.Diagnostics.DebugLog.Server.Changed(ALIVE.Core.Diagnostics.DebugArea.Life, "life:listeners", "who sees NPCs' lines: " + Hearers());
        // With no listeners the lone-NPC timers are cleared, so lines start with a fresh first
        // delay once someone is there.
        if (listeners.Count == 0) { _nextLineMs.Clear(); return; }
        // Without a game clock, noon picks the timetable entry.
        var hour = GameHour?.Invoke() ?? 12;
        var plans = Plans();
        var rings = new Dictionary<string, List<(NpcPlacementRecord P, NpcDefinition N, (double X, double Y, double Z) At)>>(StringComparer.Ordinal);
        var seen = new HashSet<long>();
        foreach (var p in _store.Placements(false))
        {
            // A placement with no object id is not in the world and cannot speak.
            if (!p.Enabled || p.ZdoId.Length == 0) continue;
            var npc = _placements.Npc(p.NpcId);
            if (npc is null || npc.Behavior.Lines.Count == 0) continue;
            if (Busy?.Invoke(p.PlacementId) == true)
            {
                if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life)) ALIVE.Core.Diagnostics.DebugLog.Server.Changed(ALIVE.Core.Diagnostics.DebugArea.Life, "life:" + p.PlacementId.ToString(System.Globalization.CultureInfo.InvariantCulture), Named(p, npc) + ": in a talk; their own lines wait");
                continue;
            }
            seen.Add(p.PlacementId);
            var nowAt = WhereNow(p) ?? (p.X, p.Y, p.Z);
            // GatherAt holds one key per timetable entry, in timetable order, so the index from
            // IndexAt must point into that same list. An empty key means no gathering at that
            // hour.
            var where = plans.TryGetValue(p.PlacementId, out var planned) ? planned.GatherAt[planned.Plan.IndexAt(hour)] : string.Empty;
            if (where.Length > 0)
            {
                // Gathering: the NPCs at one spot take turns rather than all speaking at once.
                if (!rings.TryGetValue(where, out var inRing)) rings[where] = inRing = new();
                inRing.Add((p, npc, nowAt));
                if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life)) ALIVE.Core.Diagnostics.DebugLog.Server.Changed(ALIVE.Core.Diagnostics.DebugArea.Life, "life:" + p.PlacementId.ToString(System.Globalization.CultureInfo.InvariantCulture), Named(p, npc) + ": gathering at " + where + "; lines in turn with the others there");
            }
            else if (!npc.Behavior.ChatterOnlyGathering) NowAndThen(p, npc, nowAt, listeners, now, push);
            else if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life)) ALIVE.Core.Diagnostics.DebugLog.Server.Changed(ALIVE.Core.Diagnostics.DebugArea.Life, "life:" + p.PlacementId.ToString(System.Globalization.CultureInfo.InvariantCulture), Named(p, npc) + ": says lines only when gathering, and is not gathering now");
        }
        // Timers of NPCs not seen this tick are dropped: disabled, not in the world, with no
        // lines, or busy in a talk. After a talk the NPC starts again with a fresh first delay.
        foreach (var gone in _nextLineMs.Keys.Where(k => !seen.Contains(k)).ToList()) _nextLineMs.Remove(gone);
        foreach (var side in rings) Ring(side.Key, side.Value, listeners, now, push);
        // A ring with nobody gathering now is forgotten, so when it forms again it starts over
        // with a random first speaker and a 3.5 s wait.
        foreach (var gone in _rings.Keys.Where(k => !rings.ContainsKey(k)).ToList()) _rings.Remove(gone);
    }

    /// <summary>A lone NPC's lines: about every <see cref="NpcBehavior.ChatterEvery"/> seconds, either always or only while a player is near.</summary>
    private void NowAndThen(NpcPlacementRecord p, NpcDefinition npc, (double X, double Y, double Z) at, List<(string Who, double X, double Y, double Z)> listeners, long now, Action<string, IWireMessage> push)
    {
        var interval = npc.Behavior.ChatterEvery * 1000L;
        var heard = npc.Behavior.ChatterHeard;
        if (npc.Behavior.ChatterAlways)
        {
            // The line is timed whether or not anyone is near, and said to the nearest player within its reach.
            if (!_nextLineMs.TryGetValue(p.PlacementId, out var lineAt)) { _nextLineMs[p.PlacementId] = now + 2000 + (long)(Random.NextDouble() * interval); return; }
            if (now < lineAt) return;
            // Later lines come at 75% to 125% of the interval, 22.5 to 37.5 s for ChatterEvery 30.
            // The timer moves on even when nobody is near enough to be sent the line.
            _nextLineMs[p.PlacementId] = now + (long)(interval * (0.75 + Random.NextDouble() * 0.5));
            var nearest = Nearest(at, listeners, heard);
            if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life))
                ALIVE.Core.Diagnostics.DebugLog.Server.Changed(ALIVE.Core.Diagnostics.DebugArea.Life, "life:" + p.PlacementId.ToString(System.Globalization.CultureInfo.InvariantCulture), Named(p, npc) + ": says a line about every " + npc.Behavior.ChatterEvery.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s whether or not anyone is near; " + (nearest is null ? "nobody within " + heard.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m to see them" : "seen by players within " + heard.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m"));
            if (nearest is not null) Say(p, npc, at, nearest, listeners, push);
            return;
        }
        // With ChatterHeard 20 and Near 15 a player must come within 15 m, three quarters of the
        // distance a line is heard, before the lone NPC starts its lines.
        var soon = heard * Near / 20;
        var nearestSoon = Nearest(at, listeners, soon);
        if (nearestSoon is null)
        {
            if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life))
                ALIVE.Core.Diagnostics.DebugLog.Server.Changed(ALIVE.Core.Diagnostics.DebugArea.Life, "life:" + p.PlacementId.ToString(System.Globalization.CultureInfo.InvariantCulture), Named(p, npc) + ": waits for a player within " + soon.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m before saying lines");
            // The timer is dropped while nobody is near, so a player who arrives waits the 2 s
            // plus random first delay again, not an old timer.
            _nextLineMs.Remove(p.PlacementId);
            return;
        }
        if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life))
            ALIVE.Core.Diagnostics.DebugLog.Server.Changed(ALIVE.Core.Diagnostics.DebugArea.Life, "life:" + p.PlacementId.ToString(System.Globalization.CultureInfo.InvariantCulture), Named(p, npc) + ": a player is near; a line about every " + npc.Behavior.ChatterEvery.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s");
        if (!_nextLineMs.TryGetValue(p.PlacementId, out var dueMs)) { _nextLineMs[p.PlacementId] = now + 2000 + (long)(Random.NextDouble() * interval); return; }
        if (now < dueMs) return;
        Say(p, npc, at, nearestSoon, listeners, push);
        _nextLineMs[p.PlacementId] = now + (long)(interval * (0.75 + Random.NextDouble() * 0.5));
    }

    /// <summary>The NPCs gathered at one spot speak in turn, one every <see cref="RingEveryMs"/>, starting with a random one.</summary>
    private void Ring(string spot, List<(NpcPlacementRecord P, NpcDefinition N, (double X, double Y, double Z) At)> ring, List<(string Who, double X, double Y, double Z)> listeners, long now, Action<string, IWireMessage> push)
    {
        // The ring is sorted by placement id so the stored turn index points at the same order on
        // every tick while the gathered set stays the same.
        ring.Sort((a, b) => a.P.PlacementId.CompareTo(b.P.PlacementId));
        if (!_rings.TryGetValue(spot, out var turn))
        {
            // A new ring says nothing on its first tick: it picks a random first speaker and waits
            // 3.5 s.
            _rings[spot] = (Random.Next(ring.Count), now + 3500);
            return;
        }
        if (now < turn.Next) return;
        // The modulo is needed because the ring may have shrunk since the index was stored.
        var (p, npc, at) = ring[turn.Index % ring.Count];
        var nearest = Nearest(at, listeners, npc.Behavior.ChatterHeard);
        if (nearest is not null) Say(p, npc, at, nearest, listeners, push);
        // The turn moves on even when no listener was near the speaker, so each NPC keeps its
        // place in the order.
        _rings[spot] = ((turn.Index + 1) % Math.Max(1, ring.Count), now + RingEveryMs);
    }

    /// <summary>Picks a line, not the same one twice in a row, rewrites it for the nearest hearer and sends it.</summary>
    private void Say(NpcPlacementRecord p, NpcDefinition npc, (double X, double Y, double Z) at, string nearest, List<(string Who, double X, double Y, double Z)> listeners, Action<string, IWireMessage> push)
    {
        var lines = npc.Behavior.Lines;
        var index = Random.Next(lines.Count);
        // A repeat of the last line is moved to the next one, wrapping at the end. With one line
        // it is always that line. Tick passes only NPCs with at least one line.
        if (lines.Count > 1 && _lastLine.TryGetValue(p.PlacementId, out var last) && last == index) index = (index + 1) % lines.Count;
        _lastLine[p.PlacementId] = index;
        var text = Words?.Invoke(nearest, lines[index].Say) ?? lines[index].Say;
        // A line that is blank after rewriting is not sent, but it still counts as the last line
        // said.
        if (text.Trim().Length == 0) return;
        if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life))
            ALIVE.Core.Diagnostics.DebugLog.Server.Write(ALIVE.Core.Diagnostics.DebugArea.Life, Named(p, npc) + " says line " + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ": \"" + text + "\"" + (lines[index].Gesture.Length > 0 ? " (" + lines[index].Gesture + ")" : string.Empty));
        // Seconds shown is 3 plus one per 18 characters, by integer division, held to 4–12. 90
        // characters give 8 s, 300 characters give 12.
        Send(p.ZdoId, text, lines[index].Gesture, npc.Behavior.ChatterHeard, (byte)Math.Max(4, Math.Min(12, 3 + text.Length / 18)), at, listeners, push);
    }

    /// <summary>Sends a line to every listener within reach: with its gesture to a game that shows gestures, without it to an older
    /// game, whose reach is at most 20 m.</summary>
    internal void Send(string uid, string text, string gesture, double heard, byte seconds, (double X, double Y, double Z) at, IReadOnlyList<(string Who, double X, double Y, double Z)> listeners, Action<string, IWireMessage> push)
    {
        // The words are clipped to 1000 characters and the gesture name to 32 before either
        // message is built.
        var trimmed = WireText.Clip(text, 1000);
        // Heard is held to 1–255 so it fits the byte field; any fraction is cut off by the cast.
        var carry = new NpcSays { Uid = uid, Text = trimmed, Seconds = seconds, Gesture = gesture.Length > 0, Named = true, GestureName = WireText.Clip(gesture, 32), Heard = (byte)Math.Max(1, Math.Min(255, heard)) };
        var plain = new NpcSays { Uid = uid, Text = trimmed, Seconds = seconds, Gesture = false }; // an older game: the words, no gesture it does not know
        var log = ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Life) ? new List<string>() : null;
        foreach (var (who, x, y, z) in listeners)
        {
            var dx = x - at.X;
            var dy = y - at.Y;
            var dz = z - at.Z;
            // This distance includes height, unlike the horizontal check in WhereNow.
            var d2 = dx * dx + dy * dy + dz * dz;
            var note = Math.Sqrt(d2).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m";
            if (UnderstandsNamed?.Invoke(who) == true)
            {
                if (d2 <= heard * heard) push(who, carry);
                log?.Add(who + " " + note + (d2 <= heard * heard ? string.Empty : " (too far)"));
            }
            else if (d2 <= Math.Min(heard, 20) * Math.Min(heard, 20))
            {
                push(who, plain);
                log?.Add(who + " " + note + " (a 0.51 game: no gesture)");
            }
            else log?.Add(who + " " + note + " (too far for a 0.51 game)");
        }
        if (log is not null)
            ALIVE.Core.Diagnostics.DebugLog.Server.Write(ALIVE.Core.Diagnostics.DebugArea.Life, "  line on object " + uid + " sent to: " + (log.Count == 0 ? "nobody (no player whose game shows lines)" : string.Join(", ", log)));
    }

    /// <summary>Who is online and whether their game shows NPC lines, for the log.</summary>
    private string Hearers()
    {
        var world = _placements.World;
        var list = _places.Online.OrderBy(w => w, StringComparer.Ordinal).Select(who =>
        {
            var version = GameVersion?.Invoke(who);
            var game = !string.IsNullOrEmpty(version) ? "ALIVE " + version : "no ALIVE game";
            var understands = Understands?.Invoke(who) == true;
            var inWorld = world is not null && world.TryGetPlayer(who, out _, out _, out _, out _);
            return who + " (" + game + (understands ? (UnderstandsNamed?.Invoke(who) == true ? ", shows lines" : ", shows lines without gestures") : ", shows NO lines: needs ALIVE 0.51 or later") + (inWorld ? string.Empty : ", not in the world yet") + ")";
        }).ToList();
        return list.Count != 0 ? string.Join("; ", list) : "nobody online";
    }

    internal List<(string Who, double X, double Y, double Z)> Listeners()
    {
        var list = new List<(string Who, double X, double Y, double Z)>();
        var world = _placements.World;
        if (world is null) return list;
        foreach (var who in _places.Online)
        {
            // Only sessions whose game shows lines and who stand in the world count as listeners.
            if (Understands?.Invoke(who) != true) continue;
            if (world.TryGetPlayer(who, out var x, out var y, out var z, out _)) list.Add((who, x, y, z));
        }
        return list;
    }

    /// <summary>An in-game hour as hh:mm.</summary>
    internal static string Clock(double hour)
    {
        // The hour is rounded to the nearest minute and the hour part wraps at 24. 7.5 gives
        // 07:30, and 23.9999 gives 1440 minutes, which shows as 00:00.
        var minutes = (int)Math.Floor(hour * 60 + 0.5);
        return ((minutes / 60) % 24).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The nearest listener within a distance, or null.</summary>
    private static string? Nearest((double X, double Y, double Z) at, List<(string Who, double X, double Y, double Z)> listeners, double within)
    {
        string? nearest = null;
        // The best distance starts at the limit squared, so nobody beyond it is picked. On equal
        // distances the later listener in the list wins, because the test is <=.
        var best = within * within;
        foreach (var (who, x, y, z) in listeners)
        {
            var dx = x - at.X;
            var dy = y - at.Y;
            var dz = z - at.Z;
            var d2 = dx * dx + dy * dy + dz * dz;
            if (d2 <= best)
            {
                nearest = who;
                best = d2;
            }
        }
        return nearest;
    }

    private static string KindPhrase(string kind) => kind switch
    {
        "seat" => "a seat",
        "bed" => "a bed",
        "work" => "a place of work",
        "route" => "a route",
        "creature" => "a creature spot",
        _ => "a spot",
    };

    private static string DoPhrase(DayActivity what) => what switch
    {
        DayActivity.Wander => "wander",
        DayActivity.Sit => "sit",
        DayActivity.Work => "work",
        DayActivity.Sleep => "sleep",
        DayActivity.Gather => "gather",
        DayActivity.Route => "walk a route",
        _ => "stand",
    };

    /// <summary>
    /// The clock's time is taken as UTC whatever its DateTimeKind says.
    /// </summary>
    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// The cached result for one placement: its plan, the four texts, its reach, and its gathering
    /// key per timetable entry.
    /// </summary>
    private sealed class Planned
    {
        internal Planned(LifePlan plan, string text, string timetableText, string waysText, string sidesText, double reach, string[] gatherAt)
        {
            Plan = plan;
            Text = text;
            TimetableText = timetableText;
            WaysText = waysText;
            SidesText = sidesText;
            Reach = reach;
            GatherAt = gatherAt;
        }

        internal LifePlan Plan { get; }
        internal string Text { get; }
        internal string TimetableText { get; }
        internal string WaysText { get; }
        internal string SidesText { get; }
        internal double Reach { get; }
        internal string[] GatherAt { get; }
    }
}
