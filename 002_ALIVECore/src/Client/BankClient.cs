using System;
using System.Linq;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

// -----------------------------------------------------------------------------
// The coin bank: a cross-platform state holder.
//
// The plugin supplies the connection, this player's purse and its own drawing;
// this class owns the open/wait/reply state. The server decides what is stored
// and what moves; the client only asks and shows the answer. A counter the
// player has closed is remembered, so an answer from it that arrives late does
// not reopen the screen.
// -----------------------------------------------------------------------------

public sealed class BankClient
{
    /// <summary>How long an answer is waited for, on the clock the plugin hands Tick.</summary>
    public const Int64 AnswerTimeoutMs = 10_000;

    /// <summary>How long the wait lasts once the server has asked for payment.</summary>
    public const Int64 PayingTimeoutMs = 30_000;

    /// <summary>
    /// A zero return means the message did not go out; Send then takes back Waiting.
    /// </summary>
    private readonly Func<IWireMessage, Boolean, UInt32> _send;

    /// <summary>The backpack, for counting what a deposit can take. Null until the plugin sets it.</summary>
    public IPurse Purse { get; set; }

    /// <summary>The counter as the server says it stands. Null until it has answered this visit.</summary>
    public BankState State { get; private set; }

    /// <summary>True once it has opened.</summary>
    public Boolean IsOpen => State is not null;

    /// <summary>True while a request of this counter's is unanswered.</summary>
    public Boolean Waiting { get; private set; }

    /// <summary>What the player is told about the last request.</summary>
    public String Message { get; private set; } = string.Empty;

    /// <summary>Whether the last message reported success. True until something said otherwise.</summary>
    public Boolean LastOk { get; private set; } = true;

    /// <summary>The counter the player last closed, so a late answer from it does not reopen the screen.</summary>
    private String _dismissed = string.Empty;

    /// <summary>Set when a payment request is what came back rather than an answer.</summary>
    private Boolean _payingNow;

    /// <summary>When the wait started, or -1 until the next Tick starts it.</summary>
    private Int64 _askedAt = -1;

    public BankClient(Func<IWireMessage, Boolean, UInt32> send)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
    }

    /// <summary>Forgets the closed counter, so its next answer is shown.</summary>
    public void Expect()
    {
        // Call this before opening a counter the player closed; until then its answers are dropped
        // while nothing is open.
        _dismissed = string.Empty;
    }

    /// <summary>Applies an incoming message. Returns without acting on anything else.</summary>
    public void Handle(UInt16 type, ByteString payload)
    {
        // A payment request.
        if (type == 73)
        {
            // The server asks for payment first: the wait starts again with the
            // longer limit, and the player is told what it is for.
            if (Waiting && IsOpen)
            {
                // Only the first payment request restarts the wait, so repeats cannot stretch it
                // past PayingTimeoutMs.
                if (!_payingNow)
                {
                    _payingNow = true;
                    _askedAt = -1;
                }

                // This is said as a success, so LastOk stays true while paying.
                if (WireMessage.TryParse(payload, PaymentRequest.Read, out PaymentRequest? request, out _, out _))
                    Say(true, "Paying: " + request.Purpose + "…");
            }

            return;
        }

        // The bank's state.
        if (type != 75)
            return;

        // A state that does not parse is ignored; Tick ends the wait.
        if (!WireMessage.TryParse(payload, BankState.Read, out BankState? state, out _, out _))
            return;

        // The dismissed counter is only screened while nothing is open; once a counter is shown,
        // every state is taken. An empty _dismissed never matches.
        if (State is null && _dismissed.Length > 0 && string.Equals(_dismissed, state.NpcId, StringComparison.Ordinal))
            return;

        // The new state replaces the old one whole, and LastOk follows its Ok flag.
        State = state;
        Waiting = false;
        Say(state.Ok, state.Text);
    }

    /// <summary>Advances the wait. A request that lost its answer is said so, so the player is never left waiting.</summary>
    public void Tick(Int64 nowMs)
    {
        if (!Waiting)
        { _askedAt = -1; return; }

        if (_askedAt < 0)
        { _askedAt = nowMs; return; }

        if (nowMs - _askedAt < (_payingNow ? PayingTimeoutMs : AnswerTimeoutMs))
            return;

        _askedAt = -1;
        _payingNow = false;
        Waiting = false;
        // The last state is kept, so the balances stay on screen.
        Say(false, "The server did not answer. Try again.");
    }

    /// <summary>A refusal, for a request of this window, said with its reference.</summary>
    public void HandleError(ErrorReply error)
    {
        if (error is null)
            throw new ArgumentNullException(nameof(error));

        Waiting = false;
        // The reply's correlation id is shown with the explained code, so the player can quote it.
        Say(false, AdminClient.Explain(error.Code) + " (reference " + error.CorrelationId + ").");
    }

    /// <summary>What the backpack holds of this coin.</summary>
    public Int32 InPack(BankAccount account)
    {
        // This is zero with no account, an item-less account, or no purse set yet.
        return account is null || account.Item.Length == 0 ? 0 : (Purse?.Count(account.Item) ?? 0);
    }

    /// <summary>Asks to put up to the amount away, no more than is carried and never more than 9999.</summary>
    public void Deposit(String currencyId, Int64 amount)
    {
        BankAccount account = Account(currencyId);
        if (account is null || Waiting)
            return;

        // Asking 50000 while carrying 12000 sends 9999; carrying 30 sends 30; carrying none sends
        // nothing.
        Int64 take = Math.Min(Math.Min(amount, InPack(account)), 9999);
        if (take < 1)
        { Say(false, "You are not carrying any " + account.Name + "."); return; }

        Send(2, account.CurrencyId, take);
    }

    /// <summary>Asks for up to the amount back, no more than is stored and never more than 9999.</summary>
    public void Withdraw(String currencyId, Int64 amount)
    {
        BankAccount account = Account(currencyId);
        if (account is null || Waiting)
            return;

        // Asking 500 with 120 stored sends 120.
        Int64 take = Math.Min(Math.Min(amount, account.Units), 9999);
        if (take < 1)
        { Say(false, "Your purse holds no " + account.Name + "."); return; }

        Send(3, account.CurrencyId, take);
    }

    /// <summary>The window closed. The counter is remembered, so an answer already in flight from it is dropped when it lands.</summary>
    public void Close()
    {
        // The counter is only remembered when one was open.
        if (State is not null)
            _dismissed = State.NpcId;

        Clear();
    }

    /// <summary>Drops everything, so a disconnect leaves no balance behind.</summary>
    public void Clear()
    {
        // _dismissed survives Clear, so a disconnect after Close still drops that counter's late
        // answer.
        State = null;
        Waiting = false;
        Message = string.Empty;
        LastOk = true;
    }

    /// <summary>
    /// This is null with no state or no matching id. Ids are compared ordinally, and the first
    /// match wins.
    /// </summary>
    private BankAccount Account(String currencyId) => State?.Accounts.FirstOrDefault((BankAccount a) => string.Equals(a.CurrencyId, currencyId, StringComparison.Ordinal));

    private void Send(Byte kind, String currencyId, Int64 amount)
    {
        BankState state = State;
        if (state is null)
            return;

        // The wait is set before sending, so a failed send only has to take it back.
        Waiting = true;
        _askedAt = -1;
        _payingNow = false;
        BankRequest request = new()
        {
            NpcId = state.NpcId,
            Kind = kind,
            CurrencyId = currencyId,
            Amount = amount
        };

        if (_send(request, true) == 0)
        {
            Waiting = false;
            Say(false, "The connection dropped, so that was not sent.");
        }
    }

    private void Say(Boolean ok, String text)
    {
        LastOk = ok;
        // A null text becomes empty, so Message is never null.
        Message = text ?? string.Empty;
    }
}
