namespace ALIVE.Server.World;

/// <summary>One of the world's own raids.</summary>
public sealed class WorldRaid
{
    public WorldRaid(string name, double x, double z, double elapsedSeconds, double durationSeconds)
    {
        // A null name becomes empty, and the times are kept as given with no range check.
        Name = name ?? string.Empty;
        X = x;
        Z = z;
        ElapsedSeconds = elapsedSeconds;
        DurationSeconds = durationSeconds;
    }

    /// <summary>What it is.</summary>
    public string Name { get; }
    /// <summary>Metres east of the middle of the world.</summary>
    public double X { get; }
    /// <summary>Metres north of the middle of the world.</summary>
    public double Z { get; }
    /// <summary>How far through its time it is.</summary>
    public double ElapsedSeconds { get; }
    /// <summary>How long it lasts.</summary>
    public double DurationSeconds { get; }
}
