/*
 * Shows the altar window while the AltarClient has it open and the player is in the world. Tick
 * builds the Unity UI once UiKit is ready, then redraws the whole panel from the client's current
 * state on every call. Each offering row compares the amount asked with what the pack holds. The
 * Offer button is enabled only when the state allows offering, the pack holds every shown row and
 * no reply is pending. A drawing failure sets _broken, hides the panel, clears the client and
 * reports the error until Mend is called. A GUI reload from Jotunn drops the cached widgets so
 * they are rebuilt on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Client;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol.Messages;
using Jotunn.Managers;
using Debug = UnityEngine.Debug;

namespace ALIVE.Client
{
    /// <summary>
    /// The altar window: what an offering calls, what it takes against what the player carries, and the button to
    /// offer, greyed out while it cannot be used. Built lazily with Unity UI, drawn under a guard, and switched off
    /// until the next join if drawing fails.
    /// </summary>
    internal sealed class AltarPanel : IDisposable
    {
        /// <summary>
        /// Only the first four offering items are shown and counted toward whether the pack holds
        /// enough.
        /// </summary>
        private const int Rows = 4;

        private readonly AltarClient _altar;
        private readonly GameInventory _pack;
        private readonly ALIVE.Core.Abstractions.IAliveLog _log;

        private UnityEngine.GameObject _panel;
        private UnityEngine.UI.Text _title, _calls, _message;
        private UnityEngine.UI.Button _offer, _close;
        /// <summary>
        /// _shown is the state object last drawn, and _shownAt is when it first appeared; together
        /// they count the cooldown down locally.
        /// </summary>
        private AltarState _shown;
        private float _shownAt;
        private bool _built, _broken;

        private readonly List<UnityEngine.UI.Text> _rows = new List<UnityEngine.UI.Text>();

        internal AltarPanel(AltarClient altar, GameInventory pack, ALIVE.Core.Abstractions.IAliveLog log)
        {
            _altar = altar;
            _pack = pack;
            _log = log;
            // The subscription lasts until Dispose removes it.
            GUIManager.OnCustomGUIAvailable += Rebuild;
        }

        /// <summary>
        /// A broken window never holds input, even while the altar is open.
        /// </summary>
        internal bool HoldsInput => !_broken && _altar.IsOpen;
        internal GuardedArea Guard { get; set; }
        internal void Mend() => _broken = false;

        public void Dispose() => GUIManager.OnCustomGUIAvailable -= Rebuild;

        internal void Hide()
        {
            if (_panel != null && _panel.activeSelf)
            {
                _panel.SetActive(false);
            }
        }

        // ---------- driving ----------
        internal void Tick(bool inTheWorld)
        {
            if (_broken)
            {
                // While the window is broken, an altar the client opens is cleared at once, so it
                // is not left open with nothing shown.
                if (_altar.IsOpen)
                {
                    _altar.Clear();
                }
                return;
            }
            try
            {
                if (!inTheWorld || !_altar.IsOpen)
                {
                    // Forgetting the shown state restarts the cooldown count from the server's
                    // figure when the altar opens again.
                    _shown = null;
                    Hide();
                    return;
                }
                if (!Build() || _panel == null)
                {
                    return;
                }
                if (!_panel.activeSelf)
                {
                    _panel.SetActive(true);
                }
                AltarState state = _altar.State;
                // States are compared by reference: a new state object restarts the cooldown
                // clock, while redrawing the same object keeps it counting.
                if (!ReferenceEquals(state, _shown))
                {
                    _shown = state;
                    _shownAt = UnityEngine.Time.realtimeSinceStartup;
                }
                Draw(state);
                Guard?.Ok();
            }
            catch (Exception e)
            {
                Stopped(e);
            }
        }

        private void Stopped(Exception e)
        {
            _broken = true;
            try
            {
                Hide();
            }
            catch (Exception) { }
            _altar.Clear();
            PackItems.Say("ALIVE's altar window stopped. Its log says why.");
            if (Guard != null)
            {
                Guard.Failed(e);
            }
            else
            {
                _log.Failure("ALIVE: the altar window could not be drawn, so it is off until the next join.", e);
            }
        }

        // ---------- layout ----------
        private void Rebuild()
        {
            // Drops the widget references without destroying them, so Build makes a fresh panel
            // the next time it is needed.
            _built = false;
            _panel = null;
            _rows.Clear();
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

            _panel = UiKit.Panel(centred: false, new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, 620f, 380f, movable: true);

            _title = UiKit.Label(_panel, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -18f),
                560f, 28f, 22, UiKit.Heading, UnityEngine.TextAnchor.UpperCenter);
            _calls = UiKit.Label(_panel, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(34f, -58f),
                552f, 44f, 15, UiKit.Body, UnityEngine.TextAnchor.UpperLeft);
            UiKit.Label(_panel, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(34f, -106f),
                552f, 22f, 14, UiKit.Aside, UnityEngine.TextAnchor.UpperLeft).text = "The offering:";
            for (int i = 0; i < Rows; i++)
            {
                // Rows sit 30 px apart starting 134 px below the top, so the fourth row is 224 px
                // down.
                _rows.Add(UiKit.Label(_panel, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(54f, -134f - i * 30f),
                    532f, 28f, 16, UiKit.Body, UnityEngine.TextAnchor.UpperLeft));
            }
            _message = UiKit.Label(_panel, new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(30f, 64f),
                560f, 44f, 15, UiKit.Body, UnityEngine.TextAnchor.UpperLeft);

            _offer = UiKit.Action(_panel, new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(30f, 20f),
                200f, 34f, () => _altar.Offer());
            UiKit.Say(_offer, "Offer");
            _offer.gameObject.SetActive(true);

            _close = UiKit.Action(_panel, new UnityEngine.Vector2(1f, 0f), new UnityEngine.Vector2(-30f, 20f),
                120f, 34f, () => _altar.Close());
            UiKit.Say(_close, "Cancel");
            _close.gameObject.SetActive(true);

            _built = true;
            return true;
        }

        private void Draw(AltarState state)
        {
            // An empty title shows "Altar", and an empty call list leaves its line blank.
            _title.text = state.Title.Length == 0 ? "Altar" : state.Title;
            _calls.text = state.Calls.Length == 0
                ? string.Empty
                : "Offer here to call " + UiKit.Tint(state.Calls, UiKit.Heading) + ".";

            // Starts true, so an empty offering counts as fully carried.
            bool enough = true;
            for (int i = 0; i < Rows; i++)
            {
                if (i >= state.Offering.Count)
                {
                    _rows[i].text = string.Empty;
                    continue;
                }
                AltarItem p = state.Offering[i];
                int have = _pack.Count(p.Item);
                bool ok = have >= p.Count;
                enough &= ok;
                _rows[i].text = p.Count.ToString(CultureInfo.InvariantCulture) + " × " + _pack.NameOf(p.Item)
                    + "   " + UiKit.Tint("you have " + have.ToString(CultureInfo.InvariantCulture), ok ? UiKit.Done : UiKit.Lost);
            }

            _offer.interactable = state.CanOffer && enough && !_altar.Waiting;
            _message.text = Message(state, enough);
        }

        /// <summary>
        /// Picks one line by priority: the pending reply, then the cooldown, then the client's
        /// message, then a missing offering, then the prompt.
        /// </summary>
        private string Message(AltarState state, bool enough)
        {
            if (_altar.Waiting)
            {
                return UiKit.Tint(_altar.Message.Length == 0 ? "…" : _altar.Message, UiKit.Aside);
            }
            if (state.CooldownLeftSeconds > 0)
            {
                // The server's figure is counted down from when the state was shown: 90 s reported
                // 30 s ago reads 60 s, which Duration shows as 1 min.
                double left = state.CooldownLeftSeconds - (UnityEngine.Time.realtimeSinceStartup - _shownAt);
                if (left > 0)
                {
                    return UiKit.Tint("It can be offered at again in " + Duration(left) + ".", UiKit.Lost);
                }
                // Once the local count passes zero, the state may be stale, so the window does not
                // claim the altar is ready.
                return UiKit.Tint("It may be ready again; walk away and come back to check.", UiKit.Aside);
            }
            if (_altar.Message.Length > 0)
            {
                return UiKit.Tint(_altar.Message, _altar.Refused ? UiKit.Lost : UiKit.Body);
            }
            if (!enough)
            {
                return UiKit.Tint("You do not carry the whole offering.", UiKit.Lost);
            }
            if (state.Prompt.Length != 0)
            {
                return UiKit.Tint(state.Prompt + ".", UiKit.Aside);
            }
            return string.Empty;
        }

        private static string Duration(double seconds)
        {
            // Rounds to whole seconds, shows seconds below a minute and otherwise rounds up to
            // minutes: 59.4 s reads 59 s, and 61 s reads 2 min.
            int s = (int)(seconds + 0.5);
            if (s < 60)
            {
                return s.ToString(CultureInfo.InvariantCulture) + " s";
            }
            return ((s + 59) / 60).ToString(CultureInfo.InvariantCulture) + " min";
        }
    }
}
