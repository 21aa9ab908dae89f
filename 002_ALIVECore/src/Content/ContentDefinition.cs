using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content
{
    /// <summary>Something a content file defines. The envelope is every field that means the same
    /// thing in every file — id, versions, and the words shown about it — so a tool can list an NPC,
    /// a shop and a quest without knowing which kind it is holding.</summary>
    public abstract class ContentDefinition
    {
        protected ContentDefinition(ContentEnvelope envelope) { Envelope = envelope; }

        public ContentEnvelope Envelope { get; }

        /// <summary>
        /// Envelope must not be null; Id reads through it.
        /// </summary>
        public AliveId Id { get { return Envelope.Id; } }
    }

    /// <summary>The fields every content file has, whatever its kind.</summary>
    public sealed class ContentEnvelope
    {
        /// <summary>The folder may be left off; it is then the top ("").</summary>
        internal ContentEnvelope(AliveId id, int schemaVersion, int contentVersion, string displayName,
                                 bool enabled, System.Collections.Generic.IReadOnlyList<string> tags,
                                 string notes, bool allowOverride,
                                 System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, string>> localization,
                                 string folder = "")
        {
            // A null folder is the top too.
            Folder = folder ?? string.Empty;
            Id = id; SchemaVersion = schemaVersion; ContentVersion = contentVersion; DisplayName = displayName;
            Enabled = enabled; Tags = tags; Notes = notes; AllowOverride = allowOverride; Localization = localization;
        }

        public AliveId Id { get; }
        public int SchemaVersion { get; }
        public int ContentVersion { get; }
        public string DisplayName { get; }
        public bool Enabled { get; }
        public System.Collections.Generic.IReadOnlyList<string> Tags { get; }
        public string Notes { get; }
        public bool AllowOverride { get; }

        /// <summary>Where the file sits among the profile's own folders, as a slash-separated path
        /// ("" for the top).</summary>
        public string Folder { get; }

        /// <summary>Translated texts, keyed by locale, then by the key of the text.</summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, string>> Localization { get; }
    }

    /// <summary>The rules for folder names: at most <see cref="MaxName"/> characters a name, and at
    /// most <see cref="MaxDepth"/> levels.</summary>
    public static class FolderNames
    {
        public const int MaxName = 48;
        /// <summary>
        /// Two names of MaxName and the slash between: 48 + 1 + 48 = 97.
        /// </summary>
        public const int MaxText = 97;
        /// <summary>
        /// "a/b" is kept; "a/b/c" is refused.
        /// </summary>
        public const int MaxDepth = 2;

        /// <summary>Tidies what the staff typed under "Folder" into the form the profile keeps, or says
        /// why it will not keep it.</summary>
        public static bool TryNormalize(string text, out string folder, out string why)
        {
            folder = string.Empty;
            why = string.Empty;
            // Null, empty or blank text is the top and always accepted.
            string typed = (text ?? string.Empty).Trim();
            if (typed.Length == 0) return true;
            // Each part is trimmed, so " a / b " is kept as "a/b".
            string[] parts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(typed.Split('/'), (string p) => p.Trim()));
            if (parts.Length > MaxDepth)
            {
                why = "folders go one level inside another at most";
                return false;
            }
            foreach (string part in parts)
            {
                // Refuses "a//b", "/a" and "a/".
                if (part.Length == 0) { why = "a folder needs a name on each side of the '/'"; return false; }
                if (part.Length > MaxName) { why = "a folder's name is at most " + MaxName.ToString() + " characters"; return false; }
                // Control characters include tabs and line breaks.
                if (System.Linq.Enumerable.Any(part, char.IsControl)) { why = "a folder's name cannot hold line breaks or tabs"; return false; }
            }
            folder = string.Join("/", parts);
            return true;
        }

        /// <summary>The folder a folder sits in, or nothing when it sits at the top.</summary>
        public static string Parent(string folder)
        {
            // Only the first slash matters, which with two levels at most is the parent: "a/b"
            // gives "a", "a" gives "".
            int slash = (folder ?? string.Empty).IndexOf('/');
            return slash < 0 ? string.Empty : folder.Substring(0, slash);
        }

        /// <summary>True when <paramref name="folder"/> is the folder <paramref name="outer"/> is, or
        /// sits in it; never true for an empty <paramref name="outer"/>.</summary>
        public static bool IsIn(string folder, string outer)
        {
            // outer must not be null. The trailing "/" keeps "ab" from counting as inside "a".
            return outer.Length > 0 && (string.Equals(folder, outer, System.StringComparison.Ordinal)
                || (folder ?? string.Empty).StartsWith(outer + "/", System.StringComparison.Ordinal));
        }
    }
}
