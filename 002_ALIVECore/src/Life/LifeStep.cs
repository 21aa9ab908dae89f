using System.Collections.Generic;
using ALIVE.Core.Content.Npcs;

namespace ALIVE.Core.Life;

/// <summary>
/// What a creature is after.
/// </summary>
public sealed class LifeStep
{
    /// <summary>
    /// Home is one shared instance; every property is init-only, so no holder can alter it.
    /// </summary>
    public static LifeStep Home { get; } = new();

    public DayActivity Do { get; init; } = DayActivity.Stand;

    /// <summary>Whether it stands its spot.</summary>
    public bool AtSpot { get; init; }

    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }

    /// <summary>The act's own piece of a goal (a tree a creature chops at,
    /// say); empty, the spot.</summary>
    public string Piece { get; init; } = string.Empty;

    /// <summary>How far away from the spot a goal may fall.</summary>
    public double Wander { get; init; }

    /// <summary>
    /// By and InRing copy each property by hand; one added to this class must be added to both, or
    /// copies drop it.
    /// </summary>
    public bool Round { get; init; }

    /// <summary>The rank among several creatures at one task; 0, no rank
    /// holds.</summary>
    public int Ring { get; init; }

    /// <summary>How many there are at the task.</summary>
    public int RingOf { get; init; } = 1;

    /// <summary>Where the step is taken from, if given.</summary>
    public (double X, double Z)? Stand { get; init; }

    /// <summary>The way along the route, if one was worked out; empty,
    /// none.</summary>
    public IReadOnlyList<(double X, double Z)> Way { get; init; } = System.Array.Empty<(double X, double Z)>();

    /// <summary>A copy of this step with the given way.</summary>
    public LifeStep By(IReadOnlyList<(double X, double Z)> way) => new()
    {
        Do = Do, AtSpot = AtSpot, X = X, Y = Y, Z = Z, Piece = Piece,
        Wander = Wander, Route = Route, Round = Round, Ring = Ring, RingOf = RingOf,
        Way = way ?? System.Array.Empty<(double X, double Z)>(),
        Stand = Stand,
    };

    /// <summary>A copy of this step at its rank among several at one task.</summary>
    public LifeStep InRing(int ring, int of) => new()
    {
        Do = Do, AtSpot = AtSpot, X = X, Y = Y, Z = Z, Piece = Piece,
        Wander = Wander, Route = Route, Round = Round, Ring = ring,
        RingOf = of, Way = Way, Stand = Stand,
    };

    /// <summary>A ring of poses about one station; empty, the station's.</summary>
    public IReadOnlyList<(double X, double Z)> Route { get; init; } = System.Array.Empty<(double X, double Z)>();
}
