namespace ALIVE.Server.World;

/// <summary>One ALIVE creature the world holds: its name now, the name it was made under, its tag and where.</summary>
public sealed class CreatureObject
{
    public string Uid { get; init; } = string.Empty;
    /// <summary>Empty when the object carries no name of its own.</summary>
    public string FirstUid { get; init; } = string.Empty;
    public string Tag { get; init; } = string.Empty;
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
}
