/*
 * Finds Path of Valheiman's loaded assembly once, reads its static api by reflection into a
 * PovFacts, and caches the methods used to ask about a creature or to leave a prefab alone. Find
 * has to run first: LeaveAlone, ReadsCreatures and Read check the _facts and cached methods that
 * Find sets, and they return false until then. A failed read in Read is logged only the first
 * time, through _saidRead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Mods;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ALIVE.Client;

/// <summary>
/// The one meeting place with Path of Valheiman, read through its api by reflection, out of the assembly of the plugin that is
/// loaded: its version, its features, its creature modifiers and professions, and what it says about a creature.
/// </summary>
internal static class PovLink {
  private static bool _looked;
  private static PovFacts _facts;
  private static MethodInfo _rarityOf;
  private static MethodInfo _modifiersOf;
  private static MethodInfo _isPovBoss;
  private static MethodInfo _leaveAlone;
  private static bool _saidRead;

  // What was found, or null while nothing was (or the mod isn't there).
  internal static PovFacts Facts { get { return _facts; } }

  // Looked for once; asking again gives what was found.
  internal static PovFacts Find(IAliveLog log, string where) {
    if (_looked) return _facts;
    // This is set before the try, so a read that throws is not tried again, and later calls return
    // the null left in _facts.
    _looked = true;
    try {
      var assembly = ApiAssembly();
      var api = assembly?.GetType("Valheiman.Api.Pov");
      if (api == null) { log.Info("ALIVE: Path of Valheiman is not on " + where + ": PoV settings in quests and dialogue are kept and not used."); return null; }
      var version = Chainloader.PluginInfos.TryGetValue("povauthor.pathofvalheiman", out var plugin) ? plugin.Metadata.Version.ToString() : string.Empty;
      // A public static ApiVersion is used first, then Version, then an empty string; the value is
      // kept as its ToString text.
      var api_version = Field(api, "ApiVersion")?.ToString() ?? Field(api, "Version")?.ToString() ?? string.Empty;
      var says = Field(api, "Features") as string[];
      // A missing Features value gives an empty array, and null or empty names are dropped, so the
      // features joined into the log line below are never null.
      var features = says == null ? new string[0] : says.Where(f => !string.IsNullOrEmpty(f)).ToArray();
      var creatures = assembly.GetType("Valheiman.Api.Creatures");
      var character = typeof(Character);
      // Each lookup needs an exact signature with a Character parameter. A missing Creatures type
      // or a different signature leaves that method null, which turns ReadsCreatures off.
      _rarityOf = creatures?.GetMethod("RarityOf", new[] { character });
      _modifiersOf = creatures?.GetMethod("ModifiersOf", new[] { character });
      _isPovBoss = creatures?.GetMethod("IsPovBoss", new[] { character });
      _leaveAlone = creatures?.GetMethod("LeaveAlone", new[] { typeof(string), typeof(string) });
      _facts = new PovFacts {
        ModVersion = version, ApiVersion = api_version, Features = features,
        Modifiers = Modifiers(creatures), Professions = Professions(assembly.GetType("Valheiman.Api.Crafting"))
      };
      log.Info("ALIVE: " + _facts + " is on " + where + " (" + string.Join(", ", features) + ").");
      return _facts;
    } catch (Exception failed) {
      log.Warning("ALIVE: Path of Valheiman could not be read on " + where + ", so ALIVE's PoV parts are off here: " + failed.Message);
      _facts = null;
      return null;
    }
  }

  // Asks Path of Valheiman to leave a prefab alone, where its api can.
  internal static bool LeaveAlone(string prefab, string owner, IAliveLog log) {
    // This needs Find to have succeeded, the method to have been found and the api to report the
    // "creatures.leave-alone" feature.
    if (_facts == null || _leaveAlone == null || !_facts.Has("creatures.leave-alone")) return false;
    try {
      _leaveAlone.Invoke(null, new object[] { prefab, owner });
      log.Info("ALIVE: Path of Valheiman leaves " + prefab + " alone (no rarity, stars, modifiers or scaling).");
      return true;
    } catch (Exception failed) {
      // Invoke wraps a throw inside the called method in a TargetInvocationException, so the inner
      // message is logged when there is one.
      log.Warning("ALIVE: Path of Valheiman would not leave " + prefab + " alone: " + (failed.InnerException ?? failed).Message);
      return false;
    }
  }

  // Whether a creature can be asked about.
  internal static bool ReadsCreatures { get {
    return _facts != null && _facts.Has("creatures")
      && _rarityOf != null && _modifiersOf != null && _isPovBoss != null;
  } }

  // A creature's rarity (0-4), its modifiers and whether it is a PoV boss.
  internal static bool Read(Character creature, out int rarity, out IReadOnlyList<string> modifiers, out bool boss, IAliveLog log) {
    // The outs are set before any return, so every false result leaves them at 0, an empty list
    // and false.
    rarity = 0; modifiers = Array.Empty<string>(); boss = false;
    if (creature == null || !ReadsCreatures) return false;
    try {
      var args = new object[] { creature };
      // The result is converted with the invariant culture and then clamped, so 7 becomes 4 and -1
      // becomes 0.
      rarity = Math.Max(0, Math.Min(4, Convert.ToInt32(_rarityOf.Invoke(null, args), CultureInfo.InvariantCulture)));
      // Any enumerable result is turned into strings, with nulls and empty texts dropped. A result
      // that is not enumerable gives an empty list.
      modifiers = _modifiersOf.Invoke(null, args) is System.Collections.IEnumerable say
        ? say.Cast<object>().Select(m => (m == null ? null : m.ToString()) ?? string.Empty).Where(m => m.Length > 0).ToList()
        : (IReadOnlyList<string>)Array.Empty<string>();
      // Only a boxed true counts; any other result leaves boss false.
      boss = _isPovBoss.Invoke(null, args) is bool b && b;
      return true;
    } catch (Exception failed) {
      if (!_saidRead) { _saidRead = true; log?.Warning("ALIVE: Path of Valheiman could not be asked about a creature, so kill steps with a PoV filter will not count it: " + (failed.InnerException ?? failed).Message); }
      return false;
    }
  }

  // The loaded plugin's own assembly.
  private static Assembly ApiAssembly() {
    if (!Chainloader.PluginInfos.TryGetValue("povauthor.pathofvalheiman", out var plugin)) return null;
    // The running plugin's own assembly is used first. If the plugin has no instance, the assembly
    // is found by the api's type name.
    return plugin.Instance != null ? plugin.Instance.GetType().Assembly : AccessTools.TypeByName("Valheiman.Api.Pov")?.Assembly;
  }
  /// <summary>
  /// A public static field is tried first. A missing field, or one that holds null, falls through
  /// to a public static property of the same name.
  /// </summary>
  private static object Field(Type type, string name) {
    const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;
    var field = type.GetField(name, Static)?.GetValue(null);
    if (field != null) return field;
    var property = type.GetProperty(name, Static);
    return property?.GetValue(null);
  }

  // The modifiers and professions the api lists.
  private static IReadOnlyList<PovModifier> Modifiers(Type creatures) {
    // Nothing here is caught, so a failure in this method reaches Find's catch and turns off all
    // the PoV parts.
    var list = creatures == null ? null : Field(creatures, "Modifiers") as System.Collections.IEnumerable;
    if (list == null) return Array.Empty<PovModifier>();
    var modifiers = new List<PovModifier>();
    foreach (var one in list) {
      if (one == null) continue;
      var t = one.GetType();
      var id = t.GetProperty("Id")?.GetValue(one)?.ToString() ?? string.Empty;
      if (id.Length == 0) continue;
      // An item with no Id is skipped. A missing Title falls back to the Id, and a missing About
      // becomes empty.
      var title = t.GetProperty("Title")?.GetValue(one)?.ToString() ?? id;
      modifiers.Add(new PovModifier { Id = id, Title = title, About = t.GetProperty("About")?.GetValue(one)?.ToString() ?? string.Empty });
    }
    return modifiers;
  }
  private static IReadOnlyList<string> Professions(Type crafting) {
    try {
      var list = crafting == null ? null : Field(crafting, "Professions") as System.Collections.IEnumerable;
      if (list == null) return Array.Empty<string>();
      var professions = new List<string>();
      foreach (var one in list) {
        if (one == null) continue;
        // A string item is taken as it is; otherwise the Id property is used, then ToString. Only
        // ids that pass PovTerms.IsId are kept.
        var id = one as string ?? one.GetType().GetProperty("Id")?.GetValue(one)?.ToString() ?? one.ToString();
        if (PovTerms.IsId(id)) professions.Add(id);
      }
      return professions;
    } catch (Exception) { return Array.Empty<string>(); }
  }
}
