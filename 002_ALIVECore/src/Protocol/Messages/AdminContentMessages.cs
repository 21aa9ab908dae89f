/*
 * Defines the admin messages that list play sessions and content entries, each as a request, a
 * result and a per-row item. Every message writes its fields to a WireWriter, and a static Read
 * rebuilds it from a WireReader in exactly the same order and with the same length bounds. Any
 * field that is added or moved must therefore change on both sides together. Results echo the
 * request's sequence number in InReplyToSeq and carry their rows as a count followed by that many
 * items.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// List play sessions. → <see cref="AdminSessionListResult"/>.
/// </summary>
public sealed class AdminSessionListRequest : IWireMessage
{
    /// <summary>
    /// This is a fixed wire code for the message; the matching result uses 269.
    /// </summary>
    public ushort MessageType => 268;
    /// <summary>
    /// Also list the attestation outcome of each session. Defaults to off.
    /// </summary>
    public bool IncludeAttestation { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        // The request body is this single bool, and Read takes exactly one bool back.
        writer.WriteBool(IncludeAttestation);
    }

    public static AdminSessionListRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminSessionListRequest
        {
            IncludeAttestation = r.ReadBool(),
        };
    }
}

/// <summary>List the active pack roster.</summary>
public sealed class AdminContentListRequest : IWireMessage
{
    public ushort MessageType => 266;
    public byte Kind { get; init; }  // ContentKind code
    public string PackId { get; init; } = string.Empty;
    public string Cursor { get; init; } = string.Empty;
    /// <summary>
    /// MaxLimit caps the item count of AdminContentListResult, so a page holds at most 100 items.
    /// MaxCursorBytes bounds the cursor both here and in that result.
    /// </summary>
    public const int MaxLimit = 100;
    public const int MaxCursorBytes = 256;
    public byte Limit { get; init; } = 50;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU8(Kind);
        // PackId is bounded at 64 bytes here and in ContentListItem, and Read passes the same
        // bound.
        writer.WriteString(PackId, 64);
        writer.WriteString(Cursor, MaxCursorBytes);
        writer.WriteU8(Limit);
    }

    public static AdminContentListRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        // Initializer members run in written order, which is the wire order: Kind, PackId, Cursor,
        // Limit.
        return new AdminContentListRequest
        {
            Kind = r.ReadU8(), PackId = r.ReadString(64),
            Cursor = r.ReadString(MaxCursorBytes), Limit = r.ReadU8(),
        };
    }
}

/// <summary>One play session as listed to an admin.</summary>
public sealed class SessionListItem
{
    public string PlatformId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public byte State { get; init; }
    public ulong ReadyAtUnixMs { get; init; }
    public byte ClientRole { get; init; }
    public string ModVersion { get; init; } = string.Empty;
    public ushort PluginCount { get; init; }
    public byte PluginVerdict { get; init; }
    public byte AttestVerdict { get; init; }

    internal void Write(WireWriter w)
    {
        // Field order is the wire order. Read below lists the same fields with the same bounds: 64
        // for the ids and names, 32 for ModVersion.
        w.WriteString(PlatformId, 64); w.WriteString(Name, 64);
        w.WriteU8(State); w.WriteU64(ReadyAtUnixMs); w.WriteU8(ClientRole);
        w.WriteString(ModVersion, 32); w.WriteU16(PluginCount);
        w.WriteU8(PluginVerdict); w.WriteU8(AttestVerdict);
    }

    /// <summary>
    /// Target-typed new builds the item straight from the reader, so each member's position in the
    /// initializer decides which bytes it takes.
    /// </summary>
    internal static SessionListItem Read(WireReader r) => new()
    {
        PlatformId = r.ReadString(64), Name = r.ReadString(64),
        State = r.ReadU8(), ReadyAtUnixMs = r.ReadU64(), ClientRole = r.ReadU8(),
        ModVersion = r.ReadString(32), PluginCount = r.ReadU16(),
        PluginVerdict = r.ReadU8(), AttestVerdict = r.ReadU8(),
    };
}

public sealed class AdminSessionListResult : IWireMessage
{
    public ushort MessageType => 269;
    public uint InReplyToSeq { get; init; }
    public IReadOnlyList<SessionListItem> Sessions { get; init; } =
        Array.Empty<SessionListItem>();
    /// <summary>
    /// Both Write and Read pass this cap to the count helpers, so the two sides agree on a limit of
    /// 1024 sessions.
    /// </summary>
    public const int MaxSessions = 1024;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU32(InReplyToSeq);
        // The count goes first so that Read can size its array before it reads the items.
        writer.WriteCount(Sessions.Count, MaxSessions);
        for (int i = 0; i < Sessions.Count; i++) Sessions[i].Write(writer);
    }

    public static AdminSessionListResult Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        uint seq = r.ReadU32();
        int n = r.ReadCount(MaxSessions);
        var list = new SessionListItem[n];
        for (int i = 0; i < n; i++) list[i] = SessionListItem.Read(r);
        return new AdminSessionListResult { InReplyToSeq = seq, Sessions = list };
    }
}

public sealed class ContentListItem
{
    public byte Kind { get; init; }
    public string Id { get; init; } = string.Empty;
    public string PackId { get; init; } = string.Empty;
    public string File { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public byte State { get; init; }
    public uint Version { get; init; }
    public bool Enabled { get; init; }
    public bool HasDraft { get; init; }

    internal void Write(WireWriter w)
    {
        // Wire order differs from declaration order: DisplayName is sent after Enabled. Read
        // follows this wire order, not the property order.
        w.WriteU8(Kind); w.WriteString(Id, 128); w.WriteString(PackId, 64);
        w.WriteString(File, 256); w.WriteU8(State); w.WriteU32(Version);
        w.WriteBool(Enabled); w.WriteString(DisplayName, 128);
        w.WriteBool(HasDraft);
    }

    internal static ContentListItem Read(WireReader r) => new()
    {
        Kind = r.ReadU8(), Id = r.ReadString(128), PackId = r.ReadString(64),
        File = r.ReadString(256), State = r.ReadU8(), Version = r.ReadU32(),
        Enabled = r.ReadBool(), DisplayName = r.ReadString(128),
        HasDraft = r.ReadBool(),
    };
}

public sealed class AdminContentListResult : IWireMessage
{
    public ushort MessageType => 267;
    public uint InReplyToSeq { get; init; }
    public IReadOnlyList<ContentListItem> Items { get; init; } = Array.Empty<ContentListItem>();
    public string Cursor { get; init; } = string.Empty;
    public uint Total { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU32(InReplyToSeq);
        // The item cap reuses the request's MaxLimit of 100, so the result's limit matches the
        // request's.
        writer.WriteCount(Items.Count, AdminContentListRequest.MaxLimit);
        for (int i = 0; i < Items.Count; i++) Items[i].Write(writer);
        // The cursor follows the items and is bounded like the request's cursor, so it fits in the
        // next request unchanged.
        writer.WriteString(Cursor, AdminContentListRequest.MaxCursorBytes);
        writer.WriteU32(Total);
    }

    public static AdminContentListResult Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        uint seq = r.ReadU32();
        int n = r.ReadCount(AdminContentListRequest.MaxLimit);
        var items = new ContentListItem[n];
        for (int i = 0; i < n; i++) items[i] = ContentListItem.Read(r);
        string cur = r.ReadString(AdminContentListRequest.MaxCursorBytes);
        // Total is read last, after the items and cursor have already been read into locals, which
        // matches Write's order.
        return new AdminContentListResult { InReplyToSeq = seq, Items = items, Cursor = cur, Total = r.ReadU32() };
    }
}
