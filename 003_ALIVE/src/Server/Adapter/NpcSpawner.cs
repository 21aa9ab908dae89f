using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Storage;
using ALIVE.Server.World;
using UnityEngine;

namespace ALIVE.Server.Adapter
{
    /// <summary>
    /// Places the NPCs a world asked for, and keeps them there.
    ///
    /// Every few seconds on the host it brings the world into line with what the database
    /// says: an object for each switched-on placement, wearing the NPC's own look, and
    /// nothing for the switched-off ones or those away on an assignment; a till beside each
    /// NPC that needs one; and each living NPC handed to a nearby player whose game can
    /// live its life.
    /// </summary>
    internal sealed class NpcSpawner
    {
        const float EverySeconds = 5f;
        const float HandOverNear = 60f;

        readonly NpcPlacements _placements;
        readonly IAliveStore _store;
        readonly IAliveLog _log;
        ZDOMan _world;
        float _next;
        bool _saidFailed;

        readonly Dictionary<long, ZDOID> _objects = new Dictionary<long, ZDOID>();
        readonly Dictionary<long, ZDOID> _tills = new Dictionary<long, ZDOID>();
        bool _dirty = true;

        internal NpcSpawner(NpcPlacements placements, IAliveStore store, IAliveLog log)
        {
            _placements = placements;
            _store = store;
            _log = log;
            _placements.Changed += OnChanged;
        }

        /// <summary>Whether a character is away on an assignment this world knows about.</summary>
        internal Func<string, bool> Away { get; set; }

        /// <summary>What a citizen is up to — one line for an act to quote. Null saying nothing.</summary>
        internal Func<long, string> Life { get; set; }

        /// <summary>A second thing one is up to — null saying nothing.</summary>
        internal Func<long, string> Life2 { get; set; }

        /// <summary>A third thing one is up to — null saying nothing.</summary>
        internal Func<long, string> Life3 { get; set; }

        /// <summary>A fourth thing one is up to — null saying nothing.</summary>
        internal Func<long, string> Life4 { get; set; }

        /// <summary>Whether a player's game may be expected to live one's life for it.</summary>
        internal Func<long, bool> Lives { get; set; }

        /// <summary>Whether that game may be asked to live the whole of one's life.</summary>
        internal Func<long, bool> LivesFully { get; set; }

        /// <summary>Whether a player's game may fight for one.</summary>
        internal Func<long, bool> Fights { get; set; }

        /// <summary>Where a placement's object stands right now, from the host's own copy of the world.</summary>
        internal (double X, double Y, double Z)? Where(long placementId)
        {
            var man = ZDOMan.instance;
            if (man == null || !_objects.TryGetValue(placementId, out var uid)) return null;

            var zdo = man.GetZDO(uid);
            if (zdo == null) return null;

            var point = zdo.GetPosition();
            return (point.x, point.y, point.z);
        }

        internal void Update(float now)
        {
            // Placement changes set _dirty, so an edit is acted on at the next Update and not up
            // to five seconds later. Otherwise a pass runs at most once every EverySeconds.
            if (!_dirty && now < _next) return;

            var server = ZNet.instance;
            var man = ZDOMan.instance;
            // Off the host, or before the world exists, this returns without moving _next, so the
            // check runs again on the next Update.
            if (server == null || man == null || ZNetScene.instance == null || !server.IsServer()) return;

            // Both are set before the work begins, so a pass that throws waits the full five
            // seconds and is not retried on every frame.
            _next = now + EverySeconds;
            _dirty = false;

            try
            {
                // Adopt must run before the first Reconcile of a world. Otherwise Reconcile would
                // build a second object beside each one already saved in it.
                if (!ReferenceEquals(_world, man))
                {
                    // A new world (the game ended one and the host started another, or the
                    // first time there is one): forget the objects of the last, so Reconcile
                    // does not go looking for ids that no longer mean anything.
                    _world = man;
                    _objects.Clear();
                    _tills.Clear();
                    Adopt(man);
                    AdoptTills(man);
                }

                // Reconcile runs before HandOver, so hand-over sees the objects made or removed in
                // this same pass.
                Reconcile(man);
                ReconcileTills(man);
                HandOver(man);
            }
            catch (Exception e)
            {
                // Only the first failure is logged. The flag is never reset, so later failures
                // stay silent for the rest of the run.
                if (_saidFailed) return;
                _saidFailed = true;

                _log.Failure(
                    "ALIVE npcs: could not keep the NPC objects in the world; placements still work, but may not show.",
                    e);
            }
        }

        internal void Stop()
        {
            _placements.Changed -= OnChanged;
        }

        void OnChanged(object sender, EventArgs e)
        {
            _dirty = true;
        }

        /// <summary>
        /// Takes over the NPC objects an earlier run left in the world: one for each
        /// switched-on placement is kept, and the rest are taken away. Altars are left alone.
        /// </summary>
        void Adopt(ZDOMan man)
        {
            var wanted = new HashSet<long>();
            // Only switched-on placements are wanted here. Objects of switched-off ones are taken
            // away now, and objects of NPCs away on assignment are adopted and then removed by
            // Reconcile.
            foreach (var placement in _store.Placements(includeDisabled: false)) wanted.Add(placement.PlacementId);

            var found = new List<ZDO>();
            // Shapes must name every prefab PrefabOf can return. An object of an unlisted prefab
            // would not be adopted, and Reconcile would add a duplicate for it.
            foreach (var prefab in Shapes)
            {
                int from = 0;
                // The call returns false until every object of the prefab has been gathered. The
                // cursor restarts for each prefab, while found collects across all of them.
                while (!man.GetAllZDOsWithPrefabIterative(prefab, found, ref from))
                {
                }
            }

            int adopted = 0;
            int given = 0;
            foreach (var zdo in found)
            {
                if (zdo.GetLong("alive_altar", 0) > 0) continue;

                long placementId = zdo.GetLong("alive_placement", 0);

                // Where two objects carry the same placement, the first one found is kept and the
                // other is destroyed.
                if (wanted.Contains(placementId) && !_objects.ContainsKey(placementId))
                {
                    _objects[placementId] = zdo.m_uid;
                    adopted++;
                    continue;
                }

                // one by hand, switched off, or one whose placement is gone
                Destroy(man, zdo);
                given++;
            }

            if (adopted + given > 0)
                _log.Info($"ALIVE npcs: found {adopted} NPC object(s) in the world" +
                          (given > 0 ? $", took away {given} left over" : string.Empty) + ".");
        }

        /// <summary>
        /// Brings the world's objects into line with what the placements ask for. This is
        /// the whole of what places an object: one nobody asked for is taken away, and one
        /// whose look or place has not caught up with its placement is gone and rebuilt.
        /// </summary>
        void Reconcile(ZDOMan man)
        {
            int placedNow = 0;
            int renamed = 0;
            // Switched-off placements are included so their objects can be found and taken away
            // below.
            var placements = _store.Placements(includeDisabled: true);

            var asked = new HashSet<long>();
            foreach (var placement in placements) asked.Add(placement.PlacementId);

            // The keys are copied first because entries are removed inside the loop.
            foreach (var placementId in new List<long>(_objects.Keys))
            {
                if (asked.Contains(placementId)) continue;

                var zdo = man.GetZDO(_objects[placementId]);
                if (zdo != null) Destroy(man, zdo);

                _objects.Remove(placementId);
            }

            foreach (var placement in placements)
            {
                ZDO puppet = _objects.TryGetValue(placement.PlacementId, out var uid) ? man.GetZDO(uid) : null;

                // Away is asked only for switched-on placements. When no Away is set, nobody
                // counts as away.
                bool away = placement.Enabled && (Away?.Invoke(placement.NpcId) ?? false);

                if (!placement.Enabled || away)
                {
                    // switched off, or off on an assignment: the world gets nothing where
                    // the config puts nothing
                    if (puppet != null) Destroy(man, puppet);

                    // The store is written only when there was an object to forget, so a placement
                    // that stays switched off costs no write every pass.
                    if (_objects.Remove(placement.PlacementId) || placement.ZdoId.Length > 0)
                        _store.SetPlacementObject(placement.PlacementId, string.Empty, NowMs());

                    continue;
                }

                var look = NpcLook.For(_placements.Npc(placement.NpcId));
                var wantedPrefab = PrefabOf(look);
                int prefab = wantedPrefab.GetStableHashCode();

                // A change of look between person, model and prop changes the prefab. The object
                // cannot change its prefab, so it is rebuilt.
                if (puppet != null && puppet.GetPrefab() != prefab)
                {
                    Destroy(man, puppet);
                    _objects.Remove(placement.PlacementId);
                    puppet = null;
                }

                // One whose placement has moved since it was made is rebuilt at the new spot.
                if (puppet != null && !StandsAt(puppet, placement))
                {
                    Destroy(man, puppet);
                    _objects.Remove(placement.PlacementId);
                    puppet = null;
                }

                if (puppet == null)
                {
                    puppet = Make(man, placement, prefab);
                    _objects[placement.PlacementId] = puppet.m_uid;
                    _store.SetPlacementObject(placement.PlacementId, Name(puppet.m_uid), NowMs());
                    placedNow++;

                    Label(puppet, placement, look);
                    man.ForceSendZDO(puppet.m_uid);

                    _log.Info($"ALIVE npcs: placement #{placement.PlacementId} is object {Name(puppet.m_uid)} " +
                              $"({(look.Person ? "a person" : look.IsModel ? $"looks like '{look.Shape}'" : "the prop")}" +
                              $"{(puppet.GetPrefab() == prefab ? string.Empty : ", PREFAB MISSING")}).");
                    if (look.Note.Length > 0) _log.Warning($"ALIVE npcs: {look.Note}.");

                    if (look.IsModel && ZNetScene.instance.GetPrefab(look.Shape) == null)
                        _log.Warning($"ALIVE npcs: this server's game has no '{look.Shape}' for placement " +
                                     $"#{placement.PlacementId} to look like; players whose game has it (the mod that adds it) " +
                                     "see it, and others see a banner.");
                    continue;
                }

                var name = Name(puppet.m_uid);
                // The stored name is the object's id as "userId:id". It differs once an adopted or
                // rebuilt object takes the place of the one recorded.
                if (!string.Equals(placement.ZdoId, name, StringComparison.Ordinal))
                {
                    _store.SetPlacementObject(placement.PlacementId, name, NowMs());
                    renamed++;

                    _log.Info($"ALIVE npcs: placement #{placement.PlacementId} is object {name} now" +
                              (placement.ZdoId.Length > 0 ? $" (it was {placement.ZdoId} before the world was loaded)" : string.Empty) + ".");
                }

                var lookNow = look;
                Label(puppet, placement, lookNow);
            }

            if (placedNow > 0) _log.Info($"ALIVE npcs: put {placedNow} NPC object(s) into the world.");
            if (renamed > 0)
                _log.Info($"ALIVE npcs: {renamed} NPC object(s) found under new names; " +
                          "their lines, talks and holds go to them now.");
        }

        /// <summary>
        /// Gives each living NPC object — one with a life or a sentry's post — to a player whose
        /// game can live it, the nearest within <c>HandOverNear</c> metres. An owner whose game
        /// lives the whole life keeps it.
        /// </summary>
        void HandOver(ZDOMan man)
        {
            var server = ZNet.instance;
            if (server == null || Lives == null) return;

            var around = server.GetPeers();
            // Without peers nothing is handed out, and ownership stays where it is.
            if (around.Count == 0) return; // with no peers, the server keeps its NPCs

            var host = ZDOMan.GetSessionID();
            foreach (var uid in _objects.Values)
            {
                ZDO zdo = man.GetZDO(uid);
                if (zdo == null) continue;

                bool sentry = zdo.GetString("alive_sentry", string.Empty).Length > 0;
                if (!sentry && zdo.GetString("alive_life", string.Empty).Length == 0) continue;

                // a sentry asks who may fight for it; without that test, who lives for it
                Func<long, bool> lives = sentry ? Fights : null;
                lives ??= Lives;

                long owner = zdo.GetOwner();
                // The current owner counts only if it is not the host, passes the test, and is
                // still among the connected peers.
                bool mine = owner != 0 && owner != host && lives(owner) &&
                            around.Exists(p => p != null && p.m_uid == owner);

                // an owner whose game lives the whole life keeps the object
                if (mine && LivesFully?.Invoke(owner) != false) continue;

                var point = zdo.GetPosition();
                ZNetPeer watcher = null, partner = null;
                // Distances are compared squared: 60 m gives 3600. Because the test is <=, a tie
                // goes to the peer listed later.
                float distance = HandOverNear * HandOverNear, partnerDistance = HandOverNear * HandOverNear;
                foreach (var peer in around)
                {
                    if (peer == null || !peer.IsReady() || !lives(peer.m_uid)) continue;

                    // the player's character where the world has it, else where the peer reports
                    ZDO character = peer.m_characterID.IsNone() ? null : man.GetZDO(peer.m_characterID);
                    float d = ((character != null ? character.GetPosition() : peer.GetRefPos()) - point).sqrMagnitude;
                    if (d <= distance)
                    {
                        watcher = peer;
                        distance = d;
                    }

                    // A partner must also pass LivesFully, or LivesFully must be unset. It is
                    // tracked separately, so a nearer peer that only partly lives the life does
                    // not shut it out.
                    if (d <= partnerDistance && (LivesFully?.Invoke(peer.m_uid) ?? true))
                    {
                        partner = peer;
                        partnerDistance = d;
                    }
                }

                // one that lives the whole life first; else the nearest, unless the owner may keep it
                ZNetPeer taker = partner ?? (mine ? null : watcher);
                if (taker != null && taker.m_uid != owner) zdo.SetOwner(taker.m_uid);
            }
        }

        /// <summary>
        /// What a sentry NPC is doing — down until a time, fighting, or neither; null when the
        /// placement's object is not a sentry.
        /// </summary>
        internal World.SentryNow Sentry(long placementId)
        {
            var man = ZDOMan.instance;
            var server = ZNet.instance;
            if (man == null || server == null || !_objects.TryGetValue(placementId, out var uid)) return null;

            var zdo = man.GetZDO(uid);
            if (zdo == null || zdo.GetString("alive_sentry", string.Empty).Length == 0) return null;

            var now = server.GetTimeSeconds();
            var until = zdo.GetLong("alive_down_until", 0L);
            // Both sides are on the server's clock in seconds. For example, with until 130 and now
            // 100, the sentry is back 30000 ms after the present wall-clock time.
            if (until > now)
            {
                // Down until a point on the world's clock, told as the wall-clock time it is back.
                var back = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)((until - now) * 1000);
                return new World.SentryNow { Now = "down", BackUnixMs = back };
            }

            var fight = zdo.GetString("alive_fight", string.Empty);
            if (fight.Length == 0) return new World.SentryNow();

            double? health = null;
            // The value is read as the "userId:id" form Name writes. Anything else leaves health
            // null.
            var parts = fight.Split(':');
            if (parts.Length == 2 &&
                long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var userId) &&
                uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                var boss = man.GetZDO(new ZDOID(userId, id));
                // A missing or zero maximum leaves health null, which avoids a division by zero. A
                // missing health reads as the maximum, so 1. For example, 150 of 200 gives 0.75,
                // clamped to 0..1.
                var maxHealth = boss?.GetFloat(ZDOVars.s_maxHealth, 0f) ?? 0f;
                if (boss != null && maxHealth > 0)
                    health = Math.Max(0f, Math.Min(1f, boss.GetFloat(ZDOVars.s_health, maxHealth) / maxHealth));
            }

            return new World.SentryNow { Now = "fighting", With = zdo.GetString("alive_fight_with", string.Empty), Health = health };
        }

        /// <summary>
        /// What a placement's object is made of: the villager for the people, the model when
        /// the config asked for another look, and the signpost when it asked for neither.
        /// </summary>
        static string PrefabOf(NpcLook look)
        {
            if (look.Person) return "ALIVE_Villager";
            if (look.IsModel) return "ALIVE_Model";

            return "ALIVE_Signpost";
        }

        /// <summary>The till the NPC's sale will read, or null before the world has one.</summary>
        internal ZDOID? TillOf(long placementId)
        {
            // Null until ReconcileTills has made or adopted a till for this placement.
            return _tills.TryGetValue(placementId, out var uid) ? uid : (ZDOID?) null;
        }

        /// <summary>A till goes with every switched-on placement whose NPC is defined.</summary>
        bool NeedsTill(NpcPlacementRecord placement)
        {
            return placement.Enabled && _placements.Npc(placement.NpcId) != null;
        }

        /// <summary>
        /// Takes over the tills an earlier run left in the world: one per placement that needs
        /// it is kept, and the rest are taken away.
        /// </summary>
        void AdoptTills(ZDOMan man)
        {
            var wanted = new HashSet<long>();
            foreach (var placement in _store.Placements(includeDisabled: false))
                if (NeedsTill(placement)) wanted.Add(placement.PlacementId);

            var found = new List<ZDO>();
            int from = 0;
            while (!man.GetAllZDOsWithPrefabIterative("ALIVE_Till", found, ref from))
            {
            }

            foreach (var zdo in found)
            {
                long placementId = zdo.GetLong("alive_till", 0);
                // Tills with a negative id are left in the world untouched and are not tracked.
                if (placementId < 0) continue;

                if (wanted.Contains(placementId) && !_tills.ContainsKey(placementId))
                    _tills[placementId] = zdo.m_uid;
                else
                    Destroy(man, zdo);
            }

            if (_tills.Count > 0) _log.Info($"ALIVE tills: found {_tills.Count} till(s) in the world.");
        }

        /// <summary>
        /// Brings the tills into line with what the placements ask for: one per NPC that needs
        /// it, beside the NPC, and none where none is asked for. A till whose NPC moved is moved
        /// with it rather than rebuilt.
        /// </summary>
        void ReconcileTills(ZDOMan man)
        {
            var placements = _store.Placements(includeDisabled: true);
            var wanted = new HashSet<long>();
            foreach (var placement in placements) wanted.Add(placement.PlacementId);

            foreach (var placementId in new List<long>(_tills.Keys))
            {
                if (wanted.Contains(placementId)) continue;

                var zdo = man.GetZDO(_tills[placementId]);
                if (zdo != null) Destroy(man, zdo);

                _tills.Remove(placementId);
            }

            foreach (var placement in placements)
            {
                ZDO till = _tills.TryGetValue(placement.PlacementId, out var uid) ? man.GetZDO(uid) : null;

                if (!NeedsTill(placement))
                {
                    if (till != null) Destroy(man, till);
                    // Remove is harmless when the placement had no till.
                    _tills.Remove(placement.PlacementId);
                    continue;
                }

                // Beside the NPC, a little to its right and in front, turned the way it faces.
                var point = new Vector3((float) placement.X, (float) placement.Y, (float) placement.Z);
                var turn = Quaternion.Euler(0f, (float) placement.RotY, 0f);
                // The offset is 1.4 m along the NPC's local x and 0.3 m along its local z. With
                // RotY 90 it becomes (0.3, 0, -1.4) in world axes.
                var spot = point + turn * new Vector3(1.4f, 0f, 0.3f);

                if (till != null)
                {
                    // A squared distance of 0.0001 is 1 cm. Smaller drifts, and turns up to 0.5
                    // degrees, do not move the till.
                    if ((till.GetPosition() - spot).sqrMagnitude > 0.0001f ||
                        Quaternion.Angle(till.GetRotation(), turn) > 0.5f)
                    {
                        // The host takes ownership before writing, as Destroy does before removing
                        // an object.
                        till.SetOwner(ZNet.GetUID());
                        till.SetPosition(spot);
                        till.SetRotation(turn);
                        man.ForceSendZDO(till.m_uid);

                        _log.Info($"ALIVE tills: till {Name(till.m_uid)} moved with placement #{placement.PlacementId}.");
                    }

                    continue;
                }

                int prefab = "ALIVE_Till".GetStableHashCode();
                till = man.CreateNewZDO(spot, prefab);
                till.SetPrefab(prefab);
                till.SetOwner(ZNet.GetUID());
                // Persistent, so it is saved with the world and found again by AdoptTills on the
                // next run.
                till.Persistent = true;
                till.SetRotation(turn);
                till.Set("alive_till", placement.PlacementId);

                _tills[placement.PlacementId] = till.m_uid;
                man.ForceSendZDO(till.m_uid);

                _log.Info($"ALIVE tills: placement #{placement.PlacementId} has till {Name(till.m_uid)}.");
            }
        }

        /// <summary>
        /// Whether an object stands where its placement does — within a hair's breadth, and
        /// still facing the way the placement asks. The home recorded when it was made is what
        /// counts, since the object may walk about; one made without it is judged by where it
        /// stands.
        /// </summary>
        static bool StandsAt(ZDO zdo, NpcPlacementRecord placement)
        {
            var point = new Vector3((float) placement.X, (float) placement.Y, (float) placement.Z);
            // Positive infinity marks a missing home key. No real position is infinite.
            var home = zdo.GetVec3("alive_home", Vector3.positiveInfinity);

            if (!float.IsInfinity(home.x))
            {
                // Same 1 cm tolerance as the tills: 0.0001 squared metres.
                if ((home - point).sqrMagnitude > 0.0001f) return false;

                // DeltaAngle wraps around, so 359 against 1 counts as 2 degrees, which is still
                // over the 0.5 allowed.
                return Mathf.Abs(Mathf.DeltaAngle(zdo.GetFloat("alive_home_turn", 0f), (float) placement.RotY)) <= 0.5f;
            }

            // An object made without a home is judged by its live pose. Label then backfills the
            // home, so later passes use that instead.
            if ((zdo.GetPosition() - point).sqrMagnitude > 0.0001f) return false;

            return Quaternion.Angle(zdo.GetRotation(), Quaternion.Euler(0f, (float) placement.RotY, 0f)) <= 0.5f;
        }

        static ZDO Make(ZDOMan man, NpcPlacementRecord placement, int hash)
        {
            var zdo = man.CreateNewZDO(new Vector3((float) placement.X, (float) placement.Y, (float) placement.Z), hash);

            zdo.SetPrefab(hash);
            zdo.SetOwner(ZNet.GetUID());
            zdo.Persistent = true;
            zdo.SetRotation(Quaternion.Euler(0f, (float) placement.RotY, 0f));
            zdo.Set("alive_placement", placement.PlacementId);

            // Where the placement put it, kept for the pose to be checked against: the object
            // may move about, so its place can't be read back out of it.
            zdo.Set("alive_home", new Vector3((float) placement.X, (float) placement.Y, (float) placement.Z));
            zdo.Set("alive_home_turn", (float) placement.RotY);

            return zdo;
        }

        /// <summary>
        /// Writes an NPC object's keys where the game will read them: who it is, what it is up
        /// to, its look and its name plate. Each key is written only when its value changed,
        /// and the object is forced over the wire only when something did.
        /// </summary>
        void Label(ZDO zdo, NpcPlacementRecord placement, NpcLook look)
        {
            var definition = _placements.Npc(placement.NpcId);
            bool changed = false;

            changed |= Text(zdo, "alive_npc", placement.NpcId);
            changed |= Text(zdo, "alive_name", definition?.Envelope.DisplayName ?? placement.NpcId);
            changed |= Text(zdo, "alive_prompt", definition?.Interaction.Prompt ?? string.Empty);
            changed |= Text(zdo, "alive_hover", definition?.Interaction.HoverText ?? string.Empty);

            // Backfills the home on objects that lack one, so StandsAt stops judging them by where
            // they have walked to.
            if (float.IsInfinity(zdo.GetVec3("alive_home", Vector3.positiveInfinity).x))
            {
                zdo.Set("alive_home", new Vector3((float) placement.X, (float) placement.Y, (float) placement.Z));
                zdo.Set("alive_home_turn", (float) placement.RotY);
                changed = true;
            }

            // Only people carry life keys, and only people carry a sentry key. Props and models
            // get empty strings, so HandOver never hands them out.
            changed |= Text(zdo, "alive_life",
                look.Person ? Life?.Invoke(placement.PlacementId) ?? string.Empty : string.Empty);
            changed |= Text(zdo, "alive_life2",
                look.Person ? Life2?.Invoke(placement.PlacementId) ?? string.Empty : string.Empty);
            changed |= Text(zdo, "alive_life3",
                look.Person ? Life3?.Invoke(placement.PlacementId) ?? string.Empty : string.Empty);
            changed |= Text(zdo, "alive_life4",
                look.Person ? Life4?.Invoke(placement.PlacementId) ?? string.Empty : string.Empty);
            changed |= Text(zdo, "alive_sentry",
                look.Person && definition?.Sentry != null ? definition.Sentry.ToKey() : string.Empty);

            // The object is marked unusable only when Usable is explicitly false. An undefined NPC
            // stays usable.
            bool noUse = definition?.Interaction.Usable == false;
            if (zdo.GetInt("alive_nouse", 0) != (noUse ? 1 : 0))
            {
                zdo.Set("alive_nouse", noUse ? 1 : 0);
                changed = true;
            }

            changed |= Text(zdo, "alive_subtitle", look.Subtitle);

            if (look.Person)
            {
                changed |= Whole(zdo, "alive_model", ZDOVars.s_modelIndex, look.Model);
                changed |= Item(zdo, "alive_hair", ZDOVars.s_hairItem, look.Hair);
                changed |= Item(zdo, "alive_beard", ZDOVars.s_beardItem, look.Beard);
                changed |= Colour(zdo, "alive_skin", ZDOVars.s_skinColor, look.Skin);
                changed |= Colour(zdo, "alive_hair_color", ZDOVars.s_hairColor, look.HairColor);
                changed |= Real(zdo, "alive_scale", (float) look.Scale);
                changed |= Real(zdo, "alive_face", (float) look.FaceRange);

                changed |= Item(zdo, "alive_eq_helmet", ZDOVars.s_helmetItem, Slot(look, "helmet"));
                changed |= Item(zdo, "alive_eq_chest", ZDOVars.s_chestItem, Slot(look, "chest"));
                changed |= Item(zdo, "alive_eq_legs", ZDOVars.s_legItem, Slot(look, "legs"));
                changed |= Item(zdo, "alive_eq_shoulder", ZDOVars.s_shoulderItem, Slot(look, "shoulder"));
                changed |= Item(zdo, "alive_eq_utility", ZDOVars.s_utilityItem, Slot(look, "utility"));
                changed |= Item(zdo, "alive_eq_right_hand", ZDOVars.s_rightItem, Slot(look, "right_hand"));
                changed |= Item(zdo, "alive_eq_left_hand", ZDOVars.s_leftItem, Slot(look, "left_hand"));

                // A slot with no colour is written as white, so a colour taken out of the config
                // is overwritten rather than left behind.
                foreach (var slot in NpcLook.Slots)
                    changed |= Vec(zdo, "alive_eqc_" + slot,
                        look.Colors.TryGetValue(slot, out var rgb) ? rgb : Rgb.White);
            }
            else if (look.IsModel)
            {
                changed |= Text(zdo, "alive_shape", look.Shape);
                changed |= Real(zdo, "alive_scale", (float) look.Scale);
                changed |= Real(zdo, "alive_face", (float) look.FaceRange);
            }

            var label = NpcLabel.For(definition);
            changed |= Int(zdo, "alive_label", label.Show ? 1 : 0);
            changed |= Text(zdo, "alive_label_text", label.Text);
            changed |= Text(zdo, "alive_label_sub", label.Subtitle);
            changed |= Vec(zdo, "alive_label_color", label.Color);
            changed |= Vec(zdo, "alive_label_subcolor", label.SubtitleColor);
            changed |= Real(zdo, "alive_label_size", (float) label.Size);
            changed |= Real(zdo, "alive_label_height", (float) label.Height);
            changed |= Real(zdo, "alive_label_range", (float) label.Range);
            changed |= Int(zdo, "alive_label_style", label.Style);

            if (changed) ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
        }

        static bool Int(ZDO zdo, string key, int value)
        {
            // int.MinValue stands for a missing key, so even a 0 is written the first time.
            if (zdo.GetInt(key, int.MinValue) == value) return false;
            zdo.Set(key, value);
            return true;
        }

        static bool Vec(ZDO zdo, string key, Rgb rgb)
        {
            var value = new Vector3((float) rgb.R, (float) rgb.G, (float) rgb.B);
            // Negative infinity stands for a missing key, so the first colour is always written.
            if (zdo.GetVec3(key, Vector3.negativeInfinity) == value) return false;
            zdo.Set(key, value);
            return true;
        }

        static string Slot(NpcLook look, string slot)
        {
            return look.Equipment.TryGetValue(slot, out var prefab) ? prefab : string.Empty;
        }

        static bool Text(ZDO zdo, string key, string value)
        {
            // A missing key reads as empty, so an empty value is never written to a fresh object.
            if (string.Equals(zdo.GetString(key, string.Empty), value, StringComparison.Ordinal)) return false;
            zdo.Set(key, value);
            return true;
        }

        /// <summary>
        /// One worn item: written under the object's own string key, and as a hash under the
        /// game's key, which is what the game's renderer reads.
        /// </summary>
        static bool Item(ZDO zdo, string key, int gameKey, string item)
        {
            bool changed = Text(zdo, key, item);

            // An empty item hashes to 0, matching the default read below, so an empty slot writes
            // nothing under the game's key on a fresh object.
            int hash = item.Length == 0 ? 0 : item.GetStableHashCode();
            if (zdo.GetInt(gameKey, 0) != hash)
            {
                zdo.Set(gameKey, hash, true);
                changed = true;
            }

            return changed;
        }

        static bool Whole(ZDO zdo, string key, int gameKey, int value)
        {
            bool changed = false;

            // With -1 as the default, a model index of -1 is never written to a fresh object.
            if (zdo.GetInt(key, -1) != value)
            {
                zdo.Set(key, value);
                changed = true;
            }

            if (zdo.GetInt(gameKey, -1) != value)
            {
                zdo.Set(gameKey, value, true);
                changed = true;
            }

            return changed;
        }
        static bool Colour(ZDO zdo, string key, int gameKey, Rgb rgb)
        {
            var colour = new Vector3((float) rgb.R, (float) rgb.G, (float) rgb.B);
            bool changed = false;

            if (zdo.GetVec3(key, Vector3.negativeInfinity) != colour)
            {
                zdo.Set(key, colour);
                changed = true;
            }

            if (zdo.GetVec3(gameKey, Vector3.negativeInfinity) != colour)
            {
                zdo.Set(gameKey, colour);
                changed = true;
            }

            return changed;
        }

        static bool Real(ZDO zdo, string key, float value)
        {
            // A missing key reads as NaN, which never compares approximately equal, so the first
            // value is always written.
            if (Mathf.Approximately(zdo.GetFloat(key, float.NaN), value)) return false;
            zdo.Set(key, value);
            return true;
        }

        /// <summary>
        /// Takes an object back out of the world, owning it first.
        /// </summary>
        static void Destroy(ZDOMan man, ZDO zdo)
        {
            zdo.SetOwner(ZNet.GetUID());
            man.DestroyZDO(zdo);
        }

        static string Name(ZDOID uid)
        {
            // The same "userId:id" form is stored per placement and is parsed back by Sentry.
            return $"{uid.UserID.ToString(CultureInfo.InvariantCulture)}:{uid.ID.ToString(CultureInfo.InvariantCulture)}";
        }

        static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // The NPC prefabs an earlier run may have left in the world.
        static readonly string[] Shapes = { "ALIVE_Signpost", "ALIVE_Villager", "ALIVE_Model" };
    }
}
