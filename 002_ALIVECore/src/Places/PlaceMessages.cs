using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Places;

/// <summary>The bits of what may happen in a place.</summary>
public static class PlaceRules
{
    /// <summary>Build.</summary>
    public const ushort Build = 1 << 0;

    /// <summary>Tear down what someone else built.</summary>
    public const ushort Remove = 1 << 1;

    /// <summary>A weapon, a spell, a ram.</summary>
    public const ushort Damage = 1 << 2;

    /// <summary>Dig in, raise, flood, or plant a tree.</summary>
    public const ushort Terrain = 1 << 3;

    /// <summary>Open what someone else locked to them.</summary>
    public const ushort Chests = 1 << 4;

    /// <summary>Work a door, a lock, or a drawbridge.</summary>
    public const ushort Doors = 1 << 5;

    /// <summary>Sit in a seat.</summary>
    public const ushort Stands = 1 << 6;

    /// <summary>Use a plate or a teleporter.</summary>
    public const ushort Portals = 1 << 7;

    /// <summary>Every action above.</summary>
    public const ushort All = 0xFF;

    /// <summary>A creature of each kind coming alive here.</summary>
    public const ushort SpawnHostile = 1 << 8;
    public const ushort SpawnWild = 1 << 9;
    public const ushort SpawnTame = 1 << 10;

    /// <summary>A creature of each kind walking in from outside.</summary>
    public const ushort EnterHostile = 1 << 11;
    public const ushort EnterWild = 1 << 12;
    public const ushort EnterTame = 1 << 13;

    /// <summary>Every place a creature can come from.</summary>
    public const ushort Creatures = SpawnHostile | SpawnWild | SpawnTame | EnterHostile | EnterWild | EnterTame;

    /// <summary>The spawn bit for a kind of creature.</summary>
    public static ushort Spawn(CreatureKind kind) => kind switch
    {
        CreatureKind.Hostile => SpawnHostile,
        CreatureKind.Wild => SpawnWild,
        CreatureKind.Tame => SpawnTame,
        _ => 0,
    };

    /// <summary>The entry bit for a kind of creature.</summary>
    public static ushort Enter(CreatureKind kind) => kind switch
    {
        CreatureKind.Hostile => EnterHostile,
        CreatureKind.Wild => EnterWild,
        CreatureKind.Tame => EnterTame,
        _ => 0,
    };

    /// <summary>The bits a list of action names names.</summary>
    public static ushort Of(IEnumerable<string> names)
    {
        // Names must match exactly, case included. An unknown name adds no bit, and a null list
        // gives 0. For example, "build", "Doors", "portals" gives Build | Portals, 0x81.
        ushort bits = 0;
        foreach (var name in names ?? Array.Empty<string>())
            foreach (var rule in Named)
                if (string.Equals(rule.Key, name, StringComparison.Ordinal))
                    bits = (ushort)(bits | rule.Value);
        return bits;
    }

    /// <summary>The names of the actions in the given bits, in the canonical order.</summary>
    public static IReadOnlyList<string> Names(ushort bits) =>
        Named.Where(r => (bits & r.Value) != 0).Select(r => r.Key).ToList();

    /// <summary>Every action, under the name a villager's procedure uses for it.</summary>
    public static IReadOnlyList<KeyValuePair<string, ushort>> Named { get; } = new[]
    {
        new KeyValuePair<string, ushort>("build", Build),
        new KeyValuePair<string, ushort>("remove", Remove),
        new KeyValuePair<string, ushort>("damage", Damage),
        new KeyValuePair<string, ushort>("terrain", Terrain),
        new KeyValuePair<string, ushort>("chests", Chests),
        new KeyValuePair<string, ushort>("doors", Doors),
        new KeyValuePair<string, ushort>("stands", Stands),
        new KeyValuePair<string, ushort>("portals", Portals),
        new KeyValuePair<string, ushort>("spawn_hostile", SpawnHostile),
        new KeyValuePair<string, ushort>("spawn_wild", SpawnWild),
        new KeyValuePair<string, ushort>("spawn_tame", SpawnTame),
        new KeyValuePair<string, ushort>("enter_hostile", EnterHostile),
        new KeyValuePair<string, ushort>("enter_wild", EnterWild),
        new KeyValuePair<string, ushort>("enter_tame", EnterTame),
    };
}

/// <summary>
/// An area on the ground, an axis-aligned box on its corners or a round one on its middle and radius,
/// with an optional height band.
/// </summary>
public sealed class PlaceArea
{
    /// <summary>The world's top, in metres.</summary>
    public const double Ceiling = 4000;

    /// <summary>The world's bottom, in metres.</summary>
    public const double Floor = -1000;

    /// <summary>The largest radius a round one may have, in metres.</summary>
    public const double MostRadius = 1000;

    /// <summary>The least it may be, in metres.</summary>
    public const double LeastSize = 1;

    /// <summary>How far from the world's middle it may reach, in metres.</summary>
    public const double WorldEdge = 12000;

    /// <summary>True for a round one, on its middle and radius; false for a box, on its corners.</summary>
    public bool Circle { get; init; }

    /// <summary>
    /// X, Z and R are used only when Circle is true. X1 to Z2 are used only for a box.
    /// </summary>
    public double X { get; init; }
    public double Z { get; init; }
    public double R { get; init; }

    /// <summary>
    /// OnGround and Box assume X1 ≤ X2 and Z1 ≤ Z2. Problem refuses a box that breaks this.
    /// </summary>
    public double X1 { get; init; }
    public double Z1 { get; init; }
    public double X2 { get; init; }
    public double Z2 { get; init; }

    /// <summary>Its height band's bottom, in metres, or none at all for no band.</summary>
    public double? From { get; init; }

    /// <summary>Its height band's top, in metres, or none at all for no band.</summary>
    public double? To { get; init; }

    /// <summary>The band's bottom, in metres.</summary>
    public double Bottom => From ?? Floor;

    /// <summary>The band's top, in metres.</summary>
    public double Top => Math.Min(Ceiling, To ?? Ceiling);

    /// <summary>The middle, whichever shape.</summary>
    public double CentreX => Circle ? X : (X1 + X2) / 2;
    public double CentreZ => Circle ? Z : (Z1 + Z2) / 2;

    /// <summary>How far it reaches from its middle: the radius for a round one, half the diagonal for a box.</summary>
    public double Reach => Circle
        ? R
        : Math.Sqrt((X2 - X1) * (X2 - X1) + (Z2 - Z1) * (Z2 - Z1)) / 2;

    /// <summary>True when a point is inside, height band included when it has one.</summary>
    public bool Contains(double x, double y, double z) =>
        y >= Bottom && y <= Top && OnGround(x, z);

    /// <summary>True when a point is over the ground, whatever its height.</summary>
    public bool OnGround(double x, double z)
    {
        // A point on the rim or edge counts as inside.
        if (Circle)
        {
            double dx = x - X;
            double dz = z - Z;
            return dx * dx + dz * dz <= R * R;
        }
        return x >= X1 && x <= X2 && z >= Z1 && z <= Z2;
    }

    /// <summary>The horizontal step out of the area from one of its points.</summary>
    public (double dx, double dz) Outward(double x, double z)
    {
        if (Circle)
        {
            double dx = x - X;
            double dz = z - Z;
            double length = Math.Sqrt(dx * dx + dz * dz);
            // From the exact middle, every direction leads out, so east is chosen.
            return length < 1e-6 ? (1, 0) : (dx / length, dz / length);
        }

        // A box: away from its nearest point from outside, or over its nearest edge from inside.
        double cx = Math.Max(X1, Math.Min(X2, x));
        double cz = Math.Max(Z1, Math.Min(Z2, z));
        double ox = x - cx;
        double oz = z - cz;
        double outside = Math.Sqrt(ox * ox + oz * oz);
        // Outside the box, the clamped point is its nearest point, and the step is the unit vector
        // away from it.
        if (outside > 1e-6) return (ox / outside, oz / outside);

        // Inside or on an edge, the step crosses the nearest side. Ties go west, then east, then
        // south, then north. For example, in a box 0 to 10 by 0 to 10, the point (2, 5) has west
        // 2, east 8, south 5 and north 5, so it gets (-1, 0).
        double west = x - X1, east = X2 - x, south = z - Z1, north = Z2 - z;
        double shortest = Math.Min(Math.Min(west, east), Math.Min(south, north));
        if (shortest == west) return (-1, 0);
        if (shortest == east) return (1, 0);
        return shortest == south ? (0, -1) : (0, 1);
    }

    /// <summary>True when the two areas' boxes on the ground touch, whatever their heights.</summary>
    public bool MayOverlap(PlaceArea? other)
    {
        // Only bounding boxes are compared, so two round areas whose boxes touch report true even
        // when the circles do not meet. A shared edge counts as touching.
        if (other is null) return false;
        var (ax1, az1, ax2, az2) = Box();
        var (bx1, bz1, bx2, bz2) = other.Box();
        return ax1 <= bx2 && bx1 <= ax2 && az1 <= bz2 && bz1 <= az2;
    }

    /// <summary>The area's extent on the ground, as its box.</summary>
    public (double x1, double z1, double x2, double z2) Box() => Circle
        ? (X - R, Z - R, X + R, Z + R)
        : (X1, Z1, X2, Z2);

    /// <summary>Why the area is barred from existing, or the empty string when it is not.</summary>
    public string Problem()
    {
        // Numbers are checked before ranges because NaN fails every comparison and would slip past
        // the range tests.
        static bool Real(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        if (Circle)
        {
            if (!Real(X) || !Real(Z) || !Real(R)) return "Its middle and radius must be numbers.";
            if (R < LeastSize || R > MostRadius) return "Its radius must be from 1 to 1,000 m.";
            if (Math.Abs(X) > WorldEdge || Math.Abs(Z) > WorldEdge) return "Its middle is outside the world.";
        }
        else
        {
            if (!Real(X1) || !Real(X2) || !Real(Z1) || !Real(Z2)) return "Its edges must be numbers.";
            // A side under 1 m is refused, and that includes swapped corners, whose difference is
            // negative.
            if (X2 - X1 < LeastSize || Z2 - Z1 < LeastSize)
                return "Its east edge must be east of its west edge, and its north edge north of its south edge.";
            // A box is capped at 2,000 m a side, the same span as a round area at its largest
            // radius of 1,000 m.
            if (X2 - X1 > 2000 || Z2 - Z1 > 2000) return "It may be at most 2,000 m on a side.";
            if (Math.Abs(X1) > WorldEdge || Math.Abs(X2) > WorldEdge
                || Math.Abs(Z1) > WorldEdge || Math.Abs(Z2) > WorldEdge)
                return "It reaches outside the world.";
        }
        // A band needs both heights or neither.
        if (From is null != To is null) return "A height band needs both its lower and its upper height.";
        if (From is not null && To is not null)
        {
            if (!Real(From.Value) || !Real(To.Value)) return "Its heights must be numbers.";
            if (From.Value < Floor || To.Value > Ceiling) return "Its heights must be from -1,000 to " +
                Ceiling.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " m.";
            // Equal heights are refused as well, so a band always has some thickness.
            if (From.Value >= To.Value) return "Its lower height must be below its upper height.";
        }
        return string.Empty;
    }
}
