/*
 * Shows the vault window while the BankClient has it open and the player is in the world. It is
 * built once with UiKit and redrawn from the client's state on each Tick. Each of up to eight rows
 * shows one account with deposit and withdraw buttons in steps of 1, 10 and 100. A click looks up
 * the account for that row in the current state and passes its currency id and step to the client.
 * A drawing failure hides the window, clears the client and reports the error until Mend is
 * called, and a GUI reload drops the widgets so they are rebuilt.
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
    /// The vault window: each of the player's currencies with what sits in the purse and what is carried in the
    /// pack, and deposit and withdraw buttons in fixed steps. Built lazily with Unity UI, drawn under a guard, and
    /// switched off until the next join if drawing fails.
    /// </summary>
    internal sealed class BankPanel : IDisposable
    {
        /// <summary>
        /// Accounts after the eighth get no row and cannot be moved from this window.
        /// </summary>
        private const int Rows = 8;
        /// <summary>
        /// Every row gets one deposit and one withdraw button for each step.
        /// </summary>
        private static readonly int[] Steps = { 1, 10, 100 };

        private readonly BankClient _bank;
        private readonly ALIVE.Core.Abstractions.IAliveLog _log;

        private UnityEngine.GameObject _panel;
        private UnityEngine.UI.Text _title, _message;
        private UnityEngine.UI.Button _close;
        private bool _built, _broken;

        private readonly List<UnityEngine.UI.Text> _labels = new List<UnityEngine.UI.Text>();
        /// <summary>
        /// Indexed by row, then by position in Steps.
        /// </summary>
        private readonly List<List<UnityEngine.UI.Button>> _deposit = new List<List<UnityEngine.UI.Button>>();
        private readonly List<List<UnityEngine.UI.Button>> _withdraw = new List<List<UnityEngine.UI.Button>>();

        internal BankPanel(BankClient bank, ALIVE.Core.Abstractions.IAliveLog log)
        {
            _bank = bank;
            _log = log;
            GUIManager.OnCustomGUIAvailable += Rebuild;
        }

        internal bool HoldsInput => !_broken && _bank.IsOpen;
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
                // While the window is broken, a vault the client opens is cleared at once, so it
                // is not left open with nothing shown.
                if (_bank.IsOpen)
                {
                    _bank.Clear();
                }
                return;
            }
            try
            {
                if (!inTheWorld || !_bank.IsOpen)
                {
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
                Draw(_bank.State);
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
            _bank.Clear();
            PackItems.Say("ALIVE's bank window stopped. Its log says why.");
            if (Guard != null)
            {
                Guard.Failed(e);
            }
            else
            {
                _log.Failure("ALIVE: the bank window could not be drawn, so it is off until the next join.", e);
            }
        }

        // ---------- layout ----------
        private void Rebuild()
        {
            // Drops the widget references without destroying them, so Build makes a fresh panel
            // the next time it is needed.
            _built = false;
            _panel = null;
            _labels.Clear();
            _deposit.Clear();
            _withdraw.Clear();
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

            _panel = UiKit.Panel(centred: false, new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, 820f, 520f, movable: true);

            _title = UiKit.Label(_panel, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -18f),
                700f, 28f, 22, UiKit.Heading, UnityEngine.TextAnchor.UpperCenter);
            UiKit.Label(_panel, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(34f, -56f),
                740f, 24f, 14, UiKit.Aside, UnityEngine.TextAnchor.UpperLeft).text =
                "Deposit takes items from your pack into your purse; withdraw brings them back to your pack.";

            // Rows are 42 px apart starting 96 px below the top, so the eighth row sits 390 px
            // down.
            float top = -96f;
            for (int i = 0; i < Rows; i++)
            {
                // Row and step are copied to locals so each click handler keeps its own values
                // instead of the loop variables.
                int row = i;
                float y = top - i * 42f;
                _labels.Add(UiKit.Label(_panel, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(34f, y - 4f),
                    300f, 38f, 15, UiKit.Body, UnityEngine.TextAnchor.UpperLeft));

                List<UnityEngine.UI.Button> d = new List<UnityEngine.UI.Button>();
                List<UnityEngine.UI.Button> w = new List<UnityEngine.UI.Button>();
                for (int s = 0; s < Steps.Length; s++)
                {
                    int step = Steps[s];
                    // Deposit buttons start 340 px from the left and withdraw buttons 570 px, 70
                    // px apart per step.
                    d.Add(UiKit.Action(_panel, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(340f + s * 70f, y),
                        64f, 32f, () => Deposit(row, step)));
                    w.Add(UiKit.Action(_panel, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(570f + s * 70f, y),
                        64f, 32f, () => Withdraw(row, step)));
                    UiKit.Say(d[s], "+" + step.ToString(CultureInfo.InvariantCulture));
                    UiKit.Say(w[s], "−" + step.ToString(CultureInfo.InvariantCulture));
                }
                _deposit.Add(d);
                _withdraw.Add(w);
            }

            _message = UiKit.Label(_panel, new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(30f, 20f),
                600f, 30f, 15, UiKit.Body, UnityEngine.TextAnchor.UpperLeft);

            _close = UiKit.Action(_panel, new UnityEngine.Vector2(1f, 0f), new UnityEngine.Vector2(-30f, 20f),
                120f, 30f, () => _bank.Close());
            UiKit.Say(_close, "Close");
            _close.gameObject.SetActive(true);

            _built = true;
            return true;
        }

        private void Deposit(int row, int step)
        {
            // The account is looked up at click time, so a row whose account is gone since the
            // last draw does nothing.
            IReadOnlyList<BankAccount> accounts = _bank.State?.Accounts;
            if (accounts == null || row >= accounts.Count)
            {
                return;
            }
            _bank.Deposit(accounts[row].CurrencyId, step);
        }

        private void Withdraw(int row, int step)
        {
            IReadOnlyList<BankAccount> accounts = _bank.State?.Accounts;
            if (accounts == null || row >= accounts.Count)
            {
                return;
            }
            _bank.Withdraw(accounts[row].CurrencyId, step);
        }

        private void Draw(BankState state)
        {
            _title.text = state.Title;
            for (int i = 0; i < Rows; i++)
            {
                // Rows without an account are blanked and their buttons hidden, but they keep
                // their place on the panel.
                bool has = i < state.Accounts.Count;
                _labels[i].text = string.Empty;
                foreach (UnityEngine.UI.Button b in _deposit[i]) { b.gameObject.SetActive(has); }
                foreach (UnityEngine.UI.Button b in _withdraw[i]) { b.gameObject.SetActive(has); }
                if (!has)
                {
                    continue;
                }
                BankAccount a = state.Accounts[i];
                int carried = _bank.InPack(a);
                _labels[i].text = UiKit.Tint(a.Name, UiKit.Heading)
                    + "\n" + UiKit.Tint("purse " + a.Units.ToString(CultureInfo.InvariantCulture) + " · pack " + carried.ToString(CultureInfo.InvariantCulture), UiKit.Aside);
                // Deposit needs something of that currency in the pack, withdraw needs units in
                // the purse, and both wait while a request is pending.
                foreach (UnityEngine.UI.Button b in _deposit[i]) { b.interactable = carried > 0 && !_bank.Waiting; }
                foreach (UnityEngine.UI.Button b in _withdraw[i]) { b.interactable = a.Units > 0 && !_bank.Waiting; }
            }

            // A pending request with no message shows an ellipsis, and the note is tinted by
            // whether the last request succeeded.
            string note = _bank.Waiting && _bank.Message.Length == 0 ? "…" : _bank.Message;
            _message.text = note.Length == 0 ? string.Empty : UiKit.Tint(note, _bank.LastOk ? UiKit.Done : UiKit.Lost);
        }
    }
}
