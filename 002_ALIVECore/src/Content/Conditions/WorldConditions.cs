using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Conditions
{
    /// <summary>
    /// Reads a condition that belongs to the world rather than to a content file, and hands back
    /// its errors as plain messages.
    /// </summary>
    public static class WorldConditions
    {
        /// <summary>
        /// Reads the condition in `token`. No token (or null) is no condition and no errors; a
        /// condition with any error comes back as null, with the messages in `errors`.
        /// </summary>
        public static Condition Read(JToken token, string what, out IReadOnlyList<string> errors)
        {
            // A missing token and an explicit JSON null both mean no condition, and neither is an
            // error.
            if (token == null || token.Type == JTokenType.Null)
            {
                // An empty list rather than null, so callers can always check errors.Count.
                errors = new List<string>();
                return null;
            }

            ValidationReport report = new ValidationReport();
            FieldReader reader = new FieldReader("world", what ?? "the condition", "condition", report, "it would not be checked", "It would not be saved.");
            // Messages name the field as "conditions", whatever the caller's own field is called.
            Condition condition = ConditionReader.ReadToken(reader, token, "conditions", "It would not be saved.");
            // Only errors are passed on. Diagnostics of any other severity are dropped and do not
            // block the condition.
            errors = report.Diagnostics
                .Where(d => d.Severity == Severity.Error)
                .Select(d => d.Message)
                .ToList();
            // Any error discards the condition, even if the reader still built one.
            return errors.Count != 0 ? null : condition;
        }
    }
}
