namespace ALIVE.Server.World;

/// <summary>
/// One shared revealed place as the server keeps it.
/// </summary>
public sealed class AtlasLocation
{
    public double X { get; init; }
    public double Z { get; init; }
    public double R { get; init; }
    /// <summary>
    /// Strings default to empty, never null, so callers can test Length without a null check.
    /// </summary>
    public string Prefab { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Boss { get; init; } = string.Empty;
    public bool Dungeon { get; init; }
    public bool Placed { get; init; }
}

/// <summary>One population cell: how many, and where it is.</summary>
public sealed class AtlasCell
{
    public double X { get; init; }
    public double Z { get; init; }
    public int Count { get; init; }
}

/// <summary>A player the atlas has been told is in the world, for a moderator's tool to show where.</summary>
public sealed class AtlasPlayer
{
    /// <summary>
    /// PlatformId and Name default to empty when not set.
    /// </summary>
    public string PlatformId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public double X { get; init; }
    public double Z { get; init; }
}
