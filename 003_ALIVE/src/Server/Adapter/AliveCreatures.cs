using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Creatures;
using ALIVE.Core.Storage;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using UnityEngine;

namespace ALIVE.Server.Adapter
{
    /// <summary>
    /// ALIVE's creatures as objects of the game's world: spawning them,
    /// finding them, and judging how each one left the world - killed
    /// (hit, or leaving a ragdoll or drops), killed by a sentry, or gone.
    /// Also keeps the altar stands and their tills in the world.
    /// </summary>
    internal sealed class AliveCreatures : ICreatureWorld, IGamePrefabs
    {
        /// <summary>
        /// How often the adapter looks after the world: the creatures,
        /// the traits, the catalogue's tick.
        /// </summary>
        private const float TickEverySeconds = 1f;

        /// <summary>
        /// How often the altars are checked against the registry when
        /// nothing has marked them as changed.
        /// </summary>
        private const float AltarsEverySeconds = 5f;

        /// <summary>
        /// How long after a creature vanished that was not hit its
        /// ragdoll or drops are looked for before it is taken as gone.
        /// </summary>
        private const float SignSeconds = 2.5f;

        private readonly ServerHost _host;
        private readonly SessionGateway _gateway;
        private readonly IAliveLog _log;
        private ZDOMan _hooked;
        private ZDOMan _altarWorld;
        private float _nextTick;
        private float _nextAltars;
        private bool _started;
        private bool? _cllc;
        private bool _saidFailed;
        private float _nextCllcLook;
        private readonly HashSet<string> _removing = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<long, ZDOID> _altars = new Dictionary<long, ZDOID>();
        private readonly Dictionary<long, ZDOID> _altarTills = new Dictionary<long, ZDOID>();
        private readonly List<PendingDeath> _pending = new List<PendingDeath>();
        private readonly Dictionary<string, (HashSet<int> Ragdoll, HashSet<int> Drop)> _signs =
            new Dictionary<string, (HashSet<int> Ragdoll, HashSet<int> Drop)>(StringComparer.Ordinal);
        private readonly List<ZDO> _near = new List<ZDO>();
        private readonly Dictionary<string, CreatureTraits> _traits = new Dictionary<string, CreatureTraits>(StringComparer.Ordinal);
        private bool _altarsDirty = true;
        private IReadOnlyList<string> _cllcOff = Array.Empty<string>();

        internal AliveCreatures(ServerHost host, SessionGateway gateway, IAliveLog log)
        {
            _host = host;
            _gateway = gateway;
            _log = log;

            // a change to the creatures asks for the altars to be looked at again
            _host.Creatures.Changed += OnChanged;
        }

        /// <summary>
        /// True once the game's world is up and this process is the server.
        /// </summary>
        public bool Ready => ZNet.instance != null
                             && ZDOMan.instance != null && ZNetScene.instance != null
                             && ZoneSystem.instance != null && EnvMan.instance != null
                             && ZNet.instance.IsServer();

        /// <summary>Whether Creature Level & Loot Control is loaded; looked up once.</summary>
        public bool Cllc
        {
            get
            {
                if (!_cllc.HasValue) _cllc = FindCllc();
                return _cllc.Value;
            }
        }

        /// <summary>The parts of Creature Level & Loot Control switched off in its settings.</summary>
        public IReadOnlyList<string> CllcOff => _cllcOff;

        internal void Update(float now)
        {
            // Pending deaths are looked at on every update, ahead of the once-a-second gate and
            // even when the world is not Ready, so each one is settled close to its 2 s and
            // SignSeconds marks.
            if (_pending.Count > 0) LookForSigns(now);
            if (now < _nextTick || !Ready) return;
            _nextTick = now + TickEverySeconds;

            try
            {
                Hook();
                // _started is set before Reload because HasCreature and HasPrefab answer null
                // while it is false, and the reload checks content against them. Game is set first
                // for the same reason, and Start comes only after the content and the mod's
                // switches are known.
                if (!_started)
                {
                    _started = true;
                    _host.Content.Game = this;
                    _host.Content.Reload();
                    _host.Creatures.ContentChanged();
                    LookAtCllc(now, true);
                    _log.Info("ALIVE creatures: the game's prefabs are known; content checked against them. Creature Level & Loot Control "
                              + (Cllc
                                  ? "is on this server: creatures carry its values as written (" + CllcParts() + ")."
                                  : "is not on this server; creatures' settings for it are skipped."));
                    _host.Creatures.Start();
                }

                LookAtCllc(now, false);
                Missing();
                ReadTraits();
                _host.Creatures.Tick();

                // The altars are looked at once something marks them changed, and otherwise every
                // AltarsEverySeconds.
                if (_altarsDirty || now >= _nextAltars)
                {
                    _nextAltars = now + AltarsEverySeconds;
                    _altarsDirty = false;
                    Altars();
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged. Later ones just end that tick.
                if (_saidFailed) return;
                _saidFailed = true;
                _log.Failure("ALIVE creatures: could not look after the creatures; they may not spawn or be credited until the next restart.", e);
            }
        }

        internal void Stop()
        {
            _host.Creatures.Changed -= OnChanged;
            if (_hooked != null) _hooked.m_onZDODestroyed -= OnDestroyed;
            _hooked = null;
        }

        /// <summary>The till object standing by an altar placement, if there is one.</summary>
        internal ZDOID? TillOf(long placementId)
        {
            if (!_altarTills.TryGetValue(placementId, out var till)) return null;
            return till;
        }

        private void OnChanged(object sender, EventArgs e)
        {
            _altarsDirty = true;
        }

        /// <summary>
        /// Has the game a creature prefab of this name? Unknown (null)
        /// until the world is up and the first update has run.
        /// </summary>
        public bool? HasCreature(string prefab)
        {
            var scene_object = ZNetScene.instance;
            // The answer stays null until the first update has run, even when the scene exists.
            if (scene_object == null || !_started) return null;

            var prefab_object = scene_object.GetPrefab(prefab);
            return prefab_object != null && prefab_object.GetComponent<Character>() != null;
        }

        /// <summary>
        /// Has the game a prefab or an item of this name? Unknown (null)
        /// until the world is up and the first update has run.
        /// </summary>
        public bool? HasPrefab(string prefab)
        {
            var scene_object = ZNetScene.instance;
            if (scene_object == null || !_started) return null;

            return scene_object.GetPrefab(prefab) != null
                   // an item is in the object list rather than the scene list
                   || (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null);
        }

        /// <summary>
        /// Make one creature out of the game's own creature prefab:
        /// position, rotation, then the prefab, the type and the draw
        /// distance. Persistent, so it stays in the world until removed.
        /// Slightly above the asked height, and owned by the player
        /// nearest the spawn.
        /// </summary>
        public string Spawn(CreatureSpawn spawn, out string refusal)
        {
            refusal = string.Empty;
            var scene = ZNetScene.instance;
            var man = ZDOMan.instance;
            if (scene == null || man == null) { refusal = "the world is not ready"; return null; }

            var prefab = scene.GetPrefab(spawn.Prefab);
            var character = prefab?.GetComponent<Character>();
            var view = prefab?.GetComponent<ZNetView>();
            if (prefab == null || character == null || view == null)
            {
                refusal = "this server's game has no creature '" + spawn.Prefab + "'";
                return null;
            }

            var prefab_hash = scene.GetPrefabHash(prefab);
            // The creature is placed 0.3 above the asked height.
            var at = new Vector3((float)spawn.X, (float)spawn.Y + 0.3f, (float)spawn.Z);
            var zdo = man.CreateNewZDO(at, prefab_hash);
            zdo.SetPrefab(prefab_hash);
            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            // Only the facing is used, as a turn about the vertical axis.
            zdo.SetRotation(Quaternion.Euler(0f, (float)spawn.Facing, 0f));
            zdo.Set("alive_creature", spawn.Tag);
            zdo.Set("alive_spawn", spawn.Source);
            // The name it was made under is stored on the object and reported later as FirstUid
            // beside its current name.
            zdo.Set("alive_cr_uid", Name(zdo.m_uid));

            if (spawn.Creature != null)
                Write(zdo, spawn.Creature, character.GetType().Name, spawn.CllcPresent);

            // owner: the player nearest the creature, so it is simulated
            // where somebody is. Nobody near is still fine.
            var near = NearestPeer(at, 128f);
            // With nobody within 128 m the creature keeps no owner set here.
            if (near != null) zdo.SetOwner(near.m_uid);

            man.ForceSendZDO(zdo.m_uid);
            return Name(zdo.m_uid);
        }

        /// <summary>
        /// Writes the catalogue's definition onto the creature: its level,
        /// its name and boss flag as the character's own fields (keyed by
        /// the character's type name, e.g. "Wolf.m_name"), its health per
        /// level, and ALIVE's own values for damage, scale, resistances,
        /// faction, temper, drops, colours and elite changes.
        /// </summary>
        private static void Write(ZDO zdo, CreatureDefinition def, string type, bool cllc)
        {
            // Level 1 is not written.
            if (def.Level > 1) zdo.Set(ZDOVars.s_level, def.Level);
            zdo.Set("HasFields", true);
            zdo.Set("HasFields" + type, true);
            zdo.Set(type + ".m_name", def.Envelope.DisplayName);
            zdo.Set(type + ".m_boss", def.Boss);
            zdo.Set(type + ".m_defeatSetGlobalKey", string.Empty);
            // Only non-bosses have their boss event cleared. A boss keeps the prefab's own.
            if (!def.Boss) zdo.Set(type + ".m_bossEvent", string.Empty);

            // the game scales health by the level, so it is written per level
            if (def.Health.HasValue)
                zdo.Set(type + ".m_health", (float)(def.Health.Value / Math.Max(1, def.Level)));
            zdo.Set(ZDOVars.s_despawnInDay, false);

            // A value within 0.0001 of 1 is not written, so a creature at the default carries no
            // key.
            if (Math.Abs(def.Damage - 1.0) > 0.0001) zdo.Set("alive_cr_damage", (float)def.Damage);
            if (Math.Abs(def.Scale - 1.0) > 0.0001) zdo.Set("alive_cr_scale", (float)def.Scale);
            if (def.Resistances.Count > 0)
                zdo.Set("alive_cr_resist", string.Join(",", def.Resistances.Select(r => r.Key + "=" + r.Value)));
            if (def.Faction != null) zdo.Set("alive_cr_faction", def.Faction);
            if (def.Temper == "passive") zdo.Set("alive_cr_passive", 1);
            // Only the words "passive" and "instead", matched exactly, set these flags.
            if (def.Drops == "instead") zdo.Set("alive_cr_nodrops", 1);
            var colours = def.Colors;
            if (colours != null && colours.Any) zdo.Set("alive_cr_colors", colours.ToKey());
            if (!def.EliteMayChange) zdo.Set("alive_cr_noelite", 1);

            if (cllc) WriteCllc(zdo, def);
        }

        /// <summary>
        /// The Creature Level & Loot Control values the catalogue asks
        /// for, as the mod's numbers. With "letCllcAdd", a value the
        /// catalogue leaves empty is not written, so the mod may pick one.
        /// </summary>
        private static void WriteCllc(ZDO zdo, CreatureDefinition def)
        {
            var cllc = def.Cllc;
            var let = cllc?.LetCllcAdd ?? false;
            // Bosses take their number from the affix list and others from the extra-effect list,
            // and both go to the same "CL&LC effect" key.
            var boss_affix = def.Boss ? Index(CreatureDefinition.BossAffixes, cllc?.BossAffix)
                                      : Index(CreatureDefinition.ExtraEffects, cllc?.ExtraEffect);
            var infusion = Index(CreatureDefinition.Infusions, cllc?.Infusion);

            // With LetCllcAdd false, zero is written as well, so the creature is held to no
            // effect. With it true, zero is left unwritten and the mod may pick one.
            if (boss_affix > 0 || !let) zdo.Set("CL&LC effect", boss_affix);
            if (infusion > 0 || !let) zdo.Set("CL&LC infusion", infusion);
        }

        /// <summary>
        /// A word's place in a list as the mod's number: zero is none,
        /// anything else is one more than its index. A word not on the
        /// list is none.
        /// </summary>
        private static int Index(IReadOnlyList<string> words, string word)
        {
            if (word == null) return 0;
            // The second word on the list gives 2 and the first gives 1. The match is ordinal, so
            // case must agree.
            for (var i = 0; i < words.Count; i++)
                if (string.Equals(words[i], word, StringComparison.Ordinal)) return i + 1;
            return 0;
        }

        /// <summary>
        /// Every creature of ALIVE's that is in the world.
        ///
        /// Searched by every catalogue prefab as well as by the prefab of
        /// every creature being accounted for, so a creature whose entry
        /// left the catalogue while it was in the world is still found.
        /// A creature found under two prefabs is listed once.
        /// </summary>
        public IReadOnlyList<CreatureObject> Objects()
        {
            var found = new List<CreatureObject>();
            var man = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (man == null || scene == null) return found;

            var prefabs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var def in _host.Creatures.Creatures()) prefabs.Add(def.Base); // catalogue
            foreach (var done in _host.Store.AliveCreatures())                      // everything accounted for
                prefabs.Add(_host.Creatures.Creature(done.CreatureId)?.Base ?? done.CreatureId);

            var near = new List<ZDO>();
            foreach (var prefab in prefabs)
            {
                // A name the scene does not know is skipped.
                if (string.IsNullOrEmpty(prefab) || scene.GetPrefab(prefab) == null) continue;
                var resume = 0;
                // The iterative search is repeated until it reports done. Results pile up in one
                // list across prefabs, which is why duplicates are dropped below.
                while (!man.GetAllZDOsWithPrefabIterative(prefab, near, ref resume)) { }
            }

            var seen = new HashSet<ZDOID>();
            foreach (var zdo in near)
            {
                // The same object can come back under two prefabs. Only its first appearance is
                // listed.
                if (zdo == null || !seen.Add(zdo.m_uid)) continue;
                var tag = zdo.GetString("alive_creature", string.Empty);
                if (tag.Length == 0) continue;
                var at = zdo.GetPosition();
                found.Add(new CreatureObject
                {
                    Uid = Name(zdo.m_uid), FirstUid = zdo.GetString("alive_cr_uid", string.Empty), Tag = tag,
                    X = at.x, Y = at.y, Z = at.z
                });
            }
            return found;
        }

        public void Remove(string uid)
        {
            var man = ZDOMan.instance;
            if (man == null || !TryId(uid, out var id)) return;
            var zdo = man.GetZDO(id);
            if (zdo == null) return;

            // The name is marked before the object is destroyed, so OnDestroyed finds it and does
            // not treat this removal as a death.
            _removing.Add(uid);
            zdo.SetOwner(ZNet.GetUID());
            man.DestroyZDO(zdo);
        }

        public bool TryWhere(string uid, out double x, out double y, out double z)
        {
            x = y = z = 0;
            var man = ZDOMan.instance;
            if (man == null || !TryId(uid, out var id)) return false;
            var zdo = man.GetZDO(id);
            if (zdo == null) return false;
            var at = zdo.GetPosition();
            x = at.x; y = at.y; z = at.z;
            return true;
        }

        public IReadOnlyList<PlayerAt> Players()
        {
            var found = new List<PlayerAt>();
            var net = ZNet.instance;
            if (net == null) return found;

            foreach (var peer in net.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                var id = _gateway.PlatformIdOf(peer.m_uid);
                if (string.IsNullOrEmpty(id)) continue;
                var at = Position(peer);
                found.Add(new PlayerAt(id, at.x, at.y, at.z));
            }
            return found;
        }

        public bool NearbyClientsReady(double x, double y, double z, double metres)
        {
            var net = ZNet.instance;
            if (net == null) return false;
            var at = new Vector3((float)x, (float)y, (float)z);
            foreach (var peer in net.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                if (Vector3.Distance(Position(peer), at) > metres) continue;
                var id = _gateway.PlatformIdOf(peer.m_uid);
                // Any ready player in range whose id is unknown or whose client is older than
                // CreatureClient makes this false. With no ready player in range it is true.
                if (string.IsNullOrEmpty(id) || !_gateway.ClientAtLeast(id, CreatureClient)) return false;
            }
            return true;
        }

        public void SetWorldKey(string key)
        {
            var zones = ZoneSystem.instance;
            // An empty key is ignored.
            if (zones == null || string.IsNullOrEmpty(key)) return;
            zones.SetGlobalKey(key);
            _log.Info("ALIVE creatures: world key '" + key + "' set.");
        }

        public bool? IsDay()
        {
            return EnvMan.instance == null ? null : (bool?)EnvMan.IsDay();
        }

        /// <summary>Listens for destroyed objects on the current world, once per world.</summary>
        private void Hook()
        {
            var man = ZDOMan.instance;
            // The same world is hooked only once. A new ZDOMan takes the handler away from the old
            // one.
            if (ReferenceEquals(_hooked, man)) return;
            if (_hooked != null) _hooked.m_onZDODestroyed -= OnDestroyed;
            man.m_onZDODestroyed += OnDestroyed;
            _hooked = man;
        }

        /// <summary>
        /// One of ALIVE's creatures left the world. A removal of its own
        /// and a creature already answered for are ignored; anything else
        /// is held as a pending death until its signs are looked for.
        /// </summary>
        private void OnDestroyed(ZDO zdo)
        {
            try
            {
                if (zdo == null) return;
                var uid = zdo.GetString("alive_creature", string.Empty);
                if (uid.Length == 0) return; // not one of ours

                var name = Name(zdo.m_uid);
                // Remove also clears the mark, so each mark excuses only one destroyed callback.
                if (_removing.Remove(name)) return;            // a removal of its own
                if (!_host.Creatures.IsAlive(name)) return;    // already answered

                HitWatch.Gone(name, zdo.GetOwner());

                var at = zdo.GetPosition();
                var health = zdo.GetFloat(ZDOVars.s_health, -1f);

                // a creature below its full health had been hit; no
                // health saved at all is not taken as a hit
                var maxHealth = zdo.GetFloat(ZDOVars.s_maxHealth, -1f);
                // A creature counts as hurt when its saved health is below its maximum by more
                // than 0.01, or when no maximum was saved. Health 80 of 100 is hurt, 100 of 100 is
                // not, and no saved health (-1) is never hurt.
                var hurt = health >= 0f && (maxHealth < 0f || health < maxHealth - 0.01f);
                var prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.name ?? string.Empty;

                // its traits as read now, after any read before
                var traits = CreatureWatch.Traits(zdo, false, _log);
                // The traits read at going are combined with those read while it lived, earlier
                // reads first.
                if (_traits.TryGetValue(name, out var before_this)) traits = before_this.Then(traits);

                _pending.Add(new PendingDeath(name, prefab, at, Time.realtimeSinceStartup, health)
                {
                    Hurt = hurt, Traits = traits
                });
            }
            catch (Exception e)
            {
                _log.Warning("ALIVE creatures: could not judge a creature's going: " + e.Message);
            }
        }

        /// <summary>
        /// Resolves the pending deaths. A sentry's kill goes to the
        /// sentry; a creature that had been hit died; any other is
        /// looked for: its ragdoll or its drops near where it was mean
        /// it died, nothing there by the end means it is gone.
        /// </summary>
        private void LookForSigns(float now)
        {
            // The list is walked backwards so RemoveAt does not shift entries still to be visited.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var pending = _pending[i];
                if (now - pending.Since < 2f) continue; // not yet: the death animation

                // The sentry is asked before the hurt check, so a creature a sentry hit is
                // credited to the sentry, not as a plain death.
                if (_host.SentryKills?.Killed(pending.Uid) == true) { _pending.RemoveAt(i); _host.Creatures.KilledBySentry(pending.Uid, (double)pending.At.x, pending.At.y, pending.At.z); continue; }

                if (pending.Hurt) { _pending.RemoveAt(i); _traits.Remove(pending.Uid); _host.Creatures.Died(pending.Uid, (double)pending.At.x, pending.At.y, pending.At.z, pending.Traits); continue; }
                var found = false;
                try
                {
                    var sign = SignsOf(pending.Prefab);
                    var man = ZDOMan.instance;
                    // the ragdoll or a drop within a few metres of where it was
                    var peer = NearestPeer(pending.At, 1000f);
                    if (peer != null && man != null)
                    {
                        _near.Clear();
                        man.FindSectorObjects(ZoneSystem.GetZone(pending.At), peer.m_simulationDistance, _near, null);
                        foreach (var other in _near)
                        {
                            // Only objects within 6 m of where the creature was count as its
                            // ragdoll or drops.
                            if (other == null || Vector3.Distance(other.GetPosition(), pending.At) > 6f) continue;
                            var prefab = other.GetPrefab();
                            if (sign.Ragdoll.Contains(prefab) || sign.Drop.Contains(prefab)) { found = true; break; }
                        }
                    }
                }
                catch (Exception) { /* looked for again on the next update */ }

                // Nothing is decided before 2 s, and a creature with no sign found is held until
                // SignSeconds. With Since at 10.0, a sign seen at 12.1 means it died, while
                // nothing seen by 12.5 means it is gone.
                if (found == false && now - pending.Since < SignSeconds) continue;

                _pending.RemoveAt(i);
                _traits.Remove(pending.Uid);
                if (found) _host.Creatures.Died(pending.Uid, (double)pending.At.x, (double)pending.At.y, (double)pending.At.z, pending.Traits);
                else _host.Creatures.Gone(pending.Uid, "no ragdoll or drops where it was, health "
                    + (pending.Health < 0 ? "full" : pending.Health.ToString("0.#", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// A creature the server is accounting for but the world no
        /// longer holds, and whose going is not being judged, is
        /// reported as gone.
        /// </summary>
        private void Missing()
        {
            var man = ZDOMan.instance;
            if (man == null) return;
            foreach (var done in _host.Store.AliveCreatures())
            {
                if (!TryId(done.Uid, out var id)) continue;
                if (man.GetZDO(id) != null) continue;
                // A creature whose going is already pending is left to the sign check, so it is
                // never reported twice.
                if (_pending.Any(p => p.Uid == done.Uid)) continue; // sign check will decide this one
                _host.Creatures.Gone(done.Uid, "no longer in the world");
            }
        }

        /// <summary>
        /// Reads the traits of every creature accounted for that is in
        /// the world, while the kills want them; otherwise keeps none.
        /// </summary>
        private void ReadTraits()
        {
            var man = ZDOMan.instance;
            // Traits are only kept while the kills want them and the link reads creatures;
            // otherwise any held ones are dropped.
            if (man == null || !_host.Kills.WantsPov || !ALIVE.Client.PovLink.ReadsCreatures)
            {
                if (_traits.Count > 0) _traits.Clear();
                return;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var done in _host.Store.AliveCreatures())
            {
                if (!TryId(done.Uid, out var id)) continue;
                var zdo = man.GetZDO(id);
                if (zdo == null) continue;
                seen.Add(done.Uid);
                var read = CreatureWatch.Traits(zdo, true, _log);
                _traits[done.Uid] = _traits.TryGetValue(done.Uid, out var before) ? before.Then(read) : read;
            }
            // ToList takes the keys first, since the dictionary is changed while they are walked.
            // Traits of pending deaths are kept for their credit.
            foreach (var gone in _traits.Keys.Where(k => !seen.Contains(k) && !_pending.Any(p => p.Uid == k)).ToList())
                _traits.Remove(gone); // left the world without a going
        }

        /// <summary>
        /// The ragdoll prefab(s) a creature's death leaves, and the
        /// prefab(s) of what it drops, as hashes - read from the game's
        /// own objects and memoised.
        ///
        /// The ragdoll is the prefab named after the creature with
        /// "_ragdoll", and any of its death effects that is a ragdoll:
        /// one with the Ragdoll component or whose name ends in
        /// "_ragdoll". Other death effects are not signs.
        ///
        /// The drops come from the character's drop table.
        /// </summary>
        private (HashSet<int> Ragdoll, HashSet<int> Drop) SignsOf(string name)
        {
            // Results are memoised per name, empty sets included, so a prefab with no signs is not
            // looked up again.
            if (_signs.TryGetValue(name, out var known)) return known;

            var ragdoll = new HashSet<int>();
            var drop = new HashSet<int>();
            var scene = ZNetScene.instance;

            var prefab = scene.GetPrefab(name);

            var made = scene.GetPrefab(name + "_ragdoll");
            if (made != null) ragdoll.Add(scene.GetPrefabHash(made));

            var character = prefab?.GetComponent<Character>();
            // Missing effects or drop lists are walked as empty.
            foreach (var effect in character?.m_deathEffects?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
            {
                if (effect?.m_prefab != null
                    && (effect.m_prefab.GetComponent<Ragdoll>() != null
                        || effect.m_prefab.name.EndsWith("_ragdoll", StringComparison.OrdinalIgnoreCase)))
                    ragdoll.Add(scene.GetPrefabHash(effect.m_prefab));
            }

            var drops = prefab?.GetComponent<CharacterDrop>();
            foreach (var entry in drops?.m_drops ?? new List<CharacterDrop.Drop>())
            {
                if (entry?.m_prefab != null) drop.Add(scene.GetPrefabHash(entry.m_prefab));
            }

            _signs[name] = (ragdoll, drop);
            return (ragdoll, drop);
        }

        /// <summary>
        /// Keeps the altar stands and their tills as the registry has
        /// them: one stand and one till per placement. Those no longer
        /// wanted are destroyed, missing ones are made, and a stand that
        /// moved or changed its look is made again.
        /// </summary>
        private void Altars()
        {
            var man = ZDOMan.instance;
            if (man == null) return;

            // A new world starts with empty maps and takes over the objects already in it, so
            // stands are not made twice.
            if (!ReferenceEquals(_altarWorld, man))
            {
                _altarWorld = man;
                _altars.Clear();
                _altarTills.Clear();
                Adopt(man);
            }

            var wanted = _host.Creatures.Altars().ToDictionary(a => a.PlacementId);

            foreach (var placementId in _altars.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                Destroy(man, _altars[placementId]);
                _altars.Remove(placementId);
                // An empty string clears the placement's recorded object.
                _host.Store.SetSpawnerPlacementObject(placementId, string.Empty, NowMs());
            }
            foreach (var placementId in _altarTills.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                Destroy(man, _altarTills[placementId]);
                _altarTills.Remove(placementId);
            }

            foreach (var stand in wanted.Values)
            {
                var twist = Quaternion.Euler(0f, (float)stand.RotY, 0f);
                var center = new Vector3((float)stand.X, (float)stand.Y, (float)stand.Z);

                // The stand: one object per placement. An object whose
                // position or shape is not what the registry says is
                // replaced; the registry wins.
                ZDO altar = null;
                if (_altars.TryGetValue(stand.PlacementId, out var known))
                    altar = man.GetZDO(known);
                // A stand more than 0.01 m from its place (squared distance 0.0001) or with
                // another look is rebuilt. Rotation is not compared.
                if (altar != null && ((altar.GetPosition() - center).sqrMagnitude > 0.0001f
                                      || !string.Equals(altar.GetString("alive_shape", string.Empty), stand.Look, StringComparison.Ordinal)))
                {
                    Destroy(man, altar.m_uid);
                    altar = null;
                }
                if (altar == null)
                {
                    // The prefab is found by the stable hash of its name.
                    var prefab = StringExtensionMethods.GetStableHashCode("ALIVE_Model");
                    altar = man.CreateNewZDO(center, prefab);
                    altar.SetPrefab(prefab);
                    altar.SetOwner(ZNet.GetUID());
                    altar.Persistent = true;
                    altar.SetRotation(twist);
                    altar.Set("alive_altar", stand.PlacementId);
                    altar.Set("alive_shape", stand.Look);      // how a restarted process recognises it
                    altar.Set("alive_scale", 1f);
                    altar.Set("alive_face", 0f);
                    _altars[stand.PlacementId] = altar.m_uid;
                    _host.Store.SetSpawnerPlacementObject(stand.PlacementId, Name(altar.m_uid), NowMs());
                    _log.Info("ALIVE creatures: altar #" + stand.PlacementId + " is object " + Name(altar.m_uid)
                              + " (looks like '" + stand.Look + "').");
                }
                // The single | is needed so both texts are compared and written; with || a changed
                // name would skip the prompt. The stand is pushed to peers only when either text
                // actually changed.
                var wording = Text(altar, "alive_name", stand.Title) | Text(altar, "alive_prompt", stand.Prompt);
                if (wording) man.ForceSendZDO(altar.m_uid);

                // The till stands beside the altar, turned with it; a
                // till that is not where it belongs is moved there.
                var tillAt = center + twist * new Vector3(1.4f, 0f, 0.3f);
                ZDO till = _altarTills.TryGetValue(stand.PlacementId, out var knownTill) ? man.GetZDO(knownTill) : null;
                // Unlike the stand, a misplaced till is moved in place rather than made again, so
                // it keeps its object id.
                if (till != null && (till.GetPosition() - tillAt).sqrMagnitude > 0.0001f)
                {
                    // The server takes ownership before moving the till, as it does before
                    // destroying.
                    till.SetOwner(ZNet.GetUID());
                    till.SetPosition(tillAt);
                    till.SetRotation(twist);
                    man.ForceSendZDO(till.m_uid);
                }
                if (till == null)
                {
                    var prefab = StringExtensionMethods.GetStableHashCode("ALIVE_Till");
                    var tillZdo = man.CreateNewZDO(tillAt, prefab);
                    tillZdo.SetPrefab(prefab);
                    tillZdo.SetOwner(ZNet.GetUID());
                    tillZdo.Persistent = true;
                    tillZdo.SetRotation(twist);
                    tillZdo.Set("alive_till", CreatureService.AltarTill(stand.PlacementId));
                    _altarTills[stand.PlacementId] = tillZdo.m_uid;
                    man.ForceSendZDO(tillZdo.m_uid);
                }
            }
        }

        /// <summary>Adopts the altar objects a previous process left.</summary>
        private void Adopt(ZDOMan man)
        {
            // a stand or till of a placement the registry wants, and not yet
            // adopted, is taken over; any other is destroyed
            var wanted = new HashSet<long>(_host.Creatures.Altars().Select(a => a.PlacementId));

            var zdos = new List<ZDO>();
            var resume = 0;
            do { } while (!man.GetAllZDOsWithPrefabIterative("ALIVE_Model", zdos, ref resume));

            foreach (var zdo in zdos)
            {
                var placement = zdo.GetLong("alive_altar", 0);
                // A stand without a positive placement is left alone rather than destroyed.
                if (placement <= 0) continue;
                // Only the first stand found for a wanted placement is adopted. Later ones for the
                // same placement are destroyed, and so are stands of placements the registry no
                // longer has.
                if (wanted.Contains(placement) && !_altars.ContainsKey(placement)) _altars[placement] = zdo.m_uid;
                else Destroy(man, zdo.m_uid); // a stand the registry doesn't know
            }
            zdos.Clear();
            resume = 0;
            do { } while (!man.GetAllZDOsWithPrefabIterative("ALIVE_Till", zdos, ref resume));
            foreach (var zdo in zdos)
            {
                var till = zdo.GetLong("alive_till", 0);
                // Only negative values greater than -1099511627776 are taken as tills. The
                // placement is the value negated, so -42 belongs to placement 42, and zero or any
                // positive value is skipped.
                if (till >= 0 || till <= -1099511627776L) continue;
                var placement = -till;
                if (wanted.Contains(placement) && !_altarTills.ContainsKey(placement)) _altarTills[placement] = zdo.m_uid;
                else Destroy(man, zdo.m_uid);
            }
            if (_altars.Count > 0)
                _log.Info("ALIVE creatures: found " + _altars.Count + " altar(s) in the world.");
        }

        /// <summary>
        /// The lowest client version that can show ALIVE's creatures;
        /// a creature is only made near players whose clients have it.
        /// </summary>
        internal static readonly System.Version CreatureClient = new System.Version(0, 46);

        // Creature Level & Loot Control's switches, each its own API
        // method, with the name they are reported by.
        private static readonly (string Method, string Name)[] CllcSwitches =
        {
            ("IsInfusionEnabled", "infusions"), ("IsExtraEffectEnabled", "extra effects"),
            ("IsAffixEnabled", "boss affixes")
        };

        private static void Destroy(ZDOMan man, ZDOID id)
        {
            var zdo = man.GetZDO(id);
            if (zdo == null) return;
            zdo.SetOwner(ZNet.GetUID());
            man.DestroyZDO(zdo);
        }

        private static bool Text(ZDO zdo, string key, string value)
        {
            if (string.Equals(zdo.GetString(key, string.Empty), value, StringComparison.Ordinal)) return false;
            zdo.Set(key, value);
            return true;
        }

        private void LookAtCllc(float now, bool first)
        {
            // The mod's settings are looked at every 10 s. The first look ignores the timer so the
            // start-up log can name the parts.
            if (!Cllc || (!first && now < _nextCllcLook)) return;
            _nextCllcLook = now + 10f;

            var off = new List<string>();
            foreach (var (method, name) in CllcSwitches)
            {
                // Only a definite false counts as off. An unknown answer leaves the part listed as
                // on.
                if (CllcSwitch(method) == false) off.Add(name);
            }

            // The switches are always checked in the same order, so an unchanged list compares
            // equal and nothing is logged.
            if (_cllcOff != null && _cllcOff.SequenceEqual(off, StringComparer.Ordinal)) return;
            _cllcOff = off;
            if (!first) _log.Info("ALIVE creatures: Creature Level & Loot Control's settings changed: " + CllcParts() + ".");
        }

        /// <summary>
        /// Each of the mod's switches, and whether it is switched off.
        /// </summary>
        private string CllcParts()
        {
            return string.Join(", ", CllcSwitches.Select(s => s.Name + (_cllcOff.Contains(s.Name) ? " switched off in its settings" : " on")));
        }

        /// <summary>
        /// The mod's answer for one switch: true or false when it gives
        /// one, otherwise unknown.
        /// </summary>
        private static bool? CllcSwitch(string method)
        {
            try
            {
                var api = CllcApi();
                var found = api?.GetMethod(method, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                var result = found?.Invoke(null, null);
                // An answer that is not a bool is taken as unknown.
                return result is bool on ? (bool?)on : null;
            }
            catch (Exception) { return null; }
        }

        private static Type CllcApi()
        {
            foreach (var domain in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!string.Equals(domain.GetName().Name, "CreatureLevelControl", StringComparison.Ordinal)) continue;
                return domain.GetType("CreatureLevelControl.API", false);
            }
            return null;
        }

        /// <summary>
        /// Whether the mod is loaded with the API this adapter uses.
        /// </summary>
        private static bool FindCllc()
        {
            try
            {
                foreach (var domain in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!string.Equals(domain.GetName().Name, "CreatureLevelControl", StringComparison.Ordinal)) continue;
                    var api = domain.GetType("CreatureLevelControl.API", false);
                    // Both methods must exist for the mod to count as loaded. Any failure while
                    // looking counts as not loaded.
                    return api?.GetMethod("HasInfusionCreature") != null
                           && api.GetMethod("HasExtraEffectCreature") != null;
                }
            }
            catch (Exception) { return false; }
            return false;
        }

        private static ZNetPeer NearestPeer(Vector3 at, float within)
        {
            ZNetPeer best = null;
            // Distances are compared squared, so a reach of 128 m becomes 16384. A later player at
            // an equal distance replaces the earlier one.
            var bestDistance = within * within;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                var d = (Position(peer) - at).sqrMagnitude;
                if (d > bestDistance) continue;
                best = peer;
                bestDistance = d;
            }
            return best;
        }

        private static Vector3 Position(ZNetPeer peer)
        {
            var character = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            // The player's character position is used when it has one, otherwise the peer's
            // reference position.
            return character != null ? character.GetPosition() : peer.GetRefPos();
        }

        private static string Name(ZDOID id)
        {
            // An object id becomes "UserID:ID", for example "12345:67".
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Parses a creature's name back into the object's own id.</summary>
        private static bool TryId(string uid, out ZDOID id)
        {
            id = default;
            var colon = (uid ?? string.Empty).IndexOf(':');
            // A missing colon, or nothing before it, is refused. The part after the colon must fit
            // a uint.
            if (colon <= 0) return false;
            if (!long.TryParse(uid.AsSpan(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out var user)) return false;
            if (!uint.TryParse(uid.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var local)) return false;
            id = new ZDOID(user, local);
            return true;
        }

        private static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        private sealed class PendingDeath
        {
            internal PendingDeath(string uid, string prefab, Vector3 at, float since, float health)
            {
                Uid = uid;
                Prefab = prefab;
                At = at;
                Since = since;
                Health = health;
            }

            internal string Uid { get; }
            internal string Prefab { get; }
            internal Vector3 At { get; }
            internal float Since { get; }
            internal float Health { get; }
            internal bool Hurt { get; set; }
            /// <summary>What the creature was believed capable of when it died.</summary>
            internal CreatureTraits Traits { get; set; }
        }
    }
}
