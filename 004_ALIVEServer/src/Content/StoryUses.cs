using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Loading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Content
{
    /// <summary>
    /// Which story flags, counters, switches and quest variables the whole project
    /// reads and sets — built from the bodies of every definition the server can
    /// serve (the shipped pack on disk and every unpublished draft).
    ///
    /// <para>
    /// This exists for one decision: the IDE refuses to retire a definition that
    /// anything still depends on. A draft quest that awards <c>shrine_gift</c>, a
    /// dialogue whose entry rule waits on <c>woken_the_grove</c> — those are story
    /// dependencies, and they are invisible to
    /// <see cref="ContentReferences.FindUses"/> because the ID never appears in any
    /// body.
    /// </para>
    ///
    /// <para>
    /// Deliberately structural rather than hand-listed: a hand-written field list
    /// here silently stops reporting uses the day a new effect or condition type is
    /// added. A typed effect or condition names its <c>flag</c> / <c>counter</c> /
    /// <c>switch</c> / <c>var</c>, an effect may carry <c>flags_set</c> /
    /// <c>flags_cleared</c> arrays, and a counter entry a <c>counter</c>; this walks
    /// exactly those, under any nesting.
    /// </para>
    /// </summary>
    public sealed class StoryUses
    {
        /// <summary>Builds the use sets from the project's definitions.</summary>
        /// <param name="bodies">
        /// One body per definition. A body without a string <c>id</c> contributes
        /// no uses.
        /// </param>
        public static StoryUses Find(IEnumerable<JObject> bodies)
        {
            // A null sequence yields empty use sets instead of throwing. All four kind tables
            // still exist, so every lookup on the result simply returns false.
            var uses = new StoryUses();
            foreach (var body in bodies ?? Enumerable.Empty<JObject>())
            {
                uses.Scan(body);
            }
            return uses;
        }

        /// <summary>
        /// Builds the use sets from this machine's definitions: the definition packs
        /// on disk <b>and</b> every unpublished draft. A saved draft can dangle a
        /// dependency just as surely as a shipped pack, so it is read here.
        /// </summary>
        /// <param name="contentRoot">The server's content root; <c>null</c> when unknown.</param>
        /// <param name="drafts">The draft store, or <c>null</c> when there is none to read.</param>
        /// <param name="log">Where an unreadable pack is reported.</param>
        public static StoryUses OnServer(string contentRoot, ContentDrafts drafts, IAliveLog log)
        {
            var bodies = new List<JObject>();
            foreach (var pack in DiskPacks.Read(contentRoot, log, out _))
                foreach (var file in pack.Files)
                {
                    // Only .json files are bodies, and pack.json is left out by name in any letter
                    // case, so Pack.JSON is skipped as well.
                    if (!file.Key.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(file.Key, "pack.json", StringComparison.OrdinalIgnoreCase)) continue;
                    // A file that is not a JSON object is dropped, so one broken file cannot hide
                    // the uses in every other file.
                    var body = Parse(file.Value);
                    if (body != null) bodies.Add(body);
                }
            // A draft over a published definition is itself a definition in use of
            // the flags it names — drafting the thing that gates it must not stop
            // the things it gates from being visible.
            foreach (var draft in drafts?.List() ?? Array.Empty<ContentDraft>())
            {
                var body = Parse(draft.Body);
                if (body != null) bodies.Add(body);
            }
            return Find(bodies);
        }

        /// <summary>
        /// Returns null for text that is not a JSON object. Only JsonException is caught, so any
        /// other exception propagates.
        /// </summary>
        private static JObject Parse(string text)
        {
            try { return JObject.Parse(text); } catch (JsonException) { return null; }
        }

        // kind → name → (set, read) places. Kept exact.
        private readonly Dictionary<string, Dictionary<string, (List<Place> set, List<Place> read)>> _uses =
            new Dictionary<string, Dictionary<string, (List<Place>, List<Place>)>>(StringComparer.Ordinal)
            {
                // The four kinds are fixed here. Add indexes this table directly, so it must only
                // be called with one of these keys.
                ["flag"]    = new Dictionary<string, (List<Place>, List<Place>)>(StringComparer.Ordinal),
                ["counter"] = new Dictionary<string, (List<Place>, List<Place>)>(StringComparer.Ordinal),
                ["switch"]  = new Dictionary<string, (List<Place>, List<Place>)>(StringComparer.Ordinal),
                ["var"]     = new Dictionary<string, (List<Place>, List<Place>)>(StringComparer.Ordinal),
            };

        /// <summary>
        /// Finds placeholders such as %counter:Wolves% inside any string. The kind part is
        /// case-sensitive, and a match that runs past one second throws RegexMatchTimeoutException
        /// out of the scan.
        /// </summary>
        private static readonly Regex Said = new Regex(
            @"%(var|counter):([A-Za-z0-9_]+)%",
            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

        /// <summary>True when the project uses <paramref name="name"/>; <paramref name="where"/> names one place.</summary>
        public bool Used(string kind, string name, out string where, Func<string, string> nameOf)
        {
            where = string.Empty;
            // Checked before any lookup, so a null nameOf throws even for a name nothing uses.
            if (nameOf == null) throw new ArgumentNullException(nameof(nameOf));

            // An unknown kind or a null name counts as unused, not as an error.
            if (!_uses.TryGetValue(kind ?? string.Empty, out var table)) return false;
            if (!table.TryGetValue(name ?? string.Empty, out var places)) return false;
            if (places.set.Count == 0 && places.read.Count == 0) return false;

            // A reading place is reported in preference to a setting one when both exist.
            var isRead = places.read.Count > 0;
            var one = isRead ? places.read[0] : places.set[0];
            // An empty display name falls back to the raw id. A card label is appended only for a
            // specific card, not for @start or a whole-definition place, for example "Read by The
            // Grove, ending “Home”."
            var doc = nameOf(one.Doc);
            where = (isRead ? "Read by " : "Set by ") + (doc.Length > 0 ? doc : one.Doc)
                  + (one.Card != null && one.Card != "@start" ? ", " + one.Label : string.Empty) + ".";
            return true;
        }

        /// <summary>The names of one kind that anything uses, for the draft form's pickers.</summary>
        public IReadOnlyList<string> Names(string kind)
        {
            if (!_uses.TryGetValue(kind ?? string.Empty, out var table)) return new List<string>();
            // Sorted ordinally so the picker order stays the same across rebuilds.
            return table.Keys.Where(n => n.Length > 0).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>The wire shape: for each kind, each name, every place that sets it and every place that reads it.</summary>
        public JObject ToJson()
        {
            var o = new JObject();
            foreach (var kind in _uses)
            {
                var names = new JObject();
                // Names are sorted ordinally. Places under a name keep the order in which they
                // were found.
                foreach (var name in kind.Value.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    names[name.Key] = new JObject
                    {
                        ["set"]  = new JArray(name.Value.set.Select(p => (object)p.ToJson()).ToArray()),
                        ["read"] = new JArray(name.Value.read.Select(p => (object)p.ToJson()).ToArray()),
                    };
                }
                o[kind.Key] = names;
            }
            return o;
        }

        // ------------------------------------------------------------- scanning

        private void Scan(JObject body)
        {
            // A body is scanned only when its id is a JSON string. A numeric, null or missing id
            // contributes nothing.
            if (!(body?["id"] is JValue idValue) || idValue.Type != JTokenType.String) return;
            var docId = (string)idValue ?? string.Empty;

            var kind = (body["kind"] as JValue) is JValue kindValue && kindValue.Type == JTokenType.String
                ? (string)kindValue ?? string.Empty : string.Empty;

            // A dialogue's cards are the graph, and they are one place per card.
            if (kind == "dialogue")
            {
                // Opening rules are numbered from 1 and all share the @start card. Add keeps one
                // place per document and card, so a name read by several rules, or also by the
                // rest of the conversation, is recorded once under the first label walked.
                if (body["openings"] is JArray openings)
                    for (var i = 0; i < openings.Count; i++)
                        Walk(openings[i]?["when"], new Place(docId, "@start", "rule " + (i + 1)));

                foreach (var node in (body["nodes"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    var nodeId = Str(node, "node_id");
                    Walk(node, new Place(docId, nodeId, nodeId));
                }

                // Everything else at the top of the definition reads as coming once,
                // when the conversation is in place.
                var rest = (JObject)body.DeepClone();
                rest.Remove("openings");
                rest.Remove("nodes");
                rest.Remove("layout");
                Walk(rest, new Place(docId, "@start", "the conversation"));
                return;
            }

            // A quest's objectives and endings are the card that acts; the rest of it
            // is the one-off "begin the quest" / "run once" consequence set.
            if (kind == "quest")
            {
                // Objectives and endings are walked from the original body, and the clone loses
                // them only afterwards, so each is counted once under its own card.
                var rest = (JObject)body.DeepClone();
                foreach (var objective in (body["objectives"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    var id = Str(objective, "objective_id");
                    Walk(objective, new Place(docId, id, id));
                }
                foreach (var end in (body["endings"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    var id = Str(end, "ending_id");
                    var title = Str(end, "title");
                    // Endings get an @end: card so an ending never merges with an objective of the
                    // same id. The label prefers the title and falls back to the id.
                    Walk(end, new Place(docId, "@end:" + id, "ending “" + (title.Length > 0 ? title : id) + "”"));
                }
                rest.Remove("objectives");
                rest.Remove("endings");
                rest.Remove("layout");
                Walk(rest, new Place(docId, "@start", "the quest"));
                return;
            }

            // Any other definition is a single place with no card. For example, loot_table is
            // labelled "the loot table", and a missing kind gives "the definition".
            Walk(body, new Place(docId, null, "the " + (kind.Length > 0 ? kind.Replace('_', ' ') : "definition")));
        }

        private void Walk(JToken token, Place where)
        {
            switch (token)
            {
                case JArray array:
                    foreach (var item in array) Walk(item, where);
                    return;

                case JValue value:
                    // Only a string can be a reference. %var:name% is a quest or
                    // state variable some card sets somewhere.
                    if (value.Type == JTokenType.String)
                    {
                        foreach (Match match in Said.Matches((string)value ?? string.Empty))
                        {
                            // Placeholder names are lower-cased and namespaced, so
                            // %counter:Wolves% records a read of alive:counter/wolves.
                            var ns = match.Groups[2].Value.ToLowerInvariant();
                            var kind = string.Equals(match.Groups[1].Value, "var", StringComparison.OrdinalIgnoreCase)
                                ? "var" : "counter";
                            Add(kind, "alive:" + kind + "/" + ns, read: true, where);
                        }
                    }
                    return;

                case JObject obj:
                    // A typed condition or effect names its own field.
                    switch (Str(obj, "type"))
                    {
                        // The type decides read or set. clear_flag counts as a set, so a flag that
                        // is only ever cleared still shows as in use.
                        case "player_flag":     Add("flag", Str(obj, "flag"), read: true, where); break;
                        case "set_flag":
                        case "clear_flag":      Add("flag", Str(obj, "flag"), read: false, where); break;
                        case "player_counter":  Add("counter", Str(obj, "counter"), read: true, where); break;
                        case "add_counter":     Add("counter", Str(obj, "counter"), read: false, where); break;
                        case "server_switch":   Add("switch", Str(obj, "switch"), read: true, where); break;
                        case "set_var":         Add("var", Str(obj, "var"), read: false, where); break;
                        case "var_is":          Add("var", Str(obj, "var"), read: true, where); break;
                        case "custom_manual":
                            if (Str(obj, "flag").Length > 0) Add("flag", Str(obj, "flag"), read: true, where);
                            break;
                    }

                    // The same name may also be spelled in the structural arrays an effect
                    // or a condition carries — catch those regardless of type.
                    if (obj["flags_set"] is JArray flagsSet)
                        foreach (var f in flagsSet)
                            if (f is JValue fv && fv.Type == JTokenType.String) Add("flag", (string)fv ?? string.Empty, read: false, where);

                    if (obj["flags_cleared"] is JArray flagsCleared)
                        foreach (var f in flagsCleared)
                            if (f is JValue fv && fv.Type == JTokenType.String) Add("flag", (string)fv ?? string.Empty, read: false, where);

                    // Every entry in a counters array counts as a set, whatever else it carries.
                    if (obj["counters"] is JArray counters)
                        foreach (var c in counters.OfType<JObject>())
                            Add("counter", Str(c, "counter"), read: false, where); // always a grant

                    // Recursion covers every container and string property, including a typed
                    // object's own fields, so conditions nested inside effects are found too. A
                    // property named layout is skipped at any depth, and numbers and booleans
                    // cannot hold a reference.
                    foreach (var prop in obj.Properties())
                        if (prop.Name != "layout" && (prop.Value is JContainer || prop.Value.Type == JTokenType.String))
                            Walk(prop.Value, where);
                    return;
            }
        }

        private void Add(string kind, string name, bool read, Place where)
        {
            // A missing or non-string field arrives here as an empty name and records nothing.
            if (name.Length == 0) return;

            var table = _uses[kind];
            if (!table.TryGetValue(name, out var places))
            {
                places = (new List<Place>(), new List<Place>());
                table[name] = places;
            }

            var list = read ? places.read : places.set;
            // One place per document and card: a card that names the same thing many times is
            // listed once, and the first label wins. Whole-definition places match on a null card.
            if (!list.Any(p => p.Doc == where.Doc && p.Card == where.Card)) list.Add(where);
        }

        private static string Str(JObject o, string name)
        {
            // A value of any other type, including null or a number, reads as empty.
            return o[name] is JValue v && v.Type == JTokenType.String ? (string)v ?? string.Empty : string.Empty;
        }

        private sealed class Place
        {
            internal Place(string doc, string card, string label)
            {
                Doc = doc;
                Card = card;
                Label = label;
            }

            internal string Doc { get; }
            internal string Card { get; }
            internal string Label { get; }

            internal JObject ToJson() => new JObject
            {
                ["doc"] = Doc,
                ["card"] = Card == null ? (JToken)JValue.CreateNull() : new JValue(Card),
                ["label"] = Label,
            };
        }
    }
}
