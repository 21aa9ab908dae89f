/*
 * Draws the editor panels for the NPC list and for the parts of a quest form: overview, people,
 * steps, rewards, prerequisites, time limit and failure. The GUI is immediate-mode and is redrawn
 * every frame. Each control is drawn from the form's current value, and a write goes through
 * Change only when the control returns something different, so unchanged frames record nothing.
 * The fields _listScroll, _menu and _treeSel carry state between frames. Every BeginHorizontal is
 * paired with an EndHorizontal on each branch, which keeps the layout stack balanced.
 */
using System;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using UnityEngine;

namespace ALIVE.Client
{
    internal sealed partial class ShopEditorView
    {
        private void DrawNpcList()
        {
            GUILayout.BeginHorizontal();
            // Both buttons start a new NPC with the same kind and base name "new_npc". They differ
            // only in the last argument each one passes to NpcForm.New: false here, true below.
            if (GUILayout.Button("A man"))
            {
                this.New(AliveIdKind.Npc, "new_npc", (n, d) => NpcForm.New(n, d, false));
            }

            if (GUILayout.Button("A woman"))
            {
                this.New(AliveIdKind.Npc, "new_npc", (n, d) => NpcForm.New(n, d, true));
            }

            GUILayout.EndHorizontal();
            // BeginScrollView returns the new scroll position each frame. Storing it in the field
            // is what lets the list stay scrolled. Without it, the position would reset on the
            // next redraw.
            this._listScroll = GUILayout.BeginScrollView(this._listScroll, GUILayout.Height(420));
            this.Section("NPCs", AliveIdKind.Npc);
            GUILayout.EndScrollView();
            Hint("A new NPC is placed from the NPCs page, or with the ALIVE Admin Tool. Any NPC can look like a creature, a character or an object: choose it under Looks like.");
        }

        /// <summary>
        /// What the quest is about itself: the line shown in its offer and in the journal,
        /// whether it goes once, or again — after a wait, once a day, once a week — and how
        /// far.
        /// </summary>
        private void DrawQuestOverview(QuestForm quest)
        {
            this.Text("Summary", quest.Summary, 500, value => quest.Summary = value);
            // The warning shows only while the summary equals this exact text. Any edit at all,
            // even one extra space, hides it.
            if (quest.Summary == "What the quest is about, in one line.")
            {
                RuneSkin.Line("⚠ Write a summary: the giver tells players this line when they offer the quest.", RuneSkin.Amber);
            }

            this.Text("Journal text", quest.Description, 2000, value => quest.Description = value);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Repeats", GUILayout.Width(110));
            // The mode is read once, before the button. The rest of this frame is drawn with that
            // value, and the lambda passes the same captured value to Next, so the click starts
            // from what the user saw.
            var mode = quest.RepeatMode;
            if (GUILayout.Button(mode, GUILayout.Width(90)))
            {
                this.Change(() => quest.RepeatMode = Next(QuestForm.RepeatModes.ToArray(), mode));
            }

            if (mode == "cooldown")
            {
                GUILayout.Label("after", GUILayout.Width(36));
                // The cooldown is stored in seconds but edited in whole minutes. For example, 90
                // seconds shows as 90/60 = 1. If the stored value is under a minute, such as 30,
                // then 30/60 = 0, Max lifts it to 1, and the check below finds 1 != 0. The form
                // then writes 60 seconds even though nobody touched the field.
                var minutes = this.Number("quest.cooldown", Math.Max(1, quest.CooldownSeconds / 60), 1, 43200, 60);
                GUILayout.Label("minutes", GUILayout.Width(60));
                // The comparison uses the truncated minutes, so a stored 90 seconds stays as it is
                // until the user picks a different whole minute.
                if (minutes != quest.CooldownSeconds / 60)
                {
                    this.Change(() => quest.CooldownSeconds = minutes * 60);
                }
            }

            // A completion cap is offered for every mode except "once". Its range starts at 0,
            // which the label reads as no limit.
            if (mode != "once")
            {
                GUILayout.Label("at most", GUILayout.Width(52));
                var max = this.Number("quest.max", quest.MaxCompletions, 0, 100000, 50);
                GUILayout.Label("times (0: no limit)", GUILayout.Width(120));
                if (max != quest.MaxCompletions)
                {
                    this.Change(() => quest.MaxCompletions = max);
                }
            }

            GUILayout.EndHorizontal();
            if (mode == "daily" || mode == "weekly")
            {
                Hint("Daily quests reset at 05:00 server time, weekly ones on Monday at 05:00, and never sooner than 8 hours after the last time.");
            }
        }

        /// <summary>Who is offered the quest, and who takes it back in.</summary>
        private void DrawQuestPeople(QuestForm quest)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Given by", GUILayout.Width(110));
            // The text argument is what the picker shows when no NPC is chosen. Both pickers use
            // the same NPC id kind.
            this.PickId("quest.giver", AliveIdKind.Npc, quest.GiverNpc, "(nobody — started some other way)", value => quest.GiverNpc = value, 260);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Handed in to", GUILayout.Width(110));
            this.PickId("quest.taker", AliveIdKind.Npc, quest.TurnInNpc, "(whoever gave it)", value => quest.TurnInNpc = value, 260);
            // Like every toggle here, the new state is compared with the stored one and written
            // through Change only on a real flip.
            var remote = GUILayout.Toggle(quest.RemoteTurnIn, "or from the journal", GUILayout.ExpandWidth(false));
            if (remote != quest.RemoteTurnIn)
            {
                this.Change(() => quest.RemoteTurnIn = remote);
            }

            GUILayout.EndHorizontal();
            Hint("Publishing adds the quest to those NPCs' lists, and they offer it and take it back by themselves. Add its lines to a conversation (+ Quest lines) only to word it your own way.");
        }

        /// <summary>
        /// The steps, and whether they are done one at a time; a quest whose steps are
        /// already grouped is shown, and left, as it is.
        /// </summary>
        private void DrawQuestSteps(QuestForm quest)
        {
            // A grouped quest gets no order toggle, so Sequential can't be edited for it here. Its
            // group lines are only displayed. The step list below is drawn in both cases.
            if (quest.Grouped)
            {
                Hint("The steps are arranged in groups in the quest's file. The editor keeps them as they are:");
                foreach (var line in quest.GroupLines)
                {
                    RuneSkin.Line("    " + line, RuneSkin.Steel);
                }
            }
            else
            {
                GUILayout.BeginHorizontal();
                var sequential = GUILayout.Toggle(quest.Sequential, "Steps one at a time, in order", GUILayout.ExpandWidth(false));
                if (sequential != quest.Sequential)
                {
                    this.Change(() => quest.Sequential = sequential);
                }

                GUILayout.EndHorizontal();
                Hint(quest.Sequential
                    ? "The player sees the next step once the one before it is done."
                    : "The player can do the steps in any order.");
            }

            var index = 0;
            foreach (var objective in quest.Objectives)
            {
                GUILayout.BeginHorizontal();
                // Pre-increment numbers the steps from 1, not 0.
                GUILayout.Label((++index).ToString(CultureInfo.InvariantCulture), GUILayout.Width(24));
                if (GUILayout.Button(StepWords(objective), RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                {
                    // Clicking a step selects it through a key made of "q.obj:" plus its id.
                    // Adding a step builds the same key further down.
                    this._treeSel = "q.obj:" + objective.ObjectiveId;
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ Add a step ▾", GUILayout.Width(170)))
            {
                // _menu holds the id of a single open menu. Clicking again sets it to the empty
                // string and closes the menu, and opening this one replaces any other menu id
                // stored there.
                this._menu = this._menu == "quest.add" ? string.Empty : "quest.add";
            }

            GUILayout.EndHorizontal();
            if (this._menu == "quest.add")
            {
                // The callback gets the entry chosen from the menu. The new step is selected at
                // once, using the same key format as a click.
                this.ObjectiveMenu(l =>
                {
                    var added = quest.AddObjective(l);
                    this._treeSel = "q.obj:" + added.ObjectiveId;
                });
            }
        }

        /// <summary>A step as a short line: its kind, and what it asks.</summary>
        private static string StepWords(ObjectiveForm objective)
        {
            // The kind's position in ObjectiveTypes is used as the index into ObjectiveNames, so
            // the two lists must stay in the same order. A type missing from the list gives -1,
            // and the raw type string is shown instead. For example, a type "x" with no
            // description and no flags reads as just "x".
            var kind = QuestForm.ObjectiveTypes.ToList().IndexOf(objective.Type);
            var name = kind >= 0 ? QuestForm.ObjectiveNames[kind] : objective.Type;
            // Each part is appended only when it applies. The description is added only if it is
            // non-empty, after ": ".
            return name
                   + (objective.Description.Length > 0 ? ": " + objective.Description : string.Empty)
                   + (objective.Optional ? "  (optional)" : string.Empty)
                   + (objective.HiddenUntilOpen ? "  · hidden until it opens" : string.Empty)
                   + (objective.HasConditions ? "  · only while its conditions hold" : string.Empty);
        }

        /// <summary>
        /// What the quest pays out: money, items, a choice of items, experience, reputation,
        /// flags and access to other quests.
        /// </summary>
        private void DrawQuestRewards(QuestForm quest)
        {
            // Each list is handed over as a copy from ToList, together with a setter that replaces
            // the whole list on the form. The string key keeps each group apart from the others.
            this.RewardRows("Money", "rw.cur", quest.Currency.ToList(), l => quest.Currency = l, RewardKind.Currency);
            this.RewardRows("Items", "rw.items", quest.Items.ToList(), l => quest.Items = l, RewardKind.Item);
            this.RewardRows("Pick one of", "rw.choice", quest.ChoiceItems.ToList(), l => quest.ChoiceItems = l, RewardKind.Item);
            this.RewardRows("Skill experience", "rw.xp", quest.Xp.ToList(), l => quest.Xp = l, RewardKind.Skill);
            this.RewardRows("Reputation with", "rw.rel", quest.Relationship.ToList(), l => quest.Relationship = l, RewardKind.Npc);
            this.PovXpRows("rw.pov", quest);
            // Both flag lists use the "alive:flag/" id prefix. The prerequisite and failure flag
            // lists do the same.
            this.IdList("Flags added", "rw.flags", quest.FlagsSet.ToList(), l => quest.FlagsSet = l, "alive:flag/");
            this.IdList("Flags removed", "rw.unflags", quest.FlagsCleared.ToList(), l => quest.FlagsCleared = l, "alive:flag/");
            this.QuestList("Unlocks quests", "rw.unlock", quest.UnlockQuests.ToList(), l => quest.UnlockQuests = l);
            this.ShopLineUnlocks(quest);
        }

        /// <summary>
        /// Who may do it at all: quests that come before it, flags that must be set, and the
        /// line shown until then.
        /// </summary>
        private void DrawQuestWho(QuestForm quest)
        {
            // When prerequisites are custom, only the quest and flag lists are hidden. The "Until
            // then" line and the visibility toggle are still edited.
            if (quest.PrerequisitesCustom)
            {
                Hint("Its prerequisites are written in the file, and are kept as they are.");
            }
            else
            {
                this.QuestList("After finishing", "pre.quests", quest.PrerequisiteQuests.ToList(), l => quest.PrerequisiteQuests = l);
                this.IdList("With the flags", "pre.flags", quest.PrerequisiteFlags.ToList(), l => quest.PrerequisiteFlags = l, "alive:flag/");
            }

            this.Text("Until then", quest.PrerequisiteHint, 250, value => quest.PrerequisiteHint = value);
            GUILayout.BeginHorizontal();
            // The space lines the toggle up under the fields that follow the 110-wide labels.
            GUILayout.Space(114);
            var visible = GUILayout.Toggle(quest.VisibleWhenLocked, "NPCs show it greyed out, with that line, until the player can take it (off: hidden)", GUILayout.ExpandWidth(false));
            if (visible != quest.VisibleWhenLocked)
            {
                this.Change(() => quest.VisibleWhenLocked = visible);
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>The time set on the quest, and what happens when it runs out.</summary>
        private void DrawQuestTime(QuestForm quest)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Minutes to do it", GUILayout.Width(110));
            // The range starts at 0, which means no time limit. The clock and outcome buttons are
            // drawn only when the stored value is above 0.
            var minutes = this.Number("quest.deadline", quest.DeadlineMinutes, 0, 43200, 60);
            if (minutes != quest.DeadlineMinutes)
            {
                this.Change(() => quest.DeadlineMinutes = minutes);
            }

            if (quest.DeadlineMinutes > 0)
            {
                var clock = quest.DeadlineClock;
                // Only "real" is worded as counting all the time. Any other clock value reads as
                // counting while they play.
                if (GUILayout.Button(clock == "real" ? "counting all the time" : "counting while they play", GUILayout.Width(170)))
                {
                    this.Change(() => quest.DeadlineClock = Next(QuestForm.DeadlineClocks.ToArray(), clock));
                }

                GUILayout.Label("then", GUILayout.Width(34));
                var on = quest.OnDeadline;
                if (GUILayout.Button(DeadlineWords(on), GUILayout.Width(200)))
                {
                    // The outcome cycles through DeadlineOutcomes via Next, starting from the
                    // value captured for this frame.
                    this.Change(() => quest.OnDeadline = Next(QuestForm.DeadlineOutcomes.ToArray(), on));
                }
            }
            else
            {
                GUILayout.Label("(0: no time limit)");
            }

            GUILayout.EndHorizontal();
            // The hint appears only for the "pause" outcome, and only while a time limit is set.
            if (quest.DeadlineMinutes > 0 && quest.OnDeadline == "pause")
            {
                Hint("On hold, it carries on with the whole time again when the player speaks to the quest's NPC.");
            }
        }

        /// <summary>
        /// When it cannot be completed any more — what fails it, what is taken for it, and
        /// whether it can be taken again after a wait.
        /// </summary>
        private void DrawQuestFail(QuestForm quest)
        {
            this.Text("Tell the player", quest.FailureMessage, 250, value => quest.FailureMessage = value);
            // The warning appears when the quest can fail and its failure message is empty. Unlike
            // the summary check, any non-empty text clears it.
            if (quest.CanFail && quest.FailureMessage.Length == 0)
            {
                RuneSkin.Line("⚠ This quest can fail: write what the player is told when it does.", RuneSkin.Amber);
            }

            if (quest.FailureCustom)
            {
                Hint("What fails it is written in the file, and is kept as it is.");
            }
            else
            {
                // Fail flags are edited only when the failure rules are not custom. Retry and
                // penalties below stay editable either way.
                this.IdList("Fails at the flags", "fail.flags", quest.FailIfFlags.ToList(), l => quest.FailIfFlags = l, "alive:flag/");
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Try again after", GUILayout.Width(110));
            var retry = this.Number("quest.retry", quest.RetryMinutes, 0, 43200, 60);
            GUILayout.Label("minutes");
            if (retry != quest.RetryMinutes)
            {
                this.Change(() => quest.RetryMinutes = retry);
            }

            GUILayout.EndHorizontal();
            // Penalties reuse the reward rows with their own "pen." keys, so their state stays
            // apart from the reward groups.
            this.RewardRows("Costs", "pen.cur", quest.PenaltyCurrency.ToList(), l => quest.PenaltyCurrency = l, RewardKind.Currency);
            this.RewardRows("Loses reputation with", "pen.rel", quest.PenaltyRelationship.ToList(), l => quest.PenaltyRelationship = l, RewardKind.Npc);
        }

        /// <summary>
        /// Only "fail" and "abandon" have their own wording. "pause", and any other value, reads as
        /// going on hold.
        /// </summary>
        private static string DeadlineWords(string on) => on == "fail" ? "it fails" : on == "abandon" ? "it goes back to the giver" : "it goes on hold";
    }
}
