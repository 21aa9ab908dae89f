/*
 * Turns flow JSON into short English phrases for a designer: rules, single effects or effect
 * lists, and quest-step finish definitions. Condition walks all/any/not trees through Words, Join
 * and Nested, carrying a negation flag down to Test, which words each leaf check. Effect and
 * Finish each switch on the "type" string. Asset ids go through the caller's name function, while
 * flag, counter and var ids only lose their prefix. Every field read goes through S, L, D or
 * Value, so a missing or wrongly typed field reads as an empty string, zero or a fallback rather
 * than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// Puts a natural sentence in front of whoever is designing, for every rule and
    /// every effect a flow can carry — so they never have to be read as JSON.
    ///
    /// <para>
    /// This trusts nothing: a check or effect it does not know comes back as its own
    /// type name rather than as a crash.  A stored value that is a server asset — a
    /// quest, a currency, a creature — reads through the naming function passed in,
    /// and a value that is text a person wrote is shown quoted.
    /// </para>
    /// </summary>
    public static class FlowWords
    {
        /// <summary>
        /// Short strips these prefixes, so "alive:counter/kills" reads as "kills"; an id without
        /// the exact prefix is shown whole.
        /// </summary>
        private const string FlagPrefix = "alive:flag/";
        private const string CounterPrefix = "alive:counter/";

        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        public static string Condition(JToken condition, Func<string, string> name)
        {
            // Only the name function is checked; a null or non-object condition quietly reads as
            // an empty string.
            if (name == null) throw new ArgumentNullException("name");
            JObject o = condition as JObject;
            return o == null ? string.Empty : Words(o, name, false, 0);
        }

        /// <exception cref="ArgumentNullException"><paramref name="effect"/> or <paramref name="name"/> is null.</exception>
        public static string Effect(JObject effect, Func<string, string> name)
        {
            if (effect == null) throw new ArgumentNullException("effect");
            if (name == null) throw new ArgumentNullException("name");

            // S gives an empty string when "type" is missing or not a string, so such an effect
            // falls to the default and reads as nothing.
            switch (S(effect, "type"))
            {
                case "set_flag":         return "sets flag " + Flag(S(effect, "flag"));
                case "clear_flag":       return "clears flag " + Flag(S(effect, "flag"));
                // The value is shown quoted exactly as stored; only string values are read, so a
                // numeric value reads as “”.
                case "set_var":          return "sets " + Short(S(effect, "var"), "alive:var/") + " to “" + S(effect, "value") + "”";
                // Signed puts "+" before zero and positive numbers: delta 3 reads "+3", -2 reads
                // "-2", and a missing delta reads "+0".
                case "add_counter":      return "adds " + Signed(L(effect, "delta")) + " to counter " + Short(S(effect, "counter"), CounterPrefix);

                case "start_quest":      return "gives the quest " + name(S(effect, "quest"));
                case "offer_quest":      return "offers the quest " + name(S(effect, "quest"));
                case "complete_quest":   return "hands in " + name(S(effect, "quest"));
                case "fail_quest":       return "fails " + name(S(effect, "quest"));
                case "advance_objective":
                    // A missing, zero or negative delta is floored to 1, so an objective with no
                    // delta reads "on by 1".
                    return "moves " + name(S(effect, "quest")) + "'s step “" + S(effect, "objective") + "” on by " +
                        Math.Max(1, L(effect, "delta")).ToString(CultureInfo.InvariantCulture);

                case "adjust_relationship":       return "changes how " + name(S(effect, "npc")) + " sees them by " + Signed(L(effect, "delta"));
                case "adjust_place_relationship": return "changes their reputation with " + name(S(effect, "place")) + " by " + Signed(L(effect, "delta"));
                case "open_shop":                 return "opens the shop " + name(S(effect, "shop"));

                // Currency amounts are not floored, so a missing amount reads as "gives 0"; item
                // prefabs below are shown raw, not through name.
                case "grant_currency":   return "gives " + L(effect, "amount").ToString(CultureInfo.InvariantCulture) + " " + name(S(effect, "currency"));
                case "take_currency":    return "takes " + L(effect, "amount").ToString(CultureInfo.InvariantCulture) + " " + name(S(effect, "currency"));
                case "grant_item":       return "gives " + Math.Max(1, L(effect, "count")).ToString(CultureInfo.InvariantCulture) + " " + S(effect, "prefab");
                case "take_item":        return "asks for " + Math.Max(1, L(effect, "count")).ToString(CultureInfo.InvariantCulture) + " " + S(effect, "prefab");
                case "play_emote":       return "gestures (" + S(effect, "emote") + ")";
                case "start_npc_talk":   return "starts the talk " + name(S(effect, "talk"));
                // Clip keeps the first 39 characters and adds an ellipsis, so the quoted text is
                // never longer than 40 characters.
                case "send_message":     return "shows “" + Clip(S(effect, "text"), 40) + "”";
                // Each coordinate prints with at most one decimal, and a missing one prints as 0.
                case "teleport":         return "sends them to " + Number(D(effect, "x")) + ", " + Number(D(effect, "y")) + ", " + Number(D(effect, "z"));

                // An unknown effect type echoes its raw type string.
                default: return S(effect, "type");
            }
        }

        /// <summary>A whole effect list, one clause after another. Anything that is not a list says nothing.</summary>
        public static string Effects(JToken effects, Func<string, string> name)
        {
            JArray list = effects as JArray;
            // Elements that are not objects are skipped. Because Effect checks its arguments, a
            // null name throws only when the list holds at least one object.
            return list == null ? string.Empty : string.Join(", ", list.OfType<JObject>().Select(e => Effect(e, name)));
        }

        /// <exception cref="ArgumentNullException"><paramref name="step"/> or <paramref name="name"/> is null.</exception>
        public static string Finish(JObject step, Func<string, string> name)
        {
            if (step == null) throw new ArgumentNullException("step");
            if (name == null) throw new ArgumentNullException("name");

            // The count is floored at 1, and the " N times" suffix appears only above 1, e.g.
            // count 3 gives " 3 times" and a missing count gives nothing.
            long count = Math.Max(1, L(step, "count"));
            string times = count > 1 ? " " + count.ToString(CultureInfo.InvariantCulture) + " times" : string.Empty;

            switch (S(step, "type"))
            {
                case "talk_to":
                {
                    string node = S(step, "node");
                    // The line clause is added only when "node" is a non-empty string.
                    return "talk to " + name(S(step, "target")) + (node.Length > 0 ? " and reach their line “" + node + "”" : string.Empty) + times;
                }

                case "use_any":
                {
                    // A missing or non-array "targets" reads as an empty list, giving "use 1 of:
                    // ". A null entry is passed to name as an empty string.
                    JArray targets = step["targets"] as JArray ?? new JArray();
                    List<string> named = targets.OfType<JValue>().Select(v => name((string) v ?? string.Empty)).ToList();
                    return "use " + count.ToString(CultureInfo.InvariantCulture) + " of: " + string.Join(", ", named);
                }

                case "visit_area":
                    // The dwell defaults to 3 seconds only when the field is absent or not an
                    // integer; 0 or less drops the clause. E.g. "go within 5 m of 1, 2, 3 and stay
                    // 3 s".
                    return "go " + Place(step["area"] as JObject) + Dwell(L(step, "dwell_seconds", 3));

                case "kill":
                    // The target is passed to Lair so that a lair creature equal to it is not
                    // named a second time.
                    return "kill " + count.ToString(CultureInfo.InvariantCulture) + " " + S(step, "target") + Lair(step["spawn_when_near"] as JObject, S(step, "target"), name);

                case "deliver":
                    return "bring " + name(S(step, "target")) + " " + count.ToString(CultureInfo.InvariantCulture) + " " + S(step, "target_item");

                case "harvest_node":
                {
                    JArray items = step["items"] as JArray;
                    // A non-empty "items" list wins over the single "item" field; each entry's
                    // count defaults to 1 and is floored at 1.
                    if (items != null && items.Count > 0)
                        return "gather " + string.Join(", ", items.OfType<JObject>().Select(
                            i => Math.Max(1, L(i, "count", 1)).ToString(CultureInfo.InvariantCulture) + " " + S(i, "item"))) + HandIn(step, name);
                    string one = S(step, "item");
                    // With neither items nor item, this reads like the default case, e.g. "harvest
                    // node 3 times".
                    return one.Length > 0 ? "gather " + count.ToString(CultureInfo.InvariantCulture) + " " + one + HandIn(step, name) : S(step, "type").Replace('_', ' ') + times;
                }

                case "custom_manual":
                    // Any resolution other than "flag", including a missing one, reads as manual.
                    return S(step, "resolution") == "flag"
                        ? "done when flag " + Flag(S(step, "flag")) + " is set"
                        : "an admin marks it done";

                case "complete_jobs":
                {
                    // A missing "jobs_at" becomes an empty object. A board id wins over a place.
                    JObject board = step["jobs_at"] as JObject ?? new JObject();
                    string id = S(board, "board");
                    return "complete " + count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " job" : " jobs") +
                        (id.Length > 0 ? " from " + name(id) : " in " + name(S(board, "place")));
                }

                case "reach_relationship":
                    // The npc is named when present; otherwise the place is.
                    return "reach reputation " + L(step, "value").ToString(CultureInfo.InvariantCulture) + " with " +
                        name(S(step, "npc").Length > 0 ? S(step, "npc") : S(step, "place"));

                default:
                    // This is the same " N times" rule that built times above.
                    return S(step, "type").Replace('_', ' ') + (count > 1 ? " " + count.ToString(CultureInfo.InvariantCulture) + " times" : string.Empty);
            }
        }

        // ---- rules ------------------------------------------------------------------------------

        private static string Words(JObject o, Func<string, string> name, bool negated, int depth)
        {
            // A rule nested this deep is not a rule anyone wrote; do not let one reach the stack.
            if (depth > 8) return "…";

            // The keys are tried in the order all, any, not, so an object carrying several is read
            // by the first one found. Join uses the negation only to wrap its whole result.
            JArray all = o["all"] as JArray;   if (all != null) return Join(all, " and ", name, negated, depth);
            JArray any = o["any"] as JArray;   if (any != null) return Join(any, " or ", name, negated, depth);
            // Each "not" flips the flag and adds a level of depth, so {"not":{"not":X}} reads as
            // plain X. A negated leaf is worded inline by Test, e.g. "is not set".
            JObject not = o["not"] as JObject; if (not != null) return Words(not, name, !negated, depth + 1);

            return Test(o, name, negated);
        }

        private static string Join(JArray parts, string joiner, Func<string, string> name, bool negated, int depth)
        {
            // Children always start unnegated, and depth grows by one per level, so the limit in
            // Words also covers deep all/any nesting.
            List<string> each = parts.OfType<JObject>().Select(p => Nested(p, name, depth + 1)).ToList();
            string text = string.Join(joiner, each);
            // A negated group is bracketed whole: not(all[a, b]) reads "not (a and b)".
            return negated ? "not (" + text + ")" : text;
        }

        /// <summary>A nested all/any is bracketed, so a reader knows which joiner binds what.</summary>
        private static string Nested(JObject o, Func<string, string> name, int depth)
        {
            string text = Words(o, name, false, depth);
            // Only a child that is itself an all or any is bracketed, so all[a, any[b, c]] reads
            // "a and (b or c)". A child holding a negated group already comes back bracketed from
            // Join.
            return o["all"] is JArray || o["any"] is JArray ? "(" + text + ")" : text;
        }

        private static string Test(JObject o, Func<string, string> name, bool not)
        {
            // Shared by the cases whose sentence turns on "is" or "is not".
            string has = not ? " is not " : " is ";

            switch (S(o, "type"))
            {
                case "player_flag":          return "flag " + Flag(S(o, "flag")) + (not ? " is not set" : " is set");
                case "quest_state":          return name(S(o, "quest")) + has + StateWords(S(o, "state"));
                case "quest_objective_done": return name(S(o, "quest")) + "'s step “" + S(o, "objective") + "”" + has + "done";
                case "quest_ending":         return name(S(o, "quest")) + (not ? " did not end as " : " ended as ") + "“" + S(o, "ending") + "”";

                case "player_counter":
                    // OpWords already says "is", so negation is shown as a leading "not: " rather
                    // than woven in.
                    return (not ? "not: " : string.Empty) + "counter " + Short(S(o, "counter"), CounterPrefix) + " " + OpWords(S(o, "op")) + " " + L(o, "value").ToString(CultureInfo.InvariantCulture);

                case "currency_at_least":   return "they" + (not ? " do not" : string.Empty) + " have at least " + L(o, "amount").ToString(CultureInfo.InvariantCulture) + " " + name(S(o, "currency"));
                case "npc_relationship_at_least":   return name(S(o, "npc")) + "'s regard for them" + has + "at least " + L(o, "value").ToString(CultureInfo.InvariantCulture);
                case "place_relationship_at_least": return "their reputation with " + name(S(o, "place")) + has + "at least " + L(o, "value").ToString(CultureInfo.InvariantCulture);
                case "jobs_done_at_board":  return "they have" + (not ? " not" : string.Empty) + " done at least " + L(o, "value").ToString(CultureInfo.InvariantCulture) + " jobs from " + name(S(o, "board"));
                case "jobs_done_in_place":  return "they have" + (not ? " not" : string.Empty) + " done at least " + L(o, "value").ToString(CultureInfo.InvariantCulture) + " jobs in " + name(S(o, "place"));
                case "has_item":            return "they" + (not ? " do not" : string.Empty) + " carry " + Math.Max(1, L(o, "count")).ToString(CultureInfo.InvariantCulture) + " " + S(o, "prefab");
                case "skill_at_least":      return "their " + S(o, "skill") + " skill" + has + "at least " + L(o, "level").ToString(CultureInfo.InvariantCulture);
                case "world_key":           return "the world" + (not ? " has not " : " has ") + "“" + S(o, "key") + "”";
                case "in_biome":            return "they are" + (not ? " not" : string.Empty) + " in the " + S(o, "biome");
                // Hours print through Number, and ":00" is appended after them.
                case "time_of_day":         return (not ? "not " : string.Empty) + "between " + Number(D(o, "from")) + ":00 and " + Number(D(o, "to")) + ":00 in game";
                case "real_time_window":    return (not ? "not " : string.Empty) + "between " + S(o, "from") + " and " + S(o, "to") + " (real time)";
                // The chance is stored as a fraction and scaled to a percent: 0.25 reads "a 25%
                // chance".
                case "random":              return (not ? "not " : string.Empty) + "a " + Number(D(o, "chance") * 100) + "% chance";
                case "is_admin":            return "they are" + (not ? " not" : string.Empty) + " an admin";
                case "var_is":              return Short(S(o, "var"), "alive:var/") + (not ? " does not say" : " says") + " “" + S(o, "value") + "”";
                case "server_switch":       return "server switch “" + S(o, "switch") + "”" + (not ? " is off" : " is on");
                // Without an npc the sentence falls back to "them".
                case "first_meeting":       return (not ? "not " : string.Empty) + "the first time they speak to " + (S(o, "npc").Length > 0 ? name(S(o, "npc")) : "them");
                case "npc_visits":          return (not ? "not: " : string.Empty) + "they have spoken to " + name(S(o, "npc")) + " " + OpWords(S(o, "op")) + " " + L(o, "value").ToString(CultureInfo.InvariantCulture) + " times";
                case "heard_line":          return "they have" + (not ? " not" : string.Empty) + " heard the line “" + S(o, "node") + "”";
                case "chose_answer":        return "they have" + (not ? " not" : string.Empty) + " chosen the answer “" + S(o, "option") + "” on “" + S(o, "node") + "”";

                // An unknown check reads as its type with underscores turned to spaces, prefixed
                // "not " when negated.
                default:                    return (not ? "not " : string.Empty) + S(o, "type").Replace('_', ' ');
            }
        }

        private static string StateWords(string state)
        {
            // An unknown state reads with underscores turned to spaces; a missing state reads as
            // an empty string.
            switch (state)
            {
                case "available":        return "one they can take";
                case "offered":          return "offered to them";
                case "active":           return "in progress";
                case "ready_to_turn_in": return "ready to hand in";
                case "completed":        return "completed";
                case "failed":           return "failed";
                case "abandoned":        return "abandoned";
                case "paused":           return "on hold";
                case "cooldown":         return "waiting to be taken again";
                case "not_offered":      return "not yet offered";
                default:                 return state.Replace('_', ' ');
            }
        }

        private static string OpWords(string op)
        {
            // Anything unrecognised reads as "is at least", including a missing op and values such
            // as "gte".
            switch (op)
            {
                case "eq":  return "is";
                case "ne":  return "is not";
                case "lt":  return "is below";
                case "lte": return "is at most";
                case "gt":  return "is above";
                default:    return "is at least";
            }
        }

        /// <summary>
        /// A centre with at least three entries wins, then a biome, then "to a landmark". A missing
        /// radius reads as 0 m.
        /// </summary>
        private static string Place(JObject area)
        {
            if (area == null) return "somewhere";

            JArray center = area["center"] as JArray;
            if (center != null && center.Count >= 3)
                return "within " + Number(D(area, "radius")) + " m of " + Number(Value(center[0])) + ", " + Number(Value(center[1])) + ", " + Number(Value(center[2]));

            string biome = S(area, "biome");
            return biome.Length > 0 ? "into the " + biome : "to a landmark";
        }

        /// <summary>
        /// The lair's sentence for a kill step's spawn-when-near: where something wakes,
        /// how many, and how close someone on the step must come.  Nothing when it names
        /// no place.
        /// </summary>
        private static string Lair(JObject lair, string target, Func<string, string> name)
        {
            if (lair == null) return string.Empty;

            JToken at = lair["at"];
            // "at" is either a spot id string or a coordinate array. This reads the string only
            // when the token really is one.
            string spot = at != null && at.Type == JTokenType.String ? (string) lair["at"] : string.Empty;
            JArray where = lair["at"] as JArray;
            // An array with fewer than three entries counts as no place at all, and a lair with
            // neither form adds nothing.
            if (where != null && where.Count < 3) where = null;
            if (where == null && spot.Length == 0) return string.Empty;

            string kind = S(lair, "creature");
            // When the creature is unset or matches the kill target ignoring case, it stays
            // unnamed, and the sentence refers back to the target.
            string named = kind.Length == 0 || string.Equals(kind, target, StringComparison.OrdinalIgnoreCase)
                ? null
                : name(kind);
            // The count defaults to 1 and is floored at 1. The singular test below compares the
            // formatted text with "1".
            string howMany = Math.Max(1, L(lair, "count", 1)).ToString(CultureInfo.InvariantCulture);
            bool one = howMany == "1";

            // The distance defaults to 40 m only when "within" is absent. A present but
            // non-numeric value reads as 0.
            double within = lair["within"] != null ? Value(lair["within"]) : 40;
            // E.g. unnamed with count 1 gives ", which wakes at "; creature "wolf" named "Wolf"
            // with count 3 gives "; 3 Wolf wake at ".
            string waking = named == null
                ? (one ? ", which wakes at " : ", " + howMany + " at a time waking at ")
                : "; " + (one ? named + " wakes at " : howMany + " " + named + " wake at ");

            // A spot id means the creature is already placed, so "wake(s) at" becomes "wait(s)
            // at". The two replacements cannot clash, because "wakes at" does not contain "wake
            // at".
            if (where == null)
                return waking.Replace("wakes at", "waits at").Replace("wake at", "wait at") +
                    SpotName(spot, name) + " until someone on the step comes within " + Number(within) + " m";

            return waking + Number(Value(where[0])) + ", " + Number(Value(where[1])) + ", " + Number(Value(where[2])) +
                   " when someone on the step comes within " + Number(within) + " m";
        }

        /// <summary>
        /// A place named, whatever it is called — its own name when it has one, or
        /// "alive:spot/north_landing" read back as "North landing".
        /// </summary>
        private static string SpotName(string id, Func<string, string> name)
        {
            string called = name(id);
            // The name function's answer is used only when it is non-empty and differs from the
            // id. Otherwise the name is built from the id itself.
            if (!string.Equals(called, id, StringComparison.Ordinal) && called.Length > 0) return called;

            string words = id.StartsWith("alive:spot/", StringComparison.Ordinal)
                ? id.Substring("alive:spot/".Length)
                : id;
            // If nothing is left after stripping the prefix and underscores, the raw id is
            // returned. Only the first character is upper-cased.
            words = words.Replace('_', ' ').Trim();
            return words.Length == 0 ? id : char.ToUpperInvariant(words[0]) + words.Substring(1);
        }

        private static string Dwell(long seconds)
        {
            // Zero or negative seconds add nothing.
            return seconds > 0 ? " and stay " + seconds.ToString(CultureInfo.InvariantCulture) + " s" : string.Empty;
        }

        // ---- the small readers ------------------------------------------------------------------

        private static string Flag(string id) { return Short(id, FlagPrefix); }

        /// <summary>
        /// The match is ordinal and case-sensitive, so "Alive:flag/x" keeps its whole text.
        /// </summary>
        private static string Short(string id, string prefix) { return id.StartsWith(prefix, StringComparison.Ordinal) ? id.Substring(prefix.Length) : id; }

        private static string Signed(long value) { return (value >= 0 ? "+" : string.Empty) + value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Text of exactly most characters is kept whole; longer text becomes most - 1 characters
        /// plus an ellipsis.
        /// </summary>
        private static string Clip(string text, int most) { return text.Length > most ? text.Substring(0, most - 1) + "…" : text; }

        /// <summary>
        /// At most one decimal, with no trailing zero: 12.34 reads "12.3", and 5.0 reads "5".
        /// </summary>
        private static string Number(double value) { return value.ToString("0.#", CultureInfo.InvariantCulture); }

        private static string HandIn(JObject step, Func<string, string> name)
        {
            string to = S(step, "hand_in_to");
            // This is added only when "hand_in_to" is a non-empty string, and the receiver is
            // named through name.
            return to.Length > 0 ? " and hand them to " + name(to) : string.Empty;
        }

        /// <summary>
        /// Only string-typed values are read; a number or boolean under the key reads as an empty
        /// string.
        /// </summary>
        private static string S(JObject o, string name) { JValue v = o[name] as JValue; return v != null && v.Type == JTokenType.String ? (string) v ?? string.Empty : string.Empty; }

        /// <summary>
        /// Only integer-typed values are read, so 2.0 or "2" gives the fallback rather than 2.
        /// </summary>
        private static long L(JObject o, string name, long fallback = 0) { JValue v = o[name] as JValue; return v != null && v.Type == JTokenType.Integer ? (long) v : fallback; }

        /// <summary>
        /// A missing key reads as 0; present values go through Value.
        /// </summary>
        private static double D(JObject o, string name) { JToken v = o[name]; return v == null ? 0 : Value(v); }

        private static double Value(JToken t)
        {
            JValue v = t as JValue;
            // Only integer and float tokens count as numbers. Strings, nulls, arrays and objects
            // read as 0, which is how array entries such as coordinates are read safely.
            if (v == null || (v.Type != JTokenType.Integer && v.Type != JTokenType.Float)) return 0;
            return Convert.ToDouble(v.Value, CultureInfo.InvariantCulture);
        }
    }
}
