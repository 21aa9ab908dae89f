/*
 * Serves world data for the ALIVE server. It paints the world map to PNG files on background
 * threads and lists locations and players. It counts player-built pieces into 16 m cells and looks
 * up objects by their "user:id" string. It also reports when watched objects are destroyed. Update
 * must be called repeatedly from the game's main thread: the first call with a loaded world runs
 * LookForMap once, then every call advances Scan and Watch. The painter threads write the volatile
 * map file names and status, which other threads read, and they poll the stop flag set by Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ALIVE.Client;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ALIVE.Server.Adapter
{
    internal sealed class AliveAtlas : IWorldAtlas, IWorldObjects
    {
        // 4096 over 21 km is about five metres a point.
        internal const int MapSize = 4096;
        /// <summary>
        /// The small copy is a quarter the width, so each point covers about 20.5 m (21000 / 1024).
        /// </summary>
        internal const int SmallMapSize = 1024;
        internal const double MapRadius = 10500d;
        /// <summary>
        /// Building counts are grouped into squares this many metres wide, keyed by their floored X
        /// and Z cell index.
        /// </summary>
        internal const int Cell = 16;
        /// <summary>
        /// Compared with the "version" saved beside the map, so raising it makes every saved map be
        /// painted again.
        /// </summary>
        private const int PaintVersion = 1;
        /// <summary>
        /// Scan walks at most this many sector lists per Update call, spreading one full scan over
        /// several frames.
        /// </summary>
        private const int SectorsPerFrame = 300;
        /// <summary>
        /// Wait between the end of one building scan (or a failed Update) and the start of the
        /// next.
        /// </summary>
        private const float RescanSeconds = 60f;
        /// <summary>
        /// Locations reuses its last list for this long, as long as the game's location count has
        /// not changed.
        /// </summary>
        private const float LocationsKeptSeconds = 30f;
        private readonly string _folder;
        private readonly SessionGateway _gateway;
        private readonly IAliveLog _log;
        private float _nextScan;
        private bool _looked;
        /// <summary>
        /// The three volatile fields are written by painter threads and read from other threads.
        /// </summary>
        private volatile string _file;
        private volatile string _small;
        private volatile bool _stop;
        private Thread _painter;
        /// <summary>
        /// The handler is created once and reused, both to check whether it is already attached and
        /// to attach it.
        /// </summary>
        private Action<ZDO> _onDestroyed;
        private float _watchAt;
        /// <summary>
        /// Caches, per prefab hash, whether the prefab has a Piece component; it is filled lazily
        /// and never cleared.
        /// </summary>
        private readonly Dictionary<int, bool> _pieces = new Dictionary<int, bool>();
        /// <summary>
        /// Counts for the scan in progress; they reach _cells only when a whole pass is done, so
        /// readers never see a half-counted map.
        /// </summary>
        private readonly Dictionary<(int, int), int> _counting = new Dictionary<(int, int), int>();
        private List<AtlasCell> _cells = new List<AtlasCell>();
        private List<AtlasLocation> _locations = new List<AtlasLocation>();
        /// <summary>
        /// -1 and MinValue make the first Locations call always read the game's list.
        /// </summary>
        private int _locationCount = -1;
        private float _locationsReadAt = float.MinValue;
        /// <summary>
        /// -1 means no scan is running; otherwise it is the next sector index to read.
        /// </summary>
        private int _sector = -1;
        private volatile WorldMapStatus _status = new WorldMapStatus();
        private string _seed = string.Empty;
        // Watched by UID rather than by reference, so an object unloaded and reloaded is still the same object.
        private readonly HashSet<ZDOID> _watched = new HashSet<ZDOID>();

        internal AliveAtlas(string webFolder, SessionGateway gateway, IAliveLog log)
        {
            _folder = webFolder;
            _gateway = gateway;
            _log = log;
        }

        public string WorldName => ZNet.instance != null ? ZNet.instance.GetWorldName() ?? string.Empty : string.Empty;
        public string Seed => ZNet.World?.m_seedName ?? string.Empty;
        // Half the map.
        public double Radius => MapRadius;
        public int CellSize => Cell;
        public WorldMapStatus Map => _status;
        public string MapFile => _file;
        /// <summary>
        /// Besides the three managers, objects must have been loaded (see Loaded).
        /// </summary>
        public bool Ready => ZDOMan.instance != null && ZNetScene.instance != null && ZNet.instance != null && Loaded(ZDOMan.instance);

        /// <summary>
        /// If the object index field could not be reached by reflection, the world counts as
        /// loaded; otherwise at least one object must exist.
        /// </summary>
        private static bool Loaded(ZDOMan man)
        {
            if (ById == null) return true;
            var objects = ById(man);
            return objects != null && objects.Count > 0;
        }

        /// <summary>
        /// Supplies the uid strings whose destruction should be reported; Gone receives each such
        /// uid once it goes.
        /// </summary>
        internal Func<IReadOnlyCollection<string>> Watched { get; set; }
        internal Action<string> Gone { get; set; }

        /// <summary>
        /// Any exception is logged and ends the scan in progress, so the next pass restarts from
        /// sector 0 after RescanSeconds.
        /// </summary>
        internal void Update(float now)
        {
            try
            {
                if (!_looked && WorldGenerator.instance != null && ZNet.World != null)
                {
                    _looked = true;
                    LookForMap();
                }
                Scan(now);
                Watch(now);
            }
            catch (Exception e)
            {
                _log.Warning("ALIVE world map: " + e.Message);
                _sector = -1;
                _nextScan = now + RescanSeconds;
            }
        }

        /// <summary>
        /// Only raises the flag; painting threads poll it and give up at their next check.
        /// </summary>
        internal void Stop()
        {
            _stop = true;
        }

        /// <summary>
        /// Does nothing while a paint thread is still running, so two never write the same temp
        /// file.
        /// </summary>
        public void Redraw()
        {
            if (_painter is not null && _painter.IsAlive) return;
            Paint();
        }

        /// <summary>
        /// The prefab name falls back to the location's m_name, and entries with neither are
        /// skipped. Radii below 8 m are raised to 8.
        /// </summary>
        public IReadOnlyList<AtlasLocation> Locations()
        {
            var zones = ZoneSystem.instance;
            if (zones == null) return Array.Empty<AtlasLocation>();
            var list = zones.GetLocationList();
            var now = UnityEngine.Time.realtimeSinceStartup;
            // Example: read at t=100 with 50 locations, a call at t=129 with 50 still returns the
            // cached list; at t=130, or once the count changes, it is rebuilt.
            if (list.Count == _locationCount && now < _locationsReadAt + LocationsKeptSeconds) return _locations;
            _locationCount = list.Count;
            _locationsReadAt = now;
            var result = new List<AtlasLocation>(list.Count);
            foreach (var instance in list)
            {
                var at = instance;
                var location = at.m_location;
                if (location is null) continue;
                var prefab = string.IsNullOrEmpty(location.m_prefabName) ? (location.m_name ?? string.Empty) : location.m_prefabName;
                if (prefab.Length == 0) continue;
                result.Add(new AtlasLocation
                {
                    Prefab = prefab, Label = Label(prefab),
                    X = at.m_position.x, Z = at.m_position.z,
                    R = Math.Max(8f, location.m_exteriorRadius),
                    Dungeon = Dungeon(prefab), Boss = BossAltars.BossOf(prefab), Placed = at.m_placed,
                });
            }
            _locations = result;
            return _locations;
        }

        /// <summary>
        /// Returns the result of the last completed scan, which is empty until the first pass ends.
        /// </summary>
        public IReadOnlyList<AtlasCell> Buildings() => _cells;

        /// <summary>
        /// Only peers that are ready and have a character object are listed. PlatformId is empty
        /// when the gateway knows none for the peer.
        /// </summary>
        public IReadOnlyList<AtlasPlayer> Players()
        {
            var net = ZNet.instance;
            var man = ZDOMan.instance;
            var list = new List<AtlasPlayer>();
            if (net == null || man == null) return list;
            foreach (var peer in net.GetPeers())
            {
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
                var zdo = man.GetZDO(peer.m_characterID);
                if (zdo == null) continue;
                var at = zdo.GetPosition();
                list.Add(new AtlasPlayer
                {
                    PlatformId = _gateway.PlatformIdOf(peer.m_uid) ?? string.Empty,
                    Name = peer.m_playerName ?? string.Empty,
                    X = at.x, Z = at.z,
                });
            }
            return list;
        }

        /// <summary>
        /// Kind takes the first match in the order door, chest, stand, portal. Usable is false for
        /// characters, item drops, and objects carrying any of the alive_ markers. Spot searches
        /// child objects, inactive ones included.
        /// </summary>
        public LockableObject Find(string uid)
        {
            var man = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (man is null || scene == null || !TryId(uid, out var id)) return null;
            var zdo = man.GetZDO(id);
            if (zdo is null) return null;
            var prefab = scene.GetPrefab(zdo.GetPrefab());
            var at = zdo.GetPosition();
            var kind = prefab == null ? string.Empty
                : prefab.GetComponent<Door>() != null ? "door"
                : prefab.GetComponent<Container>() != null ? "chest"
                : prefab.GetComponent<ItemStand>() != null ? "stand"
                : prefab.GetComponent<TeleportWorld>() != null ? "portal"
                : string.Empty;
            var usable = prefab != null && prefab.GetComponent<Character>() == null &&
                prefab.GetComponent<ItemDrop>() == null &&
                zdo.GetString("alive_npc", string.Empty).Length == 0 && zdo.GetLong("alive_till", 0L) == 0L &&
                zdo.GetLong("alive_altar", 0L) == 0L && zdo.GetString("alive_creature", string.Empty).Length == 0;
            var spot = prefab == null ? string.Empty : prefab.GetComponentInChildren<Bed>(true) != null ? "bed"
                : prefab.GetComponentInChildren<Chair>(true) != null ? "seat"
                : prefab.GetComponentInChildren<CraftingStation>(true) != null ||
                  prefab.GetComponentInChildren<CookingStation>(true) != null ||
                  prefab.GetComponentInChildren<Smelter>(true) != null ||
                  prefab.GetComponentInChildren<Fermenter>(true) != null ? "work" : string.Empty;
            return new LockableObject { Prefab = prefab == null ? string.Empty : prefab.name, Kind = kind,
                X = at.x, Y = at.y, Z = at.z, Usable = usable, Spot = spot };
        }

        /// <summary>
        /// Returns an array parallel to spots, with null where nothing matched. Spot indexes are
        /// grouped by prefab hash, so each object in the ID index is compared only with the spots
        /// of its own prefab.
        /// </summary>
        public IReadOnlyList<string> FindAt(IReadOnlyList<LockableObject> spots)
        {
            var result = new string[spots?.Count ?? 0];
            var man = ZDOMan.instance;
            if (spots is null || spots.Count == 0 || man is null || ById is null) return result;
            var wanted = new Dictionary<int, List<int>>();
            for (var i = 0; i < spots.Count; i++)
                if (!string.IsNullOrEmpty(spots[i].Prefab))
                    (wanted.TryGetValue(spots[i].Prefab.GetStableHashCode(), out var at) ? at : wanted[spots[i].Prefab.GetStableHashCode()] = new List<int>()).Add(i);
            var distance = new double[spots.Count];
            for (var i = 0; i < distance.Length; i++) distance[i] = double.MaxValue;
            const double reach = 0.35; // 35 cm
            // Squared distances are compared: 0.35² = 0.1225, so an object 0.3 m away (0.09)
            // matches and one 0.4 m away (0.16) does not.
            const double near = reach * reach;
            var index = ById(man);
            if (index is null) return result;
            foreach (var zdo in index.Values)
            {
                if (zdo is null || !wanted.TryGetValue(zdo.GetPrefab(), out var which)) continue;
                var at = zdo.GetPosition();
                foreach (var i in which)
                {
                    var dx = at.x - spots[i].X;
                    var dy = at.y - spots[i].Y;
                    var dz = at.z - spots[i].Z;
                    var far = dx * dx + dy * dy + dz * dz;
                    if (far > near) continue;
                    // Strictly closer only, so on a tie the object met first keeps the spot.
                    if (far >= distance[i]) continue;
                    distance[i] = far;
                    result[i] = Name(zdo.m_uid);
                }
            }
            return result;
        }

        /// <summary>
        /// Example: UserID -5 and ID 12 give "-5:12"; TryId parses this form back.
        /// </summary>
        internal static string Name(ZDOID id) => id.UserID.ToString(CultureInfo.InvariantCulture) + ':' + id.ID.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The colon may be neither first nor last. The user part may carry a sign, while the id
        /// part must be plain digits. Since the first colon splits, "1:2:3" fails. The last clause
        /// only assigns id, once both parses succeed.
        /// </summary>
        internal static bool TryId(string uid, out ZDOID id)
        {
            id = default;
            if (string.IsNullOrEmpty(uid)) return false;
            var colon = uid.IndexOf(':');
            if (colon <= 0 || colon == uid.Length - 1) return false;
            return long.TryParse(uid.AsSpan(0, colon), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var user) &&
                uint.TryParse(uid.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var local) &&
                (id = new ZDOID(user, local)) == id;
        }

        /// <summary>
        /// Runs at most every 2 s. It re-attaches Destroyed to ZDOMan's private destroy event
        /// through reflection whenever the handler is missing from the invocation list. Then it
        /// rebuilds the watched set from Watched.
        /// </summary>
        private void Watch(float now)
        {
            if (now < _watchAt) return;
            _watchAt = now + 2f;
            var man = ZDOMan.instance;
            if (man == null) return;
            var field = AccessTools.Field(typeof(ZDOMan), "m_onZDODestroyed");
            if (field == null) return;
            if (_onDestroyed == null) _onDestroyed = Destroyed;
            var existing = field.GetValue(man) as Action<ZDO>;
            if (existing is null || Array.IndexOf(existing.GetInvocationList(), _onDestroyed) < 0)
                field.SetValue(man, (Action<ZDO>)Delegate.Combine(existing, _onDestroyed));
            _watched.Clear();
            foreach (var uid in Watched?.Invoke() ?? Array.Empty<string>())
                if (TryId(uid, out var id)) _watched.Add(id);
        }
        /// <summary>
        /// Removing the uid makes Gone fire once per destruction; Watch adds it back within 2 s if
        /// it is still listed. Exceptions are logged here rather than passed into ZDOMan.
        /// </summary>
        private void Destroyed(ZDO zdo)
        {
            try
            {
                if (zdo is null || _watched.Count == 0 || !_watched.Remove(zdo.m_uid)) return;
                Gone?.Invoke(Name(zdo.m_uid));
            }
            catch (Exception e) { _log.Warning("ALIVE places: a locked object went, and its lock could not be marked: " + e.Message); }
        }

        public string SmallMapFile => _small;

        /// <summary>
        /// Skips painting when a small file at least as new as the big one exists. Otherwise it
        /// writes a temp file and moves it into place.
        /// </summary>
        private void PaintSmall(string bigFile, Func<double, double, MapSample> sample)
        {
            var file = FileFor("-small.png");
            try
            {
                // An IOException while reading timestamps falls through to painting again.
                if (File.Exists(file) && File.GetLastWriteTimeUtc(file) >= File.GetLastWriteTimeUtc(bigFile)) { _small = file; return; }
            }
            catch (IOException) { }
            var tmp = file + ".tmp";
            try
            {
                using (var png = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    // No progress callback; a false result means painting was stopped.
                    if (!WorldMapPainter.Paint(png, SmallMapSize, MapRadius, sample, null, () => _stop)) return;
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                _small = file;
                _log.Info("ALIVE world map: painted the smaller copy for editors through their games (" +
                    new FileInfo(file).Length / 1024L + " KB).");
            }
            catch (Exception e)
            {
                _log.Warning("ALIVE world map: the smaller copy could not be painted: " + e.Message);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Non letter or digit characters become underscores, so "My World!" gives
        /// "world-map-My_World_.png"; an empty world name gives "world".
        /// </summary>
        private string FileFor(string extension)
        {
            var name = new string((WorldName.Length > 0 ? WorldName : "world").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            return Path.Combine(_folder, "world-map-" + name + extension);
        }

        /// <summary>
        /// The saved map is reused only when its JSON matches the seed, PaintVersion and MapSize.
        /// Otherwise, or on any listed read error, it paints anew; other exceptions reach Update's
        /// handler.
        /// </summary>
        private void LookForMap()
        {
            _seed = Seed;
            try
            {
                var png = FileFor(".png");
                var meta = FileFor(".json");
                if (File.Exists(png) && File.Exists(meta))
                {
                    var m = JObject.Parse(File.ReadAllText(meta));
                    // A missing key casts to null, which fails the match.
                    if (string.Equals((string)m["seed"], _seed, StringComparison.Ordinal) && (int?)m["version"] == PaintVersion && (int?)m["size"] == MapSize)
                    {
                        _file = png;
                        _status = new WorldMapStatus { Ready = true, DrawnMs = (long?)m["drawn_ms"] ?? 0 };
                        _log.Info("ALIVE world map: using the map painted " + (string)m["drawn_utc"] + " for seed " + _seed + ".");
                        var generator = WorldGenerator.instance;
                        if (generator != null)
                        {
                            var sample = MapSampling.Sampler(generator);
                            // The small copy is still checked on its own thread when the big map
                            // is reused.
                            new Thread(() => PaintSmall(png, sample)) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ALIVE small map" }.Start();
                        }
                        return;
                    }
                }
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidCastException or FormatException)
            {
                _log.Warning("ALIVE world map: the saved map could not be read (" + e.Message + "); painting it again.");
            }
            Paint();
        }

        /// <summary>
        /// Status stays Ready while an older file exists, so clients keep the old map during a
        /// repaint. The seed is copied so the thread saves the seed it started with.
        /// </summary>
        private void Paint()
        {
            var generator = WorldGenerator.instance;
            if (generator == null) { _status = new WorldMapStatus { Problem = "The world is not loaded yet." }; return; }
            _seed = Seed;
            var png = FileFor(".png");
            var meta = FileFor(".json");
            var seed = _seed;
            _status = new WorldMapStatus { Ready = _file != null, DrawnMs = _status.DrawnMs, Progress = 0 };
            _painter = new Thread(() =>
            {
                var began = Stopwatch.StartNew();
                var tmp = png + ".tmp";
                try
                {
                    Directory.CreateDirectory(_folder);
                    bool done;
                    Func<double, double, MapSample> sample = MapSampling.Sampler(generator);
                    using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        // Every progress report replaces _status with a fresh object rather than
                        // changing the shared one.
                        done = WorldMapPainter.Paint(stream, MapSize, MapRadius, sample,
                            (p) => _status = new WorldMapStatus { Ready = _file != null, DrawnMs = _status.DrawnMs, Progress = p },
                            () => _stop);
                    }
                    // When stopped, the temp file is deleted and the status keeps its last
                    // progress.
                    if (!done) { File.Delete(tmp); return; }

                    // Replacing the file a player's browser may be reading: write aside, then move.
                    if (File.Exists(png)) File.Delete(png);
                    File.Move(tmp, png);
                    var drawnMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // The JSON is written only after the PNG is in place, and LookForMap needs
                    // both.
                    File.WriteAllText(meta, new JObject
                    {
                        ["seed"] = seed, ["version"] = PaintVersion, ["size"] = MapSize, ["drawn_ms"] = drawnMs,
                        ["drawn_utc"] = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture),
                    }.ToString(Formatting.Indented));
                    _file = png;
                    _status = new WorldMapStatus { Ready = true, DrawnMs = drawnMs };
                    // The small copy is painted on this same thread after the big one.
                    PaintSmall(png, sample);
                    _log.Info("ALIVE world map: painted " + MapSize + "×" + MapSize + " for seed " + seed +
                        " in " + (began.ElapsedMilliseconds / 1000L) + " s (" + (new FileInfo(png).Length / 1048576L) + " MB).");
                }
                catch (Exception e)
                {
                    _status = new WorldMapStatus { Ready = _file != null, DrawnMs = _status.DrawnMs, Problem = "The map could not be painted: " + e.Message };
                    _log.Warning("ALIVE world map: painting failed: " + e);
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
                }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ALIVE world map" };
            _painter.Start();
            _log.Info("ALIVE world map: painting the map for seed " + seed + " in the background (" +
                MapSize + " points across); it takes a few minutes.");
        }

        /// <summary>
        /// One pass covers every sector list, at most SectorsPerFrame per call; with 1000 lists it
        /// would take four calls (300, 300, 300, 100). Only pieces with a nonzero creator and a
        /// height of 4000 or less are counted.
        /// </summary>
        private void Scan(float now)
        {
            var man = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (man == null || scene == null || Sectors == null) return;
            if (_sector < 0)
            {
                if (now < _nextScan) return;
                _sector = 0;
                _counting.Clear();
            }
            var sectors = Sectors(man);
            // If the sector array cannot be read, the pass is dropped and retried after
            // RescanSeconds.
            if (sectors == null) { _sector = -1; _nextScan = now + RescanSeconds; return; }
            var stop = Math.Min(sectors.Length, _sector + SectorsPerFrame);
            for (; _sector < stop; _sector++)
            {
                var bucket = sectors[_sector];
                if (bucket == null) continue;
                foreach (var zdo in bucket)
                {
                    if (zdo is null || !IsPiece(scene, zdo.GetPrefab()) || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                    var at = zdo.GetPosition();
                    if (at.y > 4000f) continue;
                    // Floor keeps negative positions in their own cell: x = -1 gives cell -1, not
                    // 0.
                    var key = ((int)Math.Floor(at.x / Cell), (int)Math.Floor(at.z / Cell));
                    _counting[key] = _counting.TryGetValue(key, out var n) ? n + 1 : 1;
                }
            }
            if (_sector < sectors.Length) return;
            // Cells are reported at their centres: key (2, -1) gives X = 40 and Z = -8.
            _cells = _counting.Select(c => new AtlasCell { X = c.Key.Item1 * Cell + Cell / 2, Z = c.Key.Item2 * Cell + Cell / 2, Count = c.Value }).ToList();
            _counting.Clear();
            _sector = -1;
            _nextScan = now + RescanSeconds;
        }
        private bool IsPiece(ZNetScene scene, int hash)
        {
            if (_pieces.TryGetValue(hash, out var known)) return known;
            var prefab = scene.GetPrefab(hash);
            return _pieces[hash] = prefab != null && prefab.GetComponent<Piece>() != null;
        }

        /// <summary>
        /// Prefix match, so numbered variants such as "TrollCave02" count too.
        /// </summary>
        private static bool Dungeon(string prefab) => Dungeons.Any(d => prefab.StartsWith(d, StringComparison.Ordinal));
        /// <summary>
        /// A boss label wins first, then the first Known prefix, in list order. Otherwise trailing
        /// digits are trimmed, underscores become spaces, and camel case is split. Example:
        /// "TarPit3" gives stem "TarPit", then "Tar pit". An all-digit name leaves an empty stem
        /// and returns the name itself.
        /// </summary>
        internal static string Label(string prefab)
        {
            var boss = BossAltars.LabelOf(prefab);
            if (boss.Length > 0) return boss;
            foreach (var (p, label) in Known) if (prefab.StartsWith(p, StringComparison.Ordinal)) return label;
            var words = new StringBuilder();
            var stem = prefab.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').Replace('_', ' ').Trim();
            for (var i = 0; i < stem.Length; i++)
            {
                var c = stem[i];
                if (i > 0 && char.IsUpper(c) && char.IsLower(stem[i - 1])) words.Append(' ');
                words.Append(words.Length == 0 ? c : char.ToLowerInvariant(c));
            }
            return words.Length > 0 ? words.ToString() : prefab;
        }

        /// <summary>
        /// Returns null when the field cannot be reached, and callers then skip the work that needs
        /// it.
        /// </summary>
        private static AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SectorsField()
        {
            try { return AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector"); }
            catch (Exception) { return null; }
        }
        private static AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ByIdField()
        {
            try { return AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID"); }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Both accessors are resolved once, when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors = SectorsField();
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ById = ByIdField();

        /// <summary>
        /// Prefixes tried by Label in this order.
        /// </summary>
        private static readonly (string Prefab, string Label)[] Known =
        {
            ("SunkenCrypt", "Sunken Crypt"), ("Crypt", "Burial Chambers"), ("TrollCave", "Troll Cave"),
            ("MountainCave", "Frost Cave"), ("Mistlands_DvergrTownEntrance", "Infested Mine"),
            ("Mistlands_DvergrBossEntrance", "The Queen's lair"), ("Eikthyrnir", "Eikthyr's altar"),
            ("GDKing", "The Elder's altar"), ("Bonemass", "Bonemass's altar"), ("Dragonqueen", "Moder's altar"),
            ("GoblinKing", "Yagluth's altar"), ("FaderLocation", "Fader's altar"), ("Vendor_BlackForest", "Haldor"),
            ("Hildir_camp", "Hildir"), ("BogWitch_Camp", "The Bog Witch"), ("StartTemple", "The sacrificial stones"),
            ("Runestone", "Runestone"), ("GoblinCamp", "Fuling camp"), ("WoodHouse", "Abandoned house"),
            ("StoneCircle", "Stone circle"), ("ShipWreck", "Shipwreck"), ("Mistlands_Giant", "Giant's remains"),
        };
        private static readonly string[] Dungeons =
        {
            "Crypt", "SunkenCrypt", "TrollCave", "MountainCave",
            "Mistlands_DvergrTownEntrance", "Mistlands_DvergrBossEntrance",
        };
    }
}
