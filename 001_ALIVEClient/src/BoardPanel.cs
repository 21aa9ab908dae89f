/*
 * Shows and drives the job board window while a board is open. Each tick it hides the window when
 * the player is not in the world or the board is closed; otherwise it builds the widgets once the
 * UI kit is ready, keeps or resets the page, and redraws every row from the board client's current
 * state. The buttons call Act, GiveUp and Turn, which use the same state and the shared page start
 * _first to find a row's notice, then ask the board client to take, collect, hand in, send a new
 * parcel or give up. Giving up needs two taps: the first marks the work in _asking, and the row's
 * main button then confirms. Any exception while drawing marks the window broken, hides it, clears
 * the board and reports the failure; ticks then do nothing until Mend is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol.Messages;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ALIVE.Client
{
    /// <summary>The job board's own window: the work posted on a board, its pay, and what this player holds of it.</summary>
    /// <remarks>
    /// Drawn from <see cref="BoardClient.State"/>; the whole board is drawn
    /// from it each time, so nothing here is merged.
    /// </remarks>
    internal sealed class BoardPanel : IDisposable
    {
        /// <summary>
        /// Five notices per page, each row RowHeight tall, so the rows start at -80, -156, -232,
        /// -308 and -384 from the top.
        /// </summary>
        private const int Rows = 5;
        private const float RowHeight = 76f;

        /// <summary>
        /// Matches two square brackets around 1 to 64 characters that are not ']', so "[[Wood]]"
        /// captures "Wood"; Items passes the capture to the inventory's NameOf.
        /// </summary>
        private static readonly Regex ItemMark = new Regex(@"\[\[([^\]]{1,64})\]\]", RegexOptions.CultureInvariant);

        private readonly BoardClient _board;
        private readonly GameInventory _pack;
        private readonly IAliveLog _log;

        private GameObject _panel;
        private Text _title;
        private Text _subtitle;
        private Text _foot;
        private Text _message;
        private Text _page;
        private Button _prev;
        private Button _next;

        /// <summary>
        /// Built in Build in row order, so entry i is row i on the current page; _giveUps runs
        /// parallel to it.
        /// </summary>
        private readonly List<(Text Title, Text Pay, Text State, Button Action)> _rows = new List<(Text, Text, Text, Button)>();
        private readonly List<Button> _giveUps = new List<Button>();

        /// <summary>
        /// The state drawn last, used only to tell whether a new state is for the same board and
        /// posting.
        /// </summary>
        private BoardState _shown;
        /// <summary>
        /// Index in Notices of the top row; Tick and Turn keep it a multiple of Rows.
        /// </summary>
        private int _first;

        /// <summary>
        /// Which work, if any, is waiting for Yes or No on giving it up, so the
        /// question is per row. Cleared by a second tap on its button, by
        /// turning the page, and when that work is no longer held, so a
        /// question is never left open over work that is no longer there.
        /// </summary>
        private ulong _asking;

        /// <summary>
        /// _built says the widgets exist; _broken keeps the window off after a failure until Mend
        /// clears it.
        /// </summary>
        private bool _built;
        private bool _broken;

        internal BoardPanel(BoardClient board, GameInventory pack, IAliveLog log)
        {
            _board = board;
            _pack = pack;
            _log = log;

            // Removed again in Dispose; each time the event fires, Rebuild drops the widget
            // references so the next Build makes new ones.
            GUIManager.OnCustomGUIAvailable += Rebuild;
        }

        /// <summary>
        /// True only while the board is open and the window has not failed.
        /// </summary>
        internal bool HoldsInput => !_broken && _board.IsOpen;

        internal GuardedArea Guard { get; set; }

        internal void Mend() => _broken = false;

        public void Dispose()
        {
            GUIManager.OnCustomGUIAvailable -= Rebuild;
        }

        internal void Hide()
        {
            if (_panel != null && _panel.activeSelf)
            {
                _panel.SetActive(false);
            }
        }

        internal void Tick(bool inTheWorld)
        {
            // While broken, an open board is cleared on every tick, so it does not stay open
            // behind a window that no longer draws.
            if (_broken)
            {
                if (_board.IsOpen)
                {
                    _board.Clear();
                }

                return;
            }

            try
            {
                // Leaving the world or closing the board forgets the shown state, the page and any
                // open give-up question, so the next board starts fresh.
                if (!inTheWorld || !_board.IsOpen)
                {
                    _shown = null;
                    _first = 0;
                    _asking = 0;
                    Hide();
                    return;
                }

                // Build returns false until UiKit is ready; the tick waits and tries again next
                // time.
                if (!Build() || _panel == null)
                {
                    return;
                }

                if (!_panel.activeSelf)
                {
                    _panel.SetActive(true);
                }

                var state = _board.State;
                // A different board or posting starts again at the first page. A new state for the
                // same board keeps the page the player is on, or its last page if that one is gone.
                if (_shown == null || _shown.ObjectId != state.ObjectId || _shown.Posting != state.Posting)
                {
                    _first = 0;
                }
                else
                {
                    // Clamps to the start of the last page: with 12 notices, (12-1)/5*5 = 10, so a
                    // start of 15 drops to 10 and 10 stays; with no notices it drops to 0.
                    _first = Math.Min(_first, Math.Max(0, state.Notices.Count - 1) / Rows * Rows);
                }

                _shown = state;
                Draw(state);
                // Tells the guard this tick drew without a failure.
                Guard?.Ok();
            }
            catch (Exception e)
            {
                // Failures in Build or Draw land here too.
                Stopped(e);
            }
        }

        private void Stopped(Exception e)
        {
            _broken = true;

            // Hiding can itself throw; that is swallowed so the board is still cleared and the
            // first failure is still reported.
            try
            {
                Hide();
            }
            catch (Exception hideFailure)
            {
                _ = hideFailure;
            }

            _board.Clear();
            PackItems.Say("ALIVE's job board window stopped. Its log says why.");

            // The guard, when set, takes the failure; otherwise it goes straight to the log.
            if (Guard != null)
            {
                Guard.Failed(e);
            }
            else
            {
                _log.Failure("ALIVE: the job board window could not be drawn, so it is off until the next join.", e);
            }
        }

        /// <summary>
        /// The old widgets are only forgotten here, not destroyed; the next Build makes the whole
        /// window again.
        /// </summary>
        private void Rebuild()
        {
            _built = false;
            _panel = null;
            _rows.Clear();
            _giveUps.Clear();
        }

        private bool Build()
        {
            if (_built && _panel != null)
            {
                return true;
            }

            if (!UiKit.Ready)
            {
                return false;
            }

            // Every position is an offset from an anchor on the 780 by 634 panel: the rows hang
            // from the top, and the page controls, foot and message sit above the bottom edge.
            _panel = UiKit.Panel(false, new Vector2(0.5f, 0.5f), Vector2.zero, 780f, 634f, true);
            _title = UiKit.Label(_panel, new Vector2(0.5f, 1f), new Vector2(0f, -16f), 720f, 30f, 24, UiKit.Heading, TextAnchor.UpperCenter);
            _subtitle = UiKit.Label(_panel, new Vector2(0.5f, 1f), new Vector2(0f, -46f), 720f, 22f, 15, UiKit.Aside, TextAnchor.UpperCenter);

            for (var i = 0; i < Rows; i++)
            {
                var top = -80f - (i * RowHeight);
                var title = UiKit.Label(_panel, new Vector2(0f, 1f), new Vector2(30f, top), 560f, 38f, 15, UiKit.Body, TextAnchor.UpperLeft);
                var pay = UiKit.Label(_panel, new Vector2(0f, 1f), new Vector2(30f, top - 38f), 560f, 18f, 13, UiKit.Aside, TextAnchor.UpperLeft);
                var state = UiKit.Label(_panel, new Vector2(0f, 1f), new Vector2(30f, top - 56f), 720f, 18f, 13, UiKit.Aside, TextAnchor.UpperLeft);

                // A copy of the loop variable, because a for loop shares one variable across
                // iterations and every lambda would otherwise see its final value.
                var row = i;
                // Each row gets a main button and a smaller give-up button below it; both call
                // back with the row on the page, not the notice index.
                var action = UiKit.Action(_panel, new Vector2(1f, 1f), new Vector2(-30f, top - 14f), 140f, 32f, () => Act(row));
                _rows.Add((title, pay, state, action));

                _giveUps.Add(UiKit.Action(_panel, new Vector2(1f, 1f), new Vector2(-30f, top - 49f), 140f, 24f, () => GiveUp(row)));
            }

            _page = UiKit.Label(_panel, new Vector2(0.5f, 0f), new Vector2(0f, 146f), 200f, 20f, 13, UiKit.Aside, TextAnchor.MiddleCenter);
            _prev = UiKit.Action(_panel, new Vector2(0.5f, 0f), new Vector2(-140f, 142f), 60f, 28f, () => Turn(-1));
            UiKit.Say(_prev, "◀");
            _next = UiKit.Action(_panel, new Vector2(0.5f, 0f), new Vector2(140f, 142f), 60f, 28f, () => Turn(1));
            UiKit.Say(_next, "▶");

            _foot = UiKit.Label(_panel, new Vector2(0f, 0f), new Vector2(30f, 66f), 720f, 74f, 13, UiKit.Aside, TextAnchor.UpperLeft);
            _message = UiKit.Label(_panel, new Vector2(0f, 0f), new Vector2(30f, 20f), 560f, 40f, 14, UiKit.Body, TextAnchor.UpperLeft);

            var close = UiKit.Action(_panel, new Vector2(1f, 0f), new Vector2(-30f, 20f), 120f, 34f, () => _board.Close());
            UiKit.Say(close, "Close");
            // Close is switched on once here; the row and page buttons are shown or hidden by
            // Draw.
            close.gameObject.SetActive(true);

            _built = true;
            return true;
        }

        private void Draw(BoardState state)
        {
            _title.text = state.Title.Length == 0 ? "Job board" : state.Title;
            _subtitle.text = state.Subtitle;

            var notices = state.Notices.Count;
            // A pending give-up question is dropped once no notice with that id is still Accepted
            // or Paid.
            if (_asking != 0 && !Holds(state, _asking))
            {
                // Work that is no longer held cannot be asked about.
                _asking = 0;
            }

            for (var i = 0; i < Rows; i++)
            {
                var (title, pay, state_, action) = _rows[i];
                var give = _giveUps[i];
                var index = _first + i;

                // Rows past the end of the list are blanked and both of their buttons hidden.
                if (index >= notices)
                {
                    title.text = state_.text = pay.text = string.Empty;
                    action.gameObject.SetActive(false);
                    give.gameObject.SetActive(false);
                    continue;
                }

                var notice = state.Notices[index];
                // Declined, collected and stood-down work is drawn in the muted colour.
                var done = notice.State == BoardNoticeState.Declined || notice.State == BoardNoticeState.Collected || notice.State == BoardNoticeState.StoodDown;

                title.text = (notice.Standing ? UiKit.Tint("Standing order. ", UiKit.Heading) : string.Empty) +
                             UiKit.Tint(notice.Words, done ? UiKit.Aside : UiKit.Body);
                pay.text = notice.Kind + "   " + UiKit.Tint("Pays " + Items(notice.Pay), done ? UiKit.Aside : UiKit.Heading);

                // Each lookup runs only in its own state: items to hand in for accepted work,
                // given items for available work, and a parcel only for accepted work with nothing
                // to hand in.
                var holding = notice.State == BoardNoticeState.Accepted ? _board.HandInAt(index) : string.Empty;
                var given = notice.State == BoardNoticeState.Available ? _board.GivenAt(index) : string.Empty;
                var parcel = notice.State == BoardNoticeState.Accepted && holding.Length == 0 ? _board.ParcelAt(index) : string.Empty;

                var note = notice.Note.Length > 0 ? UiKit.Tint(notice.Note, notice.State == BoardNoticeState.Declined || notice.State == BoardNoticeState.StoodDown ? UiKit.Lost : notice.State == BoardNoticeState.Paid ? UiKit.Done : UiKit.Aside) : notice.HandIn;
                // The third line picks, in order: items ready to hand in, then what taking the job
                // gives, then the note with the parcel, else the note alone, which is the hand-in
                // text when the notice has no note.
                state_.text = holding.Length > 0 ? UiKit.Tint(Items(holding), UiKit.Done) : given.Length > 0 ? notice.HandIn + "   " + UiKit.Tint(Items(given), UiKit.Heading) : parcel.Length > 0 ? note + "   " + UiKit.Tint(Items(parcel), UiKit.Aside) : note;

                // The label below follows the same order Act uses to choose its action: Paid
                // collects, then hand in, then a new parcel, else taking the job.
                var showAction = notice.State == BoardNoticeState.Available || notice.State == BoardNoticeState.Paid || holding.Length > 0 || parcel.Length > 0;
                action.gameObject.SetActive(showAction);
                if (showAction)
                {
                    UiKit.Say(action, notice.State == BoardNoticeState.Paid ? "Collect pay" : holding.Length > 0 ? "Hand in" : parcel.Length > 0 ? "New parcel" : "Take this job");
                    // Greyed while the board waits on an answer, so the button cannot be pressed
                    // again meanwhile.
                    action.interactable = !_board.Waiting;
                }

                var mine = _board.CanGiveUp && IsMine(notice);
                var asked = mine && _asking == notice.InstanceId;
                give.gameObject.SetActive(mine);
                if (mine)
                {
                    UiKit.Say(give, asked ? "No" : "Give up");
                    give.interactable = !_board.Waiting;
                }

                // While asking, the state line becomes the warning, the main button becomes the
                // Yes even if it was hidden, and the give-up button reads No.
                if (asked)
                {
                    state_.text = UiKit.Tint("Give up this job? What you have done for it is lost.", UiKit.Lost);
                    action.gameObject.SetActive(true);
                    UiKit.Say(action, "Yes, give up");
                    action.interactable = !_board.Waiting;
                }
            }

            // Ceiling division with at least one page: 12 notices give (12+4)/5 = 3 pages, and no
            // notices give 1.
            var pages = Math.Max(1, (notices + Rows - 1) / Rows);
            var page = (_first / Rows) + 1;
            // The page count shows only when there is more than one page; an empty board says so
            // instead.
            _page.text = notices == 0 ? "Nothing is posted here now." : pages > 1 ? page.ToString(CultureInfo.InvariantCulture) + " / " + pages.ToString(CultureInfo.InvariantCulture) : string.Empty;
            _prev.gameObject.SetActive(pages > 1);
            _next.gameObject.SetActive(pages > 1);
            _prev.interactable = _first > 0;
            // Next stays live only while a notice lies beyond this page: at _first 10 with 12
            // notices, 15 < 12 is false.
            _next.interactable = _first + Rows < notices;

            _foot.text = Join(state.Next, state.Jobs, state.Handed) + (state.Reputation.Length > 0 ? "\n" + state.Reputation : string.Empty);
            // While waiting, the message, or an ellipsis when it is empty, is muted; otherwise a
            // refused message is shown in the lost colour.
            _message.text = _board.Waiting ? UiKit.Tint(_board.Message.Length == 0 ? "…" : _board.Message, UiKit.Aside) : _board.Message.Length > 0 ? UiKit.Tint(_board.Message, _board.Refused ? UiKit.Lost : UiKit.Body) : string.Empty;
        }

        /// <summary>
        /// Reads the board's current state rather than _shown, so it acts on what is there at the
        /// tap; a row past the end does nothing.
        /// </summary>
        private void Act(int row)
        {
            var state = _board.State;
            var index = _first + row;
            if (state == null || index >= state.Notices.Count)
            {
                return;
            }

            var notice = state.Notices[index];

            // While the give-up question is open on this row, this button is its 'Yes'.
            if (_asking != 0 && _asking == notice.InstanceId && IsMine(notice))
            {
                _asking = 0;
                _board.GiveUp(notice.InstanceId);
                return;
            }

            // Otherwise the same order as the labels in Draw: pay, take, hand in, then a new
            // parcel.
            if (notice.State == BoardNoticeState.Paid)
            {
                _board.Collect(notice.InstanceId);
            }
            else if (notice.State == BoardNoticeState.Available)
            {
                // Taking goes by quest id; the other actions go by the held work's instance id.
                _board.Take(notice.QuestId);
            }
            else if (notice.State == BoardNoticeState.Accepted && _board.HandInAt(index).Length > 0)
            {
                _board.HandIn(notice.InstanceId);
            }
            else if (notice.State == BoardNoticeState.Accepted && _board.ParcelAt(index).Length > 0)
            {
                _board.NewParcel(notice.InstanceId);
            }
        }

        /// <summary>
        /// Opens the question for a held row, or closes it on a second tap of that row's button,
        /// which by then reads No.
        /// </summary>
        private void GiveUp(int row)
        {
            var state = _board.State;
            var index = _first + row;
            if (state == null || index >= state.Notices.Count)
            {
                return;
            }

            var notice = state.Notices[index];
            if (!_board.CanGiveUp || !IsMine(notice))
            {
                return;
            }

            // With _asking 7, tapping the row of work 7 clears it to 0, while tapping the row of
            // work 9 moves the question there.
            _asking = _asking == notice.InstanceId ? 0 : notice.InstanceId;
        }

        /// <summary>Work this player holds: the only work that can be put down.</summary>
        private static bool IsMine(BoardNotice n)
            => n.InstanceId != 0 && (n.State == BoardNoticeState.Accepted || n.State == BoardNoticeState.Paid);

        /// <summary>
        /// Searches every notice, not only the page shown, for the id in a held state.
        /// </summary>
        private static bool Holds(BoardState state, ulong instanceId)
        {
            foreach (var n in state.Notices)
            {
                if (n.InstanceId == instanceId && IsMine(n))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves one page either way, clamped between 0 and the start of the last page; turning
        /// also drops any open give-up question.
        /// </summary>
        private void Turn(int by)
        {
            var state = _board.State;
            if (state == null)
            {
                return;
            }

            _asking = 0;
            _first = Math.Max(0, Math.Min(Math.Max(0, state.Notices.Count - 1) / Rows * Rows, _first + (by * Rows)));
        }

        /// <summary>Replaces the item marks in a text with the items' names.</summary>
        private string Items(string text) => ItemMark.Replace(text, m => _pack.NameOf(m.Groups[1].Value));

        /// <summary>
        /// Empty parts are skipped, so no gap is left for them: ("a", "", "b") gives "a     b".
        /// </summary>
        private static string Join(params string[] parts)
        {
            return string.Join("     ", Array.FindAll(parts, p => p.Length > 0));
        }
    }
}
