using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Schema;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    // One effect, edited as one row rather than as fields of nothing in particular. Patch-less: an
    // effect carries a lot of fields this editor doesn't know about yet, and those survive only as
    // long as this instance is the one written back.
    public sealed class EffectRow
    {
        public static readonly IReadOnlyList<string> Types = new[]
        {
            "start_quest", "offer_quest", "complete_quest", "fail_quest", "advance_objective",
            "open_shop", "send_message", "play_emote", "set_flag", "clear_flag", "add_counter",
            "adjust_relationship", "grant_currency", "take_currency", "grant_item", "take_item",
            "teleport"
        };
        public static IReadOnlyList<string> Emotes => Param.VanillaEmotes;

        /// <summary>
        /// Entries that are not objects, or whose type is not in Types, get no row. ListTo recovers
        /// unknown types from the owner, not from this list.
        /// </summary>
        public static IReadOnlyList<EffectRow> ListFrom(JToken list) =>
            (list as JArray ?? new JArray()).OfType<JObject>()
                .Where(e => Types.Contains(Name(e)))
                .Select(From)
                .ToList();

        // Rows this table can't hold are left exactly where they were, behind or ahead of the rest —
        // the same rule the requirements list follows for shapes it doesn't understand.
        public static void ListTo(JObject owner, string field, IReadOnlyList<EffectRow> rows)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));

            // Unknown entries are read from the owner's current array. It must still hold the
            // loaded list when this runs, since that array is about to be replaced.
            var unknown = (owner[field] as JArray ?? new JArray()).OfType<JObject>()
                .Where(e => !Types.Contains(Name(e))).ToList();
            // Edited rows come first, then unknown-typed entries in their original relative order.
            // Incomplete rows are skipped, and non-object entries are not carried over.
            var kept = (rows ?? new List<EffectRow>()).Where(r => r.Complete).Select(r => r.ToJson()).Concat(unknown).ToList();
            // With nothing left the key is removed rather than written as an empty array.
            if (kept.Count == 0) { owner.Remove(field); return; }

            owner[field] = new JArray(kept);
        }

        private static string Name(JObject effect)
        {
            var v = effect["type"] as JValue;
            return v != null && v.Type == JTokenType.String ? (string)v ?? string.Empty : string.Empty;
        }

        public string Type { get; set; } = "start_quest";
        public string Target { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public long Amount { get; set; } = 1;
        public string Objective { get; set; } = string.Empty;

        public string Field => FieldOf(Type);
        public string AmountField => AmountOf(Type);

        public static string FieldOf(string type)
        {
            switch (type)
            {
                case "open_shop": return "shop";
                case "set_flag": case "clear_flag": return "flag";
                case "add_counter": return "counter";
                case "adjust_relationship": return "npc";
                case "grant_currency": case "take_currency": return "currency";
                case "take_item": case "grant_item": return "prefab";
                case "play_emote": return "emote";
                case "send_message": return "text";
                // Teleport has no single target field. ToJson writes coordinates instead, and
                // Complete always accepts it.
                case "teleport": return string.Empty;
                default: return "quest";
            }
        }

        public static string AmountOf(string type)
        {
            switch (type)
            {
                // advance_objective also stores its step count under `delta`.
                case "add_counter": case "adjust_relationship": case "advance_objective": return "delta";
                case "grant_currency": case "take_currency": return "amount";
                case "grant_item": case "take_item": return "count";
                default: return string.Empty;
            }
        }

        public static EffectRow Start(string type, string target)
        {
            // An emote with no emote, and a message with nothing to say, are never what anyone
            // wanted to build — one starting value apiece keeps the row readable as written.
            var row = new EffectRow
            {
                Type = type,
                Target = type == "play_emote" ? "wave" : type == "send_message" ? "…" : target ?? string.Empty,
                // A relationship row's default (1) is a change too small to be a change anyone
                // makes on purpose.
                Amount = type == "adjust_relationship" ? 5
                       : type == "grant_currency" || type == "take_currency" ? 10 : 1
            };
            return row;
        }

        /// <summary>
        /// The object this row was read from. It is never modified, because ToJson works on a deep
        /// clone.
        /// </summary>
        private JObject _source;

        public static EffectRow From(JObject o)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));

            var type = S(o, "type");
            return new EffectRow
            {
                _source = o,
                Type = type,
                Target = FieldOf(type).Length == 0 ? string.Empty : S(o, FieldOf(type)),
                Amount = AmountOf(type).Length == 0 ? 1 : o[AmountOf(type)] is JValue v && v.Type == JTokenType.Integer
                    ? (long)v : 1,
                Objective = S(o, "objective"),
                X = D(o, "x"),
                Y = D(o, "y"),
                Z = D(o, "z")
            };
        }

        public JObject ToJson()
        {
            // Edited in place on the row this was read from, so whatever the table doesn't show —
            // and whatever a version of this table hasn't learned about yet — is written back as it
            // was. Same `type`: a loader switches on it, so retyping a row rebuilds it small.
            bool sameType = _source != null && S(_source, "type") == Type;
            var o = sameType ? (JObject)_source.DeepClone() : new JObject { ["type"] = Type };
            if (Type == "teleport")
            {
                // Coordinates left as loaded keep the loaded location, `landmark` included, as it was.
                if (sameType && X == D(_source, "x") && Y == D(_source, "y") && Z == D(_source, "z")) return o;
                // Otherwise a `landmark` key is dropped, so x/y/z are the only location written.
                o.Remove("landmark");
                o["x"] = X;
                o["y"] = Y;
                o["z"] = Z;
                return o;
            }

            // Written even when empty. ListTo only calls this on rows that pass Complete.
            o[Field] = Target;
            if (AmountField.Length > 0) o[AmountField] = Amount;
            // Objective is read for every type but written only for this one. Other same-type rows
            // keep any `objective` key through the clone.
            if (Type == "advance_objective") o["objective"] = Objective;
            return o;
        }

        // The loader's own rule (EffectReader) is that a recognised type without its one required field is
        // a load error, so a half-filled row is built but never written.
        public bool Complete => Type == "teleport" || Target.Length > 0;

        private static string S(JObject o, string name)
        {
            var v = o[name] as JValue;
            return v != null && v.Type == JTokenType.String ? (string)v ?? string.Empty : string.Empty;
        }

        private static double D(JObject o, string name)
        {
            var v = o[name] as JValue;
            return v != null && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float)
                ? Convert.ToDouble(v.Value, CultureInfo.InvariantCulture) : 0;
        }
    }
}
