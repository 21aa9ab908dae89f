/*
 * Builds and parses four admin requests that act on one quest instance, named by its u64
 * InstanceId: reset, cancel, complete and resume. Each request ends with a Reason of up to 256
 * UTF-8 bytes. Write emits the fields in declaration order, and the static Read pulls them back in
 * that order. Read throws WireException on truncated input, an over-long string or a bool byte
 * other than 0 or 1.
 */
using System;
using ALIVE.Core.Protocol;

namespace ALIVE.Core.Protocol.Messages
{
    public sealed class AdminQuestResetRequest : IWireMessage
    {
        /// <summary>
        /// The default Mode is ModeProgressOnly, so a request built without setting Mode sends 1.
        /// Read accepts any byte here, not only these three values.
        /// </summary>
        public const byte ModeProgressOnly = 1;
        public const byte ModeFull = 2;
        public const byte ModeWipe = 3;

        public ushort MessageType => 291;
        public ulong InstanceId { get; init; }
        public byte Mode { get; init; } = ModeProgressOnly;
        public string Reason { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            // InstanceId goes out as eight little-endian bytes, ahead of everything else.
            writer.WriteU64(InstanceId);
            writer.WriteU8(Mode);
            writer.WriteString(Reason, 256);
        }

        public static AdminQuestResetRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            // Initializer assignments run left to right, so InstanceId, Mode and Reason are read
            // in the order Write put them.
            return new AdminQuestResetRequest { InstanceId = r.ReadU64(), Mode = r.ReadU8(), Reason = r.ReadString(256) };
        }
    }

    public sealed class AdminQuestCancelRequest : IWireMessage
    {
        public ushort MessageType => 292;
        public ulong InstanceId { get; init; }
        /// <summary>
        /// Refund is written as a single byte, 1 for true and 0 for false.
        /// </summary>
        public bool Refund { get; init; }
        public string Reason { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU64(InstanceId);
            writer.WriteBool(Refund);
            writer.WriteString(Reason, 256);
        }

        public static AdminQuestCancelRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new AdminQuestCancelRequest { InstanceId = r.ReadU64(), Refund = r.ReadBool(), Reason = r.ReadString(256) };
        }
    }

    public sealed class AdminQuestCompleteRequest : IWireMessage
    {
        public ushort MessageType => 308;
        public ulong InstanceId { get; init; }
        /// <summary>
        /// ObjectiveId is capped at 64 bytes. An empty one is written as a zero count, which is two
        /// zero bytes.
        /// </summary>
        public string ObjectiveId { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU64(InstanceId);
            writer.WriteString(ObjectiveId, 64);
            writer.WriteString(Reason, 256);
        }

        public static AdminQuestCompleteRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new AdminQuestCompleteRequest
            {
                InstanceId = r.ReadU64(),
                ObjectiveId = r.ReadString(64),
                Reason = r.ReadString(256),
            };
        }
    }

    /// <summary>
    /// This is the smallest layout: with an empty Reason the payload is 8 bytes of InstanceId plus
    /// a 2-byte zero count, 10 bytes in all.
    /// </summary>
    public sealed class AdminQuestResumeRequest : IWireMessage
    {
        public ushort MessageType => 309;
        public ulong InstanceId { get; init; }
        public string Reason { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU64(InstanceId);
            writer.WriteString(Reason, 256);
        }

        public static AdminQuestResumeRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new AdminQuestResumeRequest { InstanceId = r.ReadU64(), Reason = r.ReadString(256) };
        }
    }
}
