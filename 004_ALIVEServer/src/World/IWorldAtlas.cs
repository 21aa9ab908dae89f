namespace ALIVE.Server.World;

/// <summary>The world as a map: its name, size, drawn map, revealed places, buildings and players.</summary>
public interface IWorldAtlas
{
    string WorldName { get; }
    string Seed { get; }
    double Radius { get; }
    int CellSize { get; }
    WorldMapStatus Map { get; }
    string MapFile { get; }
    string SmallMapFile { get; }

    void Redraw();

    IReadOnlyList<AtlasLocation> Locations();

    IReadOnlyList<AtlasCell> Buildings();

    IReadOnlyList<AtlasPlayer> Players();
}
