// Stand-in for the game: its objects by the sector (zone) they stand in, a list a sector, kept as objects are made,
// moved and destroyed. The server plug-in's world atlas reads it to count the buildings on the world's map.
using System.Collections.Generic;

public partial class ZDO
{
    // The sector list this object is in, -1 for none.
    internal int m_sectorIndex = -1;
}

public partial class ZDOMan
{
    // Sectors across: the world's zones from the middle out to its edge (at about 10 km) and a little beyond.
    private const int c_SectorWidth = 2 * 160 + 1;

    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[c_SectorWidth * c_SectorWidth];

    /// <summary>Files a held object under the sector it stands in now, or takes it out when it is held no more.</summary>
    internal void Refile(ZDO zdo)
    {
        int index = -1;
        if (GetZDO(zdo.m_uid) == zdo)
        {
            var sector = zdo.GetSector();
            int x = sector.x + c_SectorWidth / 2, y = sector.y + c_SectorWidth / 2;
            if (x >= 0 && x < c_SectorWidth && y >= 0 && y < c_SectorWidth) index = y * c_SectorWidth + x;
        }
        if (index == zdo.m_sectorIndex) return;
        if (zdo.m_sectorIndex >= 0) m_objectsBySector[zdo.m_sectorIndex].Remove(zdo);
        if (index >= 0) (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
        zdo.m_sectorIndex = index;
    }
}
