namespace ALIVE.Server.World;

/// <summary>Where the world is: players, ground, biome, weather, places and raids.</summary>
public interface IWorldView
{
    bool TryGetPlayer(string platformId, out double x, out double y, out double z, out double facing);

    bool TryGroundHeight(double x, double z, out double y);

    string BiomeAt(double x, double z);

    string WeatherAt(double x, double z);

    /// <summary>Null when it cannot be told.</summary>
    bool? OverWater(double x, double z);

    WorldPlace PlaceAt(double x, double z);

    WorldRaid Raid();
}
