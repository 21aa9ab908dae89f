/*
 * Stores content drafts as indented JSON files under root/kind-token/name.json and reads them back
 * into ContentDraft records. Get and List share one lenient reader that returns null for
 * unreadable or malformed files, so Get reports them like absent files and List skips them. Save
 * and Remove increment a generation counter, which Generation exposes. Save writes a .tmp sibling
 * first and then moves it over the target. Count lists and parses every draft on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ALIVE.Core.Content.Ids;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Content
{
    public sealed class ContentDrafts
    {
        public const int MaxDrafts = 1000;

        private readonly string _root;
        /// <summary>
        /// Save increments this on every call and Remove only when a file existed. Reads go through
        /// Interlocked so the 64-bit value is read whole.
        /// </summary>
        private long _generation;

        public ContentDrafts(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("A drafts folder is required.", nameof(root));
            // The root is resolved once here, so PathOf builds absolute paths from the working
            // directory at construction time.
            _root = Path.GetFullPath(root);
        }

        /// <summary>
        /// Returns null both when no file exists and when the file exists but cannot be read or
        /// parsed.
        /// </summary>
        public ContentDraft Get(AliveId id)
        {
            var path = PathOf(id);
            if (!File.Exists(path)) return null;
            return Read(path, id);
        }

        public IReadOnlyList<ContentDraft> List()
        {
            var list = new List<ContentDraft>();
            if (!Directory.Exists(_root)) return list;

            // Each subfolder name is taken as a kind token, and each file name without .json as
            // the id name.
            foreach (var kind in Directory.GetDirectories(_root))
            {
                var token = Path.GetFileName(kind);
                foreach (var path in Directory.GetFiles(kind, "*.json"))
                {
                    AliveId id;
                    string error;
                    // With folder "quest" and file "intro.json", the id text is
                    // "alive:quest/intro". Files whose names do not parse are skipped.
                    if (!AliveId.TryParse("alive:" + token + "/" + Path.GetFileNameWithoutExtension(path), out id, out error)) continue;
                    var draft = Read(path, id);
                    if (draft != null) list.Add(draft);
                }
            }
            return list;
        }

        /// <summary>
        /// Runs a full List, so it costs as much as reading every draft file.
        /// </summary>
        public int Count { get { return List().Count; } }

        public long Generation { get { return Interlocked.Read(ref _generation); } }

        public void Save(ContentDraft draft)
        {
            if (draft == null) throw new ArgumentNullException(nameof(draft));
            // The counter rises before the write, so it changes even if the write then throws.
            Interlocked.Increment(ref _generation);
            var path = PathOf(draft.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            var root = new JObject
            {
                ["id"] = draft.Id.ToString(),
                ["pack"] = draft.PackId,
                ["base_version"] = draft.BaseVersion,
                ["saved_by"] = draft.SavedBy,
                ["saved_unix_ms"] = draft.SavedUnixMs,
                ["body"] = draft.Body,
            };
            // List's *.json filter does not match a leftover "name.json.tmp". Between Delete and
            // Move the target briefly does not exist.
            var temp = path + ".tmp";
            File.WriteAllText(temp, root.ToString(Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        public bool Remove(AliveId id)
        {
            var path = PathOf(id);
            if (!File.Exists(path)) return false;
            Interlocked.Increment(ref _generation);
            File.Delete(path);
            return true;
        }

        private string PathOf(AliveId id)
        {
            // Two ids with the same kind token and name map to the same file.
            return Path.Combine(_root, AliveId.KindToken(id.Kind), id.Name + ".json");
        }

        private static ContentDraft Read(string path, AliveId id)
        {
            try
            {
                var root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                // Only a JSON string counts as the body. Any other type, or a missing field, gives
                // an empty body.
                var body = root["body"] is JValue b && b.Type == JTokenType.String ? (string)b ?? string.Empty : string.Empty;
                var name = "";
                try
                {
                    // display_name is read from the body parsed as its own JSON object. A body
                    // that is empty, not JSON or not an object leaves the name empty.
                    if (JObject.Parse(body)["display_name"] is JValue n && n.Type == JTokenType.String) name = (string)n ?? "";
                }
                catch (Newtonsoft.Json.JsonException) { }

                // BaseVersion is clamped into uint range: -5 becomes 0 and 5000000000 becomes
                // 4294967295. A non-integer value such as "3" becomes 0.
                return new ContentDraft
                {
                    Id = id,
                    PackId = Text(root, "pack"),
                    BaseVersion = (root["base_version"] is JValue v && v.Type == JTokenType.Integer) ? (uint)Math.Max(0L, Math.Min(uint.MaxValue, (long)v)) : 0u,
                    SavedBy = Text(root, "saved_by"),
                    SavedUnixMs = (root["saved_unix_ms"] is JValue t && t.Type == JTokenType.Integer) ? (long)t : 0L,
                    Body = body,
                    DisplayName = name
                };
            }
            catch (Exception error) when (error is Newtonsoft.Json.JsonException || error is IOException || error is UnauthorizedAccessException)
            {
                // Only JSON, I/O and access errors become null. Other exceptions still propagate.
                return null;
            }
        }

        /// <summary>
        /// Returns empty for a missing field, JSON null or a non-string value: a number 7 yields
        /// "".
        /// </summary>
        private static string Text(JObject o, string field)
        {
            var value = o[field] as JValue;
            return value != null && value.Type == JTokenType.String ? (string)value ?? string.Empty : string.Empty;
        }
    }

    /// <summary>
    /// Init-only result of Read. String members default to empty rather than null.
    /// </summary>
    public sealed class ContentDraft
    {
        public AliveId Id { get; init; }
        public string PackId { get; init; } = string.Empty;
        public uint BaseVersion { get; init; }
        public string SavedBy { get; init; } = string.Empty;
        public long SavedUnixMs { get; init; }
        public string Body { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }
}
