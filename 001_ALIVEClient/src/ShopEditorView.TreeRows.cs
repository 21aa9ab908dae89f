/*
 * Draws the tree window for quest and conversation forms: the form is flattened into a list of
 * TreeRow entries, drawn on the left as an indented, foldable list, and the row picked there
 * decides what the right-hand pane shows. Each frame Rows clears _rows and refills it through
 * ConversationRows or QuestRows, which recurse through NodeRows, GroupRows, StepRows and Detail,
 * and DrawRows then renders that list. Fold state lives in _collapsed, keyed by row key, so it
 * survives the per-frame rebuild. The selection is the string _treeSel, set by row clicks and by
 * the add buttons and read by DrawSelected's callees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using UnityEngine;

namespace ALIVE.Client;

internal sealed partial class ShopEditorView
{
    private void DrawTreeInside(int id)
    {
        var form = Editor.Form;
        var skin = RuneSkin.Current;
        var previous = GUI.skin;
        if (skin != null)
        {
            GUI.skin = skin;
        }

        // Popups is pointed at this window's own set so that anything opened from here lands in
        // it; the finally block puts back the outer set and the previous skin even if drawing
        // throws.
        var outerPopups = Popups;
        Popups = _treePopups;
        var size = _treeFrame.Inner;
        try
        {
        _treePopups.Begin(size.x, size.y);
        _treeFrame.Grip();
        // The close button sits 42 px in from the right edge. Clearing _treeOpen does not stop
        // this frame's drawing; the rest of the window is still laid out.
        if (GUI.Button(new Rect(size.x - 42f, 7f, 30f, 22f), "✕"))
        {
            _treeOpen = false;
        }

        // Only quests and conversations get the tree; for any other form the picker, message bar
        // and confirmation still draw.
        if (form is QuestForm or DialogueForm)
        {
            TreeToolbar(form);
            // The rows are rebuilt before they are drawn, so edits from the last frame show up,
            // and "Fold all" in TreeButtons acts on this frame's rows.
            Rows(form);
            GUILayout.BeginHorizontal();
            // The left column takes 38% of the width, clamped to 260–540 px: a 1000 px window
            // gives 380, 500 px gives 190 and is raised to 260, and 2000 px gives 760 and is cut
            // to 540.
            GUILayout.BeginVertical(GUILayout.Width(Mathf.Clamp(size.x * 0.38f, 260f, 540f)));
            _treeScroll = GUILayout.BeginScrollView(_treeScroll, RuneSkin.Or(RuneSkin.Callout, GUI.skin.box));
            DrawRows();
            GUILayout.EndScrollView();
            TreeButtons(form);
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            // When the selection changes, the edit pane scrolls back to the top so a newly picked
            // part is not shown partway down; _treeShown remembers the part the scroll position
            // belongs to.
            if (!string.Equals(_treeSel, _treeShown, StringComparison.Ordinal))
            {
                _treeShown = _treeSel;
                _editScroll = Vector2.zero;
            }

            _editScroll = GUILayout.BeginScrollView(_editScroll);
            DrawSelected(form);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(20f);
        }

        DrawPicker();
        MessageBar();
        AskConfirm();
        _treePopups.End();
        }
        finally
        {
            Popups = outerPopups;
            GUI.skin = previous;
        }

        // This runs after the controls, so the 30 px strip along the top drags the window while
        // the close button inside that strip still gets its clicks; the 10000 px width covers any
        // window width.
        GUI.DragWindow(new Rect(0f, 0f, 10000f, 30f));
    }

    private void TreeToolbar(JsonForm form)
    {
        GUILayout.BeginHorizontal();
        // The status checks run in priority order, so a draft with unsaved edits shows
        // "unpublished changes", not "draft saved".
        if (Editor.Dirty)
        {
            RuneSkin.Line("● unpublished changes", RuneSkin.Amber);
        }
        else if (Editor.IsDraft)
        {
            RuneSkin.Line("● draft saved · not live", RuneSkin.Steel);
        }
        else if (!Editor.IsNew)
        {
            RuneSkin.Line("● published", RuneSkin.Moss);
        }
        else
        {
            RuneSkin.Line("● new", RuneSkin.Amber);
        }

        GUILayout.Label(form.Id, RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
        GUILayout.FlexibleSpace();
        // The read-only path closes the horizontal group itself, because the normal path closes it
        // further down. It returns before the Name field is drawn.
        if (Editor.ReadOnly)
        {
            RuneSkin.Line("read-only here", RuneSkin.Steel);
            GUILayout.EndHorizontal();
            RuneSkin.Line("Conversations and quests are read-only in the game: they are written in the browser editor on the server machine.", RuneSkin.Steel);
            GUILayout.Space(4f);
            return;
        }

        // The buttons are disabled while the editor is busy. GUI.enabled is set back to true
        // before the row ends so the controls drawn after it are not left disabled.
        GUI.enabled = !Editor.Busy;
        if (GUILayout.Button("Check", GUILayout.Width(80f)))
        {
            Editor.Check();
        }

        if (GUILayout.Button("Publish", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(90f)))
        {
            Editor.Publish(_admin.Reason);
        }

        if (GUILayout.Button("Save draft", GUILayout.Width(96f)))
        {
            Editor.SaveDraft(_admin.Reason);
        }

        if (Editor.IsDraft && GUILayout.Button("Discard draft", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(116f)))
        {
            DiscardDraft();
        }

        // Revert reopens the form by its id, so it is offered only when there is a published or
        // draft copy to reload; a new, unsaved form has none.
        if (!Editor.IsNew || Editor.IsDraft)
        {
            if (GUILayout.Button("Revert", GUILayout.Width(80f)))
            {
                Editor.Open(Editor.OpenId);
            }
        }

        GUI.enabled = true;
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Name", GUILayout.Width(60f));
        var name = GUILayout.TextField(form.DisplayName, 80, GUILayout.Width(320f));
        // Change is called only when the text actually differs, not on every frame the field is
        // drawn.
        if (name != form.DisplayName)
        {
            Change(() => form.DisplayName = name);
        }

        GUILayout.EndHorizontal();
        GUILayout.Space(4f);
    }

    private void TreeButtons(JsonForm form)
    {
        GUILayout.BeginHorizontal();
        if (form is DialogueForm talk)
        {
            // The new line is selected through its "n:" key. Nothing links to it yet, so it is
            // listed under "Not reached from the start".
            if (!Editor.ReadOnly && GUILayout.Button("+ A line nobody reaches yet", GUILayout.ExpandWidth(false)))
            {
                Change(() =>
                {
                    var added = talk.AddNode("line", "choice", "…");
                    _treeSel = "n:" + added.NodeId;
                });
            }
        }
        else if (form is QuestForm && !Editor.ReadOnly && GUILayout.Button("+ A step ▾", GUILayout.ExpandWidth(false)))
        {
            // For quests the button selects the steps part and opens the "quest.add" menu instead
            // of adding a step directly.
            _treeSel = "q.steps";
            _menu = "quest.add";
        }

        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Fold all", GUILayout.ExpandWidth(false)))
        {
            // Only expandable rows present in this frame's list are folded. Rows already hidden
            // under a folded parent are not built, so they keep their own fold state.
            foreach (var row in _rows.Where(r => r.Expandable))
            {
                _collapsed.Add(row.Key);
            }
        }

        if (GUILayout.Button("Unfold all", GUILayout.ExpandWidth(false)))
        {
            _collapsed.Clear();
        }

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// The list is emptied first, so any other form type leaves the tree empty.
    /// </summary>
    private void Rows(JsonForm form)
    {
        _rows.Clear();
        if (form is DialogueForm talk)
        {
            ConversationRows(talk);
        }
        else if (form is QuestForm quest)
        {
            QuestRows(quest);
        }
    }

    private void DrawRows()
    {
        foreach (var row in _rows)
        {
            GUILayout.BeginHorizontal();
            // Rows are indented by depth times Indent. Rows without a fold toggle get a 28 px
            // spacer so their text lines up with rows that have the 24 px toggle.
            GUILayout.Space(row.Depth * Indent);
            if (row.Expandable)
            {
                if (GUILayout.Button(row.Expanded ? "▾" : "▸", GUILayout.Width(24f)))
                {
                    // Toggling only adds or removes the key in _collapsed; the change shows when
                    // the rows are rebuilt on the next frame.
                    if (row.Expanded)
                    {
                        _collapsed.Add(row.Key);
                    }
                    else
                    {
                        _collapsed.Remove(row.Key);
                    }
                }
            }
            else
            {
                GUILayout.Space(28f);
            }

            if (row.Detail)
            {
                // The skin does not offer a word-wrapping style, so one is derived from it.
                var from = RuneSkin.Or(RuneSkin.Aside, GUI.skin.label);
                // The wrapping style is cached and rebuilt only when the source style changes,
                // such as when the skin changes, so no new GUIStyle is made every frame.
                if (_detailStyle == null || from != _detailFrom)
                {
                    _detailFrom = from;
                    _detailStyle = new GUIStyle(from) { wordWrap = true };
                }

                GUILayout.Label(row.Text, _detailStyle);
            }
            else if (row.Select.Length == 0)
            {
                RuneSkin.Line(row.Text, row.Tone);
            }
            else
            {
                var selected = string.Equals(row.Select, _treeSel, StringComparison.Ordinal);
                var previous = GUI.contentColor;
                // The row's tone is applied through contentColor and restored after the button. A
                // click also clears _menu, so an open add menu closes when another row is picked.
                GUI.contentColor = row.Tone;
                if (GUILayout.Button(row.Text, RuneSkin.Or(selected ? RuneSkin.RowOn : RuneSkin.Row, GUI.skin.button)))
                {
                    _treeSel = row.Select;
                    _menu = string.Empty;
                }

                GUI.contentColor = previous;
            }

            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// Rows come in a fixed order: the heading, each opening condition with its target lines, the
    /// optional first-meeting branch, the usual root, and finally any lines not reached. The shown
    /// set is shared by all these calls, so each line is drawn in full once and later meetings of
    /// it become "back to" links.
    /// </summary>
    private void ConversationRows(DialogueForm talk)
    {
        _rows.Add(new TreeRow("conv", 0, Editor.ReadOnly ? "How it starts" : "Where it opens", RuneSkin.GoldBright, "conv", false, true, false));
        var shown = new HashSet<string>(StringComparer.Ordinal);
        var openings = Openings(talk);
        for (var i = 0; i < openings.Count; i++)
        {
            _rows.Add(new TreeRow("open:" + i.ToString(CultureInfo.InvariantCulture), 0, "If " + Short(openings[i].Item1, ShortLine), RuneSkin.Ink, "conv", false, true, false));
            NodeRows(talk, openings[i].Item2, 1, shown, "⚑ ");
        }

        // "Otherwise" is added only when openings exist and there is no first meeting; with a
        // first meeting, "Every time after" plays that part and the root moves to depth 1.
        if (openings.Count > 0 && talk.FirstMeeting.Length == 0)
        {
            _rows.Add(new TreeRow("usual", 0, "Otherwise", RuneSkin.Ink, string.Empty, false, true, false));
        }

        if (talk.FirstMeeting.Length > 0)
        {
            _rows.Add(new TreeRow("first", 0, "The first time they meet", RuneSkin.Ink, string.Empty, false, true, false));
            NodeRows(talk, talk.FirstMeeting, 1, shown, "✦ ");
            _rows.Add(new TreeRow("usual", 0, "Every time after", RuneSkin.Ink, string.Empty, false, true, false));
        }

        NodeRows(talk, talk.RootNode, talk.FirstMeeting.Length > 0 ? 1 : 0, shown, "★ ");
        // Lines that none of the walks above reached are gathered here.
        var loose = talk.Nodes.Where(n => !shown.Contains(n.NodeId)).ToList();
        if (loose.Count == 0)
        {
            return;
        }

        _rows.Add(new TreeRow("loose", 0, "Not reached from the start", RuneSkin.Amber, string.Empty, false, true, false));
        foreach (var node in loose)
        {
            // This check is repeated because drawing one loose line marks the loose lines under it
            // as shown. For example, if loose line A leads to loose line B, B is nested under A
            // and skipped at the top level.
            if (!shown.Contains(node.NodeId))
            {
                NodeRows(talk, node.NodeId, 1, shown, string.Empty);
            }
        }
    }

    private void NodeRows(DialogueForm talk, string nodeId, int depth, HashSet<string> shown, string prefix)
    {
        // Loops are already cut by the shown set; the depth cap of 40 bounds long chains of lines.
        if (depth > 40)
        {
            return;
        }

        var node = talk.Node(nodeId);
        if (node == null)
        {
            // A link to an id with no line becomes a warning row that cannot be selected.
            _rows.Add(new TreeRow("missing:" + nodeId, depth, prefix + "⚠ a line that is not there (" + nodeId + ")", RuneSkin.Rust, string.Empty, false, true, false));
            return;
        }

        var key = "n:" + nodeId;
        // A line that was already drawn becomes a link that selects the original line's key. The
        // row key includes the depth and the current row count so that repeated links to the same
        // line stay distinct.
        if (!shown.Add(nodeId))
        {
            _rows.Add(new TreeRow("link:" + depth.ToString(CultureInfo.InvariantCulture) + ":" + _rows.Count.ToString(CultureInfo.InvariantCulture), depth, prefix + "↪ back to: " + Short(node.Line, ShortLine), RuneSkin.Ink, key, false, true, false));
            return;
        }

        // A line can fold when it has any child content. Lines start expanded, because a key is
        // folded only while it is in _collapsed.
        var expandable = node.Options.Count > 0 || node.AnswersFrom.Length > 0 || node.AutoAdvance.Length > 0 || node.ElseGoto.Length > 0;
        var expanded = !_collapsed.Contains(key);
        // A blank line reads as the conversation closing for "end" lines and as "(nothing yet)"
        // for all others.
        var line = node.Line.Trim().Length > 0
            ? Short(node.Line, ShortLine)
            : node.NodeType == "end" ? "(says nothing; the conversation closes)" : "(nothing yet)";
        _rows.Add(new TreeRow(key, depth, prefix + "NPC: " + line + NodeSuffix(node) + "   [" + node.NodeId + "]", RuneSkin.Parchment, key, expandable, expanded, false));
        if (!expanded)
        {
            return;
        }

        if (node.HasCondition)
        {
            Detail(depth + 1, "only when " + node.ConditionWords(Named) + (node.ElseGoto.Length > 0 ? "; otherwise the line under “otherwise”" : string.Empty));
        }

        var reached = node.WhenReachedWords(Named);
        if (reached.Length > 0)
        {
            Detail(depth + 1, "when reached: " + reached);
        }

        // The "otherwise" branch is followed only when the line has a condition. AutoAdvance is
        // followed only for "say" lines, and answers only for "choice" lines.
        if (node.HasCondition && node.ElseGoto.Length > 0)
        {
            NodeRows(talk, node.ElseGoto, depth + 1, shown, "otherwise ⇢ ");
        }

        if (node.NodeType == "say" && node.AutoAdvance.Length > 0)
        {
            NodeRows(talk, node.AutoAdvance, depth + 1, shown, "then ");
        }

        if (node.NodeType != "choice")
        {
            return;
        }

        // A line that borrows another line's answers shows only a link to that line and returns,
        // so its own options and its no-answers branch are not drawn.
        if (node.AnswersFrom.Length > 0)
        {
            var source = talk.Node(node.AnswersFrom);
            _rows.Add(new TreeRow("menu:" + nodeId, depth + 1, "↪ the answers of: " + (source == null ? node.AnswersFrom : Short(source.Line, ShortLine)), RuneSkin.Ink, "n:" + node.AnswersFrom, false, true, false));
            return;
        }

        foreach (var option in node.Options)
        {
            // The option key joins the line id and the option id, so equal option ids on different
            // lines fold separately. An option offers a fold toggle only when it leads somewhere.
            var optionKey = "o:" + nodeId + "/" + option.OptionId;
            var leads = option.Goto.Length > 0;
            var open = !_collapsed.Contains(optionKey);
            _rows.Add(new TreeRow(optionKey, depth + 1, "You: " + Short(option.Line, ShortLine) + AnswerMarks(talk, option), RuneSkin.Steel, optionKey, leads, open, false));
            if (!open)
            {
                continue;
            }

            if (option.HasCondition)
            {
                Detail(depth + 2, "offered only when " + option.ConditionWords(Named));
            }

            var effect = option.EffectWords(Named);
            if (effect.Length > 0)
            {
                Detail(depth + 2, "choosing it " + effect);
            }

            if (leads)
            {
                NodeRows(talk, option.Goto, depth + 2, shown, string.Empty);
            }
        }

        // The no-answers branch is drawn after all the options, one level under the line.
        var noAnswers = node.WhenNoAnswers;
        if (noAnswers.Length > 0)
        {
            NodeRows(talk, noAnswers, depth + 1, shown, "nothing left ⇢ ");
        }
    }

    /// <summary>
    /// The quest always gets the people, who, time and steps rows, then its endings if it has any,
    /// then the rewards and failure rows.
    /// </summary>
    private void QuestRows(QuestForm quest)
    {
        _rows.Add(new TreeRow("q", 0, "Quest: " + NameOf(quest), RuneSkin.GoldBright, "q", false, true, false));
        var endings = quest.Endings;
        var byMap = quest.ByMap;
        string people;
        if (endings.Count > 0)
        {
            people = (quest.GiverNpc.Length > 0 ? "Given by " + NameOf(AliveIdKind.Npc, quest.GiverNpc, quest.GiverNpc) : "Offered by the NPCs that list it") + "  ·  handed in depending on how it ends";
        }
        else if (quest.GiverNpc.Length > 0)
        {
            var giver = NameOf(AliveIdKind.Npc, quest.GiverNpc, quest.GiverNpc);
            people = "Given by " + giver + "  ·  handed in to " + (quest.TurnInNpc.Length == 0 ? giver : NameOf(AliveIdKind.Npc, quest.TurnInNpc, quest.TurnInNpc));
        }
        else
        {
            people = "Offered by the NPCs that list it  ·  " + (quest.TurnInNpc.Length == 0 ? "no hand-in: it finishes with its last step" : "handed in to " + NameOf(AliveIdKind.Npc, quest.TurnInNpc, quest.TurnInNpc));
        }

        _rows.Add(new TreeRow("q.people", 1, people, RuneSkin.Parchment, "q.people", false, true, false));
        var prerequisites = quest.PrerequisiteWords(Named);
        _rows.Add(new TreeRow("q.who", 1, "Who can take it  ·  " + (prerequisites.Length == 0 ? "anyone" : "once " + prerequisites), RuneSkin.Parchment, "q.who", false, true, false));
        _rows.Add(new TreeRow("q.time", 1, "Time limit  ·  " + (quest.DeadlineMinutes > 0 ? quest.DeadlineMinutes.ToString(CultureInfo.InvariantCulture) + " minutes" : "none"), RuneSkin.Parchment, "q.time", false, true, false));
        var steps = quest.Objectives;
        var stepsOpen = !_collapsed.Contains("q.steps");
        // A quest laid out by map wins over grouping, which wins over order in sequence. If none
        // applies, the steps are "in any order".
        var order = byMap ? "each when the steps before it are done" : quest.Grouped ? "in groups" : quest.Sequential ? "in order" : "in any order";
        _rows.Add(new TreeRow("q.steps", 1, "Steps  ·  " + order + "  (" + steps.Count.ToString(CultureInfo.InvariantCulture) + ")", RuneSkin.Parchment, "q.steps", steps.Count > 0, stepsOpen, false));
        if (stepsOpen)
        {
            // The group layout is used only for grouped quests not laid out by map. In the map
            // layout the quest is passed to StepRows so each step shows what opens it.
            if (quest.Grouped && !byMap)
            {
                GroupedStepRows(quest, steps);
            }
            else
            {
                for (var i = 0; i < steps.Count; i++)
                {
                    StepRows(steps[i], i + 1, 2, byMap ? quest : null);
                }
            }
        }

        if (endings.Count > 0)
        {
            var endingsOpen = !_collapsed.Contains("q.endings");
            _rows.Add(new TreeRow("q.endings", 1, "How it can end  (" + endings.Count.ToString(CultureInfo.InvariantCulture) + ")", RuneSkin.Parchment, "q.endings", true, endingsOpen, false));
            if (endingsOpen)
            {
                foreach (var ending in endings)
                {
                    var key = "q.end:" + ending.EndingId;
                    _rows.Add(new TreeRow(key, 2, "◆ " + Short(ending.Title, 80) + "   [" + ending.EndingId + "]", RuneSkin.GoldBright, key, false, true, false));
                    Detail(3, "reached " + quest.OpensWords(ending.After, ending.AfterAny));
                    Detail(3, ending.TurnInNpc.Length > 0 ? "handed in to " + NameOf(AliveIdKind.Npc, ending.TurnInNpc, ending.TurnInNpc) : "the quest ends at once");
                }
            }
        }

        // The rewards and failure rows are always present; they select their part and have no
        // children.
        _rows.Add(new TreeRow("q.rewards", 1, endings.Count > 0 ? "Rewards  ·  with every ending" : "Rewards", RuneSkin.Parchment, "q.rewards", false, true, false));
        _rows.Add(new TreeRow("q.fail", 1, "If it fails", RuneSkin.Parchment, "q.fail", false, true, false));
    }

    private void GroupedStepRows(QuestForm quest, IReadOnlyList<ObjectiveForm> steps)
    {
        // TryAdd keeps the first group when ids repeat.
        var groups = new Dictionary<string, StepGroup>(StringComparer.Ordinal);
        foreach (var group in quest.Groups)
        {
            groups.TryAdd(group.GroupId, group);
        }

        // inside holds every id listed as a member of some group. Groups not in it are the
        // top-level groups drawn first, and steps not in it are drawn loose after them.
        var inside = new HashSet<string>(groups.Values.SelectMany(g => g.Members), StringComparer.Ordinal);
        var numbers = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < steps.Count; i++)
        {
            // Numbers are 1-based positions in the step list; if an id repeats, the later position
            // wins.
            numbers[steps[i].ObjectiveId] = i + 1;
        }

        // drawn is shared by groups and steps. Group entries carry a "group:" prefix so they
        // cannot clash with step ids.
        var drawn = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in groups.Values.Where(g => !inside.Contains(g.GroupId)))
        {
            GroupRows(group, groups, steps, numbers, drawn, 2);
        }

        foreach (var step in steps.Where(o => !inside.Contains(o.ObjectiveId)))
        {
            if (drawn.Add(step.ObjectiveId))
            {
                StepRows(step, numbers[step.ObjectiveId], 2);
            }
        }
    }

    private void GroupRows(StepGroup group, Dictionary<string, StepGroup> groups, IReadOnlyList<ObjectiveForm> steps, Dictionary<string, int> numbers, HashSet<string> drawn, int depth)
    {
        // Top-level groups start at depth 2, so the cap of 6 allows five levels of nesting. A
        // group already drawn is not drawn again.
        if (depth > 6 || !drawn.Add("group:" + group.GroupId))
        {
            return;
        }

        var how = (group.RequiresGroup.Length > 0 ? "Once “" + group.RequiresGroup + "” is done: " : string.Empty) + group.HowWords;
        // A group row selects "q.steps", so clicking it opens the step editor, not a separate
        // group part.
        _rows.Add(new TreeRow("q.group:" + group.GroupId, depth, "▸ " + char.ToUpperInvariant(how[0]) + how.Substring(1) + "   (group “" + group.GroupId + "”" + (group.Optional ? ", optional" : string.Empty) + ")", RuneSkin.GoldBright, "q.steps", false, true, false));
        foreach (var member in group.Members)
        {
            // A member is looked up as a group first and then as a step. Members that are neither
            // are skipped, and number − 1 turns the 1-based number back into a list index.
            if (groups.TryGetValue(member, out var inner))
            {
                GroupRows(inner, groups, steps, numbers, drawn, depth + 1);
            }
            else if (numbers.TryGetValue(member, out var number) && drawn.Add(member))
            {
                StepRows(steps[number - 1], number, depth + 1);
            }
        }
    }

    /// <summary>
    /// map is non-null only for the map layout, where each step also lists what opens it.
    /// </summary>
    private void StepRows(ObjectiveForm step, int number, int depth, QuestForm map = null)
    {
        var key = "q.obj:" + step.ObjectiveId;
        _rows.Add(new TreeRow(key, depth, number.ToString(CultureInfo.InvariantCulture) + "  " + Short(StepWords(step), 80) + "   [" + step.ObjectiveId + "]", RuneSkin.Steel, key, false, true, false));
        if (map != null)
        {
            Detail(depth + 1, "opens " + map.OpensWords(step.After, step.AfterAny));
        }

        Detail(depth + 1, "done when they " + step.FinishWords(Named));
        if (step.HasConditions)
        {
            // With conditions, the wording depends on whether the step is also hidden until it
            // opens. Without conditions, the hidden flag gets its own line.
            Detail(depth + 1, (step.HiddenUntilOpen ? "shown and counted only while " : "counted only while ") + step.ConditionWords(Named));
        }
        else if (step.HiddenUntilOpen)
        {
            Detail(depth + 1, "hidden until it opens");
        }

        var done = step.DoneWords(Named);
        if (done.Length > 0)
        {
            Detail(depth + 1, "finishing it " + done);
        }
    }

    private void Detail(int depth, string text)
    {
        // The row count makes each detail key unique within one rebuild. The final true marks the
        // row as detail, so DrawRows shows it as wrapped text that cannot be selected.
        _rows.Add(new TreeRow("d:" + _rows.Count.ToString(CultureInfo.InvariantCulture), depth, text, RuneSkin.Ink, string.Empty, false, true, true));
    }

    private void DrawSelected(JsonForm form)
    {
        // The read-only check comes first for each form type, so read-only forms get the reading
        // views and editable forms get the editing parts. Any other form type draws nothing.
        if (form is DialogueForm reading && Editor.ReadOnly)
        {
            DrawConversationReading(reading);
            return;
        }

        if (form is DialogueForm talk)
        {
            DrawConversationPart(talk);
            return;
        }

        if (form is QuestForm questReading && Editor.ReadOnly)
        {
            DrawQuestReading(questReading);
            return;
        }

        if (form is QuestForm quest)
        {
            DrawQuestPart(quest);
        }
    }
}
