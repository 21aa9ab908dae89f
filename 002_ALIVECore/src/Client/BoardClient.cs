using System;
using System.Collections.Generic;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

// -----------------------------------------------------------------------------
// The Quest Board and its land villagers: a cross-platform state holder.
//
// The plugin supplies the connection (and the backpack a handed-back parcel is
// taken from) and draws the screen. Like the altar, the open request is sent
// and the answer arrives later through Handle, so the screen may be shown in
// its Opening state straight away.
//
// Each land villager owns one land. Where the player stands in no land, or on
// the ocean, they choose one from the offered lands instead.
// -----------------------------------------------------------------------------

public static class BoardLands
{
    /// The lands a spot may lie in.
    private static readonly String[] Names = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };

    /// The land whose parcels no villager of the board offers.
    public const String Ocean = "Ocean";

    /// What the tile shows before the land.
    public const String CarryPrefix = "Jobs from: ";
    /// <summary>
    /// The tile line shown where MustAsk holds, in place of a land name.
    /// </summary>
    public const String AskWords = "Jobs from: choose a land";
    /// <summary>
    /// Every land in Names except Ocean; only these can be sent as a chosen land.
    /// </summary>
    private static readonly String[] Offered = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };

    public static IReadOnlyList<String> Choices => Offered;

    /// <summary>
    /// A null input is never a land. The match is exact and case-sensitive.
    /// </summary>
    public static Boolean IsLand(String land) => land is not null && Array.IndexOf(Names, land) >= 0;

    /// <summary>Where the player must name the land rather than use where they stand: any outside zone, and the ocean itself.</summary>
    public static Boolean MustAsk(String atSpot) => !IsLand(atSpot) || string.Equals(atSpot, Ocean, StringComparison.Ordinal);

    /// <summary>The land as the player sees it.</summary>
    public static String Words(String land)
    {
        // A null land shows as empty; an unknown one shows as it stands.
        if (land is null)
            return string.Empty;

        return land switch
        {
            "BlackForest" => "Black Forest",
            "Mountain" => "Mountains",
            "AshLands" => "Ashlands",
            "DeepNorth" => "Deep North",
            _ => land
        };
    }

    /// <summary>The line shown for where the player stands: its land, or a prompt to choose one.</summary>
    public static String CarryLine(String atSpot) => MustAsk(atSpot) ? AskWords : CarryPrefix + Words(atSpot);

    /// <summary>The land sent with a request: the chosen one where the player must ask and it is offered, otherwise empty.</summary>
    public static String ForRequest(String atSpot, String chosen)
    {
        // Standing in Meadows and choosing Swamp sends empty, so the land stood in is used. At sea
        // choosing Swamp sends Swamp, and choosing Ocean sends empty.
        return MustAsk(atSpot) && chosen is not null && Array.IndexOf(Offered, chosen) >= 0 ? chosen : string.Empty;
    }
}

/// <summary>
/// Like the altar, one request at a time. Every action after Open needs a state and is dropped
/// while waiting.
/// </summary>
public sealed class BoardClient
{
    /// <summary>How long an answer is waited for, on the clock the plugin hands Tick.</summary>
    public const Int64 AnswerTimeoutMs = 10_000;

    /// <summary>How long the wait lasts once the server has asked for payment.</summary>
    public const Int64 PayingTimeoutMs = 30_000;

    /// <summary>What the player is asked before giving a job up.</summary>
    public const String GiveUpQuestion = "Give up this job? What you have done for it is lost.";

    /// <summary>
    /// A zero return means the message did not go out; the caller then takes back Waiting.
    /// </summary>
    private readonly Func<IWireMessage, Boolean, UInt32> _send;
    /// <summary>
    /// The object the last Open asked for, or zero for none. An unasked villager answer replaces
    /// it.
    /// </summary>
    private UInt32 _asked;

    /// <summary>Set once the server has asked for payment for the request that is waiting.</summary>
    private Boolean _payingNow;

    /// <summary>When the wait started, or -1 until the next Tick starts it.</summary>
    private Int64 _askedAt = -1;

    public BoardClient(Func<IWireMessage, Boolean, UInt32> send)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
    }

    /// <summary>The backpack a handed-back parcel is taken from. Null until the plugin sets it.</summary>
    public IPurse Pack { get; set; }

    /// <summary>Where a message is said when there is no screen to show it.</summary>
    public Action<String> Say { get; set; }

    /// <summary>The last state the server sent. Null until it has answered.</summary>
    public BoardState State { get; private set; }

    /// <summary>True once the board has answered.</summary>
    public Boolean IsOpen => State is not null;

    /// <summary>True while a request of this screen's own is unanswered.</summary>
    public Boolean Waiting { get; private set; }

    /// <summary>What the player is told about the last request.</summary>
    public String Message { get; private set; } = string.Empty;

    /// <summary>True once the board has answered with a refusal.</summary>
    public Boolean Refused { get; private set; }

    /// <summary>
    /// Asks what this board or villager offers. Returns true only when the
    /// request went out; the answer lands in `State` through Handle.
    /// </summary>
    public Boolean Open(UInt32 objectId)
    {
        // Zero is never sent, and returns false with nothing changed.
        if (objectId == 0)
            return false;

        _asked = objectId;
        Message = string.Empty;
        Refused = false;
        Waiting = true;
        // The start is left unstamped because Open has no clock; the next Tick stamps it.
        _askedAt = -1;
        _payingNow = false;

        BoardOpenRequest request = new() { ObjectId = objectId };
        if (_send(request, false) == 0)
        {
            Waiting = false;
            return false;
        }

        return true;
    }

    /// <summary>Takes one of the listed jobs.</summary>
    public void Take(String questId)
    {
        BoardState state = State;
        // A null or empty quest id is dropped without a message.
        if (state is null || Waiting || String.IsNullOrEmpty(questId))
            return;

        Send(new BoardTakeRequest
        {
            ObjectId = state.ObjectId,
            QuestId = questId
        }, "Taking the notice…");
    }

    /// <summary>Collects one listed turn-in.</summary>
    public void Collect(UInt64 instanceId)
    {
        BoardState state = State;
        if (state is null || Waiting || instanceId == 0)
            return;

        Send(new BoardCollectRequest
        {
            ObjectId = state.ObjectId,
            InstanceId = instanceId
        }, "Handing it in…");
    }

    /// <summary>Hands one listed job in.</summary>
    public void HandIn(UInt64 instanceId)
    {
        BoardState state = State;
        if (state is null || Waiting || instanceId == 0)
            return;

        Send(new BoardHandInRequest
        {
            ObjectId = state.ObjectId,
            InstanceId = instanceId
        }, "Handing it in…");
    }

    /// <summary>Asks for a new parcel.</summary>
    public void NewParcel(UInt64 instanceId)
    {
        BoardState state = State;
        if (state is null || Waiting || instanceId == 0)
            return;

        Send(new BoardParcelRequest
        {
            ObjectId = state.ObjectId,
            InstanceId = instanceId
        }, "Asking for a new parcel…");
    }

    /// <summary>Whether the screen offers giving a job up.</summary>
    public Boolean CanGiveUp { get; set; }

    /// <summary>Gives one job up for good; what has been done on it is lost.</summary>
    public void GiveUp(UInt64 instanceId)
    {
        BoardState state = State;
        // CanGiveUp defaults to false, so giving up is blocked until the plugin sets it.
        if (!CanGiveUp || state is null || Waiting || instanceId == 0)
            return;

        Send(new JobGiveUpRequest
        {
            ObjectId = state.ObjectId,
            InstanceId = instanceId
        }, "Giving it up…");
    }

    /// <summary>
    /// Out of range or with no state, this gives empty, so a screen may index past the list.
    /// </summary>
    public String GivenAt(Int32 index)
    {
        BoardState state = State;
        return state is not null && index >= 0 && index < state.Given.Count ? state.Given[index] : string.Empty;
    }

    public String ParcelAt(Int32 index)
    {
        BoardState state = State;
        return state is not null && index >= 0 && index < state.Parcels.Count ? state.Parcels[index] : string.Empty;
    }

    public String HandInAt(Int32 index)
    {
        BoardState state = State;
        return state is not null && index >= 0 && index < state.HandIns.Count ? state.HandIns[index] : string.Empty;
    }

    /// <summary>Applies an incoming message. Returns without acting on anything else.</summary>
    public void Handle(UInt16 type, ByteString payload)
    {
        // A parcel handed back.
        if (type == 203)
        {
            // Applied whether or not the board is open.
            if (WireMessage.TryParse(payload, JobParcelBack.Read, out JobParcelBack? back, out _, out _))
                GiveBack(back);

            // A handed-back parcel neither ends nor restarts the wait.
            return;
        }

        // A payment request.
        if (type == 73)
        {
            // The server wants payment first; the wait starts again with the
            // longer limit.
            if (Waiting && !_payingNow)
            {
                // Only the first payment request restarts the wait, so repeats cannot stretch it
                // past PayingTimeoutMs.
                _payingNow = true;
                _askedAt = -1;
            }

            return;
        }

        // The board's state.
        if (type != 197)
            return;

        // A state that does not parse is ignored; Tick ends the wait.
        if (!WireMessage.TryParse(payload, BoardState.Read, out BoardState? state, out _, out _))
            return;

        // A villager may speak up without being asked; that answer is taken as
        // the one the screen now shows.
        Boolean unsolicited = state.InReplyToSeq == 0 && BoardState.IsVillager(state.ObjectId);
        // An unasked villager answer passes both checks and replaces whatever board is shown.
        if (State is null && state.ObjectId != _asked && !unsolicited)
            return;

        if (State is not null && state.ObjectId != State.ObjectId && !unsolicited)
            return;

        // _asked follows the villager now shown, so it agrees with State.
        if (unsolicited)
            _asked = state.ObjectId;

        // Any accepted state, unasked ones included, ends a waiting request. A non-empty reason
        // marks it refused.
        State = state;
        Waiting = false;
        Refused = state.WhyNot.Length > 0;
        Message = state.WhyNot;
    }

    /// <summary>
    /// Applies a parcel the board handed back: takes up to its count of the
    /// item out of the backpack and says its words. Returns how many were
    /// removed.
    /// </summary>
    public Int32 GiveBack(JobParcelBack back)
    {
        if (back is null)
            throw new ArgumentNullException(nameof(back));

        IPurse purse = Pack;
        // In these cases nothing is removed and the words are not said either.
        if (purse is null || back.Item.Length == 0 || back.Count <= 0)
            return 0;

        Int32 carried = purse.Count(back.Item);
        // Carrying 3 of a count of 5 removes 3. Carrying none removes nothing, but the words are
        // still said.
        Int32 removed = Math.Min(carried, back.Count);
        String note;
        // A removal the purse refuses is reported as none removed.
        if (removed > 0 && !purse.Remove(back.Item, removed, out note))
            removed = 0;

        if (back.Words.Length > 0)
            Say?.Invoke(back.Words);

        return removed;
    }

    /// <summary>Advances the wait. An unanswered open is dropped and said; an unanswered request keeps the last state and is marked refused.</summary>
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
        // drops a late answer, unless it is an unasked villager one.
        if (State is null)
        { _asked = 0; Say?.Invoke("The server did not answer. Try again."); }
        else
        { Refused = true; Message = "The server did not answer. Try again."; }
    }

    /// <summary>A refusal, for a request of this screen's.</summary>
    public void HandleError(ErrorReply error)
    {
        if (error is null)
            throw new ArgumentNullException(nameof(error));

        Waiting = false;
        Refused = true;
        Message = error.Detail.Length > 0 ? error.Detail : AdminClient.Explain(error.Code);
    }

    /// <summary>The board closed. The next one starts from nothing.</summary>
    public void Close()
    {
        // Clearing _asked makes an answer still in flight fail the match, though an unasked
        // villager answer still opens.
        _asked = 0;
        Clear();
    }

    /// <summary>Drops everything, so a disconnect leaves no screen open and no stale answer behind.</summary>
    public void Clear()
    {
        // The timer fields are left alone: Tick resets _askedAt once Waiting is false, and every
        // request resets _payingNow.
        State = null;
        Waiting = false;
        Refused = false;
        Message = string.Empty;
    }

    private void Send(IWireMessage message, String saying)
    {
        // Everything is set before sending, so a failed send only has to take back Waiting and
        // change the message.
        Waiting = true;
        _askedAt = -1;
        _payingNow = false;
        Refused = false;
        Message = saying;

        if (_send(message, true) == 0)
        {
            Waiting = false;
            Message = "The connection dropped, so that was not sent.";
        }
    }
}
