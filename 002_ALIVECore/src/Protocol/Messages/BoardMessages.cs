using System;

namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>
    /// Ask for an alive notice board's current dispatch and the notices around it.
    /// </summary>
    public sealed class BoardOpenRequest : IWireMessage
    {
        public ushort MessageType => MessageTypes.BoardOpenReq;

        /// <summary>
        /// Ids at or past BoardState.VillagerBase name villagers rather than fixed posts. Both
        /// kinds travel in this one field.
        /// </summary>
        public uint ObjectId { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(ObjectId);
        }

        public static BoardOpenRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new BoardOpenRequest { ObjectId = r.ReadU32() };
        }
    }

    /// <summary>
    /// Ask a board to hand out the quest named by QuestId.
    /// </summary>
    public sealed class BoardTakeRequest : IWireMessage
    {
        public ushort MessageType => MessageTypes.BoardTakeReq;

        public uint ObjectId { get; init; }
        public string QuestId { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(ObjectId);
            // Bounded at 128 on both sides, the same bound BoardNotice uses for its QuestId.
            writer.WriteString(QuestId, 128);
        }

        public static BoardTakeRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new BoardTakeRequest
            {
                ObjectId = r.ReadU32(),
                QuestId = r.ReadString(128),
            };
        }
    }

    /// <summary>
    /// Ask the board to collect what has grown for the quest instance InstanceId.
    /// </summary>
    public sealed class BoardCollectRequest : IWireMessage
    {
        /// <summary>
        /// Collect, HandIn, Parcel and GiveUp requests share one layout: a u32 ObjectId, then a u64
        /// InstanceId. Only the message type tells them apart, so a receiver must dispatch on the
        /// type, never on the bytes.
        /// </summary>
        public ushort MessageType => MessageTypes.BoardCollectReq;

        public uint ObjectId { get; init; }

        public ulong InstanceId { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(ObjectId);
            writer.WriteU64(InstanceId);
        }

        public static BoardCollectRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new BoardCollectRequest { ObjectId = r.ReadU32(), InstanceId = r.ReadU64() };
        }
    }

    /// <summary>
    /// Ask to hand in the parcel held for the quest instance InstanceId.
    /// </summary>
    public sealed class BoardHandInRequest : IWireMessage
    {
        public ushort MessageType => MessageTypes.BoardHandInReq;

        public uint ObjectId { get; init; }

        public ulong InstanceId { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(ObjectId);
            writer.WriteU64(InstanceId);
        }

        public static BoardHandInRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new BoardHandInRequest { ObjectId = r.ReadU32(), InstanceId = r.ReadU64() };
        }
    }

    /// <summary>
    /// Ask the board for the parcel of the quest instance InstanceId.
    /// </summary>
    public sealed class BoardParcelRequest : IWireMessage
    {
        public ushort MessageType => MessageTypes.BoardParcelReq;

        public uint ObjectId { get; init; }

        public ulong InstanceId { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(ObjectId);
            writer.WriteU64(InstanceId);
        }

        public static BoardParcelRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new BoardParcelRequest { ObjectId = r.ReadU32(), InstanceId = r.ReadU64() };
        }
    }

    /// <summary>
    /// What a board grew: Item counted under InstanceId, Count of it, and the
    /// board's own Words for it.
    /// </summary>
    public sealed class JobParcelBack : IWireMessage
    {
        /// <summary>
        /// The most a reading may carry; counts past this are clamped.
        /// </summary>
        public const int MaxCount = 100;

        public ushort MessageType => MessageTypes.JobParcelBack;

        public ulong InstanceId { get; init; }
        public string Item { get; init; } = string.Empty;

        /// <summary>
        /// How many were counted.
        /// </summary>
        public int Count { get; init; }

        /// <summary>
        /// The board's own words for it, if it gave any.
        /// </summary>
        public string Words { get; init; } = string.Empty;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU64(InstanceId);
            writer.WriteString(Item, 128);
            // Clamped into 0..MaxCount before the narrowing cast, so -5 goes out as 0 and 250 as
            // 100. Without the lower clamp, a negative count would wrap to a large u16.
            writer.WriteU16((ushort)Math.Max(0, Math.Min(MaxCount, Count)));
            writer.WriteString(Words, 256);
        }

        public static JobParcelBack Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new JobParcelBack
            {
                InstanceId = r.ReadU64(),
                Item = r.ReadString(128),
                Count = Math.Min(MaxCount, (int)r.ReadU16()),
                Words = r.ReadString(256),
            };
        }
    }

    /// <summary>
    /// Ask to give up the quest instance InstanceId.
    /// </summary>
    public sealed class JobGiveUpRequest : IWireMessage
    {
        public ushort MessageType => MessageTypes.JobGiveUpReq;

        public uint ObjectId { get; init; }

        public ulong InstanceId { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(ObjectId);
            writer.WriteU64(InstanceId);
        }

        public static JobGiveUpRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new JobGiveUpRequest { ObjectId = r.ReadU32(), InstanceId = r.ReadU64() };
        }
    }
}
