using System;
using System.Collections.Generic;
using System.Reflection;
using ALIVE.Core.Abstractions;
using HarmonyLib;

namespace ALIVE.Server.Adapter
{
    /// <summary>Where the catalogue's rows come from. The base game's prefabs are recorded from
    /// ZNetScene as it wakes, before other patches run; under Jötunn each prefab is matched to
    /// the mod that registered it.</summary>
    [HarmonyPatch]
    internal static class CatalogSources
    {
        internal const string Valheim = "Valheim";
        internal const string SomeMod = "a mod";

        /// <summary>
        /// Prefab names ZNetScene held on waking. Repeated wakes add nothing new.
        /// </summary>
        private static readonly HashSet<string> Vanilla = new(StringComparer.Ordinal);

        internal static bool Known => Vanilla.Count > 0;

        /// <summary>
        /// As the first prefix, it reads the lists before Awake and before other prefixes. Prefabs
        /// that other mods add in their own patches are then not counted as Valheim's.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(global::ZNetScene), "Awake")]
        private static void SceneAwake(global::ZNetScene __instance)
        {
            // On failure Known may stay false. SourceOf then answers with an empty string rather
            // than calling prefabs "a mod".
            try
            {
                foreach (var prefab in __instance.m_prefabs ?? new List<UnityEngine.GameObject>())
                    if (prefab != null) Vanilla.Add(prefab.name);
                foreach (var prefab in __instance.m_nonNetViewPrefabs ?? new List<UnityEngine.GameObject>())
                    if (prefab != null) Vanilla.Add(prefab.name);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Prefab name to mod name, for every prefab some mod added.</summary>
        internal static Dictionary<string, string> JotunnMods(IAliveLog log)
        {
            var mods = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // Looked up by name, so this loads without Jötunn. Without it the map stays empty.
                var registry = Type.GetType("Jotunn.Utils.ModRegistry, Jotunn");
                if (registry == null) return mods;

                foreach (var method in new[] { "GetPrefabs", "GetItems", "GetPieces", "GetCreatures" })
                {
                    // Only public static methods with no parameters count; missing ones are
                    // skipped.
                    var entries = registry.GetMethod(method, BindingFlags.Static | BindingFlags.Public,
                        null, Type.EmptyTypes, null)?.Invoke(null, null) as System.Collections.IEnumerable;
                    if (entries == null) continue;
                    foreach (var entry in entries)
                    {
                        if (entry == null) continue;
                        var type = entry.GetType();
                        // Entry types differ, so the first GameObject property holding a live
                        // object is taken as the prefab.
                        var prefab = FirstPrefab(type.GetProperties(BindingFlags.Public | BindingFlags.Instance), entry);
                        // Jötunn names the mod that owns each entry.
                        var source = type.GetProperty("SourceMod", BindingFlags.Public | BindingFlags.Instance)
                            ?.GetValue(entry);
                        var name = source?.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance)
                            ?.GetValue(source) as string;
                        // A prefab listed by several methods keeps the first mod name found.
                        if (prefab != null && !string.IsNullOrWhiteSpace(name)
                            && !mods.ContainsKey(prefab.name))
                            mods[prefab.name] = name!.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // What was gathered before the failure is still returned.
                log.Warning("ALIVE web editor: Jötunn could not say which mod each prefab came from: " + ex.Message);
            }
            return mods;
        }

        private static UnityEngine.GameObject? FirstPrefab(System.Reflection.PropertyInfo[] properties, object entry)
        {
            foreach (var property in properties)
                if (typeof(UnityEngine.GameObject).IsAssignableFrom(property.PropertyType)
                    && property.GetValue(entry) is UnityEngine.GameObject found && found != null)
                    return found;
            return null;
        }

        /// <summary>Where a prefab came from: a mod's name under Jötunn, otherwise Valheim's own,
        /// otherwise "a mod" once the base game's prefabs are known, and nothing before that.</summary>
        internal static string SourceOf(string prefab, IReadOnlyDictionary<string, string> mods)
        {
            // A mod's claim wins, even for a prefab the scene listed on waking.
            if (mods.TryGetValue(prefab, out var mod)) return mod;
            if (Vanilla.Contains(prefab)) return Valheim;
            // Before any ZNetScene has woken, unknown prefabs get an empty string, so none is
            // wrongly called a mod.
            return Known ? SomeMod : string.Empty;
        }
    }
}
