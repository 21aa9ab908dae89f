using System;
using System.Reflection;
using ALIVE.Core.Abstractions;
using HarmonyLib;

namespace ALIVE.Client;

/// <summary>
/// Keeping other mods from adding to a sentry's kill: Epic Loot's instant drops are turned off where that mod is there, and a mod
/// that isn't there is just left on its own.
/// </summary>
internal static class OtherMods {
  private static bool _lookedForEpicLoot;
  private static MethodInfo _epicLootDrops;
  private static bool _saidEpicLoot;
  private static readonly object[] Off = { false };

  // Turns Epic Loot's instant drops off through the setter on its drops helper, looked up once; a missing setter or a failure is
  // said only once.
  internal static void NoEpicLootDrops(IAliveLog log) {
    try {
      if (!_lookedForEpicLoot) {
        // Set before the lookup, so a missing mod or a failing lookup is not retried on every
        // kill.
        _lookedForEpicLoot = true;
        var helper = AccessTools.TypeByName("EpicLoot.EpicLootDropsHelper");
        _epicLootDrops = helper == null ? null : AccessTools.PropertySetter(helper, "InstantDropsEnabled");
        if (helper != null && _epicLootDrops == null) {
          _saidEpicLoot = true;
          log?.Warning("ALIVE: this Epic Loot has no 'InstantDropsEnabled' to turn off, so a sentry's kill may still drop its magic items.");
        }
      }
      // Runs on every call, not just the first. The target is null because the setter is static.
      // This does nothing where the mod isn't loaded.
      _epicLootDrops?.Invoke(null, Off);
    } catch (Exception failed) {
      // Shares the flag with the missing-setter warning, so this method warns at most once in all.
      if (_saidEpicLoot) return;
      _saidEpicLoot = true;
      log?.Warning("ALIVE: Epic Loot's drops could not be turned off for a sentry's kill: " + failed.Message);
    }
  }
}
