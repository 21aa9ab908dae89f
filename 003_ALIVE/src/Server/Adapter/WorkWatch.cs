using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Adapter
{
    /// <summary>
    /// Watches the world for the work jobs ask for, and tells the quest work about it: trees and rocks cut down and what
    /// can come out of them, items taken out of the world, pieces built, creatures tamed, and what stations smelt and cook.
    /// <para>
    /// Only what a published job wants is watched; the prefabs are learned again whenever that list moves. A destroy is
    /// seen through ZDOMan's hook. Everything else is seen by a scan, once a second, of the objects within each ready
    /// peer's simulation distance, each compared with how the scan before found it. An object is taken as new only in a
    /// zone the scan before looked at too, so what stood before the server was watching is never taken for built.
    /// </para>
    /// <para>
    /// It also answers the quest work's questions about the world: whether an object still exists, whether a creature is
    /// still tame, and how much health the pieces in an area have.
    /// </para>
    /// </summary>
    internal sealed class WorkWatch
    {
        private const float ScanEverySeconds = 1f;

        /// <summary>How near the tamed creature a player has to be to be its tamer; the game tells the nearest within this.</summary>
        private const double TamerMetres = 30;

        private readonly QuestWork _work;
        private readonly SessionGateway _gateway;
        private readonly IAliveLog _log;
        private global::ZDOMan _hooked;
        private global::ZNetScene _learnedFrom;
        private float _nextScan;
        private int _learned = -1;

        // The watched prefabs, by the hash their ZDOs are keyed with.
        private readonly Dictionary<int, string> _items = new Dictionary<int, string>();
        private readonly Dictionary<int, Node> _nodes = new Dictionary<int, Node>();
        private readonly Dictionary<int, string> _pieces = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _creatures = new Dictionary<int, string>();
        private readonly Dictionary<int, Station> _stations = new Dictionary<int, Station>();
        /// <summary>The health a piece's prefab starts with, or null for a prefab that is no piece.</summary>
        private readonly Dictionary<int, float?> _pieceHealth = new Dictionary<int, float?>();

        // What the scan before found of each watched object and the zones it looked in, and this scan's, swapped after it.
        private Dictionary<global::ZDOID, string> _before = new Dictionary<global::ZDOID, string>();
        private Dictionary<global::ZDOID, string> _now = new Dictionary<global::ZDOID, string>();
        private HashSet<global::Vector2i> _lookedBefore = new HashSet<global::Vector2i>();
        private HashSet<global::Vector2i> _lookedNow = new HashSet<global::Vector2i>();
        private readonly List<global::ZDO> _near = new List<global::ZDO>();
        private readonly List<PlayerAt> _players = new List<PlayerAt>();

        /// <summary>Something that can be cut down or picked, and the most of each wanted item one can give.</summary>
        private sealed class Node
        {
            internal Node(string name, bool wanted, bool picks, Dictionary<string, int> yields)
            {
                Name = name;
                Wanted = wanted;
                Picks = picks;
                Yields = yields;
            }

            internal string Name { get; }
            /// <summary>A job asks for this node itself, not only for what comes out of it.</summary>
            internal bool Wanted { get; }
            /// <summary>A pickable: it is picked and grows again rather than being destroyed.</summary>
            internal bool Picks { get; }
            internal Dictionary<string, int> Yields { get; }
        }

        private enum StationKind { Smelter, Cooking, Fermenter }

        /// <summary>A station a job names, with what it turns each thing into and how many of it.</summary>
        private sealed class Station
        {
            internal Station(string name, StationKind kind, int slots)
            {
                Name = name;
                Kind = kind;
                Slots = slots;
            }

            internal string Name { get; }
            internal StationKind Kind { get; }
            internal int Slots { get; }
            internal Dictionary<string, (string To, int Count)> Makes { get; } = new Dictionary<string, (string, int)>(StringComparer.Ordinal);
        }

        internal WorkWatch(QuestWork work, SessionGateway gateway, IAliveLog log)
        {
            _work = work;
            _gateway = gateway;
            _log = log;
            // Testing is the kill rule's, set by the host; the rest is the world's to answer.
            work.Exists = uid => Find(uid) != null;
            work.StillTame = uid => Find(uid)?.GetBool(global::ZDOVars.s_tamed, false) == true;
            work.Health = Health;
        }

        internal void Update(float now)
        {
            if (now < _nextScan) return;
            _nextScan = now + ScanEverySeconds;
            if (global::ZNet.instance == null || global::ZDOMan.instance == null || global::ZNetScene.instance == null) return;
            WorkWanted wanted = _work.Wanted;
            // The prefabs are learned again when the wanted list moves, or the scene is a new one.
            if (_learned != wanted.Version || _learnedFrom != global::ZNetScene.instance) Learn(wanted);
            // With nothing watched, there is no hook and no scan.
            if (_items.Count + _nodes.Count + _pieces.Count + _creatures.Count + _stations.Count == 0) return;
            Hook();
            Scan();
        }

        internal void Stop()
        {
            if (_hooked != null) _hooked.m_onZDODestroyed -= OnDestroyed;
            _hooked = null;
            _before.Clear();
            _lookedBefore.Clear();
        }

        private void Hook()
        {
            global::ZDOMan instance = global::ZDOMan.instance;
            if (_hooked == instance) return;
            // A new ZDOMan means the old subscription is dropped, so the handler is never attached to two managers.
            if (_hooked != null) _hooked.m_onZDODestroyed -= OnDestroyed;
            instance.m_onZDODestroyed += OnDestroyed;
            _hooked = instance;
        }

        /// <summary>
        /// Maps each wanted prefab to the hash its ZDOs carry. Nodes are every prefab that can be cut down, mined or
        /// picked and that a job names or that can give a wanted item.
        /// </summary>
        private void Learn(WorkWanted wanted)
        {
            global::ZNetScene scene = global::ZNetScene.instance;
            _learned = wanted.Version;
            _learnedFrom = scene;
            _items.Clear();
            _nodes.Clear();
            _pieces.Clear();
            _creatures.Clear();
            _stations.Clear();
            Known(scene, wanted.Items, _items, "item");
            Known(scene, wanted.Pieces, _pieces, "piece");
            Known(scene, wanted.Creatures, _creatures, "creature");
            foreach (string name in wanted.Stations)
            {
                global::UnityEngine.GameObject prefab = scene.GetPrefab(name);
                Station station = prefab == null ? null : StationOf(prefab);
                if (station == null)
                {
                    _log.Warning("ALIVE quests: a job names '" + name + "' as a station, which is no smelter, kiln, cooking station or fermenter this game has. Nothing can credit it.");
                    continue;
                }
                _stations[scene.GetPrefabHash(prefab)] = station;
            }
            foreach (global::UnityEngine.GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                Node node = NodeOf(prefab, wanted);
                if (node != null) _nodes[scene.GetPrefabHash(prefab)] = node;
            }
            if (!wanted.Any) return;
            _log.Info("ALIVE quests: watching " + _nodes.Count + " kind(s) of tree, rock or plant, " + _items.Count + " item(s), " + _pieces.Count + " piece(s), "
                + _creatures.Count + " creature(s) to tame and " + _stations.Count + " station(s) near players.");
        }

        private void Known(global::ZNetScene scene, IReadOnlyCollection<string> names, Dictionary<int, string> into, string what)
        {
            foreach (string name in names)
            {
                global::UnityEngine.GameObject prefab = scene.GetPrefab(name);
                if (prefab == null)
                {
                    _log.Warning("ALIVE quests: a job asks for the " + what + " '" + name + "', which this game does not have. Nothing can credit it.");
                    continue;
                }
                // The stored name is the game's own prefab name, not the job's spelling.
                into[scene.GetPrefabHash(prefab)] = prefab.name;
            }
        }

        private static Node NodeOf(global::UnityEngine.GameObject prefab, WorkWanted wanted)
        {
            Dictionary<string, int> yields = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            bool node = false;
            global::Pickable pickable = prefab.GetComponent<global::Pickable>();
            if (pickable != null)
            {
                node = true;
                if (pickable.m_itemPrefab != null && wanted.Items.Contains(pickable.m_itemPrefab.name))
                    Add(yields, pickable.m_itemPrefab.name, Math.Max(1, pickable.m_amount));
                Table(pickable.m_extraDrops, wanted, yields);
            }
            global::DropOnDestroyed split = prefab.GetComponent<global::DropOnDestroyed>();
            if (split != null) { node = true; Table(split.m_dropWhenDestroyed, wanted, yields); }
            global::TreeBase tree = prefab.GetComponent<global::TreeBase>();
            if (tree != null) { node = true; Table(tree.m_dropWhenDestroyed, wanted, yields); }
            global::TreeLog log = prefab.GetComponent<global::TreeLog>();
            if (log != null) { node = true; Table(log.m_dropWhenDestroyed, wanted, yields); }
            global::MineRock rock = prefab.GetComponent<global::MineRock>();
            if (rock != null) { node = true; Table(rock.m_dropItems, wanted, yields); }
            global::MineRock5 rock5 = prefab.GetComponent<global::MineRock5>();
            if (rock5 != null) { node = true; Table(rock5.m_dropItems, wanted, yields); }
            // A destructible gives nothing itself: what it leaves behind when broken is a node of its own.
            if (prefab.GetComponent<global::Destructible>() != null) node = true;
            bool asked = wanted.Nodes.Contains(prefab.name);
            return node && (asked || yields.Count > 0) ? new Node(prefab.name, asked, pickable != null, yields) : null;
        }

        /// <summary>The most of each wanted item one roll of the table can give.</summary>
        private static void Table(global::DropTable table, WorkWanted wanted, Dictionary<string, int> yields)
        {
            if (table?.m_drops == null) return;
            foreach (global::DropTable.DropData drop in table.m_drops)
            {
                if (drop.m_item == null || !wanted.Items.Contains(drop.m_item.name)) continue;
                int stack = Math.Max(1, drop.m_stackMax);
                // One of each gives every item once; otherwise every drop of the roll may be this one.
                Add(yields, drop.m_item.name, table.m_oneOfEach ? stack : Math.Max(1, table.m_dropMax) * stack);
            }
        }

        private static void Add(Dictionary<string, int> yields, string item, int count)
        {
            yields.TryGetValue(item, out int had);
            yields[item] = had + count;
        }

        private static Station StationOf(global::UnityEngine.GameObject prefab)
        {
            global::Smelter smelter = prefab.GetComponent<global::Smelter>();
            if (smelter != null)
            {
                Station station = new Station(prefab.name, StationKind.Smelter, 0);
                foreach (global::Smelter.ItemConversion c in smelter.m_conversion)
                    if (c?.m_from != null && c.m_to != null) station.Makes[c.m_from.gameObject.name] = (c.m_to.gameObject.name, 1);
                return station;
            }
            global::CookingStation cooking = prefab.GetComponent<global::CookingStation>();
            if (cooking != null)
            {
                Station station = new Station(prefab.name, StationKind.Cooking, cooking.m_slots?.Length ?? 0);
                foreach (global::CookingStation.ItemConversion c in cooking.m_conversion)
                    if (c?.m_from != null && c.m_to != null) station.Makes[c.m_from.gameObject.name] = (c.m_to.gameObject.name, 1);
                return station;
            }
            global::Fermenter fermenter = prefab.GetComponent<global::Fermenter>();
            if (fermenter != null)
            {
                Station station = new Station(prefab.name, StationKind.Fermenter, 0);
                foreach (global::Fermenter.ItemConversion c in fermenter.m_conversion)
                    if (c?.m_from != null && c.m_to != null) station.Makes[c.m_from.gameObject.name] = (c.m_to.gameObject.name, Math.Max(1, c.m_producedItems));
                return station;
            }
            return null;
        }

        /// <summary>
        /// Called from inside the game's own ZDO handling, so nothing may escape it. An item that leaves the world is told
        /// as gone from whoever ran it last, the one who picked it up; a node that is destroyed was cut down.
        /// </summary>
        private void OnDestroyed(global::ZDO zdo)
        {
            try
            {
                if (zdo == null) return;
                int hash = zdo.GetPrefab();
                global::UnityEngine.Vector3 at = zdo.GetPosition();
                if (_items.TryGetValue(hash, out string item))
                {
                    // An item the server itself ran went from nobody's hands.
                    string picker = PlatformOf(zdo.GetOwner());
                    if (!string.IsNullOrEmpty(picker)) _work.Vanished(picker, item, Uid(zdo), SpawnedMs(zdo), at.x, at.y, at.z);
                    return;
                }
                // A plant the game takes away once picked goes this way too; the quest work counts each node once.
                if (!_nodes.TryGetValue(hash, out Node node)) return;
                string uid = Uid(zdo);
                if (node.Yields.Count > 0) _work.Harvest(uid, node.Yields, at.x, at.y, at.z, WorldMs());
                if (!node.Wanted) return;
                string cutter = WhoDid(zdo, at);
                if (!string.IsNullOrEmpty(cutter)) _work.Harvested(cutter, node.Name, uid, at.x, at.y, at.z);
            }
            catch (Exception ex)
            {
                _log.Warning("ALIVE quests: could not judge something taken out of the world: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks at every object within each ready peer's simulation distance, and compares each watched one with how the
        /// scan before found it.
        /// </summary>
        private void Scan()
        {
            Players();
            _now.Clear();
            _lookedNow.Clear();
            foreach (global::ZNetPeer peer in global::ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                global::Vector2i zone = global::ZoneSystem.GetZone(CreatureWatch.Position(peer));
                int area = peer.m_simulationDistance;
                _near.Clear();
                // Distant objects (the big pieces among them) are looked at too.
                global::ZDOMan.instance.FindSectorObjects(zone, area, _near, _near);
                foreach (global::ZDO zdo in _near)
                {
                    // Peers in range of each other see the same object; it is judged once.
                    if (zdo != null && !_now.ContainsKey(zdo.m_uid)) Look(zdo);
                }
                for (int x = zone.x - area; x <= zone.x + area; x++)
                    for (int y = zone.y - area; y <= zone.y + area; y++)
                        _lookedNow.Add(new global::Vector2i(x, y));
            }
            (_before, _now) = (_now, _before);
            (_lookedBefore, _lookedNow) = (_lookedNow, _lookedBefore);
        }

        private void Look(global::ZDO zdo)
        {
            int hash = zdo.GetPrefab();
            string state = null;
            if (_nodes.TryGetValue(hash, out Node node)) state = Worked(zdo, node);
            else if (_creatures.TryGetValue(hash, out string creature)) state = Tamed(zdo, creature);
            else
            {
                // A station is a piece too, and may be wanted as both.
                if (_pieces.TryGetValue(hash, out string piece)) state = Placed(zdo, piece);
                if (_stations.TryGetValue(hash, out Station station)) state = Made(zdo, station);
            }
            if (state != null) _now[zdo.m_uid] = state;
        }

        /// <summary>
        /// A node that changed since the scan before is being worked: where it stands and what can come out of it is told
        /// again, so drops that come out of it while it is hit, not only when it falls, are matched to it. A plant that has
        /// been picked since was harvested.
        /// </summary>
        private string Worked(global::ZDO zdo, Node node)
        {
            bool picked = node.Picks && zdo.GetBool(global::ZDOVars.s_picked, false);
            string state = (picked ? "picked " : string.Empty) + zdo.DataRevision.ToString(CultureInfo.InvariantCulture);
            if (!_before.TryGetValue(zdo.m_uid, out string was) || was == state) return state;
            global::UnityEngine.Vector3 at = zdo.GetPosition();
            string uid = Uid(zdo);
            if (node.Yields.Count > 0) _work.Harvest(uid, node.Yields, at.x, at.y, at.z, WorldMs());
            // Only the pick itself counts; a plant growing back is nothing.
            if (!node.Wanted || !picked || was.StartsWith("picked ", StringComparison.Ordinal)) return state;
            string picker = WhoDid(zdo, at);
            if (!string.IsNullOrEmpty(picker)) _work.Harvested(picker, node.Name, uid, at.x, at.y, at.z);
            return state;
        }

        /// <summary>
        /// A piece placed by a player that was not there when the scan before looked at its zone has been built, by whoever
        /// runs it: the game that places a piece runs it.
        /// </summary>
        private string Placed(global::ZDO zdo, string piece)
        {
            if (_before.ContainsKey(zdo.m_uid)) return string.Empty;
            global::UnityEngine.Vector3 at = zdo.GetPosition();
            if (!_lookedBefore.Contains(global::ZoneSystem.GetZone(at)) || zdo.GetLong(global::ZDOVars.s_creator, 0L) == 0L) return string.Empty;
            string builder = WhoDid(zdo, at);
            if (!string.IsNullOrEmpty(builder)) _work.Built(builder, piece, Uid(zdo), at.x, at.y, at.z);
            return string.Empty;
        }

        /// <summary>A creature seen wild by the scan before and tame now was tamed, by the nearest player.</summary>
        private string Tamed(global::ZDO zdo, string creature)
        {
            string state = zdo.GetBool(global::ZDOVars.s_tamed, false) ? "tame" : "wild";
            if (state != "tame" || !_before.TryGetValue(zdo.m_uid, out string was) || was != "wild") return state;
            global::UnityEngine.Vector3 at = zdo.GetPosition();
            string tamer = Nearest(at, TamerMetres);
            if (!string.IsNullOrEmpty(tamer)) _work.Tamed(tamer, creature, Uid(zdo), at.x, at.y, at.z);
            return state;
        }

        /// <summary>
        /// What a station holds: a smelter's queue, a cooking station's slots, a fermenter's content. What left a smelter's
        /// queue was smelted, and what was tapped from a fermenter refined, for everyone beside it; a slot that turned from
        /// raw to done was cooked by the nearest player.
        /// </summary>
        private string Made(global::ZDO zdo, Station station)
        {
            global::UnityEngine.Vector3 at = zdo.GetPosition();
            _before.TryGetValue(zdo.m_uid, out string was);
            switch (station.Kind)
            {
                case StationKind.Smelter:
                {
                    int queued = zdo.GetInt("queued", 0);
                    string state = queued.ToString(CultureInfo.InvariantCulture) + "|" + zdo.GetString("item0", string.Empty);
                    int bar = was == null ? -1 : was.IndexOf('|');
                    if (bar < 0) return state;
                    int done = int.Parse(was.Substring(0, bar), CultureInfo.InvariantCulture) - queued;
                    // The queue only shrinks as the station works through it, front first.
                    if (done > 0 && station.Makes.TryGetValue(was.Substring(bar + 1), out (string To, int Count) made))
                        _work.Refined(Beside(at), station.Name, made.To, done * made.Count);
                    return state;
                }
                case StationKind.Cooking:
                {
                    string[] slots = new string[station.Slots];
                    for (int i = 0; i < slots.Length; i++) slots[i] = zdo.GetString("slot" + i.ToString(CultureInfo.InvariantCulture), string.Empty);
                    string state = string.Join("|", slots);
                    if (was == null || was == state) return state;
                    string[] had = was.Split('|');
                    for (int i = 0; i < slots.Length && i < had.Length; i++)
                    {
                        if (!station.Makes.TryGetValue(had[i], out (string To, int Count) made) || made.To != slots[i]) continue;
                        string cook = Nearest(at, QuestWork.BesideMetres);
                        if (!string.IsNullOrEmpty(cook)) _work.Cooked(cook, station.Name, made.To);
                    }
                    return state;
                }
                default:
                {
                    string state = zdo.GetString("Content", string.Empty);
                    // A fermenter is emptied only by tapping it.
                    if (!string.IsNullOrEmpty(was) && state.Length == 0 && station.Makes.TryGetValue(was, out (string To, int Count) made))
                        _work.Refined(Beside(at), station.Name, made.To, made.Count);
                    return state;
                }
            }
        }

        /// <summary>
        /// The health the pieces within the area have between them, or null while the world cannot be read. A piece reads
        /// as its prefab's full health until it has been hurt.
        /// </summary>
        private StructureHealth Health(double x, double y, double z, double radius)
        {
            global::ZDOMan zdos = global::ZDOMan.instance;
            global::ZNetScene scene = global::ZNetScene.instance;
            if (zdos == null || scene == null) return null;
            global::UnityEngine.Vector3 centre = new global::UnityEngine.Vector3((float)x, (float)y, (float)z);
            List<global::ZDO> found = new List<global::ZDO>();
            zdos.FindSectorObjects(global::ZoneSystem.GetZone(centre), (int)Math.Ceiling(radius / global::ZoneSystem.c_ZoneSize), found, found);
            double current = 0;
            int pieces = 0;
            foreach (global::ZDO zdo in found)
            {
                if (zdo == null || global::UnityEngine.Vector3.Distance(zdo.GetPosition(), centre) > radius) continue;
                int hash = zdo.GetPrefab();
                if (!_pieceHealth.TryGetValue(hash, out float? full))
                {
                    global::UnityEngine.GameObject prefab = scene.GetPrefab(hash);
                    global::WearNTear wear = prefab == null ? null : prefab.GetComponent<global::WearNTear>();
                    _pieceHealth[hash] = full = wear == null ? null : wear.m_health;
                }
                if (full is not float health) continue;
                current += zdo.GetFloat(global::ZDOVars.s_health, health);
                pieces++;
            }
            return new StructureHealth(current, pieces);
        }

        /// <summary>Each ready peer's platform id and where it is, read once per scan.</summary>
        private void Players() => CreatureWatch.Players(_gateway, _players);

        /// <summary>Whoever runs the object, or when the server runs it itself, the nearest player beside it.</summary>
        private string WhoDid(global::ZDO zdo, global::UnityEngine.Vector3 at)
        {
            string owner = PlatformOf(zdo.GetOwner());
            return string.IsNullOrEmpty(owner) ? Nearest(at, QuestWork.BesideMetres) : owner;
        }

        private string PlatformOf(long owner) => owner == 0 ? null : _gateway.PlatformIdOf(owner);

        private string Nearest(global::UnityEngine.Vector3 at, double metres)
        {
            string nearest = null;
            double best = metres;
            foreach (PlayerAt p in _players)
            {
                double dist = Distance(p, at);
                if (dist > best) continue;
                best = dist;
                nearest = p.PlatformId;
            }
            return nearest;
        }

        private List<string> Beside(global::UnityEngine.Vector3 at) =>
            _players.Where(p => Distance(p, at) <= QuestWork.BesideMetres).Select(p => p.PlatformId).ToList();

        private static double Distance(PlayerAt p, global::UnityEngine.Vector3 at)
        {
            double dx = p.X - at.x, dy = p.Y - at.y, dz = p.Z - at.z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static global::ZDO Find(string uid) =>
            HitWatch.TryId(uid, out long user, out uint id) ? global::ZDOMan.instance?.GetZDO(new global::ZDOID(user, id)) : null;

        private static string Uid(global::ZDO zdo) => HitWatch.Uid(zdo.m_uid);

        /// <summary>The world's time in milliseconds, the clock a dropped item's spawn time is kept on.</summary>
        private static long WorldMs() => global::ZNet.instance.GetTime().Ticks / TimeSpan.TicksPerMillisecond;

        /// <summary>When the item came into the world; one that does not say is taken as coming now.</summary>
        private static long SpawnedMs(global::ZDO zdo)
        {
            long ticks = zdo.GetLong(global::ZDOVars.s_spawnTime, 0L);
            return ticks > 0 ? ticks / TimeSpan.TicksPerMillisecond : WorldMs();
        }
    }
}
