using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client
{
    // The fighting body a sentry stands in: a creature with a person's shape.
    //
    // Cloned off the player's own prefab, so it keeps his model, bones and
    // colliders. The player's own parts come off, and a Humanoid takes the
    // player's fields in his place. The mind is a MonsterAI, copied from the
    // first creature in SentryMinds the game has, with its sounds, messages and
    // fleeing switched off.
    //
    // Made once, then registered with the prefab manager.
    internal static class SentryBodyPrefab
    {
        /// <summary>
        /// DeclaredOnly gives each class only its own fields, since Values walks the base types
        /// itself; without it a base field would be read once per subclass.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public |
                                            BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // The creatures a sentry borrows its mind off, in order of preference.
        private static readonly string[] SentryMinds = { "Skeleton", "Draugr", "Goblin", "Dverger" };

        // The parts of the player a sentry's body does without.
        private static readonly string[] PlayerParts = { "PlayerController", "Talker", "Skills" };

        // Builds the body and hands it to finish before it is registered. On
        // success said describes what was built; false means no body was made,
        // and said tells why.
        internal static bool Build(Action<GameObject> finish, out string said)
        {
            // With no "Player" prefab the clone is null, and nothing is registered.
            GameObject body = PrefabManager.Instance.CreateClonedPrefab("ALIVE_Sentry", "Player");
            Player player = body == null ? null : body.GetComponent<Player>();
            if (body == null || player == null)
            {
                said = "this game has no player body to make a sentry's fighting body from";
                return false;
            }

            List<string> took = new List<string>();
            foreach (MonoBehaviour part in body.GetComponents<MonoBehaviour>())
            {
                // Matched by short type name only, so any part of that name goes, whatever its
                // namespace.
                if (part != null && Array.IndexOf(PlayerParts, part.GetType().Name) >= 0)
                {
                    took.Add(part.GetType().Name);
                    UnityEngine.Object.DestroyImmediate(part);
                }
            }

            // Every part that requires a character is taken off with its field
            // values, since the player cannot be removed while it is there, and is
            // put back once the Humanoid stands in his place.
            List<(Type, List<(FieldInfo, object)>)> wore = new List<(Type, List<(FieldInfo, object)>)>();
            // Components are read again here, so the parts taken off above are not saved and put
            // back.
            foreach (MonoBehaviour part in body.GetComponents<MonoBehaviour>())
            {
                // The player is skipped because he is taken off on his own below, after these
                // parts.
                if (part == null || part is Player)
                {
                    continue;
                }
                if (NeedsCharacter(part.GetType()))
                {
                    wore.Add((part.GetType(), Values(part, part.GetType(), typeof(MonoBehaviour))));
                }
            }
            // Every value was read before anything is destroyed.
            foreach ((Type, List<(FieldInfo, object)>) wear in wore)
            {
                UnityEngine.Object.DestroyImmediate(body.GetComponent(wear.Item1));
            }

            // The player's Humanoid and Character fields, carried over to the
            // Humanoid that replaces him.
            List<(FieldInfo, object)> was = Values(player, typeof(Humanoid), typeof(MonoBehaviour));
            // Its values were read first. The walk starts at Humanoid, so the player's own fields
            // are left behind.
            UnityEngine.Object.DestroyImmediate(player);
            // If something still requires the player, he stays on and no body is made.
            if (body.GetComponent<Player>() != null)
            {
                said = "the player could not be taken off a sentry's fighting body";
                return false;
            }
            took.Add("Player");

            Humanoid humanoid = body.AddComponent<Humanoid>();
            // Apply sets only fields the Humanoid has, so Humanoid and Character values land.
            Apply(humanoid, was);
            // Put back after the Humanoid exists, so a part requiring a Character or Humanoid
            // finds one.
            foreach ((Type, List<(FieldInfo, object)>) wear in wore)
            {
                Apply(body.AddComponent(wear.Item1), wear.Item2);
            }
            humanoid.m_name = "Sentry";
            humanoid.m_group = "alive_sentry";
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_boss = false;

            // Its health and top speed, and no items of its own.
            humanoid.m_health = 300f;
            // Caps but never raises the speed: a carried 7 becomes 6, and a carried 5 stays 5.
            humanoid.m_runSpeed = Mathf.Min(humanoid.m_runSpeed, 6f);
            humanoid.m_defaultItems = Array.Empty<GameObject>();
            humanoid.m_randomWeapon = Array.Empty<GameObject>();
            humanoid.m_randomArmor = Array.Empty<GameObject>();
            humanoid.m_randomShield = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();

            // The first creature in SentryMinds that has a MonsterAI lends it its
            // settings; with none, the mind keeps its defaults.
            string mind = string.Empty;
            MonsterAI foundAt = null;
            foreach (string mindName in SentryMinds)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(mindName);
                MonsterAI ai = prefab == null ? null : prefab.GetComponent<MonsterAI>();
                if (ai == null)
                {
                    continue;
                }
                mind = mindName;
                foundAt = ai;
                break;
            }
            MonsterAI monsterAI = body.AddComponent<MonsterAI>();
            if (foundAt != null)
            {
                // Only fields declared by MonsterAI and its bases below MonoBehaviour are copied.
                // Reference fields then point at the same objects the creature's prefab holds.
                Apply(monsterAI, Values(foundAt, typeof(MonsterAI), typeof(MonoBehaviour)));
            }

            // No sounds, messages or sleep of the creature's own; it does not hunt
            // players or their buildings, is not provoked, does not flee, and
            // keeps away from fire and water.
            monsterAI.m_alertedEffects = new EffectList();
            monsterAI.m_idleSound = new EffectList();
            monsterAI.m_wakeupEffects = new EffectList();
            monsterAI.m_sleepEffects = new EffectList();
            monsterAI.m_spawnMessage = string.Empty;
            monsterAI.m_deathMessage = string.Empty;
            monsterAI.m_alertedMessage = string.Empty;
            monsterAI.m_sleeping = false;
            monsterAI.m_noiseWakeup = false;
            monsterAI.m_enableHuntPlayer = false;
            monsterAI.m_attackPlayerObjects = false;
            monsterAI.m_aggravatable = false;
            monsterAI.m_passiveAggresive = false;
            monsterAI.m_fleeIfHurtWhenTargetCantBeReached = false;
            monsterAI.m_fleeIfNotAlerted = false;
            monsterAI.m_fleeIfLowHealth = 0f;
            monsterAI.m_afraidOfFire = false;
            monsterAI.m_avoidFire = true;
            monsterAI.m_avoidWater = true;
            monsterAI.m_consumeItems = new List<ItemDrop>();
            // It stays close when it has nothing to do, and paths as a humanoid.
            monsterAI.m_randomMoveRange = 2f;
            monsterAI.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            monsterAI.m_circulateWhileCharging = false;

            // finish runs before persistence and layer are set, so those two win over anything it
            // sets.
            finish.Invoke(body);

            // A sentry's body is not saved with the world.
            ZNetView view = body.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = false;
            }

            // The body stands on the character layer, as a character does.
            int characters = LayerMask.NameToLayer("character");
            // NameToLayer gives -1 for an unknown layer, and the body then keeps its cloned layer.
            if (characters >= 0)
            {
                body.layer = characters;
            }

            // Registered last, so the manager gets the finished prefab.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(body, false));

            List<string> carriedBy = new List<string>();
            foreach (MonoBehaviour part in body.GetComponents<MonoBehaviour>())
            {
                carriedBy.Add(part.GetType().Name);
            }
            // Inactive children are counted too.
            int colliders = body.GetComponentsInChildren<Collider>(true).Length;
            said = "a humanoid with " + (mind.Length > 0 ? "a " + mind + "'s" : "a creature's") + " mind; " +
                   "has " + string.Join(", ", carriedBy) + "; " +
                   "took off " + string.Join(", ", took) +
                   (wore.Count > 0 ? "; put back " + wore.Count + " part(s) that need a character" : string.Empty) + "; " +
                   colliders + " collider(s)";
            return true;
        }

        // Whether a part's [RequireComponent] asks for something a player is.
        private static bool NeedsCharacter(Type type)
        {
            // Inherited attributes count as well.
            foreach (object attribute in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!(attribute is RequireComponent beside))
                {
                    continue;
                }
                if (Needs(beside.m_Type0) || Needs(beside.m_Type1) || Needs(beside.m_Type2))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True for Player or anything Player derives from, such as Character, Humanoid or even
        /// Component.
        /// </summary>
        private static bool Needs(Type t) => t != null && t.IsAssignableFrom(typeof(Player));

        /// <summary>
        /// Reads from type up to but not including stopAt. If type does not derive from stopAt, the
        /// walk goes on to object. Fields of classes below type are not read.
        /// </summary>
        private static List<(FieldInfo, object)> Values(object from, Type type, Type stopAt)
        {
            List<(FieldInfo, object)> values = new List<(FieldInfo, object)>();
            for (Type t = type; t != null && t != stopAt; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Fields))
                {
                    values.Add((field, field.GetValue(from)));
                }
            }
            return values;
        }

        /// <summary>
        /// A field whose declaring type `to` is not gets skipped without notice.
        /// </summary>
        private static void Apply(object to, List<(FieldInfo, object)> values)
        {
            foreach ((FieldInfo field, object value) in values)
            {
                if (field.DeclaringType != null && field.DeclaringType.IsInstanceOfType(to))
                {
                    field.SetValue(to, value);
                }
            }
        }
    }
}
