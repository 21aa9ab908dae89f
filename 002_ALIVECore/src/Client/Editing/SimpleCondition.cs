/*
 * Converts condition JSON into flat, editable clauses and back again. From reads one clause, which
 * may sit inside a single-key `not` object, and returns null for any shape it can't represent.
 * AllFrom accepts either one clause or a one-key `all` array in which every item parses, and
 * returns null if any part fails. ToJson writes only the keys each type uses, and AllToJson leaves
 * a single clause bare while putting two or more inside `all`. Instances share no state; the
 * static lists only supply the values offered for each field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    public sealed class SimpleCondition
    {
        public static readonly IReadOnlyList<string> Types = new[]
        {
            "quest_state", "quest_objective_done", "player_flag", "npc_relationship_at_least",
            "player_counter", "currency_at_least", "world_key", "in_biome", "time_of_day", "random"
        };
        public static readonly IReadOnlyList<string> QuestStates = new[] { "available", "active", "ready_to_turn_in", "completed", "failed" };
        public static readonly IReadOnlyList<string> CounterOps = new[] { "gte", "gt", "eq", "ne", "lte", "lt" };
        public static IReadOnlyList<string> Biomes => ConditionReader.Biomes;
        public static readonly IReadOnlyList<string> CommonWorldKeys = new[]
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        public string Type { get; set; } = "quest_state";
        /// <summary>
        /// One slot that maps to a different JSON key for each type: quest, flag, npc, counter,
        /// currency, key or biome.
        /// </summary>
        public string Subject { get; set; } = string.Empty;
        public string State { get; set; } = "available";
        public string Step { get; set; } = string.Empty;
        public string Op { get; set; } = "gte";
        /// <summary>
        /// Carries `value` for relationship and counter clauses and `amount` for currency clauses.
        /// Only a JSON integer is read into it; anything else becomes 0.
        /// </summary>
        public long Value { get; set; }
        public double FromHour { get; set; }
        public double ToHour { get; set; } = 24;
        public double Chance { get; set; } = 0.5;
        public bool Not { get; set; }

        // A freshly added clause, with the type's usual defaults filled in — a blank id or a zero
        // threshold is never something anyone means to type...
        public static SimpleCondition Start(string type, bool not)
        {
            switch (type)
            {
                case "npc_relationship_at_least": return new SimpleCondition { Type = type, Value = 10, Not = not };
                case "player_counter": return new SimpleCondition { Type = type, Value = 1, Not = not };
                case "currency_at_least": return new SimpleCondition { Type = type, Value = 10, Not = not };
                case "world_key": return new SimpleCondition { Type = type, Subject = "defeated_eikthyr", Not = not };
                case "in_biome": return new SimpleCondition { Type = type, Subject = "Meadows", Not = not };
                case "time_of_day": return new SimpleCondition { Type = type, FromHour = 6, ToHour = 18, Not = not };
                case "random": return new SimpleCondition { Type = type, Chance = 0.5, Not = not };
                // Besides quest_state, this branch catches quest_objective_done, player_flag and
                // any unlisted string, giving each an empty Subject and State "available".
                default: return new SimpleCondition { Type = type, State = "available", Not = not };
            }
        }

        // ...and read back as a typed control only if its type is one of these, in exactly this
        // shape. Anything partial or from a newer version parses to null, and null means Advanced.
        public static SimpleCondition From(JToken token)
        {
            var not = false;
            // The wrapper is recognised only when `not` is the object's sole key and holds an
            // object. A double negation such as {"not":{"not":{...}}} unwraps once, finds no
            // string `type`, and returns null.
            if (token is JObject all && all.Count == 1 && all["not"] is JObject neg)
            {
                not = true;
                token = neg;
            }
            if (!(token is JObject o) || !(o["type"] is JValue tv) || tv.Type != JTokenType.String) return null;

            var type = (string)tv ?? string.Empty;
            switch (type)
            {
                case "quest_state":
                    return new SimpleCondition { Type = type, Subject = S(o, "quest"), State = S(o, "state"), Not = not };
                case "quest_objective_done":
                    return new SimpleCondition { Type = type, Subject = S(o, "quest"), Step = S(o, "objective"), Not = not };
                case "player_flag":
                    return new SimpleCondition { Type = type, Subject = S(o, "flag"), Not = not };
                case "npc_relationship_at_least":
                    return new SimpleCondition { Type = type, Subject = S(o, "npc"), Value = L(o, "value"), Not = not };
                case "player_counter":
                    return new SimpleCondition { Type = type, Subject = S(o, "counter"),
                        Op = S(o, "op").Length == 0 ? "gte" : S(o, "op"), Value = L(o, "value"), Not = not };
                case "currency_at_least":
                    return new SimpleCondition { Type = type, Subject = S(o, "currency"), Value = L(o, "amount"), Not = not };
                case "world_key":
                    return new SimpleCondition { Type = type, Subject = S(o, "key"), Not = not };
                case "in_biome":
                    return new SimpleCondition { Type = type, Subject = S(o, "biome"), Not = not };
                case "time_of_day":
                    return new SimpleCondition { Type = type, FromHour = D(o, "from"), ToHour = D(o, "to"), Not = not };
                case "random":
                    // A `roll` seed scope sends the clause to Advanced. Any other seed_scope value
                    // is accepted but not stored, so ToJson writes only `chance`.
                    if (S(o, "seed_scope") == "roll") return null;
                    return new SimpleCondition { Type = type, Chance = D(o, "chance"), Not = not };
                default:
                    return null;
            }
        }

        public JObject ToJson()
        {
            // A fresh object is built rather than an edited copy, so keys From never read are
            // absent from the output.
            var o = new JObject { ["type"] = Type };
            switch (Type)
            {
                case "quest_state":
                    o["quest"] = Subject;
                    o["state"] = State;
                    break;
                case "quest_objective_done":
                    o["quest"] = Subject;
                    o["objective"] = Step;
                    break;
                case "player_flag":
                    o["flag"] = Subject;
                    break;
                case "player_counter":
                    o["counter"] = Subject;
                    o["op"] = Op;
                    o["value"] = Value;
                    break;
                case "currency_at_least":
                    o["currency"] = Subject;
                    o["amount"] = Value;
                    break;
                case "world_key":
                    o["key"] = Subject;
                    break;
                case "in_biome":
                    o["biome"] = Subject;
                    break;
                case "time_of_day":
                    o["from"] = FromHour;
                    o["to"] = ToHour;
                    break;
                case "random":
                    o["chance"] = Chance;
                    break;
                // Serves npc_relationship_at_least and any type not matched above, writing `npc`
                // and `value`.
                default:
                    o["npc"] = Subject;
                    o["value"] = Value;
                    break;
            }
            // Produces {"not": clause}, the exact single-key shape From unwraps, so negation
            // round-trips.
            return Not ? new JObject { ["not"] = o } : o;
        }

        // The clauses of an `all`, with null the instant one of them needs more than this editor
        // offers — a whole list is either fully representable or shown raw, never half of one.
        public static IReadOnlyList<SimpleCondition> AllFrom(JToken token)
        {
            // No condition at all gives an empty list. That is distinct from null, which means the
            // token can't be shown as rows.
            if (token == null || token.Type == JTokenType.Null) return Array.Empty<SimpleCondition>();

            // A bare clause, negated or not, is tried first and comes back as a one-item list.
            var single = From(token);
            if (single != null) return new[] { single };

            // Only `all` flattens into plain AND semantics. `any` and `not` mean something the rows
            // can't say, so exactly one key must be the key.
            if (!(token is JObject o) || o.Count != 1 || !(o["all"] is JArray items) || items.Count == 0)
            {
                return null;
            }
            var outList = new List<SimpleCondition>();
            foreach (var it in items)
            {
                var one = From(it);
                // A single unreadable item discards the whole list, so the caller never gets a
                // partial one.
                if (one == null) return null;
                outList.Add(one);
            }
            return outList;
        }

        // One left bare rather than in an all of one — the common case, and the readable one.
        public static JObject AllToJson(IReadOnlyList<SimpleCondition> tests)
        {
            // Empty or null input gives null rather than an empty `all`, leaving the caller to
            // decide whether the key is removed.
            if (tests == null || tests.Count == 0) return null;
            // For example, one player_flag test writes {"type":"player_flag","flag":...}, not
            // {"all":[...]}. AllFrom reads it back through its From-first path.
            if (tests.Count == 1) return tests[0].ToJson();
            return new JObject { ["all"] = new JArray(tests.Select(t => t.ToJson()).ToArray()) };
        }

        private static string S(JObject o, string name)
        {
            var v = o[name] as JValue;
            return v != null && v.Type == JTokenType.String ? (string)v ?? string.Empty : string.Empty;
        }

        private static long L(JObject o, string name)
        {
            var v = o[name] as JValue;
            // Only integer tokens count, so a float such as 10.0 reads as 0.
            return v != null && v.Type == JTokenType.Integer ? (long)v : 0;
        }

        private static double D(JObject o, string name)
        {
            var v = o[name] as JValue;
            // Accepts integer or float tokens, converting them with the invariant culture. Strings
            // and missing keys give 0, so a time_of_day clause without `from` and `to` reads as 0
            // to 0.
            return v != null && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float)
                ? Convert.ToDouble(v.Value, CultureInfo.InvariantCulture) : 0;
        }
    }
}
