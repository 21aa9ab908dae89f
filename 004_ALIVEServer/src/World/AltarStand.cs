namespace ALIVE.Server.World;

/// <summary>One placed altar as the world shows it: where it stands, its look and its words.</summary>
public sealed class AltarStand
{
    public long PlacementId { get; init; }
    public string Look { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    public double RotY { get; init; }
}
