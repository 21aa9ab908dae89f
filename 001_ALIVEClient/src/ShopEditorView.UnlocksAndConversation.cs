/*
 * Draws the editor sections for a quest's shop-line unlock rewards and for a conversation's
 * settings, lines, answers and conditions, rebuilding every widget from the form state on each
 * pass. Edits to the forms go through Change closures, while the shared _menu string records which
 * single drop-down is open and _treeSel records the node or option selected in the tree. Menu keys
 * are built from a per-node or per-option prefix, so each line or answer has its own menus. The
 * shop-line picker first asks Editor to peek each shop's lines and shows a waiting label until
 * those lines arrive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client;

internal sealed partial class ShopEditorView
{
    // ---- Unlocks shop lines --------------------------------------------------

    private void ShopLineUnlocks(QuestForm quest)
    {
        // The rows are copied to a list, and each edit assigns the whole list back to
        // UnlockShopEntries, so the form changes only through that setter.
        var rows = quest.UnlockShopEntries.ToList();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Unlocks shop lines", GUILayout.Width(110f));
        GUILayout.BeginVertical();
        for (var i = 0; i < rows.Count; i++)
        {
            // The for-loop variable is shared by every iteration, so this copy makes each delete
            // button's closure remove its own row rather than the index the loop ends on.
            var at = i;
            GUILayout.BeginHorizontal();
            GUILayout.Label(ShopLineName(rows[at].Id, rows[at].Extra), GUILayout.Width(360f));
            if (GUILayout.Button("✕", RuneSkin.Or(RuneSkin.RowDelete, GUI.skin.button), GUILayout.Width(26f))) Change(() => { rows.RemoveAt(at); quest.UnlockShopEntries = rows; });
            GUILayout.EndHorizontal();
        }

        // One button both opens and closes the picker; because _menu holds a single key, opening
        // this picker closes any other menu that is open.
        if (GUILayout.Button(_menu == "rw.unlock_line" ? "Close the list" : "+ A shop line",
                GUILayout.Width(160f)))
            if (_menu == "rw.unlock_line")
            {
                _menu = string.Empty;
            }
            else
            {
                _menu = "rw.unlock_line";
                _unlockFilter = string.Empty;
                // Opening the picker drops earlier peeks and requests every listed shop's lines;
                // until a shop's lines arrive, PeekedShopLines returns null and that shop shows a
                // "reading" label.
                Editor.ForgetPeeks();
                foreach (var shop in Editor.Listed(AliveIdKind.Shop)) Editor.Peek(shop.Id);
            }

        if (_menu == "rw.unlock_line")
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Find", GUILayout.Width(40f));
            // The ?? keeps the Contains test below from seeing null; input is capped at 64
            // characters.
            _unlockFilter = GUILayout.TextField(_unlockFilter ?? string.Empty, 64, GUILayout.Width(240f));
            GUILayout.EndHorizontal();

            var shown = 0;
            foreach (var shop in Editor.Listed(AliveIdKind.Shop))
            {
                // A shop with an empty display name is shown by its id.
                var shopName = shop.DisplayName.Length > 0 ? shop.DisplayName : shop.Id;
                var lines = Editor.PeekedShopLines(shop.Id);
                if (lines == null)
                {
                    GUILayout.Label("  " + shopName + " — reading its lines…",
                        RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
                    continue;
                }

                foreach (var (entryId, itemId) in lines)
                {
                    // A line already unlocked, matched on both shop id and entry id, is never
                    // offered again, so duplicates cannot be added from here.
                    var hasIt = rows.Any(x => x.Id == shop.Id && x.Extra == entryId);
                    var name = shopName + " — " + ItemCatalog.NameOf(itemId) + "  (" + entryId + ")";
                    // && binds tighter than ||, so a line is hidden when it is already present, or
                    // when a filter is set and the caption, including the entry id, lacks it
                    // ignoring case.
                    if (hasIt || _unlockFilter.Length > 0 && !name.Contains(_unlockFilter,
                            StringComparison.OrdinalIgnoreCase)) continue;
                    shown++;
                    if (GUILayout.Button("  " + name, RuneSkin.Or(RuneSkin.Row, GUI.skin.button),
                            GUILayout.Width(420f)))
                    {
                        // Picking a line closes the menu and adds a row with Amount 1.
                        var shopId = shop.Id;
                        var entry = entryId;
                        _menu = string.Empty;
                        Change(() =>
                        {
                            rows.Add(new RewardRow { Id = shopId, Extra = entry, Amount = 1 });
                            quest.UnlockShopEntries = rows;
                        });
                    }
                }
            }

            // This message shows only while a filter is typed; with no filter, a list emptied
            // because every line is already added shows nothing.
            if (shown == 0 && Editor.Listed(AliveIdKind.Shop).Count > 0 && _unlockFilter.Length > 0)
                GUILayout.Label("  Nothing matches.");
            if (Editor.Listed(AliveIdKind.Shop).Count == 0)
                GUILayout.Label("  There are no shops yet. Make one on the Shops page.");
            GUILayout.EndVertical();
        }

        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }

    /// <summary>The name a shop gives a line: "The Improbable Smith — Iron Sword  (line_1)", once the catalogue has it.</summary>
    private string ShopLineName(string shopId, string entryId)
    {
        var shop = NameOf(AliveIdKind.Shop, shopId, shopId);
        // A shop not yet peeked gives an empty list, so the name falls back to the second form,
        // e.g. "Smith — line_1".
        var lines = Editor.PeekedShopLines(shopId) ?? [];
        foreach (var (id, itemId) in lines)
            if (id == entryId && !string.IsNullOrEmpty(itemId))
                return shop + " — " + ItemCatalog.NameOf(itemId) + "  (" + entryId + ")";
        return shop + " — " + entryId;
    }

    // ---- Conversation --------------------------------------------------------

    private void DrawConversationSettings(DialogueForm talk)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("Opens on", GUILayout.Width(110f));
        // An empty pick is ignored, so once set the opening line cannot be cleared here, unlike
        // First meeting below.
        NodePick(talk, "dlg.root", talk.RootNode, "(pick a line)",
            v => { if (v.Length > 0) talk.RootNode = v; });
        GUILayout.EndHorizontal();
        Hint("An NPC uses it once it is set as their Conversation (NPC creator page).");

        GUILayout.BeginHorizontal();
        GUILayout.Label("First meeting", GUILayout.Width(110f));
        NodePick(talk, "dlg.first", talk.FirstMeeting, "(opens as usual)", v => talk.FirstMeeting = v);
        GUILayout.EndHorizontal();
        Hint("Where a player starts the first time they speak to the NPC.");
    }

    private void DrawNode(DialogueForm talk, NodeForm node)
    {
        var key = "node." + node.NodeId + ".";
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Line " + node.NodeId, GUILayout.Width(160f));
        // Each click moves the type on through DialogueForm.NodeTypes by way of Next.
        if (GUILayout.Button(node.NodeType, GUILayout.Width(80f)))
            Change(() => node.NodeType = Next(DialogueForm.NodeTypes.ToArray(), node.NodeType));
        GUILayout.Label(node.NodeType == "choice" ? "the player picks an option"
            : node.NodeType == "end" ? "the conversation closes on this line"
            : "a line, then on to another node");
        GUILayout.FlexibleSpace();
        // Delete is offered only while the conversation has more than one line; after a delete the
        // tree selection moves to the opening line.
        if (talk.Nodes.Count > 1 && GUILayout.Button("Delete this line…", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(130f)))
            Confirm("delnode:" + node.NodeId, "DELETE A LINE",
                "Delete \"" + Short(node.Line, ShortLine) + "\"? Answers that lead to it will end the conversation instead.",
                () => { Change(() => talk.RemoveNode(node)); _treeSel = "n:" + talk.RootNode; }, "Delete");
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("They say", GUILayout.Width(110f));
        var line = Box(node.Line, 2000, 0f);
        if (line != node.Line) Change(() => node.Line = line);
        GUILayout.EndHorizontal();
        Hint(
            "Placeholders: %playername%  %npcname%  %questname%  %current% of %required%  %currency%  (or {player.name} and the like)");

        // Variants use the same copy-then-assign pattern as the unlock rows, with at copied so
        // each closure edits its own entry.
        var variants = node.Variants.ToList();
        for (var v = 0; v < variants.Count; v++)
        {
            var at = v;
            GUILayout.BeginHorizontal();
            // Only the first variant is labelled "…or"; the rest line up under it with blank
            // labels.
            GUILayout.Label(at == 0 ? "…or" : string.Empty, GUILayout.Width(110f));
            var variant = Box(variants[at], 2000, 0f);
            if (variant != variants[at])
                Change(() => { variants[at] = variant; node.Variants = variants; });
            if (GUILayout.Button("✕", GUILayout.Width(26f))) Change(() => { variants.RemoveAt(at); node.Variants = variants; });
            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Gesture", GUILayout.Width(110f));
        if (GUILayout.Button(node.Emote.Length == 0 ? "(none)" : node.Emote, GUILayout.Width(120f)))
            _menu = _menu == key + "emote" ? string.Empty : key + "emote";
        // A line can have at most 16 variants; a new one starts as "…".
        if (variants.Count < 16 && GUILayout.Button("+ Another way to say it", GUILayout.Width(180f)))
            Change(() => { variants.Add("…"); node.Variants = variants; });
        GUILayout.EndHorizontal();
        if (_menu == key + "emote")
        {
            // The empty id stands for no gesture, so picking "(none)" clears Emote.
            List<(string Id, string Caption)> emotes = [("", "(none)")];
            emotes.AddRange(EffectRow.Emotes.Select(e => (e, e)));
            Menu(emotes, v => node.Emote = v);
        }

        // ConditionWords(Named) supplies the text shown when the conditions cannot be edited row
        // by row (see ConditionsBlock).
        ConditionsBlock(key + "cond", "Only when", 0f, 110f,
            node.Conditions, node.ConditionWords(Named), conditions => node.SetConditions(conditions));
        // An else target is asked for only when the line has a condition.
        if (node.HasCondition)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("…otherwise go to", GUILayout.Width(110f));
            NodePick(talk, key + "else", node.ElseGoto, "(pick a node)", v => node.ElseGoto = v);
            GUILayout.EndHorizontal();
        }

        if (node.NodeType == "say")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Then", GUILayout.Width(110f));
            NodePick(talk, key + "auto", node.AutoAdvance, "(stop here)", v => node.AutoAdvance = v);
            if (node.AutoAdvance.Length > 0)
            {
                GUILayout.Label("after", GUILayout.Width(36f));
                // Pause is edited in whole seconds from 0 to 10; 2500 ms shows as 2, and only when
                // the number changes is PauseMs rewritten, as 3000 for 3, dropping the leftover
                // milliseconds.
                var seconds = Number(key + "pause", node.PauseMs / 1000L, 0L, 10L, 36f);
                if (seconds != node.PauseMs / 1000L) Change(() => node.PauseMs = seconds * 1000L);
                GUILayout.Label("seconds (0 = at once)");
            }

            GUILayout.EndHorizontal();
        }

        EffectsBlock(key + "enter", "When reached", 0f, 110f, node.WhenReached, v => node.WhenReached = v);
        // Only choice lines go on to the answers part.
        if (node.NodeType != "choice") return;

        GUILayout.Space(4f);
        RuneSkin.Header("The player can say");
        // When the line borrows another line's answers, nothing below is drawn: no add buttons and
        // no option list.
        if (DrawAnswersFrom(talk, node, key)) return;

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("+ Quest lines", GUILayout.Width(110f)))
            _menu = _menu == key + "questlines" ? string.Empty : key + "questlines";
        if (GUILayout.Button("+ Answer", GUILayout.Width(90f)))
            Change(() =>
            {
                var option = node.AddOption("…");
                // The new answer is selected at once in the tree as "o:<line>/<option>".
                _treeSel = "o:" + node.NodeId + "/" + option.OptionId;
            });
        GUILayout.EndHorizontal();

        // The picked quest id and its display name go to AddQuestLines, which builds the take,
        // working and hand-in answers.
        if (_menu == key + "questlines")
            Menu(Choices(AliveIdKind.Quest), v => talk.AddQuestLines(node, v, NameOf(AliveIdKind.Quest, v, v)),
                "Adds: take it (when it can be taken), still working (while it is active), and hand it in (when it is ready), with a reply after each.");

        foreach (var option in node.Options)
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("▲", GUILayout.Width(24f))) Change(() => node.MoveOption(option, -1));
            if (GUILayout.Button("▼", GUILayout.Width(24f))) Change(() => node.MoveOption(option, 1));
            if (GUILayout.Button("You: " + Short(option.Line, 70) + AnswerSuffix(talk, option),
                    RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                _treeSel = "o:" + node.NodeId + "/" + option.OptionId;
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>Draws "The player can say": its own answers, or another line's — offered again (Is there anything else …?), so it is not built twice. Returns true when the line draws its answers another line's way.</summary>
    private bool DrawAnswersFrom(DialogueForm talk, NodeForm node, string key)
    {
        // These are the lines that offer this line's answers again.
        var offeredAgainBy = talk.OfferedAgainBy(node.NodeId);

        GUILayout.BeginHorizontal();
        GUILayout.Label("Answers", GUILayout.Width(110f));
        var it = node.AnswersFrom.Length == 0 ? "its own (below)" : "the same as line " + node.AnswersFrom;
        // The choice button is hidden while other lines reuse this one's answers, so a line that
        // is reused cannot itself be pointed at another line here.
        if (offeredAgainBy.Count == 0 && GUILayout.Button(it, GUILayout.Width(260f)))
            _menu = _menu == key + "menu" ? string.Empty : key + "menu";
        if (offeredAgainBy.Count > 0)
            GUILayout.Label("its own — offered again by line " + string.Join(", line ", offeredAgainBy));
        GUILayout.EndHorizontal();

        if (_menu == key + "menu")
        {
            // The empty id means its own answers; the other entries come from talk.Menus for this
            // line.
            List<(string Id, string Caption)> choices = [("", "its own answers")];
            choices.AddRange(talk.Menus(node.NodeId)
                .Select(m => (m.NodeId, "the same as line " + m.NodeId + ": " + Short(m.Line, 50))));
            Menu(choices, v =>
            {
                // Changing its own answers is too great a loss to do quietly if it has them already.
                if (v.Length > 0 && node.HasOwnAnswers && node.AnswersFrom.Length == 0)
                    Confirm("menu:" + node.NodeId, "OFFER ANOTHER LINE'S ANSWERS",
                        "This line's own " + node.Options.Count.ToString(CultureInfo.InvariantCulture) +
                        " answers will be removed, and it will offer the answers of line " + v + " instead.",
                        () => Change(() => node.AnswersFrom = v), "Offer them");
                else node.AnswersFrom = v;
            }, "Offer the answers of another line again — for a line such as \"Is there anything else you would like to know?\". The answers are changed on that line.");
        }

        // With its own answers, false lets DrawNode go on to draw them, warning first when other
        // lines reuse them.
        if (node.AnswersFrom.Length == 0)
        {
            if (offeredAgainBy.Count > 0) Hint("Changing these answers changes them on those lines too.");
            return false;
        }

        // The borrowed-from line may not exist, and the hint then says so instead of describing
        // it.
        var other = talk.Node(node.AnswersFrom);
        Hint(other == null
            ? "Line " + node.AnswersFrom + " is not in this conversation."
            : "The player is offered the answers of “" + Short(other.Line, ShortLine) + "” (" + other.Options.Count.ToString(CultureInfo.InvariantCulture) + "), and on the line a conversation opens on, the server's own lines too.");
        if (other != null && GUILayout.Button("Go to line " + other.NodeId, GUILayout.Width(200f)))
            _treeSel = "n:" + other.NodeId;
        // True tells DrawNode to stop, since the answers are edited on the other line.
        return true;
    }

    private void DrawOption(DialogueForm talk, NodeForm node, OptionForm option)
    {
        // The key prefix holds both line and option ids, e.g. "opt.3.2.", so each answer's menus
        // are separate.
        var key = "opt." + node.NodeId + "." + option.OptionId + ".";
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("▲", GUILayout.Width(24f))) Change(() => node.MoveOption(option, -1));
        if (GUILayout.Button("▼", GUILayout.Width(24f))) Change(() => node.MoveOption(option, 1));
        var line = Box(option.Line, 1000, 330f);
        if (line != option.Line) Change(() => option.Line = line);
        GUILayout.Label("→", GUILayout.Width(16f));
        // An empty Goto ends the conversation when the answer is picked.
        NodePick(talk, key + "goto", option.Goto, "(ends the conversation)", v => option.Goto = v);
        if (GUILayout.Button("Remove", GUILayout.Width(70f))) Change(() => node.RemoveOption(option));
        GUILayout.EndHorizontal();

        ConditionsBlock(key + "cond", "shown when", 52f, 76f,
            option.Conditions, option.ConditionWords(Named), conditions => option.SetConditions(conditions));
        EffectsBlock(key, "and then", 52f, 76f, option.Effects, v => option.Effects = v);
    }

    /// <summary>
    /// Handles three states: null conditions are shown only as written text with a Clear button; an
    /// empty list shows one blank editor whose pick becomes a one-item list; otherwise each
    /// condition gets its own row.
    /// </summary>
    private void ConditionsBlock(string key, string label, float indent, float labelWidth,
        IReadOnlyList<SimpleCondition> conditions, string written, Action<IReadOnlyList<SimpleCondition>> set)
    {
        if (conditions == null)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(indent);
            GUILayout.Label(label, GUILayout.Width(labelWidth));
            var aside = new GUIStyle(RuneSkin.Or(RuneSkin.Aside, GUI.skin.label)) { wordWrap = true };
            GUILayout.Label(written + "  (written in the file)", aside);
            if (GUILayout.Button("Clear", GUILayout.Width(60f))) Change(() => set(Array.Empty<SimpleCondition>()));
            GUILayout.EndHorizontal();
            return;
        }

        var list = conditions.ToList();
        if (list.Count == 0)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(indent);
            GUILayout.Label(label, GUILayout.Width(labelWidth));
            ConditionEditor(key, null, false,
                c => set(c == null ? Array.Empty<SimpleCondition>() : new[] { c }));
            GUILayout.EndHorizontal();
            return;
        }

        for (var i = 0; i < list.Count; i++)
        {
            var at = i;
            GUILayout.BeginHorizontal();
            GUILayout.Space(indent);
            GUILayout.Label(at == 0 ? label : "and", GUILayout.Width(labelWidth));
            // Each row's key adds its index, e.g. "node.3.cond.1"; a null from the editor removes
            // that row, otherwise it replaces it, and the whole list is passed to set.
            ConditionEditor(key + "." + at.ToString(CultureInfo.InvariantCulture), list[at], false, c =>
            {
                if (c == null) list.RemoveAt(at);
                else list[at] = c;
                set(list);
            });
            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        GUILayout.Space(indent + labelWidth + 4f);
        // At most 8 conditions; a new one starts as a player_flag condition.
        if (list.Count < 8 && GUILayout.Button("+ and…", GUILayout.Width(70f)))
            Change(() => { list.Add(SimpleCondition.Start("player_flag", false)); set(list); });
        // The rows are joined with "and", so this note appears once there are two or more.
        if (list.Count > 1)
            GUILayout.Label("All of these must hold.", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
        GUILayout.EndHorizontal();
    }
}
