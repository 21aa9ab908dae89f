using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Economy;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// The client half of a shopkeeper's shop: what the window shows and what the player has
    /// chosen to pay with. The window reads it and nothing else.
    /// </summary>
    public sealed class ShopClient
    {
        public const long AnswerTimeoutMs = 10 * 1000;

        // Once the server asks for a payment, the answer waits on that payment as well, so it
        // gets the longer bound.
        public const long PayingTimeoutMs = 30 * 1000;

        /// <summary>
        /// Compared with ShopCost.Kind. Show parts must be carried like items, and credit parts are
        /// set aside from the points owed.
        /// </summary>
        private const byte KindItem = 1;
        private const byte KindBalance = 2;
        private const byte KindShow = 3;
        private const byte KindCredit = 4;

        /// <summary>
        /// The bool is true only for requests whose answer is awaited under Waiting. A returned 0
        /// is treated as not sent.
        /// </summary>
        private readonly Func<IWireMessage, bool, uint> _send;
        private bool _selling;
        private bool _payingNow;
        private readonly Dictionary<string, int> _chosen = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// The shop the player closed. Show ignores new states for it while nothing is shown, until
        /// Expect clears it.
        /// </summary>
        private string _dismissed = string.Empty;
        private string _paying = string.Empty;
        /// <summary>
        /// -1 means the timeout clock has not started; Tick stamps it on the first tick that sees
        /// Waiting.
        /// </summary>
        private long _askedAtMs = -1L;

        public ShopClient(Func<IWireMessage, bool, uint> send)
        {
            if (send == null) throw new ArgumentNullException(nameof(send));
            _send = send;
        }

        /// <summary>What the player carries, for the window. Optional.</summary>
        public IPurse Purse { get; set; }

        /// <summary>
        /// Open means a state is held. Closing and Clear both drop it.
        /// </summary>
        public bool IsOpen => State != null;

        public ShopState State { get; private set; }

        public string Message { get; private set; } = string.Empty;

        public bool LastOk { get; private set; } = true;

        public bool Waiting { get; private set; }

        /// <summary>
        /// Arms the next ShopState. The window calls this the moment the player speaks to a
        /// shopkeeper, so a shop that was closed can open again when it is asked for.
        /// </summary>
        public void Expect()
        {
            // Clearing this lets a shop closed earlier be shown again.
            _dismissed = string.Empty;
        }

        /// <summary>Whether purchases may be paid from the bank.</summary>
        public bool PayFromBank { get; private set; }

        /// <summary>Sets the choice and tells the server.</summary>
        public void SetPayFromBank(bool on)
        {
            PayFromBank = on;
            _send(new ShopPayPreference { FromBank = on }, false);
        }

        /// <summary>Tells a newly established session which way the player chose.</summary>
        public void SessionReady()
        {
            _send(new ShopPayPreference { FromBank = PayFromBank }, false);
        }

        /// <summary>Set without sending. For restoring a remembered choice once a session exists.</summary>
        public void Remembered(bool on)
        {
            PayFromBank = on;
        }

        /// <summary>One message from the server about shops. Anything else is ignored.</summary>
        public void Handle(ushort type, ByteString payload)
        {
            switch (type)
            {
                case 65:
                    // A payload that fails to parse is dropped. For results this leaves Waiting
                    // set until the timeout releases it.
                    if (WireMessage.TryParse<ShopState>(payload, ShopState.Read, out ShopState state, out _, out _))
                    {
                        Show(state);
                    }
                    break;
                case 67:
                    if (WireMessage.TryParse<ShopResult>(payload, ShopResult.ReadBuy, out ShopResult bought, out _, out _))
                    {
                        Done(bought);
                    }
                    break;
                case 69:
                    if (WireMessage.TryParse<ShopResult>(payload, ShopResult.ReadSell, out ShopResult sold, out _, out _))
                    {
                        Done(sold);
                    }
                    break;
                case 71:
                    if (WireMessage.TryParse<ShopResult>(payload, ShopResult.ReadBarter, out ShopResult bartered, out _, out _))
                    {
                        Done(bartered);
                    }
                    break;
                case 73:
                    // A payment request is acted on only while an answer is awaited and a shop is
                    // open; any other is dropped.
                    if (Waiting && IsOpen
                        && WireMessage.TryParse<PaymentRequest>(payload, PaymentRequest.Read, out PaymentRequest payment, out _, out _))
                    {
                        Say(true, _selling ? "Handing it over…" : "Paying: " + payment.Purpose + "…");
                        // Switching to the paying bound clears the stamp, so the 30 seconds start
                        // fresh on the next Tick. A repeated payment request while already paying
                        // does not restart the clock.
                        if (!_payingNow)
                        {
                            _payingNow = true;
                            _askedAtMs = -1L;
                        }
                    }
                    break;
            }
        }

        /// <summary>Runs the tick. The shop runs this off the one the client already has.</summary>
        public void Tick(long nowMs)
        {
            if (!Waiting)
            {
                _askedAtMs = -1L;
            }
            else if (_askedAtMs < 0L)
            {
                _askedAtMs = nowMs;
            }
            else if (checked(nowMs - _askedAtMs) < (_payingNow ? PayingTimeoutMs : AnswerTimeoutMs))
            {
                // Still waiting.
            }
            else
            {
                // No answer. Without this the window locks for good.
                // Paying runs a payment, so it gets the longer bound.
                _askedAtMs = -1L;
                _payingNow = false;
                Waiting = false;
                Say(false, "The server did not answer. Try again.");
            }
        }

        /// <summary>A refusal from the server. Clears the busy flag, so the window cannot lock.</summary>
        public void HandleError(ErrorReply error)
        {
            if (error == null) throw new ArgumentNullException(nameof(error));

            // The reply is shown, and then the shop is asked for again; Refresh does nothing when
            // no shop is open.
            Waiting = false;
            LastOk = false;
            Message = AdminClient.Explain(error.Code) + " (reference " + error.CorrelationId + ").";
            Refresh();
        }

        /// <summary>True when the player carries every kind and amount of this cost.</summary>
        public bool CanAfford(IReadOnlyList<ShopCost> cost, int times = 1)
        {
            if (cost == null)
            {
                return false;
            }
            else
            {
                IPurse purse = Purse;
                // Totals merges repeated parts first, so parts of 2 and 3 of one item need 5
                // carried, not 3 twice.
                foreach (ShopCost part in Totals(cost))
                {
                    // Checked: an overflowing amount times count throws rather than wrapping.
                    long need = checked(part.Amount * times);

                    // Credit parts have no case, so they never make a cost unaffordable. A null
                    // cost is unaffordable, and an empty one is affordable.
                    switch (part.Kind)
                    {
                        case KindItem:
                        case KindShow:
                            if (purse == null || purse.Count(part.Id) < need)
                            {
                                return false;
                            }
                            break;
                        // A balance is not carried; it is checked against the figures the shop reported.
                        case KindBalance:
                            ShopCost balance = State?.Balances.FirstOrDefault(b =>
                                string.Equals(b.Id, part.Id, StringComparison.Ordinal));
                            // A balance the shop did not report counts as too little.
                            if (balance == null || balance.Amount < need)
                            {
                                return false;
                            }
                            break;
                    }
                }

                return true;
            }
        }

        public void Buy(string entryId)
        {
            ShopState current = State;
            ShopLine line = current?.Lines.FirstOrDefault(l =>
                string.Equals(l.EntryId, entryId, StringComparison.Ordinal));
            // The line is looked up in the current state, so a press meant for an older state
            // finds nothing and is ignored.
            if (current == null || line == null || Waiting)
            {
                // A button pressed across a state switch, or one already waiting.
            }
            else if (!line.Enabled)
            {
                Say(false, line.Reason);
            }
            else if (line.PriceVu > 0L && Owed(line) > 0L)
            {
                _paying = line.EntryId;
                // Each new line starts from an empty choice.
                _chosen.Clear();
                Say(true, "Choose what to give for " + Name(line.ItemId) + ".");
            }
            else if (CanAfford(line.Cost, 1))
            {
                SendBuy(current, line, line.Cost);
            }
            else
            {
                Say(false, "You cannot pay for that: " + Describe(line.Cost) + ".");
            }
        }

        /// <summary>The line whose price is being chosen for, or null when nothing is.</summary>
        public ShopLine Paying
        {
            get
            {
                ShopState current = State;
                if (current == null || _paying.Length == 0)
                {
                    return null;
                }
                else
                {
                    // Found again on each read, so it follows the current state.
                    return current.Lines.FirstOrDefault(l =>
                        string.Equals(l.EntryId, _paying, StringComparison.Ordinal) && l.PriceVu > 0L);
                }
            }
        }

        /// <summary>How many of the item are chosen to pay with.</summary>
        public int ChosenOf(string itemId)
        {
            // A null id is looked up as the empty string.
            return _chosen.TryGetValue(itemId ?? string.Empty, out int chosen) ? chosen : 0;
        }

        /// <summary>The points of everything chosen, as the shop counts them.</summary>
        public long ChosenPoints
        {
            get
            {
                long points = 0L;
                // Only items on the shop's current barter list count. For example, 3 chosen of an
                // item worth 40 add 120.
                foreach (ShopBarterItem item in State?.Barter ?? Array.Empty<ShopBarterItem>())
                {
                    points = checked(points + (ChosenOf(item.Item) * item.Points));
                }

                return points;
            }
        }

        /// <summary>The part of the price a held credit meets.</summary>
        public static long CreditUsed(ShopLine line)
        {
            return line == null
                ? 0L
                : line.Cost.Where(c => c.Kind == KindCredit).Sum(c => c.Amount);
        }

        /// <summary>The price less the part a held credit meets: the part carried items must.</summary>
        public static long Owed(ShopLine line)
        {
            return line == null
                ? 0L
                : Math.Max(0L, checked(line.PriceVu - CreditUsed(line)));
        }

        /// <summary>True when the shop takes this item in barter.</summary>
        private bool OnTheList(string itemId)
        {
            return (State?.Barter ?? Array.Empty<ShopBarterItem>()).Any(b =>
                string.Equals(b.Item, itemId, StringComparison.Ordinal));
        }

        /// <summary>True when what is owed is nothing, or what the player carries could cover it.</summary>
        public bool CanCover(ShopLine line)
        {
            if (line == null)
            {
                return false;
            }
            else
            {
                long owed = Owed(line);
                if (owed <= 0L)
                {
                    return true;
                }
                else
                {
                    IPurse purse = Purse;
                    if (purse == null)
                    {
                        return false;
                    }
                    else
                    {
                        long best = 0L;
                        foreach (ShopBarterItem item in State?.Barter ?? Array.Empty<ShopBarterItem>())
                        {
                            // This sums everything carried that the shop takes and stops as soon
                            // as it reaches what is owed. It is a bound on what could be chosen,
                            // not a choice.
                            best = checked(best + (purse.Count(item.Item) * item.Points));
                            if (best >= owed)
                            {
                                return true;
                            }
                        }

                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Choosing what the price is paid with. Only what is carried, only up to what is carried;
        /// and never more once the price is covered.
        /// </summary>
        public void ChooseMore(string itemId)
        {
            ShopLine line = Paying;
            if (line == null || Waiting || !OnTheList(itemId))
            {
                // Not being paid for, or not something this shop takes.
            }
            else if (ChosenPoints >= Owed(line))
            {
                // The price is covered already.
            }
            else
            {
                int held = Purse?.Count(itemId) ?? 0;
                int chosen = ChosenOf(itemId);
                if (chosen >= held)
                {
                    // Already everything carried.
                }
                else
                {
                    _chosen[itemId] = chosen + 1;
                }
            }
        }

        public void ChooseLess(string itemId)
        {
            int chosen = ChosenOf(itemId);
            if (Paying == null || Waiting || chosen <= 0)
            {
                // Not being paid for, or nothing of it chosen.
            }
            else if (chosen == 1)
            {
                // The key is removed at zero so that _chosen holds only positive counts, which
                // WhyNotPay relies on.
                _chosen.Remove(itemId);
            }
            else
            {
                _chosen[itemId] = chosen - 1;
            }
        }

        public void StopPaying()
        {
            _paying = string.Empty;
            _chosen.Clear();
        }

        /// <summary>Why the price could not be paid as chosen, or the empty string when the choice is right.</summary>
        public string WhyNotPay()
        {
            ShopLine line = Paying;
            ShopState state = State;
            if (line == null || state == null)
            {
                return "Nothing is being paid for.";
            }
            else
            {
                // Carried amounts are checked again here because items may have left the purse
                // since they were chosen. With no purse, nothing counts as carried.
                foreach (KeyValuePair<string, int> chosen in _chosen)
                {
                    if ((Purse?.Count(chosen.Key) ?? 0) < chosen.Value)
                    {
                        return "You no longer carry " + chosen.Value.ToString(CultureInfo.InvariantCulture)
                            + " " + Name(chosen.Key) + ".";
                    }
                }

                long owed = Owed(line);
                switch (BarterMath.Check(owed, BarterList(state), Chosen(state), out long points, out string offending))
                {
                    case BarterFit.Covers:
                        return string.Empty;
                    case BarterFit.Empty:
                        return "Choose what to give: " + Points(owed) + " to pay.";
                    case BarterFit.TooLittle:
                        return Points(points) + " of " + Points(owed) + " chosen.";
                    case BarterFit.TooMuch:
                        return "That is more than the price needs: take out one "
                            + Name(offending) + ".";
                    default:
                        return "Choose again.";
                }
            }
        }

        /// <summary>
        /// How far what is chosen goes over what is owed. Kept is the part the shop's credit
        /// holds, lost the part beyond its limit.
        /// </summary>
        public long Over(out long kept, out long lost)
        {
            kept = 0L;
            lost = 0L;
            ShopState state = State;
            ShopLine line = Paying;
            if (state == null || line == null)
            {
                return 0L;
            }
            else
            {
                long over = Math.Max(0L, checked(ChosenPoints - Owed(line)));
                long limit = state.CreditLimit;
                long have = checked(state.CreditVu - CreditUsed(line));
                // A negative CreditLimit is passed as no limit. Have is the credit held less what
                // this line already draws on.
                BarterMath.CreditAfter(have, over, limit >= 0L ? (long?)limit : null, out lost);
                kept = checked(over - lost);
                return over;
            }
        }

        public void Pay()
        {
            ShopState state = State;
            ShopLine line = Paying;
            if (state == null || line == null || Waiting)
            {
                // Nothing being paid for, or an answer is still awaited.
            }
            else
            {
                string fault = WhyNotPay();
                if (fault.Length > 0)
                {
                    Say(false, fault);
                }
                else
                {
                    // The chosen items are given as items; the credit part of the price is
                    // passed on as it stands.
                    List<ShopCost> give = new List<ShopCost>();
                    // Only items on the shop's current barter list are given; a chosen item no
                    // longer listed is left out.
                    foreach ((string item, long count) in Chosen(state))
                    {
                        give.Add(new ShopCost { Kind = KindItem, Id = item, Amount = count });
                    }

                    give.AddRange(line.Cost.Where(c => c.Kind == KindCredit));

                    // The choice is dropped before sending, so a failed send leaves nothing
                    // chosen.
                    StopPaying();
                    SendBuy(state, line, give);
                }
            }
        }

        /// <summary>The price in points, for what the window shows beside a barter line.</summary>
        public static string DescribeBarter(ShopLine line)
        {
            if (line == null)
            {
                return string.Empty;
            }
            else
            {
                long credit = CreditUsed(line);
                return Points(line.PriceVu)
                    + (credit > 0L ? " (" + credit.ToString(CultureInfo.InvariantCulture) + " from your credit here)" : string.Empty);
            }
        }

        public static string Points(long points)
        {
            // For example, 1234 reads "1,234 barter points"; only exactly 1 takes the singular.
            return points.ToString("N0", CultureInfo.InvariantCulture)
                + (points == 1L ? " barter point" : " barter points");
        }

        private void SendBuy(ShopState state, ShopLine line, IReadOnlyList<ShopCost> quoted)
        {
            Waiting = true;
            // Cleared so the timeout clock starts on the next Tick. Qty is always 1, and the etag
            // is that of the state the player saw.
            _askedAtMs = -1L;
            // The longer bound starts only once the server asks for a payment.
            _payingNow = false;
            _selling = false;
            uint id = _send(new ShopBuyRequest
            {
                ShopId = state.ShopId,
                NpcId = state.NpcId,
                EntryId = line.EntryId,
                Qty = 1,
                Etag = state.Etag,
                Quoted = quoted,
            }, true);
            // A returned id of 0 is treated as not sent, so the wait is released at once.
            if (id == 0u)
            {
                Waiting = false;
                Say(false, "The connection dropped, so that was not sent.");
            }
        }

        /// <summary>What the shop takes in barter, with the points each is worth.</summary>
        private static List<(string, long)> BarterList(ShopState state)
        {
            return state.Barter
                .Select<ShopBarterItem, (string, long)>(b => (b.Item, b.Points))
                .ToList();
        }

        /// <summary>What is chosen to pay with, with how many of each.</summary>
        private List<(string, long)> Chosen(ShopState state)
        {
            return state.Barter
                .Where(b => ChosenOf(b.Item) > 0)
                .Select<ShopBarterItem, (string, long)>(b => (b.Item, ChosenOf(b.Item)))
                .ToList();
        }

        public void Trade(string recipeId)
        {
            ShopState state = State;
            ShopTradeView recipe = state?.Trades.FirstOrDefault(t =>
                string.Equals(t.RecipeId, recipeId, StringComparison.Ordinal));
            if (state == null || recipe == null || Waiting)
            {
                return;
            }
            else if (!recipe.Enabled)
            {
                Say(false, recipe.Reason);
            }
            else if (!CanAfford(recipe.Gives))
            {
                Say(false, "You do not have " + Describe(recipe.Gives) + ".");
            }
            else
            {
                Waiting = true;
                _askedAtMs = -1L;
                _payingNow = false;
                _selling = false;
                uint id = _send(new ShopBarterRequest
                {
                    ShopId = state.ShopId,
                    NpcId = state.NpcId,
                    RecipeId = recipe.RecipeId,
                    Multiplier = 1,
                    Etag = state.Etag,
                    Quoted = recipe.Gives,
                }, true);
                if (id == 0u)
                {
                    Waiting = false;
                    Say(false, "The connection dropped, so that was not sent.");
                }
            }
        }

        /// <summary>The price the shop shows for that many: what the window puts under the count.</summary>
        public long Quote(string itemId, int qty)
        {
            ShopSellView view = State?.Sell;
            ShopSellOffer offer = view?.Offers.FirstOrDefault(o =>
                string.Equals(o.ItemId, itemId, StringComparison.Ordinal));
            // An unknown item or a count of 0 or less is quoted as 0.
            return view == null || offer == null || qty <= 0
                ? 0L
                : SellMath.Value(offer.UnitVu, offer.RateBps, view.Decay, offer.Sold, qty);
        }

        /// <summary>Why the item could not be sold in that number, or the empty string when it can.</summary>
        public string WhyNotSell(string itemId, int qty)
        {
            ShopSellView view = State?.Sell;
            ShopSellOffer offer = view?.Offers.FirstOrDefault(o =>
                string.Equals(o.ItemId, itemId, StringComparison.Ordinal));
            if (view == null || offer == null)
            {
                return "not bought here";
            }
            else if (view.Refusal.Length > 0)
            {
                return view.Refusal;
            }
            else if (qty <= 0)
            {
                return "nothing to sell";
            }
            else if (Purse == null || Purse.Count(itemId) < qty)
            {
                return "you do not have " + qty.ToString(CultureInfo.InvariantCulture);
            }
            else if (offer.Left < qty)
            {
                return offer.Left == 0
                    ? "no more of this today"
                    : "only " + offer.Left.ToString(CultureInfo.InvariantCulture) + " more today";
            }
            else
            {
                long vu = Quote(itemId, qty);
                return vu <= 0L
                    ? "worth nothing in that number"
                    : vu > view.CapLeft
                        ? "over your selling limit for today"
                        : vu > view.BudgetLeft
                            ? "more than they can pay today"
                            : string.Empty;
            }
        }

        /// <summary>That much of the shop's currency, as the server words it.</summary>
        public string DescribeSale(long vu)
        {
            return DescribeSale(vu, string.Empty);
        }

        public string DescribeSale(long vu, string itemId)
        {
            ShopSellView view = State?.Sell;
            ShopSellOffer offer = view?.Offers.FirstOrDefault(o =>
                string.Equals(o.ItemId, itemId, StringComparison.Ordinal));
            // The offer's own unit wins only when it is not empty. The singular is used only at
            // exactly 1.
            string unit = view == null ? string.Empty
                : offer != null && offer.Unit.Length > 0
                    ? vu == 1L ? offer.Unit : offer.Units
                    : vu == 1L ? view.Unit : view.Units;
            return vu.ToString("N0", CultureInfo.InvariantCulture)
                + (unit.Length > 0 ? " " + unit : string.Empty);
        }

        /// <summary>Sells that many of the item at the price quoted now.</summary>
        public void Sell(string itemId, int qty)
        {
            ShopState state = State;
            if (state == null || Waiting)
            {
                return;
            }
            else
            {
                string why = WhyNotSell(itemId, qty);
                if (why.Length > 0)
                {
                    Say(false, "You cannot sell that: " + why + ".");
                    return;
                }
                else
                {
                    Waiting = true;
                    _askedAtMs = -1L;
                    _payingNow = false;
                    // This makes a payment request read as handing items over rather than as
                    // paying.
                    _selling = true;
                    ShopSellRequest request = new ShopSellRequest
                    {
                        ShopId = state.ShopId,
                        NpcId = state.NpcId,
                        ItemId = itemId,
                        Qty = qty,
                        Etag = state.Etag,
                        QuotedVu = Quote(itemId, qty),
                    };
                    if (_send(request, true) == 0u)
                    {
                        Waiting = false;
                        Say(false, "The connection dropped, so that was not sent.");
                    }
                }
            }
        }

        public void Refresh()
        {
            ShopState current = State;
            if (current != null)
            {
                _send(new ShopOpenRequest { NpcId = current.NpcId, ShopId = current.ShopId }, false);
            }
        }

        public void Close()
        {
            ShopState current = State;
            if (current != null)
            {
                // Remembered before Clear, so the closing state is not shown again by a late
                // ShopState.
                _dismissed = current.ShopId;
                _send(new ShopClose { ShopId = current.ShopId }, false);
                Clear();
            }
        }

        public void Clear()
        {
            // _dismissed is kept, and the timeout stamp is reset by the next Tick now that Waiting
            // is false.
            StopPaying();
            State = null;
            Waiting = false;
            Message = string.Empty;
            LastOk = true;
        }

        public string Describe(IReadOnlyList<ShopCost> cost)
        {
            if (cost == null || cost.Count == 0)
            {
                return "nothing";
            }
            else
            {
                List<string> parts = new List<string>();
                foreach (ShopCost part in cost)
                {
                    string amount = part.Amount.ToString(CultureInfo.InvariantCulture);
                    switch (part.Kind)
                    {
                        case KindBalance:
                            parts.Add(part.Label.Length > 0 ? part.Label : amount + " " + part.Id);
                            break;
                        case KindCredit:
                            parts.Add(amount + " credit");
                            break;
                        case KindShow:
                            parts.Add("show " + amount + " " + Name(part.Id));
                            break;
                        default:
                            parts.Add(amount + " " + Name(part.Id));
                            break;
                    }
                }

                return string.Join(" + ", parts);
            }
        }

        private string Name(string itemId)
        {
            return Purse?.NameOf(itemId) ?? itemId;
        }

        /// <summary>
        /// The shop to show. One the player has closed does not open again on its own until
        /// Expect is called.
        /// </summary>
        /// <remarks>
        /// A price being chosen for is dropped when its line is no longer offered.
        /// </remarks>
        private void Show(ShopState state)
        {
            // The closed shop is skipped only while nothing is shown. A state for it that arrives
            // while another shop is open replaces that shop.
            if (State == null
                && _dismissed.Length > 0
                && string.Equals(_dismissed, state.ShopId, StringComparison.Ordinal))
            {
                return;
            }
            else
            {
                // The message is reset only when the shop changes, so a result's text survives a
                // refresh of the same shop.
                if (State == null || !string.Equals(State.ShopId, state.ShopId, StringComparison.Ordinal))
                {
                    Message = string.Empty;
                    LastOk = true;
                }

                State = state;
                // Paying looks the line up again in the new state, so this drops the choice once
                // the line is gone or is no longer priced in points.
                if (_paying.Length > 0 && Paying == null)
                {
                    StopPaying();
                }
            }
        }

        private void Done(ShopResult result)
        {
            // Every result event confirms the command's response arrived, so the window is
            // never left locked behind a reply.
            Waiting = false;

            if (!result.Ok)
            {
                Say(false, result.Text);
                return;
            }

            Say(true, result.Text);
        }

        private void Say(bool ok, string text)
        {
            LastOk = ok;
            Message = text ?? string.Empty;
        }

        /// <summary>
        /// Combines parts of the same kind. Parts are told apart by kind AND id, so different
        /// kinds with the same id are not added into one.
        /// </summary>
        private static IEnumerable<ShopCost> Totals(IReadOnlyList<ShopCost> cost)
        {
            // The key is an anonymous type, so grouping compares Kind and Id by value.
            // Enumerable.Sum over long throws on overflow. For example, item parts of 2 and 3 with
            // the same id become 5, while a balance with that id stays apart.
            return cost.GroupBy(p => new { p.Kind, p.Id }).Select(g => new ShopCost
            {
                Kind = g.Key.Kind,
                Id = g.Key.Id,
                Amount = g.Sum(p => p.Amount),
            });
        }
    }
}
