using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// An item's internal name, for every item the game knows how to spawn. It reads
    /// from ObjectDB, which is what is actually spawnable. Only prefabs that carry an
    /// ItemDrop are listed.
    /// </summary>
    internal static class ItemCatalog
    {
        /// <summary>
        /// Every item's internal name and display name, drawn from ObjectDB and sorted
        /// by display name.
        ///
        /// Kept once it has been filled. ObjectDB is filled in during loading and comes
        /// up empty if it is read before then, so an empty read is not kept and the
        /// next call tries again.
        /// </summary>
        internal static IReadOnlyList<(string Prefab, string Name)> All()
        {
            if (_items.Count > 0) return _items;
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return _items;

            var found = new List<(string Prefab, string Name)>();
            var types = new Dictionary<string, ItemDrop.ItemData.ItemType>(StringComparer.Ordinal);
            foreach (var go in db.m_items)
            {
                var drop = go == null ? null : go.GetComponent<ItemDrop>();
                if (drop == null) continue;
                var raw = drop.m_itemData.m_shared.m_name ?? string.Empty;
                var shown = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
                shown = ModelCatalog.Plain(shown);
                // If the localised name comes out empty after ModelCatalog.Plain, the prefab name
                // is shown instead.
                found.Add((go.name, string.IsNullOrEmpty(shown) ? go.name : shown));
                types[go.name] = drop.m_itemData.m_shared.m_itemType;
            }
            _types = types;
            // OrderBy is stable, so names that differ only by case keep their ObjectDB order.
            _items = found.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var i in _items) _names[i.Prefab] = i.Name;
            return _items;
        }

        /// <summary>
        /// Whether an item is one of the given types, for filtering the picker when the
        /// context has only a few right answers.
        /// </summary>
        internal static bool Is(string prefab, params ItemDrop.ItemData.ItemType[] types)
        {
            All();
            // Dictionary lookups throw on a null key, so null is looked up as an empty string.
            // Unknown prefabs, and any call before ObjectDB has loaded, give false.
            return _types.TryGetValue(prefab ?? string.Empty, out var type) && Array.IndexOf(types, type) >= 0;
        }

        internal static string NameOf(string prefab)
        {
            // An empty selection gets placeholder text without the catalogue being read.
            if (string.IsNullOrEmpty(prefab)) return "(pick an item)";
            All();
            // Unknown prefabs, or any read before loading, show the raw prefab name.
            return _names.TryGetValue(prefab, out var name) ? name : prefab;
        }

        private static List<(string Prefab, string Name)> _items = new List<(string, string)>();
        private static Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, ItemDrop.ItemData.ItemType> _types =
            new Dictionary<string, ItemDrop.ItemData.ItemType>(StringComparer.Ordinal);
    }
}
