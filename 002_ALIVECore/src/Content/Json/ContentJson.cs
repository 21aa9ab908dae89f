/*
 * Turns one pack file's text into the single JObject it must hold, or reports why it cannot and
 * returns null. Parse checks the size, then reads with a depth cap, no date conversion, line info
 * kept and duplicate field names treated as errors. It then looks at what follows the value and
 * requires the value to be an object. On each path that returns null, exactly one Diagnostic is
 * added to the caller's report first. Json.NET reader errors are caught and matched by their
 * message text, and Translate maps them to author wording with the error's line and column.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Json
{
    /// <summary>
    /// UTF-8/JSON acceptance rules for pack content. JSON only, UTF-8 only in v1, so the
    /// author's file means the same thing everywhere. Nothing here is guessed at: a missing
    /// quote or a stray character becomes one diagnostic with the author's own line and column.
    /// </summary>
    internal static class ContentJson
    {
        // What one file may weigh. Every real file is a few kilobytes; this is only a ceiling
        // against a mistake, not a budget an author could plausibly reach.
        internal const int MaxFileBytes = 1048576;
        /// <summary>
        /// Going past this depth makes the reader throw. Translate recognises that exception by the
        /// word MaxDepth in its message.
        /// </summary>
        internal const int MaxDepth = 32;

        /// <summary>
        /// The file's single top-level object, or null with the reason already reported.
        /// </summary>
        internal static JObject Parse(string text, string pack, string file, ValidationReport report)
        {
            // A null text throws instead of becoming a diagnostic.
            if (text == null) throw new ArgumentNullException(nameof(text));

            // This counts the UTF-8 size of the decoded text. A file of 1,048,577 bytes is
            // rejected, while exactly 1,048,576 passes.
            int bytes = Encoding.UTF8.GetByteCount(text);
            if (bytes > MaxFileBytes)
            {
                report.Add(new Diagnostic("VE_S1-008", pack, file, string.Empty,
                    string.Format(CultureInfo.InvariantCulture,
                        "This file is {0:N0} bytes. A content file can be at most {1:N0} bytes.",
                        bytes, MaxFileBytes),
                    "The file would not load, so everything defined in it would be missing from the world.",
                    "Split it into several smaller files; a pack can have as many files as it likes."));
                return null;
            }

            try
            {
                using (var reader = new StringReader(text))
                using (var json = new JsonTextReader(reader))
                {
                    // The cap is set on the reader before ReadFrom, so deep nesting fails during
                    // the read instead of after a tree is built.
                    json.MaxDepth = MaxDepth;
                    // Date-like strings stay plain strings, so later checks see exactly the text
                    // the author wrote.
                    json.DateParseHandling = DateParseHandling.None;
                    // Non-integer numbers arrive as double rather than decimal.
                    json.FloatParseHandling = FloatParseHandling.Double;

                    // Line info is loaded so tokens can report positions later. Duplicate names
                    // throw instead of one value silently replacing the other. Comments are
                    // skipped.
                    var settings = new JsonLoadSettings
                    {
                        LineInfoHandling = LineInfoHandling.Load,
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                        CommentHandling = CommentHandling.Ignore,
                    };
                    // This reads one complete value of any type; the object check comes only after
                    // the trailing-text check.
                    var token = JToken.ReadFrom(json, settings);

                    // Whitespace or a comment may follow the object; nothing else.
                    if (json.Read() && json.TokenType != JsonToken.Comment)
                    {
                        // The position reported is the reader's current one, at the extra token.
                        report.Add(NotJson(pack, file, json.LineNumber, json.LinePosition,
                            "There is more text after the end of the JSON object.",
                            "Delete everything after the final closing brace }. A content file holds exactly one { ... } object."));
                        return null;
                    }

                    // Anything else, such as [1, 2] or a bare string, gets the VE_S1-002 report
                    // below, worded by Describe.
                    var obj = token as JObject;
                    if (obj != null) return obj;

                    report.Add(new Diagnostic("VE_S1-002", pack, file, string.Empty,
                        "The file must contain a single JSON object in curly braces { ... }, but it contains " + Describe(token) + ".",
                        "Nothing in this file would load.",
                        "Wrap the content in { and }, with fields written as \"name\": value."));
                    return null;
                }
            }
            catch (JsonReaderException ex)
            {
                // A duplicate field arrives as a reader exception. It is told apart from syntax
                // errors only by this message text, and it gets its own code.
                if (ex.Message.IndexOf("already exists in the current JSON object", StringComparison.Ordinal) >= 0)
                {
                    // The wording falls back to "a field" when the message holds no quoted name.
                    string name = QuotedName(ex.Message) ?? "a field";
                    report.Add(new Diagnostic("VE_S1-009", pack, file, string.Empty,
                        "The field " + name + " appears twice in the same object.",
                        "Only one of the two values would take effect, and nothing would tell you which - the kind of setting that looks right in the file and does nothing in the game.",
                        "Delete one of the two " + name + " lines, keeping the value you mean.",
                        ex.LineNumber, ex.LinePosition));
                    return null;
                }
                // Every other reader error becomes one VE_S1-011 diagnostic.
                report.Add(Translate(ex, pack, file));
                return null;
            }
        }

        /// <summary>
        /// Json.NET's messages for the mistakes authors actually make, turned into ones an
        /// author can act on.
        /// </summary>
        private static Diagnostic Translate(JsonReaderException ex, string pack, string file)
        {
            string message = ex.Message;

            string what; string fix;
            // The checks run in order and the first phrase found wins, so a message containing two
            // phrases gets the earlier wording. This first branch matches the text of the
            // trailing-text check in Parse.
            if (message.IndexOf("Additional text encountered", StringComparison.Ordinal) >= 0)
            {
                what = "There is more text after the end of the JSON object.";
                fix = "Delete everything after the final closing brace }. A content file holds exactly one { ... } object.";
            }
            else if (message.IndexOf("MaxDepth", StringComparison.Ordinal) >= 0)
            {
                what = string.Format(CultureInfo.InvariantCulture, "The file is nested more than {0} levels deep.", MaxDepth);
                fix = "Flatten the structure. No ALIVE content needs that much nesting; this usually means a bracket was never closed.";
            }
            else if (message.IndexOf("Unterminated string", StringComparison.Ordinal) >= 0)
            {
                what = "A piece of text in quotes is never closed.";
                fix = "Find the text that starts near here and add the closing double quote \" at its end.";
            }
            else if (message.IndexOf("Unexpected end", StringComparison.Ordinal) >= 0)
            {
                what = "The file ends before every { or [ has been closed.";
                fix = "Add the missing } or ] at the end of the file. Count the opening and closing brackets; they must match.";
            }
            else if (message.IndexOf("Invalid property identifier character", StringComparison.Ordinal) >= 0)
            {
                what = "A field name is not in double quotes, or there is a comma after the last field in an object.";
                fix = "Write field names in double quotes, like \"display_name\", and remove any comma directly before a closing }.";
            }
            else if (message.IndexOf("After parsing a value an unexpected character was encountered", StringComparison.Ordinal) >= 0)
            {
                what = "Two values sit next to each other with no comma between them.";
                fix = "Add a comma , at the end of the line before this one.";
            }
            else if (message.IndexOf("Unexpected character encountered while parsing value", StringComparison.Ordinal) >= 0)
            {
                what = "A value is not written the way JSON expects. Text needs double quotes; true, false and numbers do not.";
                fix = "Put text in double quotes, like \"Greta\". Single quotes ' are not allowed in JSON.";
            }
            else
            {
                // Never Json.NET's own message: it names no fix.
                what = "The file stops being valid JSON here.";
                fix = "Check the punctuation just before this point: field names and text in double quotes, a comma between fields, and no comma after the last one.";
            }
            // Line and column come from the exception, which is where the reader stopped and may
            // be just past the actual mistake.
            return NotJson(pack, file, ex.LineNumber, ex.LinePosition, what, fix);
        }

        private static Diagnostic NotJson(string pack, string file, int line, int col, string what, string fix)
        {
            // The trailing-text check and Translate both use this, so every syntax problem carries
            // the same code and consequence text.
            return new Diagnostic("VE_S1-011", pack, file, string.Empty,
                what,
                "The whole file would fail to load, so everything defined in it would be missing from the world.",
                fix, line, col);
        }

        private static string Describe(JToken token)
        {
            // Booleans, and any type not listed, fall to the default wording.
            switch (token.Type)
            {
                case JTokenType.Array: return "a list in square brackets [ ... ]";
                case JTokenType.String: return "a single piece of text";
                case JTokenType.Integer:
                case JTokenType.Float: return "a single number";
                case JTokenType.Null: return "nothing (null)";
                default: return "a single value";
            }
        }

        /// <summary>Json.NET's "Property '&lt;name&gt;' with value '&lt;value&gt;' already exists..."</summary>
        private static string QuotedName(string message)
        {
            // This takes the text between the first two single quotes, so a message containing
            // 'shop' yields "shop", quoted as JSON writes a field name. With fewer than two quotes
            // it returns null.
            int start = message.IndexOf('\'');
            int end = start >= 0 ? message.IndexOf('\'', start + 1) : -1;
            if (start < 0 || end <= start) return null;
            return "\"" + message.Substring(start + 1, end - start - 1) + "\"";
        }
    }
}
