/*
 * Defines the admin messages that read one player's record and change its flags and counters.
 * AdminPlayerStateRequest names a player by PlatformId. AdminPlayerStateResult returns that
 * player's flags and counters along with the names a picker offers, each list written as a count
 * followed by its entries. The two change requests carry a platform id, a name and a reason. Every
 * Read takes fields in the order Write sends them, with the same byte bounds.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>Reads one player's record. → <see cref="AdminPlayerStateResult"/>.</summary>
public sealed class AdminPlayerStateRequest : IWireMessage
{
    /// <summary>
    /// The request and its result use adjacent codes, 274 and 275.
    /// </summary>
    public ushort MessageType => 274;
    public string PlatformId { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(PlatformId, 64);
    }

    public static AdminPlayerStateRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminPlayerStateRequest
        {
            PlatformId = r.ReadString(64),
        };
    }
}

/// <summary>One flag the player holds.</summary>
public sealed class PlayerFlagItem
{
    public string Flag { get; init; } = string.Empty;
    /// <summary>
    /// SetUnixMs is an unsigned 64-bit millisecond count, sent right after the 128-byte flag name.
    /// </summary>
    public ulong SetUnixMs { get; init; }
    internal void Write(WireWriter w)
    {
        w.WriteString(Flag, 128);
        w.WriteU64(SetUnixMs);
    }
    internal static PlayerFlagItem Read(WireReader r) => new()
    {
        Flag = r.ReadString(128), SetUnixMs = r.ReadU64(),
    };
}

public sealed class PlayerCounterItem
{
    public string Counter { get; init; } = string.Empty;
    /// <summary>
    /// Counter values are signed and written with WriteI64, so negative values travel too.
    /// </summary>
    public long Value { get; init; }
    internal void Write(WireWriter w)
    {
        w.WriteString(Counter, 128);
        w.WriteI64(Value);
    }
    internal static PlayerCounterItem Read(WireReader r) => new()
    {
        Counter = r.ReadString(128), Value = r.ReadI64(),
    };
}

public sealed class AdminPlayerStateResult : IWireMessage
{
    public ushort MessageType => 275;
    public uint InReplyToSeq { get; init; }
    public string PlatformId { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    public IReadOnlyList<PlayerFlagItem> Flags { get; init; } =
        Array.Empty<PlayerFlagItem>();
    public IReadOnlyList<PlayerCounterItem> Counters { get; init; } =
        Array.Empty<PlayerCounterItem>();
    /// <summary>Flags a picker offers, whether or not this player holds them.</summary>
    public IReadOnlyList<string> KnownFlags { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> KnownCounters { get; init; } = Array.Empty<string>();
    /// <summary>
    /// These are the caps for the Flags list, the Counters list and both known-name lists. The same
    /// constants go to the write and read helpers.
    /// </summary>
    public const int MaxFlags = 500;
    public const int MaxCounters = 200;
    public const int MaxKnown = 1000;
    /// <summary>
    /// TotalFlags is sent separately from the Flags count, so it can differ from Flags.Count, which
    /// stops at 500.
    /// </summary>
    public uint TotalFlags { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU32(InReplyToSeq);
        writer.WriteString(PlatformId, 64);
        writer.WriteString(LastName, 64);
        // Wire order puts TotalFlags before the lists even though it is declared after them, and
        // Read follows this order.
        writer.WriteU32(TotalFlags);
        writer.WriteCount(Flags.Count, MaxFlags);
        foreach (var f in Flags) f.Write(writer);
        writer.WriteCount(Counters.Count, MaxCounters);
        foreach (var c in Counters) c.Write(writer);
        // Known names use the same 128-byte bound as flag and counter names, so any held name fits
        // in the picker lists.
        WireMessage.WriteStrings(writer, KnownFlags, MaxKnown,
            128);
        WireMessage.WriteStrings(writer, KnownCounters, MaxKnown,
            128);
    }

    public static AdminPlayerStateResult Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        // Every field is read into a local in wire order before the object is built, so the
        // initializer order below does not matter.
        uint seq = r.ReadU32();
        string platform = r.ReadString(64);
        string last = r.ReadString(64);
        uint total = r.ReadU32();
        int nf = r.ReadCount(MaxFlags);
        var flags = new PlayerFlagItem[nf];
        for (int i = 0; i < nf; i++) flags[i] = PlayerFlagItem.Read(r);
        int nc = r.ReadCount(MaxCounters);
        var counters = new PlayerCounterItem[nc];
        for (int i = 0; i < nc; i++) counters[i] = PlayerCounterItem.Read(r);
        string[] kf = WireMessage.ReadStrings(r, MaxKnown,
            128);
        string[] kc = WireMessage.ReadStrings(r, MaxKnown,
            128);
        return new AdminPlayerStateResult
        {
            InReplyToSeq = seq,
            PlatformId = platform,
            LastName = last,
            TotalFlags = total,
            Flags = flags,
            Counters = counters,
            KnownFlags = kf,
            KnownCounters = kc,
        };
    }
}

/// <summary>
/// Set or clear one flag on one player's record.
/// → <see cref="AdminMutationResult"/>.
/// </summary>
public sealed class AdminPlayerFlagsRequest : IWireMessage
{
    public ushort MessageType => 314;
    public string PlatformId { get; init; } = string.Empty;
    public string Flag { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(PlatformId, 64);
        // Flag is bounded at 128 bytes, the same bound as PlayerFlagItem.Flag.
        writer.WriteString(Flag, 128);
        writer.WriteString(Reason, 256);
    }

    public static AdminPlayerFlagsRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminPlayerFlagsRequest
        {
            PlatformId = r.ReadString(64),
            Flag = r.ReadString(128),
            Reason = r.ReadString(256),
        };
    }
}

/// <summary>
/// Give a player a named story flag, or set a named counter.
/// </summary>
public sealed class AdminPlayerGiveRequest : IWireMessage
{
    public ushort MessageType => 318;
    public string PlatformId { get; init; } = string.Empty;
    /// <summary>1 = add the flag, 2 = set the counter to <c>Value</c>.</summary>
    public byte Action { get; init; }
    /// <summary>
    /// Action is sent as a raw byte; GiveFlag and SetCounter are the two values its summary
    /// describes.
    /// </summary>
    public const byte GiveFlag = 1;
    public const byte SetCounter = 2;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Value is sent as a signed 64-bit number whatever the Action.
    /// </summary>
    public long Value { get; init; }
    public const long MostValue = 1_000_000_000;
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(PlatformId, 64);
        writer.WriteU8(Action);
        writer.WriteString(Name, 128);
        writer.WriteI64(Value);
        writer.WriteString(Reason, 256);
    }

    public static AdminPlayerGiveRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminPlayerGiveRequest
        {
            PlatformId = r.ReadString(64),
            Action = r.ReadU8(),
            Name = r.ReadString(128),
            Value = r.ReadI64(),
            Reason = r.ReadString(256),
        };
    }
}
