/*
 * Turns a load result's diagnostics into a JSON array for display, one object per diagnostic,
 * ordered errors first, then by pack, file and line. For each diagnostic it looks for a definition
 * from the same pack and file, first among published and then among quarantined definitions. When
 * none matches, it falls back to the raw file in the content folder for the id and kind. Raw files
 * are parsed at most once per Describe call through a per-call cache. Card maps a JSON pointer to
 * a dialogue node, quest objective or ending label. FilesThatDidNotLoad counts distinct
 * error-bearing JSON files, other than pack.json, that produced no definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Validation;

namespace ALIVE.Server.Content
{
    public static class ContentProblems
    {
        /// <summary>
        /// Values for each entry's "state". It stays empty when the diagnostic names no file and no
        /// definition matched.
        /// </summary>
        public const string Loaded = "loaded";
        public const string HeldBack = "held back";
        public const string DidNotLoad = "did not load";

        public static JArray Describe(PackLoadResult current, string contentRoot)
        {
            var list = new JArray();
            if (current == null) return list;

            // Keyed "pack/file". Failed reads are cached as null too, so a bad file is attempted
            // once per call.
            var cache = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (var diag in current.Report.Diagnostics.OrderBy(d => d.Severity == Severity.Error ? 0 : 1).ThenBy(d => d.Pack, StringComparer.Ordinal).ThenBy(d => d.File, StringComparer.Ordinal).ThenBy(d => d.Line ?? 0))
            {
                var definition = DefinitionOf(current, diag.Pack, diag.File, out var state);
                // The raw file is read only when no definition matched. Otherwise tree stays null
                // and the id and kind come from the definition.
                var tree = definition == null ? Raw(cache, contentRoot, diag.Pack, diag.File) : null;
                string id = definition != null ? definition.Id.ToString() : null;
                if (id == null) id = Text(tree, "id");
                var kind = definition != null ? AliveId.KindToken(definition.Id.Kind) : Text(tree, "kind");
                // Overrides the empty state from DefinitionOf whenever the diagnostic names a file
                // that matched nothing.
                if (definition == null && diag.File.Length > 0) state = DidNotLoad;

                // The card tree comes from the matched definition's own Pack and File. That can
                // differ from the diagnostic's folder when the match was made by pack id.
                list.Add(new JObject
                {
                    ["severity"] = diag.Severity == Severity.Error ? "error" : "warning",
                    ["code"] = diag.Code,
                    ["folder"] = diag.Pack,
                    ["file"] = diag.File,
                    ["pointer"] = diag.JsonPointer,
                    ["line"] = diag.Line,
                    ["column"] = diag.Column,
                    ["id"] = id,
                    ["kind"] = kind,
                    ["card"] = Card(kind, diag.JsonPointer, definition == null ? tree : FileTree(cache, contentRoot, definition)),
                    ["state"] = state,
                    ["message"] = diag.Message,
                    ["impact"] = diag.PlayerImpact,
                    ["fix"] = diag.Fix,
                });
            }
            return list;
        }

        /// <summary>
        /// For example, errors in quests/a.json (twice) and dialogue/b.json, where only b produced
        /// a definition, give 1.
        /// </summary>
        public static int FilesThatDidNotLoad(PackLoadResult current)
        {
            if (current == null) return 0;
            return current.Report.Diagnostics
                .Where(d => d.Severity == Severity.Error && d.File.Length > 0 && d.File.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !string.Equals(d.File, "pack.json", StringComparison.OrdinalIgnoreCase))
                .Select(d => (d.Pack, d.File))
                .Distinct()
                .Count(f => DefinitionOf(current, f.Pack, f.File, out _) == null);
        }

        /// <summary>
        /// "/nodes/3/text" splits into nodes, 3 and text. IdAt reads the string field of element 3
        /// of the named array.
        /// </summary>
        public static string Card(string kind, string at, JObject tree)
        {
            var parts = (at ?? string.Empty).Split(Slash, StringSplitOptions.RemoveEmptyEntries);
            string IdAt(string list, string field)
            {
                // Returns empty for a missing or non-numeric index, an out-of-range index, a null
                // tree or a non-string field.
                if (parts.Length < 2 || !int.TryParse(parts[1], out var n)) return string.Empty;
                var arr = tree?[list] as JArray;
                if (arr == null || n < 0 || n >= arr.Count) return string.Empty;
                var value = arr[n]?[field] as JValue;
                return value != null && value.Type == JTokenType.String ? (string)value ?? string.Empty : string.Empty;
            }

            // Dialogue pointers into openings map to "@start" and pointers into nodes map to the
            // node's id. Anything else gets null.
            if (kind == "dialogue")
            {
                if (parts.Length > 0 && parts[0] == "openings") return "@start";
                if (parts.Length > 0 && parts[0] == "nodes")
                {
                    var id = IdAt("nodes", "node_id");
                    return id.Length > 0 ? id : null;
                }
                return null;
            }
            // Objectives/2 gives that objective's id, and endings/0 with ending_id "good" gives
            // "@end:good". Everything else, including unresolvable indices, falls back to
            // "@start".
            if (kind == "quest")
            {
                if (parts.Length > 0 && parts[0] == "objectives")
                {
                    var id = IdAt("objectives", "objective_id");
                    if (id.Length > 0) return id;
                }
                if (parts.Length > 0 && parts[0] == "endings")
                {
                    var id = IdAt("endings", "ending_id");
                    if (id.Length > 0) return "@end:" + id;
                }
                return "@start";
            }
            return null;
        }

        private static LoadedDefinition DefinitionOf(PackLoadResult current, string pack, string file, out string state)
        {
            // A pack matches by folder name or pack id, and files compare ordinally. Published
            // definitions win over quarantined ones, and only the first match is used.
            var published = current.Published.Values.FirstOrDefault(d => (string.Equals(d.Pack, pack, StringComparison.Ordinal) || string.Equals(d.PackId, pack, StringComparison.Ordinal)) && string.Equals(d.File, file, StringComparison.Ordinal));
            if (published != null) { state = Loaded; return published; }
            var held = current.Quarantined.FirstOrDefault(d => (string.Equals(d.Pack, pack, StringComparison.Ordinal) || string.Equals(d.PackId, pack, StringComparison.Ordinal)) && string.Equals(d.File, file, StringComparison.Ordinal));
            state = held == null ? string.Empty : HeldBack;
            return held;
        }

        private static JObject FileTree(Dictionary<string, JObject> cache, string root, LoadedDefinition def)
        {
            return Raw(cache, root, def.Pack, def.File);
        }

        /// <summary>
        /// Reads and parses pack/file under the content root and caches the parsed object, or null,
        /// for the rest of the call.
        /// </summary>
        private static JObject Raw(Dictionary<string, JObject> cache, string root, string pack, string file)
        {
            var key = pack + "/" + file;
            if (cache.TryGetValue(key, out var cached)) return cached;
            JObject value = null;
            try
            {
                // A path that resolves outside root plus separator, for example through "..", is
                // not read. Empty pack or file names are not read either.
                var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, pack, file));
                var prefix = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                if (pack.Length > 0 && file.Length > 0 && full.StartsWith(prefix, StringComparison.Ordinal) && System.IO.File.Exists(full))
                    value = JObject.Parse(System.IO.File.ReadAllText(full, System.Text.Encoding.UTF8));
            }
            catch (Exception error) when (error is Newtonsoft.Json.JsonException || error is System.IO.IOException || error is UnauthorizedAccessException || error is ArgumentException || error is NotSupportedException)
            {
                // Bad path characters, unsupported paths, I/O failures and invalid JSON all leave
                // a null tree.
                value = null;
            }
            cache[key] = value;
            return value;
        }

        /// <summary>
        /// Unlike the drafts helper, this accepts a null object, which happens when the raw file
        /// could not be read.
        /// </summary>
        private static string Text(JObject o, string name)
        {
            var value = o?[name] as JValue;
            return value != null && value.Type == JTokenType.String ? (string)value ?? string.Empty : string.Empty;
        }

        private static readonly char[] Slash = { '/' };
    }
}
