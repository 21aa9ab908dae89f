/*
 * Defines the admin requests that change state and the AdminMutationResult their summaries point
 * to. They cover revoking a grant, blocking a character from a quest, approving a staged
 * operation, toggling test kills and applying story tools. Each request writes its fields in
 * declaration order to a WireWriter, and a static Read takes them back in the same order with the
 * same byte bounds. A result that carries an OpId lets a second admin send that id back as
 * PendingOpId in AdminDualApproveRequest.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// Revoke a grant. → <see cref="AdminMutationResult"/>.
/// </summary>
public sealed class AdminQuestRevokeRequest : IWireMessage
{
    public ushort MessageType => 293;
    public ulong InstanceId { get; init; }
    /// <summary>
    /// RevokeCurrency defaults to true and RevokeItems to false, so a request that sets neither
    /// sends true, then false.
    /// </summary>
    public bool RevokeCurrency { get; init; } = true;
    public bool RevokeItems { get; init; }
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        // InstanceId goes first as a 64-bit id, followed by the two revoke flags in a fixed order
        // that Read repeats.
        writer.WriteU64(InstanceId);
        writer.WriteBool(RevokeCurrency);
        writer.WriteBool(RevokeItems);
        // Reason is bounded at 256 bytes in every request of this file, and each Read passes the
        // same bound.
        writer.WriteString(Reason, 256);
    }

    public static AdminQuestRevokeRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminQuestRevokeRequest
        {
            InstanceId = r.ReadU64(),
            RevokeCurrency = r.ReadBool(),
            RevokeItems = r.ReadBool(),
            Reason = r.ReadString(256),
        };
    }
}

/// <summary>
/// Set or clear a block on one character for one quest.
/// → <see cref="AdminMutationResult"/>.
/// </summary>
public sealed class AdminQuestDenyRequest : IWireMessage
{
    public ushort MessageType => 294;
    public string PlatformId { get; init; } = string.Empty;
    public string QuestId { get; init; } = string.Empty;
    /// <summary>
    /// A request that leaves Deny unset asks to set the block; sending false asks to clear it.
    /// </summary>
    public bool Deny { get; init; } = true;
    /// <summary>
    /// UntilUnixMs travels as an unsigned 64-bit millisecond count, the same width as the session
    /// list's ReadyAtUnixMs.
    /// </summary>
    public ulong UntilUnixMs { get; init; }
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(PlatformId, 64);
        writer.WriteString(QuestId, 128);
        writer.WriteBool(Deny);
        writer.WriteU64(UntilUnixMs);
        writer.WriteString(Reason, 256);
    }

    public static AdminQuestDenyRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminQuestDenyRequest
        {
            PlatformId = r.ReadString(64),
            QuestId = r.ReadString(128),
            Deny = r.ReadBool(),
            UntilUnixMs = r.ReadU64(),
            Reason = r.ReadString(256),
        };
    }
}

/// <summary>
/// The second admin's half of a mutation that needed two.
/// → <see cref="AdminMutationResult"/>.
/// </summary>
public sealed class AdminDualApproveRequest : IWireMessage
{
    public ushort MessageType => 300;
    /// <summary>
    /// The operation being approved, from the first result's
    /// <see cref="AdminMutationResult.OpId"/>.
    /// </summary>
    public string PendingOpId { get; init; } = string.Empty;
    public bool Approve { get; init; }
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        // The 36-byte bound matches AdminMutationResult.OpId, so an OpId received there fits here
        // unchanged.
        writer.WriteString(PendingOpId, 36);
        // Approve has no initializer, so it is sent as false unless it is set.
        writer.WriteBool(Approve);
        writer.WriteString(Reason, 256);
    }

    public static AdminDualApproveRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminDualApproveRequest
        {
            PendingOpId = r.ReadString(36),
            Approve = r.ReadBool(),
            Reason = r.ReadString(256),
        };
    }
}

/// <summary>
/// Turn test kills on or off. → <see cref="AdminMutationResult"/>.
/// </summary>
public sealed class AdminTestKillsRequest : IWireMessage
{
    public ushort MessageType => 303;
    public bool On { get; init; }
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteBool(On);
        writer.WriteString(Reason, 256);
    }

    public static AdminTestKillsRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminTestKillsRequest
        {
            On = r.ReadBool(),
            Reason = r.ReadString(256),
        };
    }
}

/// <summary>
/// One story tool applied to one target. → <see cref="AdminMutationResult"/>.
/// </summary>
public sealed class AdminStoryToolsRequest : IWireMessage
{
    public ushort MessageType => 313;
    /// <summary>1 forget the NPC, 2 set a flag, 3 clear a flag, 4 switch on
    /// an entity switch, 5 switch an entity switch off.</summary>
    public byte Action { get; init; }
    /// <summary>
    /// Read stores whatever byte arrives in Action, so a consumer compares it against these five
    /// constants.
    /// </summary>
    public const byte ForgetNpc = 1;
    public const byte SetFlag = 2;
    public const byte ClearFlag = 3;
    public const byte SwitchOn = 4;
    public const byte SwitchOff = 5;
    public string Target { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU8(Action);
        // Target is one string of up to 128 bytes whatever the Action, so its meaning depends on
        // which Action is sent.
        writer.WriteString(Target, 128);
        writer.WriteString(Reason, 256);
    }

    public static AdminStoryToolsRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminStoryToolsRequest
        {
            Action = r.ReadU8(),
            Target = r.ReadString(128),
            Reason = r.ReadString(256),
        };
    }
}

/// <summary>
/// The common answer to a mutation request. Pending approval is shown as
/// <c>Ok</c> with <c>PendingApproval</c> set.
/// </summary>
public sealed class AdminMutationResult : IWireMessage
{
    public ushort MessageType => 304;
    public uint InReplyToSeq { get; init; }
    public bool Ok { get; init; }
    /// <summary>The staged operation to approve.</summary>
    public string OpId { get; init; } = string.Empty;
    public bool PendingApproval { get; init; }
    public ulong AuditId { get; init; }
    public string BeforeJson { get; init; } = string.Empty;
    public string AfterJson { get; init; } = string.Empty;
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A result carries at most 16 warnings of up to 256 bytes each. Both limits are passed
    /// identically to WireMessage.WriteStrings and ReadStrings.
    /// </summary>
    public const int MaxWarnings = 16;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU32(InReplyToSeq);
        writer.WriteBool(Ok);
        writer.WriteString(OpId, 36);
        writer.WriteBool(PendingApproval);
        writer.WriteU64(AuditId);
        // BeforeJson and AfterJson are bounded at 4096 bytes each, the largest strings in this
        // file.
        writer.WriteString(BeforeJson, 4096);
        writer.WriteString(AfterJson, 4096);
        WireMessage.WriteStrings(writer, Warnings, MaxWarnings, 256);
    }

    public static AdminMutationResult Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        // Initializer order mirrors Write exactly: sequence, Ok, OpId, PendingApproval, AuditId,
        // the two JSON strings, then the warnings.
        return new AdminMutationResult
        {
            InReplyToSeq = r.ReadU32(),
            Ok = r.ReadBool(),
            OpId = r.ReadString(36),
            PendingApproval = r.ReadBool(),
            AuditId = r.ReadU64(),
            BeforeJson = r.ReadString(4096),
            AfterJson = r.ReadString(4096),
            Warnings = WireMessage.ReadStrings(r, MaxWarnings, 256),
        };
    }
}
