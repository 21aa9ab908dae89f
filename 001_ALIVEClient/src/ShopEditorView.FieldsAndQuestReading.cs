using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>
/// The story editor's view: trade items, currencies and the item picker, and
/// quests read back. Quests and conversations are written in the browser
/// editor on the server machine, and here they are only read.
/// </summary>
internal sealed partial class ShopEditorView
{
    /// <summary>
    /// A trade's items, one row each: what, how many, and take it out.
    /// </summary>
    private void ItemRows(string title, string key, List<TradeItem> items, Action<List<TradeItem>> save)
    {
        GUILayout.Space(4);
        GUILayout.Label(title);
        for (var i = 0; i < items.Count; i++)
        {
            // The loop variable is shared by every pass of the loop, so each row takes its own
            // copy. The pick, count and remove callbacks may run after the loop has moved on, and
            // without the copy they would all see the last index.
            var at = i;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(ItemCatalog.NameOf(items[at].Item), GUILayout.Width(200)))
            {
                // There is no Change here, because Pick already runs the callback through it.
                Pick("Item", prefab =>
                {
                    items[at].Item = prefab;
                    save(items);
                });
            }

            GUILayout.Label("×", GUILayout.Width(12));
            // The buffer is keyed by row index, so with key "give" the third row's count lives
            // under "give.2".
            var count = Number($"{key}.{at}", items[at].Count, 1, 9999, 50);
            if (count != items[at].Count)
            {
                Change(() =>
                {
                    items[at].Count = count;
                    save(items);
                });
            }

            if (GUILayout.Button("✕", GUILayout.Width(26)))
            {
                Change(() =>
                {
                    items.RemoveAt(at);
                    save(items);
                    // This drops the count buffers of every row in this list, not only the removed
                    // one. After RemoveAt the rows below move up an index and would otherwise show
                    // the text typed for their old neighbour.
                    Forget(key + ".");
                });
            }

            GUILayout.EndHorizontal();
        }

        if (GUILayout.Button("+ Item", GUILayout.Width(120)))
        {
            Pick("Item", prefab =>
            {
                // A new row starts at 1, the least count the row's field accepts.
                items.Add(new TradeItem { Item = prefab, Count = 1 });
                save(items);
            });
        }
    }

    /// <summary>
    /// One currency: what it is called in a sentence, and whether the banker
    /// keeps it against an item.
    /// </summary>
    private void DrawCurrency(CurrencyForm currency)
    {
        Text("Plural", currency.PluralName, 64, v => currency.PluralName = v);
        if (!currency.Ledger)
        {
            // Carried as items: only currencies held on the server are banked.
            GUILayout.Label(
                "This currency is carried as items, not held on the server, so the banker does not keep it.");
            return;
        }

        // The item the banker takes in on a deposit and hands out on a
        // withdrawal, one for each unit.
        GUILayout.BeginHorizontal();
        GUILayout.Label("Banker keeps it as", GUILayout.Width(110));
        // An empty BankItem means the currency is not banked. The stop button below writes that
        // empty value back, and it is drawn only while an item is set.
        if (GUILayout.Button(currency.BankItem.Length == 0
                ? "(not banked — pick an item)"
                : ItemCatalog.NameOf(currency.BankItem), GUILayout.Width(220)))
        {
            Pick("Item the banker takes and gives", prefab => currency.BankItem = prefab);
        }

        if (currency.BankItem.Length > 0 && GUILayout.Button("Stop banking it", GUILayout.Width(120)))
        {
            Change(() => currency.BankItem = string.Empty);
        }

        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Most in a purse", GUILayout.Width(110));
        // The upper bound of 2,000,000,000 stays under int.MaxValue.
        var max = Number("currency.max", currency.MaxBalance, 1, 2_000_000_000, 100);
        if (max != currency.MaxBalance)
        {
            Change(() => currency.MaxBalance = max);
        }

        GUILayout.EndHorizontal();
        GUILayout.Label("A deposit takes one item from the pack for each unit; "
            + "a withdrawal gives one back.");
    }

    private void Pick(string title, Action<string> chosen, Func<string, bool>? only = null)
    {
        _pickTitle = title;
        _menu = string.Empty;
        _pickOnly = only;
        _pickModels = false;
        _pickIn = Popups;
        // Item choices are wrapped in Change. A read-only editor refuses them, a successful one
        // marks the editor touched, and an InvalidOperationException becomes a message. Callers
        // pass only the assignment.
        _pick = prefab => Change(() => chosen(prefab));
    }

    /// <summary>
    /// The picker over models instead of items; the choice is handed on as it is.
    /// </summary>
    private void PickModel(string title, Action<string> chosen)
    {
        _pickTitle = title;
        _menu = string.Empty;
        _pickOnly = null;
        _pickModels = true;
        _pickIn = Popups;
        // Unlike Pick, this callback is not run through Change. It gets the read-only check and
        // Touch only if it calls Change itself.
        _pick = chosen;
    }

    private void DrawPicker()
    {
        // The picker draws only while _pickIn is the same instance as Popups now. A pick opened
        // against another Popups stays pending and is not drawn.
        if (_pick is null || !ReferenceEquals(_pickIn, Popups))
        {
            return;
        }

        // The Where below runs only when the choices are enumerated. The filter is captured here
        // so that it is not read from the field at that later time.
        var filter = _pickOnly;
        var choices = _pickModels
            ? ModelCatalog.All().Select(m => new PopupChoice(m.Prefab, m.Kind + " · " + m.Name + "   (" + m.Prefab + ")"))
            : ItemCatalog.All().Where(i => filter is null || filter(i.Prefab))
                .Select(i => new PopupChoice(i.Prefab, i.Name + "   (" + i.Prefab + ")"));
        var noun = _pickModels ? " — type to search by name, prefab, or creature, character, item, building or object; then click one" : " — type to search by name or prefab, then click one";
        Popups.Menu("pick:" + _pickTitle, choices, prefab =>
        {
            // The callback is taken and the field cleared before the callback runs. That closes
            // the picker once a choice is made. A callback that opens another picker keeps that
            // new one open instead of having it wiped afterwards.
            var chosen = _pick;
            _pick = null;
            chosen?.Invoke(prefab);
        }, () => _pick = null, _pickTitle + noun);
    }

    private void Text(string label, string value, int max, Action<string> set)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, GUILayout.Width(110));
        var now = Box(value ?? string.Empty, max, 0);
        GUILayout.EndHorizontal();
        // The comparison is ordinal, so Change, and with it Touch, runs only on a frame where the
        // text actually differs.
        if (!string.Equals(now, value, StringComparison.Ordinal))
        {
            Change(() => set(now));
        }
    }

    /// <summary>
    /// A text box with how much is typed so far against its limit, so the
    /// limit is seen before it is met. Returns the text.
    /// </summary>
    private static string Box(string value, int max, float width)
    {
        var opts = width > 0 ? GUILayout.Width(width) : GUILayout.ExpandWidth(true);
        // Limits over 120 get a multi-line area, which is taller from 1000 up, and shorter limits
        // get a single line. The limit is also passed to the field, so typing stops there.
        var text = max > 120
            ? GUILayout.TextArea(value ?? string.Empty, max, opts, GUILayout.MinHeight(max >= 1000 ? 54 : 24))
            : GUILayout.TextField(value ?? string.Empty, max, opts);
        GUILayout.Label(text.Length.ToString(CultureInfo.InvariantCulture) + " / "
            + max.ToString(CultureInfo.InvariantCulture), RuneSkin.Or(RuneSkin.Aside, GUI.skin.label),
            GUILayout.Width(74));
        return text;
    }

    /// <summary>Drops the field buffers under a prefix, after a row is removed.</summary>
    private void Forget(string prefix)
    {
        // The matching keys are copied out first, because removing from the dictionary while its
        // key collection is being enumerated throws.
        foreach (var key in _buffers.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
        {
            _buffers.Remove(key);
        }
    }

    /// <summary>
    /// A whole number typed as text. The field keeps what is typed, and a number
    /// is taken from it only while it is a number between the bounds: an empty
    /// or half-typed field keeps the old value until it is done.
    /// </summary>
    private long Number(string key, long value, long min, long max, float width)
    {
        var shown = value.ToString(CultureInfo.InvariantCulture);
        // Once a key has a buffer, the buffer is shown instead of the value on every later frame,
        // and only Forget drops it. Without the buffer each frame would redraw the value, so a
        // field could never be emptied to type a new number.
        if (!_buffers.TryGetValue(key, out var text))
        {
            text = shown;
        }

        // Typed text is held to 12 characters, enough for every bound passed in this file (the
        // largest, 2,000,000,000, has 10 digits).
        var typed = GUILayout.TextField(text, 12, GUILayout.Width(width));
        _buffers[key] = typed;
        // Unparsable or out-of-range text returns the old value, so the caller sees no change.
        // With bounds 1..9999, "", "0", "abc" and "12000" all give back the current count.
        // NumberStyles.Integer also accepts a sign and surrounding spaces, so " 42 " reads as 42.
        return long.TryParse(typed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && n >= min && n <= max ? n : value;
    }

    private void Change(Action change)
    {
        // This is checked before the change runs, so nothing is altered in read-only mode.
        if (Editor.ReadOnly)
        {
            Say("Conversations and quests are read-only in the game: they are written in the "
                + "browser editor on the server machine.");
            return;
        }

        try
        {
            // Touch only follows a change that returned normally. An InvalidOperationException is
            // shown instead, and any other exception is not caught here.
            change();
            Editor.Touch();
        }
        catch (InvalidOperationException exception)
        {
            Say(exception.Message);
        }
    }

    private void Say(string text)
    {
        Editor.Say(text);
    }

    private string NameOf(AliveIdKind kind, string id, string none)
    {
        if (string.IsNullOrEmpty(id))
        {
            return none;
        }

        var row = Editor.Listed(kind).FirstOrDefault(r => r.Id == id);
        // This falls back to the id when no listed row has it or the row's display name is empty.
        return row is { DisplayName.Length: > 0 } ? row.DisplayName : id;
    }

    /// <summary>The words for the clock a quest's time limit counts on.</summary>
    private static string ClockLabel(string clock)
    {
        // Anything other than "real", an empty value included, reads as in-game.
        return clock == "real" ? "real time" : "in game";
    }

    private static string Next(string[] options, string current)
    {
        var at = Array.IndexOf(options, current);
        // A current value not in the list gives IndexOf −1, so the first option comes next, and
        // the last option wraps round to the first. With {"a","b","c"}, "c" gives "a" and "x"
        // gives "a". An empty array makes the modulo divide by zero.
        return options[(at + 1) % options.Length];
    }

    // ── reading a quest back ─────────────────────────────────────────────

    /// <summary>
    /// The quest, read back one page at a time as chosen in the tree. Read, not
    /// edited: quests are written in the browser editor on the server machine.
    /// </summary>
    private void DrawQuestReading(QuestForm quest)
    {
        var wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };

        // A step chosen in the tree: what it asks, what it waits on, and what
        // it leads to.
        if (_treeSel.StartsWith("q.obj:", StringComparison.Ordinal))
        {
            // Six is the length of both "q.obj:" and "q.end:", so "q.obj:gather" yields "gather".
            var objectiveId = _treeSel[6..];
            var step = quest.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
            if (step is not null)
            {
                ReadStep(quest, step, wrap);
                return;
            }

            // The chosen step is no longer in the quest. The selection falls back to the step
            // list, which the switch below draws in this same frame.
            _treeSel = "q.steps";
        }

        // And an ending, told by when it is reached and what it pays.
        if (_treeSel.StartsWith("q.end:", StringComparison.Ordinal))
        {
            var endingId = _treeSel[6..];
            var ending = quest.Endings.FirstOrDefault(e => string.Equals(e.EndingId, endingId, StringComparison.Ordinal));
            if (ending is not null)
            {
                ReadEnding(quest, ending, wrap);
                return;
            }

            // The same fallback applies for an ending that is gone: the list of endings is drawn
            // instead.
            _treeSel = "q.endings";
        }

        switch (_treeSel)
        {
            case "q.people":
                RuneSkin.Header("Who gives it, and who takes it back");
                ReadPeople(quest, wrap);
                break;
            case "q.who":
                RuneSkin.Header("Who can take it");
                ReadWho(quest, wrap);
                break;
            case "q.time":
                RuneSkin.Header("Time limit");
                // Zero or less means there is no time limit.
                if (quest.DeadlineMinutes <= 0)
                {
                    GUILayout.Label("None.", wrap);
                }
                else
                {
                    GUILayout.Label(quest.DeadlineMinutes.ToString(CultureInfo.InvariantCulture)
                        + " minutes, " + (quest.DeadlineClock == "real" ? "counting all the time" : "counting while they play") + "; then "
                        + DeadlineWords(quest.OnDeadline) + ".", wrap);
                }

                break;
            case "q.steps":
                RuneSkin.Header("Steps");
                ReadSteps(quest, wrap);
                break;
            case "q.endings":
                RuneSkin.Header("How it can end");
                ReadEndings(quest);
                break;
            case "q.rewards":
                RuneSkin.Header("Rewards");
                ReadPay(quest.PayWords(Named, ItemName), wrap);
                if (quest.Endings.Count > 0)
                {
                    Hint("Paid with every ending. Each ending can add its own: choose one under How it can end.");
                }

                break;
            case "q.fail":
                RuneSkin.Header("If it fails");
                ReadFail(quest, wrap);
                break;
            default:
                // Any unknown selection is reset to the quest's overview page.
                _treeSel = "q";
                RuneSkin.Header("Quest");
                GUILayout.Label(quest.Summary.Length > 0 ? quest.Summary : "(no summary)", wrap);
                if (quest.Description.Length > 0)
                {
                    RuneSkin.Line("Journal", RuneSkin.Steel);
                    GUILayout.Label(quest.Description, wrap);
                }

                GUILayout.Label("Repeats: " + RepeatWords(quest) + ".", wrap);
                break;
        }

        Hint("Written in the browser editor on the server machine.");
    }

    /// <summary>
    /// A reward item's name, or "(no item)" when none is set.
    /// </summary>
    private static string ItemName(string prefab)
    {
        return string.IsNullOrEmpty(prefab) ? "(no item)" : ItemCatalog.NameOf(prefab);
    }

    /// <summary>
    /// How often the quest may be taken again: at most, how many completions.
    /// </summary>
    private static string RepeatWords(QuestForm quest)
    {
        var mode = quest.RepeatMode;
        var words = mode switch
        {
            "once" => "once",
            "cooldown" => "again after " + Math.Max(1, quest.CooldownSeconds / 60).ToString(CultureInfo.InvariantCulture) + " minutes",
            "daily" => "daily",
            "weekly" => "weekly",
            _ => mode,
        };
        // A cap of zero or less is left out, and a one-time quest never shows one.
        if (mode != "once" && quest.MaxCompletions > 0)
        {
            words += ", at most " + quest.MaxCompletions.ToString(CultureInfo.InvariantCulture) + " times";
        }

        return words;
    }

    /// <summary>
    /// Who gives the quest and who takes it back — and who, in a quest with
    /// more than one way to end, takes each ending back.
    /// </summary>
    private void ReadPeople(QuestForm quest, GUIStyle wrap)
    {
        var giver = quest.GiverNpc.Length > 0
            ? NameOf(AliveIdKind.Npc, quest.GiverNpc, quest.GiverNpc)
            : string.Empty;
        GUILayout.Label(giver.Length > 0
            ? "Given by " + giver + "."
            : "Nobody gives it: it is offered by the NPCs that list it, or started some other way.", wrap);
        var endings = quest.Endings;
        // With endings, each ending names its own turn-in, and the quest's own TurnInNpc is not
        // shown.
        if (endings.Count > 0)
        {
            foreach (var ending in endings)
            {
                GUILayout.Label("“" + ending.Title + "”: " + (ending.TurnInNpc.Length > 0
                    ? "handed in to " + NameOf(AliveIdKind.Npc, ending.TurnInNpc, ending.TurnInNpc) + "."
                    : "the quest ends the moment it is reached."), wrap);
            }
        }
        else if (quest.TurnInNpc.Length > 0 || giver.Length > 0)
        {
            // With no turn-in set, the giver takes it back.
            GUILayout.Label("Handed in to "
                + (quest.TurnInNpc.Length > 0
                    ? NameOf(AliveIdKind.Npc, quest.TurnInNpc, quest.TurnInNpc)
                    : giver) + ".", wrap);
        }
        else
        {
            GUILayout.Label("Nobody takes it back: it finishes with its last step.", wrap);
        }

        if (quest.RemoteTurnIn)
        {
            GUILayout.Label("It can also be handed in from the journal.", wrap);
        }
    }

    /// <summary>
    /// Who may take the quest at all, and what is said and shown until they can.
    /// </summary>
    private void ReadWho(QuestForm quest, GUIStyle wrap)
    {
        var prerequisite = quest.PrerequisiteWords(Named);
        GUILayout.Label(prerequisite.Length == 0 ? "Anyone." : "Once " + prerequisite + ".", wrap);
        if (quest.PrerequisiteHint.Length > 0)
        {
            GUILayout.Label("Until then: “" + quest.PrerequisiteHint + "”", wrap);
        }

        // Whether NPCs show or hide the quest is told only when there is a prerequisite to wait
        // on.
        if (prerequisite.Length > 0)
        {
            GUILayout.Label(quest.VisibleWhenLocked
                ? "NPCs show it greyed out until the player can take it."
                : "NPCs hide it until the player can take it.", wrap);
        }
    }

    /// <summary>Every step, in the order the player meets it.</summary>
    private void ReadSteps(QuestForm quest, GUIStyle wrap)
    {
        var linked = quest.ByMap;
        // Linked steps take precedence over groups, and groups over the sequential flag.
        if (linked)
        {
            GUILayout.Label("Each step opens when the steps before it are done.", wrap);
        }
        else if (quest.Grouped)
        {
            Hint("The steps are arranged in groups:");
            foreach (var line in quest.GroupLines)
            {
                RuneSkin.Line("    " + line, RuneSkin.Steel);
            }
        }
        else
        {
            GUILayout.Label(quest.Sequential ? "One at a time, in order." : "In any order.", wrap);
        }

        var number = 0;
        foreach (var step in quest.Objectives)
        {
            GUILayout.BeginHorizontal();
            // The pre-increment numbers the steps from 1.
            GUILayout.Label((++number).ToString(CultureInfo.InvariantCulture), GUILayout.Width(24));

            // Once the steps open along the lines, the list says what opens
            // each step.
            var opens = linked ? "   · opens " + quest.OpensWords(step.After, step.AfterAny) : string.Empty;
            if (GUILayout.Button(StepWords(step) + opens + "  ▸", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
            {
                _treeSel = "q.obj:" + step.ObjectiveId;
            }

            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// One step: what opens it, what it asks, and what it leads to.
    /// </summary>
    private void ReadStep(QuestForm quest, ObjectiveForm step, GUIStyle wrap)
    {
        RuneSkin.Header("Step");
        RuneSkin.Line(StepWords(step) + "   [" + step.ObjectiveId + "]", RuneSkin.GoldBright);
        if (quest.ByMap)
        {
            GUILayout.Label("Opens " + quest.OpensWords(step.After, step.AfterAny) + ".", wrap);
            foreach (var from in step.After)
            {
                StepLink(quest, from, "After  ");
            }
        }

        GUILayout.Label("Done when they " + step.FinishWords(Named) + ".", wrap);
        if (step.HasConditions)
        {
            GUILayout.Label((step.HiddenUntilOpen ? "Shown and counted only while " : "Counted only while ")
                + step.ConditionWords(Named) + ".", wrap);
        }
        else if (step.HiddenUntilOpen)
        {
            GUILayout.Label("Hidden until it opens.", wrap);
        }

        if (step.Optional)
        {
            GUILayout.Label("Optional.", wrap);
        }

        var done = step.DoneWords(Named);
        if (done.Length > 0)
        {
            GUILayout.Label("Finishing it " + done + ".", wrap);
        }

        if (step.DoneMessage.Length > 0)
        {
            GUILayout.Label("The player is told: “" + step.DoneMessage + "”", wrap);
        }

        if (!quest.ByMap)
        {
            return;
        }

        // The other end of each line, so the map reads in both directions.
        foreach (var onward in quest.Objectives.Where(o => o.After.Contains(step.ObjectiveId)))
        {
            StepLink(quest, onward.ObjectiveId, "Then  ");
        }

        foreach (var ending in quest.Endings.Where(e => e.After.Contains(step.ObjectiveId)))
        {
            if (GUILayout.Button("Then  ◆ " + ending.Title + "  ▸", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
            {
                _treeSel = "q.end:" + ending.EndingId;
            }
        }
    }

    /// <summary>A step this one leads from or to, as a button that opens it.</summary>
    private void StepLink(QuestForm quest, string objectiveId, string lead)
    {
        if (GUILayout.Button(lead + quest.StepName(objectiveId) + "  ▸", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
        {
            _treeSel = "q.obj:" + objectiveId;
        }
    }

    /// <summary>Every way the quest can end, each with what it is reached after.</summary>
    private void ReadEndings(QuestForm quest)
    {
        var endings = quest.Endings;
        if (endings.Count == 0)
        {
            Hint("It ends when its steps are done.");
            return;
        }

        foreach (var ending in endings)
        {
            if (GUILayout.Button("◆ " + ending.Title + "   · reached "
                + quest.OpensWords(ending.After, ending.AfterAny) + "  ▸",
                RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
            {
                _treeSel = "q.end:" + ending.EndingId;
            }
        }

        Hint("The first ending reached ends the quest; steps on the other paths close.");
    }

    /// <summary>One ending: what it waits on, what it pays, and how it finishes the quest.</summary>
    private void ReadEnding(QuestForm quest, EndingForm ending, GUIStyle wrap)
    {
        RuneSkin.Header("Ending");
        RuneSkin.Line("◆ " + ending.Title + "   [" + ending.EndingId + "]", RuneSkin.GoldBright);
        GUILayout.Label("Reached " + quest.OpensWords(ending.After, ending.AfterAny) + ".", wrap);
        foreach (var from in ending.After)
        {
            StepLink(quest, from, "After  ");
        }

        GUILayout.Label(ending.TurnInNpc.Length > 0
            ? "Handed in to " + NameOf(AliveIdKind.Npc, ending.TurnInNpc, ending.TurnInNpc) + "."
            : "The quest ends the moment it is reached.", wrap);
        if (ending.Journal.Length > 0)
        {
            GUILayout.Label("The journal says: “" + ending.Journal + "”", wrap);
        }

        // What the player gets for this way of ending — what this one adds, or
        // the quest's own rewards when it adds none.
        var own = ending.PayWords(Named, ItemName);
        var shared = quest.PayWords(Named, ItemName);
        // Nothing is drawn when neither the ending nor the quest pays anything.
        if (own.Count == 0 && shared.Count == 0)
        {
            return;
        }

        // The ending's own rewards win when there are any, listed alone under a heading that says
        // they come on top. Otherwise the quest's rewards are shown.
        RuneSkin.Line(own.Count > 0 ? "Pays, on top of the quest's rewards" : "Pays the quest's rewards", RuneSkin.Steel);
        ReadPay(own.Count > 0 ? own : shared, wrap);
    }

    /// <summary>What a reward lists as being handed over.</summary>
    private static void ReadPay(IReadOnlyList<string> lines, GUIStyle wrap)
    {
        // There is no return here, because the loop below simply draws nothing for an empty list.
        if (lines.Count == 0)
        {
            GUILayout.Label("Nothing.", wrap);
        }

        foreach (var line in lines)
        {
            GUILayout.Label("•  " + line, wrap);
        }
    }

    /// <summary>What fails the quest, and what it costs when it does.</summary>
    private void ReadFail(QuestForm quest, GUIStyle wrap)
    {
        if (!quest.CanFail)
        {
            GUILayout.Label("It cannot fail.", wrap);
            return;
        }

        // A custom failure rule takes precedence, and the flag list is not shown alongside it.
        if (quest.FailureCustom)
        {
            GUILayout.Label("What fails it is written in the file.", wrap);
        }
        else if (quest.FailIfFlags.Count > 0)
        {
            GUILayout.Label("It fails once any of these flags is set: "
                + string.Join(", ", quest.FailIfFlags) + ".", wrap);
        }

        // A deadline fails the quest only when there is one and its action is "fail".
        if (quest.DeadlineMinutes > 0 && quest.OnDeadline == "fail")
        {
            GUILayout.Label("It fails when its time runs out.", wrap);
        }

        if (quest.FailureMessage.Length > 0)
        {
            GUILayout.Label("The player is told: “" + quest.FailureMessage + "”", wrap);
        }

        if (quest.RetryMinutes > 0)
        {
            GUILayout.Label("They can try again after "
                + quest.RetryMinutes.ToString(CultureInfo.InvariantCulture) + " minutes.", wrap);
        }

        foreach (var amount in quest.PenaltyCurrency)
        {
            GUILayout.Label("Costs " + amount.Amount.ToString(CultureInfo.InvariantCulture) + " " + Named(amount.Id) + ".", wrap);
        }

        foreach (var change in quest.PenaltyRelationship)
        {
            // Positive amounts get a "+". Negative ones already carry "-" from ToString, and zero
            // is shown bare.
            GUILayout.Label("Changes their standing with " + Named(change.Id) + " by "
                + (change.Amount > 0 ? "+" : string.Empty) + change.Amount.ToString(CultureInfo.InvariantCulture) + ".", wrap);
        }
    }

    private void DrawStoryList()
    {
        _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.Height(420));
        Section("Quests", AliveIdKind.Quest);
        Section("Conversations", AliveIdKind.Conversation);
        GUILayout.EndScrollView();
        Hint("Quests and conversations are read here and written in the browser editor on "
            + "the server machine. NPCs are made on the NPC creator page.");
    }
}
