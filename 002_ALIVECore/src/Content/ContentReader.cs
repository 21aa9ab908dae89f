/*
 * Reads one content file by parsing it once into a throwaway report just to find its "kind"
 * string. It then hands the raw text to the reader for that kind, which parses it again and sends
 * its problems to the caller's report. When no reader matches, the caller's report gets either the
 * parse failure, from a second parse, or one diagnostic on /kind. The diagnostic can be about a
 * missing kind, a "pack" kind or an unknown kind, and may carry a suggestion. Kinds is what the
 * messages list and what suggestions are drawn from, so it has to match the switch's cases.
 */
using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content
{
    /// <summary>Reads one content file by handing it to the reader for its "kind".</summary>
    public static class ContentReader
    {
        /// <summary>The definition the file holds, or null when it holds none; every problem goes
        /// into <paramref name="report"/>.</summary>
        public static ContentDefinition Read(string pack, string file, string json, ValidationReport report)
        {
            // Null arguments are the caller's mistake and throw; only problems in the file's own
            // text go into the report.
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (report == null) throw new ArgumentNullException(nameof(report));

            // Only the kind is wanted here; the kind's own reader reports the file's problems.
            JObject root = ContentJson.Parse(json, pack, file, new ValidationReport());
            // A root of null means the file would not parse; the kind is then null and the code
            // falls through to the parse report below.
            JToken kindToken = root?["kind"];
            // A kind that is not a JSON string, such as "kind": 3, becomes null here and ends with
            // the unknown-kind diagnostic.
            string kind = kindToken != null && kindToken.Type == JTokenType.String ? (string)kindToken : null;
            // The match is ordinal and case-sensitive, so "NPC" is reported as not a kind of
            // content.
            switch (kind)
            {
                // Each reader gets the raw json, not root, so it does its own parsing and writes
                // all of that file's problems to the caller's report.
                case "npc": return Npcs.NpcReader.Read(pack, file, json, report);
                case "dialogue": return Dialogue.DialogueReader.Read(pack, file, json, report);
                case "shop": return Shops.ShopReader.Read(pack, file, json, report);
                case "quest": return Quests.QuestReader.Read(pack, file, json, report);
                case "currency": return Currencies.CurrencyReader.Read(pack, file, json, report);
                case "trade_recipe": return Trades.TradeRecipeReader.Read(pack, file, json, report);
                case "price_rule": return Pricing.PriceRuleReader.Read(pack, file, json, report);
                case "economy": return Economy.EconomyReader.Read(pack, file, json, report);
                case "creature": return Creatures.CreatureReader.Read(pack, file, json, report);
                case "spawner": return Creatures.SpawnerReader.Read(pack, file, json, report);
                case "npc_talk": return Npcs.NpcTalkReader.Read(pack, file, json, report);
            }

            // This point is reached only when no case matched, either because the file did not
            // parse or because the kind is missing or unknown.
            if (root == null)
            {
                // Parsed again, so the reason the file could not be read lands in the caller's report.
                ContentJson.Parse(json, pack, file, report);
                return null;
            }

            JToken kindField = root["kind"];
            // There is no suggestion when the kind is missing or not a string; Nearest is asked
            // only with a string value.
            string nearest = kind == null ? null : Suggest.Nearest(kind, Kinds);
            // For a non-string kind such as 3, FieldReader.Describe words the token, and the
            // message still lists every kind.
            string message = kindField == null
                ? "This file has no \"kind\", so ALIVE cannot tell what it defines."
                : kind == "pack"
                    ? "This file says \"kind\": \"pack\", but only the pack's own pack.json may."
                    : "\"kind\" is " + FieldReader.Describe(kindField) + ", which is not a kind of content. The kinds are: "
                      + string.Join(", ", Kinds) + "." + (nearest == null ? string.Empty : " Did you mean \"" + nearest + "\"?");
            string fix = nearest == null
                ? "Set \"kind\" to one of: " + string.Join(", ", Kinds) + "."
                : "Set \"kind\": \"" + nearest + "\".";
            IJsonLineInfo position = kindField;
            // Line and column are kept only when the token carries line info; a missing kind
            // leaves both null.
            int? line = position != null && position.HasLineInfo() ? position.LineNumber : (int?)null;
            int? column = position != null && position.HasLineInfo() ? position.LinePosition : (int?)null;
            // The code is VE_S1-001 for a missing kind and VE_S1-006 for every other case,
            // including "pack" and non-string values. The pointer is always "/kind".
            report.Add(new Diagnostic(kindField == null ? "VE_S1-001" : "VE_S1-006", pack, file, "/kind", message,
                "Nothing in this file would appear in the world.", fix, line, column, nearest));
            // Every path that falls through the switch returns null, whether or not the file
            // parsed.
            return null;
        }

        /// <summary>Every "kind" a content file may have.</summary>
        public static IReadOnlyList<string> Kinds { get; } = new[]
        {
            "npc", "dialogue", "shop", "quest", "currency", "trade_recipe", "price_rule", "economy", "creature", "spawner", "npc_talk"
        };
    }
}
