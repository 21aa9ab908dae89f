/*
 * Draws the client's quest windows each frame from state held by QuestLog, PlayerClient and
 * GrantInbox: a draggable tracker, a fading toast, the conversation window and a journal with
 * Quests, Jobs and Mail tabs. Tick drives everything. It builds the widgets once UiKit is ready,
 * then refreshes each panel in turn, and any exception sets a broken flag that hides the windows
 * and ends the conversation until Mend is called. Jotunn's custom GUI event drops the widget
 * references so the next Tick rebuilds them. Button callbacks only record a selection or pass an
 * action on to the client objects, and the next Tick reads their state back and redraws. The
 * tracker and toast text and the dialogue layout are compared with what was last applied, so they
 * change only when their content does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ALIVE.Core.Client;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ALIVE.Client
{
    /// <summary>
    /// The quest window, the tracker, the toast, the dialogue and the journal.
    /// Every line of text these show arrived from the server already written
    /// out, so nothing here decides what a piece of content says, what it
    /// costs or what it pays.
    /// </summary>
    internal sealed class AlivePanels : IDisposable
    {
        /// <summary>
        /// Answer buttons are made once in Build at this count, and Dialogue fills only as many as
        /// exist, so a conversation with more answers shows just the first twelve.
        /// </summary>
        private const int MaxOptions = 12;
        /// <summary>
        /// Journal rows made once in Build; longer lists show their first twelve and the footer
        /// says so.
        /// </summary>
        private const int MaxJournalRows = 12;

        /// <summary>
        /// The sources of every shown value. They are read on each tick and handed button actions,
        /// and Dispose leaves them alone.
        /// </summary>
        private readonly QuestLog _quests;
        private readonly PlayerClient _player;
        private readonly GrantInbox _grants;
        private readonly Core.Abstractions.IAliveLog _log;

        /// <summary>
        /// Tracker widgets, null after Rebuild until Build makes them again.
        /// </summary>
        private GameObject _tracker;
        private Text _trackerTitle;
        private Text _trackerBody;

        /// <summary>
        /// Toast widgets; the CanvasGroup carries only the fade alpha.
        /// </summary>
        private GameObject _notice;
        private Text _noticeText;
        private CanvasGroup _noticeFade;

        /// <summary>
        /// Conversation widgets; _options holds one button per answer slot, so slot i shows answer
        /// i of _player.Answers.
        /// </summary>
        private GameObject _dialogue;
        private Text _dialogueSpeaker;
        private Text _dialogueText;
        private Button _leave;
        private readonly List<Button> _options = new List<Button>();

        /// <summary>
        /// Journal widgets. The same _rows buttons list quests, jobs or letters depending on the
        /// tab, and their click handler reads the tab at click time.
        /// </summary>
        private GameObject _journal;
        private readonly List<Button> _rows = new List<Button>();
        private Text _journalDetail;
        private Text _journalFooter;
        private Button _close;
        private Button _handIn;
        private Button _giveUp;
        /// <summary>
        /// The No button, shown only while a give-up waits for its second press; it clears the
        /// pending instance id.
        /// </summary>
        private Button _giveUpNo;
        // confirmed by pressing again
        private ulong _askingGiveUp;
        private Button _tabQuests;
        /// <summary>
        /// Tab buttons, restyled on every journal tick to mark the active one.
        /// </summary>
        private Button _tabJobs;
        private Button _tabMail;
        /// <summary>
        /// The visible journal tab. Rebuild keeps it and HideAll puts it back to Quests.
        /// </summary>
        private JournalTab _tab;
        // null until the mail has first been asked for
        private long? _mailAskedMs;
        /// <summary>
        /// Grant id of the selected letter; when no letter matches it, MailView picks the first
        /// letter and stores its id here.
        /// </summary>
        private string _selectedMail = string.Empty;
        /// <summary>
        /// Instance id of the selected quest or job, 0 for none; Chosen replaces a missing id with
        /// the first listed entry.
        /// </summary>
        private ulong _selected;
        /// <summary>
        /// _built is cleared by Rebuild and set at the end of Build; _broken is set by Stopped and
        /// cleared only by Mend.
        /// </summary>
        private bool _built;
        private bool _broken;

        // relaying out only when the words or the screen change keeps that
        // from happening every frame
        private string _dialogueLaidOut = string.Empty;

        /// <summary>
        /// Last text written to the tracker body and the toast, compared ordinally so a label is
        /// reassigned only when its text differs.
        /// </summary>
        private string _trackerShown = string.Empty;
        private string _noticeShown = string.Empty;

        // when the tracker was last seen moving, -1 once its place has been reported
        private long _trackerMovedMs = -1;
        /// <summary>
        /// Tracker position at the last check, so Remember can tell a drag from a still window.
        /// </summary>
        private Vector2 _trackerSeenAt;

        /// <summary>
        /// Subscribes to Jotunn's GUI event so a recreated GUI leads to a rebuild; Dispose removes
        /// the handler.
        /// </summary>
        internal AlivePanels(QuestLog quests, PlayerClient player, GrantInbox grants,
            Core.Abstractions.IAliveLog log)
        {
            _quests = quests;
            _player = player;
            _grants = grants;
            _log = log;
            GUIManager.OnCustomGUIAvailable += Rebuild;
        }

        /// <summary>
        /// How many of an item the player carries, used to fill in the wording
        /// of gather objectives and delivery answers.
        /// </summary>
        internal Func<string, int> Carried { get; set; }

        /// <summary>Whether the journal window is up. Reopening starts where it was.</summary>
        internal bool JournalOpen { get; private set; }

        /// <summary>
        /// True while the journal is open or a conversation is on screen or
        /// waiting on an answer.
        /// </summary>
        internal bool HoldsInput => !_broken
            && (JournalOpen || _player.InConversation || _player.Waiting || _player.Closing.Length > 0);

        /// <summary>Told whether the windows drew or failed.</summary>
        internal GuardedArea Guard { get; set; }

        /// <summary>Tries again after a failure.</summary>
        internal void Mend() => _broken = false;

        /// <summary>
        /// Opening asks for a full quest refresh and for mail past the two second throttle; closing
        /// does nothing else, so the tab and selection are still there on reopening.
        /// </summary>
        internal void ToggleJournal()
        {
            JournalOpen = !JournalOpen;
            if (!JournalOpen) return;

            _quests.Refresh(everything: true);
            AskForMail(Environment.TickCount, force: true);
        }

        /// <summary>
        /// Used by the Close button; unlike HideAll it keeps the tab and the selections.
        /// </summary>
        internal void CloseJournal() => JournalOpen = false;

        /// <summary>
        /// Everything this draws, as well as the journal, so nothing stays on screen once the
        /// player has left the world.
        /// </summary>
        internal void HideAll()
        {
            // Also resets the tab and both selections. Show skips null panels, so this works
            // before Build has run.
            JournalOpen = false;
            _selected = 0;
            _selectedMail = string.Empty;
            _tab = JournalTab.Quests;
            Show(_tracker, on: false);
            Show(_notice, on: false);
            Show(_dialogue, on: false);
            Show(_journal, on: false);
        }

        /// <summary>
        /// Keeps the quest windows in step with the server. A panel that cannot
        /// be drawn stops on its own: the windows take up no input once they
        /// have stopped, and the log says what happened.
        /// </summary>
        internal void Tick(bool inTheWorld, long nowMs)
        {
            // While broken, each tick keeps the journal shut and ends any conversation still open,
            // waiting or closing, since no window is there to answer it and HoldsInput already
            // reports false.
            if (_broken)
            {
                JournalOpen = false;
                if (_player.InConversation || _player.Waiting || _player.Closing.Length > 0) _player.Leave();
                return;
            }
            try
            {
                // Out of the world everything is hidden and nothing is built.
                if (!inTheWorld) { HideAll(); return; }
                // Build fails until UiKit is ready; nothing draws then and Guard is not told
                // anything.
                if (!Build()) return;

                // The tracker goes first and hides itself while the journal is open; each panel
                // reads JournalOpen as it stands this tick.
                Tracker();
                Notice(nowMs);
                Dialogue();
                Journal();
                // Guard hears of success only after all four panels drew without throwing.
                Guard?.Ok();
            }
            catch (Exception e)
            {
                Stopped(e);
            }
        }

        /// <summary>
        /// _broken is set first so the next Tick takes the broken branch even if the cleanup here
        /// goes wrong. HideAll is wrapped, and the player is still taken out of any conversation.
        /// The failure goes to Guard when there is one, otherwise straight to the log.
        /// </summary>
        private void Stopped(Exception e)
        {
            _broken = true;
            try { HideAll(); } catch (Exception) { } // the screen is already gone with the fault
            JournalOpen = false;
            _player.Leave(); // leave any conversation that was open
            PackItems.Say("ALIVE's journal and conversations stopped. Its log says why.");
            if (Guard != null) Guard.Failed(e);
            else _log.Failure("ALIVE: the quest windows could not be drawn, so they are off until the next join.", e);
        }

        /// <summary>
        /// Only removes the GUI handler; the client objects are not disposed here.
        /// </summary>
        public void Dispose() => GUIManager.OnCustomGUIAvailable -= Rebuild;

        /// <summary>
        /// Forgets every panel so the next Build makes new ones. The button lists are cleared
        /// because Build appends to them. Labels and buttons not nulled here are reassigned by
        /// Build.
        /// </summary>
        private void Rebuild()
        {
            _built = false;
            _tracker = null;
            _notice = null;
            _dialogue = null;
            _journal = null;
            _handIn = null;
            _giveUp = null;
            _giveUpNo = null;
            _tabQuests = null;
            _tabJobs = null;
            _tabMail = null;
            _options.Clear();
            _rows.Clear();
        }

        // --- building --------------------------------------------------

        private bool Build()
        {
            // Testing _tracker too means a tracker Unity has destroyed, which compares equal to
            // null, also leads to a rebuild.
            if (_built && _tracker != null) return true;
            if (!UiKit.Ready) return false;

            // --- tracker: each quest with its objectives and counts ---
            _tracker = UiKit.Panel(centred: true,
                anchor: new Vector2(0.5f, 0.5f), at: Vector2.zero, width: 320f, height: 180f, true);
            // The saved fraction becomes an offset from the layer's middle; the default (0.9, 0.6)
            // on a 1920 × 1080 layer gives (768, 108).
            _tracker.GetComponent<RectTransform>().anchoredPosition = Offset(_tracker, TrackerCenter);
            // Seeded with the starting spot so the first Remember does not take the initial
            // placement for a drag.
            _trackerSeenAt = _tracker.GetComponent<RectTransform>().anchoredPosition;
            _trackerTitle = UiKit.Label(_tracker, new Vector2(0.5f, 1f), new Vector2(0f, -14f), 280f, 24f, 18,
                UiKit.Heading, TextAnchor.UpperCenter);
            _trackerBody = UiKit.Label(_tracker, new Vector2(0f, 1f), new Vector2(16f, -44f), 288f, 220f, 15,
                UiKit.Body, TextAnchor.UpperLeft);

            // --- notice: the toast for a quest starting, changing or ending ---
            _notice = UiKit.Panel(centred: true,
                anchor: new Vector2(0.5f, 0.85f), at: Vector2.zero, width: 460f, height: 92f, false);
            _noticeText = UiKit.Label(_notice, new Vector2(0.5f, 0.5f), Vector2.zero, 420f, 76f, 17,
                UiKit.Body, TextAnchor.MiddleCenter);
            // A CanvasGroup lets the whole toast fade as one, and it is set not to take clicks or
            // raycasts.
            _noticeFade = _notice.AddComponent<CanvasGroup>();
            _noticeFade.interactable = false;
            _noticeFade.blocksRaycasts = false;

            // --- dialogue: the NPC's words, its answers and a leave button ---
            _dialogue = UiKit.Panel(centred: false,
                anchor: new Vector2(0.5f, 0.22f), at: Vector2.zero, width: 700f, height: 330f, true);
            _dialogueSpeaker = UiKit.Label(_dialogue, new Vector2(0.5f, 1f),
                new Vector2(0f, -18f), 620f, 26f, 20, UiKit.Heading, TextAnchor.UpperCenter);
            _dialogueText = UiKit.Label(_dialogue, new Vector2(0f, 1f),
                new Vector2(40f, -52f), 620f, 90f, 16, UiKit.Body, TextAnchor.UpperLeft);

            // index is copied inside the loop so each lambda keeps its own slot number rather than
            // the shared loop variable. The 30 px spacing here is replaced once LayOutDialogue
            // pins the rows.
            for (int i = 0; i < MaxOptions; i++)
            {
                int index = i;
                _options.Add(UiKit.Action(_dialogue, new Vector2(0.5f, 1f),
                    new Vector2(0f, -150f - i * 30f), 600f, 28f, () => Choose(index)));
            }

            // Leave calls _player.Done; Dialogue replaces its label each frame with LeaveWords.
            _leave = UiKit.Action(_dialogue, new Vector2(1f, 0f), new Vector2(-28f, 22f), 110f, 28f,
                () => _player.Done());
            UiKit.Say(_leave, "Leave");

            // --- journal: quests, jobs and mail ---
            _journal = UiKit.Panel(centred: false,
                anchor: new Vector2(0.5f, 0.5f), at: Vector2.zero, width: 860f, height: 520f, true);
            // Static heading; the label is not kept because it never changes.
            UiKit.Label(_journal, new Vector2(0.5f, 1f), new Vector2(0f, -20f), 200f, 28f, 22,
                UiKit.Heading, TextAnchor.UpperCenter).text = "Journal";

            _tabQuests = UiKit.Action(_journal, new Vector2(0f, 1f), new Vector2(30f, -18f), 110f, 30f,
                () => Tab(JournalTab.Quests));
            UiKit.Say(_tabQuests, "Quests");
            // The tabs and Close are switched on here. Hand in, Give up and No are left for
            // Journal and MailView to show or hide.
            _tabQuests.gameObject.SetActive(true);
            _tabJobs = UiKit.Action(_journal, new Vector2(0f, 1f), new Vector2(146f, -18f), 96f, 30f,
                () => Tab(JournalTab.Jobs));
            UiKit.Say(_tabJobs, "Jobs");
            _tabJobs.gameObject.SetActive(true);
            // Switching to Mail also asks for mail, subject to the two second throttle.
            _tabMail = UiKit.Action(_journal, new Vector2(0f, 1f), new Vector2(248f, -18f), 130f, 30f,
                () =>
                {
                    Tab(JournalTab.Mail);
                    AskForMail(Environment.TickCount, force: false);
                });
            _tabMail.gameObject.SetActive(true);

            // Each row calls SelectMail or Select by the tab current when it is clicked, so one
            // set of buttons serves every tab.
            for (int i = 0; i < MaxJournalRows; i++)
            {
                int index = i;
                _rows.Add(UiKit.Action(_journal, new Vector2(0f, 1f),
                    new Vector2(30f, -68f - i * 32f), 300f, 30f,
                    () => { if (_tab == JournalTab.Mail) SelectMail(index); else Select(index); }));
            }
            _journalDetail = UiKit.Label(_journal, new Vector2(0f, 1f), new Vector2(360f, -68f),
                470f, 380f, 16, UiKit.Body, TextAnchor.UpperLeft);
            _journalFooter = UiKit.Label(_journal, new Vector2(0f, 0f), new Vector2(30f, 26f),
                460f, 24f, 14, UiKit.Aside, TextAnchor.UpperLeft);

            _close = UiKit.Action(_journal, new Vector2(1f, 0f), new Vector2(-30f, 22f), 120f, 30f, CloseJournal);
            UiKit.Say(_close, "Close");
            _close.gameObject.SetActive(true);
            // Hand in and Give up are made at the same spot; Journal moves Give up to -330 when
            // Hand in shows. While a give-up is being confirmed, Hand in is hidden, so Give up
            // stays at -170 and No sits at -330.
            _handIn = UiKit.Action(_journal, new Vector2(1f, 0f), new Vector2(-170f, 22f), 150f, 30f, HandIn);
            UiKit.Say(_handIn, "Hand in");
            _giveUp = UiKit.Action(_journal, new Vector2(1f, 0f), new Vector2(-170f, 22f), 150f, 30f, GiveUp);
            UiKit.Say(_giveUp, "Give up");
            _giveUpNo = UiKit.Action(_journal, new Vector2(1f, 0f), new Vector2(-330f, 22f), 100f, 30f,
                () => _askingGiveUp = 0);
            UiKit.Say(_giveUpNo, "No");

            // The tracker title is fixed; only the body changes.
            _trackerTitle.text = "Quests";

            _built = true;
            return true;
        }

        // --- interactions ----------------------------------------------

        private void Choose(int index)
        {
            // Reads the answers as they are at click time, so a slot past the current list is
            // ignored; the server gets the option id, not the slot number.
            IReadOnlyList<DialogueOptionView> answers = _player.Answers;
            if (index < 0 || index >= answers.Count) return;
            _player.Choose(answers[index].OptionId);
        }

        /// <summary>
        /// Searches the whole journal rather than the tab's list; if the selected id is gone
        /// nothing happens.
        /// </summary>
        private void HandIn()
        {
            foreach (QuestView quest in _quests.Journal)
            {
                if (quest.InstanceId == _selected) { _quests.HandIn(quest); return; }
            }
        }

        /// <summary>
        /// Two presses give up. The first stores the instance id, so Journal shows "Yes, give up"
        /// and No; a second press on the same quest sends GiveUp and clears the id. A quest that
        /// can no longer be given up clears the question instead.
        /// </summary>
        private void GiveUp()
        {
            foreach (QuestView quest in _quests.Journal)
            {
                if (quest.InstanceId != _selected) continue;
                if (!_quests.CanGiveUp(quest)) { _askingGiveUp = 0; return; }
                if (_askingGiveUp == quest.InstanceId)
                {
                    _askingGiveUp = 0;
                    _quests.GiveUp(quest);
                }
                else
                {
                    _askingGiveUp = quest.InstanceId;
                }
                return;
            }
        }

        /// <summary>
        /// The index counts from the top of the current tab's list, the same order Journal lays the
        /// rows out in.
        /// </summary>
        private void Select(int index)
        {
            IReadOnlyList<QuestView> quests = Listed();
            if (index < 0 || index >= quests.Count) return;
            _selected = quests[index].InstanceId;
        }

        /// <summary>
        /// True for the Jobs tab; the Quests tab, and Mail, which never reads it, pass false.
        /// </summary>
        private IReadOnlyList<QuestView> Listed() => _quests.JournalOf(_tab == JournalTab.Jobs);

        /// <summary>
        /// Pressing the current tab keeps the selection; a real switch clears the quest selection
        /// but keeps the selected letter.
        /// </summary>
        private void Tab(JournalTab tab)
        {
            if (_tab == tab) return;
            _tab = tab;
            _selected = 0;
        }

        // --- contents --------------------------------------------------

        private void Tracker()
        {
            // Hidden when turned off, when nothing is tracked, or while the journal is open.
            IReadOnlyList<QuestView> tracked = _quests.Tracked;
            bool show = TrackerEnabled && tracked.Count > 0 && !JournalOpen;
            Show(_tracker, show);
            if (!show || _tracker == null || _trackerBody == null) return;

            StringBuilder sb = new StringBuilder();
            foreach (QuestView quest in tracked)
            {
                if (sb.Length > 0) sb.Append('\n');

                // A quest ready to hand in shows a tick and where to hand it in, in place of its
                // giver.
                bool ready = QuestLog.IsReady(quest);
                if (ready)
                {
                    sb.Append(UiKit.Tint("✓ " + quest.Title + "  ·  Complete", UiKit.Done)).Append('\n');
                    sb.Append("   ").Append(UiKit.Tint(QuestLog.HandInLine(quest), UiKit.Done)).Append('\n');
                }
                else
                {
                    sb.Append(UiKit.Tint("◆ " + quest.Title, UiKit.Heading)).Append('\n');
                    if (quest.Giver.Length > 0)
                        sb.Append("   ").Append(UiKit.Tint(quest.Giver, UiKit.Aside)).Append('\n');
                }

                if (quest.Status.Length > 0)
                    sb.Append("   ").Append(UiKit.Tint(quest.Status, UiKit.Aside)).Append('\n');

                // Time left is measured against the UTC wall clock in milliseconds, not the tick
                // count Tick is given.
                string left = QuestLog.TimeLeftLine(quest, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (left.Length > 0)
                    sb.Append("   ").Append(UiKit.Tint(left, UiKit.Aside)).Append('\n');

                foreach (QuestObjectiveView objective in quest.Objectives)
                {
                    // An objective counts as done once Current reaches Required; unfinished ones
                    // still marked Waiting are greyed and tagged "(later)".
                    bool done = objective.Current >= objective.Required;
                    string mark = done ? "✓ " : "·  ";
                    string counts = Counts(objective);
                    string line = "   " + mark + GatherWords.Fill(objective.Text, Carried) + "  " + counts;
                    sb.Append(done ? UiKit.Tint(line, UiKit.Done)
                        : objective.Waiting ? UiKit.Tint(line + "  (later)", UiKit.Aside) : line).Append('\n');
                }
            }

            // The trailing newline is trimmed so preferredHeight does not count an empty last
            // line.
            string text = sb.ToString().TrimEnd('\n');
            if (!string.Equals(text, _trackerShown, StringComparison.Ordinal))
            {
                _trackerShown = text;
                _trackerBody.text = text;
            }
            // The property itself is not clamped, so it is clamped here; a setting of 2 draws at
            // 1.5.
            float scale = Mathf.Clamp(TrackerScale, 0.75f, 1.5f);
            _tracker.transform.localScale = new Vector3(scale, scale, 1f);
            // The body label starts 44 px below the top, so 66 leaves that plus a margin below;
            // the window never drops under 110 px.
            UiKit.Size(_tracker, 320f,
                Mathf.Max(110f, _trackerBody.preferredHeight + 66f));
            Remember(_tracker);
        }

        /// <summary>
        /// Notices the tracker being dragged since the last look, and once it has been
        /// left alone for half a second reports where it now sits. Reporting every
        /// frame of a drag would be wasted.
        /// </summary>
        private void Remember(GameObject tracker)
        {
            // A change over 0.25 in squared distance (0.5 px) counts as a move. Each moving frame
            // restarts the timer, and the position is reported once, after 500 ms without
            // movement; -1 then stops further reports until the next drag.
            Vector2 spot = tracker.GetComponent<RectTransform>().anchoredPosition;
            long now = Environment.TickCount;
            if ((spot - _trackerSeenAt).sqrMagnitude > 0.25f)
            {
                _trackerSeenAt = spot;
                _trackerMovedMs = now;
                return;
            }
            if (_trackerMovedMs < 0 || now - _trackerMovedMs < 500) return;
            _trackerMovedMs = -1;

            Vector2 area = UiKit.LayerSize(tracker);
            if (area.x <= 0f || area.y <= 0f) return; // no layer yet, nothing worth keeping
            // The reverse of Offset: an offset of (768, 108) on a 1920 × 1080 layer gives (0.9,
            // 0.6). Each part is clamped to 0..1.
            TrackerCenter = new Vector2(Mathf.Clamp01(spot.x / area.x + 0.5f), Mathf.Clamp01(spot.y / area.y + 0.5f));
            // The owner receives the new centre once per settled drag.
            TrackerMoved?.Invoke(TrackerCenter);
        }

        /// <summary>
        /// Where the tracker sits, as a fraction of the layer measured from its lower left corner.
        /// </summary>
        internal Vector2 TrackerCenter { get; set; } = new Vector2(0.9f, 0.6f);

        /// <summary>On by default.</summary>
        internal bool TrackerEnabled { get; set; } = true;

        /// <summary>Scale of the tracker window, kept between 0.75 and 1.5.</summary>
        internal float TrackerScale { get; set; } = 1f;
        /// <summary>
        /// Receives the tracker's new centre as a layer fraction when a drag settles.
        /// </summary>
        internal Action<Vector2> TrackerMoved { get; set; }

        /// <summary>
        /// Turns a fraction of the layer into an offset from its middle, the way the
        /// drag reports it.
        /// </summary>
        private static Vector2 Offset(GameObject panel, Vector2 center)
        {
            // A layer of zero size gives a zero offset, placing the panel at the middle.
            Vector2 area = UiKit.LayerSize(panel);
            return new Vector2((center.x - 0.5f) * area.x, (center.y - 0.5f) * area.y);
        }

        private void Notice(long nowMs)
        {
            // The toast shows whatever QuestLog still holds as notices; when notices leave that
            // list is up to QuestLog.
            IReadOnlyList<QuestNotice> notices = _quests.Notices;
            bool show = notices.Count > 0;
            Show(_notice, show);
            if (!show || _noticeText == null || _noticeFade == null) return;

            StringBuilder sb = new StringBuilder();
            foreach (QuestNotice notice in notices)
            {
                if (sb.Length > 0) sb.Append('\n');
                if (notice.Kicker.Length > 0)
                    sb.Append(UiKit.Tint(notice.Kicker.ToUpperInvariant(), Colour(notice))).Append('\n');
                sb.Append(UiKit.Tint(notice.Title, UiKit.Heading));
                if (notice.Detail.Length > 0) sb.Append('\n').Append(UiKit.Tint(notice.Detail, UiKit.Aside));
            }
            string text = sb.ToString();
            if (!string.Equals(text, _noticeShown, StringComparison.Ordinal))
            {
                _noticeShown = text;
                _noticeText.text = text;
            }

            // the whole toast fades by the age of its newest notice
            long oldestMs = long.MaxValue;
            foreach (QuestNotice notice in notices) oldestMs = Math.Min(oldestMs, nowMs - notice.ShownAtMs);
            // Age is a fraction of four seconds. Alpha stays at 1 until three seconds, then falls
            // in a line to 0 at four; at 3.5 s age is 0.875 and alpha (1 - 0.875) × 4 = 0.5. nowMs
            // has to be on the same clock as ShownAtMs.
            float age = Mathf.Clamp01(oldestMs / 4000f);
            _noticeFade.alpha = age < 0.75f ? 1f : Mathf.Clamp01((1f - age) * 4f);
            // The toast grows with its text and is never under 80 px.
            UiKit.Size(_notice, 460f, Mathf.Max(80f, _noticeText.preferredHeight + 34f));
        }

        private void Dialogue()
        {
            // The window stays up after the conversation ends for as long as a closing line is
            // pending, showing it greyed with no answers.
            bool show = _player.InConversation || _player.Closing.Length > 0;
            Show(_dialogue, show);
            if (!show || _dialogueSpeaker == null || _dialogueText == null || _leave == null) return;

            // The speaker falls back to "ALIVE" when the server gives none.
            _dialogueSpeaker.text = _player.Speaker.Length > 0 ? _player.Speaker : "ALIVE";
            _dialogueText.text = _player.InConversation
                ? ItemNames(_player.Text)
                : UiKit.Tint(ItemNames(_player.Closing), UiKit.Aside);
            UiKit.Say(_leave, _player.LeaveWords);
            _leave.gameObject.SetActive(true);

            IReadOnlyList<DialogueOptionView> options = _player.Answers;
            bool usable = false;
            for (int i = 0; i < _options.Count; i++)
            {
                // Slots past the answer count, and every slot while only a closing line shows, are
                // hidden.
                bool wanted = _player.InConversation && i < options.Count;
                _options[i].gameObject.SetActive(wanted);
                if (!wanted) continue;

                // DeliveryWords sets usable for each option; the last option's value is left over
                // after the loop and is not read again.
                DialogueOptionView option = options[i];
                // a delivery option names how much of its item they hold, so
                // the cost is visible before choosing
                string label = ItemNames(DeliveryWords.Label(option.OptionId, option.Label,
                    Carried, out usable));
                // A disabled answer keeps its label with the server's reason after it, or "not
                // now".
                UiKit.Say(_options[i],
                    option.Enabled ? label : label + "   (" + Reason(option) + ")");
                // Answers cannot be clicked while a reply is awaited, so a second choice is not
                // sent mid-request.
                _options[i].interactable = option.Enabled && usable && !_player.Waiting;
            }
            // Nothing but the words is laid out while the closing line shows.
            LayOutDialogue(_player.InConversation ? Math.Min(options.Count, _options.Count) : 0);
        }

        /// <summary>
        /// Splits the window's height between the words and the answers, and asks each of them to be
        /// no taller than its share, shortening the words when there are more of them than fit. Done
        /// only when what they say or the screen changes, so a panel that conforms to its own words
        /// does not keep resizing itself while it is being watched.
        /// </summary>
        private void LayOutDialogue(int shown)
        {
            // An example for a 1080 px layer: body is max(330, 972) - 104 = 868. Words asking for
            // 900 with two 40 px rows give rowed 84 and words min(900, max(774, 390.6)) = 774,
            // shrunk to fit. With rows totalling 600, words get max(258, 390.6) = 390.6, spare is
            // 467.4, and each row is scaled by 0.779.
            if (_dialogue == null || _dialogueText == null) return;

            float height = UiKit.LayerSize(_dialogue).y;
            List<Text> choices = new List<Text>();
            StringBuilder said = new StringBuilder(_dialogueText.text).Append('\u0001').Append(height.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < shown; i++)
            {
                Text label = _options[i].GetComponentInChildren<Text>();
                if (label == null) continue;
                choices.Add(label);
                said.Append('\u0001').Append(label.text);
            }
            string laidOut = said.ToString();
            if (string.Equals(laidOut, _dialogueLaidOut, StringComparison.Ordinal)) return;
            _dialogueLaidOut = laidOut;

            // what the words ask for, then what the answers ask for, shortening the words last
            float body = Mathf.Max(330f, height * 0.9f) - 52f - 52f;
            // The words ask for at least 40 px and rows for at least 28 px, plus 10 px of padding.
            float wanted = Wants(_dialogueText, 40f, 0f);
            List<float> rows = new List<float>();
            foreach (Text label in choices) rows.Add(Wants(label, 28f, 10f));

            // Each row also takes a 2 px gap, which is counted here as it is when pinning.
            float rowed = 0f;
            foreach (float rowHeight in rows) rowed += rowHeight + 2f;
            float words = Mathf.Min(wanted, Mathf.Max(body - rowed - 10f, body * 0.45f));
            float spare = Mathf.Max(0f, body - words - 10f);
            float scale = rowed > spare && rowed > 0f ? spare / rowed : 1f;

            // The words shrink and truncate only when given less than they asked for.
            Fit(_dialogueText, words < wanted);
            UiKit.Pin(_dialogueText.gameObject, new Vector2(0f, 1f), new Vector2(40f, -52f), 620f, words);

            // the answers follow the words down the panel
            float top = -52f - words - 10f;
            // Rows are never squeezed under 22 px, so with many answers the panel can outgrow its
            // share and become taller.
            for (int i = 0; i < choices.Count; i++)
            {
                float row = Mathf.Max(22f, rows[i] * scale);
                Fit(choices[i], row < rows[i]);
                UiKit.Pin(_options[i].gameObject, new Vector2(0.5f, 1f), new Vector2(0f, top), 600f, row);
                top -= row + 2f;
            }

            // the panel is as tall as what is in it asked to be, and kept on screen
            float panelHeight = Mathf.Max(330f, -top + 52f);
            // The height follows the lowest row plus a 52 px margin, never under 330.
            UiKit.Size(_dialogue, 700f, panelHeight);
            RectTransform rect = _dialogue.GetComponent<RectTransform>();
            // low is the panel's bottom edge in layer units, from its anchor, offset and pivot.
            // With height 1080, anchor 0.22, offset 0, pivot 0.5 and a 500 px panel, low is 237.6
            // - 250 = -12.4, so it is pushed up 20.4 px to keep an 8 px margin.
            float low = rect.anchorMin.y * height + rect.anchoredPosition.y - rect.pivot.y * panelHeight;
            float nudge = low < 8f ? 8f - low
                : low + panelHeight > height - 8f ? height - 8f - (low + panelHeight) : 0f;
            if (nudge != 0f) rect.anchoredPosition += new Vector2(0f, nudge);
        }

        /// <summary>How tall a words-panel asks to be, at the size it is meant to be read at.</summary>
        private static float Wants(Text text, float least, float padding)
        {
            // Resets best fit first so that a shrink from the last layout does not lower
            // preferredHeight.
            Fit(text, shrink: false);
            return Mathf.Max(least, text.preferredHeight + padding);
        }

        /// <summary>
        /// How words are laid in a panel of a height the words did not ask for: shrunk to fit rather
        /// than run past the bottom, and cut off when they are still more than it can hold.
        /// </summary>
        private static void Fit(Text text, bool shrink)
        {
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.resizeTextForBestFit = shrink;
            text.resizeTextMinSize = 9;
            // The largest size stays at least 10, above the minimum of 9.
            text.resizeTextMaxSize = Math.Max(10, text.fontSize); // best fit will not start below its own floor
            text.verticalOverflow = shrink ? VerticalWrapMode.Truncate : VerticalWrapMode.Overflow;
        }

        /// <summary>
        /// A hidden journal drops any half-asked give-up.
        /// </summary>
        private void Journal()
        {
            Show(_journal, on: JournalOpen);
            if (!JournalOpen) _askingGiveUp = 0;
            if (!JournalOpen || _journalDetail == null || _journalFooter == null) return;
            // Stale mail is asked for again, at most once every two seconds.
            if (_grants.MailStale) AskForMail(Environment.TickCount, force: false);

            // the active tab reads highlighted, the same way the selected row
            // does, so which list is showing is obvious at a glance
            if (_tabQuests != null) UiKit.Say(_tabQuests, _tab == JournalTab.Quests ? UiKit.Tint("Quests", UiKit.Heading) : "Quests");
            if (_tabJobs != null) UiKit.Say(_tabJobs, _tab == JournalTab.Jobs ? UiKit.Tint("Jobs", UiKit.Heading) : "Jobs");
            if (_tabMail != null)
            {
                // The Mail tab shows the waiting count when there is any.
                string label = _grants.MailWaiting > 0 ? "Mail (" + _grants.MailWaiting.ToString(CultureInfo.InvariantCulture) + ")" : "Mail";
                UiKit.Say(_tabMail, _tab == JournalTab.Mail ? UiKit.Tint(label, UiKit.Heading) : label);
            }
            // The Mail tab draws its own rows and hides the quest buttons, so nothing below runs
            // for it.
            if (_tab == JournalTab.Mail) { MailView(_journalDetail, _journalFooter); return; }

            bool jobs = _tab == JournalTab.Jobs;
            IReadOnlyList<QuestView> listed = Listed();
            // Rows past the list are hidden; entries past the twelfth have no row.
            for (int i = 0; i < _rows.Count; i++)
            {
                bool wanted = i < listed.Count;
                _rows[i].gameObject.SetActive(wanted);
                if (!wanted) continue;

                QuestView row = listed[i];
                bool open = QuestLog.IsOpen(row);
                // the mark is what tells a live entry from one already done,
                // so it has to survive the selection resetting the colour
                string line = Mark(row) + " " + row.Title;
                // The selected row's highlight takes the place of the grey an ended entry gets;
                // the mark in front still tells them apart.
                UiKit.Say(_rows[i], row.InstanceId == _selected ? UiKit.Tint(line, UiKit.Heading)
                    : open ? line : UiKit.Tint(line, UiKit.Aside));
            }

            // Chosen may move the selection to the first entry when the old one is no longer
            // listed.
            QuestView chosen = Chosen(listed);
            // a question about something that can no longer be given up is dropped
            bool reachable = chosen != null && _quests.CanGiveUp(chosen);
            // The question is dropped when the selection changed or the quest can no longer be
            // given up.
            if (!reachable || chosen == null || chosen.InstanceId != _askingGiveUp) _askingGiveUp = 0;
            bool confirming = _askingGiveUp != 0;
            // Hand in is hidden while a give-up is being confirmed, so only Yes and No show.
            bool handable = !confirming && chosen != null && QuestLog.CanHandInFromHere(chosen);
            if (_handIn != null)
            {
                bool shown = handable;
                // SetActive is called only on a change rather than every frame.
                if (_handIn.gameObject.activeSelf != shown) _handIn.gameObject.SetActive(shown);
                // Disabled while a hand-in request is outstanding.
                _handIn.interactable = shown && !_quests.HandingIn;
            }

            if (_giveUp != null && _giveUpNo != null)
            {
                if (_giveUp.gameObject.activeSelf != reachable) _giveUp.gameObject.SetActive(reachable);
                if (_giveUpNo.gameObject.activeSelf != confirming) _giveUpNo.gameObject.SetActive(confirming);
                if (reachable)
                {
                    UiKit.Say(_giveUp, confirming ? "Yes, give up" : "Give up");
                    _giveUp.interactable = !_quests.GivingUp;
                    // Give up moves left of Hand in when both show, and back to the shared spot
                    // otherwise.
                    UiKit.Pin(_giveUp.gameObject, new Vector2(1f, 0f),
                        new Vector2(handable ? -330f : -170f, 22f), 150f, 30f);
                }
            }

            string empty = jobs ? "You have taken no jobs. Job boards put up new notices every morning."
                : "Nobody has asked you for anything yet.";
            // Loaded tells an empty journal apart from one still waiting on the server.
            _journalDetail.text = chosen == null ? UiKit.Tint(_quests.Loaded ? empty : "Asking the server…", UiKit.Aside) : Detail(chosen);
            // The warning replaces the counts while a give-up waits for confirmation.
            _journalFooter.text = confirming
                ? UiKit.Tint("Give up this job? What you have done for it is lost.", UiKit.Lost)
                : Counts(listed) + (listed.Count > MaxJournalRows ? "      " + UiKit.Tint("showing the first " + MaxJournalRows.ToString(CultureInfo.InvariantCulture), UiKit.Aside) : string.Empty);
        }

        /// <summary>
        /// Asks the server for the mail again, at most once every two seconds unless forced,
        /// so the tab keeps up while the window is open.
        /// </summary>
        private void AskForMail(long nowMs, bool force)
        {
            // Math.Abs means a tick count that wrapped or went back cannot hold requests off:
            // asked at 10000, a call at 11500 is skipped and one at 12000 goes through. force
            // skips the check altogether.
            if (!force && _mailAskedMs.HasValue && Math.Abs(nowMs - _mailAskedMs.Value) < 2000) return;
            // The time is stored before the request, so a request that fails is not retried within
            // the two seconds.
            _mailAskedMs = nowMs;
            _grants.RefreshMail();
        }

        /// <summary>The rewards that did not fit anywhere, waiting for a collection point.</summary>
        private void MailView(Text detail, Text footer)
        {
            // The quest buttons are hidden, and any pending give-up dropped, while letters are
            // listed.
            if (_handIn != null && _handIn.gameObject.activeSelf) _handIn.gameObject.SetActive(false);
            _askingGiveUp = 0;
            if (_giveUp != null && _giveUp.gameObject.activeSelf) _giveUp.gameObject.SetActive(false);
            if (_giveUpNo != null && _giveUpNo.gameObject.activeSelf) _giveUpNo.gameObject.SetActive(false);

            IReadOnlyList<MailRow> letters = _grants.Mail;
            // One catalogue serves the row titles and the detail for this frame.
            GameInventory names = new GameInventory();
            for (int i = 0; i < _rows.Count; i++)
            {
                bool wanted = i < letters.Count;
                _rows[i].gameObject.SetActive(wanted);
                if (!wanted) continue;
                string line = Title(letters[i], names);
                UiKit.Say(_rows[i], string.Equals(letters[i].GrantId, _selectedMail, StringComparison.Ordinal)
                    ? UiKit.Tint(line, UiKit.Heading) : line);
            }

            MailRow chosen = null;
            // If ids repeat, the last match wins; with no match the first letter is selected and
            // remembered.
            foreach (MailRow letter in letters) if (string.Equals(letter.GrantId, _selectedMail, StringComparison.Ordinal)) chosen = letter;
            if (chosen == null && letters.Count > 0) { chosen = letters[0]; _selectedMail = chosen.GrantId; }

            // Without a mailbox the player is told to ask an admin.
            string where = _grants.MailboxAt.Length > 0 ? "Collect from " + _grants.MailboxAt + "."
                : "Nobody is keeping mail just now. Tell an admin.";
            detail.text = chosen == null ? UiKit.Tint(_grants.MailLoaded ? "Nothing is waiting for you." : "Asking the server…", UiKit.Aside)
                : MailDetail(chosen, names, where);
            // "showing the first N" appears when the server's waiting count is more than the rows
            // shown.
            footer.text = _grants.MailWaiting == 0
                ? UiKit.Tint("Rewards that do not fit in your pack wait here.", UiKit.Aside)
                : _grants.MailWaiting.ToString(CultureInfo.InvariantCulture) + " waiting   ·   " + where
                    + (_grants.MailWaiting > Math.Min(letters.Count, MaxJournalRows) ? "      " + UiKit.Tint("showing the first " + Math.Min(letters.Count, MaxJournalRows).ToString(CultureInfo.InvariantCulture), UiKit.Aside) : string.Empty);
        }

        /// <summary>
        /// Indexes the mail list as it is at click time; a row past its end is ignored.
        /// </summary>
        private void SelectMail(int index)
        {
            IReadOnlyList<MailRow> letters = _grants.Mail;
            if (index < 0 || index >= letters.Count) return;
            _selectedMail = letters[index].GrantId;
        }

        /// <summary>What a parcel is called when the listing does not give it a name.</summary>
        private static string Title(MailRow row, GameInventory names)
        {
            // The server's label comes first, then the first item's name with "and more" when
            // there are several, then "A parcel".
            if (row.Label.Length > 0) return row.Label;
            if (row.Items.Count == 0) return "A parcel";
            return names.NameOf(row.Items[0].ItemId) + (row.Items.Count > 1 ? " and more" : string.Empty);
        }

        /// <summary>
        /// Quality is shown only above 1. The times are printed only when positive, so the checked
        /// casts never see a negative value.
        /// </summary>
        private static string MailDetail(MailRow row, GameInventory names, string where)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(UiKit.Tint("◆ " + Title(row, names), UiKit.Heading)).Append('\n').Append('\n');
            foreach (GrantItemView item in row.Items)
            {
                sb.Append("· ").Append(item.Qty.ToString(CultureInfo.InvariantCulture)).Append(" × ").Append(names.NameOf(item.ItemId));
                if (item.Quality > 1) sb.Append(UiKit.Tint("  (quality " + item.Quality.ToString(CultureInfo.InvariantCulture) + ")", UiKit.Aside));
                sb.Append('\n');
            }
            sb.Append('\n').Append(UiKit.Tint(where, UiKit.Done)).Append('\n');
            if (row.CreatedUnixMs > 0) sb.Append('\n').Append(UiKit.Tint("Waiting since " + Stamp(checked((ulong)row.CreatedUnixMs)), UiKit.Aside));
            if (row.ExpiresUnixMs > 0) sb.Append('\n').Append(UiKit.Tint("Kept until " + Stamp(checked((ulong)row.ExpiresUnixMs)), UiKit.Aside));
            return sb.ToString();
        }

        /// <summary>
        /// Storing the fallback in _selected keeps Hand in and Give up working on the quest whose
        /// detail is on screen.
        /// </summary>
        private QuestView Chosen(IReadOnlyList<QuestView> quests)
        {
            foreach (QuestView quest in quests) if (quest.InstanceId == _selected) return quest;
            if (quests.Count == 0) return null;
            _selected = quests[0].InstanceId;
            return quests[0];
        }

        /// <summary>
        /// Jobs name their board and any hand-in places, quote their summary and label the reward
        /// "Pay"; other quests name their giver.
        /// </summary>
        private string Detail(QuestView quest)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(UiKit.Tint("◆ " + quest.Title, UiKit.Heading)).Append('\n');
            bool wanted = QuestLog.IsJob(quest);
            if (wanted) sb.Append(UiKit.Tint("From " + QuestLog.BoardOf(quest) + " · " + QuestLog.StateWord(quest), UiKit.Aside)).Append('\n');
            else if (quest.Giver.Length > 0) sb.Append(UiKit.Tint(quest.Giver + " · " + QuestLog.StateWord(quest), UiKit.Aside)).Append('\n');
            if (wanted && quest.TurnIn.Length > 0) sb.Append(UiKit.Tint("Hand-ins: " + quest.TurnIn, UiKit.Aside)).Append('\n');

            if (quest.Summary.Length > 0) sb.Append('\n').Append(wanted ? "“" + quest.Summary + "”" : quest.Summary).Append('\n');
            if (quest.Status.Length > 0) sb.Append('\n').Append(UiKit.Tint(quest.Status, UiKit.Heading)).Append('\n');

            string left = QuestLog.TimeLeftLine(quest, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (left.Length > 0) sb.Append(UiKit.Tint(left, UiKit.Aside)).Append('\n');

            sb.Append('\n');
            foreach (QuestObjectiveView objective in quest.Objectives)
            {
                bool done = objective.Current >= objective.Required;
                string line = (done ? "✓ " : "· ") + GatherWords.Fill(objective.Text, Carried) + (objective.Optional ? " (optional)" : string.Empty) + "   " + Counts(objective);
                sb.Append(done ? UiKit.Tint(line, UiKit.Done) : objective.Waiting ? UiKit.Tint(line + "  (after the step before)", UiKit.Aside) : line).Append('\n');
            }

            if (quest.Reward.Length > 0) sb.Append('\n').Append(UiKit.Tint((wanted ? "Pay · " : "Reward · ") + quest.Reward, UiKit.Heading)).Append('\n');
            if (QuestLog.IsReady(quest)) sb.Append('\n').Append(UiKit.Tint("Complete. " + QuestLog.HandInLine(quest), UiKit.Done)).Append('\n');

            sb.Append('\n').Append(UiKit.Tint(When(quest), UiKit.Aside));
            return sb.ToString();
        }

        /// <summary>
        /// Finished outranks Accepted; with neither set the quest is only on offer.
        /// </summary>
        private static string When(QuestView quest)
        {
            if (quest.FinishedUnixMs > 0) return "Finished " + Stamp(quest.FinishedUnixMs);
            if (quest.AcceptedUnixMs > 0) return "Accepted " + Stamp(quest.AcceptedUnixMs);
            return "Offered, not yet accepted";
        }

        /// <summary>
        /// Local time, day number, short month and 24-hour clock, in invariant culture. A value
        /// past long.MaxValue throws from the checked cast, which Tick then catches.
        /// </summary>
        private static string Stamp(ulong unixMs)
        {
            DateTimeOffset when = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)unixMs));
            return when.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Open entries are counted by IsOpen, Finished or Claimed ones as finished, and every
        /// other one as failed, abandoned included; the Failed part is left out at zero.
        /// </summary>
        private static string Counts(IReadOnlyList<QuestView> quests)
        {
            int open = 0;
            int done = 0;
            int failed = 0;
            foreach (QuestView quest in quests)
            {
                if (QuestLog.IsOpen(quest)) open++;
                else if (quest.State == (byte)QuestState.Finished || quest.State == (byte)QuestState.Claimed) done++;
                else failed++;
            }
            return "Active " + open.ToString(CultureInfo.InvariantCulture) + "   ·   Finished "
                + done.ToString(CultureInfo.InvariantCulture)
                + (failed > 0 ? "   ·   Failed " + failed.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        /// <summary>
        /// Counts over 1 show as "3 / 10"; a single-count objective shows nothing until done and
        /// then "done".
        /// </summary>
        private static string Counts(QuestObjectiveView objective)
        {
            if (objective.Required > 1) return objective.Current.ToString(CultureInfo.InvariantCulture) + " / " + objective.Required.ToString(CultureInfo.InvariantCulture);
            return objective.Current < objective.Required ? string.Empty : "done";
        }

        /// <summary>
        /// Item ids arrive in server text between [[ and ]] markers. The window
        /// shows the name the game knows for each of them instead.
        /// </summary>
        private static string ItemNames(string text)
        {
            // Each [[id]] pair becomes the catalogue's name, so "Bring [[Wood]] here" turns into
            // "Bring " + NameOf("Wood") + " here". A [[ with no closing ]] and everything after it
            // is copied unchanged, and null comes back empty.
            if (string.IsNullOrEmpty(text) || text.IndexOf("[[", StringComparison.Ordinal) < 0) return text ?? string.Empty;

            GameInventory catalogue = new GameInventory();
            StringBuilder sb = new StringBuilder();
            int at = 0;
            while (at < text.Length)
            {
                int start = text.IndexOf("[[", at, StringComparison.Ordinal);
                int stop = start < 0 ? -1 : text.IndexOf("]]", start + 2, StringComparison.Ordinal);
                if (start < 0 || stop < 0)
                {
                    sb.Append(text, at, text.Length - at);
                    break;
                }
                sb.Append(text, at, start - at);
                sb.Append(catalogue.NameOf(text.Substring(start + 2, stop - start - 2)));
                at = stop + 2;
            }
            return sb.ToString();
        }

        /// <summary>
        /// The fallback when the server gives no reason for a disabled answer.
        /// </summary>
        private static string Reason(DialogueOptionView option) =>
            option.Reason.Length > 0 ? option.Reason : "not now";

        /// <summary>
        /// What a row shows before its name: a tick for finished work, a cross
        /// for work that ended without being finished, and a diamond otherwise.
        /// </summary>
        private static string Mark(QuestView quest)
        {
            // Any state not listed, open ones included, gets the diamond.
            switch ((QuestState)quest.State)
            {
                case QuestState.Finished:
                case QuestState.Claimed:
                    return "✓";
                case QuestState.Failed:
                case QuestState.Abandoned:
                    return "✕";
                default:
                    return "◆";
            }
        }

        /// <summary>
        /// Completed notices are coloured as done, failed or abandoned ones as lost, and all others
        /// as headings.
        /// </summary>
        private static Color Colour(QuestNotice notice)
        {
            switch (notice.Change)
            {
                case (int)QuestChange.Completed: return UiKit.Done;
                case (int)QuestChange.Failed:
                case (int)QuestChange.Abandoned: return UiKit.Lost;
                default: return UiKit.Heading;
            }
        }

        /// <summary>
        /// Skips null panels and calls SetActive only when the state differs.
        /// </summary>
        private static void Show(GameObject panel, bool on)
        {
            if (panel != null && panel.activeSelf != on) panel.SetActive(on);
        }
    }
}
