namespace ALIVE.Core.Protocol.Messages;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A grant's stacks on the wire: the item, the count, and the two cosmetic numbers the
/// item system already defines.
/// </summary>
/// <remarks>
/// A grant names quality and variant explicitly rather than inheriting whatever the client
/// would have rolled.
/// </remarks>
public sealed class GrantItemView
{
    public string ItemId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to one item. Write never sends fewer than one.
    /// </summary>
    public int Qty { get; init; } = 1;

    public byte Quality { get; init; } = 1;

    public byte Variant { get; init; }

    internal void Write(WireWriter w)
    {
        w.WriteString(ItemId, 64);
        // A Qty below one goes out as one, so -3 and 0 both become 1. The value is then at least
        // 1, so the checked cast to uint cannot throw.
        w.WriteU32(checked((uint)Math.Max(1, Qty)));
        w.WriteU8(Quality);
        w.WriteU8(Variant);
    }

    internal static GrantItemView Read(WireReader r)
    {
        var itemId = r.ReadString(64);
        var qty = r.ReadU32();
        // Zero is refused as an empty stack, and anything above int.MaxValue (2147483647) is
        // refused because Qty is an int. That leaves the checked cast below unable to throw.
        if (qty == 0 || qty > int.MaxValue)
        {
            throw new WireException(ErrorCode.FieldInvalid, "A granted stack must hold at least one item.");
        }
        // Quality and Variant are read only after the count has passed its check.
        return new GrantItemView { ItemId = itemId, Qty = checked((int)qty), Quality = r.ReadU8(), Variant = r.ReadU8() };
    }
}

/// <summary>
/// A reward, offered for the client to receive: what it is, who it is for, and
/// whether it is this client's to take.
/// </summary>
/// <remarks>
/// <para>
/// A non-empty <see cref="MailboxAt"/> means the grant waits in the mailbox, listed through
/// <see cref="MailListRequest"/>.
/// </para>
/// <code language="aml">
/// type_entry GrantOffer {
///   message_type: 96
///   field GrantId: String
///   field Reason: u8
///   field Label: String
///   field Items: GrantItemView[0..16]
///   field MailboxAt: String
///   field Attempt: u8
/// }
/// type_entry GrantItemView {
///   field ItemId: String
///   field Qty: u32
///   field Quality: u8
///   field Variant: u8
/// }
/// </code>
/// </remarks>
public sealed class GrantOffer : IWireMessage
{
    /// <summary>The most stacks one grant carries.</summary>
    public const int MaxItems = 16;

    /// <summary>
    /// Grant messages: 96 offer, 97 ack, 98 mailbox request, 99 mailbox page.
    /// </summary>
    public ushort MessageType => 96;

    /// <summary>
    /// GrantId is bounded at 36 wherever it travels: here, in GrantAck and in MailRow.
    /// </summary>
    public string GrantId { get; init; } = string.Empty;

    /// <summary>
    /// A raw byte, not checked against any set of reasons on read.
    /// </summary>
    public byte Reason { get; init; }

    public string Label { get; init; } = string.Empty;

    public IReadOnlyList<GrantItemView> Items { get; init; } = Array.Empty<GrantItemView>();

    /// <summary>A non-empty string means the goods wait in the mailbox; empty means the claim hands them over directly.</summary>
    public string MailboxAt { get; init; } = string.Empty;

    /// <summary>Zero for a first offer; the count of earlier offers for this grant.</summary>
    public byte Attempt { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteString(GrantId, 36);
        writer.WriteU8(Reason);
        writer.WriteString(Label, 128);
        // At most MaxItems (16) stacks, each holding at least one item.
        writer.WriteCount(Items.Count, MaxItems);
        foreach (var item in Items)
        {
            item.Write(writer);
        }
        writer.WriteString(MailboxAt, 64);
        // One byte, so it counts up to 255 earlier offers.
        writer.WriteU8(Attempt);
    }

    public static GrantOffer Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var grantId = r.ReadString(36);
        var reason = r.ReadU8();
        var label = r.ReadString(128);
        var count = r.ReadCount(MaxItems);
        // The list capacity comes from a count already bounded by MaxItems.
        var items = new List<GrantItemView>(count);
        for (var i = 0; i < count; i++)
        {
            items.Add(GrantItemView.Read(r));
        }
        var mailboxAt = r.ReadString(64);
        var attempt = r.ReadU8();
        return new GrantOffer { GrantId = grantId, Reason = reason, Label = label, Items = items, MailboxAt = mailboxAt, Attempt = attempt };
    }
}

/// <summary>
/// The client's answer to an offer: what became of the goods, with a status code and detail.
/// </summary>
public sealed class GrantAck : IWireMessage
{
    public ushort MessageType => 97;

    /// <summary>
    /// The statuses GrantInbox sends: 1 delivered, 2 no room (the server keeps it), 3 not
    /// delivered, 4 already delivered before.
    /// </summary>
    public const byte StatusOk = 1;
    public const byte StatusInventoryFull = 2;
    public const byte StatusAlreadyHeld = 4;

    public string GrantId { get; init; } = string.Empty;

    /// <summary>
    /// A raw byte, passed through unchecked in both directions.
    /// </summary>
    public byte Status { get; init; }

    public string Detail { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteString(GrantId, 36);
        writer.WriteU8(Status);
        writer.WriteString(Detail, 128);
    }

    public static GrantAck Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        return new GrantAck { GrantId = r.ReadString(36), Status = r.ReadU8(), Detail = r.ReadString(128) };
    }
}

/// <summary>
/// Ask what is waiting in the character's mailbox. The whole grant travels in the reply.
/// </summary>
public sealed class MailListRequest : IWireMessage
{
    /// <summary>
    /// Has no body: the message type alone is the request.
    /// </summary>
    public ushort MessageType => 98;

    public void Write(WireWriter writer)
    {
        // Nothing is written, but a null writer is still refused, as in every other message.
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
    }

    public static MailListRequest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        // Reads nothing, since Write wrote nothing.
        return new MailListRequest();
    }
}

/// <summary>One waiting grant: its content, whole, and when it was sent.</summary>
/// <remarks>
/// Whole rather than fetched by identifier: fifty rows of a few hundred bytes fit one frame
/// with room to spare.
/// </remarks>
public sealed class MailRow
{
    public string GrantId { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public IReadOnlyList<GrantItemView> Items { get; init; } = Array.Empty<GrantItemView>();

    /// <summary>
    /// Milliseconds since the Unix epoch, carried signed. Expiry uses the same unit.
    /// </summary>
    public long CreatedUnixMs { get; init; }

    public long ExpiresUnixMs { get; init; }

    internal void Write(WireWriter w)
    {
        w.WriteString(GrantId, 36);
        w.WriteString(Label, 128);
        // Shares GrantOffer.MaxItems, so a mailbox row never carries more stacks than an offer
        // can.
        w.WriteCount(Items.Count, GrantOffer.MaxItems);
        foreach (var item in Items)
        {
            item.Write(w);
        }
        w.WriteI64(CreatedUnixMs);
        w.WriteI64(ExpiresUnixMs);
    }

    internal static MailRow Read(WireReader r)
    {
        var grantId = r.ReadString(36);
        var label = r.ReadString(128);
        var count = r.ReadCount(GrantOffer.MaxItems);
        var items = new List<GrantItemView>(count);
        for (var i = 0; i < count; i++)
        {
            items.Add(GrantItemView.Read(r));
        }

        // The timestamps follow the items on the wire, so every item is read first.
        return new MailRow { GrantId = grantId, Label = label, Items = items, CreatedUnixMs = r.ReadI64(), ExpiresUnixMs = r.ReadI64() };
    }
}

/// <summary>
/// One page of the character's mailbox. The empty page is the protocol saying
/// "nothing is waiting".
/// </summary>
public sealed class MailList : IWireMessage
{
    /// <summary>The most rows one page carries.</summary>
    public const int MaxRows = 50;

    /// <summary>
    /// Answers MailListRequest (98).
    /// </summary>
    public ushort MessageType => 99;

    public uint InReplyToSeq { get; init; }

    public string MailboxAt { get; init; } = string.Empty;

    /// <summary>
    /// Carried apart from Rows, so it can count more grants than the 50 a page holds.
    /// </summary>
    public int Total { get; init; }

    public IReadOnlyList<MailRow> Rows { get; init; } = Array.Empty<MailRow>();

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU32(InReplyToSeq);
        writer.WriteString(MailboxAt, 64);
        // A negative Total goes out as 0, so -1 becomes 0, and the checked cast cannot throw.
        writer.WriteU32(checked((uint)Math.Max(0, Total)));
        writer.WriteCount(Rows.Count, MaxRows);
        foreach (var row in Rows)
        {
            row.Write(writer);
        }
    }

    public static MailList Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var inReplyToSeq = r.ReadU32();
        var mailboxAt = r.ReadString(64);
        var total = r.ReadU32();
        // Refused above int.MaxValue so that the checked cast to int in the return cannot throw.
        if (total > int.MaxValue)
        {
            throw new WireException(ErrorCode.FieldInvalid, "That is not a count.");
        }
        // The list capacity comes from a count bounded by MaxRows (50).
        var count = r.ReadCount(MaxRows);
        var rows = new List<MailRow>(count);
        for (var i = 0; i < count; i++)
        {
            rows.Add(MailRow.Read(r));
        }
        return new MailList { InReplyToSeq = inReplyToSeq, MailboxAt = mailboxAt, Total = checked((int)total), Rows = rows };
    }
}
