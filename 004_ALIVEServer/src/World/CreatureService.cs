using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Creatures;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Runtime;
using ALIVE.Server.Rewards;
using ALIVE.Server.Tills;

namespace ALIVE.Server.World
{
    /// <summary>
    /// The server's authority over the creatures ALIVE spawns: spawn points,
    /// altars, quest lairs, encounters from effects and admins' hand spawns.
    /// It keeps their records, takes away those nobody has been near for a
    /// while, and on a death decides who is credited and who gets drops.
    ///
    /// <see cref="Start"/>, <see cref="Tick"/>, <see cref="Died"/> and the
    /// other world calls run on the game thread, through
    /// <see cref="ICreatureWorld"/>.
    /// </summary>
    public sealed partial class CreatureService
    {
        /// <summary>How near counts as near, for despawning and for the clients around a new creature.</summary>
        public const double NearMetres = 100;

        /// <summary>How many live encounter creatures one player may have, so an NPC cannot swarm them.</summary>
        public const int MaxEncountersPerPlayer = 5;

        /// <summary>How soon the same creature for the same player and source may be asked again.</summary>
        public const long EncounterRepeatMs = 60_000;

        /// <summary>How near a player must stand to open an altar.</summary>
        public const double AltarReach = 7;

        /// <summary>How near an altar a player must be to hear what its offering called.</summary>
        public const double AltarHeard = 40;

        /// <summary>
        /// How recently before a creature died somebody must have been near
        /// it to get its drops. Fixed.
        /// </summary>
        public const long DropWitnessMs = 60_000;

        /// <summary>
        /// How near a recorded creature an unclaimed object of the same kind
        /// must stand to be taken for it under a new name. Fixed.
        /// </summary>
        public const double RenamedWithin = 40;

        /// <summary>
        /// How near a creature spot a point must be to be put on that spot. Fixed.
        /// </summary>
        public const double OnSpotWithin = 4;

        /// <summary>
        /// How long the record of an ended creature is kept before it is
        /// purged. A week. Fixed.
        /// </summary>
        const long ForgetEndedAfterMs = 604800000;

        /// <summary>How often quest ties are looked at. Fixed.</summary>
        const long QuestCheckEveryMs = 5000;

        readonly IAliveStore _store;
        readonly ContentService _content;
        readonly KillCredit _kills;
        readonly GrantService _grants;
        readonly NpcPlacements _placements;
        readonly TillPayments _payments;
        readonly ConditionEvaluator _conditions;
        readonly IAliveLog _log;
        readonly IClock _clock;
        long _nextQuestCheck;
        bool _started;

        /// <summary>
        /// Creature uid mapped to player id mapped to the last ms that player stood within the
        /// credit radius. It is filled by Witness and dropped when the creature ends.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, long>> _near = new Dictionary<string, Dictionary<string, long>>(StringComparer.Ordinal);
        /// <summary>
        /// Player, source and creature id mapped to the last ms an encounter for them went ahead.
        /// </summary>
        readonly Dictionary<string, long> _encounterUses = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Placement id mapped to the last reason logged for a spawn point that could not spawn.
        /// </summary>
        readonly Dictionary<long, string> _waitingSaid = new Dictionary<long, string>();
        /// <summary>
        /// -1 never equals a real generation, so the first look always follows the spots.
        /// </summary>
        long _spotsSeen = -1;

        public CreatureService(IAliveStore store, ContentService content, KillCredit kills, GrantService grants,
                               NpcPlacements placements, TillPayments payments, ConditionEvaluator conditions,
                               IAliveLog log, IClock clock)
        {
            _store = store ?? throw new ArgumentNullException("store");
            _content = content ?? throw new ArgumentNullException("content");
            _kills = kills ?? throw new ArgumentNullException("kills");
            _grants = grants ?? throw new ArgumentNullException("grants");
            _placements = placements ?? throw new ArgumentNullException("placements");
            _payments = payments ?? throw new ArgumentNullException("payments");
            _conditions = conditions ?? throw new ArgumentNullException("conditions");
            _log = log ?? throw new ArgumentNullException("log");
            _clock = clock ?? throw new ArgumentNullException("clock");
        }

        /// <value>How many ALIVE creatures may be in the world at once. Default: 60.</value>
        public int MaxTotal { get; set; } = 60;

        /// <value>How many ALIVE creatures may be near one another. Default: 12.</value>
        public int MaxPerZone { get; set; } = 12;

        /// <value>The random source for positions, picks and drops.</value>
        public Random Random { get; set; } = new Random();

        /// <summary>
        /// The game world the creatures live in; nothing is done while it is
        /// null or not ready.
        /// </summary>
        public ICreatureWorld World { get; set; }

        /// <summary>
        /// The world map's creature spots; null where there are none to be had.
        /// </summary>
        public Func<IReadOnlyList<SpotRecord>> CreatureSpots { get; set; }

        /// <summary>One creature spot by its key; null if there is none by it.</summary>
        public Func<string, SpotRecord> SpotByKey { get; set; }

        /// <summary>The generation the creature spots were read at; a change means they changed.</summary>
        public Func<long> SpotGeneration { get; set; }

        /// <summary>
        /// Sends a message to one player; nothing is sent when null.
        /// </summary>
        public Func<string, IWireMessage, int> Push { get; set; }

        /// <summary>Raised when the ALIVE data behind creatures changed.</summary>
        public event EventHandler Changed;

        /// <summary>One creature kind by its reference, null if it is not published.</summary>
        public CreatureDefinition Creature(string id)
        {
            return Published<CreatureDefinition>(id, AliveIdKind.Creature);
        }

        /// <summary>One spawn place by its reference, null if it is not published.</summary>
        public SpawnerDefinition Spawner(string id)
        {
            return Published<SpawnerDefinition>(id, AliveIdKind.Spawner);
        }

        /// <summary>Every published creature, alphabetical.</summary>
        public IReadOnlyList<CreatureDefinition> Creatures()
        {
            return All<CreatureDefinition>();
        }

        /// <summary>Every published spawner, alphabetical.</summary>
        public IReadOnlyList<SpawnerDefinition> Spawners()
        {
            return All<SpawnerDefinition>();
        }

        /// <summary>
        /// Every enabled altar's stand: a placed spawner whose definition
        /// is an altar and has a Look.
        /// </summary>
        public IReadOnlyList<AltarStand> Altars()
        {
            List<AltarStand> stands = new List<AltarStand>();
            foreach (SpawnerPlacementRecord placed in _store.SpawnerPlacements())
            {
                SpawnerDefinition creature = Spawner(placed.SpawnerId);
                // An altar without a Look is left out, and so is a disabled placement or an
                // unpublished spawner.
                if (!placed.Enabled || creature == null || !creature.IsAltar || creature.Look.Length == 0)
                {
                    continue;
                }
                // An altar on a creature spot whose ground is unknown is left out.
                if (placed.SpotKey.Length > 0)
                {
                    SpotRecord at = SpotByKey == null ? null : SpotByKey(placed.SpotKey);
                    if (at != null && at.GroundUnknown)
                    {
                        continue;
                    }
                }
                stands.Add(new AltarStand
                {
                    PlacementId = placed.PlacementId, Look = creature.Look,
                    Title = creature.Envelope.DisplayName, Prompt = creature.Prompt,
                    X = placed.X, Y = placed.Y, Z = placed.Z, RotY = placed.RotY
                });
            }

            return stands;
        }

        /// <summary>Tell the service the content file underneath it changed.</summary>
        public void ContentChanged()
        {
            EventHandler h = Changed;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }

        /// <value>How many ALIVE creatures are in the world now, from any cause.</value>
        public int AliveCount()
        {
            return _store.AliveCreatures().Count;
        }

        /// <value>How many hand-spawned creatures one admin has in the world.</value>
        public int HandCount(string admin)
        {
            return _store.AliveCreatures().Count(c => c.SpawnKind == "hand"
                                                      && string.Equals(c.OwnerPlatformId, admin, StringComparison.Ordinal));
        }

        /// <value>How many ALIVE creatures one spawner has alive.</value>
        public int AliveAt(long placementId)
        {
            return _store.AliveCreatures().Count(c => c.PlacementId == placementId);
        }

        /// <value>
        /// Whether a live ALIVE creature of that kind exists: with a scope of
        /// "any" every one counts, otherwise only an encounter spawned for
        /// that player.
        /// </value>
        public bool CreatureAlive(string platformId, string creatureId, string scope)
        {
            foreach (AliveCreatureRecord r in _store.AliveCreatures())
            {
                if (!string.Equals(r.CreatureId, creatureId, StringComparison.Ordinal))
                {
                    continue;
                }
                // With the scope "any", hand, spawner and altar creatures all count too.
                if (scope == "any" || (r.SpawnKind == "encounter"
                                       && string.Equals(r.OwnerPlatformId, platformId, StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Game thread. On the first ready frame: purge old ended records,
        /// find recorded creatures under new names, forget the ones that are
        /// gone, and take away those whose spawner, quest or creature kind
        /// no longer exists.
        /// </summary>
        public void Start()
        {
            ICreatureWorld world = World;
            if (world == null || !world.Ready)
            {
                return;
            }

            _started = true;
            long now = NowMs();
            // Ended records older than a week are dropped from the store.
            _store.PurgeEndedCreatures(now - ForgetEndedAfterMs);

            // Renames run before the loop, so records found under new names are located by their
            // new uid below. Objects nobody claims are removed and counted as left over.
            int renamed = FindRenamed(world, out int leftOver);

            HashSet<long> placements = new HashSet<long>(_store.SpawnerPlacements().Select(p => p.PlacementId));
            // The count starts with the left-over objects, so the log reports both kinds of
            // removal together.
            int took = leftOver;
            int gone = 0;
            int kept = 0;
            foreach (AliveCreatureRecord record in _store.AliveCreatures())
            {
                if (!world.TryWhere(record.Uid, out _, out _, out _))
                {
                    // The record is ended directly and not through Take, because there is no
                    // object to remove.
                    if (_store.EndAliveCreature(record.Uid, "gone", now))
                    {
                        gone++;
                    }

                    continue;
                }

                // A creature is orphaned when its placement is gone, when it belongs to a non-lair
                // quest that is no longer running, or when its id starts with "alive:" and is no
                // longer published. Prefab-tagged creatures never match the third rule.
                bool orphaned = (record.PlacementId != 0 && !placements.Contains(record.PlacementId))
                                || (record.QuestId.Length > 0 && record.Step.Length == 0
                                                              && !QuestRunning(record.OwnerPlatformId, record.QuestId))
                                || (Creature(record.CreatureId) == null
                                    && record.CreatureId.StartsWith("alive:", StringComparison.Ordinal));
                if (orphaned)
                {
                    Take(record, "its spawner, quest or creature is gone");
                    took++;
                }
                else
                {
                    kept++;
                }
            }

            _log.Info("ALIVE creatures: " + kept + " in the world"
                      + (renamed > 0 ? " (" + renamed + " found under new names)" : string.Empty)
                      + (took > 0 ? ", took away " + took + " left over" : string.Empty)
                      + (gone > 0 ? ", " + gone + " no longer there" : string.Empty)
                      + "; at most " + MaxTotal + " (" + MaxPerZone + " in one zone).");
        }

        /// <summary>
        /// Finds recorded creatures the game gave new names: first the object
        /// whose first uid is the record's, and failing that the nearest
        /// unclaimed object with the same tag within
        /// <see cref="RenamedWithin"/> m. Whatever object no record claims
        /// is taken away.
        /// </summary>
        int FindRenamed(ICreatureWorld world, out int leftOver)
        {
            leftOver = 0;
            IReadOnlyList<CreatureObject> objects = world.Objects();
            IReadOnlyList<AliveCreatureRecord> records = _store.AliveCreatures();
            HashSet<string> byUid = new HashSet<string>(objects.Select(o => o.Uid), StringComparer.Ordinal);
            // Records whose uid still names an object keep it, and no other record may take that
            // object.
            HashSet<string> claimed = new HashSet<string>(records.Where(r => byUid.Contains(r.Uid))
                .Select(r => r.Uid), StringComparer.Ordinal);

            int renamed = 0;
            foreach (AliveCreatureRecord record in records)
            {
                if (byUid.Contains(record.Uid))
                {
                    continue;
                }

                // An object whose first uid matches the record is preferred. Failing that, the
                // nearest object of the same tag within 40 m is taken, but only if it has no first
                // uid.
                CreatureObject found = objects
                    .FirstOrDefault(o => !claimed.Contains(o.Uid)
                                         && string.Equals(o.FirstUid, record.Uid, StringComparison.Ordinal))
                    ?? objects.Where(o => !claimed.Contains(o.Uid) && o.FirstUid.Length == 0
                                          && string.Equals(o.Tag, record.CreatureId, StringComparison.Ordinal)
                                          && Distance(o.X, o.Y, o.Z, record.X, record.Y, record.Z)
                                          <= RenamedWithin)
                      .OrderBy(o => Distance(o.X, o.Y, o.Z, record.X, record.Y, record.Z)).FirstOrDefault();
                // If the store refuses the rename, the record is left alone, and Start's loop then
                // ends it as gone.
                if (found == null || !_store.RenameAliveCreature(record.Uid, found.Uid))
                {
                    continue;
                }

                claimed.Add(found.Uid);
                renamed++;
                _log.Info("ALIVE creatures: " + record.CreatureId + " is object " + found.Uid + " now (it was "
                          + record.Uid + " before the world was loaded).");
            }

            // Every object the world lists that no record claimed is removed.
            foreach (CreatureObject left in objects)
            {
                if (claimed.Contains(left.Uid))
                {
                    continue;
                }

                world.Remove(left.Uid);
                leftOver++;
                _log.Info("ALIVE creatures: took away " + left.Tag + " (" + left.Uid + "): nothing on this server"
                          + " made it, or it was forgotten before 0.53.");
            }

            return renamed;
        }

        /// <summary>
        /// Game thread: start on the first good frame, look at the known
        /// creatures, spawn at the places and wake the lairs, in that order.
        /// </summary>
        public void Tick()
        {
            ICreatureWorld world = World;
            if (world == null || !world.Ready)
            {
                return;
            }

            // Start sets _started only once the world is ready, so it runs once, on the first
            // ready Tick.
            if (!_started)
            {
                Start();
            }

            long now = NowMs();
            // Spot moves are applied before spawning, so spawn points spawn at their moved
            // position in the same Tick.
            FollowSpots(now);
            IReadOnlyList<PlayerAt> players = world.Players();

            IReadOnlyList<AliveCreatureRecord> records = _store.AliveCreatures();
            // _nextQuestCheck starts at 0, so the first Tick checks quests.
            bool checkQuest = now >= _nextQuestCheck;
            if (checkQuest)
            {
                _nextQuestCheck = now + QuestCheckEveryMs;
            }

            foreach (AliveCreatureRecord record in records)
            {
                // A creature the world cannot locate is skipped here and not ended. Start is what
                // ends those.
                if (!world.TryWhere(record.Uid, out double x, out double y, out double z))
                {
                    continue;
                }

                long lastNear = record.LastNearMs;
                foreach (PlayerAt player in players)
                {
                    double meters = Distance(player.X, player.Y, player.Z, x, y, z);
                    if (meters <= NearMetres)
                    {
                        // Any player within NearMetres keeps the creature from despawning.
                        lastNear = now;
                    }

                    // Who stood near it lately counts towards its drops.
                    if (meters <= _kills.Options.CreditRadius)
                    {
                        // This uses the credit radius, which can differ from NearMetres.
                        Witness(record.Uid, player.PlatformId, now);
                    }
                }

                // The position and last-near time are stored every Tick. The zone cap and rename
                // matching read these stored values.
                _store.SeeAliveCreature(record.Uid, x, y, z, lastNear);

                CreatureDefinition creature = Creature(record.CreatureId);
                // Without a published definition, a creature goes after 1800 s, which is 30
                // minutes. The message shows whole minutes, so 90 s reads as "1 min".
                long despawnMs = (creature == null ? 1800 : creature.DespawnAfterSeconds) * 1000L;
                if (now - lastNear > despawnMs)
                {
                    Take(record, "nobody was near it for " + (despawnMs / 60000).ToString(CultureInfo.InvariantCulture) + " min");
                    continue;
                }

                // A timed encounter has done its time, nobody near or not.
                if (record.ExpiresMs > 0 && now >= record.ExpiresMs)
                {
                    Take(record, "its time was up");
                    continue;
                }

                // A quest's creature goes once its quest is no longer running.
                if (!checkQuest || record.QuestId.Length <= 0 || record.Step.Length > 0
                    || QuestRunning(record.OwnerPlatformId, record.QuestId))
                {
                    continue;
                }

                Take(record, "the quest it was for ended");
            }

            SpawnPoints(now, players);
            Lairs(now, players);
        }

        /// <summary>
        /// Takes back the creatures one player's quest made when that quest
        /// ends; creatures of a quest step's lair are left to the lairs.
        /// </summary>
        public void QuestEnded(string platformId, string questId)
        {
            foreach (AliveCreatureRecord record in _store.AliveCreatures())
            {
                if (record.Step.Length > 0 || !string.Equals(record.QuestId, questId, StringComparison.Ordinal)
                    || !string.Equals(record.OwnerPlatformId, platformId, StringComparison.Ordinal))
                {
                    continue;
                }

                Take(record, "the quest it was for ended");
            }
        }

        void SpawnPoints(long now, IReadOnlyList<PlayerAt> players)
        {
            ICreatureWorld world = World;
            bool log = DebugLog.Server.On(DebugArea.Creatures);
            foreach (SpawnerPlacementRecord placed in _store.SpawnerPlacements())
            {
                SpawnerDefinition spawner = Spawner(placed.SpawnerId);
                string spawnerKey = "spawn:" + placed.PlacementId.ToString(CultureInfo.InvariantCulture);
                string spawnerName = "spawn point #" + placed.PlacementId.ToString(CultureInfo.InvariantCulture)
                                     + " (" + placed.SpawnerId + ")";
                // Altars never spawn on a timer; only an accepted offering makes their creature.
                if (!placed.Enabled || spawner == null || spawner.IsAltar)
                {
                    if (log && (!placed.Enabled || spawner == null))
                    {
                        DebugLog.Server.Changed(DebugArea.Creatures, spawnerKey,
                            spawnerName + ": " + (!placed.Enabled ? "switched off" : "its spawner is not published"));
                    }
                    continue;
                }

                // A LastSpawnMs of 0 on a placement that has never spawned makes the gap large, so
                // the first spawn is not held back.
                if (now - placed.LastSpawnMs < spawner.EverySeconds * 1000L)
                {
                    continue;
                }

                bool someoneNear = players.Any(p => Distance(p.X, p.Y, p.Z, placed.X, placed.Y, placed.Z)
                                                    <= spawner.PlayerWithin);
                if (!someoneNear)
                {
                    if (log)
                    {
                        DebugLog.Server.Changed(DebugArea.Creatures, spawnerKey,
                            spawnerName + ": waits: no player within "
                            + spawner.PlayerWithin.ToString(CultureInfo.InvariantCulture) + " m");
                    }
                    continue;
                }

                if (AliveAt(placed.PlacementId) >= spawner.MaxAlive)
                {
                    if (log)
                    {
                        DebugLog.Server.Changed(DebugArea.Creatures, spawnerKey,
                            spawnerName + ": waits: " + spawner.MaxAlive.ToString(CultureInfo.InvariantCulture)
                            + " of its creatures alive, its most");
                    }
                    continue;
                }

                if (spawner.When != "always")
                {
                    bool? day = world.IsDay();
                    // Any When value other than "always" or "day" spawns only while IsDay reports
                    // false.
                    if (!day.HasValue || day.Value != (spawner.When == "day"))
                    {
                        // When the time of day is unknown, nothing is made.
                        if (log)
                        {
                            DebugLog.Server.Changed(DebugArea.Creatures, spawnerKey,
                                spawnerName + ": waits: it spawns only by " + spawner.When);
                        }
                        continue;
                    }
                }

                if (spawner.Conditions != null && !ConditionsMet(spawner, placed, players))
                {
                    if (log)
                    {
                        DebugLog.Server.Changed(DebugArea.Creatures, spawnerKey,
                            spawnerName + ": waits: its conditions are not met"
                            + (SpawnerReader.AsksAboutPlayers(spawner.Conditions)
                                ? " for any player within "
                                  + spawner.PlayerWithin.ToString(CultureInfo.InvariantCulture) + " m"
                                : string.Empty));
                    }
                    continue;
                }

                if (log)
                {
                    DebugLog.Server.Changed(DebugArea.Creatures, spawnerKey, spawnerName + ": spawning");
                }
                string err = SpawnHere(spawner, placed, "spawner", string.Empty, string.Empty, 0, out _);
                // A reason is logged only when it differs from the last one logged for this
                // placement. A success clears it, so the same reason is logged again if it comes
                // back later.
                if (err.Length == 0)
                {
                    _waitingSaid.Remove(placed.PlacementId);
                }
                else if (!_waitingSaid.TryGetValue(placed.PlacementId, out string said) || said != err)
                {
                    _waitingSaid[placed.PlacementId] = err;
                    _log.Info("ALIVE creatures: spawn point #" + placed.PlacementId + " (" + placed.SpawnerId
                              + ") waits: " + err + ".");
                }
            }
        }

        /// <summary>
        /// Whether a place's conditions are met right now. A server condition
        /// is asked once; a condition about a player is asked of each player
        /// within the spawner's reach, nearest first, until one meets it.
        /// </summary>
        bool ConditionsMet(SpawnerDefinition spawner, SpawnerPlacementRecord placed, IReadOnlyList<PlayerAt> players)
        {
            string about = "spawner:" + placed.PlacementId.ToString(CultureInfo.InvariantCulture);
            if (!SpawnerReader.AsksAboutPlayers(spawner.Conditions))
            {
                // A server condition is asked with no player id.
                return _conditions.Evaluate(spawner.Conditions, string.Empty, about, null).Met;
            }
            foreach (PlayerAt player in players
                         .Where(p => Distance(p.X, p.Y, p.Z, placed.X, placed.Y, placed.Z) <= spawner.PlayerWithin)
                         .OrderBy(p => Distance(p.X, p.Y, p.Z, placed.X, placed.Y, placed.Z)))
            {
                if (_conditions.Evaluate(spawner.Conditions, player.PlatformId, about, null).Met)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Makes one of a place's creatures near it: a pick by weight, a
        /// spot nearby, and its record. Returns why not.
        /// </summary>
        string SpawnHere(SpawnerDefinition spawner, SpawnerPlacementRecord placed, string kind, string owner,
                         string questId, long expiresMs, out string uid)
        {
            uid = string.Empty;
            SpawnerCreature pick = Pick(spawner);
            if (pick == null)
            {
                return "it has no creature this server can make";
            }

            double angle = Random.NextDouble() * Math.PI * 2;
            // The square root spreads picks evenly over the disc's area; without it they would
            // bunch at the centre. With a Spread of 10, half the creatures land more than about
            // 7.07 m out.
            double distance = spawner.Spread <= 0 ? 0 : Math.Sqrt(Random.NextDouble()) * spawner.Spread;
            string made = Make(pick, placed.X + Math.Cos(angle) * distance, placed.Y, placed.Z + Math.Sin(angle) * distance,
                               Random.NextDouble() * 360, kind,
                               (kind == "altar" ? "altar:" : "spawner:") + placed.PlacementId.ToString(CultureInfo.InvariantCulture),
                               placed.PlacementId, owner, questId, expiresMs, out uid);
            // The spawn time is recorded even when Make refused. A failed try therefore also waits
            // EverySeconds before the next one.
            _store.SetSpawnerPlacementSpawned(placed.PlacementId, NowMs());
            return made;
        }

        /// <summary>One creature of an offer, by weight; null if none of them is a creature now.</summary>
        SpawnerCreature Pick(SpawnerDefinition spawner)
        {
            // Prefab entries without an Id are always offered. An entry with an Id is offered only
            // while its creature is published.
            List<SpawnerCreature> offer = spawner.Creatures.Where(c => !c.Id.HasValue || Creature(c.Creature) != null).ToList();
            int total = offer.Sum(c => c.Weight);
            if (total <= 0)
            {
                return null;
            }

            // The roll walks the weights in order. With weights 3 and 1 the roll is 0 to 3: 0 to 2
            // picks the first entry and 3 picks the second.
            int roll = Random.Next(total);
            foreach (SpawnerCreature candidate in offer)
            {
                if (roll < candidate.Weight)
                {
                    return candidate;
                }

                roll -= candidate.Weight;
            }

            return offer[offer.Count - 1];
        }

        /// <summary>
        /// Makes one picked creature of a spawner: an ALIVE creature by its
        /// definition, anything else by its prefab name. Returns why not.
        /// </summary>
        string Make(SpawnerCreature pick, double x, double y, double z, double facing, string kind, string source,
                    long placementId, string owner, string questId, long expiresMs, out string uid)
        {
            uid = string.Empty;
            CreatureDefinition def = pick.Id.HasValue ? Creature(pick.Creature) : null;
            if (pick.Id.HasValue && def == null)
            {
                return "there is no published creature " + pick.Creature;
            }

            // A prefab pick has no definition, so its own name serves as both prefab and tag.
            return Make(def, def?.Base ?? pick.Creature, pick.Creature, x, y, z, facing, kind, source, placementId, owner,
                        questId, expiresMs, out uid, string.Empty);
        }

        /// <summary>
        /// Sets one creature down in the world and records it, or says why
        /// it could not. <paramref name="step"/> names the quest objective
        /// whose lair made it.
        /// </summary>
        string Make(CreatureDefinition def, string prefab, string tag, double x, double y, double z, double facing,
                    string kind, string source, long placementId, string owner, string questId, long expiresMs, out string uid, string step = "")
        {
            uid = string.Empty;
            ICreatureWorld world = World;
            if (world == null || !world.Ready)
            {
                return "the world is not ready";
            }

            // The list is read once, so both caps count what existed before this creature.
            IReadOnlyList<AliveCreatureRecord> existing = _store.AliveCreatures();
            if (existing.Count >= MaxTotal)
            {
                return "the server already has " + MaxTotal.ToString(CultureInfo.InvariantCulture) + " ALIVE creatures";
            }

            int zx = Zone(x);
            int zz = Zone(z);
            // The per-zone cap counts the positions last stored for each record on x and z only,
            // so height never separates two zones. Those positions are refreshed each Tick through
            // SeeAliveCreature, so a creature that walked off is still counted where it was last
            // seen.
            if (existing.Count(c => Zone(c.X) == zx && Zone(c.Z) == zz) >= MaxPerZone)
            {
                return "this part of the world already has " + MaxPerZone.ToString(CultureInfo.InvariantCulture);
            }

            // The spawn is refused if any client within NearMetres is not ready, so nobody near
            // sees an object their client cannot show.
            if (!world.NearbyClientsReady(x, y, z, NearMetres))
            {
                return "a player near it has no ALIVE 0.46 client";
            }

            // Where the ground height is known, a spot below it or less than
            // three metres above it is set down on the ground.
            if (_placements.World != null && _placements.World.TryGroundHeight(x, z, out double ground))
            {
                // With ground at 50, a y of 52 is set to 50 and a y of 54 is kept.
                if (y < ground || y - ground < 3)
                {
                    y = ground;
                }
            }

            string spawned = world.Spawn(new CreatureSpawn
            {
                Creature = def, Prefab = prefab, Tag = tag, Source = source,
                X = x, Y = y, Z = z, Facing = facing, CllcPresent = world.Cllc
            }, out string refusal);
            if (spawned == null)
            {
                // An empty refusal from the game is replaced with a general reason, so callers
                // always get non-empty text on failure.
                return refusal.Length > 0 ? refusal : "the game could not make it";
            }

            uid = spawned;
            long now = NowMs();
            _store.AddAliveCreature(new AliveCreatureRecord
            {
                Uid = uid, CreatureId = tag, SpawnKind = kind, PlacementId = placementId,
                QuestId = questId, OwnerPlatformId = owner, State = "alive",
                SpawnedMs = now, LastNearMs = now, ExpiresMs = expiresMs,
                X = x, Y = y, Z = z, Step = step
            });
            _log.Info("ALIVE creatures: made " + (def?.Envelope.DisplayName ?? tag) + " (" + tag + ", " + uid + ") at "
                      + Where(x, y, z) + " for " + source + ".");
            return string.Empty;
        }

        /// <summary>
        /// An admin's chosen creature near the standing place: up to five at
        /// once, the first on the spot and the rest a couple of metres off.
        /// </summary>
        public IReadOnlyList<string> HandSpawn(string admin, string creatureId, int count, double x, double y,
                                               double z, double facing, out string refusal)
        {
            refusal = string.Empty;
            CreatureDefinition def = Creature(creatureId);
            if (def == null)
            {
                refusal = "there is no published creature '" + creatureId + "'";
                return Array.Empty<string>();
            }

            // The spot must be one the admin may use.
            if (!_placements.SpotAllowed(admin, x, y, z, out refusal))
            {
                return Array.Empty<string>();
            }

            List<string> made = new List<string>();
            // Clamped to 1 through 5, so a count of 0 still makes one creature.
            for (int i = 0; i < Math.Max(1, Math.Min(5, count)); i++)
            {
                double angle = Random.NextDouble() * Math.PI * 2;
                // The first creature stands on the spot and the rest land 1.5 to 2.5 m away.
                double distance = i == 0 ? 0 : 1.5 + Random.NextDouble();
                string fault = Make(def, def.Base, creatureId, x + Math.Cos(angle) * distance, y, z + Math.Sin(angle) * distance,
                                    facing, "hand", "hand:" + admin, 0, admin, string.Empty, 0, out string uid);
                if (fault.Length > 0)
                {
                    refusal = fault;
                    break;
                }

                made.Add(uid);
            }

            return made;
        }

        /// <summary>
        /// Game thread: spawn_npc_encounter from an effect. The creatures are
        /// spread around the player, an NPC beside them, or a spawner; every
        /// one goes through <see cref="Make"/>, and a refusal is logged with
        /// its reason. Returns how many were made.
        /// </summary>
        public int Encounter(Effect effect, EffectContext context)
        {
            if (effect == null)
            {
                throw new ArgumentNullException("effect");
            }

            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            string who = context.PlatformId;
            // Only an AliveId argument is read. Anything else leaves the id empty, and Creature
            // then finds nothing.
            string creatureId = effect.Args.TryGetValue("creature", out object id) && id is AliveId
                ? ((AliveId)id).ToString()
                : string.Empty;
            CreatureDefinition def = Creature(creatureId);
            // A quest id takes precedence over the NPC id as the source name.
            string from = context.QuestId.Length > 0 ? context.QuestId : context.NpcId;
            if (def == null)
            {
                return Refused(who, creatureId, from, "there is no published creature " + creatureId);
            }

            // Clamped to 1 through 5: a count of 0 or below gives 1, and 9 gives 5.
            int count = (int)Math.Max(1, Math.Min(5, Whole(effect, "count", 1)));
            string where = Word(effect, "where", "near_player");
            // Only a value stored as a double is taken. Any other type falls back to 8 m.
            double distance = effect.Args.TryGetValue("distance", out object dist) && dist is double ? (double)dist : 8;
            string stay = Word(effect, "stays", "until_killed");
            long now = NowMs();

            // The parts are joined with a unit separator so that different splits cannot produce
            // the same key: "ab" + "c" stays distinct from "a" + "bc".
            string pair = who + "\u001F" + from + "\u001F" + creatureId;
            if (_encounterUses.TryGetValue(pair, out long before) && now - before < EncounterRepeatMs)
            {
                return Refused(who, creatureId, from, "it was used less than a minute ago");
            }

            // Lair creatures also have the kind "encounter", but a non-empty Step keeps them out
            // of this cap.
            int spawnedFor = _store.AliveCreatures().Count(a => a.SpawnKind == "encounter" && a.Step.Length == 0
                                                                && string.Equals(a.OwnerPlatformId, who, StringComparison.Ordinal));
            if (spawnedFor >= MaxEncountersPerPlayer)
            {
                return Refused(who, creatureId, from, "they already have " + MaxEncountersPerPlayer + " creatures spawned for them");
            }

            if (!Centre(who, where, effect, context, out double cx, out double cy, out double cz, out string fault))
            {
                return Refused(who, creatureId, from, fault);
            }

            // A non-empty QuestId lets Tick and QuestEnded take these creatures away once the
            // quest stops.
            string pursuer = stay == "quest_ends" ? context.QuestId : string.Empty;
            // With the default of 300, the creature expires 300000 ms after now.
            long expiresMs = stay == "seconds" ? now + Whole(effect, "seconds", 300) * 1000L : 0;
            // The use is recorded before anything is made. A request whose every Make is refused
            // is still blocked for a minute.
            _encounterUses[pair] = now;

            int made = 0;
            // This never goes past the cap. With 3 already spawned and a count of 5, only 2 are
            // made.
            for (int i = 0; i < Math.Min(count, MaxEncountersPerPlayer - spawnedFor); i++)
            {
                double angle = Random.NextDouble() * Math.PI * 2;
                // At a spawner, creatures fall evenly over a disc of that radius. Elsewhere they
                // form a ring 75–100% out, so the default of 8 places them 6 to 8 m away.
                double meters = where == "at_spawner" ? Math.Sqrt(Random.NextDouble()) * distance : distance * (0.75 + Random.NextDouble() * 0.25);
                string err = Make(def, def.Base, creatureId, cx + Math.Cos(angle) * meters, cy, cz + Math.Sin(angle) * meters,
                                  Random.NextDouble() * 360, "encounter", "encounter:" + (from.Length > 0 ? from : "effect"),
                                  0, who, pursuer, expiresMs, out _);
                if (err.Length > 0)
                {
                    Refused(who, creatureId, from, err);
                    break;
                }

                made++;
            }

            return made;
        }

        /// <summary>The spot an encounter is spread around: the player, an NPC beside them, or a spawner placement.</summary>
        bool Centre(string who, string where, Effect effect, EffectContext context, out double x, out double y, out double z, out string why)
        {
            x = y = z = 0;
            why = string.Empty;
            IWorldView view = _placements.World;
            // Every case needs the player to be visible, even when the centre is an NPC or a
            // spawner.
            if (view == null || !view.TryGetPlayer(who, out double px, out double py, out double pz, out _))
            {
                why = "the server cannot see the player";
                return false;
            }

            switch (where)
            {
                case "near_npc":
                    NpcPlacementRecord placement = context.NpcId.Length > 0 ? _placements.PlacementInReach(who, context.NpcId) : null;
                    if (placement == null)
                    {
                        why = "there is no NPC beside them";
                        return false;
                    }
                    x = placement.X;
                    y = placement.Y;
                    z = placement.Z;
                    return true;
                case "at_spawner":
                    // A missing or non-long placement argument looks up placement 0.
                    SpawnerPlacementRecord at = _store.SpawnerPlacement(Whole(effect, "placement", 0));
                    if (at == null)
                    {
                        why = "there is no spawner placement #" + Whole(effect, "placement", 0).ToString(CultureInfo.InvariantCulture);
                        return false;
                    }
                    x = at.X;
                    y = at.Y;
                    z = at.Z;
                    return true;
                default:
                    x = px;
                    y = py;
                    z = pz;
                    return true;
            }
        }

        /// <summary>Logs why a creature spawn did not go; returns none made.</summary>
        int Refused(string who, string creatureId, string from, string why)
        {
            _log.Info("ALIVE creatures: did not spawn " + creatureId + " for " + who + (from.Length > 0 ? " (" + from + ")" : string.Empty) + ": " + why + ".");
            return 0;
        }

        /// <value>Takes away an admin's hand-spawned creatures, one place's, or all; returns how many.</value>
        public int Clear(CreatureClearScope scope, string admin, long placementId)
        {
            int taken = 0;
            foreach (AliveCreatureRecord r in _store.AliveCreatures())
            {
                bool match = scope == CreatureClearScope.Mine
                             ? r.SpawnKind == "hand" && string.Equals(r.OwnerPlatformId, admin, StringComparison.Ordinal)
                             : scope == CreatureClearScope.Place
                                 ? r.PlacementId == placementId
                                 : true;
                if (!match)
                {
                    continue;
                }

                Take(r, "an admin removed it");
                taken++;
            }

            return taken;
        }

        void Take(AliveCreatureRecord c, string why)
        {
            long now = NowMs();
            // A false result means the record was already ended, so nothing more is done. That
            // makes a second Take of the same creature harmless.
            if (!_store.EndAliveCreature(c.Uid, "removed", now))
            {
                return;
            }

            _near.Remove(c.Uid);
            // The wait is set before the object is removed, so the lair does not wake again in the
            // same round.
            LairEmptied(c, now);
            World?.Remove(c.Uid);
            _log.Info("ALIVE creatures: took away " + c.CreatureId + " (" + c.Uid + "): " + why + ".");
        }

        // ==== Deaths: who gets the job and the drops ============================

        /// <summary>
        /// Game thread: ALIVE's creature died. Credits the players near it
        /// at that moment, gives drops once only, and returns what happened
        /// for the message to the killer.
        ///
        /// A creature that is not one of ALIVE's is refused quietly: the
        /// game fires the same event for everything that dies.
        /// </summary>
        public string Died(string uid, double x, double y, double z, CreatureTraits traits = null)
        {
            AliveCreatureRecord record = _store.AliveCreature(uid);
            if (record == null || record.State != "alive")
            {
                return "not one of ALIVE's creatures, or already dealt with";
            }

            long now = NowMs();
            // Only one path can end a record, so this is where drops and credit become once-only.
            // If another path ended it first, this one stops here.
            if (!_store.EndAliveCreature(uid, "dead", now))
            {
                return "already dealt with";
            }

            CreatureDefinition creature = Creature(record.CreatureId);
            // The witness list is read before it is dropped, because the drop check below needs
            // it. Tame owners are never in the credited list, so they can never pass that check.
            _near.TryGetValue(uid, out Dictionary<string, long> witnessed);
            _near.Remove(uid);

            IReadOnlyList<PlayerAt> players = World?.Players() ?? Array.Empty<PlayerAt>();
            List<string> near = players.Where(p => Distance(p.X, p.Y, p.Z, x, y, z) <= _kills.Options.CreditRadius)
                .Select(p => p.PlatformId).Distinct(StringComparer.Ordinal).ToList();

            // A hand-spawned creature counts only for the admin who made it,
            // and only where they may test kills.
            if (record.SpawnKind == "hand")
            {
                near = near.Where(p => string.Equals(p, record.OwnerPlatformId, StringComparison.Ordinal) && _kills.TestKills(p)).ToList();
            }
            // A lair's creature counts for those who hold its step; a
            // quest's creature for the player it was made for.
            else if (record.Step.Length > 0)
            {
                HashSet<string> holders = HoldersOf(record.QuestId, record.Step);
                // HoldersOf returns an empty set when the quest store cannot be read, so the
                // creature then credits nobody.
                near = near.Where(holders.Contains).ToList();
                // The record is already ended above, so the lair's wait is set here rather than
                // through Take.
                LairEmptied(record, now);
            }
            else if (record.QuestId.Length > 0)
            {
                near = near.Where(p => string.Equals(p, record.OwnerPlatformId, StringComparison.Ordinal)).ToList();
            }

            string refused = string.Empty;
            List<string> tame = new List<string>();
            if (_kills.Options.RequireHit)
            {
                IReadOnlyCollection<string> struck = _kills.HittersOf(uid);
                int before = near.Count;
                // This keeps the list from before the hit filter, so a tame's owner can still be
                // found even if they were filtered out for not striking it themselves.
                List<string> wasNear = near;
                near = near.Where(p => struck.Contains(p) || _kills.TestKills(p)).ToList();
                if (near.Count < before)
                {
                    refused = (near.Count == 0 ? "nobody near was seen to hurt it" : (before - near.Count).ToString(CultureInfo.InvariantCulture) + " near did not hurt it");
                }

                // Owners of tames that hurt it get its jobs, but no drops.
                if (_kills.TamesCount && record.SpawnKind != "hand" && record.Step.Length == 0 && record.QuestId.Length == 0)
                {
                    IEnumerable<string> owners = _kills.TameFollowersNear(uid, record.CreatureId, x, y, z, wasNear);
                    // Anyone already credited is left out here, so one player is never counted
                    // both ways.
                    tame = owners.Where(p => !near.Contains(p)).ToList();
                }
            }

            _kills.ForgetHits(uid);
            string label = creature?.Envelope.DisplayName ?? record.CreatureId;
            string isA = creature?.Base ?? record.CreatureId;
            // CreditAlive is skipped entirely when there is nobody to credit, and credited is then
            // 0.
            int credited = near.Count == 0 && tame.Count == 0 ? 0
                : _kills.CreditAlive(uid, record.CreatureId, isA, creature?.CountsAsBase ?? false, near, x, y, z, traits, tame);
            if (DebugLog.Server.On(DebugArea.Creatures))
            {
                DebugLog.Server.Write(DebugArea.Creatures,
                    label + " (" + record.CreatureId + ", " + record.SpawnKind
                    + (record.Step.Length > 0 ? ", lair of " + record.QuestId + "/" + record.Step : string.Empty)
                    + ") died at " + x.ToString("0", CultureInfo.InvariantCulture)
                    + ", " + y.ToString("0", CultureInfo.InvariantCulture)
                    + ", " + z.ToString("0", CultureInfo.InvariantCulture)
                    + "; players within " + _kills.Options.CreditRadius.ToString("0", CultureInfo.InvariantCulture) + " m: "
                    + string.Join(", ", players.Where(p => Distance(p.X, p.Y, p.Z, x, y, z) <= _kills.Options.CreditRadius).Select(p => p.PlatformId))
                    + "; credited: " + (near.Count == 0 ? "nobody" : string.Join(", ", near) + " (" + credited.ToString(CultureInfo.InvariantCulture) + " quest step(s) moved)"));
            }

            List<string> log = new List<string>();
            log.Add(near.Count == 0 ? (refused.Length > 0 ? refused : record.Step.Length > 0 ? "nobody with its quest step was near" : "nobody shares it")
                                    : "credited to " + string.Join(", ", near) + " (" + credited + " quest step(s))" + (refused.Length > 0 ? "; " + refused : string.Empty));
            if (tame.Count > 0 && (near.Count > 0 || credited > 0))
            {
                log.Add("a tame hurt it for " + string.Join(", ", tame) + ": jobs only, no drops"
                        + (near.Count == 0 ? " (" + credited + " job step(s))" : string.Empty));
            }

            // A creature with a defeat key sets it as a world key; a
            // hand-spawned one only when somebody was credited.
            string defeatKey = creature == null ? null : creature.DefeatKey;
            // For spawn kinds other than hand, the key is set even when nobody was credited.
            if (defeatKey != null && defeatKey.Length > 0 && (record.SpawnKind != "hand" || near.Count > 0))
            {
                World?.SetWorldKey(defeatKey);
                log.Add("world key " + defeatKey + " set");
            }

            // A kind that drops as its base leaves its drops to the game; its
            // own table is rolled for each credited player who was near it lately.
            if (creature != null && creature.Drops != "as_base" && creature.DropTable.Count > 0)
            {
                int givenTo = 0;
                foreach (string player in near)
                {
                    // A credited player gets drops only if they stood within the credit radius
                    // during a Tick in the last minute. Standing near at the moment of death is
                    // not enough: someone witnessed at 10:00:00.000 still qualifies at
                    // 10:01:00.000 but not a millisecond later.
                    if (witnessed == null || !witnessed.TryGetValue(player, out long sawAt) || now - sawAt > DropWitnessMs)
                    {
                        continue;
                    }

                    List<GrantItem> items = Roll(creature);
                    if (items.Count == 0)
                    {
                        continue;
                    }

                    // The grant key is the creature uid joined with the player's id, clipped to 64
                    // characters. That gives one key per creature per player.
                    _grants.Give(player, 8, "creature", Clip(uid + ":" + player, 64),
                                 "From " + label, items);
                    givenTo++;
                }

                log.Add(givenTo == 0 ? "no drops given" : "drops given to " + givenTo.ToString(CultureInfo.InvariantCulture) + " player(s)");
            }

            _log.Info("ALIVE creatures: " + label + " (" + record.CreatureId + ", " + uid + ") died at " + Where(x, y, z)
                      + ": " + string.Join("; ", log) + ".");
            return string.Join("; ", log);
        }

        /// <summary>Game thread: a sentry killed this creature: it ends, and counts and drops for nobody.</summary>
        public void KilledBySentry(string uid, double x, double y, double z)
        {
            AliveCreatureRecord record = _store.AliveCreature(uid);
            long now = NowMs();
            if (record == null || record.State != "alive" || !_store.EndAliveCreature(uid, "dead", now))
            {
                return;
            }

            // The witnesses and hits are dropped, so nothing from this creature is left to credit.
            _near.Remove(uid);
            _kills.ForgetHits(uid);
            // A lair's creature still lets its lair wake again.
            if (record.Step.Length > 0)
            {
                LairEmptied(record, now);
            }

            string label = Creature(record.CreatureId)?.Envelope.DisplayName ?? record.CreatureId;
            if (DebugLog.Server.On(DebugArea.Creatures))
            {
                DebugLog.Server.Write(DebugArea.Creatures,
                    label + " (" + record.CreatureId + ") was killed by a sentry at " + Where(x, y, z) + "; credited: nobody");
            }
            _log.Info("ALIVE creatures: " + label + " (" + record.CreatureId + ", " + uid + ") was killed by a sentry at "
                      + Where(x, y, z) + ": it counts for nobody, and drops nothing.");
        }

        /// <summary>Game thread: the game reported this creature gone without a death sign.</summary>
        public void Gone(string uid, string why)
        {
            AliveCreatureRecord record = _store.AliveCreature(uid);
            long now = NowMs();
            // There is no state check here: whichever path ends the record first wins, and a
            // second report does nothing.
            if (record == null || !_store.EndAliveCreature(uid, "gone", now))
            {
                return;
            }

            _near.Remove(uid);
            LairEmptied(record, now);
            _log.Info("ALIVE creatures: " + record.CreatureId + " (" + uid + ") went without a death sign (" + why
                      + "); nothing was credited.");
        }

        /// <summary>Game thread: whether ALIVE still thinks its creature is in the world.</summary>
        public bool IsAlive(string uid)
        {
            AliveCreatureRecord record = _store.AliveCreature(uid);
            return record != null && record.State == "alive";
        }

        /// <summary>
        /// One roll of a kind's drop table, capped at sixteen kinds of item.
        /// </summary>
        List<GrantItem> Roll(CreatureDefinition def)
        {
            List<GrantItem> rolled = new List<GrantItem>();
            foreach (CreatureDrop row in def.DropTable)
            {
                // A Chance of 1 or more always drops and uses no random number. A Chance of 0.25
                // drops when the draw is below 0.25.
                if (row.Chance < 1 && Random.NextDouble() >= row.Chance)
                {
                    continue;
                }

                // The range is inclusive: Min 2 and Max 4 gives 2 + Next(3), so 2 to 4. When Min
                // is at or above Max, Min is used as it is.
                int count = row.Min >= row.Max ? row.Min : row.Min + Random.Next(row.Max - row.Min + 1);
                if (count <= 0)
                {
                    continue;
                }

                // Rows for the same item are merged into one entry. The merged entry moves to the
                // end of the list, which matters for the cut to sixteen below.
                GrantItem existing = rolled.FirstOrDefault(i => string.Equals(i.Prefab, row.Item, StringComparison.Ordinal));
                if (existing != null)
                {
                    rolled.Remove(existing);
                    count += existing.Count;
                }

                rolled.Add(new GrantItem { Prefab = row.Item, Count = count, Quality = 1 });
            }

            // Entries are unique by prefab, so this keeps at most sixteen kinds of item. The
            // quantities are not limited.
            return rolled.Take(16).ToList();
        }

        void Witness(string uid, string platformId, long now)
        {
            if (!_near.TryGetValue(uid, out Dictionary<string, long> seen))
            {
                seen = new Dictionary<string, long>(StringComparer.Ordinal);
                _near[uid] = seen;
            }

            seen[platformId] = now;
        }

        // ==== Places an admin puts down ==========================================

        /// <summary>
        /// Follows the world map's creature spots when they change: a
        /// placement on a spot moves with it, and lets go of it once the
        /// spot is gone.
        /// </summary>
        void FollowSpots(long now)
        {
            long generation = SpotGeneration == null ? 0 : SpotGeneration();
            // _spotsSeen starts at -1, so the first Tick with SpotByKey set always looks. With
            // SpotGeneration null, the generation reads as 0 from then on.
            if (generation == _spotsSeen || SpotByKey == null)
            {
                return;
            }

            _spotsSeen = generation;
            bool changed = false;
            foreach (SpawnerPlacementRecord placed in _store.SpawnerPlacements().Where(p => p.SpotKey.Length > 0))
            {
                SpotRecord spot = SpotByKey(placed.SpotKey);
                // The placement keeps its current position when its spot is no longer for
                // creatures.
                if (spot == null || !spot.ForCreatures)
                {
                    // No longer a place for creatures: stay where it was put.
                    _store.SetSpawnerPlacementSpot(placed.PlacementId, string.Empty, now);
                    _log.Info("ALIVE creatures: " + placed.SpawnerId + " (#" + placed.PlacementId
                              + ") stays at " + Where(placed.X, placed.Y, placed.Z) + "; the creature spot "
                              + placed.SpotKey + " is gone.");
                    changed = true;
                    continue;
                }

                // Where the spot's ground is unknown, the placement keeps its own height.
                double y = spot.GroundUnknown ? placed.Y : spot.Y;
                // Differences under 0.05 m on each axis are left alone, so spot updates do not
                // rewrite placements over rounding noise.
                if (Math.Abs(spot.X - placed.X) < 0.05 && Math.Abs(spot.Z - placed.Z) < 0.05
                    && Math.Abs(y - placed.Y) < 0.05)
                {
                    continue;
                }

                _store.MoveSpawnerPlacement(placed.PlacementId, spot.X, y, spot.Z, placed.RotY, now);
                _log.Info("ALIVE creatures: " + placed.SpawnerId + " (#" + placed.PlacementId + ") moved with the creature spot "
                          + spot.Key + " to " + Where(spot.X, y, spot.Z) + ".");
                changed = true;
            }

            if (changed)
            {
                EventHandler h = Changed;
                if (h != null)
                {
                    h(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Puts a spawner down at the admin's standing spot or a given one,
        /// put on a creature spot where one is near. Returns the record, or
        /// null with a reason there is none.
        /// </summary>
        /// <param name="spot">Where to put it, or null where the admin's own standing spot is used.</param>
        public SpawnerPlacementRecord Place(string admin, string spawnerId, string label,
                                            (double x, double y, double z, double facing)? spot, out string refusal)
        {
            refusal = string.Empty;
            if (Spawner(spawnerId) == null)
            {
                refusal = "there is no published spawner '" + spawnerId + "'";
                return null;
            }

            double x, y, z, facing;
            if (spot == null)
            {
                if (_placements.World == null || !_placements.World.TryGetPlayer(admin, out x, out y, out z, out facing))
                {
                    refusal = "the server cannot see where you are standing yet";
                    return null;
                }
            }
            else
            {
                (x, y, z, facing) = spot.Value;
                if (!_placements.SpotAllowed(admin, x, y, z, out refusal))
                {
                    return null;
                }
            }

            // Snaps to a creature spot within 4 m. The height is taken from the spot only when its
            // ground is known.
            SpotRecord at = SpotNear(x, z);
            if (at != null)
            {
                x = at.X;
                z = at.Z;
                if (!at.GroundUnknown)
                {
                    y = at.Y;
                }
            }

            long now = NowMs();
            SpawnerPlacementRecord made = _store.AddSpawnerPlacement(spawnerId, label ?? string.Empty, x, y, z,
                                                                     Turn(facing), admin, now);
            // The record is read again so the returned placement carries its SpotKey.
            if (at != null && _store.SetSpawnerPlacementSpot(made.PlacementId, at.Key, now))
            {
                made = _store.SpawnerPlacement(made.PlacementId) ?? made;
            }

            _log.Info("ALIVE creatures: " + admin + " placed " + spawnerId + " (#" + made.PlacementId + ") at " + Where(x, y, z)
                      + (at != null ? " on the creature spot " + at.Key : string.Empty) + ".");
            EventHandler h = Changed;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }

            return made;
        }

        /// <summary>
        /// Puts a spawner on one of the world map's creature spots by its
        /// key, so it moves with that spot.
        /// </summary>
        public SpawnerPlacementRecord PlaceOnSpot(string by, string spawnerId, string spotKey, string label,
                                                  out string refusal)
        {
            refusal = string.Empty;
            if (Spawner(spawnerId) == null)
            {
                refusal = "there is no published spawner '" + spawnerId + "'; publish it first";
                return null;
            }

            SpotRecord spot = SpotByKey == null ? null : SpotByKey(spotKey ?? string.Empty);
            if (spot == null || !spot.ForCreatures)
            {
                refusal = "this world has no creature spot " + spotKey;
                return null;
            }

            long now = NowMs();
            SpawnerPlacementRecord made = _store.AddSpawnerPlacement(spawnerId, label ?? string.Empty, spot.X, spot.Y, spot.Z,
                                                                     0, by ?? string.Empty, now);
            _store.SetSpawnerPlacementSpot(made.PlacementId, spot.Key, now);
            made = _store.SpawnerPlacement(made.PlacementId) ?? made;

            _log.Info("ALIVE creatures: " + by + " placed " + spawnerId + " (#" + made.PlacementId + ") on the creature spot "
                      + spot.Key + " at " + Where(spot.X, spot.Y, spot.Z)
                      + (spot.GroundUnknown ? " (its height is found once a player is near)" : string.Empty) + ".");
            EventHandler h = Changed;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }

            return made;
        }

        /// <summary>The nearest creature spot within <see cref="OnSpotWithin"/> m of a point; null if there is none.</summary>
        SpotRecord SpotNear(double x, double z)
        {
            IReadOnlyList<SpotRecord> spots = CreatureSpots == null ? null : CreatureSpots();
            if (spots == null)
            {
                return null;
            }

            SpotRecord best = null;
            // This is OnSpotWithin squared, measured on x and z only. The use of <= means a later
            // spot at the same distance wins.
            double bestDistanceSquared = 4 * 4d;
            foreach (SpotRecord s in spots)
            {
                double dx = s.X - x;
                double dz = s.Z - z;
                double distanceSquared = dx * dx + dz * dz;
                if (distanceSquared <= bestDistanceSquared)
                {
                    bestDistanceSquared = distanceSquared;
                    best = s;
                }
            }

            return best;
        }

        /// <summary>
        /// Moves a spawner placement, put on a creature spot where one is
        /// near the new point.
        /// </summary>
        public SpawnerPlacementRecord Move(string admin, long placementId, double x, double y, double z, double facing,
                                           out SpawnerPlacementRecord before, out string refusal)
        {
            before = _store.SpawnerPlacement(placementId);
            if (before == null)
            {
                refusal = "no spawner placement " + placementId.ToString(CultureInfo.InvariantCulture) + " in the world";
                return null;
            }

            if (!_placements.SpotAllowed(admin, x, y, z, out refusal))
            {
                return null;
            }

            SpotRecord at = SpotNear(x, z);
            if (at != null)
            {
                x = at.X;
                z = at.Z;
                if (!at.GroundUnknown)
                {
                    y = at.Y;
                }
            }

            long now = NowMs();
            _store.MoveSpawnerPlacement(placementId, x, y, z, Turn(facing), now);
            // The spot link is rewritten only when it changed.
            if (!string.Equals(before.SpotKey, at == null ? string.Empty : at.Key, StringComparison.Ordinal))
            {
                _store.SetSpawnerPlacementSpot(placementId, at == null ? string.Empty : at.Key, now);
            }

            SpawnerPlacementRecord after = _store.SpawnerPlacement(placementId);
            _log.Info("ALIVE creatures: " + admin + " moved " + after.SpawnerId + " (#" + placementId + ") to " + Where(x, y, z)
                      + (at != null ? " on the creature spot " + at.Key : string.Empty) + ".");
            EventHandler h = Changed;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }

            return after;
        }

        /// <summary>Takes a placement away and everything it still has alive.</summary>
        public SpawnerPlacementRecord Remove(string admin, long placementId)
        {
            SpawnerPlacementRecord p = _store.SpawnerPlacement(placementId);
            if (p == null || !_store.RemoveSpawnerPlacement(placementId))
            {
                return null;
            }

            // The placement's creatures are taken away after the placement itself is gone from the
            // store.
            Clear(CreatureClearScope.Place, admin, placementId);
            _log.Info("ALIVE creatures: " + admin + " removed " + p.SpawnerId + " (#" + placementId + ").");
            EventHandler h = Changed;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }

            return p;
        }

        /// <summary>A spawner's id was deleted from the content: its placements go with it.</summary>
        public int SpawnerDeleted(string spawnerId)
        {
            List<long> placements = _store.SpawnerPlacements()
                .Where(p => string.Equals(p.SpawnerId, spawnerId, StringComparison.Ordinal))
                .Select(p => p.PlacementId).ToList();
            foreach (long placementId in placements)
            {
                // The creatures are cleared while their placements still exist. An empty admin is
                // passed because Place scope ignores it.
                Clear(CreatureClearScope.Place, string.Empty, placementId);
            }

            int removed = _store.RemoveSpawnerPlacements(spawnerId);
            if (removed > 0)
            {
                EventHandler changed = Changed;
                if (changed != null)
                {
                    changed(this, EventArgs.Empty);
                }
            }

            return removed;
        }

        // ==== Altars ==============================================================

        /// <summary>What a player is shown at an altar; null with a reason if it is not. Game thread.</summary>
        public AltarState AltarOpen(string platformId, long placementId, uint seq, out string refusal)
        {
            SpawnerDefinition altar = AltarFor(platformId, placementId, out SpawnerPlacementRecord placement, out refusal);
            if (altar == null || placement == null)
            {
                return null;
            }

            string why = WhyNot(altar, placement, out uint left);
            return State(altar, placement, seq, why, left);
        }

        /// <summary>
        /// Asks for the altar's offering through the altar's till and, once
        /// it is taken, makes what the altar calls. Returns the payment
        /// request, or null with a reason; <paramref name="state"/> is what
        /// the player is shown meanwhile.
        /// </summary>
        public PaymentRequest AltarOffer(string platformId, long placementId, uint seq, out AltarState state, out string refusal)
        {
            state = null;
            SpawnerDefinition altar = AltarFor(platformId, placementId, out SpawnerPlacementRecord placement, out refusal);
            if (altar == null || placement == null)
            {
                return null;
            }

            string why = WhyNot(altar, placement, out uint left);
            if (why.Length > 0)
            {
                state = State(altar, placement, seq, why, left);
                refusal = why;
                return null;
            }

            // The offering, item by item.
            Dictionary<string, int> charges = altar.Offering.ToDictionary(o => o.Item, o => o.Count, StringComparer.Ordinal);
            PaymentRequest asked = _payments.Ask(platformId, AltarTill(placementId), charges,
                "An offering at " + altar.Envelope.DisplayName, seq, arrived => Resolve(placementId, platformId, arrived), out refusal);
            if (asked == null)
            {
                return null;
            }

            state = State(altar, placement, seq, "Waiting for your offering.", 0);
            return asked;
        }

        /// <summary>
        /// Taken or declined. Taking it makes what the altar calls, near the
        /// altar; where that cannot be done, the offering is given back.
        /// </summary>
        bool Resolve(long placementId, string platformId, bool arrived)
        {
            if (!arrived)
            {
                return false;
            }

            SpawnerPlacementRecord placed = _store.SpawnerPlacement(placementId);
            SpawnerDefinition altar = placed == null ? null : Spawner(placed.SpawnerId);
            // Cooldown, one-at-a-time, world readiness and the pick are checked again at payment
            // time. A false return gives the offering back.
            string fault = placed == null || altar == null ? "the altar is gone" : WhyNot(altar, placed, out _);
            string err = fault.Length > 0 ? fault : SpawnHere(altar, placed, "altar", platformId, string.Empty, 0, out _);
            if (err.Length > 0)
            {
                _log.Info("ALIVE creatures: altar #" + placementId + " took no offering from " + platformId
                          + ": " + err + "; it is given back.");
                Push?.Invoke(platformId, Say("Nothing answers. Your offering is given back."));
                return false;
            }

            _log.Info("ALIVE creatures: " + platformId + " made an offering at altar #" + placementId
                      + " (" + altar.Id + ").");
            foreach (PlayerAt player in World?.Players() ?? Array.Empty<PlayerAt>())
            {
                if (Distance(player.X, player.Y, player.Z, placed.X, placed.Y, placed.Z) <= AltarHeard)
                {
                    Push?.Invoke(player.PlatformId, Say(altar.SummonedMessage));
                }
            }

            // The offerer is sent the altar's state as it is now.
            Push?.Invoke(platformId, State(altar, placed, 0, WhyNot(altar, placed, out uint left), left));
            return true;
        }

        /// <summary>
        /// One till per altar placement: negative, so an altar never shares
        /// a till with a content payment.
        /// </summary>
        public static long AltarTill(long placementId)
        {
            // Placement 12 uses till -12. The negative sign keeps altar tills apart from any
            // non-negative till.
            return -placementId;
        }

        /// <summary>The placed, enabled altar a player is within reach of; null with a reason otherwise.</summary>
        SpawnerDefinition AltarFor(string platformId, long placementId, out SpawnerPlacementRecord placement, out string refusal)
        {
            refusal = string.Empty;
            placement = _store.SpawnerPlacement(placementId);
            SpawnerDefinition altar = placement == null ? null : Spawner(placement.SpawnerId);
            if (placement == null || altar == null || !altar.IsAltar || !placement.Enabled)
            {
                // The placement is cleared on refusal, so callers only ever see a placement that
                // passed every check.
                refusal = "There is no altar there.";
                placement = null;
                return null;
            }

            IWorldView view = _placements.World;
            if (view == null || !view.TryGetPlayer(platformId, out double x, out double y, out double z, out _)
                || Distance(x, y, z, placement.X, placement.Y, placement.Z) > AltarReach)
            {
                refusal = "You walked away.";
                placement = null;
                return null;
            }

            return altar;
        }

        /// <summary>Why an offering cannot be made now, and the seconds until it can be. Empty if it can.</summary>
        string WhyNot(SpawnerDefinition altar, SpawnerPlacementRecord placement, out uint left)
        {
            left = 0;
            long now = NowMs();
            long readyAt = placement.LastSpawnMs + altar.CooldownSeconds * 1000L;
            // A LastSpawnMs of 0 means the altar has never called anything, so there is no
            // cooldown.
            if (placement.LastSpawnMs > 0 && now < readyAt)
            {
                // This rounds up to whole seconds. 1001 ms left gives (1001 + 999) / 1000 = 2, and
                // 1 ms left gives 1.
                left = (uint)Math.Max(1, (readyAt - now + 999) / 1000);
                return "It is quiet. Come back in " + Duration(left) + ".";
            }

            if (altar.OneAtATime && AliveAt(placement.PlacementId) > 0)
            {
                return "What it called still lives.";
            }

            if (World == null || !World.Ready)
            {
                return "Nothing answers yet.";
            }

            if (Pick(altar) == null)
            {
                return "Nothing answers.";
            }

            return string.Empty;
        }

        AltarState State(SpawnerDefinition altar, SpawnerPlacementRecord placement, uint seq, string why, uint left)
        {
            return new AltarState
            {
                InReplyToSeq = seq,
                PlacementId = (ulong)placement.PlacementId,
                Title = WireText.Clip(altar.Envelope.DisplayName, 64),
                Prompt = WireText.Clip(altar.Prompt, 128),
                Calls = WireText.Clip(Calls(altar), 128),
                Offering = altar.Offering.Take(4)
                    .Select(o => new AltarItem { Item = o.Item, Count = (ushort)Math.Min(ushort.MaxValue, o.Count) }).ToList(),
                CanOffer = why.Length == 0,
                WhyNot = WireText.Clip(why, 256),
                CooldownLeftSeconds = left
            };
        }

        /// <summary>What the altar calls: one name, or how many different creatures it may be.</summary>
        string Calls(SpawnerDefinition altar)
        {
            List<string> names = altar.Creatures.Select(c => c.Id.HasValue
                                                             ? (Creature(c.Creature)?.Envelope.DisplayName ?? c.Creature)
                                                             : c.Creature).Distinct(StringComparer.Ordinal).ToList();
            // An altar with no creatures at all reads "one of 0 creatures".
            return names.Count == 1 ? names[0] : "one of " + names.Count.ToString(CultureInfo.InvariantCulture) + " creatures";
        }

        /// <summary>A line of text shown in the centre of a player's screen.</summary>
        static Notice Say(string text)
        {
            // Severity 0, with the text clipped to 512 characters and placed in the centre.
            return new Notice { Severity = 0, MessageKey = "alive.say", Params = new[] { WireText.Clip(text, 512), "center" } };
        }

        static string Duration(uint seconds)
        {
            // Below 120 s the wait is shown in seconds, and from there in minutes rounded up. 120
            // gives 2 minutes and 121 gives 3.
            return seconds < 120
                ? seconds.ToString(CultureInfo.InvariantCulture) + " seconds"
                : ((seconds + 59) / 60).ToString(CultureInfo.InvariantCulture) + " minutes";
        }

        T Published<T>(string id, AliveIdKind kind) where T : class
        {
            PackLoadResult result = _content.Current;
            // An id that does not parse, or that names another kind, gives null and not an error.
            if (result == null || !AliveId.TryParse(id ?? string.Empty, out AliveId parsed, out _) || parsed.Kind != kind)
            {
                return null;
            }

            return result.Published.TryGetValue(parsed, out LoadedDefinition record) ? record.Definition as T : null;
        }

        IReadOnlyList<T> All<T>() where T : ContentDefinition
        {
            PackLoadResult result = _content.Current;
            return result == null
                ? Array.Empty<T>()
                : result.Published.Values.Select(l => l.Definition).OfType<T>()
                    .OrderBy(d => d.Envelope.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static long Whole(Effect effect, string name, long fallback)
        {
            // Only a long counts as a whole number. A double or a string falls back.
            return effect.Args.TryGetValue(name, out object v) && v is long value ? value : fallback;
        }

        static string Word(Effect effect, string name, string fallback)
        {
            // An empty string falls back just like a missing one.
            return effect.Args.TryGetValue(name, out object v) && v is string value && value.Length > 0 ? value : fallback;
        }

        static double Distance(double ax, double ay, double az, double bx, double by, double bz)
        {
            double dx = ax - bx, dy = ay - by, dz = az - bz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        static int Zone(double coordinate)
        {
            // Cuts the world into 64 m cells whose centres sit on multiples of 64. Each cell runs
            // from 64k-32 up to but not including 64k+32. For example, x = 100 gives floor(132/64)
            // = 2, x = -32 gives 0, and x = -33 gives -1.
            return (int)Math.Floor((coordinate + 32) / 64.0);
        }

        static double Turn(double degrees)
        {
            // The result falls in [0, 360): -90 becomes 270 and 450 becomes 90.
            double d = degrees % 360.0;
            return d < 0 ? d + 360.0 : d;
        }

        static string Where(double x, double y, double z)
        {
            // Each value is truncated toward zero, so -3.7 shows as -3.
            return ((int)x).ToString(CultureInfo.InvariantCulture) + ", " + ((int)y).ToString(CultureInfo.InvariantCulture)
                   + ", " + ((int)z).ToString(CultureInfo.InvariantCulture);
        }

        static string Clip(string s, int max)
        {
            return s.Length <= max ? s : s.Substring(0, max);
        }

        long NowMs()
        {
            // The clock's value is read as UTC whatever its Kind, so the milliseconds stay the
            // same across server time zones.
            return new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        // ==== Quest lairs =========================================================

        /// <value>
        /// Every open quest step that carries a lair, with the player who
        /// holds it; read from the quest store.
        /// </value>
        public Func<IReadOnlyList<LairStep>> OpenLairs { get; set; }

        /// <summary>How often the lairs are looked at.</summary>
        public const long LairCheckEveryMs = 2000;

        /// <summary>Soonest a lair is looked at again after it woke or could not wake.</summary>
        public const long LairRetryMs = 15000;

        readonly Dictionary<string, long> _lairNext = new Dictionary<string, long>(StringComparer.Ordinal);
        readonly Dictionary<string, string> _lairWaitingSaid = new Dictionary<string, string>(StringComparer.Ordinal);
        long _nextLairCheck;

        /// <summary>
        /// Where a lair sits: the world map's creature spot it names, or its
        /// own coordinates. False where the world has no such spot or the
        /// coordinates are incomplete; <paramref name="flat"/> where the
        /// spot's ground is unknown.
        /// </summary>
        public bool LairPoint(SpawnWhenNear lair, out double x, out double y, out double z, out bool flat)
        {
            x = y = z = 0;
            flat = false;
            if (lair == null)
            {
                return false;
            }

            if (lair.Spot.HasValue)
            {
                SpotRecord at = SpotByKey == null ? null : SpotByKey(lair.Spot.ToString());
                if (at == null)
                {
                    return false;
                }

                x = at.X;
                y = at.Y;
                z = at.Z;
                flat = at.GroundUnknown;
                return true;
            }

            if (lair.At.Count < 3)
            {
                return false;
            }

            x = lair.At[0];
            y = lair.At[1];
            z = lair.At[2];
            return true;
        }

        /// <summary>
        /// Within a lair's radius, and within that radius (at least ten
        /// metres) of its height unless its ground is unknown.
        /// </summary>
        public bool NearLair(SpawnWhenNear lair, double x, double y, double z)
        {
            if (!LairPoint(lair, out double cx, out double cy, out double cz, out bool flat))
            {
                return false;
            }

            double dx = x - cx;
            double dz = z - cz;
            // The radius is horizontal. The height band is the radius but at least 10 m: Within 6
            // allows ±10 m and Within 25 allows ±25 m. An unknown ground skips the height check.
            return dx * dx + dz * dz <= lair.Within * lair.Within && (flat || Math.Abs(y - cy) <= Math.Max(lair.Within, 10));
        }

        /// <summary>A lair's key: one quest step in one quest.</summary>
        public static string LairKey(string questId, string objectiveId)
        {
            return questId + "/" + objectiveId;
        }

        /// <summary>
        /// Within a lair given by its own coordinates, by the same rule as
        /// <see cref="NearLair"/>.
        /// </summary>
        public static bool InLair(SpawnWhenNear lair, double x, double y, double z)
        {
            if (lair == null || lair.At.Count < 3)
            {
                return false;
            }

            double dx = x - lair.At[0];
            double dz = z - lair.At[2];
            // This has no spot lookup, so height is always checked.
            return dx * dx + dz * dz <= lair.Within * lair.Within && Math.Abs(y - lair.At[1]) <= Math.Max(lair.Within, 10);
        }

        /// <summary>
        /// Game thread: every quest step with a lair, who holds it, and who
        /// among them is standing in its lair right now. A lair wakes for
        /// the nearest holder standing in it; a lair's creature whose step
        /// nobody holds any more goes once nobody is near it.
        /// </summary>
        void Lairs(long now, IReadOnlyList<PlayerAt> players)
        {
            // Lairs are looked at no more than once every 2 s.
            if (OpenLairs == null || now < _nextLairCheck)
            {
                return;
            }

            _nextLairCheck = now + LairCheckEveryMs;
            IReadOnlyList<LairStep> steps = Holders();
            if (steps == null)
            {
                // On a failed read, the whole round is skipped, so no lair creature is taken away
                // because of a store error.
                return;   // the quest store could not be read this round
            }

            Dictionary<string, List<LairStep>> byKey = steps.GroupBy(s => s.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            // A lair whose creature is still here stays awake; a creature
            // whose step nobody holds any more goes when nobody is near.
            HashSet<string> stillAwake = new HashSet<string>(StringComparer.Ordinal);
            foreach (AliveCreatureRecord record in _store.AliveCreatures())
            {
                if (record.Step.Length == 0)
                {
                    continue;
                }

                // A lair creature whose step someone still holds keeps its lair awake. Otherwise
                // it is taken away once nobody is within NearMetres of its stored position.
                string key = LairKey(record.QuestId, record.Step);
                if (byKey.ContainsKey(key))
                {
                    stillAwake.Add(key);
                    continue;
                }

                if (!players.Any(p => Distance(p.X, p.Y, p.Z, record.X, record.Y, record.Z) <= NearMetres))
                {
                    Take(record, "nobody has its quest step any more");
                }
            }

            bool log = DebugLog.Server.On(DebugArea.Creatures);
            foreach (KeyValuePair<string, List<LairStep>> lair in byKey)
            {
                if (stillAwake.Contains(lair.Key))
                {
                    if (log)
                    {
                        DebugLog.Server.Changed(DebugArea.Creatures, "lair:" + lair.Key, "lair " + lair.Key + ": awake (its creature is in the world)");
                    }
                    continue;
                }

                if (_lairNext.TryGetValue(lair.Key, out long retryAt) && now < retryAt)
                {
                    if (log)
                    {
                        DebugLog.Server.Changed(DebugArea.Creatures, "lair:" + lair.Key, "lair " + lair.Key + ": waiting before it may wake again");
                    }
                    continue;
                }

                // The lair wakes when any of its holders is standing in it.
                LairStep hero = null;
                PlayerAt goneToIt = default(PlayerAt);
                double nearest = double.MaxValue;
                // The lair's place comes from the first holder's step. All entries under one key
                // share the same quest and objective.
                SpawnWhenNear area = lair.Value[0].Lair;
                if (!LairPoint(area, out double lx, out double ly, out double lz, out bool flat))
                {
                    LairWaits(lair.Key, now, "this world has no creature spot " + area.Spot.ToString() + " (make it on the World map, or in game with the ALIVE Admin Tool)");
                    if (log)
                    {
                        DebugLog.Server.Changed(DebugArea.Creatures, "lair:" + lair.Key, "lair " + lair.Key + ": waits for the creature spot " + area.Spot + ", which this world does not have");
                    }
                    continue;
                }

                foreach (LairStep step in lair.Value)
                {
                    foreach (PlayerAt player in players)
                    {
                        // A holder counts only while standing inside their own step's lair. Among
                        // those, the one nearest the lair's point wins, and a tie keeps the first
                        // found.
                        if (!string.Equals(player.PlatformId, step.PlatformId, StringComparison.Ordinal)
                            || !NearLair(step.Lair, player.X, player.Y, player.Z))
                        {
                            continue;
                        }

                        double meters = Distance(player.X, player.Y, player.Z, lx, ly, lz);
                        if (meters >= nearest)
                        {
                            continue;
                        }

                        nearest = meters;
                        hero = step;
                        goneToIt = player;
                    }
                }

                if (hero == null)
                {
                    if (log)
                    {
                        SpawnWhenNear shown = area;
                        string nearestName = string.Empty;
                        double d = double.MaxValue;
                        foreach (LairStep s in lair.Value)
                        {
                            foreach (PlayerAt p in players)
                            {
                                if (!string.Equals(p.PlatformId, s.PlatformId, StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                double g = Distance(p.X, p.Y, p.Z, lx, ly, lz);
                                if (g >= d)
                                {
                                    continue;
                                }
                                d = g;
                                nearestName = p.PlatformId;
                            }
                        }

                        DebugLog.Server.Changed(DebugArea.Creatures, "lair:" + lair.Key,
                            "lair " + lair.Key + " (" + shown.Creature + " at " + (shown.Spot.HasValue ? shown.Spot + ", " : string.Empty)
                            + lx.ToString("0", CultureInfo.InvariantCulture) + ", " + ly.ToString("0", CultureInfo.InvariantCulture)
                            + ", " + lz.ToString("0", CultureInfo.InvariantCulture) + "): asleep; on the step: "
                            + string.Join(", ", lair.Value.Select(s => s.PlatformId).Distinct(StringComparer.Ordinal))
                            + "; none within " + shown.Within.ToString("0", CultureInfo.InvariantCulture) + " m"
                            + (nearestName.Length > 0 ? " (nearest: " + nearestName + ", about "
                                                       + ((int)Math.Ceiling(d / 5) * 5).ToString(CultureInfo.InvariantCulture) + " m)" : " (none of them in the world)"));
                    }
                    continue;
                }

                Wake(lair.Key, hero, goneToIt, lair.Value, players, now);
            }

            // A lair nobody has any more needs nothing kept against it.
            foreach (string key in _lairNext.Where(p => p.Value <= now && !byKey.ContainsKey(p.Key)).Select(p => p.Key).ToList())
            {
                _lairNext.Remove(key);
                _lairWaitingSaid.Remove(key);
            }
        }

        void Wake(string key, LairStep step, PlayerAt hero, List<LairStep> holders, IReadOnlyList<PlayerAt> players, long now)
        {
            SpawnWhenNear lair = step.Lair;
            CreatureDefinition def = null;
            // A lair with an Id needs a published creature. Without one, its Creature is used as a
            // prefab name.
            if (lair.Id.HasValue && (def = Creature(lair.Creature)) == null)
            {
                LairWaits(key, now, "there is no published creature " + lair.Creature);
                return;
            }

            if (!LairPoint(lair, out double cx, out double cy, out double cz, out _))
            {
                LairWaits(key, now, "this world has no creature spot " + lair.Spot);
                return;
            }

            int made = 0;
            string why = string.Empty;
            for (int i = 0; i < lair.Count; i++)
            {
                // Spread around the lair's point.
                double angle = Random.NextDouble() * Math.PI * 2;
                double meters = lair.Spread <= 0 ? 0 : Math.Sqrt(Random.NextDouble()) * lair.Spread;
                // Lair creatures have the kind "encounter" with placement 0 and the waking holder
                // as owner. Their objective id in Step keeps them out of the encounter cap and the
                // quest checks in Tick.
                why = Make(def, def?.Base ?? lair.Creature, lair.Creature, cx + Math.Cos(angle) * meters, cy, cz + Math.Sin(angle) * meters,
                           Random.NextDouble() * 360, "encounter", "lair:" + key, 0, hero.PlatformId, step.QuestId, 0,
                           out _, step.ObjectiveId);
                // The first refusal stops the rest. The reason is kept for the log line when fewer
                // were made than wanted.
                if (why.Length > 0)
                {
                    break;
                }

                made++;
            }

            if (made == 0)
            {
                LairWaits(key, now, why);
                return;
            }

            _lairWaitingSaid.Remove(key);
            // A lair that woke is not looked at again for 15 s, even after its creatures are gone.
            _lairNext[key] = now + LairRetryMs;
            _log.Info("ALIVE creatures: the lair of " + key + " woke " + made.ToString(CultureInfo.InvariantCulture)
                      + " " + (def?.Envelope.DisplayName ?? lair.Creature) + " for "
                      + hero.PlatformId + (made < lair.Count ? " (" + lair.Count.ToString(CultureInfo.InvariantCulture) + " wanted: " + why + ")" : string.Empty) + ".");

            if (string.IsNullOrEmpty(lair.Message))
            {
                return;
            }

            // One line to each player who holds the step and is near it.
            HashSet<string> heard = new HashSet<string>(StringComparer.Ordinal);
            foreach (LairStep holder in holders)
            {
                foreach (PlayerAt player in players)
                {
                    if (string.Equals(player.PlatformId, holder.PlatformId, StringComparison.Ordinal)
                        && NearLair(lair, player.X, player.Y, player.Z) && heard.Add(player.PlatformId))
                    {
                        Push?.Invoke(player.PlatformId, Say(lair.Message));
                    }
                }
            }
        }

        /// <summary>One lair could not be woken just now, and will be thought about again shortly.</summary>
        void LairWaits(string key, long now, string why)
        {
            // Every failure sets the 15 s wait, but a reason is logged only when it differs from
            // the last one.
            _lairNext[key] = now + LairRetryMs;
            if (_lairWaitingSaid.TryGetValue(key, out string said) && said == why)
            {
                return;
            }

            _lairWaitingSaid[key] = why;
            _log.Info("ALIVE creatures: the lair of " + key + " waits: " + why + ".");
        }

        /// <summary>A step's creature went; its lair may wake again after its wait.</summary>
        void LairEmptied(AliveCreatureRecord c, long now)
        {
            if (c.Step.Length == 0)
            {
                return;
            }

            // The wait comes from the quest's current definition. It defaults to 60 s, that is
            // 60000 ms, when the step or its lair is gone.
            _lairNext[LairKey(c.QuestId, c.Step)] = now + (LairOf(c.QuestId, c.Step)?.AgainAfterSeconds ?? 60) * 1000L;
        }

        /// <summary>Which players currently hold a lair's step, drawn from the quest store.</summary>
        HashSet<string> HoldersOf(string questId, string step)
        {
            string key = LairKey(questId, step);
            return new HashSet<string>((Holders() ?? Array.Empty<LairStep>()).Where(s => s.Key == key)
                .Select(s => s.PlatformId), StringComparer.Ordinal);
        }

        IReadOnlyList<LairStep> Holders()
        {
            try
            {
                // A null OpenLairs reads as no lairs. A throwing one reads as a failure, and
                // callers get null.
                return OpenLairs?.Invoke() ?? Array.Empty<LairStep>();
            }
            catch (Exception failure)
            {
                _log.Failure("ALIVE creatures: could not read who has quest steps with lairs.", failure);
                return null;
            }
        }

        /// <summary>A step's lair from its quest's definition now; null if it has none, or is gone.</summary>
        SpawnWhenNear LairOf(string questId, string step)
        {
            QuestDefinition quest = Published<QuestDefinition>(questId, AliveIdKind.Quest);
            Objective objective = quest == null ? null : quest.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, step, StringComparison.Ordinal));
            // Only an argument of type SpawnWhenNear counts. Any other value leaves the step
            // without a lair.
            return objective != null && objective.Args.TryGetValue("spawn_when_near", out object v) ? v as SpawnWhenNear : null;
        }
    }
}
