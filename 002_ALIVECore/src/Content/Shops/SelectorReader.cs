using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Schema;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Shops;

/// <summary>
/// Reads the item selectors that the three matching shop tables--a shop's buy list, its sell policy, and Markets's buy
/// orders and sell offers--all use to say which items they mean. One reader, so the same JSON can never mean two things
/// in different tables again. The rule is the one the rest of ALIVE follows for every choice of value: an object with
/// exactly one recognised key, so an unknown way of saying something is refused rather than guessed.
/// </summary>
internal static class SelectorReader
{
    /// <summary>
    /// Upper bound on selectors in one list, passed to r.Array in ReadList. A list may also be
    /// empty.
    /// </summary>
    internal const int MaxSelectors = 32;

    /// <summary>The item types the game itself uses, by the names its ItemData.ItemType enum gives them.</summary>
    internal static readonly string[] ItemTypes =
    {
        "Material","Consumable","OneHandedWeapon","Bow","Shield","Helmet","Chest","Ammo","Customization","Legs","Hands",
        "Trophy","TwoHandedWeapon","Torch","Misc","Shoulder","Utility","Tool","Attach_Atgeir","Fish",
        "TwoHandedWeaponLeft","AmmoNonEquipable","Trinket"
    };

    /// <summary>
    /// Order matters. The two-key error names the first two set keys in this order, not in file
    /// order. any_item must stay the one key that the switch reaches by default.
    /// </summary>
    private static readonly string[] Keys = { "prefab", "prefab_prefix", "item_type", "tag", "any_item" };
    private const string Example = "{ \"prefab\": \"SwordIron\" }";

    /// <summary>
    /// Reads one selector. Returns null when the file does not say which way the selector picks, so the caller knows
    /// to stop.
    /// </summary>
    internal static ItemSelector Read(FieldReader r, JToken t, string field, string impact)
    {
        if (t is not JObject o) { r.WrongType(t, field, "an item selector in curly braces", Example); return null; }

        // A key written as JSON null still counts as set, because the indexer returns a null-typed
        // token. So { "prefab": null } goes on to the prefab check.
        var set = Keys.Where(k => o[k] != null).ToList();
        if (set.Count != 1)
        {
            if (set.Count == 0)
            {
                r.UnknownFields(o, Keys, "an item selector");
                r.Add("VE_S1-001", o, "This item selector names no items. It must set exactly one of: "
                    + string.Join(", ", Keys) + ".", impact,
                    "Add one, for example { \"prefab\": \"SwordIron\" } or { \"any_item\": true }.");
            }
            else
            {
                // With three or more keys set, only the first two are named.
                r.Add("VE_S1-010", o, "This item selector sets both \"" + set[0] + "\" and \"" + set[1] + "\". It must set exactly one.", impact,
                    "Split it into separate selectors in the list, one per way of picking items.");
            }
            return null;
        }
        // Unknown keys are checked here only once exactly one known key is set. With two or more,
        // they are not reported.
        r.UnknownFields(o, Keys, "an item selector");

        string key = set[0];
        JToken v = o[key];
        switch (key)
        {
            case "prefab":
                string pre = r.GameName(v, key, "an item's prefab name", "SwordIron", required: true, parent: o);
                return pre != null ? new ItemSelector(ItemSelectorKind.Prefab, pre) : null;
            case "prefab_prefix":
                string pfx = r.GameName(v, key, "the start of prefab names", "Trophy", required: true, parent: o);
                return pfx != null ? new ItemSelector(ItemSelectorKind.PrefabPrefix, pfx) : null;
            case "item_type":
                string ty = r.EnumValue(v, key, ItemTypes, impact);
                return ty != null ? new ItemSelector(ItemSelectorKind.ItemType, ty) : null;
            case "tag":
                if (v.Type == JTokenType.String && EnvelopeReader.IsTag(FieldReader.Str(v)))
                    return new ItemSelector(ItemSelectorKind.Tag, FieldReader.Str(v));
                if (v.Type != JTokenType.String) r.WrongType(v, key, "a tag in double quotes", "\"tag\": \"metal\"");
                else r.Add("VE_S1-004", v, "\"" + FieldReader.Clip(FieldReader.Str(v)) + "\" is not a usable tag. Tags are 1 to 32"
                    + " lower-case letters, digits, '_' or '-'.", impact,
                    "Use the tag exactly as it is written in the pack's item_tags.json, for example \"metal\".");
                return null;
            // Only any_item reaches here, since set[0] is always one of Keys. false is refused
            // rather than read as "no items".
            default: // any_item: exactly true. Every item in the game.
                if (v.Type == JTokenType.Boolean && (bool)v) return ItemSelector.Any;
                r.Add("VE_S1-002", v, "\"any_item\" must be true, but the file has " + FieldReader.Describe(v) + ".", impact,
                    "Write { \"any_item\": true } to mean every item, or remove this selector.");
                return null;
        }
    }

    /// <summary>Reads an array of selectors into a list, or null when the array itself is wrong.</summary>
    internal static List<ItemSelector> ReadList(FieldReader r, JObject parent, string field, List<ItemSelector> fallback, string impact)
    {
        JArray a = r.Array(parent, field, 0, MaxSelectors, required: false, "which items", "\"" + field + "\": [ { \"prefab\": \"SwordIron\" } ]", impact);
        // A missing or null field gives the fallback even though r.Array has already run. An empty
        // array gives an empty list instead.
        if (parent[field] == null || parent[field].Type == JTokenType.Null) return fallback;
        if (a == null) return null;
        var list = new List<ItemSelector>();
        bool ok = true;
        // Every element is read, so each bad selector gets its own message. One bad element makes
        // the whole list null, never a partial list.
        foreach (JToken t in a) { var s = Read(r, t, field, impact); if (s == null) ok = false; else list.Add(s); }
        return ok ? list : null;
    }
}
