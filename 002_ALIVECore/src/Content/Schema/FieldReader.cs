/*
 * Reads typed values out of one parsed JSON content file and records a diagnostic in a shared
 * ValidationReport for every value that is absent, of the wrong JSON kind, out of range, badly
 * formed or unknown. Each reader reports its problem and then returns null, an empty list or the
 * caller's fallback instead of throwing, so a schema can keep reading and gather every problem in
 * the file in one pass. All reports go through Add, which stamps the pack, the file, a JSON
 * pointer and, when the token carries it, the line and column. Missing and WrongType supply the
 * shared wording for the two most common failures, using the texts given to the constructor. The
 * id readers and SuggestId turn loosely written names into the exact id token a fix should
 * contain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Packs;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Schema
{
    /// <summary>
    /// Per-file reading aids shared by the schemas. It writes the diagnostics
    /// VE_S1-001/002/003/004/005/006/008/009/012.
    /// </summary>
    internal sealed class FieldReader
    {
        /// <summary>
        /// One instance serves one file: every diagnostic carries this pack and file and goes to
        /// this report, and missingTail and failImpact supply the impact wording that Missing and
        /// WrongType reuse.
        /// </summary>
        internal FieldReader(string pack, string file, string noun, ValidationReport report, string missingTail, string failImpact)
        {
            Pack = pack;
            File = file;
            Noun = noun;
            _report = report;
            _missingTail = missingTail;
            _failImpact = failImpact;
        }

        private readonly ValidationReport _report;
        /// <summary>
        /// Finishes the sentence "ALIVE needs ... to load this &lt;Noun&gt;, so &lt;tail&gt;." in
        /// Missing, so it is written as a clause with no full stop of its own.
        /// </summary>
        private readonly string _missingTail;
        // What is lost when a value cannot be read at all.
        private readonly string _failImpact;

        /// <summary>
        /// Stamped on every diagnostic this reader writes.
        /// </summary>
        internal string Pack { get; }

        /// <summary>
        /// Also used, cut to its last '/' segment, in the fix text of a missing field.
        /// </summary>
        internal string File { get; }

        /// <summary>
        /// Spliced into message text as a plain word, as in "The &lt;Noun&gt; is missing the
        /// required field".
        /// </summary>
        internal string Noun { get; }

        /// <summary>Where this file writes its diagnostics.</summary>
        internal ValidationReport Report { get { return _report; } }

        /// <summary>
        /// The same impact text that WrongType and the fractional-number case in LongInRange use,
        /// exposed so callers can match it.
        /// </summary>
        internal string FailImpact { get { return _failImpact; } }

        /// <summary>
        /// An explicit pointer overrides the one derived from the token; Missing uses this to point
        /// at a field that does not exist yet.
        /// </summary>
        internal void Add(string code, JToken at, string what, string impact, string fix,
            string suggestion = null, string pointer = null)
        {
            // Tokens parsed with line info implement IJsonLineInfo; anything else, or a token
            // whose HasLineInfo is false, gets a diagnostic with no line or column.
            IJsonLineInfo info = at as IJsonLineInfo;
            bool known = info != null && info.HasLineInfo();
            _report.Add(new Diagnostic(
                code, Pack, File, pointer ?? JsonPointer.For(at), what, impact, fix,
                known ? (int?)info.LineNumber : null, known ? (int?)info.LinePosition : null,
                suggestion));
        }

        /// <summary>
        /// S1-005: a field ALIVE does not read is ignored, silently, by the loader. Naming the
        /// closest known field turns the most common mistake in a hand-edited JSON file, a
        /// one-letter spelling slip, into a fix the admin can make in one edit; a field that has
        /// been renamed since is named and pointed at what replaced it, not answered with a guess.
        /// </summary>
        internal void UnknownFields(JObject obj, IReadOnlyCollection<string> known, string what,
            IDictionary<string, string[]> retired = null)
        {
            // Every unknown property gets its own diagnostic, in file order, so several
            // misspellings are all reported at once.
            foreach (JProperty p in obj.Properties())
            {
                // Ordinal comparison means case matters: "Name" is unknown when only "name" is
                // known, and is then offered "name" as the nearest match.
                if (known.Contains(p.Name, StringComparer.Ordinal))
                    continue;
                string[] replacement;
                // Retired names are looked up before any guess, so a renamed field is answered
                // with its prepared text and not with a spelling suggestion.
                if (retired != null && retired.TryGetValue(p.Name, out replacement))
                {
                    // Each retired entry must hold at least three strings, used in order as the
                    // message, the impact and the fix; no suggestion is attached.
                    Add("VE_S1-005", p, replacement[0], replacement[1], replacement[2]);
                    continue;
                }

                // Suggest.Nearest can return null; the message then has no question and the fix
                // tells the admin to remove the field.
                string near = Suggest.Nearest(p.Name, known);
                Add("VE_S1-005", p,
                    "\"" + p.Name + "\" is not a field ALIVE understands in " + what +
                    ", and is being ignored." + (near == null ? string.Empty : " Did you mean \"" + near + "\"?"),
                    "Whatever you meant this setting to do will not happen, and nothing else will tell you so.",
                    near == null
                        ? "Remove \"" + p.Name + "\", or check the " + Noun + " format for the field you meant."
                        : "Rename \"" + p.Name + "\" to \"" + near + "\".",
                    near);
            }
        }

        // ---------------------------------------------------------------
        // S1-001 / S1-002 -- required, and the right kind
        // ---------------------------------------------------------------

        internal string RequiredString(JObject obj, string field, string purpose)
        {
            // The indexer returns null only when the property is absent, which is the one case
            // treated as missing.
            JToken t = obj[field];
            if (t == null)
            {
                Missing(obj, field, purpose);
                return null;
            }
            // An explicit JSON null is present, so it is reported as a wrong kind ("the file has
            // null"), not as missing.
            if (t.Type != JTokenType.String)
            {
                WrongType(t, field, "text in double quotes", "\"" + field + "\": \"...\"");
                return null;
            }
            return Str(t);
        }

        internal string RequiredText(JObject obj, string field, int max, bool allowNewlines, string purpose)
        {
            // Any failure here is already reported, so returning at once avoids a second
            // diagnostic for the same field.
            string s = RequiredString(obj, field, purpose);
            if (s == null)
                return null;
            // Whitespace-only text is refused before the length and character checks, so a blank
            // required field gets one clear "is empty" diagnostic.
            if (string.IsNullOrWhiteSpace(s))
            {
                Add("VE_S1-001", obj[field],
                    "\"" + field + "\" is empty.",
                    "Players and admins would see a blank where " + purpose + " should be.",
                    "Write " + purpose + " in \"" + field + "\".");
                return null;
            }
            // The token, not the parent, is passed so the text diagnostics point at the value
            // itself.
            return CheckText(obj[field], field, s, max, allowNewlines) ? s : null;
        }

        /// <summary>
        /// Optional text. A file that leaves the field out, or writes <c>null</c>, is the same as
        /// one that never mentioned it.
        /// </summary>
        internal string OptionalText(JObject obj, string field, int max, bool allowNewlines = false)
        {
            JToken t = obj[field];
            // Unlike the required readers, an explicit null counts as absent here and produces no
            // diagnostic.
            if (t == null || t.Type == JTokenType.Null)
                return null;
            if (t.Type != JTokenType.String)
            {
                WrongType(t, field, "text in double quotes", "\"" + field + "\": \"...\"");
                return null;
            }
            string s = Str(t);
            return CheckText(t, field, s, max, allowNewlines) ? s : null;
        }

        /// <summary>
        /// Every check runs even after one fails, so one value can produce several diagnostics; the
        /// result is false if any check failed.
        /// </summary>
        internal bool CheckText(JToken t, string field, string s, int max, bool allowNewlines = false, bool requireWords = false)
        {
            bool ok = true;
            // requireWords refuses text that is only white space, as RequiredText does.
            if (requireWords && string.IsNullOrWhiteSpace(s))
            {
                ok = false;
                Add("VE_S1-001", t, "\"" + field + "\" is empty.",
                    "Players would see a blank where this text should be.", "Write the text in \"" + field + "\", or remove it.");
            }
            // Length is measured by TextRules.Length, not string.Length, and the same measure
            // appears in the message.
            int length = TextRules.Length(s);
            if (length > max)
            {
                ok = false;
                Add("VE_S1-008", t,
                    "\"" + field + "\" is " + length.ToString("N0", CultureInfo.InvariantCulture) +
                    " characters long. The maximum is " + max.ToString("N0", CultureInfo.InvariantCulture) + ".",
                    "The text would be cut off where it is shown, and the end of it would never be seen.",
                    "Shorten \"" + field + "\" to " + max.ToString("N0", CultureInfo.InvariantCulture) +
                    " characters or fewer.");
            }
            // FindDisallowed returns a description of the first offending content, or null;
            // allowNewlines decides whether line breaks are among what it refuses.
            string bad = TextRules.FindDisallowed(s, allowNewlines);
            if (bad != null)
            {
                ok = false;
                Add("VE_S1-008", t,
                    "\"" + field + "\" contains " + bad + ".",
                    "The text could display wrongly, or be made to look like something it is not.",
                    "Retype \"" + field + "\" as plain text. If you pasted it from somewhere else, " +
                    "invisible characters may have come with it.");
            }
            // Markup is reported under its own code, separately from disallowed characters,
            // because the danger is formatting and not invisible text.
            if (TextRules.HasMarkup(s))
            {
                ok = false;
                Add("VE_S1-012", t,
                    "\"" + field + "\" contains text-formatting markup such as <color> or <size>.",
                    "The game would draw the text with that formatting, which could make it pass for a " +
                    "system or admin message.",
                    "Remove the tags from \"" + field + "\". Write plain text; ALIVE styles it for you.");
            }
            return ok;
        }

        /// <summary>
        /// Prefab and object names. The game finds these by exact, case-sensitive name, so a name
        /// with a stray space or newline in it is unfindable without the file ever failing to load.
        /// </summary>
        internal string GameName(JToken t, string field, string what, string example, bool required = false, JObject parent = null)
        {
            // Absence is only reported when the name is required and a parent is supplied to
            // report it against; with required set but no parent, a missing name returns null
            // silently.
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required && parent != null)
                    Missing(parent, field, what);
                return null;
            }
            if (t.Type != JTokenType.String)
            {
                WrongType(t, field, what + " in double quotes", "\"" + field + "\": \"" + example + "\"");
                return null;
            }
            string s = Str(t);
            // Only the shape is checked here; whether the game actually has a prefab or object of
            // this name is not.
            if (!IsGameName(s))
            {
                Add("VE_S1-002", t,
                    "\"" + field + "\" is \"" + Clip(s) + "\", which cannot be " + what +
                    ": names are 1 to 128 characters with no spaces at either end and no invisible characters.",
                    "ALIVE could never find it in the game, so this part of the " + Noun + " would not work.",
                    "Write the name exactly as the game spells it, for example \"" + field + "\": \"" + example + "\".");
                return null;
            }
            return s;
        }

        internal static bool IsGameName(string s)
        {
            // Trim removes white space at both ends, so a change in length means a leading or
            // trailing space: " Wolf" (5) trims to "Wolf" (4) and is refused; passing false also
            // refuses line breaks.
            return s.Length > 0 && s.Length <= 128 &&
                   s.Trim().Length == s.Length && TextRules.FindDisallowed(s, false) == null;
        }

        /// <summary>
        /// A whole number. It must be written without quotes: <c>"2"</c> is text.
        /// </summary>
        internal int? RequiredInt(JObject obj, string field)
        {
            JToken t = obj[field];
            if (t == null)
            {
                Missing(obj, field, "a whole number");
                return null;
            }
            // Only an Integer token passes: "2" is a String and 2.0 is a Float, and both are
            // reported as the wrong kind.
            if (t.Type != JTokenType.Integer)
            {
                WrongType(t, field, "a whole number, written without quotes", "\"" + field + "\": 1");
                return null;
            }
            long v;
            // TryLong also fails for integers beyond the range of long, which Newtonsoft holds as
            // BigInteger, so one "far too large" message covers both that and a long outside the
            // int range.
            if (!TryLong(t, out v) || v > int.MaxValue || v < int.MinValue)
            {
                Add("VE_S1-003", t,
                    "\"" + field + "\" is " + t.ToString(Formatting.None) + ", which is far too large.",
                    "The " + Noun + " would not load.",
                    "Set \"" + field + "\" to a small whole number.");
                return null;
            }
            return (int)v;
        }

        internal int OptionalIntInRange(JObject obj, string field, int min, int max, int fallback, string impact)
        {
            // The checked cast cannot overflow, because LongInRange only returns values within min
            // and max, both ints, and the fallback is an int.
            return checked((int)OptionalLongInRange(obj, field, min, max, fallback, impact));
        }

        /// <summary>
        /// Reads a whole number that has a wider range than a 32-bit int.
        /// </summary>
        internal long OptionalLongInRange(JObject obj, string field, long min, long max, long fallback, string impact)
        {
            JToken t = obj[field];
            if (t == null || t.Type == JTokenType.Null)
                return fallback;
            // Wrong kind and out-of-range values are reported and then replaced by the fallback,
            // so the file still loads with the default.
            return LongInRange(t, field, min, max, impact, fallback) ?? fallback;
        }

        internal long? RequiredLongInRange(JObject obj, string field, long min, long max, string purpose, string impact)
        {
            JToken t = obj[field];
            // Only absence is missing; an explicit null goes on to LongInRange and is reported as
            // the wrong kind.
            if (t == null)
            {
                Missing(obj, field, purpose);
                return null;
            }
            return LongInRange(t, field, min, max, impact, null);
        }

        internal long? LongInRange(JToken t, string field, long min, long max, string impact, long? fallback = null)
        {
            if (t.Type != JTokenType.Integer)
            {
                // The example shows the fallback if there is one, otherwise max(min, 0): with min
                // 5 and no fallback it reads "\"f\": 5", with min -10 it reads "\"f\": 0".
                string example = string.Format(CultureInfo.InvariantCulture, "\"{0}\": {1}",
                    field, fallback ?? Math.Max(min, 0L));
                // A fractional number gets its own message that names the decimal point, instead
                // of the generic wrong-kind text.
                if (t.Type == JTokenType.Float)
                {
                    Add("VE_S1-002", t,
                         "\"" + field + "\" must be a whole number, but the file has " + Describe(t) + ".",
                         _failImpact,
                         "Write a whole number without a decimal point, for example " + example + ".");
                }
                else
                {
                    WrongType(t, field, "a whole number, written without quotes", example);
                }
                return null;
            }
            long v;
            if (!TryLong(t, out v) || v < min || v > max)
            {
                Add("VE_S1-003", t,
                    string.Format(CultureInfo.InvariantCulture,
                        "\"{0}\" is {1}, but it must be between {2} and {3}.",
                        field, t.ToString(Formatting.None), min, max),
                    impact,
                    fallback != null
                        ? string.Format(CultureInfo.InvariantCulture,
                            "Set \"{0}\" to a value between {1} and {2}. The default is {3}.",
                            field, min, max, fallback.Value)
                        : string.Format(CultureInfo.InvariantCulture,
                            "Set \"{0}\" to a value between {1} and {2}.",
                            field, min, max));
                return null;
            }
            return v;
        }

        /// <summary>
        /// Reads a number; it is required when <paramref name="parent"/> is supplied.
        /// </summary>
        internal double? NumberInRange(JToken t, string field, double min, double max, bool minExclusive,
            string impact, JObject parent = null, string purpose = null)
        {
            // Null and absence are treated alike here; a missing-field diagnostic is written only
            // when a parent is supplied.
            if (t == null || t.Type == JTokenType.Null)
            {
                if (parent != null)
                    Missing(parent, field, purpose ?? "a number");
                return null;
            }
            if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)
            {
                // The example uses max when min is exclusive, because min itself would be refused:
                // min 0 exclusive, max 1 gives "\"f\": 1".
                WrongType(t, field, "a number, written without quotes",
                    string.Format(CultureInfo.InvariantCulture, "\"{0}\": {1}", field, minExclusive ? max : min));
                return null;
            }
            // Integer and Float tokens are both accepted, so 3 and 3.0 read as the same double.
            double v = (double)t;
            // With min 0 exclusive and max 10, 0 is refused, 0.5 and 10 pass, and 10.01 is
            // refused; NaN and infinities are refused so a non-finite Float token never passes.
            if (double.IsNaN(v) || double.IsInfinity(v) || v > max || (minExclusive ? v <= min : v < min))
            {
                // The same range phrase is used in both the message and the fix so the two always
                // agree.
                string range = minExclusive
                    ? string.Format(CultureInfo.InvariantCulture, "more than {0} and at most {1}", min, max)
                    : string.Format(CultureInfo.InvariantCulture, "between {0} and {1}", min, max);
                Add("VE_S1-003", t,
                    "\"" + field + "\" is " + t.ToString(Formatting.None) + ", but it must be " + range + ".",
                    impact, "Set \"" + field + "\" to a number " + range + ".");
                return null;
            }
            return v;
        }

        internal bool OptionalBool(JObject obj, string field, bool fallback)
        {
            JToken t = obj[field];
            if (t == null || t.Type == JTokenType.Null)
                return fallback;
            // A wrong kind is reported, but the fallback is still returned instead of null.
            if (t.Type != JTokenType.Boolean)
            {
                WrongType(t, field, "true or false, written without quotes", "\"" + field + "\": " + (fallback ? "true" : "false"));
                return fallback;
            }
            return (bool)t;
        }

        // ---------------------------------------------------------------
        // S1-006 -- fixed choices
        // ---------------------------------------------------------------

        internal string Enum(JObject obj, string field, IReadOnlyList<string> allowed, string fallback,
            bool required, string impact, string what)
        {
            JToken t = obj[field];
            if (t == null || t.Type == JTokenType.Null)
            {
                // A missing required choice is reported, yet the fallback is still returned, so
                // callers get a usable value either way.
                if (required)
                    Missing(obj, field, what);
                return fallback;
            }
            // An invalid value is reported by EnumValue and replaced by the fallback.
            return EnumValue(t, field, allowed, impact) ?? fallback;
        }

        internal string EnumValue(JToken t, string field, IReadOnlyList<string> allowed, string impact)
        {
            // allowed must hold at least one entry: allowed[0] is used in the wrong-kind example
            // and as the last-resort fix.
            string choices = string.Join(", ", allowed);
            if (t.Type != JTokenType.String)
            {
                WrongType(t, field, "one of the words " + choices + ", in double quotes",
                    "\"" + field + "\": \"" + allowed[0] + "\"");
                return null;
            }
            string v = Str(t);
            // Ordinal matching makes choices case-sensitive.
            if (allowed.Contains(v, StringComparer.Ordinal))
                return v;
            string near = Suggest.Nearest(v, allowed);
            // A value that differs from a choice only in case is told that its spelling is right
            // and the case is not.
            string sameWord = allowed.FirstOrDefault(a => string.Equals(a, v, StringComparison.OrdinalIgnoreCase));
            // A case-only mismatch wins over a spelling guess: with choices Day, Night and the
            // value "day", the message says choices are case-sensitive and the fix is "\"f\":
            // \"Day\""; with no near match the fix falls back to allowed[0].
            Add("VE_S1-006", t,
                "\"" + Clip(v) + "\" is not a choice for \"" + field + "\". The choices are: " + choices + "." +
                    (sameWord != null
                        ? " Choices are case-sensitive."
                        : near == null ? string.Empty : " Did you mean \"" + near + "\"?"),
                impact, "Set \"" + field + "\": \"" + (sameWord ?? near ?? allowed[0]) + "\".",
                sameWord ?? near);
            return null;
        }

        // ---------------------------------------------------------------
        // S1-004 / S1-009 -- ids and references
        // ---------------------------------------------------------------

        /// <summary>
        /// A reference to content of the given kind. It is not checked against the content lists here.
        /// </summary>
        internal AliveId? Ref(JToken t, string field, AliveIdKind kind, string impact, JObject requiredIn = null, string purpose = null)
        {
            // The kind token is used both in messages and in the example and suggested ids.
            string noun = AliveId.KindToken(kind);
            if (t == null || t.Type == JTokenType.Null)
            {
                // Only a caller that names the parent gets a missing-field diagnostic; list
                // entries pass none.
                if (requiredIn != null)
                    Missing(requiredIn, field, purpose ?? "which " + noun + " this points at");
                return null;
            }
            if (t.Type != JTokenType.String)
            {
                WrongType(t, field, "an id in double quotes", "\"" + field + "\": \"alive:" + noun + "/example\"");
                return null;
            }
            string s = Str(t);
            AliveId id;
            string why;
            // TryParse supplies the reason text, which is quoted in the message after the colon.
            if (!AliveId.TryParse(s, out id, out why))
            {
                // When the text can be turned into a valid id of the expected kind, that exact id
                // is offered as the fix and as the suggestion.
                string suggested = SuggestId(s, kind);
                Add("VE_S1-004", t, "\"" + field + "\" is not a usable id: " + why, impact,
                    suggested != null
                        ? "Write it as \"" + suggested + "\", exactly as it appears in the \"id\" of the " + noun + " you mean."
                        : "Write the id exactly as it appears in the \"id\" of the " + noun + " you mean, " +
                          "for example \"alive:" + noun + "/example\".",
                    suggested);
                return null;
            }
            // An id of another kind is refused, and the fix reuses its name under the expected
            // kind, as in "alive:<expected>/rope" for a value that named rope under another kind.
            if (id.Kind != kind)
            {
                Add("VE_S1-004", t,
                    "\"" + field + "\" must name " + A(noun) + " (alive:" + noun + "/...), but \"" + s +
                    "\" names " + A(AliveId.KindToken(id.Kind)) + ".",
                    impact,
                    "Point \"" + field + "\" at " + A(noun) + ", for example \"alive:" + noun + "/" + id.Name +
                    "\" if that is the one you meant.");
                return null;
            }
            return id;
        }

        /// <summary>
        /// A list of references. Duplicates are reported: a list that names the same entry twice
        /// does not break anything, but the admin almost certainly did not mean it.
        /// </summary>
        internal List<AliveId> RefList(JObject obj, string field, AliveIdKind kind, int max, string impact)
        {
            // Always returns a list, never null; it is empty when the field is absent or when the
            // list as a whole is refused.
            List<AliveId> refs = new List<AliveId>();
            JToken t = obj[field];
            if (t == null || t.Type == JTokenType.Null)
                return refs;

            string noun = AliveId.KindToken(kind);
            JArray array = t as JArray;
            if (array == null)
            {
                WrongType(t, field, "a list of ids in square brackets", "\"" + field + "\": [\"alive:" + noun + "/example\"]");
                return refs;
            }
            // A list over the limit is refused whole, and none of its entries are read or
            // reported.
            if (array.Count > max)
            {
                Add("VE_S1-003", t,
                    string.Format(CultureInfo.InvariantCulture, "\"{0}\" lists {1} entries. The maximum is {2}.",
                        field, array.Count, max),
                    impact,
                    string.Format(CultureInfo.InvariantCulture, "Keep at most {0} entries in \"{1}\".", max, field));
                return refs;
            }
            foreach (JToken item in array)
            {
                // No parent is passed, so a null entry is skipped with no diagnostic, while other
                // bad entries are reported by Ref and skipped.
                AliveId? id = Ref(item, field, kind, impact);
                if (id == null)
                    continue;
                // The first occurrence is kept and each later repeat gets its own diagnostic;
                // List.Contains uses AliveId's own equality.
                if (refs.Contains(id.Value))
                {
                    Add("VE_S1-009", item,
                        "\"" + field + "\" lists \"" + id.Value + "\" twice.",
                        "Nothing breaks, but the list says less than it looks like it says, which hides mistakes.",
                        "Remove the second \"" + id.Value + "\" from \"" + field + "\".");
                    continue;
                }
                refs.Add(id.Value);
            }
            return refs;
        }

        /// <summary>
        /// Turns "My Quest!" into a valid id so the diagnostic can offer the exact token to type.
        /// Lower-cases, keeps letters, digits and hyphens, turns spaces, dots and underscores into
        /// a single underscore, and never leaves a leading or trailing one.
        /// </summary>
        internal static string SuggestId(string s, AliveIdKind kind)
        {
            string part = s;
            // Only the text after the last '/' is used, so the written kind is dropped and the
            // kind argument decides; text with no '/' that starts with "alive:" returns null.
            int cut = s.LastIndexOf('/');
            if (cut >= 0)
            {
                part = s.Substring(cut + 1);
            }
            else if (s.StartsWith("alive:", StringComparison.OrdinalIgnoreCase))
            {
                // A head with no name after it, e.g. "alive:item".
                return null;
            }

            System.Text.StringBuilder b = new System.Text.StringBuilder();
            string t = part.Trim();
            // For "My Quest!": M and y are kept as "my", the space becomes "_", "quest" is kept
            // and "!" is dropped, giving "my_quest"; letters outside a to z, such as accented
            // ones, are dropped too.
            foreach (char ch in t)
            {
                char c = char.ToLowerInvariant(ch);
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
                {
                    b.Append(c);
                    continue;
                }
                if (c == '_' || c == ' ' || c == '.')
                {
                    // An underscore is only added after some kept character that is not already an
                    // underscore, so runs like "a . b" collapse to "a_b" and a leading one never
                    // appears.
                    if (b.Length > 0 && b[b.Length - 1] != '_')
                        b.Append('_');
                }
            }
            // Removes a trailing underscore left by a final space, dot or underscore, as in
            // "quest." to "quest".
            string name = b.ToString().Trim('_');
            // The name is capped at 64 characters, and the cut can end on an underscore, so it is
            // trimmed again.
            if (name.Length > 64)
                name = name.Substring(0, 64).TrimEnd('_');

            string id = "alive:" + AliveId.KindToken(kind) + "/" + name;
            AliveId parsed;
            string why;
            // The built id is checked with AliveId.TryParse, so a suggestion is always an id that
            // parses; otherwise null is returned and no suggestion is offered.
            return AliveId.TryParse(id, out parsed, out why) ? id : null;
        }

        // ---------------------------------------------------------------
        // Small structural reads
        // ---------------------------------------------------------------

        internal SemVer RequiredSemVer(JObject obj, string field, string impact)
        {
            JToken t = obj[field];
            // An explicit null is not missing; ParseSemVer reports it as not a version number.
            if (t == null)
            {
                Missing(obj, field, "a version number");
                return null;
            }
            return ParseSemVer(t, field, impact);
        }

        internal SemVer OptionalSemVer(JObject obj, string field, string impact)
        {
            JToken t = obj[field];
            if (t == null || t.Type == JTokenType.Null)
                return null;
            return ParseSemVer(t, field, impact);
        }

        private SemVer ParseSemVer(JToken t, string field, string impact)
        {
            // Only a string is tried; anything else is shown in its JSON form, so the number 1.2
            // appears as 1.2 in the message.
            string text = t.Type == JTokenType.String ? Str(t) : t.ToString(Formatting.None);
            SemVer v;
            if (t.Type == JTokenType.String && SemVer.TryParse(text, out v))
                return v;
            Add("VE_S1-002", t,
                "\"" + field + "\" is " + text + ", which is not a version number in the form major.minor.patch.",
                impact, "Write it as text with three numbers, for example \"" + field + "\": \"1.0.0\".");
            return null;
        }

        internal JObject OptionalObject(JObject obj, string field, string example)
        {
            JToken t = obj[field];
            if (t == null || t.Type == JTokenType.Null)
                return null;
            JObject o = t as JObject;
            if (o != null)
                return o;
            // A wrong kind is reported and null returned, the same result as an absent object.
            WrongType(t, field, "an object in curly braces", example);
            return null;
        }

        internal JArray Array(JObject obj, string field, int min, int max, bool required, string purpose,
            string example, string impact)
        {
            JToken t = obj[field];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required)
                    Missing(obj, field, purpose);
                // An absent array returns null as well, so a null result does not tell callers
                // whether the field was absent or refused.
                return null;
            }
            JArray a = t as JArray;
            if (a == null)
            {
                WrongType(t, field, "a list in square brackets", example);
                return null;
            }
            // With min 1 and max 4, an empty list gives "has 0 entries, but it must have 1 to 4"
            // and the fix "Add at least 1 entry"; with min equal to max only that one count is
            // named.
            if (a.Count < min || a.Count > max)
            {
                Add("VE_S1-003", t,
                    string.Format(CultureInfo.InvariantCulture, "\"{0}\" has {1} {2}, but it must have {3}.",
                        field, a.Count, a.Count == 1 ? "entry" : "entries",
                        min == max ? min.ToString(CultureInfo.InvariantCulture) : min + " to " + max),
                    impact,
                    a.Count < min
                        ? string.Format(CultureInfo.InvariantCulture, "Add at least {0} {1} to \"{2}\".",
                            min, min == 1 ? "entry" : "entries", field)
                        : string.Format(CultureInfo.InvariantCulture, "Keep at most {0} entries in \"{1}\".", max, field));
                return null;
            }
            return a;
        }

        internal void WrongType(JToken t, string field, string expected, string example)
        {
            // Every wrong-kind diagnostic shares the constructor's failImpact text.
            Add("VE_S1-002", t,
                "\"" + field + "\" must be " + expected + ", but the file has " + Describe(t) + ".",
                _failImpact, "Write it like this: " + example + ".");
        }

        internal void Missing(JObject obj, string field, string purpose)
        {
            // The diagnostic is placed on the parent object, taking its line, while the pointer
            // names the child path where the field belongs.
            Add("VE_S1-001", obj,
                "The " + Noun + " is missing the required field \"" + field + "\".",
                "ALIVE needs " + purpose + " to load this " + Noun + ", so " + _missingTail + ".",
                "Add \"" + field + "\" to " + FileLabel + ".",
                pointer: JsonPointer.Child(JsonPointer.For(obj), field));
        }

        private string FileLabel
        {
            get
            {
                // Only '/' is treated as a separator; a path with no '/' is used whole.
                int cut = File.LastIndexOf('/');
                return cut < 0 ? File : File.Substring(cut + 1);
            }
        }

        /// <summary>
        /// Gives "an" for a noun starting with a vowel or with "npc", otherwise "a"; noun must be
        /// non-empty because noun[0] is read.
        /// </summary>
        internal static string A(string noun) { return ("aeiou".IndexOf(char.ToLowerInvariant(noun[0])) >= 0 || noun.StartsWith("npc", StringComparison.OrdinalIgnoreCase) ? "an " : "a ") + noun; }

        /// <summary>
        /// Never returns null, so callers can take Length and call string methods on the result
        /// straight away.
        /// </summary>
        internal static string Str(JToken t) { return (string)t ?? string.Empty; }

        internal static string Clip(string s)
        {
            // 61 characters plus "..." make 64, so a clipped value never exceeds 64 characters.
            return s.Length > 64 ? s.Substring(0, 61) + "..." : s;
        }

        internal static string DidYouMean(string value, IEnumerable<string> known)
        {
            // The result starts with a space, or is empty, so it can be appended directly to a
            // message sentence.
            string near = Suggest.Nearest(value, known);
            return near == null ? string.Empty : " Did you mean \"" + near + "\"?";
        }

        private static bool TryLong(JToken t, out long v)
        {
            // Only a JValue holding a boxed long counts; Newtonsoft stores integers that fit in a
            // long this way.
            JValue j = t as JValue;
            if (j != null && j.Value is long)
            {
                v = (long)j.Value;
                return true;
            }
            v = 0L;
            return false;
        }

        internal static string Describe(JToken t)
        {
            // The wording completes "but the file has ..." in WrongType and other messages, and
            // strings are clipped so a long value cannot flood the message.
            switch (t.Type)
            {
                case JTokenType.String: return "the text \"" + Clip(Str(t)) + "\"";
                case JTokenType.Integer:
                case JTokenType.Float: return "the number " + t.ToString(Formatting.None);
                // Booleans are written bare, as they appear in JSON, not quoted.
                case JTokenType.Boolean: return (bool)t ? "true" : "false";
                case JTokenType.Array: return "a list";
                case JTokenType.Object: return "an object";
                case JTokenType.Null: return "null";
                default: return "a value of the wrong kind";
            }
        }
    }
}
