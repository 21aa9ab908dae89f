/*
 * Takes reward offers and mail list replies from the server through Handle, tries to put each
 * offered reward into the inventory, and answers the server with a GrantAck status. The statuses
 * used are 1 for added, 2 for no room, 3 for no inventory or a failed add, and 4 for an id already
 * recorded. Each mail list reply replaces the mail rows and counts. Offers and notices set
 * MailStale so the caller knows to call RefreshMail. Player messages go through _tell, whose last
 * argument is true only for a successful receipt.
 */
using System.Globalization;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

/// <summary>Where a reward goes when the pack is full, and how a player comes to it.</summary>
public sealed class GrantInbox
{
    private readonly Func<IWireMessage, bool, uint> _send;
    private readonly IDeliveredSet _delivered;
    private readonly Action<string, string, string, bool> _tell;
    private readonly List<MailRow> _mail = new();

    public GrantInbox(Func<IWireMessage, bool, uint> send, IDeliveredSet delivered,
        Action<string, string, string, bool> tell)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _delivered = delivered ?? throw new ArgumentNullException(nameof(delivered));
        _tell = tell ?? throw new ArgumentNullException(nameof(tell));
    }

    /// <summary>
    /// Set from outside once an inventory exists; until then every offer is answered with status 3.
    /// </summary>
    public IInventoryPort? Inventory { get; set; }

    public IReadOnlyList<MailRow> Mail => _mail;
    public int MailWaiting { get; private set; }
    public bool MailLoaded { get; private set; }
    public string MailboxAt { get; private set; } = string.Empty;
    public bool MailStale { get; private set; } = true;

    /// <summary>Ask for the mailbox. False when nothing was sent, so a caller knows to try again.</summary>
    public bool RefreshMail()
    {
        // A send result of 0 means nothing went out, so MailStale stays true for another try.
        if (_send(new MailListRequest(), false) == 0) return false;
        MailStale = false;
        return true;
    }

    public void Clear()
    {
        _mail.Clear();
        MailWaiting = 0;
        MailboxAt = string.Empty;
        MailLoaded = false;
        MailStale = true;
    }

    /// <summary>One reliable server reply; anything but a grant offer or the mail list is ignored.</summary>
    public void Handle(ushort type, ByteString payload)
    {
        switch (type)
        {
            case 96:
                if (WireMessage.TryParse(payload, GrantOffer.Read, out var offer, out _, out _))
                {
                    Receive(offer);
                    // Any offer may have moved something into the mailbox, so the list is marked
                    // for a refresh.
                    MailStale = true;
                }
                break;

            case 99:
                if (WireMessage.TryParse(payload, MailList.Read, out var list, out _, out _))
                {
                    _mail.Clear();
                    _mail.AddRange(list.Rows);
                    // Total may be smaller than the rows received; taking the larger value keeps
                    // the waiting count from showing fewer than the list.
                    MailWaiting = Math.Max(list.Total, list.Rows.Count);
                    MailboxAt = list.MailboxAt;
                    MailLoaded = true;
                }
                break;
        }
    }

    /// <summary>A reward that is waiting, said where the player was standing. True when the notice was ours to show.</summary>
    public bool HandleNotice(Notice notice)
    {
        if (notice is null || notice.MessageKey != "alive.mail.waiting") return false;
        // A missing count reads "Some rewards are waiting"; the count "1" reads "A reward is
        // waiting".
        var count = notice.Params.Count > 0 ? notice.Params[0] : "Some";
        var from = notice.Params.Count > 1 ? notice.Params[1] : string.Empty;
        var says = count == "1" ? "A reward is" : count + " rewards are";
        MailStale = true;
        _tell("Mail", says + " waiting for you", from.Length > 0 ? "Collect from " + from + "." : "Collect from the mailkeeper.", false);
        return true;
    }

    private void Receive(GrantOffer offer)
    {
        // Checked first, so a repeated offer is answered without touching the inventory.
        if (_delivered.Contains(offer.GrantId)) { Ack(offer, 4, "already delivered here"); return; }

        var inventory = Inventory;
        if (inventory is null) { Ack(offer, 3, "no inventory yet"); return; }

        // Worked out before the fit check, because all three player messages below use it.
        var what = Describe(inventory, offer.Items);
        if (!inventory.Fits(offer.Items))
        {
            // Ask the server to keep it for the player, so nothing is lost.
            Ack(offer, 2, "no room");
            _tell("No room", offer.Label.Length > 0 ? offer.Label : what,
                what + (offer.MailboxAt.Length > 0 ? " — " + offer.MailboxAt + " is keeping it for you." : " is waiting for you."), false);
            return;
        }

        // Add can still fail after Fits said yes; its failure text goes to the server as the ack
        // detail.
        if (!inventory.Add(offer.Items, out var failure))
        {
            Ack(offer, 3, failure);
            _tell("Not delivered", offer.Label.Length > 0 ? offer.Label : what,
                "It is waiting for you" + (offer.MailboxAt.Length > 0 ? " with " + offer.MailboxAt : string.Empty) + ".", false);
            return;
        }

        // The id is recorded before the success ack. If the ack never leaves, a repeated offer is
        // answered 4 instead of adding the items twice.
        _delivered.Add(offer.GrantId);
        Ack(offer, 1, string.Empty);
        _tell("Received", what, offer.Label, true);
    }

    /// <summary>
    /// The send result is not checked; an ack that was not sent is not retried here.
    /// </summary>
    private void Ack(GrantOffer offer, byte status, string detail) =>
        _send(new GrantAck { GrantId = offer.GrantId, Status = status, Detail = detail ?? string.Empty }, false);

    /// <summary>
    /// Gives text such as "2 &lt;name&gt;, 1 &lt;name&gt;", with each name taken from the
    /// inventory.
    /// </summary>
    private static string Describe(IInventoryPort inventory, IReadOnlyList<GrantItemView> items) =>
        string.Join(", ", items.Select(i => i.Qty.ToString(CultureInfo.InvariantCulture) + " " + inventory.NameOf(i.ItemId)));
}
