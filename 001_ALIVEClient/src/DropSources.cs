using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ALIVE.Client
{
    // The items the game's own drop tables can yield, by prefab name, gathered once from the
    // scene's prefabs. An item may drop when it is among them, or when none could be gathered yet.
    internal static class DropSources
    {
        /// <summary>
        /// Null until a gather runs on a scene with prefabs. After that it is kept for the session,
        /// so prefabs registered later are not seen.
        /// </summary>
        private static HashSet<string> _items;

        internal static bool CanDrop(string prefab)
        {
            var items = Items();
            // An empty set lets everything drop, both before gathering and when gathering found
            // nothing. A null name is looked up as an empty one.
            return items.Count == 0 || items.Contains(prefab ?? string.Empty);
        }

        // What the game's own tables drop, by prefab name. Until the scene's prefabs are there, an
        // empty set is returned and nothing is kept.
        internal static HashSet<string> Items()
        {
            if (_items != null) return _items;
            var scene = ZNetScene.instance;
            // Nothing is cached here, so a later call tries again once the scene has prefabs.
            if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0)
                return new HashSet<string>(StringComparer.Ordinal);
            var found = new HashSet<string>(StringComparer.Ordinal);
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                // A failure on one prefab leaves the others gathered.
                try { Read(prefab, found); }
                catch (Exception)
                {
                    // a prefab whose drops cannot be read is left out rather than guessed at
                }
            }
            _items = found;
            return found;
        }

        /// <summary>
        /// Only names are kept, not chances or amounts. A prefab with several of these components
        /// adds the yields of each, and names compare ordinally, so case matters.
        /// </summary>
        private static void Read(UnityEngine.GameObject prefab, HashSet<string> items)
        {
            var mineRock5 = prefab.GetComponent<MineRock5>();
            if (mineRock5 != null) Table(mineRock5.m_dropItems, items);
            var mineRock = prefab.GetComponent<MineRock>();
            if (mineRock != null) Table(mineRock.m_dropItems, items);
            var treeLog = prefab.GetComponent<TreeLog>();
            if (treeLog != null) Table(treeLog.m_dropWhenDestroyed, items);
            var treeBase = prefab.GetComponent<TreeBase>();
            if (treeBase != null) Table(treeBase.m_dropWhenDestroyed, items);
            var destroyed = prefab.GetComponent<DropOnDestroyed>();
            if (destroyed != null) Table(destroyed.m_dropWhenDestroyed, items);
            var pickable = prefab.GetComponent<Pickable>();
            if (pickable != null)
            {
                if (pickable.m_itemPrefab != null) items.Add(pickable.m_itemPrefab.name);
                Table(pickable.m_extraDrops, items);
            }
            var pickableItem = prefab.GetComponent<PickableItem>();
            if (pickableItem != null)
            {
                // PickableItem refers to an ItemDrop, so its name comes from the ItemDrop's
                // GameObject.
                if (pickableItem.m_itemPrefab != null)
                    items.Add(pickableItem.m_itemPrefab.gameObject.name);
                foreach (var random in pickableItem.m_randomItemPrefabs ?? Array.Empty<PickableItem.RandomItem>())
                    if (random.m_itemPrefab != null)
                        items.Add(random.m_itemPrefab.gameObject.name);
            }
            var creature = prefab.GetComponent<CharacterDrop>();
            if (creature != null && creature.m_drops != null)
                foreach (var drop in creature.m_drops)
                    if (drop?.m_prefab != null) items.Add(drop.m_prefab.name);
        }

        private static void Table(DropTable table, HashSet<string> items)
        {
            if (table?.m_drops == null) return;
            foreach (var data in table.m_drops)
                if (data.m_item != null) items.Add(data.m_item.name);
        }
    }
}
