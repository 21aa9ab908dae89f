namespace ALIVE.Server.World;

/// <summary>Whether the world map has been painted.</summary>
public sealed class WorldMapStatus
{
    public bool Ready { get; init; }
    /// <summary>How far it had got.</summary>
    public double? Progress { get; init; }
    /// <summary>When it finished.</summary>
    public long DrawnMs { get; init; }
    /// <summary>
    /// DrawnMs is zero until set, and Problem defaults to empty, never null.
    /// </summary>
    public string Problem { get; init; } = string.Empty;
}
