using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol.Messages;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ALIVE.Client
{
    /// <summary>
    /// The villagers' shop window. What is on sale, every price and every stock count comes from the
    /// shop state the client holds; the window only shows it and passes the player's choices on.
    ///
    /// A greeting page, then three tabs: Buy, Trade (goods for goods) and Sell (what the shop buys of
    /// what the pack carries, and how many are offered). A fault while drawing turns the window off
    /// until it is mended.
    /// </summary>
    internal sealed class ShopPanel : IDisposable
    {
        /// <summary>The picture beside each row, laid in at build so row N keeps its own: a picture added at
        /// draw time would join the end of the layout rather than the row that asked for it.</summary>
        private readonly List<Image> _icons = new List<Image>();

        /// <summary>The detail text beside each row.</summary>
        private readonly List<Text> _details = new List<Text>();
        /// <summary>The barter picker's - and +, one a pair beside each row: which items a line is paid in, and how many of each.</summary>
        private readonly List<Button> _less = new List<Button>();
        private readonly List<Button> _more = new List<Button>();
        private int _tab;
        /// <summary>The tabs the greeting page offers, one per row, in the order shown.</summary>
        private readonly List<int> _choices = new List<int>();
        private int _page;
        /// <summary>Which shop the window was, so each visit opens on the greeting.</summary>
        private string _shopShown = string.Empty;
        /// <summary>How many of each item is offered for sale: one, ten, or 0 for all that can be sold.</summary>
        private int _sellQty = 1;
        /// <summary>How many item rows are shown at once.</summary>
        private const int Rows = 10;
        private const int BuyTab = 0;
        /// <summary>Buy lists what the shop sells; Trade lists what it will take back for what.</summary>
        private const int TradeTab = 1;
        /// <summary>Sell buys what the pack carries, for what the shop has today.</summary>
        private const int SellTab = 2;
        /// <summary>The greeting before a choice is made: never a tab, since no sale is wanted until the
        /// player asks for one rather than for a list.</summary>
        private const int WelcomeTab = 3;
        private readonly ShopClient _shop;
        private readonly IAliveLog _log;
        private GameObject? _panel;
        private Text? _title;
        private Text? _greeting;
        private Text? _purse;
        private Text? _message;
        /// <summary>Flips where a buy (or trade) is paid from: the bank's own goods or the pack's.</summary>
        private Button? _bank;
        private Button? _buyTab;
        private Button? _tradeTab;
        private Button? _sellTab;
        private Button? _qtyOne;
        private Button? _qtyTen;
        private Button? _qtyAll;
        private Button? _previous;
        private Button? _next;
        private Button? _close;
        /// <summary>Confirms the barter payment the picker is taking.</summary>
        private Button? _pay;
        private Button? _cancelPay;
        private readonly List<Button> _rows = new List<Button>();
        private bool _built;
        private bool _broken;

        internal ShopPanel(ShopClient shop, IAliveLog log)
        {
            _shop = shop;
            _log = log;
            // Each time this event fires, the built window is forgotten and built again on the
            // next tick.
            GUIManager.OnCustomGUIAvailable += Rebuild;
        }

        /// <summary>The window holds the cursor for as long as a shop is open in the world.</summary>
        internal bool HoldsInput => !_broken && _shop.IsOpen;

        /// <summary>What the window's faults are reported through, when set.</summary>
        internal GuardedArea? Guard { get; set; }

        /// <summary>Mends the window after a fault, so it draws again.</summary>
        internal void Mend() => _broken = false;

        /// <summary>Fired when the player flips which wallet is paid from, so the client can write the
        /// choice its remembered settings carry: a choice kept nowhere else is lost between sessions.</summary>
        internal Action<bool>? BankSwitched { get; set; }

        /// <summary>
        /// Unhooks the event so Rebuild is not called on a disposed panel.
        /// </summary>
        public void Dispose() => GUIManager.OnCustomGUIAvailable -= Rebuild;

        /// <summary>Forgets the built window, so the next tick builds it anew.</summary>
        private void Rebuild()
        {
            // Build appends one entry per row to each list, so all of them must be emptied first.
            // Otherwise row i would index a stale control from the forgotten window.
            _built = false;
            _panel = null;
            _rows.Clear();
            _details.Clear();
            _icons.Clear();
            _less.Clear();
            _more.Clear();
        }

        internal void Hide()
        {
            // Forgetting the shop id means the next open, even of the same shop, starts again on
            // the greeting.
            _shopShown = string.Empty;
            if (_panel != null && _panel.activeSelf)
            {
                _panel.SetActive(false);
            }
        }

        internal void Tick(bool inTheWorld)
        {
            // While broken, a shop the client opens is cleared on each tick instead of being
            // drawn.
            if (_broken)
            {
                if (_shop.IsOpen)
                {
                    _shop.Clear();
                }
                return;
            }

            try
            {
                bool open = inTheWorld && _shop.IsOpen;
                if (!open)
                {
                    Hide();
                    return;
                }
                // Until the UI kit is ready, Build keeps returning false and the tick simply
                // waits.
                if (!Build() || _panel == null)
                {
                    return;
                }
                if (!_panel.activeSelf)
                {
                    _panel.SetActive(true);
                }
                // Reaching this line means IsOpen held just above, and the code relies on the
                // state then being present.
                Draw(_shop.State!);
                // The guard only hears that all is well after a full draw with no fault.
                Guard?.Ok();
            }
            catch (Exception exc)
            {
                Stopped(exc);
            }
        }

        /// <summary>A drawing fault turns the window off until it is mended.</summary>
        private void Stopped(Exception e)
        {
            _broken = true;
            // Each teardown step is guarded on its own, so a second fault here cannot stop the
            // rest of the teardown or the report below.
            try { Hide(); }
            catch (Exception) { }
            try { _shop.Close(); }
            catch (Exception) { }
            _shop.Clear();
            PackItems.Say("ALIVE's shop window stopped. Its log says why.");
            if (Guard != null)
            {
                Guard.Failed(e);
            }
            else
            {
                // Logged directly only when no guard is set to take the fault.
                _log.Failure("ALIVE: the shop window could not be drawn, so it is off until the next join.", e);
            }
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

            _panel = UiKit.Panel(false, new Vector2(0.5f, 0.5f), Vector2.zero, 860, 600, movable: true);
            _title = UiKit.Label(_panel, new Vector2(0.5f, 1f), new Vector2(0, -18), 700, 28, 22, UiKit.Heading, TextAnchor.UpperCenter);
            _greeting = UiKit.Label(_panel, new Vector2(0.5f, 1f), new Vector2(0, -50), 740, 40, 15, UiKit.Aside, TextAnchor.UpperCenter);
            _purse = UiKit.Label(_panel, new Vector2(0f, 1f), new Vector2(34, -92), 330, 40, 14, UiKit.Body);

            _buyTab = UiKit.Action(_panel, new Vector2(1f, 1f), new Vector2(-290, -92), 120, 30, () => Tab(BuyTab)); UiKit.Say(_buyTab, "Buy");
            // The tabs start visible. Each draw then hides the ones whose list is empty.
            _buyTab.gameObject.SetActive(true);
            _tradeTab = UiKit.Action(_panel, new Vector2(1f, 1f), new Vector2(-162, -92), 120, 30, () => Tab(TradeTab)); UiKit.Say(_tradeTab, "Trade");
            _tradeTab.gameObject.SetActive(true);
            _sellTab = UiKit.Action(_panel, new Vector2(1f, 1f), new Vector2(-34, -92), 120, 30, () => Tab(SellTab)); UiKit.Say(_sellTab, "Sell");
            _sellTab.gameObject.SetActive(true);

            for (int i = 0; i < Rows; i++)
            {
                // The loop variable is copied so each row's closure keeps its own index rather
                // than the value left when the loop ends.
                int index = i;
                // Rows sit 40 units apart: row 0 at -134, row 9 at -494.
                float y = -134f - (i * 40f);
                _icons.Add(UiKit.Picture(_panel, new Vector2(0f, 1f), new Vector2(30, y), 34, 34));
                _rows.Add(UiKit.Action(_panel, new Vector2(0f, 1f), new Vector2(70, y), 250, 34, () => Pick(index)));
                _details.Add(UiKit.Label(_panel, new Vector2(0f, 1f), new Vector2(332, y - 2), 500, 38, 14, UiKit.Body));
                Button less = UiKit.Action(_panel, new Vector2(0f, 1f), new Vector2(734, y), 44, 34, () => Chosen(index, false));
                UiKit.Say(less, "−");
                // The +/- start hidden and appear only in the barter picker.
                less.gameObject.SetActive(false);
                _less.Add(less);
                Button more = UiKit.Action(_panel, new Vector2(0f, 1f), new Vector2(784, y), 44, 34, () => Chosen(index, true));
                UiKit.Say(more, "+");
                more.gameObject.SetActive(false);
                _more.Add(more);
            }

            _previous = UiKit.Action(_panel, new Vector2(0f, 0f), new Vector2(30, 58), 90, 28, () => Page(-1)); UiKit.Say(_previous, "‹ Back");
            _next = UiKit.Action(_panel, new Vector2(0f, 0f), new Vector2(130, 58), 90, 28, () => Page(1)); UiKit.Say(_next, "More ›");

            _qtyOne = UiKit.Action(_panel, new Vector2(0f, 0f), new Vector2(250, 58), 90, 28, () => { _sellQty = 1; });
            _qtyTen = UiKit.Action(_panel, new Vector2(0f, 0f), new Vector2(348, 58), 90, 28, () => { _sellQty = 10; });
            _qtyAll = UiKit.Action(_panel, new Vector2(0f, 0f), new Vector2(446, 58), 90, 28, () => { _sellQty = 0; });

            _message = UiKit.Label(_panel, new Vector2(0f, 0f), new Vector2(30, 20), 600, 30, 15, UiKit.Body);
            _close = UiKit.Action(_panel, new Vector2(1f, 0f), new Vector2(-30, 20), 120, 30, () => _shop.Close()); UiKit.Say(_close, "Close");
            _close.gameObject.SetActive(true);

            _bank = UiKit.Action(_panel, new Vector2(1f, 0f), new Vector2(-30, 58), 230, 28, SwitchBank);

            // Pay and Cancel sit where the ×1/×10/All buttons do. The picker hides the quantity
            // buttons whenever it shows these, so the two sets are never on screen together.
            _pay = UiKit.Action(_panel, new Vector2(0f, 0f), new Vector2(250, 58), 180, 28, () => _shop.Pay());
            _pay.gameObject.SetActive(false);
            _cancelPay = UiKit.Action(_panel, new Vector2(0f, 0f), new Vector2(440, 58), 120, 28, () => _shop.StopPaying()); UiKit.Say(_cancelPay, "Cancel");
            _cancelPay.gameObject.SetActive(false);
            _built = true;
            return true;
        }

        private void Tab(int tab)
        {
            // Changing tab abandons any barter payment being put together.
            _shop.StopPaying();
            _tab = tab;
            _page = 0;
        }

        /// <summary>
        /// The barter picker's +/- on a row: putting one more of its item in, or taking one back.
        /// </summary>
        private void Chosen(int index, bool more)
        {
            ShopState? state = _shop.State;
            // The +/- only act while a barter payment is being chosen.
            if (state == null || _shop.Paying == null)
            {
                return;
            }
            // The +/- on screen row index stands for barter item (_page * Rows) + index. For
            // example, page 2, row 3 is item 23. Rows past the end of the list do nothing.
            int item = (_page * Rows) + index;
            if (item >= state.Barter.Count)
            {
                return;
            }
            if (more)
            {
                _shop.ChooseMore(state.Barter[item].Item);
            }
            else
            {
                _shop.ChooseLess(state.Barter[item].Item);
            }
        }

        /// <summary>Flips the payment between the bank's own goods and what is carried.</summary>
        private void SwitchBank()
        {
            ShopState? state = _shop.State;
            // Nothing flips while the bank is off for this shop or a request is still waiting.
            if (state == null || state.BankOff || _shop.Waiting)
            {
                return;
            }
            bool now = !_shop.PayFromBank;
            _shop.SetPayFromBank(now);
            // Listeners hear the new value only after the client has taken it.
            BankSwitched?.Invoke(now);
        }

        /// <summary>
        /// Only the lower bound is kept here. Draw and Picker clamp to the last page on their next
        /// pass.
        /// </summary>
        private void Page(int by) => _page = Math.Max(0, _page + by);

        private void Pick(int index)
        {
            ShopState? state = _shop.State;
            if (state == null)
            {
                return;
            }
            // Item indices are paged the same way as in Draw and Picker, so a click lands on the
            // item drawn in that row.
            int item = (_page * Rows) + index;

            // The greeting offers the tabs, so a choice there opens that tab rather than selling anything.
            if (_tab == WelcomeTab)
            {
                if (index < _choices.Count)
                {
                    Tab(_choices[index]);
                }
                return;
            }

            // While a barter payment is being chosen, a row puts one more of its item in.
            if (_shop.Paying != null)
            {
                if (item < state.Barter.Count)
                {
                    _shop.ChooseMore(state.Barter[item].Item);
                }
                return;
            }

            if (_tab == SellTab)
            {
                List<ShopSellOffer> held = Held(state);
                if (item < held.Count)
                {
                    _shop.Sell(held[item].ItemId, Quantity(held[item]));
                }
                return;
            }
            if (_tab == TradeTab)
            {
                if (item < state.Trades.Count)
                {
                    _shop.Trade(state.Trades[item].RecipeId);
                }
                return;
            }
            if (item < state.Lines.Count)
            {
                _shop.Buy(state.Lines[item].EntryId);
            }
        }

        private void Draw(ShopState state)
        {
            // A different shop id resets to the greeting and page 0.
            if (!string.Equals(_shopShown, state.ShopId, StringComparison.Ordinal))
            {
                _shopShown = state.ShopId;
                _tab = WelcomeTab;
                _page = 0;
            }
            // Sell with no sell view is not a valid tab, so the window falls back to the greeting.
            if (_tab == SellTab && state.Sell == null)
            {
                _tab = WelcomeTab;
            }
            bool selling = _tab == SellTab;
            // Held is only worked out on the Sell tab. Other tabs get an empty list.
            List<ShopSellOffer> held = selling ? Held(state) : new List<ShopSellOffer>();

            _title!.text = state.Title;
            _greeting!.text = state.Greeting;
            // On the Sell tab the purse line shows the sale terms instead. The picker later
            // overwrites this text with its own heading.
            _purse!.text = selling ? SellTerms(state, held.Count) : Purse(state);
            Bank(state);

            if (_tab == WelcomeTab)
            {
                ShowPicker(false);
                Welcome(state);
                return;
            }

            // The barter picker only takes over the Buy tab. A payment in progress is not drawn on
            // Trade or Sell.
            ShopLine? paying = _tab == BuyTab ? _shop.Paying : null;
            ShowPicker(paying != null);
            if (paying != null)
            {
                Picker(state, paying);
                return;
            }

            // The current tab's caption is tinted to mark it.
            UiKit.Say(_buyTab!, _tab == BuyTab ? UiKit.Tint("Buy", UiKit.Heading) : "Buy");
            UiKit.Say(_tradeTab!, _tab == TradeTab ? UiKit.Tint("Trade", UiKit.Heading) : "Trade");
            UiKit.Say(_sellTab!, selling ? UiKit.Tint("Sell", UiKit.Heading) : "Sell");
            _buyTab!.gameObject.SetActive(state.Lines.Count > 0);
            _tradeTab!.gameObject.SetActive(state.Trades.Count > 0);
            _sellTab!.gameObject.SetActive(state.Sell != null);
            Quantities(selling);

            int total = selling ? held.Count : _tab == TradeTab ? state.Trades.Count : state.Lines.Count;
            // Ceiling division with at least one page. Worked numbers: 0 items give 1 page, 10
            // give 1, 11 give 2.
            int pages = Math.Max(1, (total + Rows - 1) / Rows);
            // Page only clamps at zero, so the upper bound is applied here. This also pulls the
            // page back when the list has shrunk since the last draw.
            if (_page >= pages)
            {
                _page = pages - 1;
            }

            for (int i = 0; i < Rows; i++)
            {
                int item = (_page * Rows) + i;
                bool shown = item < total;
                _rows[i].gameObject.SetActive(shown);
                _details[i].text = string.Empty;
                if (!shown)
                {
                    NoPicture(i);
                    continue;
                }
                if (selling)
                {
                    DrawSale(i, held[item]);
                    continue;
                }
                if (_tab == TradeTab)
                {
                    DrawTrade(i, state.Trades[item]);
                    continue;
                }
                DrawLine(i, state.Lines[item]);
            }
            _previous!.gameObject.SetActive(_page > 0);
            _next!.gameObject.SetActive(_page < pages - 1);

            // While a request is waiting, an ellipsis replaces the last message.
            string message = _shop.Waiting ? "…" : _shop.Message;
            // The last message is coloured by whether the last request succeeded.
            _message!.text = message.Length == 0 ? string.Empty : UiKit.Tint(message, _shop.LastOk ? UiKit.Done : UiKit.Lost);
        }

        private void DrawLine(int row, ShopLine line)
        {
            string item = Name(line.ItemId) + (line.Count > 1 ? " ×" + line.Count.ToString(CultureInfo.InvariantCulture) : string.Empty);
            // A positive PriceVu marks a barter line, which is judged by what the pack can cover
            // rather than by the line's cost.
            bool barter = line.PriceVu > 0;
            // The cost is checked for a single purchase of the line.
            bool afford = barter ? _shop.CanCover(line) : _shop.CanAfford(line.Cost, 1);
            bool buyable = line.Enabled && afford && !_shop.Waiting;
            UiKit.Say(_rows[row], (line.Featured ? "★ " : string.Empty)
                + (buyable ? item : UiKit.Tint(item, UiKit.Aside)));
            _rows[row].interactable = buyable;
            Picture(row, line.ItemId, buyable);

            StringBuilder text = new StringBuilder();
            text.Append(barter ? ShopClient.DescribeBarter(line) : _shop.Describe(line.Cost));
            if (line.Note.Length > 0)
            {
                text.Append("   ").Append(UiKit.Tint(line.Note, UiKit.Done));
            }
            var bits = new List<string>();
            // Negative stock and negative limit are not shown.
            if (line.Stock >= 0)
            {
                bits.Add(line.Stock.ToString(CultureInfo.InvariantCulture) + " left");
            }
            if (line.LimitLeft >= 0)
            {
                bits.Add("you may buy " + line.LimitLeft.ToString(CultureInfo.InvariantCulture));
            }
            if (!line.Enabled)
            {
                bits.Add(line.Reason);
            }
            else if (!afford)
            {
                bits.Add(barter ? "you do not carry enough of what they take in barter" : "you cannot pay for this");
            }
            else if (barter && ShopClient.Owed(line) > 0)
            {
                bits.Add("click to choose what to give");
            }
            if (bits.Count > 0)
            {
                text.Append('\n').Append(UiKit.Tint(string.Join(" · ", bits), line.Enabled && afford ? UiKit.Aside : UiKit.Lost));
            }
            _details[row].text = text.ToString();
        }

        /// <summary>The barter picker's own rows and buttons, beside the shop's own - taken over while open.</summary>
        private void ShowPicker(bool shown)
        {
            // Hiding takes down every +/- pair. Showing leaves them to Picker, which sets each
            // pair per row.
            for (int i = 0; i < _less.Count; i++)
            {
                if (!shown && _less[i].gameObject.activeSelf)
                {
                    _less[i].gameObject.SetActive(false);
                }
                if (!shown && _more[i].gameObject.activeSelf)
                {
                    _more[i].gameObject.SetActive(false);
                }
            }
            // Visibility is only set when it changes, since this runs every tick.
            if (_pay != null && _pay.gameObject.activeSelf != shown)
            {
                _pay.gameObject.SetActive(shown);
            }
            if (_cancelPay != null && _cancelPay.gameObject.activeSelf != shown)
            {
                _cancelPay.gameObject.SetActive(shown);
            }
        }

        /// <summary>
        /// The barter picker's own page: the shop's tiles re-read as what each counts for and how many of it
        /// this wallet holds, with the running total and the +/- taking the place of choosing outright.
        /// </summary>
        private void Picker(ShopState state, ShopLine line)
        {
            string owe = Name(line.ItemId) + (line.Count > 1 ? " ×" + line.Count.ToString(CultureInfo.InvariantCulture) : string.Empty);
            long owed = ShopClient.Owed(line);
            long picked = _shop.ChosenPoints;
            _purse!.text = "Paying for " + UiKit.Tint(owe, UiKit.Heading) + ": " + ShopClient.DescribeBarter(line) + "\n"
                + UiKit.Tint("Give any mix that adds up. Over the price is kept as credit here.", UiKit.Aside);
            Quantities(false);

            int total = state.Barter.Count;
            int pages = Math.Max(1, (total + Rows - 1) / Rows);
            if (_page >= pages)
            {
                _page = pages - 1;
            }
            for (int i = 0; i < Rows; i++)
            {
                int item = (_page * Rows) + i;
                bool shown = item < total;
                _rows[i].gameObject.SetActive(shown);
                _less[i].gameObject.SetActive(shown);
                _more[i].gameObject.SetActive(shown);
                _details[i].text = string.Empty;
                if (!shown)
                {
                    NoPicture(i);
                    continue;
                }

                ShopBarterItem candidate = state.Barter[item];
                // With no purse, every item counts as zero carried.
                int carried = _shop.Purse?.Count(candidate.Item) ?? 0;
                int giving = _shop.ChosenOf(candidate.Item);
                // A new item can only be added while the running total has not covered the price.
                bool more = !_shop.Waiting && giving < carried && picked < owed;
                UiKit.Say(_rows[i], more || giving > 0
                    ? Name(candidate.Item)
                    : UiKit.Tint(Name(candidate.Item), UiKit.Aside));
                _rows[i].interactable = more;
                Picture(i, candidate.Item, more || giving > 0);
                _more[i].interactable = more;
                // Taking one back stays open whenever any are chosen, even once the total covers
                // the price.
                _less[i].interactable = !_shop.Waiting && giving > 0;
                _details[i].text = "counts for " + ShopClient.Points(candidate.Points)
                    + "\n" + UiKit.Tint("you carry " + carried.ToString(CultureInfo.InvariantCulture),
                        carried > 0 ? UiKit.Aside : UiKit.Lost)
                    + (giving > 0 ? "  ·  " + UiKit.Tint("giving " + giving.ToString(CultureInfo.InvariantCulture), UiKit.Heading) : string.Empty);
            }
            _previous!.gameObject.SetActive(_page > 0);
            _next!.gameObject.SetActive(_page < pages - 1);

            string wrong = _shop.WhyNotPay();
            _pay!.interactable = wrong.Length == 0 && !_shop.Waiting;
            // The points total is only shown on the button when the payment can go through.
            UiKit.Say(_pay, wrong.Length == 0 ? UiKit.Tint("Pay " + ShopClient.Points(picked), UiKit.Heading) : "Pay");
            string message = _shop.Waiting ? UiKit.Tint("…", UiKit.Aside)
                : wrong.Length > 0 ? UiKit.Tint(wrong, picked > owed ? UiKit.Lost : UiKit.Aside)
                : Paid(state);
            _message!.text = message;
        }

        /// <summary>
        /// What the total being built pays: exactly, with a surplus kept as credit, or with part of the
        /// surplus kept by the merchant because credit here stops at the shop's limit.
        /// </summary>
        private string Paid(ShopState state)
        {
            // Over returns the surplus above the price and splits it into what goes to credit and
            // what the merchant keeps.
            long over = _shop.Over(out long inCredit, out long lost);
            if (over <= 0)
            {
                return UiKit.Tint("That pays it exactly.", UiKit.Done);
            }
            // Surplus with nothing lost means all of it went to credit.
            if (lost <= 0)
            {
                return UiKit.Tint("That pays it; " + ShopClient.Points(over) + " over goes to your credit here.", UiKit.Done);
            }
            // A negative credit limit is shown as zero.
            string limit = ShopClient.Points(Math.Max(0L, state.CreditLimit));
            if (inCredit <= 0)
            {
                return UiKit.Tint("That pays it, but the merchant keeps the " + ShopClient.Points(lost) + " over: your credit here stops at " + limit + ".", UiKit.Lost);
            }
            return UiKit.Tint("That pays it; " + ShopClient.Points(inCredit) + " goes to your credit here and the merchant keeps " + ShopClient.Points(lost) + " (credit here stops at " + limit + ").", UiKit.Lost);
        }

        private void DrawTrade(int row, ShopTradeView trade)
        {
            bool afford = _shop.CanAfford(trade.Gives, 1);
            bool doable = trade.Enabled && afford && !_shop.Waiting;
            UiKit.Say(_rows[row], doable ? trade.Title : UiKit.Tint(trade.Title, UiKit.Aside));
            _rows[row].interactable = doable;
            Picture(row, TradePicture(trade), doable);
            StringBuilder text = new StringBuilder();
            text.Append(_shop.Describe(trade.Gives)).Append("  →  ").Append(_shop.Describe(trade.Gets));
            var bits = new List<string>();
            if (trade.Description.Length > 0)
            {
                bits.Add(trade.Description);
            }
            if (trade.LimitLeft >= 0)
            {
                bits.Add(trade.LimitLeft.ToString(CultureInfo.InvariantCulture) + " more for now");
            }
            if (!trade.Enabled)
            {
                bits.Add(trade.Reason);
            }
            else if (!afford)
            {
                bits.Add("you do not have what it takes");
            }
            if (bits.Count > 0)
            {
                text.Append('\n').Append(UiKit.Tint(string.Join(" · ", bits), trade.Enabled && afford ? UiKit.Aside : UiKit.Lost));
            }
            _details[row].text = text.ToString();
        }

        /// <summary>One, ten, all: the three ways a sale is counted. Shown only on the Sell tab.</summary>
        private void Quantities(bool selling)
        {
            (Button button, int count, string caption)[] offers =
            {
                (_qtyOne!, 1, "×1"),
                (_qtyTen!, 10, "×10"),
                (_qtyAll!, 0, "All"),
            };
            foreach ((Button button, int count, string caption) in offers)
            {
                if (button == null)
                {
                    continue;
                }
                if (button.gameObject.activeSelf != selling)
                {
                    button.gameObject.SetActive(selling);
                }
                if (selling)
                {
                    UiKit.Say(button, _sellQty == count ? UiKit.Tint(caption, UiKit.Heading) : caption);
                }
            }
        }

        /// <summary>
        /// What this shop would buy that the client carries. Sorted by name so the rows do not change
        /// between opens.
        /// </summary>
        private List<ShopSellOffer> Held(ShopState state)
        {
            var held = new List<ShopSellOffer>();
            IPurse? purse = _shop.Purse;
            if (state.Sell == null || purse == null)
            {
                return held;
            }
            foreach (ShopSellOffer offer in state.Sell.Offers)
            {
                // Only offers for items actually carried become rows.
                if (purse.Count(offer.ItemId) > 0)
                {
                    held.Add(offer);
                }
            }
            // Sorted by display name, ignoring case, so rows keep their places between opens.
            held.Sort((a, b) => string.Compare(Name(a.ItemId), Name(b.ItemId), StringComparison.OrdinalIgnoreCase));
            return held;
        }

        /// <summary>The number of an item the current quantity offers: for "all", the held stack up to the
        /// shop's remaining want and at most 999; else the chosen amount, capped by what is held.</summary>
        private int Quantity(ShopSellOffer offer)
        {
            int held = _shop.Purse?.Count(offer.ItemId) ?? 0;
            // The "all" amount is capped three ways: by what is held, by what the shop still takes
            // today (offer.Left), and by 999 in any case.
            int most = Math.Min(Math.Min(held, offer.Left), 999);
            // Worked example: with 25 held and offer.Left 7, "all" gives min(25, 7, 999) = 7, and
            // ×10 gives min(10, 25) = 10. With 4 held, ×10 gives 4. The result is never below 1,
            // even with nothing held or nothing left today, so the quote and WhyNotSell always see
            // a count of at least one.
            return _sellQty == 0 ? Math.Max(1, most) : Math.Max(1, Math.Min(_sellQty, Math.Max(1, held)));
        }

        private void DrawSale(int row, ShopSellOffer offer)
        {
            int held = _shop.Purse?.Count(offer.ItemId) ?? 0;
            int count = Quantity(offer);
            string wrong = _shop.WhyNotSell(offer.ItemId, count);
            bool doable = wrong.Length == 0 && !_shop.Waiting;

            string item = Name(offer.ItemId) + "  " + UiKit.Tint("×" + held.ToString(CultureInfo.InvariantCulture), UiKit.Aside);
            UiKit.Say(_rows[row], doable ? item : UiKit.Tint(Name(offer.ItemId), UiKit.Aside));
            _rows[row].interactable = doable;
            Picture(row, offer.ItemId, doable);

            StringBuilder text = new StringBuilder();
            text.Append("Sell ").Append(count.ToString(CultureInfo.InvariantCulture)).Append(" for ")
                .Append(_shop.DescribeSale(_shop.Quote(offer.ItemId, count), offer.ItemId));
            var bits = new List<string>();
            bits.Add(offer.Left.ToString(CultureInfo.InvariantCulture) + " more today");
            if (offer.Sold > 0)
            {
                bits.Add("you sold " + offer.Sold.ToString(CultureInfo.InvariantCulture) + " today");
            }
            if (wrong.Length > 0)
            {
                bits.Add(wrong);
            }
            text.Append('\n').Append(UiKit.Tint(string.Join(" · ", bits), wrong.Length == 0 ? UiKit.Aside : UiKit.Lost));
            _details[row].text = text.ToString();
        }

        /// <summary>
        /// The Sell tab's heading: why the shop may refuse, how much more it may pay today and what it has
        /// left, and how items not given by ALIVE are priced.
        /// </summary>
        private string SellTerms(ShopState state, int held)
        {
            ShopSellView sell = state.Sell!;
            var lines = new List<string>();
            if (sell.Refusal.Length > 0)
            {
                lines.Add(UiKit.Tint(sell.Refusal, UiKit.Lost));
            }
            lines.Add("You may be paid " + _shop.DescribeSale(sell.CapLeft) + " more today · they have " + _shop.DescribeSale(sell.BudgetLeft));
            // ProvenanceBps is in basis points, where 10000 means full price. For example, 7550 /
            // 100 shows 75%, since integer division drops the fraction.
            if (sell.ProvenanceBps < 10000)
            {
                lines.Add(UiKit.Tint("Items ALIVE did not give you fetch " + (sell.ProvenanceBps / 100).ToString(CultureInfo.InvariantCulture) + "%.", UiKit.Aside));
            }
            else if (held == 0)
            {
                lines.Add(UiKit.Tint("You carry nothing they buy.", UiKit.Aside));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The greeting's tab: what the visit offers, with the tabs hidden beneath it. Nothing is sold in
        /// it; a choice opens the tab it names.
        /// </summary>
        private void Welcome(ShopState state)
        {
            _choices.Clear();
            var offers = new List<(string Label, string Detail)>();
            if (state.Lines.Count > 0)
            {
                _choices.Add(BuyTab);
                offers.Add(("Buy", Count(state.Lines.Count, "thing") + " for sale"));
            }
            if (state.Trades.Count > 0)
            {
                _choices.Add(TradeTab);
                offers.Add(("Trade", Count(state.Trades.Count, "trade") + " on offer"));
            }
            if (state.Sell != null)
            {
                _choices.Add(SellTab);
                int held = Held(state).Count;
                offers.Add(("Sell", held == 0 ? "They buy goods; you carry nothing they want just now"
                    : "They would buy " + Count(held, "kind") + " of what you carry"));
            }
            // Every row's picture is cleared, because greeting rows name tabs, not items.
            for (int i = 0; i < Rows; i++)
            {
                bool shown = i < offers.Count;
                NoPicture(i);
                _rows[i].gameObject.SetActive(shown);
                _details[i].text = shown ? UiKit.Tint(offers[i].Detail, UiKit.Aside) : string.Empty;
                if (shown)
                {
                    UiKit.Say(_rows[i], offers[i].Label);
                    // Greeting choices are greyed while a request is waiting.
                    _rows[i].interactable = !_shop.Waiting;
                }
            }
            UiKit.Say(_buyTab!, "Buy");
            UiKit.Say(_tradeTab!, "Trade");
            UiKit.Say(_sellTab!, "Sell");
            _buyTab!.gameObject.SetActive(state.Lines.Count > 0);
            _tradeTab!.gameObject.SetActive(state.Trades.Count > 0);
            _sellTab!.gameObject.SetActive(state.Sell != null);
            Quantities(false);
            _previous!.gameObject.SetActive(false);
            _next!.gameObject.SetActive(false);
            string message = _shop.Waiting ? "…" : _shop.Message;
            // An empty message is replaced by the greeting prompt.
            _message!.text = message.Length == 0
                ? UiKit.Tint("What would you like to do?", UiKit.Aside)
                : UiKit.Tint(message, _shop.LastOk ? UiKit.Done : UiKit.Lost);
        }

        /// <summary>A row's picture: a shop row's item, dimmed when the row is not something the player
        /// could take today. Rows whose picture has not loaded yet get no picture.</summary>
        private void Picture(int row, string itemId, bool bright)
        {
            if (row >= _icons.Count)
            {
                return;
            }
            Image image = _icons[row];
            Sprite? sprite = UiKit.ItemIcon(itemId);
            if (sprite == null)
            {
                NoPicture(row);
                return;
            }
            // Sprite, colour and visibility are each set only on change, since this runs every
            // tick.
            if (image.sprite != sprite)
            {
                image.sprite = sprite;
            }
            // Dimmed pictures keep their colour at 45% opacity.
            Color colour = bright ? Color.white : new Color(1f, 1f, 1f, 0.45f);
            if (image.color != colour)
            {
                image.color = colour;
            }
            if (!image.gameObject.activeSelf)
            {
                image.gameObject.SetActive(true);
            }
        }

        private void NoPicture(int row)
        {
            if (row < _icons.Count && _icons[row].gameObject.activeSelf)
            {
                _icons[row].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// A trade's picture: what it returns if that is an item, else what it takes, else none.
        /// </summary>
        private static string TradePicture(ShopTradeView trade)
        {
            // An item received is preferred. Failing that, the first item given is used.
            // Otherwise the result is an empty id.
            foreach (ShopCost cost in trade.Gets)
            {
                if (cost.Kind == ShopCostKind.Item)
                {
                    return cost.Id;
                }
            }
            foreach (ShopCost cost in trade.Gives)
            {
                if (cost.Kind == ShopCostKind.Item)
                {
                    return cost.Id;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Plural by a plain "s": 1 thing, 0 things, 2 things.
        /// </summary>
        private static string Count(int n, string what)
            => n.ToString(CultureInfo.InvariantCulture) + " " + what + (n == 1 ? string.Empty : "s");

        /// <summary>
        /// The raw id is shown when there is no purse or it gives no name.
        /// </summary>
        private string Name(string itemId) => _shop.Purse?.NameOf(itemId) ?? itemId;

        /// <summary>
        /// The visitor's balances and credit with this shop, and which wallet the payment comes from.
        /// </summary>
        private static string Purse(ShopState state)
        {
            var parts = new List<string>();
            foreach (ShopCost balance in state.Balances)
            {
                parts.Add(balance.Label);
            }
            // Credit is listed only when positive. Its limit is added only when not negative.
            string credit = state.CreditVu > 0
                ? state.CreditVu.ToString(CultureInfo.InvariantCulture) + " credit here"
                    + (state.CreditLimit >= 0 ? " (at most " + state.CreditLimit.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty)
                : string.Empty;
            if (parts.Count == 0)
            {
                // With no balances and no credit the purse line is empty.
                return credit.Length > 0 ? "You have " + credit : string.Empty;
            }
            string where = string.Join(", ", parts) + (credit.Length > 0 ? ", " + credit : string.Empty);
            return state.PayFromBank
                ? "Paying from your bank · it holds " + where
                : "Paying with what you carry" + UiKit.Tint(" · your bank holds " + where, UiKit.Aside);
        }

        /// <summary>
        /// The wallet switch: shown whenever the state has balances, usable unless the bank is off here
        /// or a request is waiting.
        /// </summary>
        private void Bank(ShopState state)
        {
            if (_bank == null)
            {
                return;
            }
            // The wallet switch is shown only when the state lists bank balances.
            bool shown = state.Balances.Count > 0;
            if (_bank.gameObject.activeSelf != shown)
            {
                _bank.gameObject.SetActive(shown);
            }
            if (!shown)
            {
                return;
            }
            _bank.interactable = !state.BankOff && !_shop.Waiting;
            UiKit.Say(_bank, state.BankOff ? UiKit.Tint("Pay from my bank: not here", UiKit.Aside)
                : _shop.PayFromBank ? UiKit.Tint("Pay from my bank: On", UiKit.Heading)
                : "Pay from my bank: Off");
        }
    }
}
