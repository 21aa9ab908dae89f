using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    public sealed class DialogueForm : JsonForm
    {
        public DialogueForm(JObject root)
            : base(root)
        {
        }

        public static DialogueForm New(string name, string displayName)
        {
            // The seed is valid as made: root_node names the one node, and that choice node
            // already holds a closing answer.
            return new DialogueForm(new JObject
            {
                ["kind"] = "dialogue",
                ["id"] = "alive:dialogue/" + name,
                ["schema_version"] = 1,
                ["display_name"] = displayName ?? string.Empty,
                ["root_node"] = "greet",
                ["nodes"] = new JArray
                {
                    new JObject
                    {
                        ["node_id"] = "greet",
                        ["node_type"] = "choice",
                        ["text"] = "Well met.",
                        ["options"] = new JArray
                        {
                            new JObject
                            {
                                ["option_id"] = "leave",
                                ["text"] = "Farewell.",
                                ["close"] = true
                            }
                        }
                    }
                }
            });
        }

        public string RootNode
        {
            get { return Text(Root, "root_node"); }
            set { Root["root_node"] = value ?? string.Empty; }
        }

        /// <summary>The node played at the very first meeting.</summary>
        public string FirstMeeting
        {
            get { return Text(Root, "on_first_meeting"); }
            set { SetText(Root, "on_first_meeting", value); }
        }

        /// <summary>The speaker for a node that names none of its own.</summary>
        public string DefaultSpeaker
        {
            get { return Text(Root, "default_speaker"); }
        }

        /// <summary>The conditioned openings in order. Each is stated the way
        /// <see cref="FlowWords.Condition"/> reads a condition, so the one
        /// rule is not written again in each tool.</summary>
        public IReadOnlyList<(string When, string Goto, string Note)> OpeningWords(
            Func<string, string> name)
        {
            // A document without openings yields an empty list; entries that are not objects are
            // skipped.
            return (ArrayOf(Root, "openings") ?? new JArray()).OfType<JObject>()
                .Select(o => (
                    When: FlowWords.Condition(o["when"], name),
                    Goto: Text(o, "goto"),
                    Note: Text(o, "note")))
                .ToList();
        }

        public IReadOnlyList<NodeForm> Nodes
        {
            // Every read builds new wrappers over the live JSON objects: edits through a NodeForm
            // change the document, but adding to this list does not.
            get { return (ArrayOf(Root, "nodes") ?? new JArray()).OfType<JObject>().Select(o => new NodeForm(o)).ToList(); }
        }

        public IReadOnlyList<string> NodeIds
        {
            // Nodes without an id are left out; duplicate ids are not merged.
            get { return Nodes.Select(n => n.NodeId).Where(i => i.Length > 0).ToList(); }
        }

        public NodeForm Node(string nodeId)
        {
            return Nodes.FirstOrDefault(n => string.Equals(n.NodeId, nodeId, StringComparison.Ordinal));
        }

        public static readonly IReadOnlyList<string> NodeTypes = new[]
        {
            "choice", "say", "end"
        };

        /// <summary>Appends a node of the given type, with the one thing every
        /// node of that type truly needs, so the node is valid the instant it
        /// is added rather than only after the author goes and fills it in.</summary>
        public NodeForm AddNode(string baseId, string type, string text)
        {
            var nodes = ArrayOf(Root, "nodes", true)!;
            // The id is made unique against every node present: Slug("Ask Again", "node") gives
            // "ask_again", and "ask_again_2" if that is taken.
            var id = Unique(Slug(baseId, "node"), NodeIds);
            var node = new JObject
            {
                ["node_id"] = id,
                ["node_type"] = type,
                ["text"] = text ?? string.Empty
            };
            // Only a choice node gets the default answer; any other type string is stored
            // unchecked and gets nothing extra.
            if (type == "choice")
                node["options"] = new JArray
                {
                    new JObject { ["option_id"] = "leave", ["text"] = "Farewell.", ["close"] = true }
                };
            nodes.Add(node);
            return new NodeForm(node);
        }

        /// <summary>Deletes a node and lets go of every reference to it: what
        /// answering it led to, and what would have moved the conversation on
        /// to it. Nothing else is touched; an answer that had nowhere to go
        /// left is left for <see cref="DialogueValidation"/> to name.</summary>
        public void RemoveNode(NodeForm node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            var id = node.NodeId;
            // The node leaves the array before the sweep, so the loop below and the NodeIds read
            // for the root only see what remains.
            node.Root.Remove();
            foreach (var other in Nodes)
            {
                if (other.ElseGoto == id) other.ElseGoto = string.Empty;
                if (other.AutoAdvance == id) other.AutoAdvance = string.Empty;
                // Clearing answers_from on a choice node with no options of its own gives it the
                // default closing answer.
                if (other.AnswersFrom == id) other.AnswersFrom = string.Empty;
                // Clearing an option's goto through OptionForm.Goto also marks it to close, so a
                // lost target becomes the end of the conversation.
                foreach (var opt in other.Options.Where(o => o.Goto == id))
                    opt.Goto = string.Empty;
            }

            // A root pointing nowhere is not a state anyone means; point it at a
            // node that still exists, or leave it empty so the dialogue has no
            // root at all and validation names that instead of dangling.
            var remains = NodeIds;
            // The replacement root is the first remaining node with an id, in document order.
            if (RootNode == id) RootNode = remains.Count > 0 ? remains[0] : string.Empty;
            if (FirstMeeting == id) FirstMeeting = string.Empty;
        }

        /// <summary>The nodes whose answers come from this one, so nothing
        /// written here is asked for twice. Empty for an ordinary node.</summary>
        public IReadOnlyList<string> OfferedAgainBy(string nodeId)
        {
            // The length check stops an empty nodeId from matching every ordinary node, whose
            // answers_from is empty.
            return Nodes.Where(n =>
                n.AnswersFrom.Length > 0 && string.Equals(n.AnswersFrom, nodeId, StringComparison.Ordinal))
                .Select(n => n.NodeId).ToList();
        }

        /// <summary>The nodes whose own answers can stand for the given one,
        /// so the relationship can be made, or made plain, from the list
        /// itself. A node that already asks someone else's questions is
        /// never offered.</summary>
        public IReadOnlyList<NodeForm> Menus(string exceptId)
        {
            // Leaving out borrowers means a node never takes its answers from one that itself
            // borrows them. Choices with no options are left out too.
            return Nodes.Where(n =>
                n.NodeType == "choice" && n.AnswersFrom.Length == 0 &&
                n.Options.Count > 0 && !string.Equals(n.NodeId, exceptId, StringComparison.Ordinal)).ToList();
        }

        /// <summary>Lays down the ordinary shape of a quest an NPC runs:
        /// offered when it is available, held open while it is active, and
        /// thanked once it is ready to turn in. Three answers on this node,
        /// and two new nodes their consequences are spoken on, so the
        /// conversation can be followed through without wiring each one
        /// up by hand.</summary>
        public void AddQuestLines(NodeForm node, string questId, string questName)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            // An empty quest id adds nothing, not even the two nodes.
            if (string.IsNullOrEmpty(questId)) return;

            // The stem is the part after the last '/', or the whole id when there is none:
            // "alive:quest/lost_ring" gives "lost_ring", so the new nodes are "lost_ring_given"
            // and "lost_ring_thanks".
            var stem = Slug(questId.Substring(questId.LastIndexOf('/') + 1), "quest");
            var plain = string.IsNullOrEmpty(questName) ? "it" : questName;

            // AddNode slugs and cuts to 40 characters again, so a stem near 40 characters loses
            // its suffix and the two nodes may then differ only by Unique's number. Calling this
            // twice gives "_2" ids rather than reusing the first pair.
            var taken = AddNode(stem + "_given", "choice",
                "Good. Come back when it is done.");
            var done = AddNode(stem + "_thanks", "choice",
                "You did it. Here, as promised.");

            // Indexes 0, 1 and 2 put the three quest answers ahead of the node's existing answers,
            // in take, working, done order.
            node.InsertOption(0, new JObject
            {
                ["text"] = "I'll do it: " + plain + ".",
                ["goto"] = taken.NodeId,
                ["hidden_when_unavailable"] = true,
                ["conditions"] = new JObject
                {
                    ["type"] = "quest_state", ["quest"] = questId, ["state"] = "available"
                },
                ["effects"] = new JArray
                {
                    new JObject { ["type"] = "start_quest", ["quest"] = questId }
                }
            }, stem + "_take");

            node.InsertOption(1, new JObject
            {
                ["text"] = "I'm still working on " + plain + ".",
                ["close"] = true,
                ["hidden_when_unavailable"] = true,
                ["conditions"] = new JObject
                {
                    ["type"] = "quest_state", ["quest"] = questId, ["state"] = "active"
                }
            }, stem + "_working");

            node.InsertOption(2, new JObject
            {
                ["text"] = "It's done: " + plain + ".",
                ["goto"] = done.NodeId,
                ["hidden_when_unavailable"] = true,
                ["conditions"] = new JObject
                {
                    ["type"] = "quest_state", ["quest"] = questId, ["state"] = "ready_to_turn_in"
                },
                ["effects"] = new JArray
                {
                    new JObject { ["type"] = "complete_quest", ["quest"] = questId }
                }
            }, stem + "_done");
        }

        /// <summary>Turns text into the lower-case letters-and-underscores a
        /// node id is made of, shortened so it stays readable in listings.</summary>
        public static string Slug(string text, string fallback)
        {
            // Lower-cased first, then anything outside a-z and 0-9 becomes '_', non-ASCII letters
            // included: "Lost Ring!" gives "lost_ring" after the trim.
            var chars = (text ?? string.Empty).ToLowerInvariant()
                .Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_')
                .ToArray();
            // Only the ends are trimmed; inner runs of '_' stay.
            var id = new string(chars).Trim('_');
            if (id.Length == 0) id = fallback;
            // The cut comes after the trim, so a 40-character result can end in '_'.
            return id.Length <= 40 ? id : id.Substring(0, 40);
        }

        internal static string Unique(string id, IEnumerable<string> taken)
        {
            var have = new HashSet<string>(taken, StringComparer.Ordinal);
            if (!have.Contains(id)) return id;
            // Tries id_2, id_3 and on; the set is finite, so some candidate is free and the loop
            // ends.
            for (var n = 2; ; n++)
            {
                var candidate = id + "_" + n.ToString(CultureInfo.InvariantCulture);
                if (!have.Contains(candidate)) return candidate;
            }
        }
    }

    /// <summary>One node of a conversation: what is said, and how the
    /// conversation leaves it. A choice shows the player the lines offered;
    /// a say node shows one line and then moves on; an end node closes.</summary>
    public sealed class NodeForm : JsonForm
    {
        public NodeForm(JObject root)
            : base(root)
        {
        }

        public string NodeId { get { return Text(Root, "node_id"); } }

        public string NodeType
        {
            // A missing or empty node_type reads as "say".
            get { return Text(Root, "node_type") is { Length: > 0 } t ? t : "say"; }
            set
            {
                Root["node_type"] = value;
                // Only a choice node can take its answers from another node.
                if (value != "choice") Root.Remove("answers_from");

                // An end node keeps no answers and no continuation; answers_from is already gone
                // by this point.
                if (value == "end")
                {
                    Root.Remove("options");
                    Root.Remove("auto_advance");
                    return;
                }

                // A switch to "say" leaves existing options and auto_advance as they are.
                if (value == "choice" && Options.Count == 0)
                {
                    // A choice with no options is a dead end the player cannot act on.
                    Root["options"] = new JArray
                    {
                        new JObject { ["option_id"] = "leave", ["text"] = "Farewell.", ["close"] = true }
                    };
                    Root.Remove("auto_advance");
                }
            }
        }

        public string Speaker { get { return Text(Root, "speaker"); } set { SetText(Root, "speaker", value); } }

        public string Line { get { return Text(Root, "text"); } set { Root["text"] = value ?? string.Empty; } }

        /// <summary>Alternative readings of the line.</summary>
        public IReadOnlyList<string> Variants
        {
            get
            {
                return (Root["text_variants"] as JArray ?? new JArray()).OfType<JValue>()
                    .Where(v => v.Type == JTokenType.String)
                    .Select(v => (string)v ?? string.Empty).ToList();
            }
            set
            {
                // Blank entries are dropped, and an empty result removes the key rather than
                // storing an empty array.
                var list = (value ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
                if (list.Count == 0) Root.Remove("text_variants");
                else Root["text_variants"] = new JArray(list);
            }
        }

        public string Emote { get { return Text(Root, "portrait_emote"); } set { SetText(Root, "portrait_emote", value); } }

        /// <summary>The pause before a say node moves on, in milliseconds,
        /// kept to the limit the game reads. Zero takes the client's own.</summary>
        public long PauseMs
        {
            get { return Number(Root, "auto_advance_delay_ms", 0L); }
            set
            {
                // Zero or less removes the key; larger values are capped, so 25000 is stored as
                // 10000.
                if (value <= 0) Root.Remove("auto_advance_delay_ms");
                else Root["auto_advance_delay_ms"] = Math.Min(10000L, value);
            }
        }

        /// <summary>The node a say node moves on to, or end at when empty.</summary>
        public string AutoAdvance { get { return Text(Root, "auto_advance"); } set { SetText(Root, "auto_advance", value); } }

        /// <summary>An optional tableau the client holds while this node shows,
        /// wearing this dialogue's cast. Empty leaves it plain.</summary>
        public string Scene { get { return Text(Root, "scene"); } }

        public string WhenNoAnswers { get { return Text(Root, "when_no_answers"); } }

        /// <summary>The node whose answers this one asks, read from that
        /// node's side of the conversation, where its own words, conditions
        /// and effects ride along. Empty is an ordinary node.</summary>
        public string AnswersFrom
        {
            get { return Text(Root, "answers_from"); }
            set
            {
                // The value is stored first; what follows only reshapes the node around it.
                SetText(Root, "answers_from", value);
                if (string.IsNullOrEmpty(value))
                {
                    // Going back to an ordinary node restores the default closing answer if the
                    // node is a choice left with none.
                    if (NodeType == "choice" && Options.Count == 0)
                        Root["options"] = new JArray
                        {
                            new JObject { ["option_id"] = "leave", ["text"] = "Farewell.", ["close"] = true }
                        };
                    return;
                }

                // Cleared at once for the same reason the type is: an empty
                // options list and a continuation cannot both be true, and a
                // node that says both is the exact shape the validator refuses.
                Root["node_type"] = "choice";
                Root.Remove("options");
                Root.Remove("auto_advance");
                Root.Remove("auto_advance_delay_ms");
            }
        }

        /// <summary>True when the node keeps an answer of its own talking
        /// back, so <see cref="AnswersFrom"/> would take those answers away
        /// rather than change their meaning.</summary>
        public bool HasOwnAnswers
        {
            get
            {
                // Only the untouched default counts as no answers: one option reading "Farewell."
                // with no goto, condition or effects. Its id and close flag are not looked at.
                var o = Options;
                return o.Count > 1 || (o.Count == 1 && (o[0].Goto.Length > 0
                    || o[0].Line != "Farewell." || o[0].HasCondition || o[0].Effects.Count > 0));
            }
        }

        /// <summary>The node's condition in its simple form.</summary>
        public SimpleCondition? Condition { get { return SimpleCondition.From(Root["conditions"]); } }
        public IReadOnlyList<SimpleCondition> Conditions => SimpleCondition.AllFrom(Root["conditions"]);

        /// <summary>True when the node carries any condition at all.</summary>
        public bool HasCondition
        {
            get
            {
                var token = Root["conditions"];
                return token != null && token.Type != JTokenType.Null;
            }
        }

        /// <summary>The node's condition in plain words.</summary>
        public string ConditionWords(Func<string, string> name) =>
            FlowWords.Condition(Root["conditions"], name);

        public string WhenReachedWords(Func<string, string> name) =>
            FlowWords.Effects(Root["on_enter"], name);

        /// <summary>
        /// True when a condition exists but AllFrom gives null for it, so it cannot be shown as a
        /// simple list.
        /// </summary>
        public bool AdvancedCondition => HasCondition && Conditions == null;

        /// <summary>Replaces whatever condition is here. Null takes the
        /// condition off.</summary>
        public void SetCondition(SimpleCondition? condition)
        {
            SetConditions(condition == null ? Array.Empty<SimpleCondition>() : new[] { condition });
        }

        public void SetConditions(IReadOnlyList<SimpleCondition> conditions)
        {
            var json = SimpleCondition.AllToJson(conditions);
            if (json == null)
            {
                Root.Remove("conditions");
                // else_goto is removed together with the condition, so no branch is left without
                // one.
                Root.Remove("else_goto");
                return;
            }
            Root["conditions"] = json;
        }

        public IReadOnlyList<EffectRow> WhenReached
        {
            get => EffectRow.ListFrom(Root["on_enter"]);
            set => EffectRow.ListTo(Root, "on_enter", value);
        }

        public string ElseGoto { get { return Text(Root, "else_goto"); } set { SetText(Root, "else_goto", value); } }

        public IReadOnlyList<OptionForm> Options
        {
            get { return (Root["options"] as JArray ?? new JArray()).OfType<JObject>().Select(o => new OptionForm(o)).ToList(); }
        }

        /// <summary>Appends an option that closes the conversation, with an
        /// id minted for it at once.</summary>
        public OptionForm AddOption(string text)
        {
            // InsertOption clamps int.MaxValue to the end of the list. Ids run "option",
            // "option_2" and on.
            var option = InsertOption(int.MaxValue,
                new JObject { ["text"] = text ?? string.Empty, ["close"] = true },
                "option");
            return new OptionForm(option);
        }

        public void RemoveOption(OptionForm option)
        {
            if (option == null) throw new ArgumentNullException(nameof(option));
            // An option from another node is ignored rather than removed from there.
            if (option.Root.Parent == Root["options"]) option.Root.Remove();
        }

        /// <summary>Moves an option one place up or down the player's list,
        /// clamped at the ends. Nothing else about it changes, so it is the
        /// same line wherever it stands.</summary>
        public void MoveOption(OptionForm option, int step)
        {
            if (option == null) throw new ArgumentNullException(nameof(option));
            if (!(Root["options"] is JArray options)) return;
            var at = options.IndexOf(option.Root);
            // Only the sign of step counts, so any step moves one place and zero changes nothing.
            var to = at + Math.Sign(step);
            // An option not in this node (index -1) or a move past either end does nothing.
            if (at < 0 || to < 0 || to >= options.Count) return;
            var moving = options[at];
            options.RemoveAt(at);
            options.Insert(to, moving);
        }

        /// <summary>Adds one option built from its raw pieces, minting its id
        /// when it has none.</summary>
        internal JObject InsertOption(int at, JObject option, string baseId)
        {
            if (!(Root["options"] is JArray options))
            {
                options = new JArray();
                Root["options"] = options;
            }

            var taken = options.OfType<JObject>().Select(o => Text(o, "option_id"));
            // The minted id is unique among this node's options only.
            var id = DialogueForm.Unique(DialogueForm.Slug(baseId, "option"), taken);

            // option_id goes in first so it leads the object; an option_id among the given pieces
            // then replaces the minted one.
            var added = new JObject { ["option_id"] = id };
            foreach (var property in option.Properties()) added[property.Name] = property.Value;
            // at is clamped into 0..Count: negatives prepend, anything past the end appends.
            options.Insert(Math.Max(0, Math.Min(at, options.Count)), added);
            return added;
        }
    }

    /// <summary>One answer the player can choose. Choosing it continues the
    /// conversation at another node or closes it.</summary>
    public sealed class OptionForm : JsonForm
    {
        public OptionForm(JObject root)
            : base(root)
        {
        }

        public string OptionId { get { return Text(Root, "option_id"); } }

        public string Line { get { return Text(Root, "text"); } set { Root["text"] = value ?? string.Empty; } }

        /// <summary>An id the option leaves a mark under when chosen, for
        /// one-time-only answers. Empty when there is none.</summary>
        public string Once => Text(Root, "once");

        /// <summary>Where the conversation moves to, or empty to close it.</summary>
        public string Goto
        {
            get { return Text(Root, "goto"); }
            set
            {
                // goto and close are kept exclusive: empty closes the conversation, and any target
                // clears close.
                if (string.IsNullOrEmpty(value))
                {
                    Root.Remove("goto");
                    Root["close"] = true;
                }
                else
                {
                    Root["goto"] = value;
                    Root.Remove("close");
                }
            }
        }

        /// <summary>What the option is shown on, in the same simple form a
        /// node's own condition takes.</summary>
        public SimpleCondition? Condition { get { return SimpleCondition.From(Root["conditions"]); } }

        public IReadOnlyList<SimpleCondition> Conditions => SimpleCondition.AllFrom(Root["conditions"]);

        public bool HasCondition
        {
            get
            {
                var token = Root["conditions"];
                return token != null && token.Type != JTokenType.Null;
            }
        }

        public string ConditionWords(Func<string, string> name) =>
            FlowWords.Condition(Root["conditions"], name);

        public string EffectWords(Func<string, string> name) =>
            FlowWords.Effects(Root["effects"], name);

        public bool AdvancedCondition => HasCondition && Conditions == null;

        public void SetCondition(SimpleCondition? condition)
        {
            SetConditions(condition == null ? Array.Empty<SimpleCondition>() : new[] { condition });
        }

        public void SetConditions(IReadOnlyList<SimpleCondition> conditions)
        {
            var json = SimpleCondition.AllToJson(conditions);
            if (json == null)
            {
                Root.Remove("conditions");
                // hidden_when_unavailable goes with the conditions, so an unconditioned option
                // carries no hidden flag.
                Root.Remove("hidden_when_unavailable");
                return;
            }
            Root["conditions"] = json;
            // An option with its own unavailable_text keeps whatever hidden flag it had; otherwise
            // it is hidden when unavailable.
            if (Text(Root, "unavailable_text").Length == 0) Root["hidden_when_unavailable"] = true;
        }

        public IReadOnlyList<EffectRow> Effects
        {
            get => EffectRow.ListFrom(Root["effects"]);
            set => EffectRow.ListTo(Root, "effects", value);
        }
    }
}
