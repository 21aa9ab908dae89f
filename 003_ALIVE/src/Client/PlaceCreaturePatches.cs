/*
 * Holds the shared state and the Harmony patches that keep creatures out of protected places. Use
 * is called first to supply the view provider, the logs, the game name, an ownership test and a
 * message sink; until then View is null and each patch lets the game run. Patches on the world
 * spawn, spawn points, nests, procreation, summons and egg hatching ask NoSpawning whether a place
 * forbids the creature's kind at that spot, and stop the step if so. The movement, wandering and
 * target patches use KeepsOut and TargetKeptAway to turn creatures back or drop targets. Kinds are
 * worked out by KindOf or KindOfPrefab and cached, and each patch sends exceptions to Failed,
 * which warns once, and then leaves the game to its own behaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol.Messages;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    [HarmonyPatch]
    internal static class PlaceCreaturePatches
    {
        /// <summary>
        /// Bit mask tested against CreatureRules with &amp;; any overlap means a spawn rule is in
        /// force. The birth checks read it as well.
        /// </summary>
        internal const ushort SpawnRules = 1792;
        /// <summary>
        /// Bit mask for the rules that keep creatures out; the steering and targeting patches
        /// return early when none of these bits are set.
        /// </summary>
        private const ushort EnterRules = 14336;
        /// <summary>
        /// Distance, in world units, that TurnBack probes ahead of a creature.
        /// </summary>
        private const float Ahead = 1.5f;
        private const float KindFor = 5f;   // seconds; a creature keeps its kind that long
        /// <summary>
        /// Seconds before the same debug note may be written again.
        /// </summary>
        private const float NoteEvery = 60f;

        /// <summary>
        /// Typed accessors to private fields of game classes. The patches below read them, and
        /// Target also writes null through the two MonsterAI target accessors.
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
        /// A plain FieldInfo, because the list's element type is not named here; _nestPrefab is
        /// found from the runtime type of the first non-null element and kept.
        /// </summary>
        private static readonly FieldInfo NestPrefabs =
            AccessTools.Field(typeof(SpawnArea), "m_prefabs");
        private static FieldInfo _nestPrefab;

        /// <summary>
        /// Maps a Character's instance id to its kind and the Time.time at which that kind expires.
        /// </summary>
        private static readonly Dictionary<int, (CreatureKind, float)> Kinds =
            new Dictionary<int, (CreatureKind, float)>();
        /// <summary>
        /// Maps a prefab name to its kind for the whole run; prefabs that share a name share one
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, CreatureKind> PrefabKinds =
            new Dictionary<string, CreatureKind>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a debug note key to the time that note was last written.
        /// </summary>
        private static readonly Dictionary<string, float> Noted =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Delegates given by Use; _views is invoked on each read of View, so each patch sees the
        /// current view.
        /// </summary>
        private static Func<ProtectionView> _views;
        private static Func<Character, bool> _ours;
        private static Action<string> _tell;
        private static IAliveLog _log;
        private static DebugLog _debug;
        /// <summary>
        /// Used in messages until Use gives a name; a null or empty name from Use also falls back
        /// to it.
        /// </summary>
        private static string _game = "this game";
        private static bool _saidFailed;

        internal static ProtectionView View => _views?.Invoke();
        internal static IAliveLog Log => _log;
        internal static DebugLog GameDebug => _debug;
        internal static string Game => _game;

        internal static void Use(Func<ProtectionView> views, IAliveLog log, DebugLog debug,
            string game, Func<Character, bool> ours, Action<string> tell)
        {
            _views = views;
            _log = log;
            _debug = debug;
            _game = string.IsNullOrEmpty(game) ? "this game" : game;
            _ours = ours;
            _tell = tell;
        }

        // --- creatures made in a place ----------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static bool WorldSpawn(SpawnSystem.SpawnData __0, Vector3 __1)
        {
            try
            {
                if (__0 == null)
                {
                    return true;
                }
                // __0 and __1 are the original's first and second parameters by position: the
                // spawn entry and the point where the creature would appear.
                PlaceItem place = NoSpawning(KindOfPrefab(__0.m_prefab), __1);
                if (place == null)
                {
                    return true;
                }
                Note("the world's spawn", __0.m_prefab, KindOfPrefab(__0.m_prefab), place);
                // Returning false skips this one spawn attempt.
                return false;
            }
            catch (Exception e)
            {
                Failed(e);
                return true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        private static bool SpawnPoint(CreatureSpawner __instance, ref ZNetView __result)
        {
            try
            {
                if (__instance == null)
                {
                    return true;
                }
                // The spawn point's own position is tested, not the spot where the creature would
                // be placed.
                PlaceItem place = NoSpawning(KindOfPrefab(__instance.m_creaturePrefab),
                    __instance.transform.position);
                if (place == null)
                {
                    return true;
                }
                Note("a spawn point", __instance.m_creaturePrefab,
                    KindOfPrefab(__instance.m_creaturePrefab), place);
                // The skipped original's result becomes null, so the caller sees that nothing was
                // spawned.
                __result = null;
                return false;
            }
            catch (Exception e)
            {
                Failed(e);
                return true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        private static bool Nest(SpawnArea __instance, ref bool __result)
        {
            try
            {
                // Unlike the other spawn patches, this one needs a bit from SpawnRules or
                // EnterRules to be set before it reads the nest's list.
                if (__instance == null || NestPrefabs == null || View == null
                    || (View.CreatureRules & (SpawnRules | EnterRules)) == 0)
                {
                    return true;
                }
                // Anything other than a list in that field lets the nest spawn as usual.
                if (!(NestPrefabs.GetValue(__instance) is IList prefabs))
                {
                    return true;
                }
                Vector3 at = __instance.transform.position;
                foreach (object nest in prefabs)
                {
                    if (nest == null)
                    {
                        continue;
                    }
                    // The field handle is looked up once and reused for later entries and nests;
                    // if the lookup finds nothing, it is tried again on the next entry.
                    _nestPrefab ??= AccessTools.Field(nest.GetType(), "m_prefab");
                    if (!(_nestPrefab?.GetValue(nest) is GameObject prefab))
                    {
                        continue;
                    }
                    PlaceItem place = NoSpawning(KindOfPrefab(prefab), at);
                    // One forbidden prefab in the list stops this spawn even if others would be
                    // allowed, so a nest listing one monster and one animal, in a place closed
                    // only to animals, spawns neither.
                    if (place != null)
                    {
                        Note("a nest", prefab, KindOfPrefab(prefab), place);
                        // __result false tells the caller that no creature was spawned.
                        __result = false;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Failed(e);
                return true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static bool Born(Procreation __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return true;
                }
                Tameable tame = Tamer(__instance);
                // A tamed parent makes the offspring count as Tame whatever its prefab; otherwise
                // the offspring prefab decides the kind.
                CreatureKind kind = tame != null && tame.IsTamed()
                    ? CreatureKind.Tame
                    : KindOfPrefab(Offspring(__instance));
                // Held is true when a place forbids this kind here, and then Procreate is skipped.
                return !Held(kind, __instance.transform.position);
            }
            catch (Exception e)
            {
                Failed(e);
                return true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EggGrow), "CanGrow")]
        private static void Hatch(EggGrow __instance, ref bool __result)
        {
            try
            {
                // Only a true answer is tested; an egg that already cannot grow is left alone.
                if (!__result || __instance == null)
                {
                    return;
                }
                // An egg marked tamed hatches as Tame; otherwise the grown prefab decides the
                // kind.
                CreatureKind kind = EggTamed(__instance)
                    ? CreatureKind.Tame
                    : KindOfPrefab(Grown(__instance));
                if (Held(kind, __instance.transform.position))
                {
                    // Forcing false keeps the egg from growing while it lies in the place.
                    __result = false;
                }
            }
            catch (Exception e)
            {
                Failed(e);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnAbility), "Spawn")]
        private static bool Summon(SpawnAbility __instance, ref IEnumerator __result)
        {
            try
            {
                if (__instance == null)
                {
                    return true;
                }
                Character summoner = Summoner(__instance);
                GameObject[] summoned = Summoned(__instance);
                // Anything summoned by a player or a tamed creature counts as Tame; otherwise only
                // the first summoned prefab decides the kind, and an empty array gives None.
                CreatureKind kind = summoner != null && (summoner.IsPlayer() || summoner.IsTamed())
                    ? CreatureKind.Tame
                    : KindOfPrefab(summoned != null && summoned.Length > 0 ? summoned[0] : null);
                PlaceItem place = NoSpawning(kind, __instance.transform.position);
                if (place == null)
                {
                    return true;
                }
                // Only the local player is told, so other players' summons bring no message on
                // this client.
                if (summoner != null && summoner == Player.m_localPlayer)
                {
                    _tell?.Invoke("Nothing can be summoned in " + place.Name + ".");
                }
                Note("a summons", summoned != null && summoned.Length > 0 ? summoned[0] : null,
                    kind, place);
                // __result must be an IEnumerator, and Nothing yields no steps.
                __result = Nothing();
                // The summoning object itself is removed: directly when it has no network view,
                // through ZNetScene only when this client owns a valid one, and not at all
                // otherwise.
                ZNetView self = __instance.GetComponent<ZNetView>();
                if (self == null)
                {
                    UnityEngine.Object.Destroy(__instance.gameObject);
                }
                else if (self.IsValid() && self.IsOwner() && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(__instance.gameObject);
                }
                // The original is skipped in every case that reaches here, even when the object
                // was not destroyed.
                return false;
            }
            catch (Exception e)
            {
                Failed(e);
                return true;
            }
        }

        // The direction a creature is about to move in: where a place's line it must not
        // cross lies just ahead of it, this turns it the other way.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
        private static void Step(BaseAI __instance, ref Vector3 __0)
        {
            // __0 is the direction argument, rewritten in place before the original reads it.
            TurnBack(__instance, ref __0);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowardsSwoop")]
        private static void Swoop(BaseAI __instance, ref Vector3 __0)
        {
            TurnBack(__instance, ref __0);
        }

        // Wandering picks its next stop by asking here; a stop the creature is kept out
        // of is refused.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "IsValidRandomMovePoint")]
        private static void Wander(BaseAI __instance, Vector3 __0, ref bool __result)
        {
            try
            {
                // Points that are already refused stay refused; only accepted points are tested.
                if (!__result || __instance == null)
                {
                    return;
                }
                ProtectionView view = View;
                if (view == null || (view.CreatureRules & EnterRules) == 0)
                {
                    return;
                }
                Character c = AiCharacter(__instance);
                if (c == null)
                {
                    return;
                }
                Vector3 at = c.transform.position;
                // KeepsOut is asked about the line from the creature to the candidate point; its
                // side output is not needed here.
                if (view.KeepsOut(KindOf(c), at.x, at.y, at.z, __0.x, __0.y, __0.z,
                    out _))
                {
                    __result = false;
                }
            }
            catch (Exception e)
            {
                Failed(e);
            }
        }

        // A target the creature is kept away from is forgotten.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static void Target(MonsterAI __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                ProtectionView view = View;
                if (view == null || (view.CreatureRules & EnterRules) == 0)
                {
                    return;
                }
                Character c = AiCharacter(__instance);
                if (c == null)
                {
                    return;
                }
                CreatureKind kind = KindOf(c);
                // Kind None, given to players, bosses and creatures exempted in Work, keeps its
                // targets.
                if (kind == CreatureKind.None)
                {
                    return;
                }
                Vector3 at = c.transform.position;
                Character creature = TargetCreature(__instance);
                if (creature != null)
                {
                    Vector3 to = creature.transform.position;
                    if (view.TargetKeptAway(kind, at.x, at.y, at.z, to.x, to.y, to.z))
                    {
                        // Writing through the field ref clears the private field on the AI itself.
                        TargetCreature(__instance) = null;
                    }
                }
                // Creature targets and static targets are tested separately, so one can be dropped
                // while the other is kept.
                StaticTarget thing = TargetStatic(__instance);
                if (thing != null)
                {
                    Vector3 to = thing.transform.position;
                    if (view.TargetKeptAway(kind, at.x, at.y, at.z, to.x, to.y, to.z))
                    {
                        TargetStatic(__instance) = null;
                    }
                }
            }
            catch (Exception e)
            {
                Failed(e);
            }
        }

        private static void TurnBack(BaseAI ai, ref Vector3 dir)
        {
            try
            {
                if (ai == null)
                {
                    return;
                }
                ProtectionView view = View;
                if (view == null || (view.CreatureRules & EnterRules) == 0)
                {
                    return;
                }
                Character c = AiCharacter(ai);
                if (c == null)
                {
                    return;
                }
                CreatureKind kind = KindOf(c);
                if (kind == CreatureKind.None)
                {
                    return;
                }
                // Height is dropped so the probe runs along the ground; a flat direction with
                // squared length under 1e-6 is left as it is.
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                if (flat.sqrMagnitude < 1e-6f)
                {
                    return;
                }
                Vector3 at = c.transform.position;
                Vector3 ahead = at + flat.normalized * Ahead;
                // Both ends use the creature's own y, so the probed line is level.
                if (!view.KeepsOut(kind, at.x, at.y, at.z, ahead.x, at.y, ahead.z,
                    out var side))
                {
                    return;
                }
                // The new direction keeps the old length, with 0.1 as the least; dir (3, 0, 4) has
                // length 5, and a side of (0, -1) turns it into (0, 0, -5).
                float speed = Mathf.Max(dir.magnitude, 0.1f);
                dir = new Vector3((float)side.Item1, 0f, (float)side.Item2) * speed;
            }
            catch (Exception e)
            {
                Failed(e);
            }
        }

        // --- what a creature is -----------------------------------------------------

        private static bool Held(CreatureKind kind, Vector3 at)
        {
            // Used by procreation and hatching, which only need a yes or no.
            return NoSpawning(kind, at) != null;
        }

        internal static PlaceItem NoSpawning(CreatureKind kind, Vector3 at)
        {
            ProtectionView view = View;
            // An unknown view, or kind None, never blocks.
            if (view == null || !view.Known || kind == CreatureKind.None)
            {
                return null;
            }
            return view.NoSpawning(kind, at.x, at.y, at.z);
        }

        internal static CreatureKind KindOf(Character c)
        {
            if (c == null)
            {
                return CreatureKind.None;
            }
            int id = c.GetInstanceID();
            float now = Time.time;
            // A cached kind is reused until its expiry, so a change such as taming shows within
            // KindFor seconds; a kind cached at Time.time 100 is reused until 105.
            if (Kinds.TryGetValue(id, out (CreatureKind, float) held) && held.Item2 > now)
            {
                return held.Item1;
            }
            // Past 4000 entries the whole cache is dropped rather than pruned, so the next lookups
            // all work out the kind again.
            if (Kinds.Count > 4000)
            {
                Kinds.Clear();   // characters come and go; this must not outgrow them
            }
            CreatureKind kind = Work(c);
            // The kind is stored with its expiry time of now plus KindFor.
            Kinds[id] = (kind, now + KindFor);
            return kind;
        }

        private static CreatureKind Work(Character c)
        {
            // The exemptions to None are tested before tameness, so a tamed creature that _ours
            // accepts, or that carries one of the ZDO keys below, is still None.
            if (c.IsPlayer() || c.IsBoss())
            {
                return CreatureKind.None;
            }
            if (_ours != null && _ours(c))
            {
                return CreatureKind.None;
            }
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A non-empty value under any one of these three ZDO keys exempts the creature.
            if (zdo != null && (zdo.GetString("alive_creature", string.Empty).Length > 0
                || zdo.GetString("alive_npc", string.Empty).Length > 0
                || zdo.GetString("alive_sentry_of", string.Empty).Length > 0))
            {
                return CreatureKind.None;
            }
            if (c.IsTamed())
            {
                return CreatureKind.Tame;
            }
            return Animal(c.gameObject, c) ? CreatureKind.Animal : CreatureKind.Monster;
        }

        private static CreatureKind KindOfPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return CreatureKind.None;
            }
            if (PrefabKinds.TryGetValue(prefab.name, out CreatureKind known))
            {
                return known;
            }
            Character c = prefab.GetComponent<Character>();
            // A prefab gives no tamed state or ZDO, so only the player, boss and Animal tests
            // decide; a prefab without a Character is None.
            CreatureKind kind = c == null || c.IsPlayer() || c.IsBoss()
                ? CreatureKind.None
                : Animal(prefab, c) ? CreatureKind.Animal : CreatureKind.Monster;
            // None results are cached too, so a prefab without a Character is not examined again.
            PrefabKinds[prefab.name] = kind;
            return kind;
        }

        private static bool Animal(GameObject go, Character c)
        {
            // Any one test is enough: an AnimalAI or Tameable component, the AnimalsVeg faction,
            // or a name starting with "Neck"; every other prefab or creature with a Character is a
            // Monster.
            return go.GetComponent<AnimalAI>() != null
                || go.GetComponent<Tameable>() != null
                || c.m_faction == Character.Faction.AnimalsVeg
                || go.name.StartsWith("Neck", StringComparison.Ordinal);
        }

        private static IEnumerator Nothing()
        {
            // The iterator ends at once.
            yield break;
        }

        // --- telling --------------------------------------------------------------

        private static void Note(string what, GameObject prefab, CreatureKind kind,
            PlaceItem place)
        {
            DebugLog gameDebug = _debug;
            // Notes are only built when the debug log has Places switched on.
            if (gameDebug == null || !gameDebug.On(DebugArea.Places))
            {
                return;
            }
            string who = prefab == null ? "a creature" : prefab.name;
            // The key joins the source, the prefab name and the place id, so each combination is
            // throttled on its own; a spawn point that tries the same prefab in the same place
            // every second writes one note per NoteEvery.
            string key = what + "|" + who + "|" + place.Id.ToString(CultureInfo.InvariantCulture);
            float now = Time.time;
            if (Noted.TryGetValue(key, out float said) && now - said < NoteEvery)
            {
                return;
            }
            // Past 500 keys, all the timing is forgotten at once.
            if (Noted.Count > 500)
            {
                Noted.Clear();
            }
            Noted[key] = now;
            gameDebug.Write(DebugArea.Places, what + " in " + _game + " did not make " + who
                + " in '" + place.Name + "', where " + Words(kind) + " do not spawn");
        }

        /// <summary>
        /// Gives the plural phrase used in messages; None and any other value fall to the general
        /// word.
        /// </summary>
        internal static string Words(CreatureKind kind)
        {
            switch (kind)
            {
                case CreatureKind.Monster:
                    return "hostile monsters";
                case CreatureKind.Animal:
                    return "wild animals";
                case CreatureKind.Tame:
                    return "tamed and summoned creatures";
                default:
                    return "creatures";
            }
        }

        internal static void Failed(Exception e)
        {
            // Only the first exception of the run is written; later ones pass without a message.
            if (_saidFailed)
            {
                return;
            }
            _saidFailed = true;
            _log?.Warning("ALIVE: a check of creatures in protected places failed in " + _game
                + " and let the game go ahead: " + e.Message);
        }
    }
}
