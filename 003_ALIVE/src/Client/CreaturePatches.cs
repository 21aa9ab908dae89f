using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>
/// Makes a Creature's part real while it's alive: the damage it deals, what it resists, its faction, its size, being passive
/// (it starts no quarrel with a player until a player hits it), and, if it is set so, a death that drops nothing.
/// </summary>
[HarmonyPatch]
internal static class CreaturePatches {
  // So a fault is only written to the log once.
  private static bool _saidFailed;

  // A body spawned as one of ours gets its mark and its changes from its zdo: damage, being passive, no drops, size, faction and
  // resistances.
  [HarmonyPostfix, HarmonyPatch(typeof(Character), "Awake")]
  private static void Awake(Character __instance) {
    try {
      // Only non-player bodies whose zdo carries a non-empty "alive_creature" are changed. Every
      // other character leaves here without a mark.
      if (__instance == null || __instance.IsPlayer()) return;
      var view = __instance.GetComponent<ZNetView>();
      if (view == null || !view.IsValid()) return;
      var zdo = view.GetZDO();
      if (zdo == null) return;
      if (zdo.GetString("alive_creature", string.Empty).Length == 0) return;
      var mark = __instance.gameObject.GetComponent<AliveCreatureMark>();
      // An existing mark is reused, so a second pass over the same object doesn't add a second
      // component.
      if (mark == null) mark = __instance.gameObject.AddComponent<AliveCreatureMark>();
      mark.View = view;
      // A setting outside 0.1 to 20 is pulled in. For example, 50 becomes 20 and 0 becomes 0.1, so
      // a marked body never deals zero damage.
      mark.Damage = Mathf.Clamp(zdo.GetFloat("alive_cr_damage", 1f), 0.1f, 20f);
      mark.Passive = zdo.GetInt("alive_cr_passive", 0) == 1;
      mark.NoDrops = zdo.GetInt("alive_cr_nodrops", 0) == 1;
      var scale = zdo.GetFloat("alive_cr_scale", 1f);
      // A scale outside 0.25 to 4 is ignored, not clamped. It multiplies the prefab's scale, so a
      // prefab at 1.2 with a setting of 2 ends at 2.4.
      if (scale >= 0.25f && scale <= 4f && Mathf.Abs(scale - 1f) > 0.001f) __instance.transform.localScale *= scale;
      var faction = zdo.GetString("alive_cr_faction", string.Empty);
      // The name must match a faction name exactly, since this TryParse is case-sensitive. An
      // unknown name keeps the prefab's faction.
      if (faction.Length > 0 && System.Enum.TryParse<Character.Faction>(faction, out var set)) __instance.m_faction = set;
      var resist = zdo.GetString("alive_cr_resist", string.Empty);
      // Only the damage types named in the text change. The rest keep the prefab's modifiers.
      if (resist.Length > 0) __instance.m_damageModifiers = Resist(__instance.m_damageModifiers, resist);
    } catch (System.Exception failed) {
      // One flag for every creature, so a fault that repeats on each spawn is logged just the
      // first time.
      if (!_saidFailed) {
        _saidFailed = true;
        PlaceCreaturePatches.Log?.Warning("ALIVE: a creature's changes could not be applied in " + PlaceCreaturePatches.Game + ": " + failed.Message);
      }
    }
  }

  // How much damage it does: the level's damage factor of a marked attacker is multiplied by its damage setting.
  [HarmonyPostfix, HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
  private static void Damage(Humanoid ___m_character, ref float __result) {
    if (___m_character == null) return;
    var creature = ___m_character.GetComponent<AliveCreatureMark>();
    // For example, a level factor of 1.5 on an attacker with a damage setting of 2 gives 3.
    if (creature != null) __result *= creature.Damage;
  }

  // No drops: the drop list comes out empty and the game's own roll is skipped.
  [HarmonyPrefix, HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
  private static bool Drops(CharacterDrop __instance, ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result) {
    var creature = __instance == null ? null : __instance.GetComponent<AliveCreatureMark>();
    // An unmarked body, or a marked one without NoDrops, goes through the game's own roll
    // untouched.
    if (creature == null || !creature.NoDrops) return true;
    __result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>>();
    return false;
  }

  // Passive: a passive body and a player are no enemies to each other until a player has hit it, whichever of the two asks.
  [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
  private static void Enemy(Character a, Character b, ref bool __result) {
    // This only ever turns enemies into non-enemies. It never makes two sides fight.
    if (!__result) return;
    if (Calm(a, b) || Calm(b, a)) __result = false;
  }

  // A passive body gets angry when a player's hit lands on it; only the owner of its zdo writes that down.
  [HarmonyPostfix, HarmonyPatch(typeof(Character), "ApplyDamage")]
  private static void Hurt(Character __instance, HitData hit) {
    try {
      var creature = __instance == null ? null : __instance.GetComponent<AliveCreatureMark>();
      if (creature == null || !creature.Passive || hit == null) return;
      var attacker = hit.GetAttacker();
      if (attacker == null || !attacker.IsPlayer()) return;
      var view = creature.View;
      // Only the owner writes the flag. Other peers read it through the zdo when Angry is checked.
      if (view == null || !view.IsValid() || !view.IsOwner()) return;

      var zdo = view.GetZDO();
      // Set only when not already set, so repeated hits don't write the zdo again.
      if (!zdo.GetBool("alive_cr_angry", false)) zdo.Set("alive_cr_angry", true);
    } catch (System.Exception) {
    }
  }

  /// <summary>
  /// This is one-way: the mark is read from the first body and the second must be a player. Enemy
  /// asks it in both orders.
  /// </summary>
  private static bool Calm(Character creature, Character other) {
    if (creature == null || other == null || !other.IsPlayer()) return false;
    var mark = creature.GetComponent<AliveCreatureMark>();
    return mark != null && mark.Passive && !mark.Angry;
  }

  // What a creature resists, as "type=modifier" terms split by commas over the 10 damage types. A term with no "=", an unknown
  // modifier or an unknown damage type is skipped.
  private static HitData.DamageModifiers Resist(HitData.DamageModifiers mods, string text) {
    foreach (var term in text.Split(',')) {
      var eq = term.IndexOf('=');
      // This skips both a term with no "=" (-1) and one with an empty type such as "=weak" (0).
      if (eq <= 0) continue;
      var kind = term.Substring(0, eq).Trim();
      if (!Modifier(term.Substring(eq + 1).Trim(), out var modifier)) continue;
      // Type names are case-sensitive after trimming. A later term for the same type wins, so
      // "fire=weak,fire=immune" ends with immune.
      switch (kind) {
        case "blunt": mods.m_blunt = modifier; break;
        case "slash": mods.m_slash = modifier; break;
        case "pierce": mods.m_pierce = modifier; break;
        case "chop": mods.m_chop = modifier; break;
        case "pickaxe": mods.m_pickaxe = modifier; break;
        case "fire": mods.m_fire = modifier; break;
        case "frost": mods.m_frost = modifier; break;
        case "lightning": mods.m_lightning = modifier; break;
        case "poison": mods.m_poison = modifier; break;
        case "spirit": mods.m_spirit = modifier; break;
      }
    }
    return mods;
  }

  /// <summary>
  /// Only these lowercase words match, so "Resistant" fails. On failure the out value is not used
  /// by the caller.
  /// </summary>
  private static bool Modifier(string word, out HitData.DamageModifier modifier) {
    switch (word) {
      case "normal": modifier = HitData.DamageModifier.Normal; return true;
      case "resistant": modifier = HitData.DamageModifier.Resistant; return true;
      case "very_resistant": modifier = HitData.DamageModifier.VeryResistant; return true;
      case "slightly_resistant": modifier = HitData.DamageModifier.SlightlyResistant; return true;
      case "weak": modifier = HitData.DamageModifier.Weak; return true;
      case "very_weak": modifier = HitData.DamageModifier.VeryWeak; return true;
      case "slightly_weak": modifier = HitData.DamageModifier.SlightlyWeak; return true;
      case "immune": modifier = HitData.DamageModifier.Immune; return true;
      case "ignore": modifier = HitData.DamageModifier.Ignore; return true;
      default: modifier = HitData.DamageModifier.Normal; return false;
    }
  }
}

/// <summary>The switches some of a creature's changes hang off, plus the factor on the damage it deals. One on every body this mod
/// spawned as a creature, whether or not any of them are turned on for it.</summary>
internal sealed class AliveCreatureMark : MonoBehaviour {
  internal ZNetView View { get; set; }
  internal float Damage { get; set; } = 1f;
  internal bool Passive { get; set; }
  internal bool NoDrops { get; set; }
  internal bool Angry {
    get { var view = View; return view != null && view.IsValid() && view.GetZDO().GetBool("alive_cr_angry", false); }
  }
}
