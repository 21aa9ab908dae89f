using System;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

// -----------------------------------------------------------------------------
// The altar: a cross-platform state holder.
//
// The plugin supplies the connection and draws this screen. It never decides
// whether an offering was accepted, what an achievement is worth, or whether
// the player has done it — it asks, and shows what came back.
//
// `Open` returns true only when the request went out; the answer arrives later
// through Handle and is matched to the altar that was asked for.
// -----------------------------------------------------------------------------

public sealed class AltarClient
{
    /// <summary>How long an answer is waited for, on the clock the plugin hands Tick.</summary>
    public const Int64 AnswerTimeoutMs = 10_000;

    /// <summary>How long the wait lasts once the server has asked for payment.</summary>
    public const Int64 PayingTimeoutMs = 30_000;

    /// <summary>
    /// A zero return from _send means the message did not go out; every caller checks for it and
    /// takes back its Waiting, so Tick never times out a request that was never sent.
    /// </summary>
    private readonly Func<IWireMessage, Boolean, UInt32> _send;

    /// <summary>Where a message is said when there is no screen to show it.</summary>
    public Action<String> Say { get; set; }

    /// <summary>
    /// The placement the last Open asked for, or zero for none. It is only matched while no state
    /// is held; after that, answers are matched against State.PlacementId.
    /// </summary>
    private UInt64 _asked;

    /// <summary>
    /// Set once the server has asked for payment for the request that is
    /// waiting; the wait then uses the longer limit.
    /// </summary>
    private Boolean _payingNow;

    /// <summary>When the wait started, or -1 until the next Tick starts it.</summary>
    private Int64 _askedAt = -1;

    public AltarClient(Func<IWireMessage, Boolean, UInt32> send)
    {
        // A null sender fails here at construction, so no later call has to check _send.
        _send = send ?? throw new ArgumentNullException(nameof(send));
    }

    /// <summary>The last state the server sent. Null until it has answered.</summary>
    public AltarState State { get; private set; }

    /// <summary>True once the server has answered for this altar.</summary>
    public Boolean IsOpen => State is not null;

    /// <summary>True while a request of this window's is unanswered.</summary>
    public Boolean Waiting { get; private set; }

    /// <summary>True once the answer to the last request was a refusal.</summary>
    public Boolean Refused { get; private set; }

    /// <summary>What the player is told about the last request.</summary>
    public String Message { get; private set; } = string.Empty;

    /// <summary>
    /// Asks what this altar holds. Returns true only when the request went out;
    /// the answer lands in `State` through Handle.
    /// </summary>
    public Boolean Open(UInt64 placementId)
    {
        // Zero is never sent. It returns false with nothing changed, since _asked being zero
        // already means nothing was asked.
        if (placementId == 0)
            return false;

        _asked = placementId;
        Message = string.Empty;
        Refused = false;
        Waiting = true;
        // The start is left unstamped because Open has no clock; the next Tick stamps it.
        _askedAt = -1;
        _payingNow = false;

        AltarOpenRequest request = new() { PlacementId = placementId };
        if (_send(request, false) == 0)
        {
            Waiting = false;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Asks the server to make the offering at the open altar. Does nothing while
    /// a request is unanswered or when the server says nothing can be offered.
    /// </summary>
    public void Offer()
    {
        AltarState state = State;
        // Only one request at a time: a second tap while waiting is dropped, not queued.
        if (state is null || Waiting || !state.CanOffer)
            return;

        Waiting = true;
        _askedAt = -1;
        _payingNow = false;
        Refused = false;
        Message = "Offering…";

        AltarOfferRequest request = new() { PlacementId = state.PlacementId };
        if (_send(request, true) == 0)
        {
            Waiting = false;
            Message = "The connection dropped, so that was not sent.";
        }
    }

    /// <summary>
    /// Applies an incoming message. Returns without acting on anything else, so
    /// the plugin can offer every message to every subscriber. A payment request
    /// is seen too, so the wait is lengthened.
    /// </summary>
    public void Handle(UInt16 type, ByteString payload)
    {
        // A payment request.
        if (type == 73)
        {
            // The server wants payment first; the wait starts again with the
            // longer limit.
            if (Waiting && !_payingNow)
            {
                // Only the first payment request restarts the wait. Later ones keep the running
                // clock, so repeats cannot stretch it past PayingTimeoutMs.
                _payingNow = true;
                _askedAt = -1;
            }

            // A payload that does not parse still lengthens the wait above; only the prompt is
            // skipped.
            if (IsOpen && WireMessage.TryParse(payload, PaymentRequest.Read, out PaymentRequest? request,
                   out _, out _))
                Message = "Placing your offering…";

            return;
        }

        // The altar's state.
        if (type != 193)
            return;

        // A state that does not parse is ignored and the wait goes on, so Tick ends it.
        if (!WireMessage.TryParse(payload, AltarState.Read, out AltarState? state, out _, out _))
            return;

        // An answer for a different altar, or one nobody asked for. What the
        // server sends is the full picture; acting on another altar's would
        // disable the wrong button and offer to an id the server then refuses.
        if (State is null && state.PlacementId != _asked)
            return;

        if (State is not null && state.PlacementId != State.PlacementId)
            return;

        // Any accepted state ends the wait and clears the refusal. The message becomes the
        // server's reason, which may be empty.
        State = state;
        Waiting = false;
        Refused = false;
        Message = state.WhyNot;
    }

    /// <summary>Advances the wait. An unanswered open is dropped and said; an unanswered offer keeps the last state and is marked refused.</summary>
    public void Tick(Int64 nowMs)
    {
        if (!Waiting)
        { _askedAt = -1; return; }

        // The first Tick after a request only stamps the start. Stamped at 1000, the wait ends at
        // the first Tick at or after 11000, or 31000 once paying.
        if (_askedAt < 0)
        { _askedAt = nowMs; return; }

        if (nowMs - _askedAt < (_payingNow ? PayingTimeoutMs : AnswerTimeoutMs))
            return;

        _askedAt = -1;
        _payingNow = false;
        Waiting = false;
        // With nothing open there is no message to show, so it goes through Say. Clearing _asked
        // makes a late answer fail the match and be dropped.
        if (State is null)
        { _asked = 0; Say?.Invoke("The server did not answer. Try again."); }
        else
        { Refused = true; Message = "The server did not answer. Try again."; }
    }

    /// <summary>A refusal, for a request of this window.</summary>
    public void HandleError(ErrorReply error)
    {
        if (error is null)
            throw new ArgumentNullException(nameof(error));

        Waiting = false;
        Refused = true;
        Message = error.Detail.Length > 0 ? error.Detail : AdminClient.Explain(error.Code);
    }

    /// <summary>The screen closed. The next altar starts from nothing.</summary>
    public void Close()
    {
        // Clearing _asked makes an answer still in flight fail the match, so it cannot reopen the
        // screen.
        _asked = 0;
        Clear();
    }

    /// <summary>Drops everything, so a disconnect leaves no screen open and no stale answer behind.</summary>
    public void Clear()
    {
        // The timer fields are left alone: Tick resets _askedAt once Waiting is false, and every
        // new request resets _payingNow.
        State = null;
        Waiting = false;
        Refused = false;
        Message = string.Empty;
    }
}
