namespace ALIVE.Core.Protocol.Messages;

using System;
using System.Collections.Generic;

/// <summary>
/// Open an Altar: ask what it is asking for, and whether the one who pressed it could pay
/// right now.
/// </summary>
/// <remarks>
/// The client sends only the placement id. It does not choose what the Altar asks for;
/// the server answers for its own definition.
/// </remarks>
public sealed class AltarOpenRequest : IWireMessage
{
    /// <summary>
    /// Opening an Altar is 192, the server's answer is 193, and laying the offering is 194.
    /// </summary>
    public ushort MessageType => 192;

    /// <summary>The placement the player pressed.</summary>
    public ulong PlacementId { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        // Only the placement id travels; what the Altar asks for comes back in AltarState.
        writer.WriteU64(PlacementId);
    }

    public static AltarOpenRequest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        return new AltarOpenRequest { PlacementId = r.ReadU64() };
    }
}

/// <summary>One stack an Altar asks for.</summary>
public sealed class AltarItem
{
    public string Item { get; init; } = string.Empty;
    /// <summary>
    /// A single unsigned 16-bit count, so one stack asks for at most 65535 items.
    /// </summary>
    public ushort Count { get; init; }

    internal void Write(WireWriter w)
    {
        w.WriteString(Item, 128);
        w.WriteU16(Count);
    }

    /// <summary>
    /// Item is read before Count, matching Write.
    /// </summary>
    internal static AltarItem Read(WireReader r) =>
        new() { Item = r.ReadString(128), Count = r.ReadU16() };
}

/// <summary>
/// Open an Altar: the server's answer.
/// </summary>
/// <remarks>
/// <see cref="WhyNot"/> says what stands between the pressing and an act.
/// </remarks>
public sealed class AltarState : IWireMessage
{
    /// <summary>The most stack kinds an Altar asks for.</summary>
    public const int MaxItems = 4;

    public ushort MessageType => 193;

    /// <summary>The sequence number of the Altar press answered.</summary>
    public uint InReplyToSeq { get; init; }

    public ulong PlacementId { get; init; }

    public string Title { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    /// <summary>What the lit body says; empty, the client's own label stands.</summary>
    public string Calls { get; init; } = string.Empty;
    public IReadOnlyList<AltarItem> Offering { get; init; } = Array.Empty<AltarItem>();

    /// <summary>Whether this player could pay now, for the lit body.</summary>
    public bool CanOffer { get; init; }

    /// <summary>Why not; empty when the button is live.</summary>
    public string WhyNot { get; init; } = string.Empty;

    public uint CooldownLeftSeconds { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU32(InReplyToSeq);
        writer.WriteU64(PlacementId);
        writer.WriteString(Title, 64);
        writer.WriteString(Prompt, 128);
        writer.WriteString(Calls, 128);
        // At most MaxItems (4) stacks. The CanOffer, WhyNot and cooldown fields come after the
        // list, so a reader must consume every stack to reach them.
        writer.WriteCount(Offering.Count, MaxItems);
        foreach (var item in Offering)
        {
            item.Write(writer);
        }
        writer.WriteBool(CanOffer);
        writer.WriteString(WhyNot, 256);
        writer.WriteU32(CooldownLeftSeconds);
    }

    public static AltarState Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        // Each field is read into a local in wire order before the object is built.
        var inReplyToSeq = r.ReadU32();
        var placementId = r.ReadU64();
        var title = r.ReadString(64);
        var prompt = r.ReadString(128);
        var calls = r.ReadString(128);
        var offering = new AltarItem[r.ReadCount(MaxItems)];
        for (var i = 0; i < offering.Length; i++)
        {
            offering[i] = AltarItem.Read(r);
        }
        var canOffer = r.ReadBool();
        var whyNot = r.ReadString(256);
        var cooldown = r.ReadU32();
        return new AltarState
        {
            InReplyToSeq = inReplyToSeq,
            PlacementId = placementId,
            Title = title,
            Prompt = prompt,
            Calls = calls,
            Offering = offering,
            CanOffer = canOffer,
            WhyNot = whyNot,
            CooldownLeftSeconds = cooldown,
        };
    }
}

/// <summary>
/// Lay the offering on an Altar.
/// </summary>
public sealed class AltarOfferRequest : IWireMessage
{
    public ushort MessageType => 194;

    /// <summary>The placement the pressing was answered for; never an item list.</summary>
    public ulong PlacementId { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        // The offer carries only the placement. Any items taken come from the server's own
        // definition, never from the client.
        writer.WriteU64(PlacementId);
    }

    public static AltarOfferRequest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        return new AltarOfferRequest { PlacementId = r.ReadU64() };
    }
}
