using System;
using System.Collections.Generic;

namespace ALIVE.Server.Jobs;

/// <summary>
/// One thing at a land's start: a creature that comes on the land already loaded, or a pickup
/// laid out for anyone standing there.
/// </summary>
public sealed class LandSpawn
{
    public string Prefab { get; init; } = string.Empty;

    public IReadOnlyList<string> Lands { get; init; } = Array.Empty<string>();

    /// <summary>False for an entry the recipe switched off, so helpers omit it.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>The inventory key that unlocks it; may be empty.</summary>
    public string RequiredKey { get; init; } = string.Empty;

    /// <summary>
    /// True unless set, so an entry that says nothing counts as a creature.
    /// </summary>
    public bool IsCharacter { get; init; } = true;

    public double Health { get; init; }

    public bool Boss { get; init; }

    public bool EveryLand { get; init; }

    public IReadOnlyList<LandDrop> Drops { get; init; } = Array.Empty<LandDrop>();
}

/// <summary>One of a land's possible kills.</summary>
public sealed class LandDrop
{
    public string Item { get; init; } = string.Empty;

    /// <summary>
    /// Min and Max default to 1, so an unset drop gives exactly one.
    /// </summary>
    public int Min { get; init; } = 1;

    public int Max { get; init; } = 1;

    /// <summary>
    /// The default of 1 makes an unset drop certain.
    /// </summary>
    public double Chance { get; init; } = 1d;

    /// <summary>
    /// Expected count per kill is chance times the midpoint of Min and Max. A negative chance
    /// counts as 0, a negative Min counts as 0 in the low end, and a Max below Min is raised to
    /// Min. Example: chance 0.5, Min 1, Max 3 gives 0.5 × 4 / 2 = 1. Min 2, Max 1 gives (2 + 2) / 2
    /// = 2.
    /// </summary>
    public double Average
        => Math.Max(0, Chance) * (Math.Max(0, Min) + Math.Max(Min, Max)) / 2;
}

/// <summary>One shrub, drop, log or mine rock a land rolls up with at its start.</summary>
public sealed class LandGrowth
{
    public string Prefab { get; init; } = string.Empty;

    public IReadOnlyList<string> Lands { get; init; } = Array.Empty<string>();

    public bool Enabled { get; init; } = true;

    public bool EveryLand { get; init; }

    public IReadOnlyList<LandPick> Pickups { get; init; } = Array.Empty<LandPick>();

    public IReadOnlyList<string> Gathered { get; init; } = Array.Empty<string>();
}

/// <summary>An inventory item, and how many of it, a land's growth gives up.</summary>
public sealed class LandPick
{
    public string Item { get; init; } = string.Empty;

    /// <summary>
    /// Whole units, unlike LandItem.Amount, which is a double.
    /// </summary>
    public int Amount { get; init; } = 1;
}

/// <summary>
/// All an installed quest recipe says about a land: its spawns and its growth.
/// </summary>
public sealed class LandRead
{
    public IReadOnlyList<LandSpawn> Spawns { get; init; } = Array.Empty<LandSpawn>();

    public IReadOnlyList<LandGrowth> Growth { get; init; } = Array.Empty<LandGrowth>();

    public IReadOnlyCollection<string> Unnamed { get; init; } = Array.Empty<string>();

    public string From { get; init; } = string.Empty;
}

/// <summary>
/// What one creature drops when killed, and under which inventory key, if any, it spawns.
/// </summary>
public sealed class LandCreature
{
    public string Prefab { get; init; } = string.Empty;

    public double Health { get; init; }

    public IReadOnlyList<LandDrop> Drops { get; init; } = Array.Empty<LandDrop>();

    public string RequiredKey { get; init; } = string.Empty;
}

/// <summary>A pickup, tree or mine-rock reward: what the world gives a quest when collected.</summary>
public sealed class LandItem
{
    public string Item { get; init; } = string.Empty;

    public double Amount { get; init; }

    public string RequiredKey { get; init; } = string.Empty;
}

/// <summary>
/// Everything a land's recipes list: its creatures, pickups, drops and what is chopped or mined.
/// </summary>
public sealed class LandList
{
    public string Land { get; init; } = string.Empty;

    public IReadOnlyList<LandCreature> Creatures { get; init; } = Array.Empty<LandCreature>();

    public IReadOnlyList<LandItem> Pickups { get; init; } = Array.Empty<LandItem>();

    public IReadOnlyList<LandItem> Drops { get; init; } = Array.Empty<LandItem>();

    public IReadOnlyList<LandItem> ChoppedAndMined { get; init; } = Array.Empty<LandItem>();

    public IReadOnlyCollection<string> AllItems { get; init; } = Array.Empty<string>();

    /// <summary>
    /// AllItems is not consulted, so a land with only names in AllItems still reads as having
    /// nothing.
    /// </summary>
    public bool HasAnything
        => Creatures.Count > 0 || Pickups.Count > 0 || Drops.Count > 0 || ChoppedAndMined.Count > 0;

    /// <summary>
    /// One shared instance. Its lists are empty arrays and its properties are init-only, so it
    /// cannot be changed after creation.
    /// </summary>
    public static readonly LandList Empty = new() { Land = string.Empty };
}
