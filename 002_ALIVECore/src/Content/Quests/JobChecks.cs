/*
 * Checks a quest's job fields one value at a time against a FieldReader, recording at most one
 * complaint per bad value and returning null, false or a fallback instead of throwing. Whole is
 * the base check for numbers. WholeOr adds a default for an absent field, and Range builds single
 * values or two-element ranges on top of Whole, so every number-shaped error shares the same code
 * and wording. Id checks a string field in three steps (type, then parse, then kind) and stops at
 * the first step that fails.
 */
using System;
using System.Globalization;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Schema;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Quests
{
    // Small rules for reading a quest's job fields, so a file is rejected for one reason and it is said the same way.
    internal static class JobChecks
    {
        // A number, when that is what the file has; the complaint when it is not, once.
        internal static long? Whole(FieldReader r, JToken t, string field, long min, long max, string impact)
        {
            // Only a JSON integer passes this gate; a float such as 3.0 or a quoted "3" goes
            // straight to the complaint below.
            if (t is JValue jv && t.Type == JTokenType.Integer)
            {
                // The parsed value is expected boxed as long or int; any other boxed type leaves n
                // null and falls through to the same complaint.
                long? n = jv.Value is long l ? l : jv.Value is int i ? (long?)i : null;
                // Bounds are inclusive: with min 1 and max 10, both 1 and 10 are returned and 11
                // is rejected.
                if (n.HasValue && n.Value >= min && n.Value <= max) return n;
            }
            r.Add("VE_S2-048", t, string.Format(CultureInfo.InvariantCulture, "\"{0}\" is {1}, but it must be a whole number from {2} to {3}.", field, FieldReader.Describe(t), min, max),
                impact, string.Format(CultureInfo.InvariantCulture, "Set \"{0}\" to a whole number from {1} to {2}.", field, min, max));
            return null;
        }

        // The same, but absent means the fallback.
        internal static long WholeOr(FieldReader r, JObject o, string field, long min, long max, long fallback, string impact)
        {
            var v = o[field];
            // An absent field and an explicit JSON null both mean the fallback, with no complaint.
            if (v == null || v.Type == JTokenType.Null) return fallback;
            // A present but bad value is still reported by Whole, yet the caller gets the fallback
            // back, so it must consult the reader's errors rather than trust the number alone.
            return Whole(r, v, field, min, max, impact) ?? fallback;
        }

        // One number, or ["from", "to"] for a range.
        internal static bool Range(FieldReader r, JToken t, string field, long min, long max, string impact, out int from, out int to)
        {
            // The outs start at min so they hold a defined value on every false return; checked
            // makes a min outside int range throw OverflowException instead of wrapping.
            from = to = checked((int)min);
            if (t.Type == JTokenType.Integer)
            {
                var n = Whole(r, t, field, min, max, impact);
                if (n == null) return false;
                // A single number stands for a range of one: 4 gives from = to = 4.
                from = to = checked((int)n.Value); return true;
            }
            // Anything that is neither an integer nor a two-element array, such as [3] or [1, 2,
            // 3], gets this one shape complaint.
            if (!(t is JArray a) || a.Count != 2)
            {
                r.Add("VE_S2-048", t, "\"" + field + "\" must be one whole number, or two in square brackets (the fewest, then the most), but the file has " + FieldReader.Describe(t) + ".",
                    impact, string.Format(CultureInfo.InvariantCulture, "Write it like this: \"{0}\": [{1}, {2}].", field, min, max));
                return false;
            }
            // Both ends are read before either is tested, so a file with two bad ends hears about
            // both in one pass.
            var lo = Whole(r, a[0], field, min, max, impact);
            var hi = Whole(r, a[1], field, min, max, impact);
            if (lo == null || hi == null)
            {
                return false;
            }
            // Equal ends such as [5, 5] pass; for [8, 2] the hint swaps them and suggests [2, 8].
            if (lo.Value > hi.Value)
            {
                r.Add("VE_S2-048", t, string.Format(CultureInfo.InvariantCulture, "\"{0}\" is from {1} to {2}; the first number must be the smaller.", field, lo.Value, hi.Value),
                    impact, string.Format(CultureInfo.InvariantCulture, "Set \"{0}\": [{1}, {2}].", field, hi.Value, lo.Value));
                return false;
            }
            from = checked((int)lo.Value); to = checked((int)hi.Value); return true;
        }

        // A field that must name a given kind of thing: shape first, then that what it names is what the field is for.
        internal static AliveId? Id(FieldReader r, JToken t, string field, string impact, AliveIdKind kind, AliveIdKind? other = null)
        {
            // should spells out the accepted shapes for the messages, naming the second kind only
            // when one is given.
            var should = "alive:" + AliveId.KindToken(kind) + "/..." + (other == null ? string.Empty : " or alive:" + AliveId.KindToken(other.Value) + "/...");
            if (t.Type != JTokenType.String)
            {
                r.Add("VE_S2-048", t, "\"" + field + "\" must be an id in double quotes (" + should + "), but the file has " + FieldReader.Describe(t) + ".",
                    impact, "Write the id exactly as it is shown in the editor, for example \"" + field + "\": \"alive:" + AliveId.KindToken(kind) + "/example\".");
                return null;
            }
            var said = FieldReader.Str(t);
            if (!AliveId.TryParse(said, out var id, out var reason))
            {
                r.Add("VE_S2-048", t, "\"" + field + "\" is not a usable id: " + reason, impact,
                    "Write the id exactly as it is shown in the editor, for example \"" + field + "\": \"alive:" + AliveId.KindToken(kind) + "/example\".");
                return null;
            }
            // The id must be of kind or, when other is given, of other; a well-formed id of any
            // other kind is still refused.
            if (id.Kind != kind && (other == null || id.Kind != other.Value))
            {
                r.Add("VE_S2-048", t, "\"" + field + "\" must name " + FieldReader.A(AliveId.KindToken(kind)) + (other == null ? string.Empty : " or " + FieldReader.A(AliveId.KindToken(other.Value))) + " (" + should + "), but \"" + said + "\" names " + FieldReader.A(AliveId.KindToken(id.Kind)) + ".",
                    impact, "Point \"" + field + "\" at " + FieldReader.A(AliveId.KindToken(kind)) + ".");
                return null;
            }
            return id;
        }
    }
}
