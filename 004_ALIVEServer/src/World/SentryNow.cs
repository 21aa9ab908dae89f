namespace ALIVE.Server.World;

/// <summary>One sentry, and what it is doing.</summary>
public sealed class SentryNow
{
    /// <summary>day, fighting, or down.</summary>
    public const string Day = "day";
    public const string Fighting = "fighting";
    public const string Down = "down";

    /// <summary>day, fighting or down.</summary>
    public string Now { get; init; } = Day;
    /// <summary>
    /// With defaults to empty, never null, and Health may be null.
    /// </summary>
    public string With { get; init; } = string.Empty;
    public double? Health { get; init; }
    /// <summary>When, for Down, it comes back.</summary>
    public long BackUnixMs { get; init; }
}
