/*
 * Holds one validation finding. The constructor rejects null identifiers and blank sentences and
 * takes the severity from RuleCatalog by the code, not from the caller. ToString lays the finding
 * out over several lines for text output.
 */
using System;
using System.Globalization;
using System.Text;

namespace ALIVE.Core.Content.Validation
{
    /// <summary>One problem found in a content file: where it is, what is wrong, what the player
    /// will experience, and how to fix it.</summary>
    public sealed class Diagnostic
    {
        public Diagnostic(string code, string pack, string file, string jsonPointer, string message, string playerImpact, string fix,
                          int? line = null, int? column = null, string suggestion = null)
        {
            Code = code ?? throw new ArgumentNullException(nameof(code));
            // Severity is not a parameter, so every diagnostic built with the same code gets the
            // severity that RuleCatalog.Get gives that code.
            Severity = RuleCatalog.Get(code).Severity;
            Pack = pack ?? throw new ArgumentNullException(nameof(pack));
            File = file ?? throw new ArgumentNullException(nameof(file));
            JsonPointer = jsonPointer ?? throw new ArgumentNullException(nameof(jsonPointer));
            // Message, impact and fix must each hold some text; an empty or whitespace-only string
            // throws ArgumentException naming that parameter.
            Message = RequireSentence(message, nameof(message));
            PlayerImpact = RequireSentence(playerImpact, nameof(playerImpact));
            Fix = RequireSentence(fix, nameof(fix));
            // Line, column and suggestion are optional and are stored exactly as given, null
            // included.
            Line = line;
            Column = column;
            Suggestion = suggestion;
        }

        public string Code { get; }
        public Severity Severity { get; }
        public string Pack { get; }
        public string File { get; }
        public string JsonPointer { get; }
        public string Message { get; }
        public string PlayerImpact { get; }
        public string Fix { get; }
        public int? Line { get; }
        public int? Column { get; }
        public string Suggestion { get; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // This produces a header such as "[VE_S1-006] core/npcs/guard.json#/kind".
            sb.Append('[').Append(Code).Append("] ").Append(Pack).Append('/').Append(File).Append('#').Append(JsonPointer);
            if (Line.HasValue)
                sb.Append(string.Format(CultureInfo.InvariantCulture, " (line {0}, col {1})", Line.Value, Column.GetValueOrDefault()));
            // The parts are joined with '\n' on every platform, each indented two spaces;
            // Suggestion is never printed here.
            sb.Append('\n').Append("  ").Append(Message);
            sb.Append('\n').Append("  Player impact: ").Append(PlayerImpact);
            sb.Append('\n').Append("  Fix: ").Append(Fix);
            return sb.ToString();
        }

        private static string RequireSentence(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Every diagnostic must say what is wrong, what the player will experience and how to fix it (doc 03 §5.3).", name);
            return value;
        }
    }
}
