/*
 * Turns a condition-tree JSON token into a Condition, reporting every problem through the
 * FieldReader and returning null for any node that fails. The entry points start at depth 1 with a
 * zero node count. ReadNode checks the node's shape and dispatches to ReadList, ReadNot or
 * ReadTest. The combinators recurse back into ReadNode, passing the same node counter by
 * reference, so the MaxNodes limit applies to the whole tree. A test node is checked against the
 * Tests table, then for argument pairs that contradict each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Schema;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Conditions
{
    /// <summary>
    /// Reads condition-tree JSON into Condition values.
    ///
    /// The shape of a tree: a node is an object with exactly one of these kinds of property.
    /// <code>
    /// { "type": "quest_state", "quest": "alive:quest/scout-the-caves", "state": "completed" }
    /// { "all": [ condition, condition, ... ] }
    /// { "any": [ condition, condition, ... ] }
    /// { "not": condition }
    /// </code>
    ///
    /// Which "type" names exist, and what arguments each one takes, is the vocabulary contract's
    /// business, not this reader's. The names below are its placeholders.
    /// </summary>
    internal static class ConditionReader
    {
        /// <summary>
        /// The root is depth 1, so at most eight levels are accepted; a node at depth 9 is
        /// rejected.
        /// </summary>
        internal const int MaxDepth = 8;
        /// <summary>
        /// Counted across the whole tree, not per combinator, because every recursive call shares
        /// one counter.
        /// </summary>
        internal const int MaxNodes = 64;
        /// <summary>
        /// Passed as the upper limit when an "all" or "any" list is read.
        /// </summary>
        internal const int MaxChildren = 16;
        internal const long MaxJobsDone = 1000000L;

        /// <summary>The test names a condition may use.</summary>
        internal static IReadOnlyCollection<string> TestTypes => TestNames;

        /// <summary>Reads the optional condition each content type hangs off `field` on an object.</summary>
        internal static Condition ReadOptional(FieldReader r, JObject parent, string field, string impact)
        {
            JToken t = parent[field];
            // An absent field and an explicit JSON null both mean no condition, which is not an
            // error.
            if (t == null || t.Type == JTokenType.Null) return null;
            int nodes = 0;
            return ReadNode(r, t, field, impact, 1, ref nodes);
        }

        /// <summary>Reads a condition that is itself a token, for callers whose container is not an object (an array of conditions, a filter value).</summary>
        internal static Condition ReadToken(FieldReader r, JToken t, string field, string impact)
        {
            // Each call starts a fresh count, so separate tokens read by one caller do not share a
            // node budget.
            int nodes = 0;
            return ReadNode(r, t, field, impact, 1, ref nodes);
        }

        /// <summary>
        /// A null result means this node, or something beneath it, failed. The caller then drops
        /// the whole enclosing combinator, so a partly valid tree is never returned.
        /// </summary>
        static Condition ReadNode(FieldReader r, JToken t, string field, string impact, int depth, ref int nodes)
        {
            // A JSON null inside a list, or a "not" that holds an array, ends up here and is
            // reported as the wrong type.
            if (!(t is JObject o))
            {
                r.WrongType(t, field, "a condition object in curly braces",
                    "{ \"type\": \"quest_state\", \"quest\": \"alive:quest/example\", \"state\": \"completed\" }");
                return null;
            }
            // The node is counted before the depth check, so an over-deep node still uses up
            // budget. Example: node 65 reports the limit, and nodes 66 and onward return null
            // without a message.
            if (++nodes > MaxNodes)
            {
                // Only the first node past the bound reports it; the ones after it stay silent so
                // the same message is not repeated for every remaining node.
                if (nodes > MaxNodes + 1) return null;
                r.Add("VE_S1-003", o, $"This condition has more than {MaxNodes} parts.", impact,
                    "Simplify the condition. If it really needs this many checks, split the content into stages that each check less.");
                return null;
            }
            if (depth > MaxDepth)
            {
                r.Add("VE_S1-003", o, $"This condition is nested more than {MaxDepth} levels deep.", impact,
                    "Flatten the condition: \"all\" inside \"all\" can be merged into one list, and so can \"any\" inside \"any\".");
                return null;
            }

            // Newtonsoft returns a null-typed token, not C# null, for a property written as null.
            // So a key set to null still counts as present here.
            List<string> present = Shapes.Where(s => o[s] != null).ToList();
            if (present.Count == 0)
            {
                r.Missing(o, "type", "the type of check");
                return null;
            }
            // The Shapes order decides which two names the message quotes. For example, an object
            // with "not" and "type" is reported as setting "type" and "not".
            if (present.Count > 1)
            {
                r.Add("VE_S1-010", o, "A condition sets both \"" + present[0] + "\" and \"" + present[1] + "\". It must set exactly one of type, all, any or not.", impact,
                    "Put each check in its own object, and combine them with \"all\": [ ... ] or \"any\": [ ... ].");
                return null;
            }

            switch (present[0])
            {
                case "all": return ReadList(r, o, "all", ConditionNodeKind.All, impact, depth, ref nodes);
                case "any": return ReadList(r, o, "any", ConditionNodeKind.Any, impact, depth, ref nodes);
                case "not": return ReadNot(r, o, impact, depth, ref nodes);
                // Only "type" is left once "all", "any" and "not" are handled.
                default: return ReadTest(r, o, impact);
            }
        }

        static Condition ReadList(FieldReader r, JObject o, string key, ConditionNodeKind kind, string impact, int depth, ref int nodes)
        {
            // A list node may carry only its own key; any other property is reported.
            r.UnknownFields(o, new[] { key }, "an \"" + key + "\" condition");
            JArray a = r.Array(o, key, 1, MaxChildren, true, "the conditions to combine",
                "\"" + key + "\": [ { \"type\": \"player_flag\", \"flag\": \"alive:flag/example\" } ]", impact);
            // With no usable array there is nothing to recurse into. Whatever was wrong with it
            // has already been reported by r.Array.
            if (a == null) return null;

            List<Condition> children = new List<Condition>();
            bool allGood = true;
            // Every child is read even after one fails, so a single pass reports all the broken
            // children, not just the first.
            foreach (JToken child in a)
            {
                Condition c = ReadNode(r, child, key, impact, depth + 1, ref nodes);
                if (c == null) allGood = false; else children.Add(c);
            }
            // One bad child voids the whole combinator rather than leaving a list with entries
            // missing.
            return allGood ? Condition.Combinator(kind, children) : null;
        }

        static Condition ReadNot(FieldReader r, JObject o, string impact, int depth, ref int nodes)
        {
            r.UnknownFields(o, NotFields, "a \"not\" condition");
            // o["not"] is known to exist because the shape check found it. Its value goes through
            // the full node checks at the next depth.
            Condition inner = ReadNode(r, o["not"], "not", impact, depth + 1, ref nodes);
            return inner == null ? null : Condition.Combinator(ConditionNodeKind.Not, new[] { inner });
        }

        static Condition ReadTest(FieldReader r, JObject o, string impact)
        {
            JToken typeToken = o["type"];
            // EnumValue returns null for a name that is not in TestNames. That also guards the
            // Tests lookup below.
            string type = r.EnumValue(typeToken, "type", TestNames, impact);
            if (type == null) return null;

            // This lookup cannot miss, because TestNames is built from Tests' own keys.
            Param[] ps = Tests[type];
            // The allowed properties are "type" plus this test's parameter names; anything else is
            // reported as unknown.
            r.UnknownFields(o, TypeField.Concat(ps.Select(p => p.Name)).ToArray(), "a \"" + type + "\" condition");
            Dictionary<string, object> args = Param.ReadAll(r, o, ps, impact);
            if (args == null) return null;
            // Runs only once every argument has been read, because CheckPair indexes args without
            // checking that the keys exist.
            if (!CheckPair(r, o, type, args, impact)) return null;

            // The test is one the contract lists, but this server build cannot evaluate it yet. Say
            // so at authoring, with the fix: a block that raises nothing and stays closed would
            // otherwise fail silently.
            if (Quests.ObjectiveSupport.Deferred.TryGetValue(type, out string reason))
                r.Add("VE_S1-013", typeToken, "This server does not check \"" + type + "\" conditions. " + reason, "This condition never holds, so whatever it guards stays closed.",
                    type == "has_item"
                        ? "Use a deliver objective, which takes the items at an NPC, or a flag that a conversation sets."
                        : "Use a flag or a counter that your quests or conversations set instead.");

            // A deferred test only adds the diagnostic above and still reaches this line, so the
            // node stays in the tree.
            return Condition.Test(type, args);
        }

        // Some arguments only make sense together.
        static bool CheckPair(FieldReader r, JObject o, string type, Dictionary<string, object> args, string impact)
        {
            // With AssumeUniversal, a stamp without a zone is read as UTC. AdjustToUniversal then
            // returns both values in UTC, so the comparison uses one clock.
            if (type == "real_time_window")
            {
                DateTime from = DateTime.Parse((string)args["from"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                DateTime to = DateTime.Parse((string)args["to"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                // Equal bounds fail as well as reversed ones. A window from a moment to that same
                // moment is empty.
                if (to <= from)
                {
                    r.Add("VE_S1-003", o["to"], "\"to\" (" + (string)args["to"] + ") is not after \"from\" (" + (string)args["from"] + "), so this window never opens.", impact,
                        "Set \"to\" to a moment after \"from\".");
                    return false;
                }
            }
            // The unboxing casts expect Number arguments to be stored as double. Only equal hours
            // are rejected: from 22 to 4 passes and is taken as wrapping past midnight.
            if (type == "time_of_day" && (double)args["from"] == (double)args["to"])
            {
                r.Add("VE_S1-003", o["to"], "\"from\" and \"to\" are the same hour, so this window is empty and never true.", impact,
                    "Set \"to\" to a different hour. A window may wrap past midnight, for example from 22 to 4.");
                return false;
            }
            return true;
        }

        // ---------------------------------------------------------------------------------
        // The test vocabulary (placeholder; see the class comment above).
        // ---------------------------------------------------------------------------------

        internal static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };
        /// <summary>
        /// These arrays must be declared above Tests. Static field initializers run in text order,
        /// and Tests reads them while it is built.
        /// </summary>
        internal static readonly string[] QuestStates = { "not_offered", "offered", "active", "ready_to_turn_in", "completed", "failed", "abandoned", "paused", "cooldown", "stale", "available" };
        internal static readonly string[] CounterOps = { "eq", "ne", "lt", "lte", "gt", "gte" };
        internal static readonly string[] AdminTiers = { "admin", "superadmin" };
        internal static readonly string[] SeedScopes = { "day", "roll" };
        internal static readonly string[] CreatureScopes = { "mine", "any" };

        /// <summary>
        /// Matched against an object's keys in this order to find which single shape a node uses.
        /// </summary>
        static readonly string[] Shapes = { "type", "all", "any", "not" };
        static readonly string[] NotFields = { "not" };
        static readonly string[] TypeField = { "type" };

        // Each test's name and its parameters, in the order a dump writes them.
        static readonly Dictionary<string, Param[]> Tests = new Dictionary<string, Param[]>(StringComparer.Ordinal)
        {
            ["quest_state"] = new[] { Param.Ref("quest", AliveIdKind.Quest, true), Param.Choice("state", QuestStates, true) },
            ["quest_objective_done"] = new[] { Param.Ref("quest", AliveIdKind.Quest, true), Param.Key("objective") },
            ["quest_ending"] = new[] { Param.Ref("quest", AliveIdKind.Quest, true), Param.Key("ending") },
            ["currency_at_least"] = new[] { Param.Ref("currency", AliveIdKind.Currency, true), Param.Int("amount", 0, 1000000000000, true) },
            ["has_item"] = new[] { Param.Game("prefab", "an item's prefab name", "DeerHide"), Param.Int("count", 1, 10000, true), Param.Int("quality_min", 1, 10, false) },
            ["player_flag"] = new[] { Param.Ref("flag", AliveIdKind.Flag, true) },
            ["player_counter"] = new[] { Param.Ref("counter", AliveIdKind.Counter, true), Param.Choice("op", CounterOps, true), Param.Int("value", -1000000000, 1000000000, true) },
            ["var_is"] = new[] { Param.Ref("var", AliveIdKind.Var, true), Param.Text("value", 250) },
            ["skill_at_least"] = new[] { Param.Game("skill", "a skill name", "Swords"), Param.Int("level", 0, 100, true) },
            ["world_key"] = new[] { Param.Game("key", "a world key", "defeated_eikthyr") },
            ["in_biome"] = new[] { Param.Choice("biome", Biomes, true) },
            ["in_place"] = new[] { Param.Ref("place", AliveIdKind.Landmark, true) },
            ["time_of_day"] = new[] { Param.Number("from", 0, 24, true), Param.Number("to", 0, 24, true) },
            ["real_time_window"] = new[] { Param.Utc("from"), Param.Utc("to") },
            ["npc_relationship_at_least"] = new[] { Param.Ref("npc", AliveIdKind.Npc, true), Param.Int("value", -100, 100, true) },
            ["place_relationship_at_least"] = new[] { Param.Ref("place", AliveIdKind.Landmark, true), Param.Int("value", -100, 100, true) },
            ["jobs_done_at_board"] = new[] { Param.Ref("board", AliveIdKind.Board, true), Param.Int("value", 0, 1000000, true) },
            ["jobs_done_in_place"] = new[] { Param.Ref("place", AliveIdKind.Landmark, true), Param.Int("value", 0, 1000000, true) },
            ["is_admin"] = new[] { Param.Choice("tier", AdminTiers, true) },
            ["random"] = new[] { Param.Number("chance", 0, 1, true), Param.Choice("seed_scope", SeedScopes, false) },
            ["server_switch"] = new[] { Param.Key("switch") },
            // What is known about the person, not the character.
            ["npc_visits"] = new[] { Param.Ref("npc", AliveIdKind.Npc, true), Param.Choice("op", CounterOps, true), Param.Int("value", 0, 1000000, true) },
            ["first_meeting"] = new[] { Param.Ref("npc", AliveIdKind.Npc, false) },
            ["heard_line"] = new[] { Param.Ref("dialogue", AliveIdKind.Dialogue, true), Param.Key("node"), Param.Int("at_least", 1, 1000000, false) },
            ["chose_answer"] = new[] { Param.Ref("dialogue", AliveIdKind.Dialogue, true), Param.Key("node"), Param.Key("option") },
            ["creature_alive"] = new[] { Param.Ref("creature", AliveIdKind.Creature, true), Param.Choice("scope", CreatureScopes, false) },
            ["pov_level_at_least"] = new[] { Param.Int("level", 1, 1000, true) },
            ["pov_path"] = new[] { Param.Key("path") },
            ["pov_node"] = new[] { Param.Key("node") },
        };

        /// <summary>The tests that AVE_POV evaluates.</summary>
        public static readonly IReadOnlyCollection<string> PovTests = new[] { "pov_level_at_least", "pov_path", "pov_node" };

        /// <summary>
        /// Declared after Tests so that table is already filled when this runs. Ordinal sorting
        /// gives TestTypes a stable order that does not depend on culture.
        /// </summary>
        private static readonly string[] TestNames = Tests.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
    }
}
