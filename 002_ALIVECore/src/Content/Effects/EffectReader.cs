/*
 * Reads and checks lists of effect objects from pack JSON. ReadList takes an optional array field,
 * caps it at MaxEffects entries and hands each entry to Read. Read checks the entry's type against
 * the names in the Types table, flags fields that type does not list, and reads arguments through
 * Param.ReadAll using that type's shape. It then runs the checks that span several fields, for
 * teleport, spawn_creature and grant_pov_xp. Problems are reported through the FieldReader, and a
 * null result means the content was rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Content.Schema;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Effects;

// The storyteller's menu of things that happen, and the arguments each one takes.
//
//	{ "type": "set_flag", "flag": "alive:flag/found_warplate" }
//	{ "type": "offer_quest", "quest": "alive:quest/hail_the_blue_kettle" }
internal static class EffectReader
{
    // The ceilings that keep a pack from turning one event into a sustained server load.
    internal const int MaxEffects = 16;
    /// <summary>
    /// Bounds each teleport coordinate to the range -20,000 to 20,000 through the Number params in
    /// the table.
    /// </summary>
    internal const double MaxCoordinate = 20_000;

    /// <summary>
    /// These arrays feed Param.Choice, and CheckSpawn compares against the same literal strings, so
    /// a renamed entry must change in both places.
    /// </summary>
    internal static readonly string[] MessageStyles = { "toast", "center" };
    internal static readonly string[] SpawnWheres = { "near_player", "near_npc", "at_spawner" };
    internal static readonly string[] SpawnStays = { "until_killed", "quest_ends", "seconds" };

    /// <summary>
    /// The one field every effect carries. It is joined with the shape's parameter names to build
    /// the list of allowed fields.
    /// </summary>
    private static readonly string[] TypeField = { "type" };

    // The shape of each effect. Two required exceptions live past this table:
    //  * A teleport names a landmark, or all three coordinates. Not one of each.
    //  * A grant_pov_xp names a tree experience kind, or a profession. Not one of each.
    internal static IReadOnlyCollection<string> EffectTypes => TypeNames;

    /// <summary>
    /// Keyed with ordinal comparison. Parameters left optional here, such as the teleport
    /// coordinates or grant_pov_xp's kind and profession, are tied together by the checks in Read
    /// after ReadAll.
    /// </summary>
    private static readonly Dictionary<string, Param[]> Types = new Dictionary<string, Param[]>(StringComparer.Ordinal)
    {
        ["grant_currency"] = new[]
        {
            Param.Ref("currency", AliveIdKind.Currency), Param.Int("amount", 1, 1_000_000_000_000),
        },
        ["take_currency"] = new[]
        {
            Param.Ref("currency", AliveIdKind.Currency), Param.Int("amount", 1, 1_000_000_000_000),
        },
        ["grant_item"] = new[]
        {
            Param.Game("prefab", "an item's prefab name", "SurtlingCore"),
            Param.Int("count", 1, 9999), Param.Int("quality", 1, 4, false),
            Param.Int("variant", 0, 15, false),
        },
        ["take_item"] = new[]
        {
            Param.Game("prefab", "an item's prefab name", "DeerHide"),
            Param.Int("count", 1, 9999), Param.Int("quality_min", 1, 4, false),
        },
        ["set_flag"] = new[] { Param.Ref("flag", AliveIdKind.Flag) },
        ["clear_flag"] = new[] { Param.Ref("flag", AliveIdKind.Flag) },
        ["add_counter"] = new[]
        {
            Param.Ref("counter", AliveIdKind.Counter),
            Param.Int("delta", -1_000_000, 1_000_000),
        },
        ["set_var"] = new[] { Param.Ref("var", AliveIdKind.Var), Param.Text("value", 250) },
        ["offer_quest"] = new[] { Param.Ref("quest", AliveIdKind.Quest) },
        ["start_quest"] = new[] { Param.Ref("quest", AliveIdKind.Quest) },
        ["complete_quest"] = new[] { Param.Ref("quest", AliveIdKind.Quest) },
        ["fail_quest"] = new[] { Param.Ref("quest", AliveIdKind.Quest) },
        ["advance_objective"] = new[]
        {
            Param.Ref("quest", AliveIdKind.Quest), Param.Key("objective"), Param.Int("delta", 1, 10000),
        },
        ["adjust_relationship"] = new[] { Param.Ref("npc", AliveIdKind.Npc), Param.Int("delta", -200, 200) },
        ["adjust_place_relationship"] = new[] { Param.Ref("place", AliveIdKind.Landmark), Param.Int("delta", -200, 200) },
        ["open_shop"] = new[] { Param.Ref("shop", AliveIdKind.Shop) },
        ["start_npc_talk"] = new[] { Param.Ref("talk", AliveIdKind.NpcTalk) },
        ["play_emote"] = new[] { Param.Emote("emote") },
        ["send_message"] = new[]
        {
            Param.Text("text", 250), Param.Choice("style", MessageStyles, required: false),
        },
        ["spawn_creature"] = new[]
        {
            Param.Ref("creature", AliveIdKind.Creature),
            Param.Int("count", 1, 5, false),
            Param.Choice("where", SpawnWheres, required: false),
            Param.Int("placement", 1, long.MaxValue, false),
            Param.Number("distance", 2, 60, required: false),
            Param.Choice("stays", SpawnStays, required: false),
            Param.Int("seconds", 10, 86400, false),
        },
        ["grant_pov_xp"] = new[] // Exactly one of "kind" and "profession".
        {
            Param.Choice("kind", PovTerms.XpKinds.ToArray(), false), Param.Key("profession").AsOptional(),
            Param.Int("amount", 1, 5000),
        },
        ["teleport"] = new[] // Either landmark, or all three coordinates.
        {
            Param.Number("x", -MaxCoordinate, MaxCoordinate, false), Param.Number("y", -MaxCoordinate, MaxCoordinate, false),
            Param.Number("z", -MaxCoordinate, MaxCoordinate, false),
            Param.Ref("landmark", AliveIdKind.Landmark, false),
        },
    };

    /// <summary>
    /// Must stay below Types, because static field initializers run in text order and Types would
    /// still be null here. Ordinal sorting keeps the list in a fixed order.
    /// </summary>
    private static readonly string[] TypeNames = Types.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Returns an empty list when the field is absent or JSON null. Returns null when the array
    /// itself is invalid or any single entry fails.
    /// </summary>
    internal static List<Effect>? ReadList(FieldReader r, JObject parent, string field, string impact)
    {
        var output = new List<Effect>();
        // Treats an explicit JSON null the same as a missing field, so no array check or message
        // is produced for it.
        if (parent[field] == null || parent[field]!.Type == JTokenType.Null)
            return output;

        var list = r.Array(parent, field, min: 0, max: MaxEffects, required: false, purpose: "what happens",
            example: "\"" + field + "\": [ { \"type\": \"set_flag\", \"flag\": \"alive:flag/example\" } ]", impact: impact);
        if (list == null)
            return null;

        var ok = true;
        foreach (var t in list)
        {
            var effect = Read(r, t, field, impact);
            // Reading continues past a bad entry, so every faulty effect in the list is reported
            // in one pass.
            if (effect == null) ok = false; else output.Add(effect);
        }
        // One failed entry discards the whole list rather than keeping the good ones.
        return ok ? output : null;
    }

    private static Effect? Read(FieldReader r, JToken t, string field, string impact)
    {
        if (t is not JObject o)
        {
            r.WrongType(t, field, "a list of effect objects", "{ \"type\": \"set_flag\", \"flag\": \"alive:flag/example\" }");
            return null;
        }
        var type = o["type"];
        if (type is null || type.Type == JTokenType.Null)
        {
            r.Missing(o, "type", "the type of effect");
            return null;
        }
        // A null kind means the type was not accepted, and EnumValue is left to report it.
        var kind = r.EnumValue(type, "type", TypeNames, impact);
        if (kind == null)
            return null;

        // Kind is expected to be one of TypeNames, which are all keys of Types.
        var shape = Types[kind];
        // The result is ignored, so unknown fields are reported but do not reject the effect.
        r.UnknownFields(o, TypeField.Concat(shape.Select(p => p.Name)).ToArray(), "a \"" + kind + "\" effect");

        var args = Param.ReadAll(r, o, shape, impact);
        if (args == null)
            return null;

        // These checks run only after every parameter has passed its own type and range check.
        if (string.Equals(kind, "teleport", StringComparison.Ordinal) && !CheckTeleport(r, o, args, impact))
            return null;
        if (string.Equals(kind, "spawn_creature", StringComparison.Ordinal) && !CheckSpawn(r, o, args, impact))
            return null;
        // Equal ContainsKey results catch both cases: with both fields set the code is VE_S1-010,
        // and with neither set it is VE_S1-001.
        if (string.Equals(kind, "grant_pov_xp", StringComparison.Ordinal)
            && args.ContainsKey("kind") == args.ContainsKey("profession"))
        {
            r.Add(args.ContainsKey("kind") ? "VE_S1-010" : "VE_S1-001", o,
                "A \"grant_pov_xp\" effect names exactly one of \"kind\" (tree experience) or \"profession\".", impact,
                "Set \"kind\": \"Combat\" (or Kills, Crafting, Gathering, Mining, Building, Travel, Map), or \"profession\": \"smith\".");
            return null;
        }
        return new Effect(kind, args);
    }

    private static bool CheckSpawn(FieldReader r, JObject o, Dictionary<string, object?> args, string impact)
    {
        // An absent "where" counts as near_player, so a "placement" with no "where" reaches the
        // notice below.
        var where = args.TryGetValue("where", out var w) ? (string?)w! : "near_player";
        if (where == "at_spawner" && !args.ContainsKey("placement"))
        {
            r.Add("VE_S1-001", o,
                "This spawn is \"at_spawner\" but does not say which placement.", impact,
                "Add \"placement\" with the placement's number, from the spawner's page.");
            return false;
        }
        // Reported without returning false, so the effect is still accepted with its stray
        // placement.
        if (where != "at_spawner" && args.ContainsKey("placement"))
        {
            r.Add("VE_S1-014", o["placement"]!,
                "\"placement\" is only used with \"where\": \"at_spawner\".", "It changes nothing.",
                "Remove \"placement\", or set \"where\": \"at_spawner\".");
        }
        // An absent "stays" counts as until_killed. A "seconds" value given without "stays":
        // "seconds" passes this check unremarked.
        var stays = args.TryGetValue("stays", out var s) ? (string?)s! : "until_killed";
        if (stays == "seconds" && !args.ContainsKey("seconds"))
        {
            r.Add("VE_S1-001", o, "This creature \"stays\" for some \"seconds\", but the effect does not say how many.", impact,
                "Add \"seconds\", for example \"seconds\": 300.");
            return false;
        }
        return true;
    }

    private static bool CheckTeleport(FieldReader r, JObject o, Dictionary<string, object?> args, string impact)
    {
        // Counts how many coordinates are present. For example, x and z alone give 2, and with no
        // landmark that fails the second check below.
        var hasCoords = (args.ContainsKey("x") ? 1 : 0) + (args.ContainsKey("y") ? 1 : 0) + (args.ContainsKey("z") ? 1 : 0);
        var hasLandmark = args.ContainsKey("landmark");
        // A landmark together with even one coordinate is rejected, before the count of
        // coordinates is considered.
        if (hasLandmark && hasCoords > 0)
        {
            r.Add("VE_S1-010", o,
                "This teleport sets both \"landmark\" and coordinates. It must set one or the other.", impact,
                "Keep \"landmark\" to send the player to a named place, or keep \"x\", \"y\" and \"z\".");
            return false;
        }
        if (!hasLandmark && hasCoords != 3)
        {
            r.Add("VE_S1-001", o,
                "This teleport does not say where to: it needs a \"landmark\", or all three of \"x\", \"y\" and \"z\".", impact,
                "Add \"landmark\": \"alive:landmark/example\", or add the missing coordinates.");
            return false;
        }
        return true;
    }
}
