/*
 * Builds and parses three admin requests that change a content entry: an upsert, a delete, and a
 * draft save or discard. Each Write sends its fields in declaration order, and each static Read
 * takes them back in that same order, because the bytes carry no field tags. Strings are capped
 * per field by WireWriter.WriteString and WireReader.ReadString. The JSON body goes through
 * ContentBody, which allows up to 65536 bytes instead of one string's 4096. Read throws
 * WireException on short input, a string over its cap, or a bool byte other than 0 or 1.
 */
using System;
using ALIVE.Core.Protocol;

namespace ALIVE.Core.Protocol.Messages
{
    public sealed class AdminContentUpsertRequest : IWireMessage
    {
        public ushort MessageType => 288;
        public byte Kind { get; init; }
        public string Id { get; init; } = string.Empty;
        public string PackId { get; init; } = string.Empty;
        public uint ExpectedVersion { get; init; }
        public string BodyJson { get; init; } = string.Empty;
        public bool DryRun { get; init; }
        public string Reason { get; init; } = string.Empty;

        /// <summary>
        /// The field order here must match Read exactly, because moving one field shifts every
        /// field after it. An Id over 128 UTF-8 bytes, a PackId over 64 or a Reason over 256 throws
        /// ArgumentException, and any fields before the failing one are already in the writer.
        /// </summary>
        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU8(Kind);
            writer.WriteString(Id, 128);
            writer.WriteString(PackId, 64);
            writer.WriteU32(ExpectedVersion);
            // The body sits between ExpectedVersion and DryRun as a list of string pieces. A body
            // over 65536 UTF-8 bytes throws here, after Kind, Id, PackId and ExpectedVersion have
            // been written.
            Messages.ContentBody.Write(writer, BodyJson);
            writer.WriteBool(DryRun);
            writer.WriteString(Reason, 256);
        }

        public static AdminContentUpsertRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            // Object-initializer assignments run in source order, which keeps these reads in the
            // same order as Write.
            return new AdminContentUpsertRequest
            {
                Kind = r.ReadU8(),
                Id = r.ReadString(128),
                PackId = r.ReadString(64),
                ExpectedVersion = r.ReadU32(),
                BodyJson = Messages.ContentBody.Read(r),
                DryRun = r.ReadBool(),
                Reason = r.ReadString(256),
            };
        }
    }

    /// <summary>
    /// The delete has no PackId and no body. Cascade comes before DryRun, and each is one byte that
    /// ReadBool accepts only as 0 or 1.
    /// </summary>
    public sealed class AdminContentDeleteRequest : IWireMessage
    {
        public ushort MessageType => 289;
        public byte Kind { get; init; }
        public string Id { get; init; } = string.Empty;
        public uint ExpectedVersion { get; init; }
        public bool Cascade { get; init; }
        public bool DryRun { get; init; }
        public string Reason { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU8(Kind);
            writer.WriteString(Id, 128);
            writer.WriteU32(ExpectedVersion);
            writer.WriteBool(Cascade);
            writer.WriteBool(DryRun);
            writer.WriteString(Reason, 256);
        }

        public static AdminContentDeleteRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            // The reads follow Write's order: Kind, Id, ExpectedVersion, Cascade, DryRun, Reason.
            return new AdminContentDeleteRequest
            {
                Kind = r.ReadU8(),
                Id = r.ReadString(128),
                ExpectedVersion = r.ReadU32(),
                Cascade = r.ReadBool(),
                DryRun = r.ReadBool(),
                Reason = r.ReadString(256),
            };
        }
    }

    /// <summary>
    /// Has the same byte layout as the upsert: u8, two strings, u32, body, bool, string.
    /// BaseVersion sits where the upsert has ExpectedVersion, and Discard sits where it has DryRun.
    /// </summary>
    public sealed class AdminContentDraftRequest : IWireMessage
    {
        public ushort MessageType => 290;
        public byte Kind { get; init; }
        public string Id { get; init; } = string.Empty;
        public string PackId { get; init; } = string.Empty;
        public uint BaseVersion { get; init; }
        public string BodyJson { get; init; } = string.Empty;
        public bool Discard { get; init; }
        public string Reason { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU8(Kind);
            writer.WriteString(Id, 128);
            writer.WriteString(PackId, 64);
            writer.WriteU32(BaseVersion);
            // Null BodyJson is sent as an empty body, because ContentBody.Write turns null into
            // empty before measuring it.
            Messages.ContentBody.Write(writer, BodyJson);
            writer.WriteBool(Discard);
            writer.WriteString(Reason, 256);
        }

        public static AdminContentDraftRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new AdminContentDraftRequest
            {
                Kind = r.ReadU8(),
                Id = r.ReadString(128),
                PackId = r.ReadString(64),
                BaseVersion = r.ReadU32(),
                BodyJson = Messages.ContentBody.Read(r),
                Discard = r.ReadBool(),
                Reason = r.ReadString(256),
            };
        }
    }
}
