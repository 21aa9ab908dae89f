/*
 * Encodes and decodes the messages and rows for quest, player and log administration, the editor
 * request channel, payments, banking and creature data. Each message has a Write that emits its
 * fields in a fixed order into a WireWriter and a static Read that takes them back from a
 * WireReader in that same order. Row types have internal Write and Read methods, and the messages
 * that carry lists call them after writing a count. Every string, count and blob written directly
 * here gets a limit, and Read must use the same limit and position, or every later field shifts. A
 * few Reads check more than limits: the bank request kind, the server UTC offset, and an editor
 * slice that runs past its declared length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>One accepted, completed, failed or cooling-down quest instance.</summary>
    public sealed class QuestInstanceRow
    {
        /// <summary>
        /// InstanceId leads the row on the wire, and the fields follow in declaration order up to
        /// StaleReason. After that come the objective list and then Status, so Read must follow
        /// exactly this sequence.
        /// </summary>
        public ulong InstanceId { get; init; }
        public string PlatformId { get; init; } = string.Empty;
        public string QuestId { get; init; } = string.Empty;
        /// <summary>
        /// State is one raw byte, and neither Write nor Read checks it, so any value from 0 to 255
        /// decodes.
        /// </summary>
        public byte State { get; init; }
        public ushort Attempt { get; init; }
        /// <summary>
        /// The four timestamps are unsigned Unix milliseconds, each written as a U64, and neither
        /// Write nor Read compares them with one another.
        /// </summary>
        public ulong AcceptedAtUnixMs { get; init; }
        public ulong CompletedAtUnixMs { get; init; }
        public ulong DeadlineUnixMs { get; init; }
        public ulong CooldownUntilUnixMs { get; init; }
        /// <summary>
        /// RewardGroupId has a limit of 36, the same as the payment and correlation ids elsewhere
        /// in this file.
        /// </summary>
        public string RewardGroupId { get; init; } = string.Empty;
        public string StaleReason { get; init; } = string.Empty;
        public IReadOnlyList<QuestObjectiveRow> Objectives { get; init; } = Array.Empty<QuestObjectiveRow>();
        public string Status { get; init; } = string.Empty;

        /// <summary>
        /// MaxObjectives is the bound passed to both WriteCount and ReadCount, so both sides agree
        /// on at most 64 objectives per instance.
        /// </summary>
        public const int MaxObjectives = 64;

        internal void Write(WireWriter w)
        {
            w.WriteU64(InstanceId);
            w.WriteString(PlatformId, 64);
            w.WriteString(QuestId, 512);
            w.WriteU8(State);
            w.WriteU16(Attempt);
            w.WriteU64(AcceptedAtUnixMs);
            w.WriteU64(CompletedAtUnixMs);
            w.WriteU64(DeadlineUnixMs);
            w.WriteU64(CooldownUntilUnixMs);
            w.WriteString(RewardGroupId, 36);
            w.WriteString(StaleReason, 1024);
            // The count goes before the objectives so Read can size its array before decoding
            // them; each QuestObjectiveRow then writes its own fields.
            w.WriteCount(Objectives.Count, MaxObjectives);
            foreach (var objective in Objectives)
                objective.Write(w);
            // Status is the last field, after the variable-length objective block.
            w.WriteString(Status, 256);
        }

        internal static QuestInstanceRow Read(WireReader r)
        {
            // Init-only properties cannot be set after construction, so the fixed leading fields
            // are gathered here first. Object initializer members run in textual order, which
            // keeps these reads in wire order.
            var row = new QuestInstanceRow
            {
                InstanceId = r.ReadU64(),
                PlatformId = r.ReadString(64),
                QuestId = r.ReadString(512),
                State = r.ReadU8(),
                Attempt = r.ReadU16(),
                AcceptedAtUnixMs = r.ReadU64(),
                CompletedAtUnixMs = r.ReadU64(),
                DeadlineUnixMs = r.ReadU64(),
                CooldownUntilUnixMs = r.ReadU64(),
                RewardGroupId = r.ReadString(36),
                StaleReason = r.ReadString(1024),
            };
            // The count is read against the same bound of 64 that Write used. A count of zero
            // gives an empty array, and the loop is skipped.
            var objectiveCount = r.ReadCount(MaxObjectives);
            var objectives = new QuestObjectiveRow[objectiveCount];
            for (var index = 0; index < objectiveCount; index++)
                objectives[index] = QuestObjectiveRow.Read(r);
            // Status can only be read after every objective, because it follows them on the wire.
            var status = r.ReadString(256);
            // A second instance joins the earlier fields with the objectives and Status, which
            // were only known after the loop. The first instance only holds values until this
            // point.
            return new QuestInstanceRow
            {
                Status = status,
                InstanceId = row.InstanceId,
                PlatformId = row.PlatformId,
                QuestId = row.QuestId,
                State = row.State,
                Attempt = row.Attempt,
                AcceptedAtUnixMs = row.AcceptedAtUnixMs,
                CompletedAtUnixMs = row.CompletedAtUnixMs,
                DeadlineUnixMs = row.DeadlineUnixMs,
                CooldownUntilUnixMs = row.CooldownUntilUnixMs,
                RewardGroupId = row.RewardGroupId,
                StaleReason = row.StaleReason,
                Objectives = objectives,
            };
        }
    }

    /// <summary>Bounded quest overview page.</summary>
    public sealed class AdminQuestOverviewResult : IWireMessage
    {
        public ushort MessageType => 259;
        /// <summary>
        /// InReplyToSeq is written first, ahead of the row count, and is copied through without
        /// checks.
        /// </summary>
        public uint InReplyToSeq { get; init; }
        public IReadOnlyList<QuestInstanceRow> Instances { get; init; } = Array.Empty<QuestInstanceRow>();
        /// <summary>
        /// Cursor here has a limit of 32, while the player search cursor allows 256; it defaults to
        /// empty.
        /// </summary>
        public string Cursor { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            // A page holds at most 100 rows. The same literal bound appears in Read, and the two
            // must change together.
            writer.WriteCount(Instances.Count, 100);
            foreach (var row in Instances)
                row.Write(writer);
            // The cursor comes after all rows, so Read reaches it only once every row has been
            // decoded.
            writer.WriteString(Cursor, 32);
        }

        public static AdminQuestOverviewResult Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            var reply = r.ReadU32();
            var count = r.ReadCount(100);
            var rows = new QuestInstanceRow[count];
            for (var index = 0; index < count; index++)
                rows[index] = QuestInstanceRow.Read(r);
            // Cursor is read inside the initializer, which runs after the row loop, matching its
            // place after the rows.
            return new AdminQuestOverviewResult { InReplyToSeq = reply, Instances = rows, Cursor = r.ReadString(32) };
        }
    }

    /// <summary>Player search by stable id or name prefix.</summary>
    public sealed class AdminPlayerSearchRequest : IWireMessage
    {
        public ushort MessageType => 256;
        /// <summary>Kind 1 compares the stable id, kind 2 a name prefix.</summary>
        public byte QueryKind { get; init; } = 2;
        /// <summary>
        /// Query has a limit of 64 whichever QueryKind is chosen.
        /// </summary>
        public string Query { get; init; } = string.Empty;
        public string Cursor { get; init; } = string.Empty;
        /// <summary>
        /// Limit defaults to 50. MaxLimit, 100, is also the bound AdminPlayerSearchResult uses for
        /// its player count.
        /// </summary>
        public byte Limit { get; init; } = 50;

        /// <summary>
        /// ByPlatformId and ByNamePrefix give names to the two QueryKind values. Read copies
        /// QueryKind as whatever byte arrives.
        /// </summary>
        public const byte ByPlatformId = 1;
        public const byte ByNamePrefix = 2;
        public const int MaxLimit = 100;
        /// <summary>
        /// MaxCursorBytes is shared with AdminPlayerSearchResult, so a cursor decoded from a result
        /// fits within the same bound when it is sent back in a request.
        /// </summary>
        public const int MaxCursorBytes = 256;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            // The field order is kind, query, cursor, limit, and Read takes them back in this
            // order.
            writer.WriteU8(QueryKind);
            writer.WriteString(Query, 64);
            writer.WriteString(Cursor, MaxCursorBytes);
            writer.WriteU8(Limit);
        }

        public static AdminPlayerSearchRequest Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            return new AdminPlayerSearchRequest
            {
                QueryKind = r.ReadU8(),
                Query = r.ReadString(64),
                Cursor = r.ReadString(MaxCursorBytes),
                Limit = r.ReadU8(),
            };
        }
    }

    /// <summary>One row of a player search.</summary>
    [SuppressMessage(
        "Major Code Smell",
        "S1210:\"Equals\" and the comparison operators should be overridden when implementing \"IEquatable<T>\"",
        Justification = "Messages are codec-tested wire types; reference equality is the honest identity and value use goes through Write/Read.")]
    public sealed class PlayerSearchItem
    {
        /// <summary>
        /// PlatformId and LastName share a limit of 64.
        /// </summary>
        public string PlatformId { get; init; } = string.Empty;
        public string LastName { get; init; } = string.Empty;
        public ulong FirstSeenUnixMs { get; init; }
        public ulong LastSeenUnixMs { get; init; }
        /// <summary>
        /// SessionCount is a U32 and Online a single bool, written after the two timestamps.
        /// </summary>
        public uint SessionCount { get; init; }
        public bool Online { get; init; }

        internal void Write(WireWriter w)
        {
            w.WriteString(PlatformId, 64);
            w.WriteString(LastName, 64);
            w.WriteU64(FirstSeenUnixMs);
            w.WriteU64(LastSeenUnixMs);
            w.WriteU32(SessionCount);
            w.WriteBool(Online);
        }

        /// <summary>
        /// Read mirrors Write field for field, and the initializer order keeps the wire sequence.
        /// </summary>
        internal static PlayerSearchItem Read(WireReader r) => new PlayerSearchItem
        {
            PlatformId = r.ReadString(64),
            LastName = r.ReadString(64),
            FirstSeenUnixMs = r.ReadU64(),
            LastSeenUnixMs = r.ReadU64(),
            SessionCount = r.ReadU32(),
            Online = r.ReadBool(),
        };
    }

    /// <summary>One page of player search results.</summary>
    public sealed class AdminPlayerSearchResult : IWireMessage
    {
        public ushort MessageType => 257;
        public uint InReplyToSeq { get; init; }
        public IReadOnlyList<PlayerSearchItem> Players { get; init; } = Array.Empty<PlayerSearchItem>();
        public string Cursor { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            // The player count is bounded by the request's MaxLimit, 100, on both Write and Read.
            writer.WriteCount(Players.Count, AdminPlayerSearchRequest.MaxLimit);
            foreach (var player in Players)
                player.Write(writer);
            // The cursor uses the request's MaxCursorBytes, 256, so the next request can carry it
            // unchanged.
            writer.WriteString(Cursor, AdminPlayerSearchRequest.MaxCursorBytes);
        }

        public static AdminPlayerSearchResult Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            var reply = r.ReadU32();
            var count = r.ReadCount(AdminPlayerSearchRequest.MaxLimit);
            var players = new PlayerSearchItem[count];
            for (var index = 0; index < count; index++)
                players[index] = PlayerSearchItem.Read(r);
            return new AdminPlayerSearchResult { InReplyToSeq = reply, Players = players, Cursor = r.ReadString(AdminPlayerSearchRequest.MaxCursorBytes) };
        }
    }

    /// <summary>A bounded, filtered slice of the durable administrator feed.</summary>
    public sealed class AdminLogSearchRequest : IWireMessage
    {
        public ushort MessageType => 260;
        /// <summary>
        /// FromUnixMs and ToUnixMs are unsigned Unix milliseconds, and Read does not compare them
        /// with each other.
        /// </summary>
        public ulong FromUnixMs { get; init; }
        public ulong ToUnixMs { get; init; }
        public string PlatformId { get; init; } = string.Empty;
        /// <summary>
        /// Categories is written as a plain U32, and this code does not interpret its bits.
        /// </summary>
        public uint Categories { get; init; }
        public string TextFilter { get; init; } = string.Empty;
        /// <summary>
        /// FilterMode is a raw byte passed through without checks.
        /// </summary>
        public byte FilterMode { get; init; }
        public string Cursor { get; init; } = string.Empty;
        /// <summary>
        /// Limit defaults to 100 and is a byte, so it can carry at most 255 on the wire. MaxLimit,
        /// 200, is the bound AdminLogSearchResult uses for its row count.
        /// </summary>
        public byte Limit { get; init; } = 100;

        public const int MaxLimit = 200;
        /// <summary>31 days.</summary>
        public const ulong MaxRangeMs = 31UL * 24UL * 3600UL * 1000UL;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteU64(FromUnixMs);
            writer.WriteU64(ToUnixMs);
            writer.WriteString(PlatformId, 64);
            writer.WriteU32(Categories);
            writer.WriteString(TextFilter, 128);
            writer.WriteU8(FilterMode);
            // The cursor limit here is 32, matching AdminLogSearchResult.
            writer.WriteString(Cursor, 32);
            writer.WriteU8(Limit);
        }

        public static AdminLogSearchRequest Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            return new AdminLogSearchRequest
            {
                FromUnixMs = r.ReadU64(),
                ToUnixMs = r.ReadU64(),
                PlatformId = r.ReadString(64),
                Categories = r.ReadU32(),
                TextFilter = r.ReadString(128),
                FilterMode = r.ReadU8(),
                Cursor = r.ReadString(32),
                Limit = r.ReadU8(),
            };
        }
    }

    /// <summary>One row of the administrator log search.</summary>
    public sealed class LogSearchItem
    {
        /// <summary>
        /// EventId and AtUnixMs lead each row as U64 values.
        /// </summary>
        public ulong EventId { get; init; }
        public ulong AtUnixMs { get; init; }
        public string PlatformId { get; init; } = string.Empty;
        /// <summary>
        /// Category, Outcome and Severity are raw numbers copied through without range checks.
        /// </summary>
        public byte Category { get; init; }
        public string Event { get; init; } = string.Empty;
        public string SubjectId { get; init; } = string.Empty;
        public string SubjectSub { get; init; } = string.Empty;
        /// <summary>
        /// Detail has the largest string limit in the row, 2048.
        /// </summary>
        public string Detail { get; init; } = string.Empty;
        public ushort Outcome { get; init; }
        public byte Severity { get; init; }
        public string CorrelationId { get; init; } = string.Empty;
        public string PlayerName { get; init; } = string.Empty;
        /// <summary>
        /// PosX and PosZ are written even when HasPosition is false. This gives every row the same
        /// field sequence, so Read never branches on the flag.
        /// </summary>
        public bool HasPosition { get; init; }
        public int PosX { get; init; }
        public int PosZ { get; init; }

        internal void Write(WireWriter w)
        {
            w.WriteU64(EventId);
            w.WriteU64(AtUnixMs);
            w.WriteString(PlatformId, 64);
            w.WriteU8(Category);
            w.WriteString(Event, 64);
            w.WriteString(SubjectId, 512);
            w.WriteString(SubjectSub, 256);
            w.WriteString(Detail, 2048);
            w.WriteU16(Outcome);
            w.WriteU8(Severity);
            w.WriteString(CorrelationId, 36);
            w.WriteString(PlayerName, 64);
            w.WriteBool(HasPosition);
            // The signed coordinate is reinterpreted bit for bit as unsigned. For example, -5 goes
            // out as 4294967291, and Read's cast back to int gives -5 again. The unchecked keeps
            // this from throwing in a checked context.
            w.WriteU32(unchecked((uint)PosX));
            w.WriteU32(unchecked((uint)PosZ));
        }

        internal static LogSearchItem Read(WireReader r) => new LogSearchItem
        {
            EventId = r.ReadU64(),
            AtUnixMs = r.ReadU64(),
            PlatformId = r.ReadString(64),
            Category = r.ReadU8(),
            Event = r.ReadString(64),
            SubjectId = r.ReadString(512),
            SubjectSub = r.ReadString(256),
            Detail = r.ReadString(2048),
            Outcome = r.ReadU16(),
            Severity = r.ReadU8(),
            CorrelationId = r.ReadString(36),
            PlayerName = r.ReadString(64),
            HasPosition = r.ReadBool(),
            PosX = unchecked((int)r.ReadU32()),
            PosZ = unchecked((int)r.ReadU32()),
        };
    }

    /// <summary>One page of log search results.</summary>
    public sealed class AdminLogSearchResult : IWireMessage
    {
        public ushort MessageType => 261;
        public uint InReplyToSeq { get; init; }
        public IReadOnlyList<LogSearchItem> Rows { get; init; } = Array.Empty<LogSearchItem>();
        public string Cursor { get; init; } = string.Empty;
        /// <summary>The server's offset from UTC in minutes.</summary>
        public short ServerUtcOffsetMinutes { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            // A page holds up to AdminLogSearchRequest.MaxLimit rows, which is 200.
            writer.WriteCount(Rows.Count, AdminLogSearchRequest.MaxLimit);
            foreach (var row in Rows)
                row.Write(writer);
            writer.WriteString(Cursor, 32);
            // The signed offset is sent as its two's-complement ushort: -60 becomes 65476, and
            // Read turns that back into -60.
            writer.WriteU16(unchecked((ushort)ServerUtcOffsetMinutes));
        }

        public static AdminLogSearchResult Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            var reply = r.ReadU32();
            var count = r.ReadCount(AdminLogSearchRequest.MaxLimit);
            var rows = new LogSearchItem[count];
            for (var index = 0; index < count; index++)
                rows[index] = LogSearchItem.Read(r);
            var cursor = r.ReadString(32);
            // The unchecked cast restores the sign from the raw U16 before the range test.
            var offset = unchecked((short)r.ReadU16());
            // No real offset strays past fourteen hours.
            if (offset is < -840 or > 840)
                throw new WireException(ErrorCode.FieldInvalid, "A time zone is at most 14 hours from UTC.");
            // Only an offset within ±840, that is 14 × 60 minutes, reaches this point. The check
            // happens on Read alone, so an out-of-range value makes the whole page, rows included,
            // fail to decode.
            return new AdminLogSearchResult
            {
                InReplyToSeq = reply,
                Rows = rows,
                Cursor = cursor,
                ServerUtcOffsetMinutes = offset,
            };
        }
    }

    /// <summary>
    /// One request to the administrator editors: a method, a path, a query and a
    /// body; the answer comes back in <see cref="AdminWebPart"/> slices.
    /// </summary>
    [SuppressMessage(
        "Major Code Smell",
        "S1210:\"Equals\" and the comparison operators should be overridden when implementing \"IEquatable<T>\"",
        Justification = "Messages are codec-tested wire types; reference equality is the honest identity and value use goes through Write/Read.")]
    public sealed class AdminWebRequest : IWireMessage
    {
        public ushort MessageType => 264;
        /// <summary>A token chosen by the caller; every answer slice carries it back.</summary>
        public uint Id { get; init; }
        /// <summary>
        /// Method defaults to GET and Path to /, and Read checks neither against any list.
        /// </summary>
        public string Method { get; init; } = "GET";
        /// <summary>A path without its query.</summary>
        public string Path { get; init; } = "/";
        /// <summary>
        /// Query pairs keep their list order, and duplicate names are allowed. Read rebuilds them
        /// as an array in the same order.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> Query { get; init; } = Array.Empty<KeyValuePair<string, string>>();
        public string ContentType { get; init; } = string.Empty;
        /// <summary>
        /// Body defaults to ByteString.Empty and is sent as a blob.
        /// </summary>
        public ByteString Body { get; init; } = ByteString.Empty;

        public const int MaxPathBytes = 1024;
        public const int MaxQuery = 32;
        public const int MaxQueryNameBytes = 64;
        public const int MaxQueryValueBytes = 2048;
        /// <summary>
        /// 200 × 1024 = 204,800, the largest body a single request carries. Answers, by contrast,
        /// come back split into AdminWebPart slices.
        /// </summary>
        public const int MaxBodyBytes = 200 * 1024;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(Id);
            // The method has a limit of 8.
            writer.WriteString(Method, 8);
            writer.WriteString(Path, MaxPathBytes);
            // Up to 32 pairs are sent, each as its name and then its value, so Read takes two
            // strings per pair.
            writer.WriteCount(Query.Count, MaxQuery);
            foreach (var pair in Query)
            {
                writer.WriteString(pair.Key, MaxQueryNameBytes);
                writer.WriteString(pair.Value, MaxQueryValueBytes);
            }
            writer.WriteString(ContentType, 128);
            // The body is the last field.
            writer.WriteBlob(Body, MaxBodyBytes);
        }

        public static AdminWebRequest Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            var id = r.ReadU32();
            var method = r.ReadString(8);
            var path = r.ReadString(MaxPathBytes);
            var pairs = r.ReadCount(MaxQuery);
            var query = new KeyValuePair<string, string>[pairs];
            for (var index = 0; index < pairs; index++)
                query[index] = new KeyValuePair<string, string>(r.ReadString(MaxQueryNameBytes), r.ReadString(MaxQueryValueBytes));
            var contentType = r.ReadString(128);
            var body = r.ReadBlob(MaxBodyBytes);
            return new AdminWebRequest { Id = id, Method = method, Path = path, Query = query, ContentType = contentType, Body = body };
        }
    }

    /// <summary>
    /// One slice of the answer to a <see cref="AdminWebRequest"/>: the status,
    /// the content type and an answer too large for one frame carried in order.
    /// </summary>
    [SuppressMessage(
        "Major Code Smell",
        "S1210:\"Equals\" and the comparison operators should be overridden when implementing \"IEquatable<T>\"",
        Justification = "Messages are codec-tested wire types; reference equality is the honest identity and value use goes through Write/Read.")]
    public sealed class AdminWebPart : IWireMessage
    {
        public ushort MessageType => 265;
        /// <summary>
        /// Id matches the AdminWebRequest.Id being answered, so slices of one answer can be grouped
        /// by it.
        /// </summary>
        public uint Id { get; init; }
        /// <summary>
        /// Status, ContentType and CacheControl are written in every slice, and Read does not
        /// compare them across slices.
        /// </summary>
        public ushort Status { get; init; }
        public string ContentType { get; init; } = string.Empty;
        public string CacheControl { get; init; } = string.Empty;
        /// <summary>The whole answer's length.</summary>
        public uint TotalBytes { get; init; }
        /// <summary>
        /// Offset is where this slice starts within the whole answer.
        /// </summary>
        public uint Offset { get; init; }
        /// <summary>
        /// Last adds Offset and Slice.Length in ulong, so the sum cannot wrap. With TotalBytes
        /// 70,000 and 32,768-byte slices, the offsets are 0, 32,768 and 65,536. The third slice
        /// holds 4,464 bytes, and 65,536 + 4,464 = 70,000, so only it is Last. An empty answer,
        /// with TotalBytes 0 and an empty slice at offset 0, is Last at once.
        /// </summary>
        public ByteString Slice { get; init; } = ByteString.Empty;
        /// <summary>The slice that ends the answer.</summary>
        public bool Last => (ulong)Offset + (ulong)Slice.Length >= TotalBytes;

        /// <summary>
        /// A slice holds at most 32 × 1024 = 32,768 bytes, and a whole answer at most 24 × 1024 ×
        /// 1024 = 25,165,824 bytes, so a full-size answer takes 768 slices.
        /// </summary>
        public const int MaxSliceBytes = 32 * 1024;
        public const int MaxTotalBytes = 24 * 1024 * 1024;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(Id);
            writer.WriteU16(Status);
            writer.WriteString(ContentType, 128);
            writer.WriteString(CacheControl, 128);
            // The slice bytes go last, after the declared total and the offset.
            writer.WriteU32(TotalBytes);
            writer.WriteU32(Offset);
            writer.WriteBlob(Slice, MaxSliceBytes);
        }

        public static AdminWebPart Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            var id = r.ReadU32();
            var status = r.ReadU16();
            var contentType = r.ReadString(128);
            var cacheControl = r.ReadString(128);
            var total = r.ReadU32();
            var offset = r.ReadU32();
            var slice = r.ReadBlob(MaxSliceBytes);
            // Read rejects a declared total over 25,165,824 and any slice that overshoots its
            // total. For example, a total of 1,000 with offset 900 and a 200-byte slice reaches
            // 1,100 and throws SizeLimit. The ulong casts mean offset 4,294,967,295 with a
            // one-byte slice is caught instead of wrapping to 0.
            if ((ulong)total > MaxTotalBytes || (ulong)offset + (ulong)slice.Length > (ulong)total)
                throw new WireException(ErrorCode.SizeLimit, "An editor answer's slice runs past its declared length.");
            return new AdminWebPart
            {
                Id = id,
                Status = status,
                ContentType = contentType,
                CacheControl = cacheControl,
                TotalBytes = total,
                Offset = offset,
                Slice = slice,
            };
        }
    }

    /// <summary>A request to pay these items into a till.</summary>
    public sealed class PaymentRequest : IWireMessage
    {
        public ushort MessageType => 73;
        public uint InReplyToSeq { get; init; }
        public string PaymentId { get; init; } = string.Empty;
        /// <summary>
        /// TillUser is signed and written as an I64, unlike the unsigned TillId and TillRevision.
        /// </summary>
        public long TillUser { get; init; }
        public uint TillId { get; init; }
        public uint TillRevision { get; init; }
        public IReadOnlyList<ShopCost> Items { get; init; } = Array.Empty<ShopCost>();
        public string Purpose { get; init; } = string.Empty;
        public bool UpTo { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            // PaymentId and Purpose go through WireText.Clip with the same limit they are written
            // with, 36 and 128. Read applies only the limit.
            writer.WriteString(WireText.Clip(PaymentId, 36), 36);
            writer.WriteI64(TillUser);
            writer.WriteU32(TillId);
            writer.WriteU32(TillRevision);
            // ShopCost.WriteList encodes the item list, and Read must pair it with
            // ShopCost.ReadList at the same position.
            ShopCost.WriteList(writer, Items);
            writer.WriteString(WireText.Clip(Purpose, 128), 128);
            // UpTo is the final field.
            writer.WriteBool(UpTo);
        }

        public static PaymentRequest Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            // Initializer members run in textual order, so this list must mirror Write exactly.
            return new PaymentRequest
            {
                InReplyToSeq = r.ReadU32(),
                PaymentId = r.ReadString(36),
                TillUser = r.ReadI64(),
                TillId = r.ReadU32(),
                TillRevision = r.ReadU32(),
                Items = ShopCost.ReadList(r),
                Purpose = r.ReadString(128),
                UpTo = r.ReadBool(),
            };
        }
    }

    /// <summary>How the payment answers: what was marked, what was paid and why.</summary>
    public sealed class PaymentMade : IWireMessage
    {
        public ushort MessageType => 74;
        public string PaymentId { get; init; } = string.Empty;
        /// <summary>
        /// Moved is a single bool. Marked and Paid are separate ShopCost lists, each written by its
        /// own WriteList call.
        /// </summary>
        public bool Moved { get; init; }
        public string Detail { get; init; } = string.Empty;
        public IReadOnlyList<ShopCost> Marked { get; init; } = Array.Empty<ShopCost>();
        public IReadOnlyList<ShopCost> Paid { get; init; } = Array.Empty<ShopCost>();

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            // The order is id, Moved, Detail, Marked, then Paid. Both lists use the same encoding,
            // so swapping them would not be detectable on the wire, and both sides must keep this
            // order.
            writer.WriteString(PaymentId, 36);
            writer.WriteBool(Moved);
            writer.WriteString(WireText.Clip(Detail, 128), 128);
            ShopCost.WriteList(writer, Marked);
            ShopCost.WriteList(writer, Paid);
        }

        public static PaymentMade Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            return new PaymentMade
            {
                PaymentId = r.ReadString(36),
                Moved = r.ReadBool(),
                Detail = r.ReadString(128),
                Marked = ShopCost.ReadList(r),
                Paid = ShopCost.ReadList(r),
            };
        }
    }

    /// <summary>One bank account: what the player has on deposit in that currency.</summary>
    public sealed class BankAccount
    {
        public string CurrencyId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Item { get; init; } = string.Empty;
        /// <summary>
        /// Units is a signed 64-bit amount, and nothing here rejects negative values.
        /// </summary>
        public long Units { get; init; }
        public string Label { get; init; } = string.Empty;

        internal void Write(WireWriter w)
        {
            // Each string is clipped to and written with the same limit: 128 for the currency id,
            // 64 for the rest.
            w.WriteString(WireText.Clip(CurrencyId, 128), 128);
            w.WriteString(WireText.Clip(Name, 64), 64);
            w.WriteString(WireText.Clip(Item, 64), 64);
            w.WriteI64(Units);
            w.WriteString(WireText.Clip(Label, 64), 64);
        }

        internal static BankAccount Read(WireReader r) => new BankAccount
        {
            CurrencyId = r.ReadString(128),
            Name = r.ReadString(64),
            Item = r.ReadString(64),
            Units = r.ReadI64(),
            Label = r.ReadString(64),
        };
    }

    /// <summary>The bank's state: its title and the player's accounts.</summary>
    public sealed class BankState : IWireMessage
    {
        public ushort MessageType => 75;
        public uint InReplyToSeq { get; init; }
        public string NpcId { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        /// <summary>
        /// At most MaxAccounts, 16, accounts, with the same bound on Write and Read.
        /// </summary>
        public IReadOnlyList<BankAccount> Accounts { get; init; } = Array.Empty<BankAccount>();
        /// <summary>False is an answered no, with <see cref="Text"/> saying why.</summary>
        public bool Ok { get; init; } = true;
        /// <summary>
        /// Text is clipped to 256 on Write and gives the reason when Ok is false.
        /// </summary>
        public string Text { get; init; } = string.Empty;

        public const int MaxAccounts = 16;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            writer.WriteString(WireText.Clip(NpcId, 128), 128);
            writer.WriteString(WireText.Clip(Title, 128), 128);
            writer.WriteCount(Accounts.Count, MaxAccounts);
            foreach (var account in Accounts) account.Write(writer);
            // Ok and Text come after the accounts, so a refusal still writes an account count,
            // zero when the list is empty.
            writer.WriteBool(Ok);
            writer.WriteString(WireText.Clip(Text, 256), 256);
        }

        public static BankState Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            var reply = r.ReadU32();
            var npc = r.ReadString(128);
            var title = r.ReadString(128);
            var count = r.ReadCount(MaxAccounts);
            // The list is presized to the decoded count, which ReadCount has already bounded by
            // 16.
            var accounts = new List<BankAccount>(count);
            for (var i = 0; i < count; i++) accounts.Add(BankAccount.Read(r));
            // Ok is read before Text because initializer members run in order, matching Write.
            return new BankState
            {
                InReplyToSeq = reply,
                NpcId = npc,
                Title = title,
                Accounts = accounts,
                Ok = r.ReadBool(),
                Text = r.ReadString(256),
            };
        }
    }

    /// <summary>
    /// The three request kinds are byte codes running from 1 to 3 without gaps, so IsKnown can use
    /// one range test.
    /// </summary>
    public static class BankRequestKind
    {
        public const byte Look = 1;
        public const byte Deposit = 2;
        public const byte Withdraw = 3;

        /// <summary>
        /// IsKnown accepts exactly 1, 2 and 3; 0 and 4 through 255 return false. A new kind placed
        /// after Withdraw must widen this range.
        /// </summary>
        public static bool IsKnown(byte kind) => kind is >= Look and <= Withdraw;
    }

    /// <summary>Look at the accounts, or move an amount between the hand and the account.</summary>
    public sealed class BankRequest : IWireMessage
    {
        public ushort MessageType => 76;
        public string NpcId { get; init; } = string.Empty;
        /// <summary>
        /// Kind defaults to Look.
        /// </summary>
        public byte Kind { get; init; } = BankRequestKind.Look;
        public string CurrencyId { get; init; } = string.Empty;
        /// <summary>
        /// Amount is a signed I64 and is read back as any value.
        /// </summary>
        public long Amount { get; init; }

        public const long MaxAmount = 9999;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            // Write sends Kind as given; the kind is checked on the receiving side in Read.
            writer.WriteString(NpcId, 128);
            writer.WriteU8(Kind);
            writer.WriteString(CurrencyId, 128);
            writer.WriteI64(Amount);
        }

        public static BankRequest Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            var npc = r.ReadString(128);
            var kind = r.ReadU8();
            // Kind is checked right after it is read, before the currency and amount. An unknown
            // kind such as 7 throws FieldInvalid, and the rest of the payload is left unread.
            if (!BankRequestKind.IsKnown(kind))
                throw new WireException(ErrorCode.FieldInvalid, "Unknown bank request kind " + kind + ".");
            return new BankRequest
            {
                NpcId = npc,
                Kind = kind,
                CurrencyId = r.ReadString(128),
                Amount = r.ReadI64(),
            };
        }
    }

    /// <summary>One swing at live creatures by their uids.</summary>
    public sealed class CreatureHits : IWireMessage
    {
        public ushort MessageType => 186;
        /// <summary>
        /// Each uid has a limit of MaxUidBytes, 48, and there are at most MaxUids, 32.
        /// </summary>
        public IReadOnlyList<string> Uids { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Creature and player uid pairs; read only when bytes remain after the uids.
        /// </summary>
        public IReadOnlyList<(string CreatureUid, string PlayerUid)> TameHits { get; init; } =
            Array.Empty<(string, string)>();

        public const int MaxUids = 32;
        public const int MaxTameHits = 32;
        public const int MaxUidBytes = 48;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteCount(Uids.Count, MaxUids);
            foreach (var uid in Uids)
                writer.WriteString(uid, MaxUidBytes);
            // Write always appends the tame count, zero when TameHits is empty, so every payload
            // it produces includes the tame section.
            writer.WriteCount(TameHits.Count, MaxTameHits);
            foreach (var (c, p) in TameHits)
            {
                writer.WriteString(c, MaxUidBytes);
                writer.WriteString(p, MaxUidBytes);
            }
        }

        public static CreatureHits Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            var count = r.ReadCount(MaxUids);
            var uids = new string[count];
            for (var index = 0; index < count; index++)
                uids[index] = r.ReadString(MaxUidBytes);
            // The empty default means a payload that ends right after the uids decodes with no
            // tame hits.
            var taming = Array.Empty<(string, string)>();
            // Remaining decides whether the tame section is present. With two uids and nothing
            // after them, TameHits stays empty; any bytes left over are taken as a tame count and
            // its pairs.
            if (r.Remaining > 0)
            {
                var tn = r.ReadCount(MaxTameHits);
                taming = new (string, string)[tn];
                for (var k = 0; k < tn; k++)
                    taming[k] = (r.ReadString(MaxUidBytes), r.ReadString(MaxUidBytes));
            }

            return new CreatureHits { Uids = uids, TameHits = taming };
        }
    }

    /// <summary>Asks for the creature catalogue.</summary>
    public sealed class AdminCreatureListRequest : IWireMessage
    {
        public ushort MessageType => 276;

        public void Write(WireWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            // The request has no fields, yet one zero byte is written as its body, and Read must
            // consume exactly this byte.
            writer.WriteU8(0);
        }

        public static AdminCreatureListRequest Read(WireReader r)
        {
            if (r is null)
                throw new ArgumentNullException(nameof(r));
            // The byte's value is discarded without a check, and each decode returns a new empty
            // request.
            r.ReadU8();
            return new AdminCreatureListRequest();
        }
    }

    /// <summary>One entry of the creature catalogue.</summary>
    public sealed class CreatureRow
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Base { get; init; } = string.Empty;
        /// <summary>
        /// Level defaults to 1 and fits in a byte, 0 to 255.
        /// </summary>
        public byte Level { get; init; } = 1;
        public bool Boss { get; init; }
        /// <summary>The scale in hundredths; 100 = unscaled.</summary>
        public ushort ScaleCenti { get; init; } = 100;
        /// <summary>
        /// Alive is a U16, so it runs from 0 to 65,535.
        /// </summary>
        public ushort Alive { get; init; }

        internal void Write(WireWriter w)
        {
            // Id and Base share a limit of 128; Name has 64.
            w.WriteString(Id, 128);
            w.WriteString(Name, 64);
            w.WriteString(Base, 128);
            w.WriteU8(Level);
            w.WriteBool(Boss);
            w.WriteU16(ScaleCenti);
            w.WriteU16(Alive);
        }

        internal static CreatureRow Read(WireReader r) => new CreatureRow
        {
            Id = r.ReadString(128),
            Name = r.ReadString(64),
            Base = r.ReadString(128),
            Level = r.ReadU8(),
            Boss = r.ReadBool(),
            ScaleCenti = r.ReadU16(),
            Alive = r.ReadU16(),
        };
    }

    /// <summary>One spawner definition, with its look reference.</summary>
    public sealed class SpawnerRow
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// Altar is one bool written between Name and Look.
        /// </summary>
        public bool Altar { get; init; }
        public string Look { get; init; } = string.Empty;

        internal void Write(WireWriter w)
        {
            w.WriteString(Id, 128);
            w.WriteString(Name, 64);
            w.WriteBool(Altar);
            w.WriteString(Look, 128);
        }

        internal static SpawnerRow Read(WireReader r) => new SpawnerRow
        {
            Id = r.ReadString(128),
            Name = r.ReadString(64),
            Altar = r.ReadBool(),
            Look = r.ReadString(128),
        };
    }

    /// <summary>One placed spawner with its position.</summary>
    public sealed class SpawnerPlacementRow
    {
        public ulong PlacementId { get; init; }
        public string SpawnerId { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        /// <summary>
        /// Spot defaults to NpcSpot.Zero and encodes itself through NpcSpot.Write and NpcSpot.Read,
        /// between Label and Alive.
        /// </summary>
        public NpcSpot Spot { get; init; } = NpcSpot.Zero;
        public ushort Alive { get; init; }

        internal void Write(WireWriter w)
        {
            // PlacementId leads as a U64, followed by the spawner id, which has a limit of 128.
            w.WriteU64(PlacementId);
            w.WriteString(SpawnerId, 128);
            w.WriteString(Label, 64);
            Spot.Write(w);
            w.WriteU16(Alive);
        }

        internal static SpawnerPlacementRow Read(WireReader r) => new SpawnerPlacementRow
        {
            PlacementId = r.ReadU64(),
            SpawnerId = r.ReadString(128),
            Label = r.ReadString(64),
            Spot = NpcSpot.Read(r),
            Alive = r.ReadU16(),
        };
    }
}
