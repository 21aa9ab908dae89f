/*
 * Carries one filtered, paged query for quest records, written and read as platform id, quest id,
 * scope byte, cursor and limit, in that order.
 */
using System;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// One page of quest records, filtered by platform, quest and scope.
/// </summary>
public sealed class AdminQuestOverviewRequest : IWireMessage
{
    public ushort MessageType => 258;
    public string PlatformId { get; init; } = string.Empty;
    public string QuestId { get; init; } = string.Empty;
    /// <summary>Which records to return.</summary>
    public byte Scope { get; init; }
    /// <summary>
    /// Scope 0 is ScopeAll, so a request that leaves Scope unset asks for every record.
    /// </summary>
    public const byte ScopeAll = 0;
    public const byte ScopeOpen = 1;
    public const byte ScopeFinished = 2;
    public const byte ScopeWaiting = 3;
    public string Cursor { get; init; } = string.Empty;
    public const int MaxLimit = 100;
    /// <summary>
    /// A request left at its defaults asks for up to 50 records, starting with no cursor.
    /// </summary>
    public byte Limit { get; init; } = 50;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(PlatformId, 64);
        writer.WriteString(QuestId, 128);
        writer.WriteU8(Scope);
        // The cursor here is bounded at 32 bytes, smaller than the 256-byte cursor of the content
        // list.
        writer.WriteString(Cursor, 32);
        writer.WriteU8(Limit);
    }

    public static AdminQuestOverviewRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminQuestOverviewRequest
        {
            PlatformId = r.ReadString(64),
            QuestId = r.ReadString(128),
            Scope = r.ReadU8(),
            Cursor = r.ReadString(32),
            Limit = r.ReadU8(),
        };
    }
}
