using ALIVE.Core.Content.Npcs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Life;

/// <summary>
/// What ALIVE plans to have an NPC do, and where.
///
/// A plan is one of two kinds:
///   Fixed      — the four day-part bands (<see cref="Steps"/>), one step each.
///   Timetable  — a repeating day of times (<see cref="Times"/>), each with the step
///                the NPC keeps from then on; the last one runs round to the first.
///
/// A step says what to be doing and, when it has a spot, where; it may hold the NPC
/// near its home, allow it to wander, and walk it along a route.
/// </summary>
public sealed class LifePlan
{
    /// <summary>The four bands, wire tag "1".</summary>
    public const int Format = 1;
    /// <summary>A timetable, wire tag "2".</summary>
    public const int Format2 = 2;
    /// <summary>A timetable plus the people each step walks past, wire tag "3".</summary>
    public const int Format3 = 3;
    /// <summary>A timetable plus ways and the side each step tends its spot from, wire tag "4".</summary>
    public const int Format4 = 4;

    /// <summary>
    /// Most points one route or way is written or read with; more are ignored. Also
    /// the longest piece name that is written out.
    /// </summary>
    public const int MaxRoutePoints = 64;

    /// <summary>
    /// Most times one day has. Enough for a real schedule, and small enough that a
    /// hand-damaged file cannot ask for thousands of steps.
    /// </summary>
    public const int MaxTimes = 24;

    /// <summary>What one plan's text may be at most, in characters.</summary>
    public const int MaxText = 12000;

    /// <summary>
    /// Format 1, one line, parts split by "|":
    ///   1|<homeX>,<homeY>,<homeZ>|s0|s1|s2|s3
    /// Formats 2, 3 and 4:
    ///   <format>|<homeX>,<homeY>,<homeZ>|<stopping>|<hour>|<step>(|<hour>|<step>)...
    ///
    ///   stopping   "s" if the NPC stops for players, empty if not
    ///   hour       the hour of the day the step starts, 0 to under 24, rising
    ///
    ///   where each step is: doing,at,x,y,z,piece,wander,round,ring,of,route
    ///     doing    an activity's number
    ///     at       1 if the step has a spot, 0 if it only says what to be doing
    ///     x y z    the spot
    ///     piece    a piece name ("" if it has none)
    ///     wander   how far the NPC may wander (≥ 0)
    ///     round    1 if the NPC is held to its ring, 0 if not
    ///     ring     the number of the ring (≥ 0)
    ///     of       how many rings there are, at least 1
    ///     route    "x:z" points joined by ';'
    ///   Format 3 adds ",ways" ("x:z" points joined by ';'), format 4 adds
    ///   ",ways,stand" (one "x:z" point, or nothing).
    /// </summary>
    private const char Parts  = '|';
    /// <summary>
    /// Fields inside one step; a route or way point list sits inside one field, so it needs its own
    /// separators below.
    /// </summary>
    private const char Fields = ',';
    private const char Points = ';';
    private const char Pair   = ':';

    /// <summary>
    /// Safe refuses a piece name holding any of these, since one would shift the field count when
    /// the text is read back.
    /// </summary>
    private static readonly char[] Separators = { Parts, Fields, Points, Pair };

    /// <summary>The Fixed day, one step per band.</summary>
    public IReadOnlyList<LifeStep> Steps { get; init; } = new[] { LifeStep.Home, LifeStep.Home, LifeStep.Home, LifeStep.Home };

    /// <summary>The NPC's home, which <see cref="Reach"/> measures from.</summary>
    public double HomeX { get; init; }
    public double HomeY { get; init; }
    public double HomeZ { get; init; }

    /// <summary>
    /// The timetable: hours in rising order, each with the step that starts then.
    /// Empty for a Fixed plan.
    /// </summary>
    public IReadOnlyList<(double At, LifeStep How)> Times { get; init; } = System.Array.Empty<(double, LifeStep)>();

    /// <summary>Whether the NPC stops for players; written as "s" in the timed formats.</summary>
    public bool StopForPlayers { get; init; } = true;

    /// <summary>
    /// The timetable actually run: Times when there are some, otherwise the four
    /// bands seen as the same shape.
    /// </summary>
    public IReadOnlyList<(double At, LifeStep How)> Timetable
    {
        get
        {
            // Computed once: a plan never changes after it is made.
            if (_timetable is not null) return _timetable;
            // A Fixed plan becomes one entry per day part, starting at that part's start hour; a
            // band missing from Steps runs as Home.
            var table = Times.Count > 0
                ? Times
                : System.Linq.Enumerable
                    .Select(DayParts.All, p => (DayParts.Starts(p), (int)p < Steps.Count ? Steps[(int)p] : LifeStep.Home))
                    .ToList();
            return _timetable = table;
        }
    }
    private IReadOnlyList<(double At, LifeStep How)> _timetable;

    /// <summary>The step this NPC keeps in <paramref name="part"/>.</summary>
    public LifeStep At(DayPart part)
    {
        // Looks a hundredth of an hour past the band's start, so an entry starting at that start
        // or within that hundredth is the one chosen.
        if (Times.Count > 0) return Times[IndexAt(DayParts.Starts(part) + 0.01)].How;
        return (int)part < Steps.Count ? Steps[(int)part] : LifeStep.Home;
    }

    /// <summary>
    /// Which entry of <see cref="Timetable"/> runs at <paramref name="hour"/>; before
    /// the first one of the day, the last one still does.
    /// </summary>
    public int IndexAt(double hour)
    {
        var table = Timetable;
        // C# keeps the sign of the dividend, so -1 % 24 is -1; adding 24 gives 23. 25 becomes 1.
        double h = hour % 24;
        if (h < 0) h += 24;
        // Starting from the last entry makes an hour before the first entry wrap to the previous
        // evening's step: with entries at 6 and 20, hour 3 gives index 1.
        int index = table.Count - 1;
        for (int i = 0; i < table.Count; i++)
        {
            if (table[i].At > h) break;
            index = i;
        }
        // An empty table gives 0 rather than -1.
        return Math.Max(0, index);
    }

    /// <summary>How far, at most, this plan sends an NPC from its home.</summary>
    public double Reach()
    {
        // A step without a spot counts only its wander, as if it wandered from home.
        double reach = 0;
        // A timed plan from Parse also fills Steps from its Times. Counting a step twice does not
        // change a maximum.
        foreach (var s in Steps.Concat(Times.Select(t => t.How)))
        {
            reach = Math.Max(reach, s.AtSpot
                ? Across(s.X, s.Z) + s.Wander
                : s.Wander);
            foreach (var p in s.Route) reach = Math.Max(reach, Across(p.X, p.Z));
            // The people on the way are as far a walk as the stops around them.
            foreach (var p in s.Way) reach = Math.Max(reach, Across(p.X, p.Z));
        }
        return reach;
    }

    /// <summary>Format 1: the home and the four bands.</summary>
    public string ToText()
    {
        var sb = new System.Text.StringBuilder()
            .Append(Format.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(Parts)
            .Append($"{N(HomeX)}{Fields}{N(HomeY)}{Fields}{N(HomeZ)}");
        // Always exactly four bands: a missing one is written as Home, any beyond four are
        // dropped.
        for (int i = 0; i < 4; i++)
        {
            sb.Append(Parts);
            Write(sb, i < Steps.Count ? Steps[i] : LifeStep.Home);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Format 2: the home, the stopping flag and <see cref="Timetable"/> — Times when
    /// there are some, otherwise the four bands.
    /// </summary>
    public string ToTimetableText() => Timed(Format2);

    /// <summary>Format 3: the same, plus the people each step has on its way.</summary>
    public string ToWaysText() => Timed(Format3);

    /// <summary>
    /// Format 4: the same, plus the side each step tends its spot from, a colon pair
    /// after the ways, or nothing when the step has no side.
    /// </summary>
    public string ToSidesText() => Timed(Format4);

    private string Timed(int format)
    {
        var sb = new System.Text.StringBuilder()
            .Append(format.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(Parts)
            .Append($"{N(HomeX)}{Fields}{N(HomeY)}{Fields}{N(HomeZ)}")
            .Append(Parts).Append(StopForPlayers ? "s" : string.Empty);
        // Format 4 implies ways as well, because the side field only ever follows the ways field.
        bool sides = format >= Format4, ways = format >= Format3;
        // Capped at MaxTimes so that Parse, which refuses more, can read back what is written.
        foreach (var (at, how) in Timetable.Take(MaxTimes))
        {
            sb.Append(Parts).Append(N(at)).Append(Parts);
            Write(sb, how);
            if (ways)
            {
                sb.Append(Fields);
                WritePoints(sb, how.Way);
                if (sides)
                {
                    sb.Append(Fields);
                    // An empty field when there is no side; ReadPoints reads that as zero points,
                    // which gives a null Stand.
                    if (how.Stand is { } side) sb.Append(N(side.X)).Append(Pair).Append(N(side.Z));
                }
            }
        }
        return sb.ToString();
    }

    private static void Write(System.Text.StringBuilder sb, LifeStep s)
    {
        sb.Append(((int)s.Do).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Fields);
        sb.Append(s.AtSpot ? '1' : '0').Append(Fields);
        sb.Append(N(s.X)).Append(Fields).Append(N(s.Y)).Append(Fields).Append(N(s.Z)).Append(Fields);
        // A name that is not Safe is written empty, so it cannot add separators to the line.
        sb.Append(Safe(s.Piece) ? s.Piece : string.Empty).Append(Fields);
        sb.Append(N(s.Wander)).Append(Fields);
        sb.Append(s.Round ? '1' : '0').Append(Fields);
        sb.Append(s.Ring.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Fields);
        // Written as at least 1, the same floor ReadStep applies.
        sb.Append(Math.Max(1, s.RingOf).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Fields);
        WritePoints(sb, s.Route);
    }

    private static void WritePoints(System.Text.StringBuilder sb, IReadOnlyList<(double X, double Z)> points)
    {
        // The same cap ReadPoints keeps, so extra points are dropped on both sides.
        int many = Math.Min(MaxRoutePoints, points.Count);
        for (int i = 0; i < many; i++)
        {
            if (i > 0) sb.Append(Points);
            sb.Append(N(points[i].X)).Append(Pair).Append(N(points[i].Z));
        }
    }

    public static LifePlan Parse(string text)
    {
        // Every failure in Parse returns null rather than throwing.
        if (string.IsNullOrEmpty(text) || text.Length > MaxText) return null;

        // Format 1 is the four bands; formats 2 to 4 are timetables:
        //   format 2: Times + home + stopping
        //   format 3: Times + home + stopping + ways
        //   format 4: Times + home + stopping + ways + sides
        var p = text.Split(Parts);
        if (p.Length < 3) return null;
        var home = p[1].Split(Fields);
        if (home.Length != 3 || !Num(home[0], out var hx) || !Num(home[1], out var hy) || !Num(home[2], out var hz)) return null;
        // Any unknown tag is treated as format 1, and the exact-tag check below then refuses it.
        int revision = p[0] == Format4.ToString(System.Globalization.CultureInfo.InvariantCulture) ? Format4
            : p[0] == Format3.ToString(System.Globalization.CultureInfo.InvariantCulture) ? Format3
            : p[0] == Format2.ToString(System.Globalization.CultureInfo.InvariantCulture) ? Format2 : Format;

        if (revision >= Format2)
        {
            // Three header parts, then one hour and one step per entry. For example,
            // "2|0,0,0|s|6|…|20|…" has 7 parts, giving 2 entries. An odd leftover, no entries, or
            // more than MaxTimes is refused.
            int steps = (p.Length - 3) / 2;
            if (p.Length != 3 + 2 * steps || steps < 1 || steps > MaxTimes) return null;
            var times = new List<(double At, LifeStep How)>();
            for (int i = 0; i < steps; i++)
            {
                // Hours must lie in [0, 24) and strictly rise, so a repeated hour or a backward
                // one refuses the whole plan.
                if (!Num(p[3 + 2 * i], out var at) || at < 0 || at >= 24) return null;
                var how = ReadStep(p[4 + 2 * i], revision);
                if (how is null || (times.Count > 0 && at <= times[times.Count - 1].At)) return null;
                times.Add((at, how));
            }
            // Only an "s" in the stopping word means the NPC stops for players.
            bool stopForPlayers = false;
            // An 's' anywhere in the stopping word counts; any other characters are ignored.
            foreach (char c in p[2]) stopForPlayers |= c == 's';
            // A temporary plan lets At fill the four bands from the timetable. Steps then matches
            // what the timetable runs in each part, for Reach and ToText.
            var plan = new LifePlan { HomeX = hx, HomeY = hy, HomeZ = hz, Times = times, StopForPlayers = stopForPlayers };
            return new LifePlan { HomeX = hx, HomeY = hy, HomeZ = hz, Times = times, StopForPlayers = plan.StopForPlayers,
                Steps = DayParts.All.Select(plan.At).ToArray() };
        }

        // Format 1 needs exactly six parts: tag, home and four steps.
        if (p.Length != 6 || p[0] != Format.ToString(System.Globalization.CultureInfo.InvariantCulture)) return null;
        var bands = new LifeStep[4];
        for (int i = 0; i < 4; i++)
        {
            var how = ReadStep(p[i + 2], Format);
            if (how is null) return null;
            bands[i] = how;
        }
        return new LifePlan { HomeX = hx, HomeY = hy, HomeZ = hz, Steps = bands };
    }

    private static LifeStep ReadStep(string text, int format)
    {
        var f = text.Split(Fields);
        // Formats 1 and 2 need exactly 11 fields, format 3 exactly 12, and format 4 at least 13.
        // Fields past the 13th are ignored.
        if (format >= Format4 ? f.Length < 13 : f.Length != (format == Format3 ? 12 : 11)) return null;
        // NumberStyles.None allows digits only, with no sign or spaces. The activity number must
        // be from 1 to Activities.Count.
        if (!int.TryParse(f[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var did)
            || did < 1 || did > DayParts.Activities.Count) return null;
        if (!Num(f[2], out var x) || !Num(f[3], out var y) || !Num(f[4], out var z) || !Num(f[6], out var wander)) return null;
        if (!int.TryParse(f[8], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var ring)
            || !int.TryParse(f[9], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var of)) return null;
        var route = ReadPoints(f[10]);
        var way = format >= Format3 ? ReadPoints(f[11]) : new List<(double X, double Z)>();
        var stand = format >= Format4 ? ReadPoints(f[12]) : new List<(double X, double Z)>();
        // One malformed point list refuses the whole step. A side is at most one point.
        if (route is null || way is null || stand is null || stand.Count > 1) return null;
        return new LifeStep
        {
            Do = (DayActivity)did,
            AtSpot = f[1] == "1",
            X = x, Y = y, Z = z,
            Piece = f[5],
            Wander = Math.Max(0, wander),
            Round = f[7] == "1",
            Ring = Math.Max(0, ring),
            RingOf = Math.Max(1, of),
            Route = route,
            Way = way,
            Stand = stand.Count == 1 ? stand[0] : null,
        };
    }

    private static List<(double X, double Z)> ReadPoints(string text)
    {
        var points = new List<(double X, double Z)>();
        // Splitting "" would give one empty entry that fails the pair check, so empty text returns
        // zero points here.
        if (text.Length == 0) return points;
        foreach (var raw in text.Split(Points))
        {
            var xy = raw.Split(Pair);
            // A single bad point refuses the whole list, not just that point.
            if (xy.Length != 2 || !Num(xy[0], out var qx) || !Num(xy[1], out var qz)) return null;
            // Not an error to carry more than we walk: the rest is ignored.
            if (points.Count < MaxRoutePoints) points.Add((qx, qz));
        }
        return points;
    }

    /// <summary>
    /// A usable piece name is non-empty, at most 64 characters, and free of all four separators.
    /// </summary>
    public static bool Safe(string piece) => !string.IsNullOrEmpty(piece) && piece.Length <= MaxRoutePoints
        && piece.IndexOfAny(Separators) < 0;

    private double Across(double x, double z)
    {
        // The distance is flat, with Y ignored. From home (0,0,0), a point at x 3, z 4 is 5 away.
        double dx = x - HomeX, dz = z - HomeZ;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// NaN and infinities are written as "0". Values are rounded half away from zero to two places
    /// and trailing zeros dropped: 0.125 → "0.13", 3.10 → "3.1", 4 → "4".
    /// </summary>
    private static string N(double v) =>
        double.IsNaN(v) || double.IsInfinity(v) ? "0" : Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture, so a comma is never a decimal mark. NaN and infinities are refused even
    /// though the text parses.
    /// </summary>
    private static bool Num(string s, out double v) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)
        && !double.IsNaN(v) && !double.IsInfinity(v);
}
