namespace ALIVE.Server.World;

/// <summary>A place in the world, by name and key.</summary>
public sealed class WorldPlace
{
    public WorldPlace(string name, string key)
    {
        // A null name or key becomes empty, so neither is ever null.
        Name = name ?? string.Empty;
        Key = key ?? string.Empty;
    }

    public string Name { get; }
    public string Key { get; }
}
