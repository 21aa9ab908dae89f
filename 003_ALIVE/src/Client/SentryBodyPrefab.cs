using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ALIVE.Server;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>
/// Making the body a sentry is built out of: a humanoid character on a clone of the game's player prefab (its model, without the
/// parts that take a player's input), with a mind copied from the first fighting creature this game has, and its own group.
/// </summary>
internal static class SentryBodyPrefab {
  /// <summary>
  /// DeclaredOnly makes each level in Values list only its own fields. Without it, inherited fields
  /// would be collected again at every level.
  /// </summary>
  private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

  // The creatures whose mind a sentry takes, the first one found.
  private static readonly string[] SentryMinds = { "Skeleton", "Draugr", "Goblin", "Dverger" };

  // The player's parts that are taken off the clone; Player itself goes after them.
  private static readonly string[] PlayerParts = { "PlayerController", "Talker", "Skills" };

  internal static bool Build(System.Action<GameObject> finish, out string said) {
    var clone = PrefabManager.Instance.CreateClonedPrefab("ALIVE_Sentry", "Player");
    var player = clone == null ? null : clone.GetComponent<Player>();
    if (clone == null || player == null) { said = "this game has no player body to make a sentry's fighting body from"; return false; }

    var cut = new List<string>();
    // These are destroyed before the RequireComponent pass, so they are never kept or put back.
    foreach (var part in clone.GetComponents<MonoBehaviour>()) {
      if (part == null || System.Array.IndexOf(PlayerParts, part.GetType().Name) < 0) continue;
      cut.Add(part.GetType().Name);
      Object.DestroyImmediate(part);
    }

    // Parts that require a Player are taken off with their values, so Player can go, and are put back once the body is a Humanoid.
    var kept = new List<System.ValueTuple<System.Type, List<System.ValueTuple<FieldInfo, object>>>>();
    foreach (var part in clone.GetComponents<MonoBehaviour>()) {
      if (part == null || part is Player || !NeedsCharacter(part.GetType())) continue;
      kept.Add((part.GetType(), Values(part, part.GetType(), typeof(MonoBehaviour))));
    }
    // Unity won't remove a component that another one requires, so these must go before Player.
    // The check after Player's removal catches a refusal.
    foreach (var (type, _) in kept) Object.DestroyImmediate(clone.GetComponent(type));

    // What the body's own state carries, from Humanoid down.
    var states = Values(player, typeof(Humanoid), typeof(MonoBehaviour));
    Object.DestroyImmediate(player);
    if (clone.GetComponent<Player>() != null) { said = "the player could not be taken off a sentry's fighting body"; return false; }
    cut.Add("Player");

    var body = clone.AddComponent<Humanoid>();
    Apply(body, states);
    // Apply sets only fields whose declaring type the new component is, so a field that doesn't
    // fit is skipped.
    foreach (var (type, fields) in kept) Apply(clone.AddComponent(type), fields);

    body.m_name = "Sentry";
    body.m_group = "alive_sentry";
    body.m_faction = Character.Faction.Players;
    body.m_boss = false;
    body.m_health = 300f;
    // Run speed is capped at 6. A faster prefab is cut to 6, while a slower one keeps its own.
    body.m_runSpeed = Mathf.Min(body.m_runSpeed, 6f);
    // Empty item lists, so a sentry spawns with none of the player's gear or random equipment.
    body.m_defaultItems = System.Array.Empty<GameObject>();
    body.m_randomWeapon = System.Array.Empty<GameObject>();
    body.m_randomArmor = System.Array.Empty<GameObject>();
    body.m_randomShield = System.Array.Empty<GameObject>();
    body.m_randomSets = System.Array.Empty<Humanoid.ItemSet>();
    body.m_randomItems = System.Array.Empty<Humanoid.RandomItem>();

    var mind = string.Empty;
    MonsterAI hunter = null;
    // The order matters: the first prefab with a MonsterAI wins. If none has one, the sentry keeps
    // MonsterAI defaults and the report says "a creature's".
    foreach (var name in SentryMinds) {
      var creature = PrefabManager.Instance.GetPrefab(name);
      hunter = creature == null ? null : creature.GetComponent<MonsterAI>();
      if (hunter == null) continue;
      mind = name;
      break;
    }
    var sentry = clone.AddComponent<MonsterAI>();
    // Copied before the settings below, so those always override what the source creature had.
    if (hunter != null) Apply(sentry, Values(hunter, typeof(MonsterAI), typeof(MonoBehaviour)));
    sentry.m_alertedEffects = new EffectList();
    sentry.m_idleSound = new EffectList();
    sentry.m_wakeupEffects = new EffectList();
    sentry.m_sleepEffects = new EffectList();
    sentry.m_spawnMessage = string.Empty;
    sentry.m_deathMessage = string.Empty;
    sentry.m_alertedMessage = string.Empty;
    sentry.m_sleeping = false;
    sentry.m_noiseWakeup = false;
    sentry.m_enableHuntPlayer = false;
    sentry.m_attackPlayerObjects = false;
    sentry.m_aggravatable = false;
    sentry.m_passiveAggresive = false;
    sentry.m_fleeIfHurtWhenTargetCantBeReached = false;
    sentry.m_fleeIfNotAlerted = false;
    sentry.m_fleeIfLowHealth = 0f;
    sentry.m_afraidOfFire = false;
    sentry.m_avoidFire = true;
    sentry.m_avoidWater = true;
    sentry.m_consumeItems = new List<ItemDrop>();
    sentry.m_randomMoveRange = 2f;
    sentry.m_pathAgentType = Pathfinding.AgentType.Humanoid;
    sentry.m_circulateWhileCharging = false;

    // finish runs after the AI is set up and before persistence, layer and registration. Anything
    // it sets on those three is overwritten.
    finish(clone);

    var view = clone.GetComponent<ZNetView>();
    if (view != null) view.m_persistent = false;
    var layer = LayerMask.NameToLayer("character");
    // NameToLayer gives -1 for an unknown name. The clone then keeps its layer.
    if (layer >= 0) clone.layer = layer;

    PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));

    var kept_names = new List<string>();
    foreach (var part in clone.GetComponents<MonoBehaviour>()) kept_names.Add(part.GetType().Name);

    said = "a humanoid with " + (mind.Length > 0 ? "a " + mind + "'s" : "a creature's") + " mind; has "
      + string.Join(", ", kept_names) + "; took off " + string.Join(", ", cut)
      + (kept.Count > 0 ? "; put back " + kept.Count + " part(s) that need a character" : string.Empty) + "; "
      + clone.GetComponentsInChildren<Collider>(true).Length + " collider(s)";
    return true;
  }

  // Whether a part requires a Player, or one of the types Player is made of, on its object.
  private static bool NeedsCharacter(System.Type type) {
    foreach (var pair in type.GetCustomAttributes(typeof(RequireComponent), true)) {
      var requires = pair as RequireComponent;
      if (requires == null) continue;
      if (Needs(requires.m_Type0) || Needs(requires.m_Type1) || Needs(requires.m_Type2)) return true;
    }
    return false;
  }
  private static bool Needs(System.Type t) { return t != null && t.IsAssignableFrom(typeof(Player)); }

  // the fields of an object, from a type down to (not including) a base type
  private static List<System.ValueTuple<FieldInfo, object>> Values(object from, System.Type type, System.Type stopAt) {
    var values = new List<System.ValueTuple<FieldInfo, object>>();
    for (var at = type; at != null && at != stopAt; at = at.BaseType)
      foreach (var field in at.GetFields(Fields)) values.Add((field, field.GetValue(from)));
    return values;
  }
  private static void Apply(object to, List<System.ValueTuple<FieldInfo, object>> values) {
    foreach (var one in values) {
      var field = one.Item1;
      var value = one.Item2;
      if (field.DeclaringType != null && field.DeclaringType.IsInstanceOfType(to)) field.SetValue(to, value);
    }
  }
}
