/*
 * Keeps creatures out of protected places by stopping them being made and by steering them away.
 * Patches on the game's spawn routes (world spawner, creature spawner, nest, procreation, egg
 * growth and summon ability) work out a CreatureKind from the prefab, the parent or the summoner.
 * They ask NoSpawning, which consults the ProtectionView supplied through Use, and a forbidden
 * spawn is skipped or made to fail and noted in the debug log. Movement patches on BaseAI and a
 * target patch on MonsterAI ask the same view whether a kind is kept out of the ground ahead or
 * away from a target, and then turn the creature or clear its target. Kinds are cached for a few
 * seconds per character and for the whole session per prefab name. Each patch catches its own
 * errors, reports the first one through Failed, and lets the game go ahead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ALIVE.Core;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol.Messages;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Creatures in a protected place: hostile creatures and wild animals, whatever the way of
    /// making them — the world spawner, a spawn point, a nest, reproduction, an egg, a summons.
    /// </summary>
    [HarmonyPatch]
    internal static class PlaceCreaturePatches
    {
        /// <summary>
        /// Field accessors built once to read private game fields by name; the two MonsterAI
        /// targets are also written through them.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly AccessTools.FieldRef<Procreation, Tameable> Tamer =
            AccessTools.FieldRefAccess<Procreation, Tameable>("m_tameable");
        private static readonly AccessTools.FieldRef<Procreation, GameObject> Offspring =
            AccessTools.FieldRefAccess<Procreation, GameObject>("m_offspring");
        private static readonly AccessTools.FieldRef<EggGrow, GameObject> Grown =
            AccessTools.FieldRefAccess<EggGrow, GameObject>("m_grownPrefab");
        private static readonly AccessTools.FieldRef<EggGrow, bool> EggTamed =
            AccessTools.FieldRefAccess<EggGrow, bool>("m_tamed");
        private static readonly AccessTools.FieldRef<SpawnAbility, Character> Summoner =
            AccessTools.FieldRefAccess<SpawnAbility, Character>("m_owner");
        private static readonly AccessTools.FieldRef<SpawnAbility, GameObject[]> Summoned =
            AccessTools.FieldRefAccess<SpawnAbility, GameObject[]>("m_spawnPrefab");
        /// <summary>
        /// Kept as a FieldInfo because the list and its element type are handled by reflection in
        /// Nest.
        /// </summary>
        private static readonly FieldInfo NestPrefabs = AccessTools.Field(typeof(SpawnArea), "m_prefabs");

        /// <summary>
        /// Maps a character's instance id to its kind and to the Time.time until which that kind is
        /// reused; it is cleared whole once it holds more than 4000 entries.
        /// </summary>
        private static readonly Dictionary<int, (CreatureKind Kind, float After)> Kinds =
            new Dictionary<int, (CreatureKind, float)>();
        /// <summary>
        /// Kinds by prefab name, never expired or cleared, so a name keeps the first kind worked
        /// out for it.
        /// </summary>
        private static readonly Dictionary<string, CreatureKind> PrefabKinds =
            new Dictionary<string, CreatureKind>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a debug note's key to the Time.time it was last written, for throttling in Note.
        /// </summary>
        private static readonly Dictionary<string, float> Noted =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// The m_prefab field, looked up from the type of the first non-null nest list element and
        /// then reused for all nests.
        /// </summary>
        private static FieldInfo _nestPrefab;
        /// <summary>
        /// Used in messages until Use gives a non-empty name.
        /// </summary>
        private static string _game = "this game";
        /// <summary>
        /// Set by the first failure so that Failed warns only once.
        /// </summary>
        private static bool _saidFailed;
        /// <summary>
        /// How far ahead of a stepping creature, in world units, TurnBack probes the ground.
        /// </summary>
        private const float Ahead = 1.5f;
        /// <summary>
        /// Seconds for which KindOf reuses a cached kind.
        /// </summary>
        private const float KindFor = 5f;
        /// <summary>
        /// Seconds before the same debug note may be written again.
        /// </summary>
        private const float NoteEvery = 60f;
        /// <summary>
        /// The creature rule bits that keep kinds from entering; the movement and target patches
        /// check these bits, and Nest checks them together with SpawnRules.
        /// </summary>
        private const ushort EnterRules = 14336;
        /// <summary>The creature rules that keep creatures from being made.</summary>
        internal const ushort SpawnRules = 1792;
        /// <summary>
        /// These are filled in by Use; until then View is null and every patch returns early.
        /// </summary>
        private static Func<ProtectionView> _views;
        private static Func<Character, bool> _ours;
        private static Action<string> _tell;
        private static IAliveLog _log;
        private static DebugLog _debug;

        internal static ProtectionView View => _views?.Invoke();

        internal static IAliveLog Log => _log;

        internal static DebugLog GameDebug => _debug;

        internal static string Game => _game;

        /// <summary>Sets what the patches read: the protection view, the logs, the game's name,
        /// which characters are this plugin's own and how to tell the player.</summary>
        internal static void Use(Func<ProtectionView> views, IAliveLog log, DebugLog debug, string game,
            Func<Character, bool> ours, Action<string> tell)
        {
            _views = views;
            _log = log;
            _debug = debug;
            // A null or empty name keeps the default wording.
            _game = string.IsNullOrEmpty(game) ? "this game" : game;
            _ours = ours;
            _tell = tell;
        }

        /// <summary>
        /// __0 is the spawn data and __1 the spawn position. Returning false skips the game's
        /// Spawn, and returning true lets it run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static bool WorldSpawn(SpawnSystem.SpawnData __0, Vector3 __1)
        {
            try
            {
                if (__0 == null) return true;

                PlaceItem held = NoSpawning(KindOfPrefab(__0.m_prefab), __1);
                if (held == null) return true;

                // The second KindOfPrefab call is a cache lookup by prefab name.
                Note("the world's spawn", __0.m_prefab, KindOfPrefab(__0.m_prefab), held);
                return false;
            }
            catch (Exception error) { Failed(error); return true; }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        private static bool SpawnPoint(CreatureSpawner __instance, ref ZNetView __result)
        {
            try
            {
                if (__instance == null) return true;

                PlaceItem held = NoSpawning(KindOfPrefab(__instance.m_creaturePrefab),
                    __instance.transform.position);
                if (held == null) return true;

                Note("a spawn point", __instance.m_creaturePrefab,
                    KindOfPrefab(__instance.m_creaturePrefab), held);
                // A null result tells the caller that nothing was spawned.
                __result = null;
                return false;
            }
            catch (Exception error) { Failed(error); return true; }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        private static bool Nest(SpawnArea __instance, ref bool __result)
        {
            try
            {
                if (__instance == null || NestPrefabs == null) return true;
                ProtectionView near = View;
                // Quick exit when neither the spawn bits nor the enter bits are set.
                if (near == null || (near.CreatureRules & (SpawnRules | EnterRules)) == 0) return true;

                IList prefabs = NestPrefabs.GetValue(__instance) as IList;
                if (prefabs == null) return true;

                Vector3 at = __instance.transform.position;
                // The first forbidden prefab stops the whole SpawnOne call: a nest holding one
                // allowed prefab and one forbidden prefab spawns neither.
                foreach (object each in prefabs)
                {
                    if (each == null) continue;
                    if (_nestPrefab == null) _nestPrefab = AccessTools.Field(each.GetType(), "m_prefab");
                    GameObject which = _nestPrefab?.GetValue(each) as GameObject;
                    if (which == null) continue;
                    PlaceItem held = NoSpawning(KindOfPrefab(which), at);
                    if (held == null) continue;

                    Note("a nest", which, KindOfPrefab(which), held);
                    // The nest reports that it spawned nothing.
                    __result = false;
                    return false;
                }
                return true;
            }
            catch (Exception error) { Failed(error); return true; }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static bool Born(Procreation __instance)
        {
            try
            {
                if (__instance == null) return true;

                Tameable parent = Tamer(__instance);
                // The offspring of a tamed parent counts as Tame; otherwise the kind comes from
                // the offspring prefab. Returning false skips this Procreate call.
                CreatureKind kind = parent != null && parent.IsTamed() ? CreatureKind.Tame
                    : KindOfPrefab(Offspring(__instance));

                return !Held(kind, __instance.transform.position);
            }
            catch (Exception error) { Failed(error); return true; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EggGrow), "CanGrow")]
        private static void Hatch(EggGrow __instance, ref bool __result)
        {
            try
            {
                // Postfix that can only turn a yes into a no; a false from the game stays false.
                if (!__result || __instance == null) return;

                // An egg marked tamed counts as Tame; otherwise its kind is that of the grown
                // prefab.
                CreatureKind kind = EggTamed(__instance) ? CreatureKind.Tame
                    : KindOfPrefab(Grown(__instance));

                if (Held(kind, __instance.transform.position)) __result = false;
            }
            catch (Exception error) { Failed(error); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnAbility), "Spawn")]
        private static bool Summon(SpawnAbility __instance, ref IEnumerator __result)
        {
            try
            {
                if (__instance == null) return true;

                Character summoner = Summoner(__instance);
                GameObject[] prefabs = Summoned(__instance);
                // A summons by a player or a tamed creature counts as Tame. Otherwise only the
                // first prefab decides the kind, and an empty or missing array gives Unknown,
                // which NoSpawning never holds back.
                CreatureKind kind = summoner != null && (summoner.IsPlayer() || summoner.IsTamed())
                    ? CreatureKind.Tame
                    : KindOfPrefab(prefabs != null && prefabs.Length > 0 ? prefabs[0] : null);

                PlaceItem held = NoSpawning(kind, __instance.transform.position);
                if (held == null) return true;

                // Only the local player who made the summons is told.
                if (summoner != null && summoner == Player.m_localPlayer)
                    _tell?.Invoke("Nothing can be summoned in " + held.Name + ".");
                Note("a summons", prefabs != null && prefabs.Length > 0 ? prefabs[0] : null, kind, held);

                // An empty coroutine stands in for the skipped one, so the caller gets one that
                // yields nothing.
                __result = Nothing();
                ZNetView view = __instance.GetComponent<ZNetView>();
                // The ability object is removed: without a ZNetView through plain Unity, with one
                // only by its owner through ZNetScene; a client that does not own it leaves it in
                // place.
                if (view == null) UnityEngine.Object.Destroy(__instance.gameObject);
                else if (view.IsValid() && view.IsOwner() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(__instance.gameObject);
                return false;
            }
            catch (Exception error) { Failed(error); return true; }
        }

        /// <summary>
        /// This prefix returns void, so the game's move always runs, possibly with a changed
        /// direction.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
        private static void Step(BaseAI __instance, ref Vector3 __0) => TurnBack(__instance, ref __0);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowardsSwoop")]
        private static void Swoop(BaseAI __instance, ref Vector3 __0) => TurnBack(__instance, ref __0);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "IsValidRandomMovePoint")]
        private static void Wander(BaseAI __instance, Vector3 __0, ref bool __result)
        {
            try
            {
                // Postfix that only rejects points: the move is refused when KeepsOut forbids the
                // path from the creature to the candidate point.
                if (!__result || __instance == null) return;
                ProtectionView near = View;
                if (near == null || (near.CreatureRules & EnterRules) == 0) return;
                Character character = AiCharacter(__instance);
                if (character == null) return;

                Vector3 at = character.transform.position;
                if (near.KeepsOut(KindOf(character),
                    at.x, at.y, at.z, __0.x, __0.y, __0.z, out _))
                    __result = false;
            }
            catch (Exception error) { Failed(error); }
        }

        /// <summary>
        /// Runs after the game picks its targets. It clears the creature target and the static
        /// target separately when either lies where this kind is kept away.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static void Target(MonsterAI __instance)
        {
            try
            {
                if (__instance == null) return;
                ProtectionView near = View;
                if (near == null || (near.CreatureRules & EnterRules) == 0) return;
                Character character = AiCharacter(__instance);
                if (character == null) return;

                CreatureKind kind = KindOf(character);
                if (kind == CreatureKind.Unknown) return;
                Vector3 at = character.transform.position;

                Character targetCreature = TargetCreature(__instance);
                if (targetCreature != null)
                {
                    Vector3 target = targetCreature.transform.position;
                    if (near.TargetKeptAway(kind, at.x, at.y, at.z, target.x, target.y, target.z))
                        TargetCreature(__instance) = null;
                }
                StaticTarget staticTarget = TargetStatic(__instance);
                if (staticTarget != null)
                {
                    Vector3 target = staticTarget.transform.position;
                    if (near.TargetKeptAway(kind, at.x, at.y, at.z, target.x, target.y, target.z))
                        TargetStatic(__instance) = null;
                }
            }
            catch (Exception error) { Failed(error); }
        }

        /// <summary>
        /// Turns a creature's step aside when the ground just ahead is where its kind is kept out.
        /// </summary>
        private static void TurnBack(BaseAI ai, ref Vector3 dir)
        {
            try
            {
                if (ai == null) return;
                ProtectionView near = View;
                if (near == null || (near.CreatureRules & EnterRules) == 0) return;
                Character character = AiCharacter(ai);
                if (character == null) return;

                CreatureKind kind = KindOf(character);
                if (kind == CreatureKind.Unknown) return;
                // Only the horizontal part of the direction is probed; a near-zero one is ignored,
                // so a zero vector is never normalised.
                Vector3 flat = new Vector3(dir.x, 0, dir.z);
                if (flat.sqrMagnitude < 0.000001f) return;
                Vector3 at = character.transform.position;

                // The probe point is Ahead units forward at the creature's own height.
                Vector3 beyond = at + flat.normalized * Ahead;
                if (!near.KeepsOut(kind, at.x, at.y, at.z, beyond.x, at.y, beyond.z, out var aside))
                    return;
                // The new direction is the horizontal turn KeepsOut gives, scaled to the old
                // length with a floor of 0.1. For dir (3, 1, 4), the length is about 5.10 and the
                // probe goes 0.9 along x and 1.2 along z; a turn of (1, 0) yields (5.10, 0, 0),
                // and the vertical part is dropped.
                dir = new Vector3((float)aside.Item1, 0, (float)aside.Item2) * Mathf.Max(dir.magnitude, 0.1f);
            }
            catch (Exception error) { Failed(error); }
        }

        /// <summary>Whether a place keeps this kind from being made here.</summary>
        private static bool Held(CreatureKind kind, Vector3 at) => NoSpawning(kind, at) != null;

        /// <summary>
        /// Gives null when there is no view, the area is not Known or the kind is Unknown;
        /// otherwise it gives the place the view reports as forbidding that kind here.
        /// </summary>
        internal static PlaceItem NoSpawning(CreatureKind kind, Vector3 at)
        {
            ProtectionView near = View;
            if (near == null || !near.Known || kind == CreatureKind.Unknown) return null;
            return near.NoSpawning(kind, at.x, at.y, at.z);
        }

        /// <summary>What kind of creature this character is; remembered for a few seconds.</summary>
        internal static CreatureKind KindOf(Character c)
        {
            // A character first checked at time 10 is cached until 15, and calls before then reuse
            // that kind.
            if (c == null) return CreatureKind.Unknown;
            int id = c.GetInstanceID();
            float now = Time.time;
            if (Kinds.TryGetValue(id, out var cached) && cached.After > now) return cached.Kind;
            if (Kinds.Count > 4000) Kinds.Clear();
            CreatureKind kind = Work(c);
            Kinds[id] = (kind, now + KindFor);
            return kind;
        }

        private static CreatureKind Work(Character c)
        {
            // Order matters here: players, bosses, the plugin's own characters and marked ZDOs
            // become Unknown, which exempts them from every rule, before the tamed and animal
            // tests run.
            if (c.IsPlayer() || c.IsBoss()) return CreatureKind.Unknown;
            if (_ours != null && _ours(c)) return CreatureKind.Unknown;
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A non-empty value under any of these three ZDO keys makes the character Unknown.
            if (zdo != null && (zdo.GetString("alive_creature", string.Empty).Length > 0
                || zdo.GetString("alive_npc", string.Empty).Length > 0
                || zdo.GetString("alive_sentry_of", string.Empty).Length > 0)) return CreatureKind.Unknown;
            if (c.IsTamed()) return CreatureKind.Tame;
            return Animal(c.gameObject, c) ? CreatureKind.Wild : CreatureKind.Creature;
        }

        /// <summary>
        /// The kind of creature a prefab makes, remembered by prefab name for the session.
        /// </summary>
        private static CreatureKind KindOfPrefab(GameObject prefab)
        {
            // Never gives Tame; callers that know about taming substitute Tame themselves.
            if (prefab == null) return CreatureKind.Unknown;
            if (PrefabKinds.TryGetValue(prefab.name, out CreatureKind kind)) return kind;

            Character character = prefab.GetComponent<Character>();
            kind = character == null || character.IsPlayer() || character.IsBoss()
                ? CreatureKind.Unknown
                : Animal(prefab, character) ? CreatureKind.Wild : CreatureKind.Creature;
            PrefabKinds[prefab.name] = kind;
            return kind;
        }

        /// <summary>
        /// Any one of the four tests is enough to class the creature as Wild.
        /// </summary>
        private static bool Animal(GameObject go, Character c) =>
            go.GetComponent<AnimalAI>() != null || go.GetComponent<Tameable>() != null
            || c.m_faction == Character.Faction.AnimalsVeg
            || go.name.StartsWith("Neck", StringComparison.Ordinal);

        private static System.Collections.IEnumerator Nothing() { yield break; }

        /// <summary>
        /// Writes only when the debug log's Agree area is on. It uses a key of route, prefab name
        /// and place id: a nest blocked at 100 and at 130 seconds is logged once, and again at 161.
        /// </summary>
        private static void Note(string what, GameObject prefab, CreatureKind kind, PlaceItem place)
        {
            DebugLog log = _debug;
            if (log == null || !log.On(DebugArea.Agree)) return;

            string name = prefab == null ? "a creature" : prefab.name;
            string key = what + "|" + name + "|" + place.Id.ToString(CultureInfo.InvariantCulture);
            float now = Time.time;
            if (Noted.TryGetValue(key, out float was) && now - was < NoteEvery) return;
            // The throttle map is cleared whole once it holds more than 500 keys.
            if (Noted.Count > 500) Noted.Clear();
            Noted[key] = now;

            log.Write(DebugArea.Agree,
                what + " in " + _game + " did not make " + name + " in '" + place.Name
                + "', where " + Words(kind) + " do not spawn");
        }

        /// <summary>
        /// Plural phrases used in log lines and in the message about removed creatures.
        /// </summary>
        internal static string Words(CreatureKind kind)
        {
            switch (kind)
            {
                case CreatureKind.Creature: return "hostile monsters";
                case CreatureKind.Wild: return "wild animals";
                case CreatureKind.Tame: return "tamed and summoned creatures";
                default: return "creatures";
            }
        }

        /// <summary>Logs, once a session, that a check of creatures in protected places failed
        /// and let the game go ahead.</summary>
        internal static void Failed(Exception e)
        {
            // Only the first failure's message is reported; later failures are silent for the
            // session.
            if (_saidFailed) return;
            _saidFailed = true;
            _log?.Warning("ALIVE: a check of creatures in protected places failed in " + _game
                + " and let the game go ahead: " + e.Message);
        }
    }
}
