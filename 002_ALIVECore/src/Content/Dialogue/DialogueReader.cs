/*
 * Reads one dialogue JSON document into a DialogueTree, adding every problem it finds to the
 * ValidationReport and returning null if any error was added during the call. Read parses the
 * text, reads the tree-level fields, and then reads the node objects through ReadNode, which reads
 * each node's answers through ReadOptions and ReadOption. Node references are at first only
 * type-checked. Once every node id is known, Read resolves each one with CheckRef, which also
 * suggests the nearest id. CheckGraph runs last and only on a file with no new errors: it checks
 * reachability from every starting point, choice nodes whose answers can all run out, choices that
 * change nothing, and loops of nodes that only auto-advance. The report's error count, taken
 * before and compared after, decides whether a tree, node, option or opening is kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Dialogue
{
    /// <summary>
    /// Reads a dialogue file. A conversation names its own node ids, so every
    /// "goto", and the root, the special opening and the fallback all have to be
    /// checked against the nodes the same file actually defines — if they are not,
    /// the player will find the conversation simply stops working partway through.
    ///
    /// How long a conversation may last, and how far the player may walk off, are
    /// read here too.
    /// </summary>
    public static class DialogueReader
    {
        /// <summary>A conversation with more lines than this is almost certainly a mistake.</summary>
        public const int MaxNodes = 512;

        /// <summary>An answer list the player cannot fit on one screen.</summary>
        public const int MaxOptions = 8;

        /// <summary>How many openings a dialogue may have.</summary>
        public const int MaxOpenings = 16;

        /// <summary>How much text a node may show; a reply longer than this is unreadable.</summary>
        public const int MaxText = 2000;

        /// <summary>
        /// Reads the dialogue in <paramref name="json"/>. Returns <c>null</c> when
        /// any problem was reported.
        /// </summary>
        public static DialogueTree Read(string pack, string file, string json, ValidationReport report)
        {
            // Missing arguments are a caller's mistake and throw. Problems in the content itself
            // are added to the report instead.
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (report == null) throw new ArgumentNullException(nameof(report));

            // Only errors added after this point count against this dialogue, so a report that
            // already holds errors from other files does not make it fail.
            int before = report.ErrorCount;

            // If parsing gives no root object, nothing else can be read and the method stops here.
            var root = ContentJson.Parse(json, pack, file, report);
            if (root == null) return null;

            // Every field below is read through this one reader, so all problems go to the same
            // report with the same pack and file.
            var reader = new FieldReader(pack, file, "dialogue", report,
                "the NPC would have nothing to say",
                "This dialogue would fail to load and the NPC would have nothing to say.");

            // A null envelope does not stop reading, so the rest of the file is still checked in
            // this pass. It only makes the final result null.
            var envelope = EnvelopeReader.Read(reader, root, AliveIdKind.Dialogue, KindFields);
            LayoutReader.Check(reader, root);

            // A missing root_node leaves rootNode null. Reading goes on, but the graph checks are
            // skipped and the tree is not built.
            string rootNode = reader.RequiredString(root, "root_node",
                "the node every conversation starts at");

            // default_speaker is optional text of at most 64 characters.
            string speaker = reader.OptionalText(root, "default_speaker", 64);

            // 8 when nothing is written: close enough to feel like a natural
            // moment of departure, loose enough that a sentence or two can be read.
            double abortDistance = 8;
            // A missing field and an explicit JSON null both keep the default of 8. The `?? 8`
            // below also keeps 8 when NumberInRange gives no value for a number outside 2 to 30.
            JToken distanceToken = root["abort_on_distance"];
            if (distanceToken != null && distanceToken.Type != JTokenType.Null)
            {
                abortDistance = reader.NumberInRange(distanceToken, "abort_on_distance", 2, 30,
                    false, "Conversations would end too eagerly, or follow the player across the map.")
                    ?? 8;
            }

            // The session timeout is in seconds, must be between 30 and 1800, and is 180 when not
            // written.
            int timeout = reader.OptionalIntInRange(root, "session_timeout_seconds", 30, 1800, 180,
                "Conversations would close while the player is still reading, or hold server state long after they left.");

            // At least one and at most MaxNodes (512) nodes. A null array leaves nodesOk false,
            // and Read then returns null.
            JArray nodesArray = reader.Array(root, "nodes", 1, MaxNodes, true,
                "the lines of the conversation",
                "\"nodes\": [ { \"node_id\": \"greet\", \"text\": \"Well met.\", \"node_type\": \"end\" } ]",
                "The NPC would have nothing to say.");

            var nodes = new List<DialogueNode>();
            // Kept beside the nodes, rather than read off them later: a node is
            // checked against the options the file actually wrote, and the node
            // itself has already been reduced to the ones that were kept.
            var sources = new Dictionary<string, JObject>(StringComparer.Ordinal);
            // nodesOk is true only while every entry of "nodes" has produced a node. The per-node
            // reference checks and CheckGraph rely on that.
            bool nodesOk = nodesArray != null;
            if (nodesArray != null)
            {
                // Sources are gathered first, so a node named before its target is read
                // the same way as one named after it.
                foreach (JToken item in nodesArray)
                {
                    // Entries that are not objects are skipped here. ReadNode reports them in the
                    // second pass.
                    JObject obj = item as JObject;
                    if (obj == null) continue;
                    JToken id = obj["node_id"];
                    // Only a well-formed id is added, and only its first occurrence. A duplicated
                    // id therefore always maps to the first object that used it, which is also the
                    // one ReadNode keeps, because the shared seen set rejects the second.
                    if (id != null && id.Type == JTokenType.String && IsNodeId(FieldReader.Str(id))
                        && !sources.ContainsKey(FieldReader.Str(id))) sources.Add(FieldReader.Str(id), obj);
                }

                // seen is shared by every node so that ReadSlug can catch a node_id used twice
                // anywhere in the file.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken item in nodesArray)
                {
                    // A node that fails does not stop the loop, so every node's problems are
                    // reported in one pass.
                    var node = ReadNode(reader, item, seen, rootNode);
                    if (node == null) nodesOk = false;
                    else nodes.Add(node);
                }
            }

            // The targets come from the raw objects, not from the nodes that were read. A node
            // with an error of its own still counts as a valid target, so one bad node does not
            // also make every reference to it fail.
            var ids = sources.Keys.ToList();
            // A null rootNode passes CheckRef without a message. Its absence is left to the
            // RequiredString call above.
            CheckRef(reader, root, "root_node", rootNode, ids,
                "No conversation with this NPC could start.");

            // A dialogue may leave out the special opening or the fallback, but a
            // misspelt target is reported.
            string first = TreeRef(reader, root, "on_first_meeting", ids,
                "The special first-meeting opening would never be used.");
            // TreeRef gives null for a target that does not resolve, so an unresolved fallback is
            // not used as a starting point later.
            string fallback = TreeRef(reader, root, "fallback_node", ids,
                "A player with no available options would be left at a dead end.");
            // null means the openings list had a problem. An empty list means none were written.
            var openings = ReadOpenings(reader, root, ids);

            // These checks index sources by node id. That is sound only when every node was read,
            // because each kept node has a unique, well-formed id that came from exactly one
            // source object.
            if (nodesOk)
            {
                foreach (DialogueNode node in nodes)
                {
                    // This is the object the node was read from: the first object with this id,
                    // which is the only one kept.
                    JObject source = sources[node.NodeId];

                    // CheckRef accepts a null target, so a field the node never wrote passes
                    // without a message.
                    CheckRef(reader, source, "else_goto", node.ElseGoto, ids,
                        "A player who fails this node's condition would find the conversation stop dead.");
                    CheckRef(reader, source, "auto_advance", node.AutoAdvance, ids,
                        "The conversation would stop dead after this line.");
                    CheckRef(reader, source, "when_no_answers", node.WhenNoAnswers, ids,
                        "A player who has used up every answer would be left with only the way out.");

                    // A reference the file never wrote has been dropped by now, and
                    // would be checked against nothing at all.
                    if (node.AnswersFrom != null && CheckRef(reader, source, "answers_from",
                        node.AnswersFrom, ids, "The player would be given nothing to choose."))
                    {
                        // CheckMenu runs only once answers_from is known to resolve, so it always
                        // finds the node being borrowed from.
                        CheckMenu(reader, source, node, nodes);
                    }

                    // ReadOptions keeps all written options or none, so node.Options lines up
                    // index by index with the written array. For example, node.Options[2] came
                    // from written[2]. The bounds check guards the one case where they differ: a
                    // borrowing node whose written "options" list was empty.
                    JArray written = source["options"] as JArray;
                    for (int i = 0; i < node.Options.Count; i++)
                    {
                        DialogueOption option = node.Options[i];
                        if (written == null || i >= written.Count) break;
                        JObject wrote = written[i] as JObject;
                        if (wrote == null) continue;
                        // A closing option has a null Goto, so CheckRef lets it pass.
                        CheckRef(reader, wrote, "goto", option.Goto, ids,
                            "A player who chooses \"" + option.Text + "\" would find the conversation stop dead.");
                    }
                }

                // Whole-graph checks only run on a file that is otherwise sound:
                // one of these is just noise on top of a reference that does not
                // resolve, or a choice that has nothing to offer.
                if (report.ErrorCount == before && rootNode != null)
                {
                    // Openings that failed to read are passed as null. CheckGraph then uses no
                    // opening as a starting point.
                    CheckGraph(reader, nodesArray, nodes, rootNode, first, fallback,
                        openings == null ? null : openings.Select(o => o.Goto));
                }
            }

            // Any error added during the call, or any part that came back null, gives no tree. The
            // caller sees null, and the report says why.
            if (report.ErrorCount > before || envelope == null || rootNode == null || !nodesOk || openings == null)
                return null;

            // Openings is set through an initializer rather than the constructor. Every other
            // tree-level value read above goes to the constructor.
            return new DialogueTree(envelope, rootNode, nodes, speaker, first, fallback,
                abortDistance, timeout)
            { Openings = openings };
        }

        // ------------------------------------------------------------------
        // Nodes
        // ------------------------------------------------------------------

        /// <summary>
        /// A node id is held to the same shape as an option id: lower-case letters,
        /// digits and "_", at most 48.
        /// </summary>
        internal static bool IsNodeId(string s) { return IsSlug(s, 48); }

        /// <summary>
        /// Option ids follow the same rule as node ids but are capped at 32 characters instead of
        /// 48.
        /// </summary>
        internal static bool IsOptionId(string s) { return IsSlug(s, 32); }

        private static bool IsSlug(string s, int max)
        {
            // An empty string fails here. So does any upper-case letter, space or hyphen:
            // "greet_2" passes, but "Greet" and "greet-2" do not.
            if (s.Length < 1 || s.Length > max) return false;
            foreach (char c in s)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one entry of "nodes". All of its fields are read even after one fails, so every
        /// problem in the node is reported. It returns null if this node added any error or if a
        /// required piece is missing.
        /// </summary>
        private static DialogueNode ReadNode(FieldReader r, JToken t, HashSet<string> seen, string rootNode)
        {
            JObject o = t as JObject;
            if (o == null)
            {
                r.WrongType(t, "nodes", "a list of node objects",
                    "{ \"node_id\": \"greet\", \"text\": \"Well met.\" }");
                return null;
            }
            // This count is per node, so an error in an earlier node does not make this one fail.
            int before = r.Report.ErrorCount;

            // Reports any field not listed in NodeFields.
            r.UnknownFields(o, NodeFields, "a dialogue node");

            // Returns null for a missing, badly formed or duplicated id, after reporting it. The
            // later messages then say "(unnamed)" instead.
            string nodeId = ReadSlug(r, o, "node_id", 48, "a name for this node", seen,
                "Two nodes share the node_id", "Every reference to it would be ambiguous, and one of the two lines could never be reached.");

            // node_type defaults to "say" when absent. A null typeWord makes the node fail at the
            // end of this method.
            string typeWord = r.Enum(o, "node_type", NodeTypes, "say", false,
                "This part of the conversation would not play the way you wrote it.",
                "what the node does");
            // ParseType turns anything other than "choice", "action" or "end", including null,
            // into Say.
            NodeType type = ParseType(typeWord);
            // Action nodes show no text, so only they skip the text requirement below and get a
            // notice when text is written.
            bool acts = type == NodeType.Action;

            string speaker = r.OptionalText(o, "speaker", 64);

            string text;
            if (acts)
            {
                // `?? string.Empty` makes text non-null for every node type. A failure here is
                // still caught through the error count.
                text = r.OptionalText(o, "text", MaxText, true) ?? string.Empty;
                if (text.Length > 0)
                    r.Add("VE_S1-005", o["text"],
                        "This is an action node, which shows no text, so \"text\" is being ignored.",
                        "The player would never see this line.",
                        "Set \"node_type\": \"say\" if the player should read it, or empty \"text\".");
            }
            else if (type == NodeType.End)
            {
                // A farewell line is optional.
                text = r.OptionalText(o, "text", MaxText, true) ?? string.Empty;
            }
            else
            {
                // Say and choice nodes must have text, up to MaxText (2000) characters.
                text = r.RequiredText(o, "text", MaxText, true, "the line the player reads") ?? string.Empty;
            }

            // null means the variants had a problem. An empty list means there were none or all
            // were blank.
            var variants = ReadVariants(r, o,
                "This part of the conversation would not play the way you wrote it.");

            ALIVE.Core.Content.Conditions.Condition conditions =
                ConditionReader.ReadOptional(r, o, "conditions",
                    "This part of the conversation would not play the way you wrote it.");

            // At this point a reference is only checked to be a string. Whether the node exists is
            // settled in Read, once every id is known.
            string elseGoto = OptionalNodeRef(r, o, "else_goto");

            var enter = EffectReader.ReadList(r, o, "on_enter",
                "This part of the conversation would not play the way you wrote it.");

            // The raw token is checked again at 322, so a borrowing node counts as offering
            // answers there.
            string from = OptionalNodeRef(r, o, "answers_from");

            // An empty "options": [] counts the same as leaving options out. A borrowing node with
            // an empty list is therefore not in conflict.
            bool ownOptions;
            { JArray _arr = o["options"] as JArray; ownOptions = _arr != null && _arr.Count > 0; }
            // A node with both its own options and answers_from is reported. Its written options
            // are still read below.
            if (from != null && ownOptions)
            {
                r.Add("VE_S1-010", o["answers_from"],
                    "Node \"" + (nodeId ?? "(unnamed)") + "\" has its own \"options\" and also \"answers_from\". " +
                    "A line either has its own answers or offers another line's.",
                    "The player could not be offered both.",
                    "Remove \"options\" to offer the answers of \"" + from + "\", or remove \"answers_from\".");
            }
            // End and action nodes show no answers, so borrowing some is reported.
            if (from != null && (type == NodeType.End || type == NodeType.Action))
            {
                r.Add("VE_S1-010", o["answers_from"],
                    "Node \"" + (nodeId ?? "(unnamed)") + "\" is " + (type == NodeType.End ? "an end node" : "an action node") +
                    ", so it cannot offer answers.",
                    "The player would never see them.",
                    "Set \"node_type\": \"choice\", or remove \"answers_from\".");
            }

            // A node that offers another node's answers reads none of its own,
            // unless it wrote some anyway.
            List<DialogueOption> options = from != null && !ownOptions
                ? new List<DialogueOption>()
                : ReadOptions(r, o, type,
                    "This part of the conversation would not play the way you wrote it.");

            // variants_mode defaults to "in_turn". It is turned into a VariantsMode when the node
            // is built.
            string variantsMode = r.Enum(o, "variants_mode", VariantModes, "in_turn", false,
                "This part of the conversation would not play the way you wrote it.",
                "how the other ways of saying it are used");

            string whenNoAnswers = OptionalNodeRef(r, o, "when_no_answers");
            string scene = r.OptionalText(o, "scene", 64);
            // On a borrowing node, when_no_answers belongs on the node it borrows from. CheckGraph
            // reads it from there through menuNode.
            if (whenNoAnswers != null && (from != null || type == NodeType.End || type == NodeType.Action))
            {
                r.Add("VE_S1-010", o["when_no_answers"],
                    "Node \"" + (nodeId ?? "(unnamed)") + "\" " + (from != null
                        ? "offers the answers of \"" + from + "\", so where to go when they are used up is set on that line."
                        : "has no answers of its own, so \"when_no_answers\" would never be used."),
                    "This part of the conversation would not play the way you wrote it.",
                    from != null ? "Move \"when_no_answers\" to node \"" + from + "\"." : "Remove \"when_no_answers\".");
            }

            string autoAdvance = OptionalNodeRef(r, o, "auto_advance");
            // The delay is in milliseconds, between 0 and 10000, and is 0 when not written.
            int delay = r.OptionalIntInRange(o, "auto_advance_delay_ms", 0, 10000, 0,
                "The pause before the next line would be wrong.");
            string emote;
            { JToken _et = o["portrait_emote"]; emote = (_et != null && _et.Type != JTokenType.Null) ? Param.ReadEmoteValue(r, _et, "portrait_emote", "This part of the conversation would not play the way you wrote it.") : null; }
            // activity_log is false unless written.
            bool log = r.OptionalBool(o, "activity_log", false);

            string label = nodeId ?? "(unnamed)";

            // The commonest way to strand a player: a condition that fails on this
            // node with nowhere else to go leaves a dialogue box that opens and
            // closes for no reason.
            if (conditions != null && elseGoto == null && o["else_goto"] == null && type != NodeType.End)
            {
                // The raw else_goto token is tested as well as the value read. An else_goto that
                // was written but has the wrong type, which is already reported, does not also set
                // this off. The hint suggests the root node unless this node is the root.
                r.Add("VE_S2-014", o,
                    "Node \"" + label + "\" has conditions but no \"else_goto\", and is not an end node.",
                    "A player who fails the condition would see the dialogue window close with no explanation, which reads as a bug.",
                    "Add \"else_goto\": \"<node_id>\" pointing at what the NPC says instead." +
                        (rootNode != null && !string.Equals(rootNode, nodeId, StringComparison.Ordinal)
                            ? " \"" + rootNode + "\" is usually right."
                            : string.Empty));
            }

            // Written options and a borrowed menu are both answers, so either one together with
            // auto_advance is reported.
            if (o["auto_advance"] is JToken adToken && adToken.Type != JTokenType.Null
                && ((o["options"] is JArray offered && offered.Count > 0) || from != null))
            {
                r.Add("VE_S2-015", o,
                    "Node \"" + label + "\" has both \"auto_advance\" and \"options\". " +
                        "A node either moves on by itself or waits for the player to choose.",
                    "The options would flash on screen and vanish before the player could read them.",
                    "Remove \"auto_advance\" if you want the player to choose, or remove \"options\" if this is narration.");
            }

            // An end node neither runs options nor advances; a file that writes them
            // expects them to work, so the mistake is told, not swallowed.
            if (type == NodeType.End && ((o["options"] as JArray != null && ((JArray)o["options"]).Count > 0) || o["auto_advance"] != null && o["auto_advance"].Type != JTokenType.Null))
            {
                // The message points at the options if written, otherwise at auto_advance.
                r.Add("VE_S1-005", o["options"] ?? o["auto_advance"],
                    "Node \"" + label + "\" is an end node, so its options and auto_advance are being ignored.",
                    "The conversation closes here; nothing after it would be seen.",
                    "Set \"node_type\" to \"say\" or \"choice\" if the conversation should continue.");
            }

            // nodeId and typeWord can be null without a new error in the count. So can the lists,
            // which use null to mean failure. Each is checked on its own.
            if (r.Report.ErrorCount > before || nodeId == null || typeWord == null || variants == null || enter == null || options == null)
                return null;

            // "random" and "once_each" pick their modes. Anything else, "in_turn" included, gives
            // InTurn.
            return new DialogueNode(nodeId, speaker, text, variants, type, conditions, elseGoto, enter, options,
                                    autoAdvance, delay, emote, log, from)
            {
                VariantsMode = variantsMode == "random" ? VariantsMode.Random
                             : variantsMode == "once_each" ? VariantsMode.OncePerConversation : VariantsMode.InTurn,
                WhenNoAnswers = whenNoAnswers,
                Scene = scene,
            };
        }

        /// <summary>
        /// Unknown words and null fall through to Say, the same default node_type uses.
        /// </summary>
        private static NodeType ParseType(string s)
        {
            switch (s)
            {
                case "choice": return NodeType.Choice;
                case "action": return NodeType.Action;
                case "end": return NodeType.End;
                default: return NodeType.Say;
            }
        }

        /// <summary>A node id, else null after reporting why it cannot be one.</summary>
        private static string ReadSlug(FieldReader r, JObject o, string field, int max,
            string purpose, HashSet<string> seen, string dupWhat, string dupImpact)
        {
            // A missing value has been handed to RequiredString, and null is returned.
            string v = r.RequiredString(o, field, purpose);
            if (v == null) return null;

            if (!IsSlug(v, max))
            {
                // The hint offers a usable id built from the bad one by the shop reader's helper.
                r.Add("VE_S1-004", o[field],
                    string.Format(CultureInfo.InvariantCulture,
                        "The {0} \"{1}\" is not usable. It must be 1 to {2} lower-case letters, digits or '_'.",
                        field, FieldReader.Clip(v), max),
                    "Nothing could point at this, so it could never be reached.",
                    "Set \"" + field + "\": \"" + Shops.ShopReader.SuggestEntryId(v) + "\".");
                return null;
            }
            // The first node or option to use a name keeps it, and the later one fails. For
            // example, a second "greet" is reported, with "greet_2" suggested.
            if (!seen.Add(v))
            {
                r.Add("VE_S1-009", o[field], dupWhat + " \"" + v + "\".", dupImpact,
                    "Rename the second one, e.g. \"" + v + "_2\".");
                return null;
            }
            return v;
        }

        /// <summary>
        /// A node id this file may name, else null. <c>goto</c>, <c>else_goto</c>,
        /// <c>auto_advance</c>, <c>answers_from</c> and <c>when_no_answers</c> all
        /// point at a node in the same file, so a wrong type is told the same way
        /// everywhere.
        /// </summary>
        private static string OptionalNodeRef(FieldReader r, JObject o, string field)
        {
            // A missing field and an explicit JSON null both give null. Null references pass
            // CheckRef, so an absent target is never reported as unresolved.
            JToken token = o[field];
            if (token == null || token.Type == JTokenType.Null) return null;
            // A non-string value is reported here and read as null. That keeps CheckRef from
            // adding a second message about the same field.
            if (token.Type != JTokenType.String)
            {
                r.WrongType(token, field, "a node_id in double quotes",
                    "\"" + field + "\": \"greet\"");
                return null;
            }
            return FieldReader.Str(token);
        }

        /// <summary>
        /// The other ways of saying this node's line. <c>null</c> means a field was
        /// wrong and is already reported; an empty list means none were written.
        /// </summary>
        private static List<string> ReadVariants(FieldReader r, JObject o, string impact)
        {
            // ReadVariants gives null when an entry is wrong and a possibly empty list otherwise.
            // A missing or null field gives the empty list without a message.
            var list = new List<string>();
            if (o["text_variants"] == null || o["text_variants"].Type == JTokenType.Null) return list;

            // Up to MaxOpenings (16) variants are allowed, and an empty array is accepted.
            JArray arr = r.Array(o, "text_variants", 0, MaxOpenings, false,
                "alternative lines", "\"text_variants\": [\"Back again.\", \"You again.\"]", impact);
            if (arr == null) return null;

            bool ok = true;
            foreach (JToken item in arr)
            {
                // A bad entry marks the whole list as failed but does not stop the loop, so every
                // bad entry is reported.
                if (item.Type != JTokenType.String)
                {
                    r.WrongType(item, "text_variants", "a list of lines in double quotes",
                        "\"text_variants\": [\"Back again.\"]");
                    ok = false;
                    continue;
                }
                string s = FieldReader.Str(item);
                if (!r.CheckText(item, "text_variants", s, MaxText, true)) { ok = false; continue; }
                // Blank lines pass the text check but are dropped. [" ", "Back again."] gives a
                // list of one.
                if (s.Trim().Length > 0) list.Add(s);
            }
            return ok ? list : null;
        }

        /// <summary>
        /// ReadOptions gives an empty list when options are not written and null when anything in
        /// them was wrong. A choice node with no options is reported but still gets the empty list,
        /// and the error count then fails the node.
        /// </summary>
        private static List<DialogueOption> ReadOptions(FieldReader r, JObject node, NodeType type, string impact)
        {
            var list = new List<DialogueOption>();
            bool written = node["options"] != null && node["options"].Type != JTokenType.Null;

            if (!written)
            {
                if (type == NodeType.Choice)
                    r.Add("VE_S1-001", node,
                        "This is a choice node, but it has no \"options\".",
                        "The player would be asked to choose and given nothing to choose from.",
                        "Add \"options\", or set \"node_type\": \"say\".", null,
                        JsonPointer.Child(JsonPointer.For(node), "options"));
                return list;
            }

            // A choice node needs at least one option. Other types may write an empty list. No
            // node may have more than MaxOptions (8).
            JArray arr = r.Array(node, "options", type == NodeType.Choice ? 1 : 0, MaxOptions, false,
                "the player's choices",
                "\"options\": [ { \"option_id\": \"bye\", \"text\": \"Farewell.\", \"close\": true } ]", impact);
            if (arr == null) return null;

            var seen = new HashSet<string>(StringComparer.Ordinal);
            bool ok = true;
            // Every option is read so that all are reported. One failure makes the whole list
            // null, which makes the node fail.
            for (int i = 0; i < arr.Count; i++)
            {
                DialogueOption o = ReadOption(r, arr[i], i, seen, impact);
                if (o == null) ok = false; else list.Add(o);
            }
            return ok ? list : null;
        }

        /// <summary>
        /// Reads one option. It returns null if this option added an error or lacks its id, text or
        /// effects.
        /// </summary>
        private static DialogueOption ReadOption(FieldReader r, JToken t, int index, HashSet<string> seen, string impact)
        {
            JObject o = t as JObject;
            if (o == null)
            {
                r.WrongType(t, "options", "a list of option objects",
                    "{ \"option_id\": \"bye\", \"text\": \"Farewell.\", \"close\": true }");
                return null;
            }
            int before = r.Report.ErrorCount;

            r.UnknownFields(o, OptionFields, "a dialogue option");

            // This seen set belongs to this node alone, so two nodes may each use an option id
            // like "bye".
            string optionId = ReadSlug(r, o, "option_id", 32, "a name for this option", seen,
                "Two options on this node share the option_id",
                "The server could not tell which one the player chose.");

            // The player's line is required and capped at 1000 characters.
            string text = r.RequiredText(o, "text", 1000, false, "what the player says");

            ALIVE.Core.Content.Conditions.Condition conditions =
                ConditionReader.ReadOptional(r, o, "conditions", impact);

            // Options are hidden when unavailable unless this is set to false.
            bool hidden = r.OptionalBool(o, "hidden_when_unavailable", true);
            string unavailable = r.OptionalText(o, "unavailable_text", 250);

            bool close = r.OptionalBool(o, "close", false);
            string gotoNode = OptionalNodeRef(r, o, "goto");

            var effects = EffectReader.ReadList(r, o, "effects", impact);

            // When not written, order is the option's position. The third option gets 2. Written
            // values must lie between -100000 and 100000.
            int order = r.OptionalIntInRange(o, "order", -100000, 100000, index,
                "Options would be listed in an unpredictable order.");

            // "talk" means once per conversation and "ever" means once ever. Leaving it out means
            // the option is always offered.
            string onceWord = r.Enum(o, "once", OnceWords, null, false, impact, "how often it is offered");

            // The raw token is checked too, so an unavailable_text that was written but rejected
            // is not also reported as missing.
            if (!hidden && unavailable == null && o["unavailable_text"] == null)
            {
                r.Add("VE_S2-016", o,
                    "Option \"" + (optionId ?? "(unnamed)") + "\" is shown when unavailable (\"hidden_when_unavailable\": false) but has no \"unavailable_text\".",
                    "The player would see a greyed-out line with no idea what unlocks it, which is worse than not showing it at all.",
                    "Add \"unavailable_text\": \"(What the player needs to do first)\".");
            }

            // "goto" and "close" each say something different; asking for both is a
            // sign the author meant one of the others.
            if (close && o["goto"] is JToken gotoToken && gotoToken.Type != JTokenType.Null)
            {
                // Writing both close and goto is reported. Writing neither is reported in the
                // branch below. Only one of the two can fire.
                r.Add("VE_S1-010", o,
                    "Option \"" + (optionId ?? "(unnamed)") + "\" sets both \"close\": true and \"goto\". It must do one or the other.",
                    impact,
                    "Remove \"goto\" to end the conversation, or remove \"close\" to carry on to that node.");
            }
            else if (!close && o["goto"] == null)
            {
                // A goto that was written but rejected by OptionalNodeRef still counts as present.
                // It is then reported only for its wrong type.
                r.Add("VE_S1-001", o,
                    "Option \"" + (optionId ?? "(unnamed)") + "\" has no \"goto\" and does not close the conversation.",
                    "Choosing it would lead nowhere.",
                    "Add \"goto\": \"<node_id>\", or \"close\": true to end the conversation.", null,
                    JsonPointer.Child(JsonPointer.For(o), "goto"));
            }

            if (r.Report.ErrorCount > before || optionId == null || text == null || effects == null)
                return null;

            // A closing option always gets a null Goto, even if a goto was written. CheckRef and
            // the graph walk both skip it.
            return new DialogueOption(optionId, text, conditions, hidden, unavailable,
                                      close ? null : gotoNode, close, effects, order)
            {
                Once = onceWord == "talk" ? AnswerRepeat.ThisConversation
                     : onceWord == "ever" ? AnswerRepeat.OnceEver : AnswerRepeat.Always
            };
        }

        // ------------------------------------------------------------------
        // References
        // ------------------------------------------------------------------

        /// <summary>A whole-tree pointer, else null after reporting it.</summary>
        private static string TreeRef(FieldReader r, JObject root, string field, List<string> ids, string impact)
        {
            // Unlike CheckRef's result, this gives null for a target that does not resolve, so
            // Read never keeps an unresolved starting point.
            string v = OptionalNodeRef(r, root, field);
            return CheckRef(r, root, field, v, ids, impact) ? v : null;
        }

        private static bool CheckRef(FieldReader r, JObject o, string field, string target, List<string> ids, string impact)
        {
            // Matching is ordinal, so "Greet" does not match "greet". A null target counts as
            // resolved.
            if (target == null || ids.Contains(target, StringComparer.Ordinal)) return true;
            // The nearest id is used in the message and the hint, and is also passed as the last
            // argument of Add.
            string likely = Suggest.Nearest(target, ids);
            r.Add("VE_S2-004", o[field],
                "\"" + field + "\" points at the node \"" + FieldReader.Clip(target) +
                "\", which is not in this dialogue." + (likely == null ? string.Empty : " Did you mean \"" + likely + "\"?"),
                impact,
                likely == null
                    ? "Set \"" + field + "\" to the node_id of one of this dialogue's nodes."
                    : "Set \"" + field + "\": \"" + likely + "\".", likely);
            return false;
        }

        // ------------------------------------------------------------------
        // Graph checks
        // ------------------------------------------------------------------

        private static void CheckGraph(FieldReader r, JArray arr, List<DialogueNode> nodes, string root,
            string first, string fallback, IEnumerable<string> openings)
        {
            // ToDictionary would throw on a repeated id. It cannot here, because the shared seen
            // set rejects duplicate node ids before any node is kept.
            Dictionary<string, DialogueNode> byId = nodes.ToDictionary(n => n.NodeId, StringComparer.Ordinal);
            Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.Ordinal);
            // CheckGraph runs only when every entry became a node, so nodes[i] came from arr[i].
            // Messages can therefore point at the right JSON object.
            for (int i = 0; i < nodes.Count; i++) index[nodes[i].NodeId] = i;

            // ----- which nodes can ever be reached -----
            var reachable = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            // The search starts from the root, the first-meeting node, the fallback and every
            // opening target. Unresolved ones were already turned to null or reported, which would
            // have stopped CheckGraph from running.
            foreach (string start in new[] { root, first, fallback }.Concat(openings ?? Enumerable.Empty<string>()))
            {
                if (start != null && reachable.Add(start)) queue.Enqueue(start);
            }
            while (queue.Count > 0)
            {
                // Every reference has resolved by now, and the ids equal the read node ids, so
                // this lookup and every id that Next yields are in byId.
                DialogueNode node = byId[queue.Dequeue()];
                foreach (string next in Next(node, byId))
                {
                    if (reachable.Add(next)) queue.Enqueue(next);
                }
            }

            foreach (DialogueNode n in nodes)
            {
                JToken where = arr[index[n.NodeId]];

                // A choice with nothing for the player to choose is only a problem
                // if nothing says where to go when that happens.
                IReadOnlyList<DialogueOption> answers = AnswersOf(n, byId);
                // A borrowing node takes its when_no_answers from the node it borrows from, so
                // that is where this looks.
                DialogueNode menuNode = n.AnswersFrom != null && byId.TryGetValue(n.AnswersFrom, out DialogueNode m) ? m : n;
                bool somewhereToGo = fallback != null || menuNode.WhenNoAnswers != null;

                // This catches a menu that can run dry even though some answers are always open.
                // With answers [A offered once per talk, B gated], the test holds and this message
                // is added. If every answer were gated, only the next check would report it.
                if (reachable.Contains(n.NodeId) && n.NodeType == NodeType.Choice
                    && !somewhereToGo && n.AnswersFrom == null && answers.Count > 0
                    && answers.All(o => o.Conditions != null || o.Once != AnswerRepeat.Always))
                {
                    if (!answers.All(o => o.Conditions != null))
                    {
                        r.Add("VE_S2-032", where,
                            "Every answer on node \"" + n.NodeId + "\" can be used up or closed — each is offered once, or only sometimes — and nothing says where to go then.",
                            "A player who has chosen them all would be left with nothing to say except walking away.",
                            "Add \"when_no_answers\": \"<node_id>\" to node \"" + n.NodeId + "\", or an answer offered every time, such as {\"option_id\":\"bye\",\"text\":\"Farewell.\",\"close\":true}.");
                    }
                }

                // This covers reachable choices, borrowing ones included, whose every answer is
                // gated. With no fallback or when_no_answers, a player who meets none of the
                // conditions is stranded.
                if (reachable.Contains(n.NodeId) && n.NodeType == NodeType.Choice && !somewhereToGo && answers.Count > 0)
                {
                    if (answers.All(o => o.Conditions != null))
                    {
                        r.Add("VE_S2-032", where,
                            "Node \"" + n.NodeId + "\" can be reached, but every option leading out of it is condition-gated and the tree has no \"fallback_node\".",
                            "A player who meets none of the conditions would see a dialogue box with no way forward except closing it.",
                            "Add \"fallback_node\": \"<node_id>\" to the tree, or add one unconditional option such as {\"option_id\":\"bye\",\"text\":\"Never mind.\",\"close\":true}.");
                    }
                }

                // A choice made among options that lead to the same place, and set
                // nothing, changes nothing. That is occasionally what is meant —
                // distinguishing tones — but far more often a branch was emptied out.
                if (n.NodeType == NodeType.Choice && n.Options.Count >= 2
                    && n.Options.All(o => !o.Close && o.Effects.Count == 0))
                {
                    // With three options that all go to "shop", none closing and none with
                    // effects, Distinct leaves one target and the message reads "The 3 options…".
                    // Only the node's own options are checked, not borrowed ones.
                    if (n.Options.Select(o => o.Goto).Distinct(StringComparer.Ordinal).Count() == 1)
                    {
                        r.Add("VE_S2-041", where,
                            string.Format(CultureInfo.InvariantCulture,
                                "The {0} options on node \"{1}\" all lead to the same place and do nothing different.", n.Options.Count, n.NodeId),
                            "That is fine if they are tone choices. If they are meant to matter, the player's choice is thrown away.",
                            "If the choice should matter, give one of the options an effect or a different \"goto\".");
                    }
                }
            }

            // Nodes that only move on by "auto_advance" — no options, no
            // conditions, not an end — and lead round into each other would
            // loop forever without the player ever choosing anything.
            CheckAutoLoops(r, arr, nodes, byId, index);
        }

        /// <summary>The nodes a node moves on to, whichever way it goes.</summary>
        private static IEnumerable<string> Next(DialogueNode n, Dictionary<string, DialogueNode> byId)
        {
            // else_goto is followed even from an end node, because a failed condition can send the
            // player on from it. Nothing else leads out of an end node.
            if (n.ElseGoto != null) yield return n.ElseGoto;
            if (n.NodeType == NodeType.End) yield break;
            if (n.AutoAdvance != null) yield return n.AutoAdvance;
            if (n.AnswersFrom != null) yield return n.AnswersFrom;
            if (n.WhenNoAnswers != null) yield return n.WhenNoAnswers;
            foreach (DialogueOption o in AnswersOf(n, byId))
            {
                if (o.Goto != null) yield return o.Goto;
            }
        }

        // ------------------------------------------------------------------
        // Openings and shared logic
        // ------------------------------------------------------------------

        private static List<DialogueOpening> ReadOpenings(FieldReader r, JObject root, List<string> ids)
        {
            // A missing or null "openings" gives an empty list. Any bad rule gives null, after all
            // rules have been read and reported.
            var list = new List<DialogueOpening>();
            if (root["openings"] == null || root["openings"].Type == JTokenType.Null) return list;

            // Up to MaxOpenings (16) rules are allowed, and an empty list is accepted.
            JArray arr = r.Array(root, "openings", 0, MaxOpenings, false,
                "the rules for where the conversation starts",
                "\"openings\": [ { \"when\": { \"type\": \"player_flag\", \"flag\": \"alive:flag/met\" }, \"goto\": \"welcome_back\" } ]",
                "The conversation would not start where you meant it to for some players.");
            if (arr == null) return null;

            bool ok = true;
            foreach (JToken item in arr)
            {
                JObject o = item as JObject;
                if (o == null)
                {
                    r.WrongType(item, "openings", "a list of rules in curly braces",
                        "{ \"when\": { … }, \"goto\": \"welcome_back\" }");
                    ok = false;
                    continue;
                }
                int before = r.Report.ErrorCount;

                r.UnknownFields(o, OpeningFields, "an opening rule");

                // ReadOptional accepts a missing field, so a missing "when" is reported separately
                // here.
                if (o["when"] == null || o["when"].Type == JTokenType.Null)
                    r.Missing(o, "when", "who the rule is for");
                ALIVE.Core.Content.Conditions.Condition when = ConditionReader.ReadOptional(r, o, "when",
                    "The conversation would not start where you meant it to for some players.");

                string target = r.RequiredString(o, "goto", "the line these players start at");
                string note = r.OptionalText(o, "note", 250);

                // The node ids are already known, so an opening's target is resolved as it is
                // read.
                if (target != null) CheckRef(r, o, "goto", target, ids,
                    "The conversation would not start where you meant it to for some players.");

                // A rule with any new error, or without a condition or target, is left out and the
                // whole list becomes null.
                if (r.Report.ErrorCount > before || when == null || target == null) { ok = false; continue; }
                list.Add(new DialogueOpening(when, target, note));
            }
            return ok ? list : null;
        }

        /// <summary>
        /// The answers a node offers the player — its own, or those of the node it
        /// borrows them from. An unknown id falls back to the node's own answers.
        /// </summary>
        private static IReadOnlyList<DialogueOption> AnswersOf(DialogueNode n, Dictionary<string, DialogueNode> byId)
        {
            // If answers_from does not resolve, the node's own options are used.
            return n.AnswersFrom != null && byId.TryGetValue(n.AnswersFrom, out DialogueNode from)
                ? from.Options : n.Options;
        }

        private static void CheckMenu(FieldReader r, JObject o, DialogueNode n, IList<DialogueNode> nodes)
        {
            // Read calls this only after answers_from has resolved, so a null here is only a
            // guard.
            DialogueNode from = nodes.FirstOrDefault(x => string.Equals(x.NodeId, n.AnswersFrom, StringComparison.Ordinal));
            if (from == null) return;

            // Three shapes are reported: a node that points at itself, a node that borrows from a
            // node which itself borrows (only one step is allowed), and a node that borrows from
            // one with no options.
            string why = string.Equals(from.NodeId, n.NodeId, StringComparison.Ordinal)
                ? "Node \"" + n.NodeId + "\" offers its own answers through \"answers_from\", which points at itself."
                : from.AnswersFrom != null
                    ? "Node \"" + n.NodeId + "\" offers the answers of \"" + from.NodeId + "\", which offers the answers of \"" + from.AnswersFrom + "\" in turn."
                    : from.Options.Count == 0
                        ? "Node \"" + n.NodeId + "\" offers the answers of \"" + from.NodeId + "\", which has no answers of its own."
                        : null;
            if (why == null) return;

            r.Add("VE_S2-004", o["answers_from"],
                why, "The player would be given nothing to choose.",
                "Point \"answers_from\" at a line that has its own answers.");
        }

        private static void CheckAutoLoops(FieldReader r, JArray arr, List<DialogueNode> nodes,
            Dictionary<string, DialogueNode> byId, Dictionary<string, int> index)
        {
            // Loops are keyed by their sorted member ids, so a loop reached from several starting
            // nodes is reported once.
            var reported = new HashSet<string>(StringComparer.Ordinal);
            foreach (DialogueNode start in nodes)
            {
                var trail = new List<string>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                DialogueNode at = start;
                // The walk goes on only through pure narration: not an end node, with no options
                // of its own, no conditions, and an auto_advance to follow.
                while (at != null && at.NodeType != NodeType.End && at.Options.Count == 0 && at.Conditions == null && at.AutoAdvance != null)
                {
                    if (!seen.Add(at.NodeId))
                    {
                        // The loop is the part of the trail from the first visit of the repeated
                        // node. For a→b→c→b, the trail is [a, b, c], the loop is [b, c], the key
                        // is "b>c" and the message reads "b → c → b".
                        int n = trail.IndexOf(at.NodeId);
                        var loop = trail.Skip(n).ToList();
                        string key = string.Join(">", loop.OrderBy(x => x, StringComparer.Ordinal));
                        if (!reported.Add(key)) break;
                        r.Add("VE_S2-017", arr[index[loop[0]]],
                            "These nodes advance into each other in a loop with nothing for the player to choose: " +
                                string.Join(" → ", loop) + " → " + loop[0] + ".",
                            "The conversation would repeat forever, running any effects on those nodes each time round.",
                            "End the loop: give one node \"options\", point an \"auto_advance\" somewhere outside it, or make one an end node.");
                        break;
                    }
                    trail.Add(at.NodeId);
                    // An auto_advance that names no read node sets at to null, which ends the
                    // walk.
                    byId.TryGetValue(at.AutoAdvance, out at);
                }
            }
        }

        // ------------------------------------------------------------------
        // Field lists
        // ------------------------------------------------------------------

        private static readonly string[] KindFields = {
            "root_node", "nodes", "default_speaker", "on_first_meeting", "fallback_node",
            "abort_on_distance", "session_timeout_seconds", "openings", "layout",
        };

        /// <summary>
        /// Fields allowed in one opening rule. Any other field is reported as unknown.
        /// </summary>
        private static readonly string[] OpeningFields = {
            "when", "goto", "note",
        };

        /// <summary>
        /// Values of variants_mode. The node is built with InTurn for anything that is not "random"
        /// or "once_each".
        /// </summary>
        private static readonly string[] VariantModes = { "in_turn", "random", "once_each" };
        /// <summary>
        /// Values of an option's "once". Leaving it out means Always.
        /// </summary>
        private static readonly string[] OnceWords = { "talk", "ever" };

        /// <summary>
        /// Fields allowed on a node. Any other field is reported by UnknownFields in ReadNode.
        /// </summary>
        private static readonly string[] NodeFields = {
            "node_id", "speaker", "text", "text_variants", "node_type", "conditions", "else_goto",
            "on_enter", "options", "auto_advance", "auto_advance_delay_ms", "portrait_emote",
            "activity_log", "answers_from", "variants_mode", "when_no_answers", "scene",
        };

        /// <summary>
        /// Fields allowed on an option. Any other field is reported by UnknownFields in ReadOption.
        /// </summary>
        private static readonly string[] OptionFields = {
            "option_id", "text", "conditions", "hidden_when_unavailable", "unavailable_text",
            "goto", "close", "effects", "order", "once",
        };

        /// <summary>
        /// Values of node_type. ParseType turns them into NodeType, and "say" is the default.
        /// </summary>
        private static readonly string[] NodeTypes = { "say", "choice", "action", "end" };
    }
}
