/*
 * Draws the conversation and quest pages of the shop editor, steered entirely by the shared
 * selection string _treeSel. Keys take the forms "conv", "open:…", "n:<nodeId>",
 * "o:<nodeId>/<optionId>", "q" and "q.…". Each draw method reads the key, and if its target no
 * longer exists it falls back and rewrites _treeSel. Buttons only set a new key, so the new target
 * is drawn on a later frame. Confirm records a pending question that AskConfirm later shows
 * through Popups, and the remaining helpers shorten text and build the small marks shown after
 * lines and answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Client;
using ALIVE.Core.Client.Editing;
using UnityEngine;

namespace ALIVE.Client;

internal sealed partial class ShopEditorView
{
    /// <summary>The opening part of a conversation: which openings it takes, and at what line.</summary>
    private void DrawConversationReading(DialogueForm talk)
    {
        // A fresh word-wrapping copy of the skin's label style is built on every call and shared
        // by all the text labels below, so long lines wrap instead of widening the page.
        GUIStyle scene = new GUIStyle(GUI.skin.label) { wordWrap = true };
        // The conversation root and any "open:" key show the same opening summary and return
        // early, so nothing about individual lines is drawn for them.
        if (_treeSel == "conv" || _treeSel.StartsWith("open:", StringComparison.Ordinal))
        {
            RuneSkin.Header("How it starts");
            // The openings come back in order and are numbered from 1. Order matters, because the
            // first rule that fits the player wins.
            IReadOnlyList<(string Condition, string Goto, string AndGoals)> openings = Openings(talk);
            for (int i = 0; i < openings.Count; i++)
            {
                // For example, an opening with condition "they carry a key" and goto "gate" reads:
                // 1. If they carry a key, it starts at “Open the gate”. Goals are appended in
                // brackets only when AndGoals is non-empty.
                GUILayout.Label(
                    $"{(i + 1).ToString(CultureInfo.InvariantCulture)}. If {openings[i].Condition}, it starts at \u201C{LineOf(talk, openings[i].Goto)}\u201D.{(openings[i].AndGoals.Length > 0 ? $"  ({openings[i].AndGoals})" : string.Empty)}",
                    scene);
            }

            if (talk.FirstMeeting.Length > 0)
            {
                GUILayout.Label($"The first time they speak to the NPC, it starts at \u201C{LineOf(talk, talk.FirstMeeting)}\u201D.", scene);
            }

            // The word is "Otherwise" when any opening or a first-meeting start was listed above.
            // With neither, the root is the only start, so it reads "It always".
            GUILayout.Label($"{(openings.Count > 0 || talk.FirstMeeting.Length > 0 ? "Otherwise" : "It always")} starts at \u201C{LineOf(talk, talk.RootNode)}\u201D.", scene);
            Hint("The first rule that fits the player decides where the talk begins.");
            return;
        }

        // An answer key is "o:<nodeId>/<optionId>". Only a key that splits on '/' into exactly two
        // parts is looked up; anything else is treated as a missing answer.
        if (_treeSel.StartsWith("o:", StringComparison.Ordinal))
        {
            string[] parts = _treeSel.Substring(2).Split('/');
            NodeForm owner2 = parts.Length == 2 ? talk.Node(parts[0]) : null;
            // The answer is found among the owner's options by exact ordinal id, and the first
            // match wins.
            OptionForm option = owner2?.Options.FirstOrDefault(o => string.Equals(o.OptionId, parts[1], StringComparison.Ordinal));
            if (owner2 != null && option != null)
            {
                RuneSkin.Header("The player can answer");
                // Pressing this only changes the selection. The rest of this answer is still drawn
                // in the current frame, and the owning line shows on the next one.
                if (GUILayout.Button($"To  NPC: {Short(owner2.Line, ShortLine)}", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                {
                    _treeSel = $"n:{owner2.NodeId}";
                }

                GUILayout.Label($"\u201C{option.Line}\u201D", scene);
                string listenOnce = OnceWords(option);
                if (listenOnce.Length > 0)
                {
                    RuneSkin.Line(listenOnce, RuneSkin.Steel);
                }

                if (option.HasCondition)
                {
                    GUILayout.Label($"Offered only when {option.ConditionWords(Named)}.", scene);
                }

                string listenEffects2 = option.EffectWords(Named);
                if (listenEffects2.Length > 0)
                {
                    GUILayout.Label($"Choosing it {listenEffects2}.", scene);
                }

                // An empty Goto means picking this answer ends the conversation.
                if (option.Goto.Length > 0)
                {
                    if (GUILayout.Button($"Leads to  NPC: {LineOf(talk, option.Goto)}  ▸", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                    {
                        _treeSel = $"n:{option.Goto}";
                        // Returns at once after changing the selection, so no further answer
                        // widgets are laid out in this pass.
                        return;
                    }
                }
                else
                {
                    GUILayout.Label("The conversation ends here.", scene);
                }

                return;
            }

            // The answer or its line is gone, so the selection moves to the owning line if it
            // still exists, else to the root. The code then falls through and draws that line in
            // this same call.
            _treeSel = owner2 != null ? $"n:{owner2.NodeId}" : $"n:{talk.RootNode}";
        }

        // Any key that is not "n:" falls back to the root node's id.
        string nodeId = _treeSel.StartsWith("n:", StringComparison.Ordinal) ? _treeSel.Substring(2) : talk.RootNode;
        var nodes = talk.Nodes;
        // This is a three-step fallback: the selected node, then the root, then the first node in
        // the list. Null results only when the conversation has no nodes at all.
        NodeForm node = talk.Node(nodeId) ?? talk.Node(talk.RootNode) ?? (nodes.Count > 0 ? nodes[0] : null);
        if (node == null)
        {
            Hint("This conversation has no lines.");
            return;
        }

        RuneSkin.Header(node.NodeId == talk.RootNode ? "The NPC opens with" : "The NPC says");
        ReachedFrom(talk, node);

        // The line's own speaker wins, and the conversation's default speaker fills in when it is
        // empty. When both are empty, no speaker row is drawn.
        string speaker = node.Speaker.Length > 0 ? node.Speaker : talk.DefaultSpeaker;
        if (speaker.Length > 0)
        {
            RuneSkin.Line($"{speaker}{(node.Emote.Length > 0 ? $"  ({node.Emote})" : string.Empty)}", RuneSkin.GoldBright);
        }

        // A blank or whitespace-only line reads as a closing for "end" nodes and as "(nothing)"
        // for any other type.
        GUILayout.Label(
            node.Line.Trim().Length > 0 ? $"\u201C{node.Line}\u201D"
            : node.NodeType == "end" ? "(says nothing; the conversation closes)"
            : "(nothing)",
            scene);
        foreach (string variant in node.Variants)
        {
            GUILayout.Label($"or: \u201C{variant}\u201D", scene);
        }

        string lineScene = node.Scene;
        if (lineScene.Length > 0)
        {
            RuneSkin.Line($"Scene: {lineScene}", RuneSkin.Steel);
        }

        if (node.HasCondition)
        {
            // The else-target is named only when ElseGoto is set; otherwise the sentence just
            // ends.
            GUILayout.Label($"Said only when {node.ConditionWords(Named)}{(node.ElseGoto.Length > 0 ? $"; otherwise \u201C{LineOf(talk, node.ElseGoto)}\u201D." : ".")}", scene);
        }

        string listenEffects = node.WhenReachedWords(Named);
        if (listenEffects.Length > 0)
        {
            GUILayout.Label($"Reaching it {listenEffects}.", scene);
        }

        if (node.NodeType == "end")
        {
            GUILayout.Label("The conversation ends here.", scene);
        }

        // Because of the short-circuit, the "Then" button is drawn only for "say" nodes that have
        // an AutoAdvance target.
        if (node.NodeType == "say" && node.AutoAdvance.Length > 0
            && GUILayout.Button($"Then  NPC: {LineOf(talk, node.AutoAdvance)}  ▸", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
        {
            _treeSel = $"n:{node.AutoAdvance}";
        }

        // Only "choice" nodes list answers and the "nothing left to ask" link, so every other node
        // type stops here.
        if (node.NodeType != "choice")
        {
            return;
        }

        // A choice line with AnswersFrom borrows the answers of another line instead of its own.
        // If that id names no node, owner is null and neither branch below draws anything.
        NodeForm owner = node.AnswersFrom.Length > 0 ? talk.Node(node.AnswersFrom) : node;
        if (owner != null && owner != node)
        {
            // Borrowed answers are not listed here. Instead a link jumps to the line that owns
            // them.
            if (GUILayout.Button($"The answers of  NPC: {Short(owner.Line, 50)} that are still open  ▸", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
            {
                _treeSel = $"n:{owner.NodeId}";
            }
        }
        else if (owner != null)
        {
            GUILayout.Space(4f);
            GUILayout.Label("The player can say:", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            // The answers are a level of their own, so they are shown the same way rather than crowded into the line above them.
            foreach (OptionForm option in owner.Options)
            {
                string listenOnce = OnceWords(option);
                // Each answer caption carries its once-limit and an "only sometimes" mark when it
                // has a condition. Pressing it selects the answer with an "o:" key built from the
                // owner's id.
                if (GUILayout.Button(
                        $"You: {Short(option.Line, ShortLine)}{(listenOnce.Length > 0 ? $"  · {listenOnce}" : string.Empty)}{(option.HasCondition ? "  · only sometimes" : string.Empty)}",
                        RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                {
                    _treeSel = $"o:{owner.NodeId}/{option.OptionId}";
                }
            }
        }

        string whenSilent = node.WhenNoAnswers;
        // This link is drawn only when WhenNoAnswers names a target, and it is reached only for
        // choice lines.
        if (whenSilent.Length > 0 && GUILayout.Button($"When nothing is left to ask  NPC: {LineOf(talk, whenSilent)}  ▸", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
        {
            _treeSel = $"n:{whenSilent}";
        }
    }

    /// <summary>The ways a conversation can open, each with the place it opens at.</summary>
    private IReadOnlyList<(string Condition, string Goto, string AndGoals)> Openings(DialogueForm talk)
    {
        // This forwards the Named resolver so that conditions in openings read with display names.
        return talk.OpeningWords(Named);
    }

    /// <summary>The line at the place; a place that leads nowhere is still named, so it can be put right.</summary>
    private static string LineOf(DialogueForm talk, string nodeId)
    {
        NodeForm node = talk.Node(nodeId);
        // A missing node returns the raw id unshortened, so a broken link stays visible. A node
        // with a blank line shows as its bracketed id, for example "[greet]".
        return node != null ? Short(node.Line.Trim().Length > 0 ? node.Line : $"[{nodeId}]", ShortLine) : nodeId;
    }

    /// <summary>How often an answer can be picked.</summary>
    private static string OnceWords(OptionForm option)
    {
        // "talk" and "ever" are the only values that produce words; any other value yields no
        // mark.
        return option.Once switch
        {
            "talk" => "once per talk",
            "ever" => "once ever",
            _ => string.Empty
        };
    }

    /// <summary>
    /// This is the editing counterpart of DrawConversationReading and parses the same keys. Here,
    /// however, the root opens the settings, an answer opens DrawAnswer, and a line opens DrawNode.
    /// </summary>
    private void DrawConversationPart(DialogueForm talk)
    {
        // "Conversation" itself is where the start is; the steps are the branch selected.
        if (_treeSel == "conv")
        {
            RuneSkin.Header("Where it opens");
            DrawConversationSettings(talk);
            return;
        }

        if (_treeSel.StartsWith("o:", StringComparison.Ordinal))
        {
            string[] parts = _treeSel.Substring(2).Split('/');
            NodeForm owner = parts.Length == 2 ? talk.Node(parts[0]) : null;
            OptionForm option = owner?.Options.FirstOrDefault(o => string.Equals(o.OptionId, parts[1], StringComparison.Ordinal));
            if (owner != null && option != null)
            {
                DrawAnswer(talk, owner, option);
                return;
            }

            // A stale answer key falls back to its line or the root, and the code then continues
            // into the line view below.
            _treeSel = owner != null ? $"n:{owner.NodeId}" : $"n:{talk.RootNode}";
        }

        string nodeId = _treeSel.StartsWith("n:", StringComparison.Ordinal) ? _treeSel.Substring(2) : talk.RootNode;
        var nodes = talk.Nodes;
        NodeForm node = talk.Node(nodeId) ?? talk.Node(talk.RootNode) ?? (nodes.Count > 0 ? nodes[0] : null);
        if (node == null)
        {
            Hint("This conversation has no lines yet.");
            return;
        }

        // After a fallback the key is rewritten to the node actually drawn, so the tree highlights
        // what is shown. The check avoids reassigning when the key already matches.
        if (!string.Equals(_treeSel, $"n:{node.NodeId}", StringComparison.Ordinal))
        {
            _treeSel = $"n:{node.NodeId}";
        }

        RuneSkin.Header(node.NodeId == talk.RootNode ? "The NPC opens with" : "The NPC says");
        ReachedFrom(talk, node);
        DrawNode(talk, node);
    }

    /// <summary>Every answer that leads to this line, each a button to that answer.</summary>
    private void ReachedFrom(DialogueForm talk, NodeForm node)
    {
        // Every option of every node is scanned for a Goto equal to this line's id, compared
        // ordinally. This includes answers on this same line that loop back to it.
        List<(NodeForm Line, OptionForm Answer)> reached = talk.Nodes
            .SelectMany(n => n.Options.Where(o => o.Goto == node.NodeId).Select(o => (Line: n, Answer: o)))
            .ToList();
        // A line that no answer reaches, such as an opening target, shows no "Reached from" row.
        if (reached.Count == 0)
        {
            return;
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Reached from", GUILayout.Width(110f));
        GUILayout.BeginVertical();
        foreach ((NodeForm line, OptionForm answer) in reached)
        {
            // Each button selects that answer, using the key of the line that owns it.
            if (GUILayout.Button($"You: {Short(answer.Line, 50)}   (to \"{Short(line.Line, 30)}\")", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
            {
                _treeSel = $"o:{line.NodeId}/{answer.OptionId}";
            }
        }

        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }

    /// <summary>One answer: the line it answers, the answer itself, and where it leads.</summary>
    private void DrawAnswer(DialogueForm talk, NodeForm owner, OptionForm option)
    {
        RuneSkin.Header("The player can answer");
        GUILayout.BeginHorizontal();
        GUILayout.Label("To", GUILayout.Width(110f));
        if (GUILayout.Button($"NPC: {Short(owner.Line, ShortLine)}", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
        {
            _treeSel = $"n:{owner.NodeId}";
        }

        GUILayout.EndHorizontal();
        // The answer's own fields are edited by DrawOption between the "To" row and the "Leads to"
        // row.
        DrawOption(talk, owner, option);

        GUILayout.Space(6f);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Leads to", GUILayout.Width(110f));
        if (option.Goto.Length > 0)
        {
            NodeForm into = talk.Node(option.Goto);
            // A Goto naming no node still shows its raw id on the button, so the broken link can
            // be followed and seen.
            if (GUILayout.Button($"NPC: {(into != null ? Short(into.Line, ShortLine) : option.Goto)}  ▸", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
            {
                _treeSel = $"n:{option.Goto}";
            }
        }
        else
        {
            GUILayout.Label("nothing: the conversation ends here.");
            if (GUILayout.Button("+ A reply from the NPC", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.ExpandWidth(false)))
            {
                // The new line is created inside Change. It is a "choice" line holding an
                // ellipsis, built from the answer's id, and the answer is pointed at whatever id
                // AddNode returns before the selection moves to it.
                Change(() =>
                {
                    NodeForm reply = talk.AddNode(option.OptionId, "choice", "\u2026");
                    option.Goto = reply.NodeId;
                    _treeSel = $"n:{reply.NodeId}";
                });
            }
        }

        GUILayout.EndHorizontal();
        Hint("Pick where it leads with the list above (\u2192), to join a line that is already there, or make a new reply here. A new reply starts with a Farewell answer.");
    }

    /// <summary>One quest: its questgiver, what it is about, and how it is finished.</summary>
    private void DrawQuestPart(QuestForm quest)
    {
        // The objective id is everything after the six-character "q.obj:" prefix.
        if (_treeSel.StartsWith("q.obj:", StringComparison.Ordinal))
        {
            string objectiveId = _treeSel.Substring(6);
            ObjectiveForm objective = quest.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
            if (objective != null)
            {
                RuneSkin.Header("Step");
                DrawObjective(quest, objective);
                return;
            }

            // The step no longer exists, so the page falls back to the list of steps and the
            // switch below draws it.
            _treeSel = "q.steps";
        }

        // Each known section key draws its own page. Any other key, including plain "q", resets to
        // the quest overview.
        switch (_treeSel)
        {
            case "q.people":
                RuneSkin.Header("Who gives it, and who takes it back");
                DrawQuestPeople(quest);
                return;
            case "q.who":
                RuneSkin.Header("Who can take it");
                DrawQuestWho(quest);
                return;
            case "q.time":
                RuneSkin.Header("Time limit");
                DrawQuestTime(quest);
                return;
            case "q.steps":
                RuneSkin.Header("Steps");
                DrawQuestSteps(quest);
                return;
            case "q.rewards":
                RuneSkin.Header("Rewards");
                DrawQuestRewards(quest);
                return;
            case "q.fail":
                RuneSkin.Header("If it fails");
                DrawQuestFail(quest);
                return;
            default:
                _treeSel = "q";
                RuneSkin.Header("Quest");
                DrawQuestOverview(quest);
                return;
        }
    }

    /// <summary>Asks the question; does not answer it.</summary>
    private void Confirm(string key, string title, string text, Action act, string yes = "Delete")
    {
        // Only records the question. The current Popups is stored so that AskConfirm shows the
        // question only while that same host is in place.
        _confirmYes = yes;
        _confirmKey = key;
        _confirmTitle = title;
        _confirmText = text;
        _confirmAct = act;
        _confirmIn = Popups;
    }

    /// <summary>Shows the question's own page, once, whenever one is waiting.</summary>
    private void AskConfirm()
    {
        // An empty key means nothing is pending. A different Popups instance since Confirm also
        // suppresses the question.
        if (_confirmKey.Length == 0 || _confirmIn != Popups)
        {
            return;
        }

        // The confirming button copies the action to a local and clears the pending state before
        // running it. That way an action that calls Confirm again keeps its new question. "Keep
        // it" clears the state without running anything.
        Popups.Ask(_confirmKey, _confirmTitle,
            new[] { (_confirmText, RuneSkin.Amber) },
            new[]
            {
                new PopupButton(_confirmYes, () => { Action act = _confirmAct; _confirmKey = string.Empty; _confirmAct = null; act?.Invoke(); }, true, true, false),
                new PopupButton("Keep it", () => { _confirmKey = string.Empty; _confirmAct = null; }, true, false, false)
            });
    }

    /// <summary>One line of text, cut when too long.</summary>
    private static string Short(string text, int most)
    {
        // Null counts as empty, and line breaks become spaces, so the result always fits on one
        // row.
        string line = (text ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (line.Length == 0)
        {
            return "(nothing yet)";
        }

        // The cut keeps most minus one characters plus an ellipsis, so the result is exactly most
        // long. For example, most 5 turns "abcdefg" into "abcd…". A long text needs most to be at
        // least 1.
        return line.Length > most ? line.Substring(0, most - 1) + "…" : line;
    }

    /// <summary>Word after a line that can end the talk there.</summary>
    private static string NodeSuffix(NodeForm node)
    {
        return node.NodeType == "end" ? "  · ends" : string.Empty;
    }

    /// <summary>Marks after an answer: how often it can be picked, and whether it ends the talk or leads nowhere.</summary>
    private static string AnswerMarks(DialogueForm talk, OptionForm option)
    {
        // The marks join in order. For example, an answer that can be picked once ever and points
        // at a missing line reads "  · once ever  · ⚠ leads nowhere".
        return (OnceWords(option).Length > 0 ? $"  · {OnceWords(option)}" : string.Empty)
            + (option.Goto.Length == 0 ? "  · ends" : talk.Node(option.Goto) == null ? "  · ⚠ leads nowhere" : string.Empty);
    }

    /// <summary>Word after an answer.</summary>
    private static string AnswerSuffix(DialogueForm talk, OptionForm option)
    {
        // Marks are appended in a fixed order: the condition mark, then the effects, then an end
        // or broken-link mark.
        string suffix = string.Empty;
        if (option.HasCondition)
        {
            suffix += "  · if…";
        }

        IReadOnlyList<EffectRow> answerDoes = option.Effects;
        if (answerDoes.Count > 0)
        {
            // Effect types are turned into words by EditorWords.Effect and joined with commas
            // after an arrow.
            suffix += $"  ⇒ {string.Join(", ", answerDoes.Select(e => EditorWords.Effect(e.Type)))}";
        }

        // An empty Goto means the answer ends the talk. A Goto that names no node is flagged as
        // leading nowhere.
        if (option.Goto.Length == 0)
        {
            suffix += "  · ends";
        }
        else if (talk.Node(option.Goto) == null)
        {
            suffix += "  · ⚠ leads nowhere";
        }

        return suffix;
    }

    /// <summary>One row of the tree.</summary>
    private sealed class TreeRow
    {
        internal string Key { get; }

        /// <summary>How far from the root.</summary>
        internal int Depth { get; }

        /// <summary>What the caption says.</summary>
        internal string Text { get; }

        /// <summary>The caption's colour.</summary>
        internal Color Tone { get; }

        /// <summary>What tapping the caption selects.</summary>
        internal string Select { get; }

        /// <summary>Whether the row can open out.</summary>
        internal bool Expandable { get; }

        /// <summary>Whether it is open.</summary>
        internal bool Expanded { get; }

        internal bool Detail { get; }

        /// <summary>
        /// Rows are by default not expandable, shown as expanded, and not marked as detail.
        /// </summary>
        internal TreeRow(string key, int depth, string text, Color tone, string select, bool expandable = false, bool expanded = true, bool detail = false)
        {
            Key = key;
            Depth = depth;
            Text = text;
            Tone = tone;
            Select = select;
            Expandable = expandable;
            Expanded = expanded;
            Detail = detail;
        }
    }

    private void DeleteContent()
    {
        // The content is deleted with the reason currently entered in the admin fields.
        Editor.Delete(_admin.Reason);
    }

    /// <summary>How long a sale limit lasts.</summary>
    private static readonly string[] EntryWindows = { "day", "restock", "ever" };

    /// <summary>How long a trade limit lasts.</summary>
    private static readonly string[] TradeWindows = { "day", "week", "ever" };

    /// <summary>The ways a shop's goods come back.</summary>
    private static readonly string[] RestockModes = { "interval", "daily", "never", "manual" };

    /// <summary>The clocks time can be counted by.</summary>
    private static readonly string[] Clocks = { "game", "real" };

    /// <summary>The biomes a zone can lie in, in the order a player walks past them; the word stored in the edit is first.</summary>
    private static readonly (string Id, string Name)[] BiomeNames =
    {
        ("Meadows", "Meadows"), ("BlackForest", "Black Forest"), ("Swamp", "Swamp"), ("Mountain", "Mountain"),
        ("Plains", "Plains"), ("Mistlands", "Mistlands"), ("AshLands", "Ashlands"), ("DeepNorth", "Deep North"), ("Ocean", "Ocean")
    };

    /// <summary>The skills a talk can hinge on, by the game's skill names.</summary>
    private static readonly string[] Skills =
    {
        "Swords", "Knives", "Clubs", "Polearms", "Spears", "Blocking", "Axes", "Bows", "ElementalMagic", "BloodMagic", "Unarmed",
        "Pickaxes", "WoodCutting", "Crossbows", "Jump", "Sneak", "Run", "Swim", "Fishing", "Cooking", "Farming", "Crafting"
    };

    /// <summary>Creature ids worth offering.</summary>
    private static readonly string[] Creatures =
    {
        "Boar", "Deer", "Neck", "Greyling", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Troll", "Skeleton", "Ghost",
        "Draugr", "Draugr_Elite", "Blob", "Leech", "Surtling", "Wraith", "Wolf", "Fenring", "Drake", "StoneGolem",
        "Goblin", "GoblinBrute", "GoblinShaman", "Deathsquito", "Lox", "Seeker", "SeekerBrute", "Tick", "Gjall", "Charred_Melee", "Morgen"
    };

    /// <summary>Hair colours as seen in the world.</summary>
    private static readonly (string Name, double[] Value)[] HairColours =
        { ("black", new[] { 0.1, 0.08, 0.07 }), ("dark brown", new[] { 0.25, 0.17, 0.1 }), ("brown", new[] { 0.4, 0.3, 0.2 }), ("auburn", new[] { 0.55, 0.27, 0.13 }), ("copper", new[] { 0.72, 0.4, 0.2 }), ("blond", new[] { 0.85, 0.7, 0.45 }), ("ash", new[] { 0.6, 0.58, 0.55 }), ("white", new[] { 0.95, 0.95, 0.92 }) };

    /// <summary>Skin tones as seen in the world.</summary>
    private static readonly (string Name, double[] Value)[] SkinTones = { ("pale", new double[] { 1, 1, 1 }), ("fair", new[] { 0.9, 0.8, 0.7 }), ("tan", new[] { 0.8, 0.65, 0.5 }), ("olive", new[] { 0.65, 0.48, 0.35 }), ("brown", new[] { 0.45, 0.32, 0.22 }), ("dark", new[] { 0.3, 0.2, 0.14 }) };

    /// <summary>The places a wearer wears things.</summary>
    private static readonly string[] SlotNames = { "Head", "Chest", "Legs", "Cape", "Belt", "Right hand", "Left hand" };

    /// <summary>Cloth colours as seen in the world.</summary>
    private static readonly (string Name, double[] Value)[] ClothColours =
    {
        ("as made", new[] { 1.0, 1.0, 1.0 }), ("red", new[] { 0.75, 0.22, 0.2 }), ("blue", new[] { 0.25, 0.4, 0.75 }), ("green", new[] { 0.3, 0.6, 0.3 }),
        ("yellow", new[] { 0.9, 0.8, 0.35 }), ("brown", new[] { 0.55, 0.4, 0.28 }), ("purple", new[] { 0.55, 0.3, 0.65 }), ("black", new[] { 0.2, 0.2, 0.2 })
    };

    /// <summary>The shapes a dressed npc can stand in.</summary>
    private static readonly PopupChoice[] Bodies =
    {
        new PopupChoice("man", "a man", true, ""),
        new PopupChoice("woman", "a woman", true, ""),
        new PopupChoice("model", "a creature, character or object from the game or a mod…", true, "")
    };

    /// <summary>Its label's colour, as offered here.</summary>
    private static readonly (string Name, double[] Value)[] LabelColours =
    {
        ("gold", new[] { 0.902, 0.804, 0.576 }), ("white", new[] { 0.96, 0.95, 0.92 }), ("amber", new[] { 1.0, 0.63, 0.24 }), ("moss", new[] { 0.56, 0.75, 0.4 }),
        ("steel", new[] { 0.498, 0.639, 0.749 }), ("rust", new[] { 0.81, 0.4, 0.31 }), ("heather", new[] { 0.63, 0.56, 0.72 }), ("ash", new[] { 0.62, 0.62, 0.6 })
    };
}
