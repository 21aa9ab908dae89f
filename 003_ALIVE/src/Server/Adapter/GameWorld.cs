using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Adapter;

/// <summary>
/// Where the world is, from the running game.
///
/// A local calculation: ground height is <see cref="ZoneSystem"/>'s, the
/// biome and weather are the same deterministic ones Valheim uses.
/// </summary>
internal sealed class GameWorld : IWorldView
{
    private readonly SessionGateway _gateway;

    // The world's locations indexed by the map grid, built when the ledger's
    // count changes; each place lookup is then read only against the 3x3
    // cells around the body.
    private readonly Dictionary<(int, int), List<Place>> _places = new Dictionary<(int, int), List<Place>>();
    /// <summary>
    /// A count is never -1, so the first lookup always builds the index.
    /// </summary>
    private int _indexed = -1;

    // The one piece of Valheim's own environment selection that is not
    // public: a weighted draw from the biome's climate list. It is the same
    // method Valheim runs, so the sky stays Valheim's own. Absent if a
    // Valheim update renames it.
    private Func<EnvMan, List<EnvEntry>, EnvSetup> _select;

    internal GameWorld(SessionGateway gateway)
    {
        _gateway = gateway;
    }

    public bool TryGetPlayer(string platformId, out double x, out double y, out double z, out double facing)
    {
        x = y = z = facing = 0;
        var network = ZNet.instance;
        var objects = ZDOMan.instance;
        if (network == null || objects == null || string.IsNullOrEmpty(platformId))
        {
            return false;
        }

        // Only a peer that has finished its handshake is looked at.
        foreach (var peer in network.GetPeers())
        {
            // Peers are matched to the platform id through the gateway, compared ordinally.
            if (peer == null || !peer.IsReady() || !string.Equals(_gateway.PlatformIdOf(peer.m_uid), platformId, StringComparison.Ordinal))
            {
                continue;
            }

            // A player mid-session can return None between a respawn and the
            // next register. Announced truthfully as away, not as guessed.
            if (peer.m_characterID.IsNone())
            {
                return false;
            }

            var body = objects.GetZDO(peer.m_characterID);
            if (body == null)
            {
                return false;
            }

            var position = body.GetPosition();
            x = position.x;
            y = position.y;
            z = position.z;
            // Yaw in degrees, taken from the body's stored rotation.
            facing = body.GetRotation().eulerAngles.y;
            return true;
        }

        return false;
    }

    public bool TryGroundHeight(double x, double z, out double y)
    {
        y = 0;
        var zones = ZoneSystem.instance;
        if (zones == null)
        {
            return false;
        }

        // Unloaded terrain must be announced unloaded; asking for a height
        // must not load anything into the world.
        var position = new UnityEngine.Vector3((float)x, 0f, (float)z);
        // IsZoneLoaded is tested first, so GetGroundHeight is only asked about a loaded zone.
        if (!zones.IsZoneLoaded(position) || !zones.GetGroundHeight(position, out var height))
        {
            return false;
        }

        y = height;
        return true;
    }

    public string BiomeAt(double x, double z)
    {
        var world = WorldGenerator.instance;
        if (world == null)
        {
            return null;
        }

        var biome = world.GetBiome(new UnityEngine.Vector3((float)x, 0f, (float)z));
        return biome == Heightmap.Biome.None ? null : biome.ToString();
    }

    public string WeatherAt(double x, double z)
    {
        var environment = EnvMan.instance;
        var network = ZNet.instance;
        var world = WorldGenerator.instance;
        // A zero duration would divide by zero in the bucket below.
        if (environment == null || network == null || world == null || environment.m_environmentDuration <= 0)
        {
            return null;
        }

        // If the method is not found, _select stays null and the lookup is tried again on every
        // call.
        _select ??= Select();
        if (_select == null)
        {
            return null;
        }

        // Time is cut into environment periods: at 2000 s with a 600 s duration the bucket is 3.
        // checked throws once it outgrows the int seed.
        var bucket = checked((long)network.GetTimeSeconds()) / environment.m_environmentDuration;
        var sector = world.GetBiomeSector(new UnityEngine.Vector3((float)x, 0f, (float)z), false);
        // Seeding with the bucket makes every caller in the same period draw the same weather. The
        // shared Random state is restored afterwards so other users of it are not disturbed.
        var previous = UnityEngine.Random.state;
        try
        {
            UnityEngine.Random.InitState(checked((int)bucket));
            var climate = environment.GetAvailableEnvironments(sector);
            return climate == null || climate.Count == 0 ? null : _select(environment, climate)?.m_name;
        }
        finally
        {
            UnityEngine.Random.state = previous;
        }
    }

    public bool? OverWater(double x, double z)
    {
        var world = WorldGenerator.instance;
        var zones = ZoneSystem.instance;
        if (world == null || zones == null)
        {
            return null;
        }

        // Uses the generated height, not edited terrain. A point less than 1 m below water level
        // is not counted as over water.
        return world.GetHeight((float)x, (float)z) < zones.m_waterLevel - 1f;
    }

    public WorldPlace PlaceAt(double x, double z)
    {
        var zones = ZoneSystem.instance;
        if (zones == null)
        {
            return null;
        }

        Index(zones);
        var zoneX = Zone(x);
        var zoneZ = Zone(z);
        // Only places whose centre lies in these nine cells are considered. The first one whose
        // radius covers the point wins.
        for (var dx = -1; dx <= 1; dx++)
        {
            for (var dz = -1; dz <= 1; dz++)
            {
                if (!_places.TryGetValue((zoneX + dx, zoneZ + dz), out var near))
                {
                    continue;
                }

                foreach (var place in near)
                {
                    var ex = place.X - x;
                    var ez = place.Z - z;
                    // Squared distances are compared, so no root is taken.
                    if (ex * ex + ez * ez <= place.Radius * place.Radius)
                    {
                        return new WorldPlace(place.Name, place.Key);
                    }
                }
            }
        }

        return null;
    }

    public WorldRaid Raid()
    {
        var events = RandEventSystem.instance;
        if (events == null)
        {
            return null;
        }

        // The current random event is preferred over the active one.
        var current = events.GetCurrentRandomEvent() ?? events.GetActiveEvent();
        if (current == null || string.IsNullOrEmpty(current.m_name))
        {
            return null;
        }

        return new WorldRaid(current.m_name, current.m_pos.x, current.m_pos.z, current.m_time, current.m_duration);
    }

    // One pass over the ledger, the first time a place is asked about and
    // again only when the ledger's own count has changed. The cell is 64 m.
    private void Index(ZoneSystem zones)
    {
        var locations = zones.GetLocationList();
        // The index is rebuilt only when the location count changes.
        if (locations.Count == _indexed)
        {
            return;
        }

        _indexed = locations.Count;
        _places.Clear();
        foreach (var instance in locations)
        {
            var location = instance.m_location;
            if (location == null)
            {
                continue;
            }

            var name = string.IsNullOrEmpty(location.m_prefabName) ? location.m_name ?? string.Empty : location.m_prefabName;
            if (name.Length == 0)
            {
                continue;
            }

            var position = instance.m_position;
            // Every place covers at least 10 m, however small its exterior radius.
            var radius = Math.Max(10f, location.m_exteriorRadius);
            var cell = (Zone(position.x), Zone(position.z));
            if (!_places.TryGetValue(cell, out var near))
            {
                near = new List<Place>();
                _places[cell] = near;
            }

            // The key adds the position cut toward zero: (-1234.7, 567.2) gives "@-1234,567".
            near.Add(new Place(name, name + "@" + ((long)position.x).ToString(CultureInfo.InvariantCulture) + "," + ((long)position.z).ToString(CultureInfo.InvariantCulture), position.x, position.z, radius));
        }
    }

    // Cells of 64 m, the one at the origin spanning -32 to 32.
    private static int Zone(double coordinate) => checked((int)Math.Floor((coordinate + 32d) / 64d));

    private static Func<EnvMan, List<EnvEntry>, EnvSetup> Select()
    {
        // Matched by name and by a single List<EnvEntry> parameter; null when no such method
        // exists.
        var method = HarmonyLib.AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment", new[] { typeof(List<EnvEntry>) });
        return method == null ? null : HarmonyLib.AccessTools.MethodDelegate<Func<EnvMan, List<EnvEntry>, EnvSetup>>(method);
    }

    private readonly struct Place
    {
        internal Place(string name, string key, double x, double z, double radius)
        {
            Name = name;
            Key = key;
            X = x;
            Z = z;
            Radius = radius;
        }

        internal string Name { get; }

        internal string Key { get; }

        internal double X { get; }

        internal double Z { get; }

        internal double Radius { get; }
    }
}
