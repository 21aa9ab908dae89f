/*
 * Defines two hints the server pushes to an admin client: one names picture kinds whose lists may
 * be stale, the other names portrait looks to supply. Neither carries an InReplyToSeq, since
 * neither answers a request. Each message writes a count followed by its entries, and Read sizes
 * an array from that count and fills it in the same order.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// Server → admin client hint: the picture browser probably wants fresh lists.
/// </summary>
public sealed class AdminPicturesWanted : IWireMessage
{
    public ushort MessageType => 278;
    public IReadOnlyList<byte> Kinds { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// A message holds up to eight kind bytes, each written as one byte after the count.
    /// </summary>
    public const int MaxKinds = 8;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteCount(Kinds.Count, MaxKinds);
        foreach (byte k in Kinds) writer.WriteU8(k);
    }

    public static AdminPicturesWanted Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        int n = r.ReadCount(MaxKinds);
        var kinds = new byte[n];
        for (int i = 0; i < n; i++) kinds[i] = r.ReadU8();
        return new AdminPicturesWanted { Kinds = kinds };
    }
}

/// <summary>One portrait look the admin client is asked to supply.</summary>
public sealed class PortraitWanted
{
    /// <summary>
    /// Key is bounded at 64 bytes while Look takes up to 2048, and Read uses the same two bounds in
    /// the same order.
    /// </summary>
    public const int MaxKeyBytes = 64;
    public string Key { get; init; } = string.Empty;
    public string Look { get; init; } = string.Empty;

    internal void Write(WireWriter writer)
    {
        writer.WriteString(Key, MaxKeyBytes);
        writer.WriteString(Look, 2048);
    }

    internal static PortraitWanted Read(WireReader r) => new()
    {
        Key = r.ReadString(MaxKeyBytes), Look = r.ReadString(2048),
    };
}

/// <summary>
/// Server → admin client hint: portraits wanted for these looks.
/// </summary>
public sealed class AdminPortraitsWanted : IWireMessage
{
    public ushort MessageType => 279;
    public IReadOnlyList<PortraitWanted> Looks { get; init; } = Array.Empty<PortraitWanted>();
    /// <summary>
    /// A message holds at most eight looks, and WriteCount and ReadCount take the same cap.
    /// </summary>
    public const int MaxLooks = 8;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteCount(Looks.Count, MaxLooks);
        foreach (PortraitWanted look in Looks) look.Write(writer);
    }

    public static AdminPortraitsWanted Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        int n = r.ReadCount(MaxLooks);
        var looks = new PortraitWanted[n];
        for (int i = 0; i < n; i++) looks[i] = PortraitWanted.Read(r);
        return new AdminPortraitsWanted { Looks = looks };
    }
}
