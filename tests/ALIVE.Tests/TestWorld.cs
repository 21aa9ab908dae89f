using ALIVE.Server.World;

namespace ALIVE.Tests;

/// <summary>Everyone stands at the world's middle.</summary>
public sealed class Middle : IWorldView
{
    public bool TryGetPlayer(string platformId, out double x, out double y, out double z, out double facing)
    {
        x = y = z = facing = 0;
        return true;
    }

    public bool TryGroundHeight(double x, double z, out double y) { y = 0; return true; }
    public string BiomeAt(double x, double z) => "Meadows";
    public string WeatherAt(double x, double z) => "Clear";
    public bool? OverWater(double x, double z) => false;
    public WorldPlace PlaceAt(double x, double z) => new(string.Empty, string.Empty);
    public WorldRaid Raid() => new(string.Empty, 0, 0, 0, 0);
}

/// <summary>The tills by placement, as the game's world holds them for the server and the games alike.</summary>
public sealed class Till(Dictionary<(long, uint), Dictionary<string, int>> tills) : ALIVE.Server.Tills.ITillPort
{
    /// <summary>
    /// Every till reference gets the same second value, 1, so tills differ only by placement id.
    /// </summary>
    public ALIVE.Server.Tills.TillRef TillOf(long placementId) => new(placementId, 1);
    // A fresh count on every read, as the game's till gives it.
    public IReadOnlyDictionary<string, int> Contents(ALIVE.Server.Tills.TillRef till) => new Dictionary<string, int>(Of(till), StringComparer.Ordinal);
    /// <summary>
    /// The revision is the total item count, e.g. wood 3 and stone 2 give 5; a take lowers it, but
    /// swapping items of equal total would not change it.
    /// </summary>
    public uint Revision(ALIVE.Server.Tills.TillRef till) => (uint)Of(till).Values.Sum();
    public string Describe(ALIVE.Server.Tills.TillRef till) => "till " + till;

    public bool Take(ALIVE.Server.Tills.TillRef till, IReadOnlyDictionary<string, int> items)
    {
        var held = Of(till);
        // All counts are checked before any is subtracted, so a short take changes nothing; an
        // absent item counts as 0.
        if (items.Any(i => held.GetValueOrDefault(i.Key) < i.Value)) return false;
        foreach (var i in items) held[i.Key] -= i.Value;
        return true;
    }

    private Dictionary<string, int> Of(ALIVE.Server.Tills.TillRef till) =>
        tills.TryGetValue((till.User, till.Id), out var held) ? held : tills[(till.User, till.Id)] = new(StringComparer.Ordinal);
}

/// <summary>Where each player stands, as the game tells the server; no ground, biome or raid.</summary>
public sealed class Spots : IWorldView
{
    public readonly Dictionary<string, (double X, double Y, double Z, double Facing)> At = new();

    public bool TryGetPlayer(string platformId, out double x, out double y, out double z, out double facing)
    {
        // For an unknown player the outputs are default zeros and the result is false.
        bool known = At.TryGetValue(platformId, out var at);
        (x, y, z, facing) = at;
        return known;
    }

    public bool TryGroundHeight(double x, double z, out double y)
    {
        y = 0;
        return false;
    }

    public string BiomeAt(double x, double z) => "Meadows";

    public string WeatherAt(double x, double z) => string.Empty;

    /// <summary>
    /// Null leaves whether the spot is over water unknown.
    /// </summary>
    public bool? OverWater(double x, double z) => null;

    public WorldPlace PlaceAt(double x, double z) => new(string.Empty, string.Empty);

    public WorldRaid Raid() => new(string.Empty, 0, 0, 0, 0);
}
