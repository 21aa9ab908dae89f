// Stand-in for the game: its world (generator, biomes, zones and locations, environment and day length, random
// events). The stand-in world (the server's, and a game's once it has joined) is a round island fixed by its
// seed: lands in rings out from the centre with seeded noise on their edges and in the ground's height, mountains on
// its highest ground, sea beyond 10 km and in its low spots; and a few locations, laid out from the seed in the lands
// they belong to; a zone controller whose spawner holds the world's spawn table. No vegetation unless added.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    // The lands the plug-ins name, one bit each, and the sea, with the bits the map painter colours them by.
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>Where the land ends and the sea begins, out from the centre.</summary>
    public const float c_WorldRadius = 10000f;

    private readonly World m_world;
    private readonly int m_seed;

    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world?.m_seed ?? 0;
        instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    // Below the water's edge it is sea; else the ring the point lies in, its edges moved by the seed's noise: meadows
    // in the middle, then mountains on the highest ground, swamp in the forest's low ground, ash in the far south and
    // ice in the far north.
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float height = GetHeight(wx, wy);
        if (height < WaterLevel - 2f) return Heightmap.Biome.Ocean;
        float ring = Mathf.Sqrt(wx * wx + wy * wy) + (Noise(wx / 700f, wy / 700f, 7) - 0.5f) * 1400f;
        if (ring < 2200f) return Heightmap.Biome.Meadows;
        if (height > WaterLevel + 45f) return Heightmap.Biome.Mountain;
        return ring < 4400f ? (height < WaterLevel + 8f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest)
            : ring < 6400f ? Heightmap.Biome.Plains
            : ring < 8200f ? Heightmap.Biome.Mistlands
            : wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }

    public Heightmap.Biome GetBiomeSector(Vector3 point, bool oneCenter) => GetBiome(point);

    // Hills from three sizes of seeded noise, higher inland, the centre always dry, falling into the sea at the edge.
    public float GetHeight(float wx, float wy)
    {
        float n = Noise(wx / 1600f, wy / 1600f, 1) * 0.55f + Noise(wx / 420f, wy / 420f, 2) * 0.3f + Noise(wx / 90f, wy / 90f, 3) * 0.15f;
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        return WaterLevel - 12f + n * 60f + Mathf.Max(0f, 1f - d / 1200f) * 20f + d / c_WorldRadius * 25f
            - Mathf.Max(0f, d - (c_WorldRadius - 1500f)) / 15f;
    }

    // Thick where the noise is low: under 1.15 in meadows is woodland, as MapSampling reads it.
    public static float GetForestFactor(Vector3 pos) => instance == null ? 1f : 0.4f + instance.Noise(pos.x / 250f, pos.z / 250f, 11) * 1.6f;

    private static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

    // Smooth value noise in 0..1 over a grid of seeded corners.
    private float Noise(float x, float y, int layer)
    {
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float a = Corner(ix, iy, layer), b = Corner(ix + 1, iy, layer), c = Corner(ix, iy + 1, layer), d = Corner(ix + 1, iy + 1, layer);
        return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
    }

    private float Corner(int x, int y, int layer)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263 + m_seed * 1274126177 + layer * 1911520717);
            h = (h ^ (h >> 13)) * 1274126177u;
            return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = string.Empty;
        public string m_name = string.Empty;
        public Heightmap.Biome m_biome;
        public float m_exteriorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;

    public GameObject m_zoneCtrlPrefab;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    // A few of the game's locations, each with its land and how many the world gets.
    public List<ZoneLocation> m_locations = new List<ZoneLocation>
    {
        new ZoneLocation { m_prefabName = "StartTemple", m_biome = Heightmap.Biome.Meadows, m_exteriorRadius = 20f },
        new ZoneLocation { m_prefabName = "Eikthyrnir", m_biome = Heightmap.Biome.Meadows, m_exteriorRadius = 20f },
        new ZoneLocation { m_prefabName = "WoodHouse1", m_biome = Heightmap.Biome.Meadows, m_exteriorRadius = 12f },
        new ZoneLocation { m_prefabName = "Crypt2", m_biome = Heightmap.Biome.BlackForest, m_exteriorRadius = 15f },
        new ZoneLocation { m_prefabName = "TrollCave02", m_biome = Heightmap.Biome.BlackForest, m_exteriorRadius = 20f },
        new ZoneLocation { m_prefabName = "Vendor_BlackForest", m_biome = Heightmap.Biome.BlackForest, m_exteriorRadius = 25f },
        new ZoneLocation { m_prefabName = "GoblinCamp2", m_biome = Heightmap.Biome.Plains, m_exteriorRadius = 30f },
    };
    private static readonly int[] LocationCounts = { 1, 1, 3, 3, 2, 1, 2 };
    private readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private bool m_locationsGenerated;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // The world's spawn table: which of the game's creatures live in which land.
    private static readonly (string Prefab, Heightmap.Biome Biome)[] SpawnTable = { ("Boar", Heightmap.Biome.Meadows) };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    // Once the scene has its prefabs: the zone controller's prefab, whose spawner holds the spawn table, and the
    // controller of the zone the world starts in, live.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_zoneCtrlPrefab != null || ZNetScene.instance == null) return;
        var shelf = new GameObject("_ZonePrefabs");
        shelf.SetActive(false);
        m_zoneCtrlPrefab = new GameObject("_ZoneCtrl");
        m_zoneCtrlPrefab.transform.SetParent(shelf.transform, false);
        var table = m_zoneCtrlPrefab.AddComponent<SpawnSystemList>();
        foreach (var (prefab, biome) in SpawnTable)
        {
            var creature = ZNetScene.instance.GetPrefab(prefab);
            if (creature != null) table.m_spawners.Add(new SpawnSystem.SpawnData { m_name = prefab, m_prefab = creature, m_biome = biome });
        }
        m_zoneCtrlPrefab.AddComponent<SpawnSystem>().m_spawnLists.Add(table);
        Instantiate(m_zoneCtrlPrefab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public ICollection<LocationInstance> GetLocationList()
    {
        if (!m_locationsGenerated && WorldGenerator.instance != null) GenerateLocations(WorldGenerator.instance, ZNet.World?.m_seed ?? 0);
        return m_locationInstances.Values;
    }

    // Once the world has its generator: the first location at the centre, the rest where the seed puts them in their
    // own land (the first spot of a hundred tries that is that land and free), one a zone.
    private void GenerateLocations(WorldGenerator generator, int seed)
    {
        m_locationsGenerated = true;
        var random = new System.Random(seed);
        for (int i = 0; i < m_locations.Count; i++)
        {
            for (int n = 0, tries = 0; n < (i < LocationCounts.Length ? LocationCounts[i] : 1) && tries < 100; tries++)
            {
                double angle = random.NextDouble() * 2 * Math.PI, distance = i == 0 ? 0 : 200 + random.NextDouble() * 8800;
                var at = new Vector3((float)(Math.Cos(angle) * distance), 0f, (float)(Math.Sin(angle) * distance));
                if (i > 0 && generator.GetBiome(at) != m_locations[i].m_biome || m_locationInstances.ContainsKey(GetZone(at))) continue;
                at.y = generator.GetHeight(at.x, at.z);
                m_locationInstances[GetZone(at)] = new LocationInstance { m_location = m_locations[i], m_position = at };
                n++;
            }
        }
    }
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsZoneLoaded(Vector2i zoneID) => true;

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance?.GetHeight(p.x, p.z) ?? 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name ?? string.Empty);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name ?? string.Empty);
}

public class EnvSetup
{
    public string m_name = string.Empty;
    public bool m_default;
}

[Serializable]
public class EnvEntry
{
    public string m_environment = string.Empty;
    public float m_weight = 1f;
    public EnvSetup m_env;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 20L;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup { m_name = "Clear", m_default = true } };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Day from a quarter to three quarters of the day's length.</summary>
    public static bool IsDay()
    {
        if (instance == null || ZNet.instance == null || instance.m_dayLengthSec <= 0) return true;
        double fraction = ZNet.instance.GetTimeSeconds() % instance.m_dayLengthSec / instance.m_dayLengthSec;
        return fraction >= 0.25 && fraction < 0.75;
    }

    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome) =>
        m_environments.Select(e => new EnvEntry { m_environment = e.m_name, m_env = e }).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = environments.Sum(e => e.m_weight);
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (var e in environments)
        {
            pick -= e.m_weight;
            if (pick <= 0f) return e.m_env;
        }
        return environments.LastOrDefault()?.m_env;
    }
}

public class RandomEvent
{
    public string m_name = string.Empty;
    public Vector3 m_pos = Vector3.zero;
    public float m_time;
    public float m_duration = 60f;
    public bool m_enabled = true;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private RandomEvent m_randomEvent;
    private RandomEvent m_activeEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public RandomEvent GetActiveEvent() => m_activeEvent;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;
}
