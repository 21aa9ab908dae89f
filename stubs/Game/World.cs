// Stand-in for the game: its world (generator, biomes, zones and locations, environment and day length, random
// events). The stand-in world is flat, at height 0, all one biome, with no locations or vegetation unless added.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    // The lands the plug-ins name, one bit each, and the sea.
    public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Plains = 4, Mistlands = 8, Ocean = 16 }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly World m_world;

    public WorldGenerator(World world)
    {
        m_world = world;
        instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => Heightmap.Biome.Meadows;
    public Heightmap.Biome GetBiomeSector(Vector3 point, bool oneCenter) => GetBiome(point);
    public float GetHeight(float wx, float wy) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel + 10f : 40f;
    public static float GetForestFactor(Vector3 pos) => 1f;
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
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances.Values;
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
