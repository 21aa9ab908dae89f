using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// One authored JSON document open in the editor. It loads as the object
    /// it is, and stays that object: fields the editor owns are read and
    /// written through these helpers, and anything it does not own is never
    /// touched. (A typed round trip would silently drop every field a later
    /// engine version adds.)
    /// </summary>
    public abstract class JsonForm
    {
        protected JsonForm(JObject root)
        {
            // The helpers take Root as given, so a null document is rejected here, once.
            Root = root ?? throw new ArgumentNullException(nameof(root));
        }

        /// <summary>The document, as it was opened.</summary>
        public JObject Root { get; }

        public string Id => Text(Root, "id");
        public string DisplayName
        {
            get => Text(Root, "display_name");
            // Unlike SetText, clearing the name writes "" instead of removing the field.
            set => Root["display_name"] = (JToken)(value ?? string.Empty);
        }

        /// <summary>Pretty JSON, the only form anything writes to disk.</summary>
        public string ToJson() => Root.ToString(Formatting.Indented);

        // The string at name, or "" when absent or not a string: authored
        // files omit what they leave empty, so absence reads as "".
        protected private static string Text(JObject o, string name) =>
            o?[name] is JValue v && v.Type == JTokenType.String ? ((string)v ?? string.Empty) : string.Empty;

        /// <summary>Sets name, or removes it when value is empty.</summary>
        protected private static void SetText(JObject o, string name, string value)
        {
            // Writers throw on a null object, while the readers above treat a null object as
            // absent.
            if (o == null) throw new ArgumentNullException(nameof(o));
            if (string.IsNullOrEmpty(value)) o.Remove(name);
            else o[name] = (JToken)value;
        }

        // An integer at name; fallback when absent, not an integer, or too
        // large for a long.
        protected private static long Number(JObject o, string name, long fallback = 0)
        {
            if (!(o?[name] is JValue v) || v.Type != JTokenType.Integer) return fallback;
            // An integer too large for a long makes the cast throw. For example,
            // 9223372036854775808 reads as the fallback.
            try { return (long)v; }
            catch (OverflowException) { return fallback; }
        }

        protected private static double? Real(JObject o, string name)
        {
            // Integers count as reals, so 3 reads as 3.0. A quoted "3" reads as null, not as a
            // number.
            return o?[name] is JValue v && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float)
                ? Convert.ToDouble(v.Value, CultureInfo.InvariantCulture)
                : (double?)null;
        }

        /// <summary>
        /// Only a JSON boolean counts. The string "true" reads as the fallback.
        /// </summary>
        protected private static bool Flag(JObject o, string name, bool fallback = false) =>
            o?[name] is JValue v && v.Type == JTokenType.Boolean ? (bool)v! : fallback;

        // The object at name, made when absent and make is set.
        protected private static JObject Child(JObject o, string name, bool make = false)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));
            // A value at name that is not an object counts as absent. With make set, it is
            // replaced by a new empty object.
            var found = o[name] as JObject;
            if (found != null) return found;
            if (!make) return null;
            found = new JObject();
            o[name] = found;
            return found;
        }

        protected private static JArray ArrayOf(JObject o, string name, bool make = false)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));
            // As with Child, a non-array value at name is replaced when make is set.
            var found = o[name] as JArray;
            if (found != null) return found;
            if (!make) return null;
            found = new JArray();
            o[name] = found;
            return found;
        }

        // Only the string members of the array: a hand-edited number is not
        // a reference and is skipped.
        protected private static List<string> Strings(JObject o, string name)
        {
            // Values are returned in document order; a missing array gives an empty list.
            return (o?[name] as JArray)?.OfType<JValue>().Where(v => v.Type == JTokenType.String).Select(v => (string)v! ?? string.Empty).ToList()
                ?? new List<string>();
        }

        /// <summary>Sets name to the distinct non-empty values in order, or removes it when there are none.</summary>
        protected private static void SetStrings(JObject o, string name, IEnumerable<string> values)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));
            // The first occurrence keeps its place and later copies are dropped. The comparison is
            // ordinal, so "a" and "A" both stay. For example, ["b", "", "a", "b"] becomes ["b",
            // "a"].
            var distinct = (values ?? System.Linq.Enumerable.Empty<string>()).Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal).ToList();
            if (distinct.Count == 0) o.Remove(name);
            else o[name] = (JToken)new JArray(distinct);
        }
    }
}
