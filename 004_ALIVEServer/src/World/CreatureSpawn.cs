using ALIVE.Core.Content.Creatures;

namespace ALIVE.Server.World;

/// <summary>One creature to set down in the world: what it is, what it is tagged, and where.</summary>
public sealed class CreatureSpawn
{
    /// <summary>Null for a creature made by its prefab alone.</summary>
    public CreatureDefinition? Creature { get; init; }
    public string Prefab { get; init; } = string.Empty;
    /// <summary>The id the creature is recorded under.</summary>
    public string Tag { get; init; } = string.Empty;
    /// <summary>What made it.</summary>
    public string Source { get; init; } = string.Empty;
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    /// <summary>Degrees about the vertical axis.</summary>
    public double Facing { get; init; }
    /// <summary>Whether the creature level mod is present.</summary>
    public bool CllcPresent { get; init; }
}
