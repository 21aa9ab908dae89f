namespace ALIVE.Core.Protocol.Messages;

using System;
using System.Collections.Generic;
using System.Linq;

// ================================================================================
// Session control: HEARTBEAT..SESSION_FLAGS (0x0006..0x000A).
// ================================================================================

/// <summary>HEARTBEAT, client→server, 0x0006.</summary>
public sealed class Heartbeat : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.Heartbeat;

    /// <summary>The client's UTC time, for the skew estimate.</summary>
    public ulong ClientUnixMs { get; init; }

    /// <summary>The newest in-order seq the client has applied.</summary>
    public uint LastAckSeq { get; init; }

    /// <inheritdoc />
    public void Write(WireWriter writer)
    {
        // The clock goes first, then the ack seq. Read takes them in the same order inside its
        // initializer.
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU64(ClientUnixMs);
        writer.WriteU32(LastAckSeq);
    }

    /// <summary>Decodes the payload.</summary>
    public static Heartbeat Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new Heartbeat { ClientUnixMs = r.ReadU64(), LastAckSeq = r.ReadU32() };
    }
}

/// <summary>HEARTBEAT_ACK, server→client, 0x0007.</summary>
public sealed class HeartbeatAck : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.HeartbeatAck;

    /// <summary>The server's UTC time, for the skew estimate.</summary>
    public ulong ServerUnixMs { get; init; }

    /// <summary>Current <see cref="SessionState"/>.</summary>
    public byte SessionState { get; init; }

    /// <summary>Unread in-world mails.</summary>
    public ushort MailCount { get; init; }

    /// <inheritdoc />
    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        // Read assigns these in initializer order, which must stay ServerUnixMs, SessionState,
        // MailCount to match this write order.
        writer.WriteU64(ServerUnixMs);
        writer.WriteU8(SessionState);
        writer.WriteU16(MailCount);
    }

    /// <summary>Decodes the payload.</summary>
    public static HeartbeatAck Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new HeartbeatAck
        {
            ServerUnixMs = r.ReadU64(),
            SessionState = r.ReadU8(),
            MailCount = r.ReadU16(),
        };
    }
}

/// <summary>GOODBYE, client→server, 0x0008, and server→client (kick).</summary>
public sealed class Goodbye : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.Goodbye;

    /// <summary>Clean quit / client_quit / kick / server_shutdown.</summary>
    public byte Reason { get; init; }

    /// <summary>Moderation wording for the kicked client. Empty = client substitutes its own generic line.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <inheritdoc />
    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        // Reason goes before Detail. Detail is capped at 128 bytes on both sides.
        writer.WriteU8(Reason);
        writer.WriteString(Detail, 128);
    }

    /// <summary>Decodes the payload.</summary>
    public static Goodbye Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new Goodbye { Reason = r.ReadU8(), Detail = r.ReadString(128) };
    }
}

/// <summary>NOTICE, server→client, 0x0009. Localized by MessageKey.</summary>
public sealed class Notice : IWireMessage
{
    /// <summary>Each parameter's own byte ceiling, clipped at write and read alike.</summary>
    public const int MaxParamBytes = 512;

    public ushort MessageType => (ushort)MessageTypes.Notice;

    /// <summary>I=information, W=warning, E=error.</summary>
    public byte Severity { get; init; }

    /// <summary>Severity 0 is information, 1 a warning and 2 an error.</summary>
    public const byte SeverityError = 2;

    /// <summary>Localization key, e.g. "alive.notice.lease_almost_expired".</summary>
    public string MessageKey { get; init; } = string.Empty;

    /// <summary>String parameters substituted into the localized template.</summary>
    public IReadOnlyList<string> Params { get; init; } = Array.Empty<string>();

    /// <summary>Empty if not tied to a request.</summary>
    public string CorrelationId { get; init; } = string.Empty;

    /// <inheritdoc />
    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU8(Severity);
        writer.WriteString(MessageKey, 64);
        // Each parameter is clipped to MaxParamBytes before it is handed over. This is the same
        // ceiling the reader passes as maxEach, so writer and reader agree on it. At most 16
        // parameters travel.
        WireMessage.WriteStrings(
            writer,
            Params.Select(p => WireText.Clip(p, MaxParamBytes)).ToList(),
            maxCount: 16,
            maxBytes: MaxParamBytes);
        // CorrelationId is capped at 36 bytes here, in ErrorReply and in DenyReply alike.
        writer.WriteString(CorrelationId, 36);
    }

    /// <summary>Decodes the payload.</summary>
    public static Notice Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new Notice
        {
            Severity = r.ReadU8(),
            MessageKey = r.ReadString(64),
            Params = WireMessage.ReadStrings(r, maxCount: 16, maxBytes: MaxParamBytes),
            CorrelationId = r.ReadString(36),
        };
    }
}

/// <summary>SESSION_FLAGS, server→client, 0x000A.</summary>
public sealed class SessionFlags : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.SessionFlags;

    /// <summary>Advisory feature bits only.</summary>
    public uint FeatureFlags { get; init; }

    /// <inheritdoc />
    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU32(FeatureFlags);
    }

    /// <summary>Decodes the payload.</summary>
    public static SessionFlags Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new SessionFlags { FeatureFlags = r.ReadU32() };
    }
}

// ================================================================================
// Replies to refused requests.
// ================================================================================

/// <summary>ERROR_REPLY, server→client, 0x01F0. Code is a stable numeric family key; message is localized client-side by key.</summary>
public sealed class ErrorReply : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.Error;

    /// <summary>Echoes the failed request's header seq.</summary>
    public uint InReplyToSeq { get; init; }

    /// <summary>A stable <see cref="ErrorCode"/>.</summary>
    public ushort Code { get; init; }

    /// <summary>Sub-reason within the family.</summary>
    public ushort Subcode { get; init; }

    /// <summary>Localization key.</summary>
    public string MessageKey { get; init; } = string.Empty;

    /// <summary>String parameters substituted into the localized message.</summary>
    public IReadOnlyList<string> Params { get; init; } = Array.Empty<string>();

    /// <summary>Human-readable detail; never shown to the player as-is.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>Back-off hint for the rate-limited code. Informational; enforcement is server-side.</summary>
    public uint RetryAfterMs { get; init; }

    /// <summary>Ties the error to a request-level trace.</summary>
    public string CorrelationId { get; init; } = string.Empty;

    /// <inheritdoc />
    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU32(InReplyToSeq);
        writer.WriteU16(Code);
        writer.WriteU16(Subcode);
        writer.WriteString(MessageKey, 64);
        // Parameters here have a 128-byte ceiling each, not Notice's MaxParamBytes. Read uses the
        // same 16 and 128.
        WireMessage.WriteStrings(writer, Params, maxCount: 16, maxBytes: 128);
        writer.WriteString(Detail, 512);
        // RetryAfterMs is written even when zero, so the layout is the same for every code.
        writer.WriteU32(RetryAfterMs);
        writer.WriteString(CorrelationId, 36);
    }

    /// <summary>Decodes the payload.</summary>
    public static ErrorReply Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new ErrorReply
        {
            InReplyToSeq = r.ReadU32(),
            Code = r.ReadU16(),
            Subcode = r.ReadU16(),
            MessageKey = r.ReadString(64),
            Params = WireMessage.ReadStrings(r, maxCount: 16, maxBytes: 128),
            Detail = r.ReadString(512),
            RetryAfterMs = r.ReadU32(),
            CorrelationId = r.ReadString(36),
        };
    }
}

/// <summary>DENY_REPLY, server→client, 0x01F1. A request refused for want of a permission.</summary>
public sealed class DenyReply : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.Deny;

    /// <summary>Echoes the refused request's header seq.</summary>
    public uint InReplyToSeq { get; init; }

    /// <summary>A stable <see cref="ErrorCode"/>.</summary>
    public ushort Code { get; init; }

    /// <summary>The permission that was missing.</summary>
    public string Permission { get; init; } = string.Empty;

    /// <summary>Localization key.</summary>
    public string MessageKey { get; init; } = string.Empty;

    /// <summary>Ties the refusal to a request-level trace.</summary>
    public string CorrelationId { get; init; } = string.Empty;

    /// <inheritdoc />
    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        // The field order is seq, code, permission, key, correlation id. There is no subcode,
        // parameter list or retry hint as in ErrorReply.
        writer.WriteU32(InReplyToSeq);
        writer.WriteU16(Code);
        writer.WriteString(Permission, 64);
        writer.WriteString(MessageKey, 64);
        writer.WriteString(CorrelationId, 36);
    }

    /// <summary>Decodes the payload.</summary>
    public static DenyReply Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new DenyReply
        {
            InReplyToSeq = r.ReadU32(),
            Code = r.ReadU16(),
            Permission = r.ReadString(64),
            MessageKey = r.ReadString(64),
            CorrelationId = r.ReadString(36),
        };
    }
}

/// <summary>Which account a part of a shop price or payout draws on.</summary>
public static class ShopCostKind
{
    /// <summary>A catalogue item, by id.</summary>
    public const byte Item = 1;

    /// <summary>A ledger account, by name.</summary>
    public const byte Ledger = 2;

    /// <summary>A hold.</summary>
    public const byte Hold = 3;

    /// <summary>Credit.</summary>
    public const byte Credit = 4;

    /// <summary>Whether the kind is one of the known kinds.</summary>
    public static bool IsKnown(byte kind) => kind is Item or Ledger or Hold or Credit;
}

/// <summary>
/// One leg of a price or a payout. A price is a list of these.
/// <see cref="Kind"/> says which account it draws on; <see cref="Id"/> names the
/// item or the ledger account.
/// </summary>
public sealed class ShopCost : System.IEquatable<ShopCost>
{
    /// <summary>At most this many parts.</summary>
    public const int MaxParts = 16;

    /// <summary>One of <see cref="ShopCostKind"/>.</summary>
    public byte Kind { get; init; } = ShopCostKind.Item;

    /// <summary>The item id, or the ledger account name.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>How much. Never negative.</summary>
    public long Amount { get; init; }

    /// <summary>The label shown for this part.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Label is left out, so two parts that differ only in their label are equal. Id compares
    /// ordinally, so case counts.
    /// </summary>
    public bool Equals(ShopCost? other) =>
        other is not null
        && other.Kind == Kind
        && other.Amount == Amount
        && string.Equals(other.Id, Id, System.StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as ShopCost);

    /// <summary>
    /// The hash skips Label too, which keeps it consistent with Equals. Kind is at most 255, so
    /// Kind * 397 is at most 101,235.
    /// </summary>
    public override int GetHashCode() => unchecked(Kind * 397)
        ^ Amount.GetHashCode() ^ System.StringComparer.Ordinal.GetHashCode(Id);

    /// <summary>Order matters: the same parts in another order are a different price.</summary>
    public static bool Same(
        IReadOnlyList<ShopCost>? a, IReadOnlyList<ShopCost>? b)
    {
        // A null on either side, even on both, counts as different, and so do lists of different
        // length.
        if (a is null || b is null || a.Count != b.Count) { return false; }
        for (var i = 0; i < a.Count; i++) { if (!a[i].Equals(b[i])) { return false; } }
        return true;
    }

    internal void Write(WireWriter w)
    {
        w.WriteU8(Kind);
        // Id and Label are clipped to the same ceilings Read uses, 128 and 64 bytes.
        w.WriteString(WireText.Clip(Id, 128), 128);
        w.WriteI64(Amount);
        w.WriteString(WireText.Clip(Label, 64), 64);
    }

    internal static ShopCost Read(WireReader r)
    {
        var kind = r.ReadU8();
        // A kind outside ShopCostKind fails the read instead of being passed on. A negative amount
        // fails the same way below.
        if (!ShopCostKind.IsKnown(kind))
        {
            throw new WireException(ErrorCode.FieldInvalid, $"Unknown price part kind {kind}.");
        }
        var id = r.ReadString(128);
        var amount = r.ReadI64();
        if (amount < 0) { throw new WireException(ErrorCode.FieldInvalid, "A price part cannot be negative."); }
        return new ShopCost { Kind = kind, Id = id, Amount = amount, Label = r.ReadString(64) };
    }

    internal static void WriteList(WireWriter w, IReadOnlyList<ShopCost> parts)
    {
        // A price has at most MaxParts (16) parts. ReadList applies the same bound, so the list
        // capacity there stays small.
        w.WriteCount(parts.Count, MaxParts);
        foreach (var part in parts) { part.Write(w); }
    }

    internal static List<ShopCost> ReadList(WireReader r)
    {
        var count = r.ReadCount(MaxParts);
        var parts = new List<ShopCost>(count);
        for (var i = 0; i < count; i++) { parts.Add(Read(r)); }
        return parts;
    }
}

/// <summary>
/// One item a maker will take in part of a price, and the points it counts for.
/// </summary>
public sealed class ShopBarterItem
{
    /// <summary>A catalogue item id.</summary>
    public string Item { get; init; } = string.Empty;

    /// <summary>Points one is worth. At least one.</summary>
    public long Points { get; init; }

    internal void Write(WireWriter w)
    {
        w.WriteString(WireText.Clip(Item, 128), 128);
        w.WriteI64(Points);
    }

    internal static ShopBarterItem Read(WireReader r)
    {
        var item = r.ReadString(128);
        var points = r.ReadI64();
        // Zero or negative points fail the read, so every barter item read counts for at least one
        // point.
        if (points <= 0) { throw new WireException(ErrorCode.FieldInvalid, "A barter item must count for at least one point."); }
        return new ShopBarterItem { Item = item, Points = points };
    }
}

/// <summary>One line on a shop's list, with its price already worked out by the server.</summary>
public sealed class ShopLine
{
    public string EntryId { get; init; } = string.Empty;   // the entry, for purchase
    public string ItemId { get; init; } = string.Empty;    // catalogue item
    public int Count { get; init; } = 1;
    public bool Featured { get; init; }
    public byte Quality { get; init; } = 1;    // 1 = default
    public IReadOnlyList<ShopCost> Cost { get; init; } = Array.Empty<ShopCost>();
    public long PriceVu { get; init; }
    public int Stock { get; init; } = -1;          // -1 = unlimited
    public int LimitLeft { get; init; } = -1;      // -1 = no limit
    public bool Enabled { get; init; } = true;
    public string Note { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;

    internal void Write(WireWriter w)
    {
        w.WriteString(WireText.Clip(EntryId, 64), 64);
        w.WriteString(WireText.Clip(ItemId, 64), 64);
        // Count goes out as at least 1: a Count of 0 or -5 is written as 1, since Read refuses a
        // zero count.
        w.WriteU32((uint)System.Math.Max(1, Count));
        w.WriteU8(Quality);
        ShopCost.WriteList(w, Cost);
        // Stock and LimitLeft go out as 64-bit values, and Read narrows them back. For example, -1
        // stays -1, -5 reads as -1, and 5,000,000,000 reads as 2,147,483,647.
        w.WriteI64(Stock);
        w.WriteI64(LimitLeft);
        w.WriteBool(Enabled);
        // Reason, Featured, Note and PriceVu follow on the wire in this order, not in the order
        // the properties are declared. Read keeps this order.
        w.WriteString(WireText.Clip(Reason, 128), 128);
        w.WriteBool(Featured);
        w.WriteString(WireText.Clip(Note, 64), 64);
        // A negative PriceVu goes out as 0, because Read refuses a negative price.
        w.WriteI64(System.Math.Max(0, PriceVu));
    }

    internal static ShopLine Read(WireReader r)
    {
        var entry = r.ReadString(64);
        var item = r.ReadString(64);
        var count = r.ReadU32();
        // Counts above int.MaxValue fail along with zero, so the cast to int below keeps the
        // value. For example, 0 and 3,000,000,000 both fail, while 3 reads as 3.
        if (count == 0 || count > int.MaxValue)
        {
            throw new WireException(ErrorCode.FieldInvalid, "A shop line must sell at least one item.");
        }
        // The initializer runs in written order, which here is the wire order, so these reads must
        // not be rearranged.
        return new ShopLine
        {
            EntryId = entry,
            ItemId = item,
            Count = (int)count,
            Quality = r.ReadU8(),
            Cost = ShopCost.ReadList(r),
            Stock = Narrow(r.ReadI64()),
            LimitLeft = Narrow(r.ReadI64()),
            Enabled = r.ReadBool(),
            Reason = r.ReadString(128),
            Featured = r.ReadBool(),
            Note = r.ReadString(64),
            PriceVu = NotNegative(r.ReadI64()),
        };
    }

    /// <summary>
    /// Used for PriceVu: a negative value fails the read, where the writer clamps it to 0.
    /// </summary>
    private static long NotNegative(long value) =>
        value < 0 ? throw new WireException(ErrorCode.FieldInvalid, "A price in barter points cannot be negative.") : value;

    /// <summary>-1 is the protocol's unlimited; anything else saturates rather than wraps.</summary>
    internal static int Narrow(long value) =>
        value < -1 ? -1 : value > int.MaxValue ? int.MaxValue : (int)value;
}

/// <summary>One trade a maker offers: what the caller gives and what they get.</summary>
public sealed class ShopTradeView
{
    public string RecipeId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public IReadOnlyList<ShopCost> Gives { get; init; } = Array.Empty<ShopCost>();
    public IReadOnlyList<ShopCost> Gets { get; init; } = Array.Empty<ShopCost>();
    // -1 = no limit.
    public int LimitLeft { get; init; } = -1;
    public bool Enabled { get; init; } = true;
    public string Reason { get; init; } = string.Empty;

    internal void Write(WireWriter w)
    {
        w.WriteString(WireText.Clip(RecipeId, 128), 128);
        w.WriteString(WireText.Clip(Title, 64), 64);
        w.WriteString(WireText.Clip(Description, 256), 256);
        // Gives goes before Gets, each as its own bounded part list. LimitLeft travels as a 64-bit
        // value and is narrowed on read the same way as on shop lines.
        ShopCost.WriteList(w, Gives);
        ShopCost.WriteList(w, Gets);
        w.WriteI64(LimitLeft);
        w.WriteBool(Enabled);
        w.WriteString(WireText.Clip(Reason, 128), 128);
    }

    internal static ShopTradeView Read(WireReader r) => new()
    {
        RecipeId = r.ReadString(128),
        Title = r.ReadString(64),
        Description = r.ReadString(256),
        Gives = ShopCost.ReadList(r),
        Gets = ShopCost.ReadList(r),
        LimitLeft = ShopLine.Narrow(r.ReadI64()),
        Enabled = r.ReadBool(),
        Reason = r.ReadString(128),
    };
}

/// <summary>SHOP_OPEN_REQ, client→server, 0x0040. NpcId is the approached NPC's catalogue id.</summary>
public sealed class ShopOpenRequest : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.ShopOpenReq;

    /// <summary>The NPC's catalogue id — the merchant.</summary>
    public string NpcId { get; init; } = string.Empty;

    /// <summary>Which shop, where the merchant keeps more than one.</summary>
    public string ShopId { get; init; } = string.Empty;

    /// <inheritdoc />
    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        // NpcId goes before ShopId, and each is capped at 128 bytes on both sides.
        writer.WriteString(NpcId, 128);
        writer.WriteString(ShopId, 128);
    }

    /// <summary>Decodes the payload.</summary>
    public static ShopOpenRequest Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new ShopOpenRequest { NpcId = r.ReadString(128), ShopId = r.ReadString(128) };
    }
}

/// <summary>SHOP_STATE, server→client, 0x0041.</summary>
public sealed class ShopState : IWireMessage
{
    public const int MaxLines = 48;
    public const int MaxTrades = 32;
    public const int MaxBarter = 12;

    public ushort MessageType => (ushort)MessageTypes.ShopState;

    /// <summary>Echoes the request's header seq.</summary>
    public uint InReplyToSeq { get; init; }

    /// <summary>The answering shop's id.</summary>
    public string ShopId { get; init; } = string.Empty;

    /// <summary>Who answered. May be empty.</summary>
    public string NpcId { get; init; } = string.Empty;

    /// <summary>Title bar.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The shopkeeper's greeting.</summary>
    public string Greeting { get; init; } = string.Empty;

    /// <summary>Changes whenever the shop's state changes, so the client's view
    /// can be matched against what the server is about to charge.</summary>
    public ulong Etag { get; init; }

    /// <summary>The buyer's money, in its own units.</summary>
    public long CreditVu { get; init; }

    /// <summary>The buyer's account balances.</summary>
    public IReadOnlyList<ShopCost> Balances { get; init; } = Array.Empty<ShopCost>();
    public IReadOnlyList<ShopLine> Lines { get; init; } = Array.Empty<ShopLine>();

    /// <summary>The trades on offer. Empty where the maker offers none.</summary>
    public IReadOnlyList<ShopTradeView> Trades { get; init; } = Array.Empty<ShopTradeView>();

    /// <summary>
    /// What this maker will pay for what the caller carries. Null where the maker
    /// buys nothing.
    /// </summary>
    public ShopSellView? Sell { get; init; }

    /// <summary>Whether this caller pays from the bank.</summary>
    public bool PayFromBank { get; init; }

    /// <summary>Whether this caller's bank channel is turned off.</summary>
    public bool BankOff { get; init; }

    /// <summary>
    /// What this maker will take in part against a price. Empty where the maker
    /// takes nothing in barter.
    /// </summary>
    public IReadOnlyList<ShopBarterItem> Barter { get; init; } = Array.Empty<ShopBarterItem>();

    /// <summary>The caller's credit limit with this maker, or -1 when none is given.</summary>
    public long CreditLimit { get; init; } = -1;

    /// <summary>
    /// Writes the payload.
    /// </summary>
    public void Write(WireWriter writer)
    {
        if (writer is null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU32(InReplyToSeq);
        // Strings are clipped to the same ceilings Read passes: 128 bytes for the ids and title,
        // 512 for the greeting.
        writer.WriteString(WireText.Clip(ShopId, 128), 128);
        writer.WriteString(WireText.Clip(NpcId, 128), 128);

        writer.WriteString(WireText.Clip(Title, 128), 128);
        writer.WriteString(WireText.Clip(Greeting, 512), 512);
        writer.WriteU64(Etag);
        writer.WriteI64(CreditVu);
        ShopCost.WriteList(writer, Balances);
        // Lines, trades and barter items are bounded at 48, 32 and 12 by both writer and reader.
        writer.WriteCount(Lines.Count, MaxLines);
        foreach (var line in Lines) { line.Write(writer); }
        writer.WriteCount(Trades.Count, MaxTrades);
        foreach (var trade in Trades) { trade.Write(writer); }
        // A presence flag goes before Sell. The reader takes Sell only when the flag is true and
        // leaves it null otherwise.
        writer.WriteBool(Sell is not null);
        Sell?.Write(writer);
        writer.WriteBool(PayFromBank);
        writer.WriteBool(BankOff);
        writer.WriteCount(Barter.Count, MaxBarter);
        foreach (var b in Barter) { b.Write(writer); }
        // Every negative limit goes out as -1, and Read maps any negative value back to -1. For
        // example, a limit of -7 arrives as -1.
        writer.WriteI64(CreditLimit < 0 ? -1 : CreditLimit);
    }

    /// <summary>
    /// Reads the payload.
    /// </summary>
    public static ShopState Read(WireReader r)
    {
        if (r is null) { throw new ArgumentNullException(nameof(r)); }
        // Everything is read into locals in wire order, because the initializer below assigns the
        // properties in another order.
        var reply = r.ReadU32();
        var shop = r.ReadString(128);
        var npc = r.ReadString(128);

        var title = r.ReadString(128);
        var greeting = r.ReadString(512);
        var etag = r.ReadU64();
        var credit = r.ReadI64();
        var balances = ShopCost.ReadList(r);
        var lineCount = r.ReadCount(MaxLines);
        var lines = new List<ShopLine>(lineCount);
        for (var i = 0; i < lineCount; i++) { lines.Add(ShopLine.Read(r)); }
        var tradeCount = r.ReadCount(MaxTrades);
        var trades = new List<ShopTradeView>(tradeCount);
        for (var i = 0; i < tradeCount; i++) { trades.Add(ShopTradeView.Read(r)); }
        // Sell is read only when its presence flag is set. Otherwise it stays null, meaning the
        // maker buys nothing.
        var sell = r.ReadBool() ? ShopSellView.Read(r) : null;
        var payFromBank = r.ReadBool();
        var bankOff = r.ReadBool();
        var barterCount = r.ReadCount(MaxBarter);
        var barter = new List<ShopBarterItem>(barterCount);
        for (var i = 0; i < barterCount; i++) { barter.Add(ShopBarterItem.Read(r)); }
        var limit = r.ReadI64();
        return new ShopState
        {
            Barter = barter,
            CreditLimit = limit < 0 ? -1 : limit,
            PayFromBank = payFromBank,
            BankOff = bankOff,
            InReplyToSeq = reply,
            ShopId = shop,
            NpcId = npc,
            Title = title,
            Greeting = greeting,
            Etag = etag,
            CreditVu = credit,
            Balances = balances,
            Lines = lines,
            Trades = trades,
            Sell = sell,
        };
    }
}
