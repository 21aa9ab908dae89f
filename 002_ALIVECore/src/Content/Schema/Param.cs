/*
 * Describes one named field of a content schema and turns its JSON value into a checked value.
 * Each factory fixes a kind and only the settings that kind uses; AsOptional and WithDefault
 * derive variants without changing the original. ReadAll walks a list of Params over one JSON
 * object. Each Param's Read dispatches on its kind to a reader that either returns the value or
 * records a complaint on the FieldReader and returns null. A missing required field or any null
 * read makes ReadAll return null for the whole object, but only after every field has been
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Schema
{
    // One declared field, with what the schema needs to check it.
    internal sealed class Param
    {
        /// <summary>
        /// Selects which reader Read uses; Utc has no case there and is reached through the default
        /// branch.
        /// </summary>
        private enum ParamKind
        {
            Ref, Choice, Int, Number, Game, Key, Utc, Text, Emote,
            Bool, GameOrTag, ChoiceList, RefList
        }

        // The game's own emotes.
        internal static readonly string[] VanillaEmotes = new[]
        {
            "wave", "sit", "challenge", "cheer", "nonono", "thumbsup", "point", "blowkiss", "bow", "cower",
            "cry", "despair", "flex", "comehere", "headbang", "kneel", "laugh", "roar", "shrug", "dance",
            "relax", "toast", "rest", "vibe", "loveyou", "count"
        };

        /// <summary>
        /// The only field name a tag target object may hold, passed to UnknownFields.
        /// </summary>
        private static readonly string[] TagOnly = new[] { "tag" };

        /// <summary>
        /// Choices and Example start empty, so kinds whose factories leave them unset still see a
        /// non-null array and string.
        /// </summary>
        private Param(string name, ParamKind kind, bool required, string purpose)
        {
            Name = name; Kind = kind; Required = required; Purpose = purpose; Choices = Array.Empty<string>(); Example = string.Empty;
        }

        internal string Name { get; }
        internal bool Required { get; private set; }
        internal string Purpose { get; }
        private ParamKind Kind { get; }
        private AliveIdKind RefKind { get; set; }
        private string[] Choices { get; set; }
        private long MinInt { get; set; }
        private long MaxInt { get; set; }
        private double MinNum { get; set; }
        private double MaxNum { get; set; }
        private int MaxLength { get; set; }
        private string Example { get; set; }
        /// <summary>
        /// The boxed value ReadAll stores when an optional field is absent; null means nothing is
        /// stored.
        /// </summary>
        private object DefaultValue { get; set; }

        internal static Param Ref(string name, AliveIdKind kind, bool required = true) =>
            new Param(name, ParamKind.Ref, required, "which " + AliveId.KindToken(kind) + " it means") { RefKind = kind };
        internal static Param Choice(string name, string[] choices, bool required = true) =>
            new Param(name, ParamKind.Choice, required, "one of: " + string.Join(", ", choices)) { Choices = choices };
        internal static Param Int(string name, long min, long max, bool required = true) =>
            new Param(name, ParamKind.Int, required, "a whole number") { MinInt = min, MaxInt = max };
        internal static Param Number(string name, double min, double max, bool required = true) =>
            new Param(name, ParamKind.Number, required, "a number") { MinNum = min, MaxNum = max };
        internal static Param Game(string name, string what, string example) =>
            new Param(name, ParamKind.Game, true, what) { Example = example };
        internal static Param Key(string name) =>
            new Param(name, ParamKind.Key, true, "the key it is known by");
        internal static Param Utc(string name) =>
            new Param(name, ParamKind.Utc, true, "a date and time in UTC");
        internal static Param Text(string name, int maxLength) =>
            new Param(name, ParamKind.Text, true, "the text") { MaxLength = maxLength };
        /// <summary>
        /// A Bool is never required and always carries a default, so when it is absent ReadAll
        /// still puts the fallback in its result.
        /// </summary>
        internal static Param Bool(string name, bool fallback) =>
            new Param(name, ParamKind.Bool, false, "true or false") { DefaultValue = fallback };
        internal static Param GameOrTag(string name, string what, string example) =>
            new Param(name, ParamKind.GameOrTag, true, what) { Example = example };
        // One or more of the declared choices. The list is a set: a choice named twice counts once.
        internal static Param ChoiceList(string name, string[] choices, bool required) =>
            new Param(name, ParamKind.ChoiceList, required, "a list of: " + string.Join(", ", choices)) { Choices = choices };
        /// <summary>
        /// A RefList reuses MinInt and MaxInt as the allowed count of ids, not as value bounds.
        /// </summary>
        internal static Param RefList(string name, AliveIdKind kind, int min, int max) =>
            new Param(name, ParamKind.RefList, true, AliveId.KindToken(kind) + " ids, " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture))
                { RefKind = kind, MinInt = min, MaxInt = max };

        /// <summary>
        /// MemberwiseClone gives a new Param with the same settings, including the same Choices
        /// array, so the original stays required and can be reused elsewhere.
        /// </summary>
        internal Param AsOptional() { var p = (Param)MemberwiseClone(); p.Required = false; return p; }
        /// <summary>
        /// Passing null makes the field optional with no default, the same as AsOptional.
        /// </summary>
        internal Param WithDefault(object value) { var p = (Param)MemberwiseClone(); p.DefaultValue = value; p.Required = false; return p; }

        // A vanilla emote, or the id of an emote a pack declares.
        internal static Param Emote(string name) =>
            new Param(name, ParamKind.Emote, true, "an emote such as wave");

        // Required fields (the whole set comes back as null when one is missing or any field is wrong), then the optional ones: their
        // declared default when the file left them out, and nothing at all when there is no default.
        internal static Dictionary<string, object> ReadAll(FieldReader r, JObject o, IEnumerable<Param> spec, string impact)
        {
            // Keys are ordinal, so field names are case-sensitive; two Params with the same name
            // in spec would make Add throw.
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            // ok is cleared rather than returning early, so every field is checked and reported in
            // one pass.
            bool ok = true;
            foreach (var p in spec)
            {
                var v = o[p.Name];
                // A JSON null is treated exactly like a missing field.
                if (v == null || v.Type == JTokenType.Null)
                {
                    if (p.Required) { r.Missing(o, p.Name, p.Purpose); ok = false; }
                    else if (p.DefaultValue != null) values.Add(p.Name, p.DefaultValue);
                    continue;
                }
                // A null from Read signals a wrong value whose complaint is already recorded;
                // ReadBool's null bool? boxes to null and fits the same rule.
                var t = p.Read(r, v, impact);
                if (t == null) { ok = false; continue; }
                values.Add(p.Name, t);
            }
            // On any failure the partly filled dictionary is dropped, so callers get all values or
            // none.
            return ok ? values : null;
        }

        internal object Read(FieldReader r, JToken v, string impact)
        {
            switch (Kind)
            {
                case ParamKind.Ref: return r.Ref(v, Name, RefKind, impact);
                case ParamKind.Choice: return r.EnumValue(v, Name, Choices, impact);
                case ParamKind.Int: return r.LongInRange(v, Name, MinInt, MaxInt, impact);
                case ParamKind.Number: return r.NumberInRange(v, Name, MinNum, MaxNum, false, impact);
                case ParamKind.Game: return r.GameName(v, Name, Purpose, Example);
                case ParamKind.Key: return ReadKey(r, v, impact);
                case ParamKind.Text: return ReadText(r, v);
                case ParamKind.Emote: return ReadEmote(r, v, impact);
                case ParamKind.Bool: return ReadBool(r, v);
                case ParamKind.GameOrTag: return ReadGameOrTag(r, v, impact);
                case ParamKind.ChoiceList: return ReadChoiceList(r, v, impact);
                case ParamKind.RefList: return ReadRefList(r, v, impact);
                // Only Utc reaches here, since every other kind has its own case.
                default: return ReadUtc(r, v, impact);
            }
        }

        internal static bool IsKey(string s)
        {
            // For example, "find_salt" passes, "Find_Salt" fails on the capitals, and an empty or
            // 65-character string fails on length.
            if (s.Length < 1 || s.Length > 64) return false;
            foreach (var c in s)
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_' && c != '-') return false;
            return true;
        }

        internal static bool IsEmote(string s)
        {
            // Array.IndexOf compares exactly, so "Wave" is not a vanilla emote; a pack emote must
            // parse as an id of the Emote kind.
            if (Array.IndexOf(VanillaEmotes, s) >= 0) return true;
            return AliveId.TryParse(s, out var id, out _) && id.Kind == AliveIdKind.Emote;
        }

        // Shape and vocabulary only.
        internal static string ReadEmoteValue(FieldReader r, JToken v, string field, string impact)
        {
            // The valid case is tested first; the two branches below separate a wrong JSON type
            // from a string that names no emote.
            if (v.Type == JTokenType.String && IsEmote(FieldReader.Str(v))) return FieldReader.Str(v);
            if (v.Type != JTokenType.String) { r.WrongType(v, field, "an emote name in double quotes", "\"" + field + "\": \"wave\""); return null; }
            var said = FieldReader.Str(v);
            // The nearest vanilla name is sought from the lower-cased text; when none is found,
            // the message carries no suggestion and the hint falls back to "wave".
            var likeness = Suggest.Nearest(said.ToLowerInvariant(), VanillaEmotes);
            r.Add("VE_S1-006", v,
                "\"" + FieldReader.Clip(said) + "\" is not an emote. The game's emotes are: " + string.Join(", ", VanillaEmotes) + "." +
                (likeness == null ? string.Empty : " Did you mean \"" + likeness + "\"?"),
                impact, "Set \"" + field + "\": \"" + (likeness ?? "wave") + "\", or use the id of an emote your pack declares (alive:emote/...).", likeness);
            return null;
        }
        private string ReadEmote(FieldReader r, JToken v, string impact) => ReadEmoteValue(r, v, Name, impact);

        // A yes/no field: true or false typed as themselves, never a string.
        private bool? ReadBool(FieldReader r, JToken v)
        {
            // Only a JSON boolean passes; the string "true" or the number 1 is rejected.
            if (v.Type == JTokenType.Boolean) return (bool)v;
            r.WrongType(v, Name, "true or false, written without quotes", "\"" + Name + "\": true");
            return null;
        }

        // A prefab name, or a target that can stand for several: an object holding one field, "tag", naming every prefab with that tag.
        private string ReadGameOrTag(FieldReader r, JToken v, string impact)
        {
            if (v is JObject o)
            {
                // Its result is not used, so the value returned below depends only on the "tag"
                // field.
                r.UnknownFields(o, TagOnly, "a tag target");
                var tag = o["tag"];
                // A valid tag comes back prefixed "tag:", which keeps it apart from a plain prefab
                // name in the same string result.
                if (tag != null && tag.Type == JTokenType.String && EnvelopeReader.IsTag(FieldReader.Str(tag))) return "tag:" + FieldReader.Str(tag);
                // The complaint points at the tag value when there is one, otherwise at the whole
                // object.
                r.Add("VE_S1-002", tag ?? o, "\"" + Name + "\" as an object must be { \"tag\": \"...\" } with a tag of 1 to 32 lower-case letters, digits, '_' or '-'.",
                    impact, "Write \"" + Name + "\": \"" + Example + "\" for one prefab, or \"" + Name + "\": { \"tag\": \"undead\" } for every item or creature a pack tags that way.");
                return null;
            }
            // Any non-object, including a string, is left to GameName.
            return r.GameName(v, Name, Purpose, Example);
        }

        private List<string> ReadChoiceList(FieldReader r, JToken v, string impact)
        {
            // The raw length may not exceed the number of choices, so with choices a and b, ["a",
            // "a", "b"] is refused even though it would collapse to two. The example text uses
            // Choices[0], so at least one choice must be declared.
            if (!(v is JArray a) || a.Count == 0 || a.Count > Choices.Length)
            { r.WrongType(v, Name, "a list of one or more of: " + string.Join(", ", Choices), "\"" + Name + "\": [\"" + Choices[0] + "\"]"); return null; }
            var picked = new List<string>();
            foreach (var t in a)
            {
                var one = r.EnumValue(t, Name, Choices, impact);
                // The first bad entry ends the read, so later entries are not checked.
                if (one == null) return null;
                // Repeats are dropped without complaint, keeping first-seen order: ["b", "a", "b"]
                // becomes ["b", "a"].
                if (!picked.Contains(one, StringComparer.Ordinal)) picked.Add(one);
            }
            return picked;
        }

        private List<AliveId> ReadRefList(FieldReader r, JToken v, string impact)
        {
            var kind = AliveId.KindToken(RefKind);
            if (!(v is JArray a)) { r.WrongType(v, Name, "a list of " + kind + " ids in square brackets", "\"" + Name + "\": [\"alive:" + kind + "/one\", \"alive:" + kind + "/two\"]"); return null; }
            // The raw count is checked before any entry is read: with 2 to 4, a list of 5 is
            // refused without looking at its ids.
            if (a.Count < MinInt || a.Count > MaxInt)
            {
                r.Add("VE_S1-003", v, string.Format(CultureInfo.InvariantCulture, "\"{0}\" lists {1}; it must list {2} to {3}.", Name, a.Count, MinInt, MaxInt),
                    impact, string.Format(CultureInfo.InvariantCulture, "List {0} to {1} in \"{2}\".", MinInt, MaxInt, Name));
                return null;
            }
            // A set: each id may be listed once.
            var ids = new List<AliveId>();
            bool ok = true;
            // Unlike ReadChoiceList, a bad entry does not stop the loop, so every bad or repeated
            // id is reported.
            foreach (var t in a)
            {
                var id = r.Ref(t, Name, RefKind, impact);
                if (id == null) { ok = false; continue; }
                // AliveId equality decides a repeat, and here a repeat is an error rather than
                // being merged.
                if (ids.Contains(id.Value))
                {
                    r.Add("VE_S1-009", t, "\"" + Name + "\" lists \"" + id + "\" twice.", "Each one counts once, so the list would promise more than the player can do.",
                        "Remove the second \"" + id + "\" from \"" + Name + "\".");
                    ok = false; continue;
                }
                ids.Add(id.Value);
            }
            if (ok && ids.Count < MinInt)
            { r.Add("VE_S1-003", v, string.Format(CultureInfo.InvariantCulture, "\"{0}\" names {1} different {2}(s); it must name at least {3}.", Name, ids.Count, kind, MinInt),
                impact, string.Format(CultureInfo.InvariantCulture, "Name at least {0} different ones in \"{1}\".", MinInt, Name)); return null; }
            return ok ? ids : null;
        }

        private string ReadText(FieldReader r, JToken v)
        {
            // After the type check, text made only of spaces counts as empty; the length limit and
            // any further text rules are left to CheckText.
            if (v.Type != JTokenType.String) { r.WrongType(v, Name, "text in double quotes", "\"" + Name + "\": \"...\""); return null; }
            var text = FieldReader.Str(v);
            if (text.Trim().Length == 0) { r.Add("VE_S1-001", v, "\"" + Name + "\" is empty.", "The player would see a blank message.", "Write the message in \"" + Name + "\"."); return null; }
            return r.CheckText(v, Name, text, MaxLength) ? text : null;
        }

        private string ReadKey(FieldReader r, JToken v, string impact)
        {
            // A string is accepted only when IsKey holds; a non-string and a badly formed string
            // get different complaints.
            if (v.Type == JTokenType.String && IsKey(FieldReader.Str(v))) return FieldReader.Str(v);
            if (v.Type != JTokenType.String) { r.WrongType(v, Name, "a key in double quotes", "\"" + Name + "\": \"find_salt\""); return null; }
            r.Add("VE_S1-004", v, "\"" + Name + "\" is \"" + FieldReader.Clip(FieldReader.Str(v)) + "\", which is not a usable key. Keys are 1 to 64 lower-case letters, digits, '_' or '-'.",
                impact, "Use the key exactly as it is written where it is defined, for example \"find_salt\".");
            return null;
        }

        // Exactly this pattern, read as UTC.
        private string ReadUtc(FieldReader r, JToken v, string impact)
        {
            // TryParseExact with the invariant culture demands this exact shape, with no
            // fractional seconds and no offset other than the literal Z. The parsed DateTime is
            // discarded and the original string is returned.
            const string pattern = "yyyy-MM-dd'T'HH:mm:ss'Z'";
            if (v.Type == JTokenType.String && DateTime.TryParseExact(FieldReader.Str(v), pattern, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out _))
                return FieldReader.Str(v);
            r.Add("VE_S1-002", v, "\"" + Name + "\" must be a UTC date and time such as \"2026-12-21T18:00:00Z\", but the file has " + FieldReader.Describe(v) + ".",
                impact, "Write it as \"" + Name + "\": \"2026-12-21T18:00:00Z\" — year-month-day, T, hours:minutes:seconds, then Z for UTC.");
            return null;
        }
    }
}
