using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>
/// A slain sentry's drops are spoiled: its drop list comes out empty, and what Epic Loot writes on its ragdoll is cleared, so it
/// drops nothing.
/// </summary>
[HarmonyPatch]
internal static class SentryLoot {
  private static readonly HashSet<CharacterDrop> Spoiled = new HashSet<CharacterDrop>();

  internal static void Spoil(CharacterDrop drops) {
    if (drops == null) return;
    // Once past 64 entries, destroyed drops (null to Unity) are pruned. Live entries stay until
    // they are destroyed.
    if (Spoiled.Count > 64) Spoiled.RemoveWhere(d => d == null);
    Spoiled.Add(drops);
  }
  internal static bool IsSpoiled(CharacterDrop drops) { return drops != null && Spoiled.Count > 0 && Spoiled.Contains(drops); }

  // After the game's own roll, so every rider that decorates a drop has its say; this is the last word.
  [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
  private static void Empty(CharacterDrop __instance, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result) {
    // The list is cleared in place, so additions made by earlier postfixes on this same list are
    // removed as well.
    if (__result != null && IsSpoiled(__instance)) __result.Clear();
  }

  private const string EpicLootName = "characterName";
  private const string EpicLootLuckyRolls = "el-lky-rolls";

  // After Epic Loot has set up the ragdoll, the name and lucky rolls it wrote there are cleared.
  [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter("examplemodder.mods.epicloot"), HarmonyPatch(typeof(Ragdoll), "Setup")]
  private static void Bare(CharacterDrop characterDrop, ZNetView ___m_nview) {
    // A ragdoll whose drop was never spoiled is left as its setup made it.
    if (!IsSpoiled(characterDrop) || ___m_nview == null || !___m_nview.IsValid()) return;
    var zdo = ___m_nview.GetZDO();
    if (zdo == null) return;
    // Each value is written only when present, so a zdo holding neither is never written.
    if (zdo.GetString(EpicLootName, string.Empty).Length > 0) zdo.Set(EpicLootName, string.Empty);
    if (zdo.GetInt(EpicLootLuckyRolls, 0) != 0) zdo.Set(EpicLootLuckyRolls, 0);
  }
}
