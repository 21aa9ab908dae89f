using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Web;

namespace ALIVE.Server.Adapter;

/// <summary>
/// The game as it is, for the web editor: every character, item, piece and
/// location the running server has loaded, named the way the game names them -
/// never the prefab token where a readable name exists - and credited the way
/// the mod list credits them.
///
/// A pull-time snapshot. <c>ZNetScene.m_prefabs</c> and
/// <c>ObjectDB.m_items</c> are the server's own lists: deterministic for a
/// given pack, and gone the moment the process exits.
/// </summary>
internal static class GameCatalog
{
    /// <summary>
    /// Shared by ItemName and ThingName, so it holds item and character names alike; keys match
    /// without regard to case.
    /// </summary>
    private static readonly Dictionary<string, string> ItemNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    internal static WebCatalog Read(IAliveLog log)
    {
        var scene = ZNetScene.instance;
        if (scene == null || ObjectDB.instance == null)
        {
            // Null until both the scene and the item registry exist, so a caller can tell "not
            // ready" from "nothing loaded".
            return null;
        }

        var entries = new List<WebCatalogEntry>();
        // The first sighting of a prefab name wins. Scene prefabs are read before ObjectDB items,
        // so a prefab in both lists is described once, from the scene pass.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var mods = CatalogSources.JotunnMods(log);

        try
        {
            // m_nonNetViewPrefabs may be null; an empty list keeps the concatenation from
            // throwing.
            foreach (var prefab in scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs ?? new List<UnityEngine.GameObject>()))
            {
                // Null is tested before seen.Add, which would throw on prefab.name. The mod's own
                // ALIVE_ prefabs are left out of the catalog.
                if (prefab == null || prefab.name.StartsWith("ALIVE_", StringComparison.Ordinal) || !seen.Add(prefab.name))
                {
                    continue;
                }

                var entry = Describe(prefab, mods);
                if (entry != null)
                {
                    entries.Add(entry);
                }
            }

            foreach (var prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null || !seen.Add(prefab.name))
                {
                    continue;
                }

                var entry = Describe(prefab, mods);
                if (entry != null)
                {
                    entries.Add(entry);
                }
            }

            var zones = ZoneSystem.instance;
            if (zones != null)
            {
                var places = new HashSet<string>(StringComparer.Ordinal);
                foreach (var location in zones.m_locations)
                {
                    if (location == null || !location.m_enable)
                    {
                        continue;
                    }

                    // A location is listed under its prefab name, else its m_name; nameless ones
                    // are skipped, and places keeps each name once.
                    var prefab = string.IsNullOrEmpty(location.m_prefabName) ? location.m_name ?? string.Empty : location.m_prefabName;
                    if (prefab.Length > 0 && places.Add(prefab))
                    {
                        entries.Add(new WebCatalogEntry("location", prefab, prefab, location.m_biome.ToString(), CatalogSources.SourceOf(prefab, mods)));
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // A failure partway keeps whatever was gathered, so the editor gets a partial catalog
            // rather than none.
            log.Warning("ALIVE web editor: could not read everything the game has loaded: " + exception.Message);
        }

        // Ordinal kind order: character, creature, item, location, object, piece; then names
        // case-insensitively within each kind.
        var catalog = new List<WebCatalogEntry>(entries
            .OrderBy(entry => entry.Kind, StringComparer.Ordinal)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase));
        // For example: "12 characters, 40 creatures, 300 items".
        log.Info("ALIVE web editor: the game has " + string.Join(", ", catalog.GroupBy(entry => entry.Kind).Select(group => group.Count() + " " + group.Key + "s")) + ".");
        return new WebCatalog(catalog, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    internal static int Stamp()
    {
        // A cheap change marker: 0 before the scene loads. Non-networked prefabs and locations are
        // not counted, and checked makes an overflowing sum throw rather than wrap.
        return ZNetScene.instance == null ? 0 : checked(ZNetScene.instance.m_prefabs.Count + (ObjectDB.instance == null ? 0 : ObjectDB.instance.m_items.Count));
    }

    private static WebCatalogEntry Describe(UnityEngine.GameObject prefab, IReadOnlyDictionary<string, string> mods)
    {
        var entry = Describe(prefab);
        return entry == null ? null : new WebCatalogEntry(entry.Kind, entry.Prefab, entry.Name, entry.Detail, CatalogSources.SourceOf(prefab.name, mods));
    }

    private static WebCatalogEntry Describe(UnityEngine.GameObject prefab)
    {
        if (!Visible(prefab))
        {
            return null;
        }

        // Order matters. A Player is also a Character, so it must be tested before the Character
        // branch, or players would be listed as creatures. A prefab with both ItemDrop and Piece
        // is an item.
        if (prefab.GetComponent<Trader>() is Trader trader)
        {
            return new WebCatalogEntry("character", prefab.name, Named(trader.m_name, prefab), "trader");
        }

        if (prefab.GetComponent<Player>() != null)
        {
            return new WebCatalogEntry("character", prefab.name, prefab.name, "player");
        }

        if (prefab.GetComponent<Character>() is Character character)
        {
            // Dverger count as characters and every other faction as creatures. A boss's detail
            // reads "boss · " followed by its faction.
            var kind = character.m_faction == Character.Faction.Dverger ? "character" : "creature";
            return new WebCatalogEntry(kind, prefab.name, Named(character.m_name, prefab), (character.IsBoss() ? "boss · " : string.Empty) + character.m_faction);
        }

        if (prefab.GetComponent<ItemDrop>() is ItemDrop drop)
        {
            var shared = drop.m_itemData?.m_shared;
            return new WebCatalogEntry("item", prefab.name, Named(shared?.m_name, prefab), shared == null ? string.Empty : shared.m_itemType.ToString());
        }

        if (prefab.GetComponent<Piece>() is Piece piece)
        {
            return new WebCatalogEntry("piece", prefab.name, Named(piece.m_name, prefab), Category(piece));
        }

        // Drawn, but none of the components above: listed under its raw name.
        return new WebCatalogEntry("object", prefab.name, prefab.name, string.Empty);
    }

    /// <summary>
    /// A piece's tab: the game's named category. <c>m_category</c> is a
    /// <c>Piece.PieceCategory</c> on a vanilla piece and a bare number on a
    /// Jotunn one, and the number's meaning is Jotunn's own registry - so it
    /// is asked of Jotunn, and a category that will not be named stays the
    /// number rather than guessing.
    /// </summary>
    private static string Category(Piece piece)
    {
        var text = piece.m_category.ToString();
        // An enum prints its name for a defined value and digits otherwise, so a parsable number
        // means the category is not a vanilla one.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            return text;
        }

        try
        {
            foreach (var entry in Jotunn.Managers.PieceManager.Instance.GetPieceCategoriesMap())
            {
                // The map is matched in both directions, since the number may be on either side.
                // Whichever side matches, the other side is the name.
                if (Equals(entry.Key, piece.m_category))
                {
                    return Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture) ?? text;
                }

                if (Equals(entry.Value, piece.m_category))
                {
                    return Convert.ToString(entry.Key, System.Globalization.CultureInfo.InvariantCulture) ?? text;
                }
            }
        }
        catch (Exception)
        {
            // Jotunn's registry is what it is; an unnamed number is still true.
        }

        return text;
    }

    /// <summary>
    /// includeInactive is true, so a mesh on a disabled child still counts. A prefab drawn only by
    /// other renderer kinds is not listed.
    /// </summary>
    private static bool Visible(UnityEngine.GameObject prefab)
    {
        // What tells content from scaffolding is whether anything of it is
        // drawn: a mesh or a skinned mesh somewhere in the prefab.
        return prefab.GetComponentsInChildren<UnityEngine.Renderer>(true).Any(renderer => renderer is UnityEngine.MeshRenderer || renderer is UnityEngine.SkinnedMeshRenderer);
    }

    // A prefab's readable name does not change while the server runs, so
    // every answer is remembered, up to a cap.

    internal static string ItemName(string prefab)
    {
        // The lookup is not cached when the prefab is unknown, so an item registered later still
        // gets its name.
        if (string.IsNullOrEmpty(prefab))
        {
            return string.Empty;
        }

        if (ItemNames.TryGetValue(prefab, out var cached))
        {
            return cached;
        }

        var item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
        if (item == null)
        {
            return prefab;
        }

        var drop = item.GetComponent<ItemDrop>();
        return Remember(prefab, Named(drop == null ? null : drop.m_itemData?.m_shared?.m_name, item));
    }

    /// <summary>
    /// What any prefab is called: an item's name from the item registry,
    /// else a character's name from the scene, else the prefab itself.
    /// </summary>
    internal static string ThingName(string prefab)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return string.Empty;
        }

        // Items go through ItemName first, so a cached entry for an item is always the item's
        // name.
        if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null)
        {
            return ItemName(prefab);
        }

        if (ItemNames.TryGetValue(prefab, out var cached))
        {
            return cached;
        }

        var entity = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefab);
        var character = entity == null ? null : entity.GetComponent<Character>();
        // A prefab that is neither an item nor a character is returned as-is and not cached.
        return character == null ? prefab : Remember(prefab, Named(character.m_name, entity));
    }

    private static string Remember(string prefab, string name)
    {
        // Past 4096 entries nothing is evicted: known names stay, and new ones are worked out
        // again on every call.
        if (ItemNames.Count < 4096)
        {
            ItemNames[prefab] = name;
        }

        return name;
    }

    /// <summary>
    /// A Valheim built-in is a localization key, not a name: a Troll is
    /// "$enemy_troll", and the game shows what the current language says.
    /// An unresolved key is the game's own "[#] token" placeholder; the
    /// prefab name is the truth in that case.
    ///
    /// A mod's hardcoded name localises to itself, which is what the game
    /// shows.
    /// </summary>
    private static string Named(string token, UnityEngine.GameObject prefab)
    {
        if (string.IsNullOrEmpty(token))
        {
            return prefab.name;
        }

        try
        {
            var text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            var plain = Plain(text);
            // A leading "[" is the unresolved placeholder, and a leading "$" is a key that was
            // left as is. Both fall back to the prefab name.
            return string.IsNullOrWhiteSpace(plain) || plain.StartsWith('[') || plain.StartsWith('$')
                ? prefab.name
                : plain;
        }
        catch (Exception)
        {
            return prefab.name;
        }
    }

    private static string Plain(string text)
    {
        // With no '<' there are no rich-text tags to remove.
        if (text.IndexOf('<') < 0)
        {
            return text.Trim();
        }

        var builder = new System.Text.StringBuilder(text.Length);
        var closed = 0;
        while (closed < text.Length)
        {
            // Strips <...> tags: "<b>Troll</b>" gives "Troll". A '<' with no later '>', or an
            // empty "<>", is kept as text, because close must be at least two places on.
            var close = text[closed] == '<' ? text.IndexOf('>', closed + 1) : -1;
            if (close > closed + 1)
            {
                closed = close + 1;
                continue;
            }

            builder.Append(text[closed]);
            closed++;
        }

        return builder.ToString().Trim();
    }
}
