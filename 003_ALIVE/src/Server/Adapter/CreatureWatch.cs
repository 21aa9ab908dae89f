using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Client;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using UnityEngine;

namespace ALIVE.Server.Adapter
{
    /// <summary>
    /// Notices creatures dying near players, and tells the kill rule about them.
    /// <para>
    /// A creature is identified by its prefab hash; only the prefabs a quest asks for are kept, so
    /// creatures nobody asked for are left alone entirely. The spawn table tells which biomes each
    /// watched prefab spawns in, and the bosses are read from the prefabs themselves.
    /// </para>
    /// <para>
    /// A destroy is judged about two seconds after it is seen, so a sentry's kill can be told apart
    /// from a player's. A credited death is then watched a little longer for its ragdoll or drops,
    /// and the result is logged with the creature's health and data revision at the destroy.
    /// </para>
    /// </summary>
    internal sealed class CreatureWatch
    {
        private const float ScanEverySeconds = 1f;

        private readonly KillCredit _kills;
        private readonly SessionGateway _gateway;
        private readonly IAliveLog _log;

        // Tracked prefabs by the hash their ZDOs are keyed with, and the biomes each one spawns in.
        private readonly Dictionary<int, string> _prefabs = new Dictionary<int, string>();
        private readonly Dictionary<string, int> _spawnBiomes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private global::ZDOMan _hooked;
        private float _nextScan;
        private bool _saidReady;
        private int _learned = -1;

        private readonly Dictionary<string, (global::ZDOID Uid, CreatureSighting Sighting)> _live =
            new Dictionary<string, (global::ZDOID, CreatureSighting)>(StringComparer.Ordinal);
        private readonly HashSet<string> _seenThisScan = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<global::ZDO> _near = new List<global::ZDO>();
        private readonly List<global::ZDO> _distant = new List<global::ZDO>();
        private readonly List<PlayerAt> _players = new List<PlayerAt>();

        /// <summary>Destroys seen, with where and when, awaiting their judgement two seconds later.</summary>
        private readonly List<(CreatureSighting, global::UnityEngine.Vector3, float)> _dying = new List<(CreatureSighting, global::UnityEngine.Vector3, float)>();
        /// <summary>Judged deaths, waiting for a ragdoll or drops to show up near where the creature died.</summary>
        private readonly List<PendingDeath> _pending = new List<PendingDeath>();
        /// <summary>Each creature's own ragdoll prefabs and drop prefabs, keyed by the creature's prefab name.</summary>
        private readonly Dictionary<string, (HashSet<int> Ragdolls, HashSet<int> Drops)> _signs = new Dictionary<string, (HashSet<int>, HashSet<int>)>(StringComparer.Ordinal);
        /// <summary>Objects this scan saw, for <see cref="PendingDeath"/> to look among.</summary>
        private readonly List<global::ZDO> _scanned = new List<global::ZDO>();

        /// <summary>A judged death, with where and when it was destroyed and the verdict it got.</summary>
        private sealed class PendingDeath
        {
            internal PendingDeath(CreatureSighting last, global::UnityEngine.Vector3 at, float since, string verdict)
            {
                Last = last;
                At = at;
                Since = since;
                Verdict = verdict;
            }

            internal CreatureSighting Last { get; }
            internal global::UnityEngine.Vector3 At { get; }
            internal float Since { get; }
            internal string Verdict { get; }
        }

        /// <summary>
        /// Asks whether a sentry killed the creature with the given id, so a creature it killed is
        /// credited to no player.
        /// </summary>
        internal Func<string, bool> SentryKilled { get; set; }

        internal CreatureWatch(KillCredit kills, SessionGateway gateway, IAliveLog log)
        {
            _kills = kills;
            _gateway = gateway;
            _log = log;
            // The predicate reads _prefabs at call time, so it follows every relearn.
            HitWatch.Use(kills, gateway, log, hash => _prefabs.ContainsKey(hash));
        }

        internal void Update(float now)
        {
            // Judging and sign-watching run on every Update call, ahead of the once-a-second
            // throttle, so their delays are not rounded up to whole scans.
            if (_dying.Count > 0) Judge(now);
            if (_pending.Count > 0) LookForSigns(now);
            if (now < _nextScan) return;
            _nextScan = now + ScanEverySeconds;
            if (global::ZNet.instance == null || global::ZDOMan.instance == null || global::ZNetScene.instance == null) return;
            // With nothing tracked, there is no hook and no scan.
            if (_kills.TrackedPrefabs.Count == 0) return;
            Hook();
            Scan();
        }

        internal void Stop()
        {
            if (_hooked != null) _hooked.m_onZDODestroyed -= OnDestroyed;
            _hooked = null;
            HitWatch.Stop();
            TameWatch.Stop();
        }

        private void Hook()
        {
            global::ZDOMan instance = global::ZDOMan.instance;
            if (_hooked == instance)
            {
                // With the same ZDOMan, the prefabs are relearned only when the tracked list's
                // version has moved.
                if (_learned != _kills.TrackedVersion) Learn();
                return;
            }
            // A new ZDOMan means the old subscription is dropped, so the handler is never attached
            // to two managers, and the bosses are read again.
            if (_hooked != null) _hooked.m_onZDODestroyed -= OnDestroyed;
            instance.m_onZDODestroyed += OnDestroyed;
            _hooked = instance;
            _kills.BossPrefabs = Bosses();
            Learn();
        }

        /// <summary>
        /// Which bosses set a global key when they die, read from the prefabs themselves, keyed by that
        /// key. Read once, when the server has its prefabs; if they cannot be read, the known ones are used.
        /// </summary>
        private Dictionary<string, string> Bosses()
        {
            Dictionary<string, string> byMarker = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (global::UnityEngine.GameObject prefab in global::ZNetScene.instance.m_prefabs)
                {
                    global::Character creature = prefab == null ? null : prefab.GetComponent<global::Character>();
                    if (creature == null || !creature.m_boss || string.IsNullOrEmpty(creature.m_defeatSetGlobalKey)) continue;
                    // If two bosses set the same key, the later prefab in the list wins, and keys
                    // match case-insensitively.
                    byMarker[creature.m_defeatSetGlobalKey] = prefab.name;
                }
            }
            catch (Exception ex)
            {
                // Whatever was collected before the failure is still returned.
                _log.Warning("ALIVE kills: could not read the game's bosses; the known ones are used: " + ex.Message);
            }
            return byMarker;
        }

        /// <summary>
        /// Maps each tracked prefab name to the hash its ZDOs are keyed with, once the server has its
        /// prefabs. Asked again whenever the tracked list changes, so a quest that arrives after the
        /// server is up is not held back.
        /// </summary>
        private void Learn()
        {
            _learned = _kills.TrackedVersion;
            _prefabs.Clear();
            foreach (string name in _kills.TrackedPrefabs)
            {
                global::UnityEngine.GameObject prefab = global::ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    _log.Warning("ALIVE kills: a quest asks for '" + name + "', which is not a creature this game has. Nothing can credit it.");
                    continue;
                }
                // The stored name is the game's own prefab name, not the quest's spelling, and
                // names that resolve to one prefab share a single entry.
                _prefabs[global::ZNetScene.instance.GetPrefabHash(prefab)] = prefab.name;
            }
            ReadSpawnBiomes();
            _learned = _kills.TrackedVersion;
            // The ready line is logged only once, on the first learn, and not on each relearn.
            if (_saidReady) return;
            _saidReady = true;
            _log.Info("ALIVE kills: watching " + _prefabs.Count + " creature type(s) near players; spawn biomes known for " + _spawnBiomes.Count + ".");
        }

        /// <summary>
        /// Which biomes each watched prefab spawns in, read from the spawn table under
        /// <c>ZoneSystem.m_zoneCtrlPrefab</c>. A build whose spawn table cannot be reached says so and
        /// the biome check is left off.
        /// </summary>
        private void ReadSpawnBiomes()
        {
            _spawnBiomes.Clear();
            try
            {
                global::UnityEngine.GameObject zonePrefab = global::ZoneSystem.instance?.m_zoneCtrlPrefab;
                global::SpawnSystem spawns = zonePrefab == null ? null : zonePrefab.GetComponent<global::SpawnSystem>();
                if (spawns == null)
                {
                    _log.Info("ALIVE kills: this build does not expose its spawn tables, so the biome check is off.");
                    return;
                }
                foreach (global::SpawnSystemList list in spawns.m_spawnLists)
                {
                    if (list == null) continue;
                    foreach (global::SpawnSystem.SpawnData rule in list.m_spawners)
                    {
                        if (rule?.m_prefab == null || !rule.m_enabled) continue;
                        string prefab = rule.m_prefab.name;
                        if (!_kills.Tracks(prefab)) continue;
                        // An absent prefab reads as 0, and the biome flags of every enabled rule
                        // are ORed, so rules for biomes 1 and 8 give 9.
                        _spawnBiomes.TryGetValue(prefab, out int biomes);
                        _spawnBiomes[prefab] = biomes | (int)rule.m_biome;
                    }
                }
            }
            catch (Exception ex)
            {
                // A table that failed partway is cleared, so it is never taken as complete; with
                // no entry, Report passes no spawn biomes.
                _spawnBiomes.Clear();
                _log.Warning("ALIVE kills: could not read the spawn tables, so the biome check is off: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks at every object within each ready peer's simulation distance. A tracked creature that
        /// was not seen this scan and whose ZDO no longer exists went without its destroy being seen,
        /// and is reported as such.
        /// </summary>
        private void Scan()
        {
            Players();
            _seenThisScan.Clear();
            _scanned.Clear();
            foreach (global::ZNetPeer peer in global::ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                _near.Clear();
                _distant.Clear();
                global::ZDOMan.instance.FindSectorObjects(global::ZoneSystem.GetZone(Position(peer)), peer.m_simulationDistance, _near, _distant);
                foreach (global::ZDO zdo in _near) Look(zdo);
                // Objects are kept only while a death awaits its signs. Peers in range of each
                // other add the same object twice, which is harmless because the checks only OR
                // flags together.
                if (_pending.Count > 0) _scanned.AddRange(_near);
            }
            // The loop walks a copy because entries are removed from _live inside it.
            foreach (KeyValuePair<string, (global::ZDOID Uid, CreatureSighting Sighting)> tracked in new List<KeyValuePair<string, (global::ZDOID, CreatureSighting)>>(_live))
            {
                if (_seenThisScan.Contains(tracked.Key)) continue;
                // A creature that was not seen but still exists, for instance out of every
                // player's range, stays tracked; only one whose ZDO is gone is reported.
                if (global::ZDOMan.instance.GetZDO(tracked.Value.Uid) != null) continue;
                _live.Remove(tracked.Key);
                // A missed destroy is judged at once, with no sentry check and no sign watch.
                Report(tracked.Value.Sighting, "missed the event");
            }
            _kills.Sweep();
        }

        private void Look(global::ZDO zdo)
        {
            if (zdo == null || !_prefabs.TryGetValue(zdo.GetPrefab(), out string name)) return;
            // A ZDO carrying a non-empty "alive_creature" value is never tracked.
            if (zdo.GetString("alive_creature", string.Empty).Length > 0) return;
            CreatureSighting sighting = Sight(zdo, name, Traits(zdo, _kills.WantsPov, _log));
            // A later sighting of the same id replaces the earlier one.
            _live[sighting.Uid] = (zdo.m_uid, sighting);
            _seenThisScan.Add(sighting.Uid);
            _kills.See(sighting, Nearest(sighting));
        }

        /// <summary>How close the nearest player was, or nothing when no player is known.</summary>
        private double? Nearest(CreatureSighting sighting)
        {
            double? nearest = null;
            foreach (PlayerAt p in _players)
            {
                // The distance is in three dimensions: offsets of 3, 0 and 4 give 5.
                double dx = p.X - sighting.X, dy = p.Y - sighting.Y, dz = p.Z - sighting.Z;
                double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (!nearest.HasValue || dist < nearest.Value) nearest = dist;
            }
            return nearest;
        }

        /// <summary>
        /// Called from inside the game's own ZDO handling, so nothing may escape it: anything that did
        /// would unwind the game's code behind it.
        /// </summary>
        private void OnDestroyed(global::ZDO zdo)
        {
            try
            {
                if (zdo == null || !_prefabs.TryGetValue(zdo.GetPrefab(), out string name)) return;
                // This is the same exclusion Look applies, so a creature never tracked is never
                // judged either.
                if (zdo.GetString("alive_creature", string.Empty).Length > 0) return;
                // The destroy path asks for level only and never reads the loaded instance's
                // traits.
                CreatureSighting gone = Sight(zdo, name, Traits(zdo, false, _log));
                // Removing it here keeps the next scan from reporting it a second time as a missed
                // event.
                _live.Remove(gone.Uid);
                HitWatch.Gone(gone.Uid, zdo.GetOwner());
                // The time is taken from realtimeSinceStartup, while Judge and LookForSigns
                // compare it with the value passed to Update, so Update must be given that same
                // clock or every delay is off.
                _dying.Add((gone, zdo.GetPosition(), Time.realtimeSinceStartup));
            }
            catch (Exception ex)
            {
                _log.Warning("ALIVE kills: could not judge a creature's death: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits about two seconds after the destroy before judging it, so a sentry's kill is known by
        /// the time the death is credited.
        /// </summary>
        private void Judge(float now)
        {
            // Entries are removed before they are judged, so one whose judgement throws is dropped
            // rather than retried; the i-- keeps the entry that slid into this slot from being
            // skipped.
            for (int i = 0; i < _dying.Count; i++)
            {
                (CreatureSighting last, global::UnityEngine.Vector3 at, float since) = _dying[i];
                if (now - since < 2f) continue;
                _dying.RemoveAt(i);
                i--;
                try
                {
                    // Players are re-read at judgement time, so nearness is measured about two
                    // seconds after the destroy, not at it.
                    Players();
                    // A null delegate and a false answer both fall through to normal crediting.
                    if (SentryKilled?.Invoke(last.Uid) == true)
                    {
                        _kills.SentryKilled(last, _players);
                        // A sentry's kill is handed off without a log line here and gets no sign
                        // watch.
                        continue;
                    }
                    string verdict = Report(last, "destroyed");
                    // Only a death that was logged goes on to the sign watch.
                    if (verdict.Length > 0) _pending.Add(new PendingDeath(last, at, since, verdict));
                }
                catch (Exception ex)
                {
                    _log.Warning("ALIVE kills: could not judge a creature's death: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Has the kill rule judge a death, logs the verdict and returns it. A death with no player
        /// near returns an empty string and is not logged.
        /// </summary>
        private string Report(CreatureSighting last, string how)
        {
            int? caught = null;
            try
            {
                if (global::WorldGenerator.instance != null)
                {
                    // The biome is taken at the creature's last known position; with no generator,
                    // or on failure, it stays null.
                    caught = (int)global::WorldGenerator.instance.GetBiome(new global::UnityEngine.Vector3((float)last.X, (float)last.Y, (float)last.Z));
                }
            }
            catch (Exception) { caught = null; }
            int? spawnsIn = _spawnBiomes.TryGetValue(last.Prefab, out int biomes) ? biomes : (int?)null;
            KillVerdict verdict = _kills.Died(last, _players, caught, spawnsIn);
            // With no player near, the death is neither logged nor watched for signs.
            if (verdict.Near.Count == 0) return string.Empty;
            string applied;
            if (!verdict.Plausible) applied = "not credited (" + verdict.Reason + ")";
            else if (!_kills.Options.RequireHit)
            {
                applied = "credited, " + verdict.QuestsMoved + " quest step(s)" + (verdict.Reason.Length > 0 ? " (" + verdict.Reason + ")" : string.Empty);
            }
            else
            {
                HashSet<string> hurt = new HashSet<string>(verdict.Participants, StringComparer.Ordinal);
                List<string> missed = new List<string>();
                foreach (string player in verdict.Near)
                {
                    // Players who were near but do not appear among the participants are listed as
                    // not having hurt it.
                    if (!hurt.Contains(player)) missed.Add(player);
                }
                applied = "credited to " + (verdict.Participants.Count > 0 ? string.Join(", ", verdict.Participants) : "nobody who hurt it")
                    + ", " + verdict.QuestsMoved + " quest step(s)" + (verdict.Reason.Length > 0 ? " (" + verdict.Reason + ")" : string.Empty)
                    + (missed.Count > 0 ? "; " + string.Join(", ", missed) + " did not hurt it" : string.Empty)
                    + (verdict.TameOnly.Count > 0 ? "; a tame hurt it for " + string.Join(", ", verdict.TameOnly) + " (jobs only)" : string.Empty);
            }
            _log.Info("ALIVE kills: " + last.Prefab + " " + last.Uid + " " + how + " near " + string.Join(", ", verdict.Near) + ": " + applied + ".");
            return applied;
        }

        /// <summary>
        /// A creature's own ragdoll prefabs and drop prefabs, read once per creature: the prefab named
        /// after it with <c>_ragdoll</c>, the ragdolls among its <c>m_deathEffects</c>, and the prefabs
        /// its <c>CharacterDrop</c> lists.
        /// </summary>
        private (HashSet<int> Ragdolls, HashSet<int> Drops) SignsOf(string name)
        {
            // The cache is kept by name and is never cleared, so a creature whose prefab is
            // missing keeps its empty sets.
            if (_signs.TryGetValue(name, out (HashSet<int>, HashSet<int>) known)) return known;
            HashSet<int> ragdolls = new HashSet<int>();
            HashSet<int> drops = new HashSet<int>();
            global::ZNetScene scene = global::ZNetScene.instance;
            global::UnityEngine.GameObject spawned = scene.GetPrefab(name);
            global::UnityEngine.GameObject ragdoll = scene.GetPrefab(name + "_ragdoll");
            if (ragdoll != null) ragdolls.Add(scene.GetPrefabHash(ragdoll));
            global::Character body = spawned == null ? null : spawned.GetComponent<global::Character>();
            global::EffectList.EffectData[] effects = body?.m_deathEffects?.m_effectPrefabs ?? System.Array.Empty<global::EffectList.EffectData>();
            foreach (global::EffectList.EffectData effect in effects)
            {
                if (effect?.m_prefab == null) continue;
                // A ragdoll is recognised either by its component or by the name suffix.
                if (effect.m_prefab.GetComponent<global::Ragdoll>() != null || effect.m_prefab.name.EndsWith("_ragdoll", StringComparison.OrdinalIgnoreCase))
                    ragdolls.Add(scene.GetPrefabHash(effect.m_prefab));
            }
            global::CharacterDrop dropTable = spawned == null ? null : spawned.GetComponent<global::CharacterDrop>();
            List<global::CharacterDrop.Drop> named = dropTable?.m_drops ?? new List<global::CharacterDrop.Drop>();
            foreach (global::CharacterDrop.Drop drop in named) if (drop?.m_prefab != null) drops.Add(scene.GetPrefabHash(drop.m_prefab));
            _signs[name] = (ragdolls, drops);
            return (ragdolls, drops);
        }

        /// <summary>
        /// From 0.4 seconds after a judged death, looks within six metres of it for its ragdoll or drops,
        /// and logs what was found once either shows up or 2.5 seconds have passed.
        /// </summary>
        private void LookForSigns(float now)
        {
            // Walking backwards lets RemoveAt drop an entry without shifting the ones still to
            // visit.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                PendingDeath pending = _pending[i];
                if (now - pending.Since < 0.4f) continue;
                bool ragdoll = false;
                bool drop = false;
                try
                {
                    (HashSet<int> ragdolls, HashSet<int> drops) = SignsOf(pending.Last.Prefab);
                    // _scanned is refilled only once per scan, so the same objects are searched on
                    // every frame until the next scan.
                    foreach (global::ZDO found in _scanned)
                    {
                        if (found == null || global::UnityEngine.Vector3.Distance(found.GetPosition(), pending.At) > 6f) continue;
                        int hash = found.GetPrefab();
                        ragdoll |= ragdolls.Contains(hash);
                        drop |= drops.Contains(hash);
                    }
                }
                catch (Exception) { }
                // For a death judged at 10.0 with nothing found, it is still kept at 11.0 and is
                // logged as "not seen" from 12.5 on.
                if (!ragdoll && !drop && now - pending.Since < 2.5f) continue;
                _pending.RemoveAt(i);
                _log.Info("ALIVE kills: death sign for " + pending.Last.Prefab + " " + pending.Last.Uid
                    + ": health " + (pending.Last.Health < 0 ? "unknown" : pending.Last.Health.ToString("0.#", CultureInfo.InvariantCulture)) + " at the destroy, data revision " + pending.Last.Revision
                    + "; ragdoll " + (ragdoll ? "seen" : "not seen") + ", drops " + (drop ? "seen" : "not seen") + " within " + (now - pending.Since).ToString("0.0", CultureInfo.InvariantCulture) + " s"
                    + "; it was " + pending.Verdict + ".");
            }
        }

        /// <summary>Each ready peer's platform id and where it is, read once per scan so the rule works from a snapshot rather than the game mid-update.</summary>
        private void Players() => Players(_gateway, _players);

        /// <summary>Where each ready player stands, into players.</summary>
        internal static void Players(SessionGateway gateway, List<PlayerAt> players)
        {
            players.Clear();
            foreach (global::ZNetPeer peer in global::ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                string owner = gateway.PlatformIdOf(peer.m_uid);
                // A peer with no platform id never counts as a player near a death.
                if (string.IsNullOrEmpty(owner)) continue;
                global::UnityEngine.Vector3 at = Position(peer);
                players.Add(new PlayerAt(owner, at.x, at.y, at.z));
            }
        }

        internal static global::UnityEngine.Vector3 Position(global::ZNetPeer peer)
        {
            global::ZDO body = peer.m_characterID.IsNone() ? null : global::ZDOMan.instance.GetZDO(peer.m_characterID);
            // The character's own position is preferred, and the peer's reference position is used
            // when there is no character ZDO.
            return body?.GetPosition() ?? peer.GetRefPos();
        }

        /// <summary>
        /// What a creature's ZDO tells about it: its id, position, health (or -1 when unknown) and data
        /// revision, with the prefab name it was tracked under and its traits.
        /// </summary>
        private static CreatureSighting Sight(global::ZDO zdo, string name, CreatureTraits traits)
        {
            global::UnityEngine.Vector3 at = zdo.GetPosition();
            return new CreatureSighting(zdo.m_uid.ToString(), name,
                at.x, at.y, at.z,
                zdo.GetFloat(global::ZDOVars.s_health, -1f), zdo.DataRevision, traits);
        }

        /// <summary>
        /// A creature's level, and where asked for and readable, the rarity, modifiers and boss flag
        /// its loaded instance shows. A creature whose instance cannot be read is given its level alone.
        /// </summary>
        internal static CreatureTraits Traits(global::ZDO zdo, bool askPov, IAliveLog log)
        {
            // The level is never below 1, even when the stored value is 0 or negative.
            int level = Math.Max(1, zdo.GetInt(global::ZDOVars.s_level, 1));
            // Without a request, a creature reader, or a scene, only the level is given.
            if (!askPov || !PovLink.ReadsCreatures || global::ZNetScene.instance == null) return new CreatureTraits { Level = level };
            global::ZNetView view = global::ZNetScene.instance.FindInstance(zdo);
            global::Character creature = view == null ? null : view.GetComponent<global::Character>();
            if (creature == null || !PovLink.Read(creature, out int rarity, out System.Collections.Generic.IReadOnlyList<string> modifiers, out bool boss, log)) return new CreatureTraits { Level = level };
            return new CreatureTraits { Level = level, PovRead = true, Rarity = rarity, Modifiers = modifiers, PovBoss = boss };
        }
    }
}
