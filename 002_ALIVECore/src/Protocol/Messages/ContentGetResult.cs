/*
 * Builds and parses a request for one content entry by Id, with a flag asking for the published
 * form only. Also handles the result that answers it with the entry's metadata, version, JSON body
 * and draft details. Both classes write their fields in declaration order and read them back in
 * that same order. The body travels through ContentBody as pieces rather than as one capped
 * string, and InReplyToSeq is the first field of the result.
 */
using System;
using ALIVE.Core.Protocol;

namespace ALIVE.Core.Protocol.Messages
{
    public sealed class AdminContentGetRequest : IWireMessage
    {
        public ushort MessageType => 272;
        public string Id { get; init; } = string.Empty;
        public bool PublishedOnly { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            // An Id over 128 UTF-8 bytes throws ArgumentException before PublishedOnly is written.
            writer.WriteString(Id, 128);
            writer.WriteBool(PublishedOnly);
        }

        public static AdminContentGetRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new AdminContentGetRequest
            {
                Id = r.ReadString(128),
                PublishedOnly = r.ReadBool(),
            };
        }
    }

    public sealed class AdminContentGetResult : IWireMessage
    {
        public ushort MessageType => 273;
        public uint InReplyToSeq { get; init; }
        public string Id { get; init; } = string.Empty;
        public byte Kind { get; init; }
        public string PackId { get; init; } = string.Empty;
        public string File { get; init; } = string.Empty;
        public byte State { get; init; }
        public uint Version { get; init; }
        public string BodyJson { get; init; } = string.Empty;
        public bool Draft { get; init; }
        public string DraftBy { get; init; } = string.Empty;
        public ulong DraftSavedUnixMs { get; init; }
        public uint DraftBaseVersion { get; init; }

        /// <summary>
        /// Every string field must be non-null, because WriteString throws ArgumentNullException on
        /// null. All of them default to empty.
        /// </summary>
        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            writer.WriteString(Id, 128);
            writer.WriteU8(Kind);
            writer.WriteString(PackId, 64);
            writer.WriteString(File, 256);
            writer.WriteU8(State);
            writer.WriteU32(Version);
            // The body sits between Version and Draft. A body over 65536 bytes throws here, after
            // the fields before it are already written.
            Messages.ContentBody.Write(writer, BodyJson);
            // The Draft flag and the three draft fields are always written, whatever Draft holds.
            // With default values they take 15 bytes: one zero byte, a 2-byte empty string, 8 zero
            // bytes and 4 zero bytes.
            writer.WriteBool(Draft);
            writer.WriteString(DraftBy, 64);
            writer.WriteU64(DraftSavedUnixMs);
            writer.WriteU32(DraftBaseVersion);
        }

        public static AdminContentGetResult Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            // The reads run in Write's order, so a change to either method must be made in both.
            return new AdminContentGetResult
            {
                InReplyToSeq = r.ReadU32(),
                Id = r.ReadString(128),
                Kind = r.ReadU8(),
                PackId = r.ReadString(64),
                File = r.ReadString(256),
                State = r.ReadU8(),
                Version = r.ReadU32(),
                BodyJson = Messages.ContentBody.Read(r),
                Draft = r.ReadBool(),
                DraftBy = r.ReadString(64),
                DraftSavedUnixMs = r.ReadU64(),
                DraftBaseVersion = r.ReadU32(),
            };
        }
    }
}
