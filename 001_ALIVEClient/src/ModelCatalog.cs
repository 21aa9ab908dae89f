using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// What a post can show, asked of the game: every model prefab a player could choose, a name
    /// to show and its kind.
    ///
    /// Nothing here is invented. It is read from the prefabs the game's scene knows (the game's
    /// own and any other mod's), so a mod's own models appear as readily as the game's. Left out
    /// are this mod's own prefabs and prefabs with no mesh to show.
    /// </summary>
    internal static class ModelCatalog
    {
        /// <summary>
        /// The list also marks whether the catalogue is built: while it is empty, All() gathers
        /// again on every call.
        /// </summary>
        private static List<(string Prefab, string Name, string Kind)> _all = new List<(string Prefab, string Name, string Kind)>();
        private static Dictionary<string, (string Name, string Kind)> _byPrefab = new Dictionary<string, (string Name, string Kind)>(StringComparer.Ordinal);
        internal const string KindCreature = "Creature";
        internal const string KindCharacter = "Character";
        internal const string KindItem = "Item";
        internal const string KindBuilding = "Building";
        internal const string KindObject = "Object";

        /// <summary>Everything a post may show: its prefab, a name and its kind (filled in when first asked).</summary>
        internal static IReadOnlyList<(string Prefab, string Name, string Kind)> All()
        {
            // Once filled, the list is never rebuilt, so prefabs registered after this point are
            // not listed.
            if (_all.Count > 0) return _all;
            var zns = ZNetScene.instance;
            if (zns == null) return _all; // too early to know; asked again once the game is up
            var found = new List<(string Prefab, string Name, string Kind)>();
            // Shared by both passes, so a name in both lists is kept once, as found in m_prefabs.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Gather(zns.m_prefabs, seen, found);
            Gather(zns.m_nonNetViewPrefabs, seen, found);
            _all = found
                .OrderBy(m => Rank(m.Kind)) // things people put in a post first
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(m => m.Prefab, StringComparer.Ordinal)
                .ToList();

            // Indexed once here, because the pickers ask one prefab's own name on every redraw;
            // a linear scan of thousands of prefabs on each of those frames made opening the
            // pickers sluggish.
            _byPrefab = new Dictionary<string, (string Name, string Kind)>(StringComparer.Ordinal);
            // Every prefab here is distinct, because Gather skips a repeated name.
            foreach (var m in _all) _byPrefab[m.Prefab] = (m.Name, m.Kind);
            return _all;
        }

        /// <summary>The name shown for a prefab, for a post that is already chosen.</summary>
        internal static string NameOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "(pick one)";
            // Called for its side effect: it fills _byPrefab if it is still empty.
            All();
            // A prefab the catalogue does not list shows its own name.
            return _byPrefab.TryGetValue(prefab, out var m) ? m.Name : prefab;
        }

        /// <summary>Whether the prefab is in the catalogue.</summary>
        internal static bool Has(string prefab)
        {
            // Before the scene is up, every prefab passes, so an early check rejects nothing.
            if (All().Count == 0) return true; // no catalogue yet; nothing to verify against
            return _byPrefab.ContainsKey(prefab ?? string.Empty);
        }

        /// <summary>
        /// Whether a prefab is an object a post shows, and not a creature or a person.
        /// </summary>
        internal static bool IsObject(string prefab)
        {
            All();
            // Only a listed creature or character is not an object; an unknown or null prefab
            // counts as one.
            return !(_byPrefab.TryGetValue(prefab ?? string.Empty, out var m) && (m.Kind == KindCreature || m.Kind == KindCharacter));
        }

        private static void Gather(List<GameObject> prefabs, HashSet<string> seen, List<(string Prefab, string Name, string Kind)> found)
        {
            if (prefabs == null) return;
            foreach (var p in prefabs)
            {
                // The name is claimed before the filters below, so a prefab skipped here is
                // skipped in the second list too.
                if (p == null || !seen.Add(p.name)) continue;
                if (p.name.StartsWith("ALIVE_", StringComparison.Ordinal)) continue;
                if (!Visible(p)) continue; // a controller is here too, with nothing to show
                var (kind, name) = Describe(p);
                found.Add((p.name, name, kind));
            }
        }

        /// <summary>A prefab is something a post can show only if it has a mesh of its own: a controller, a spawn point or a point of interest has none.</summary>
        private static bool Visible(GameObject prefab)
        {
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Other renderers, such as particles, lines or sprites, do not count as a mesh.
                if (r is MeshRenderer || r is SkinnedMeshRenderer) return true;
            }
            return false;
        }

        private static (string Kind, string Name) Describe(GameObject prefab)
        {
            // From most specific to least, because a trader and a player are characters too.
            var trader = prefab.GetComponent<Trader>();
            if (trader != null) return (KindCharacter, Named(trader.m_name, prefab));
            if (prefab.GetComponent<Player>() != null) return (KindCharacter, prefab.name);

            var creature = prefab.GetComponent<Character>();
            // A Dverger is listed with the people, and every other character is listed as a
            // creature.
            if (creature != null) return (creature.m_faction == Character.Faction.Dverger ? KindCharacter : KindCreature, Named(creature.m_name, prefab));

            var item = prefab.GetComponent<ItemDrop>();
            if (item != null) return (KindItem, Named(item.m_itemData?.m_shared?.m_name, prefab));

            var piece = prefab.GetComponent<Piece>();
            if (piece != null) return (KindBuilding, Named(piece.m_name, prefab));

            return (KindObject, prefab.name);
        }

        /// <summary>A name is shown as its plain text, or the prefab's own name when there is none to give.</summary>
        private static string Named(string token, GameObject prefab)
        {
            if (string.IsNullOrEmpty(token)) return prefab.name;
            try
            {
                string translated = Plain(Localization.instance != null ? Localization.instance.Localize(token) : token);
                // A blank result or one starting with '[' falls back to the prefab name.
                return string.IsNullOrWhiteSpace(translated) || translated.StartsWith('[') ? prefab.name : translated;
            }
            catch (Exception) { return prefab.name; }
        }

        /// <summary>Removes a name's markup: the text of a label is plain, and a translated name may carry tags.</summary>
        internal static string Plain(string text)
        {
            // With no '<' there is no tag, so the text is only trimmed; null gives an empty
            // string.
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return (text ?? string.Empty).Trim();
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i + 1) : -1;
                // A tag needs at least one character between its brackets: "<b>Troll</b>" gives
                // "Troll", while "<>" and an unclosed '<' stay as text.
                if (close > i + 1)
                {
                    i = close; // a tag, with its brackets
                    continue;
                }
                sb.Append(text[i]);
            }
            return sb.ToString().Trim();
        }

        /// <summary>The order a model is shown in: creatures and characters before items, buildings and other objects.</summary>
        private static int Rank(string kind)
        {
            // Kinds in ascending order; Object and any unknown kind share the last place.
            switch (kind)
            {
                case KindCreature: return 0;
                case KindCharacter: return 1;
                case KindItem: return 2;
                case KindBuilding: return 3;
                default: return 4;
            }
        }
    }
}
