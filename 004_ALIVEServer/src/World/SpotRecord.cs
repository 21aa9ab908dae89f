using Newtonsoft.Json.Linq;

namespace ALIVE.Server.World;

/// <summary>
/// One place in the world a moderator has named, as the server keeps it: a point, a line, or something already there.
/// </summary>
public sealed class SpotRecord
{
    public long Id { get; init; }
    /// <summary>alive:spot/ followed by what was given.</summary>
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>stand, seat, bed, work, route or creature.</summary>
    public string Kind { get; init; } = SpotJson.Point;
    /// <summary>The piece the moderator's pointer found.</summary>
    public string Uid { get; init; } = string.Empty;
    /// <summary>Its prefab.</summary>
    public string Prefab { get; init; } = string.Empty;
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    /// <summary>A route's points, east then north, in the order walked; empty for anything else.</summary>
    public IReadOnlyList<(double X, double Z)> Points { get; init; } = Array.Empty<(double, double)>();
    /// <summary>A route that comes back to where it started.</summary>
    public bool Round { get; init; }
    /// <summary>Where to stand to use a bench or station; null where there is nothing to use.</summary>
    public (double East, double North)? Stand { get; init; }
    /// <summary>Who said it.</summary>
    public string By { get; init; } = string.Empty;
    /// <summary>The place as it is given back to a client.</summary>
    public JObject Body { get; init; } = new();
    public long UpdatedMs { get; init; }

    /// <summary>A seat, bed or place of work on a piece in the world.</summary>
    public bool OnPiece => Prefab.Length > 0 && (Kind == SpotJson.Seat || Kind == SpotJson.Bed || Kind == SpotJson.Work);
    /// <summary>A place for creatures rather than for people.</summary>
    public bool ForCreatures => Kind == SpotJson.Creature;
    /// <summary>Set on a creature place whose height is to be read off the ground.</summary>
    public bool GroundUnknown { get; init; }
    /// <summary>How long a route is, back to its start when it is round.</summary>
    public double Length
    {
        get
        {
            var p = Points.ToList();
            // A round route gets its first point appended to close the loop, but with two points
            // it stays one leg. For example (0,0),(3,0),(3,4) as a round route gives 3 + 4 + 5 =
            // 12.
            if (Round && p.Count > 2) { p.Add(p[0]); }
            var total = 0d;
            for (var i = 1; i < p.Count; i++) { total += Math.Sqrt((p[i].X - p[i - 1].X) * (p[i].X - p[i - 1].X) + (p[i].Z - p[i - 1].Z) * (p[i].Z - p[i - 1].Z)); }
            return total;
        }
    }
}

/// <summary>Turning a moderator's request for a named place into one this server keeps, and back.</summary>
public static class SpotJson
{
    /// <summary>Stand here: a plain point.</summary>
    public const string Point = "stand";
    /// <summary>A seat on a piece in the world.</summary>
    public const string Seat = "seat";
    public const string Bed = "bed";
    /// <summary>A bench or station someone works at.</summary>
    public const string Work = "work";
    /// <summary>A path of points.</summary>
    public const string Route = "route";
    /// <summary>A place for creatures.</summary>
    public const string Creature = "creature";

    public static IReadOnlyList<string> Kinds { get; } = new[] { Point, Seat, Bed, Work, Route, Creature };
    /// <summary>Most points a route may have.</summary>
    public const int MostPoints = 64;
    /// <summary>How far apart two points of a route may be.</summary>
    public const double LegMost = 300;

    /// <summary>How far from the middle of the map a place may be kept.</summary>
    public const double WorldRadius = 10500;

    /// <summary>The key for a place a moderator gave a name to.</summary>
    public static string KeyFor(string name)
    {
        var b = new System.Text.StringBuilder();
        // A null name counts as empty. Anything outside a–z and 0–9, accented letters included,
        // becomes a separator, and runs of separators collapse to one underscore.
        foreach (var c in (name ?? string.Empty).ToLowerInvariant())
        {
            // only letters and digits, and only one underscore, and none at the edges
            if ((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9')) { b.Append(c); }
            else if (b.Length > 0 && b[^1] != '_') { b.Append('_'); }
        }
        var slug = b.ToString().Trim('_');
        // The slug is cut to 40 characters, then any underscore the cut leaves at the end is
        // dropped.
        if (slug.Length > 40) { slug = slug[..40].TrimEnd('_'); }
        if (slug.Length == 0) { slug = "spot"; }
        if (slug.Length < 2) { slug += "_spot"; }
        // For example "Old Mill #2" gives alive:spot/old_mill_2, an empty name gives
        // alive:spot/spot, and "A" gives alive:spot/a_spot.
        return "alive:spot/" + slug;
    }

    /// <summary>
    /// A place the way a moderator's request describes it: a point, a line, or something already there, and what it is called.
    /// </summary>
    /// <returns><see langword="null"/> and why in <paramref name="problem"/>, when pieces and lengths together do not make a place this server will keep.</returns>
    public static SpotRecord? ReadSpot(JObject o, SpotRecord? fixedPart, long atMs, out string problem)
    {
        problem = string.Empty;
        if (o is null || fixedPart is null) { problem = "A spot was empty."; return null; }
        var name = Text(o, "name").Trim();
        if (name.Length == 0) { problem = "A spot needs a name."; return null; }
        // Only the first 24 characters are echoed in the message.
        if (name.Length > 64) { problem = name[..24] + "…: its name is longer than " + 64 + " characters."; return null; }
        // A piece needs both prefab and uid. Then its kind comes from the stored part and the
        // request's kind is ignored.
        var onPiece = fixedPart.Prefab.Length > 0 && fixedPart.Uid.Length > 0;
        var kind = onPiece ? fixedPart.Kind : Text(o, "kind");
        // No kind given means a plain standing point.
        if (kind.Length == 0) { kind = Point; }
        if (!Kinds.Contains(kind)) { problem = name + ": \"" + kind + "\" is not a kind of spot (" + string.Join(", ", Kinds) + ")."; return null; }
        // a seat, bed or place of work is only named on a piece in the world
        if (!onPiece && kind != Point && kind != Route && kind != Creature)
        {
            problem = name + ": a " + (kind == Work ? "place of work" : kind) + " is something built in the world; make it in game, aiming the ALIVE Admin Tool at it.";
            return null;
        }

        var body = new JObject { ["name"] = name, ["kind"] = kind };
        double x, y, z;
        var points = new List<(double X, double Z)>();
        var round = false;
        var ground = false;
        if (onPiece) { x = fixedPart.X; y = fixedPart.Y; z = fixedPart.Z; body["uid"] = fixedPart.Uid; body["prefab"] = fixedPart.Prefab; }
        else if (kind == Route)
        {
            // A route needs between 2 and MostPoints points, and a points value that is not an
            // array fails here.
            if (o["points"] is not JArray pts || pts.Count < 2) { problem = name + ": a route needs two points or more."; return null; }
            if (pts.Count > MostPoints) { problem = name + ": a route has at most " + MostPoints + " points."; return null; }
            foreach (var pt in pts)
            {
                if (pt is not JArray q || q.Count < 2 || !IsNumber(q[0]) || !IsNumber(q[1])) { problem = name + ": each point of a route is [east, north]."; return null; }
                var px = (double)q[0]!;
                var pz = (double)q[1]!;
                if (!Inside(px, pz)) { problem = name + ": a point is outside the world."; return null; }
                if (points.Count > 0)
                {
                    var last = points[^1];
                    // Each leg is measured from the rounded previous point to the new point before
                    // it is rounded.
                    if (Math.Sqrt((px - last.X) * (px - last.X) + (pz - last.Z) * (pz - last.Z)) > LegMost) { problem = name + ": two of its points are more than " + LegMost + " m apart; add points between them."; return null; }
                }
                // Points are kept to 0.1 m.
                points.Add((Math.Round(px, 1), Math.Round(pz, 1)));
            }
            // Only a JSON true makes a route round; the string "true" does not.
            round = o["round"]?.Type == JTokenType.Boolean && (bool)o["round"]!;
            // keep where it starts
            x = points[0].X; z = points[0].Z; y = Number(o, "y");
            body["points"] = new JArray(points.Select(p => (object)new JArray(p.X, p.Z)).ToArray());
            if (round) { body["round"] = true; }
        }
        else
        {
            // x and z must be finite numbers, while a missing or non-numeric y becomes 0.
            if (!IsNumber(o["x"]) || !IsNumber(o["z"])) { problem = name + ": where is it? It needs x and z."; return null; }
            x = (double)o["x"]!;
            z = (double)o["z"]!;
            y = Number(o, "y");
            if (!Inside(x, z)) { problem = name + ": it is outside the world."; return null; }
            // a creature place's height comes off the ground when no y is given, or when it is asked for
            ground = kind == Creature && (!IsNumber(o["y"]) || o["ground"]?.Type == JTokenType.Boolean && (bool)o["ground"]!);
        }
        body["x"] = Math.Round(x, 1);
        body["y"] = Math.Round(y, 1);
        body["z"] = Math.Round(z, 1);
        if (ground) { body["ground"] = true; }
        // where to stand to use a place of work on a piece
        (double East, double North)? stand = onPiece && kind == Work ? fixedPart.Stand : null;
        // Stand is rounded to 0.01 m and the position to 0.1 m. A stand on anything but a place of
        // work is dropped.
        if (stand is { } u) { body["stand"] = new JArray(Math.Round(u.East, 2), Math.Round(u.North, 2)); }
        if (fixedPart.By.Length > 0) { body["by"] = fixedPart.By; }
        // A failure here rejects the whole spot, and problem then holds what Carry set.
        if (!WorldNotes.Carry(o, body, name, out problem)) { return null; }
        // Id, Key and By always come from the stored part, never from the request, and UpdatedMs
        // is the given atMs.
        return new SpotRecord { Id = fixedPart.Id, Key = fixedPart.Key, Name = name, Kind = kind, X = Math.Round(x, 1), Y = Math.Round(y, 1), Z = Math.Round(z, 1), Uid = onPiece ? fixedPart.Uid : string.Empty, Prefab = onPiece ? fixedPart.Prefab : string.Empty, Points = points, Round = round, Stand = stand, By = fixedPart.By, Body = body, UpdatedMs = atMs, GroundUnknown = ground };
    }

    public static SpotRecord FixedPart(JObject o, long id, string key) => new()
    {
        Id = id, Key = key,
        Kind = Text(o, "kind"),
        Uid = Text(o, "uid"),
        Prefab = Text(o, "prefab"),
        X = Number(o, "x"), Y = Number(o, "y"), Z = Number(o, "z"),
        Stand = o[Point] is JArray u && u.Count == 2 && IsNumber(u[0]) && IsNumber(u[1]) ? ((double)u[0]!, (double)u[1]!) : default((double, double)?),
        By = Text(o, "by"),
    };

    /// <summary>The record as a client can show it back: what the moderator said, stamped with when and its own id.</summary>
    public static JObject Show(SpotRecord record, bool missing)
    {
        if (record is null) { throw new ArgumentNullException(nameof(record)); }
        var o = new JObject { ["id"] = record.Id, ["key"] = record.Key };
        // Values are deep copied, so editing the returned object leaves the record's Body
        // untouched.
        foreach (var p in record.Body.Properties()) { o[p.Name] = p.Value.DeepClone(); }
        // whether it still was there when it was read
        if (missing) { o["missing"] = true; }
        // This is written after the body, so it replaces any same-named field the body carried.
        o["updated_ms"] = record.UpdatedMs;
        return o;
    }

    /// <summary>A spot kind is also a piece kind when the moderator points at one to keep.</summary>
    public static string KindOfPiece(string spotKind) => spotKind is Seat or Bed or Work ? spotKind : string.Empty;

    /// <summary>
    /// Distance is measured from the map's middle, so the kept area is a disc of radius 10 500.
    /// </summary>
    private static bool Inside(double x, double z) => Math.Sqrt(x * x + z * z) <= WorldRadius;

    /// <summary>
    /// Only integer or float tokens that are finite count, so numeric strings are not numbers here.
    /// </summary>
    private static bool IsNumber(JToken? t) => t is not null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) && !double.IsNaN((double)t) && !double.IsInfinity((double)t);
    /// <summary>
    /// Only string tokens are read, and anything else reads as empty.
    /// </summary>
    private static string Text(JObject? o, string key) => o?[key]?.Type == JTokenType.String ? (string)o[key]! : string.Empty;
    /// <summary>
    /// Anything that is not a finite number reads as 0.
    /// </summary>
    private static double Number(JObject? o, string key) => IsNumber(o?[key]) ? (double)o![key]! : 0;
}
