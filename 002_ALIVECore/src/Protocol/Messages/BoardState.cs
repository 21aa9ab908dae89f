using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>
    /// What a notice is open to right now.
    /// </summary>
    public enum BoardNoticeState : byte
    {
        /// <summary>Free to take.</summary>
        Open = 0,

        /// <summary>This player holds it.</summary>
        Held = 1,

        /// <summary>Gone to someone else.</summary>
        Taken = 2,

        /// <summary>This player's, done, and to be paid at this board.</summary>
        ReadyHere = 3,

        /// <summary>This player has done it this posting.</summary>
        Done = 4,

        /// <summary>Its gates, or its roll, keep this player from taking it.</summary>
        Locked = 5,

        /// <summary>This player holds as many jobs as the board allows.</summary>
        TooMany = 6,

        // The server's and the board panel's names for the same states.
        Available = Open,
        Mine = Held,
        Accepted = Held,
        Paid = ReadyHere,
        Collected = Done,
        Declined = Locked,
        StoodDown = TooMany,
    }

    /// <summary>One notice as a board lists it.</summary>
    public sealed class BoardNotice
    {
        public string QuestId { get; init; } = string.Empty;

        /// <summary>The quest's own words.</summary>
        public string Words { get; init; } = string.Empty;

        public string Kind { get; init; } = string.Empty;

        /// <summary>The guild's pay in words.</summary>
        public string Pay { get; init; } = string.Empty;

        /// <summary>Where the parcel pays.</summary>
        public string HandIn { get; init; } = string.Empty;

        public BoardNoticeState State { get; init; }

        /// <summary>What last happened to it.</summary>
        public string Note { get; init; } = string.Empty;

        public bool Standing { get; init; }

        /// <summary>
        /// The quest instance this notice belongs to, 0 where there is none.
        /// </summary>
        public ulong InstanceId { get; init; }

        /// <summary>
        /// No null check. Only BoardState calls this, from its own Write. The field order here must
        /// match Read exactly.
        /// </summary>
        internal void Write(WireWriter w)
        {
            w.WriteString(QuestId, 128);
            w.WriteString(Words, 512);
            w.WriteString(Kind, 64);
            w.WriteString(Pay, 256);
            w.WriteString(HandIn, 128);
            // Sent as the enum's byte value. Read casts the byte straight back, so a value outside
            // 0–6 arrives as an unnamed BoardNoticeState.
            w.WriteU8((byte)State);
            w.WriteString(Note, 256);
            w.WriteBool(Standing);
            w.WriteU64(InstanceId);
        }

        internal static BoardNotice Read(WireReader r)
        {
            return new BoardNotice
            {
                QuestId = r.ReadString(128),
                Words = r.ReadString(512),
                Kind = r.ReadString(64),
                Pay = r.ReadString(256),
                HandIn = r.ReadString(128),
                State = (BoardNoticeState)r.ReadU8(),
                Note = r.ReadString(256),
                Standing = r.ReadBool(),
                InstanceId = r.ReadU64(),
            };
        }
    }

    /// <summary>
    /// An alive notice board as that player's guild stands with it: the dispatch at the
    /// board, or the notices around it.
    /// </summary>
    public sealed class BoardState : IWireMessage
    {
        public const int MaxNotices = 32;

        /// <summary>
        /// An object id at or past this names a villager, not a fixed post.
        /// </summary>
        public const uint VillagerBase = 0x80000000u;

        public const int MaxReputationBytes = 256;

        /// <summary>
        /// 0x80000000 is the top bit of a u32. Villagers take the upper half of the id range, e.g.
        /// 0x80000001, and fixed posts take the lower half.
        /// </summary>
        public static bool IsVillager(uint objectId) => objectId >= VillagerBase;

        public ushort MessageType => MessageTypes.BoardState;

        /// <summary>Correlates with the request it answers.</summary>
        public uint InReplyToSeq { get; init; }

        /// <summary>The board this is for.</summary>
        public uint ObjectId { get; init; }

        public string Title { get; init; } = string.Empty;

        /// <summary>What is open to this player now, said by the guild.</summary>
        public string Subtitle { get; init; } = string.Empty;

        public uint Posting { get; init; }

        /// <summary>The next notice along the board, or empty where there is only one.</summary>
        public string Next { get; init; } = string.Empty;

        /// <summary>The guild's yards by title.</summary>
        public string Jobs { get; init; } = string.Empty;

        public string Handed { get; init; } = string.Empty;

        public string Reputation { get; init; } = string.Empty;

        public string WhyNot { get; init; } = string.Empty;

        /// <summary>The notices asked about, as each stands this player right now.</summary>
        public IReadOnlyList<BoardNotice> Notices { get; init; } = Array.Empty<BoardNotice>();

        /// <summary>
        /// One line per notice, in the board's own order.
        /// </summary>
        public IReadOnlyList<string> Given { get; init; } = Array.Empty<string>();

        /// <summary>
        /// One line per notice, in the board's own order.
        /// </summary>
        public IReadOnlyList<string> Parcels { get; init; } = Array.Empty<string>();

        /// <summary>
        /// What each hand-in will do with the parcel held for it, one line per notice,
        /// in the board's own order.
        /// </summary>
        public IReadOnlyList<string> HandIns { get; init; } = Array.Empty<string>();

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            writer.WriteU32(ObjectId);
            writer.WriteString(Title, 64);
            writer.WriteString(Subtitle, 128);
            writer.WriteU32(Posting);
            writer.WriteString(Next, 128);
            writer.WriteString(Jobs, 128);
            writer.WriteString(Handed, 128);
            // Reputation and WhyNot share one bound. Read uses the same constant for both.
            writer.WriteString(Reputation, MaxReputationBytes);
            writer.WriteString(WhyNot, MaxReputationBytes);
            // MaxNotices bounds the list on both sides, and Read sizes its array from the count it
            // reads back.
            writer.WriteCount(Notices.Count, MaxNotices);
            foreach (var notice in Notices) notice.Write(writer);

            // The hand-ins travel after the notices, so an older client stops where it
            // always did.
            if (!WithHandIns) return;
            // The count written is Notices.Count, not HandIns.Count. Missing lines go as empty and
            // extras past the notices are dropped, so line i always pairs with notice i.
            writer.WriteCount(Notices.Count, MaxNotices);
            for (var i = 0; i < Notices.Count; i++)
            {
                var line = i < HandIns.Count ? HandIns[i] : string.Empty;
                writer.WriteString(line, 128);
            }

            // After those, only when the hand-ins were carried too.
            if (!WithParcels) return;
            // Given and Parcels are interleaved per notice, Given[i] then Parcels[i], padded to
            // Notices.Count the same way.
            writer.WriteCount(Notices.Count, MaxNotices);
            for (var i = 0; i < Notices.Count; i++)
            {
                writer.WriteString(i < Given.Count ? Given[i] : string.Empty, 128);
                writer.WriteString(i < Parcels.Count ? Parcels[i] : string.Empty, 128);
            }
        }

        /// <summary>
        /// Neither flag is sent. Read sets both from whether bytes remain. WithParcels has effect
        /// only alongside WithHandIns, because Write returns before the parcels otherwise.
        /// </summary>
        public bool WithParcels { get; init; }

        public bool WithHandIns { get; init; }

        public static BoardState Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            var seq = r.ReadU32();
            var obj = r.ReadU32();
            var title = r.ReadString(64);
            var sub = r.ReadString(128);
            var post = r.ReadU32();
            var next = r.ReadString(128);
            var jobs = r.ReadString(128);
            var handed = r.ReadString(128);
            var rep = r.ReadString(MaxReputationBytes);
            var ban = r.ReadString(MaxReputationBytes);
            var count = r.ReadCount(MaxNotices);
            var notices = new BoardNotice[count];
            for (var i = 0; i < count; i++) notices[i] = BoardNotice.Read(r);

            // Any bytes left after the notices are taken as the hand-ins section. A new field must
            // therefore go after the parcels, behind its own Remaining check.
            var withHands = r.Remaining > 0;
            var hands = withHands ? new string[r.ReadCount(MaxNotices)] : Array.Empty<string>();
            for (var i = 0; i < hands.Length; i++) hands[i] = r.ReadString(128);

            // Parcels are looked for only after hand-ins, matching the order Write uses.
            var withParcels = withHands && r.Remaining > 0;
            var owned = withParcels ? new string[r.ReadCount(MaxNotices)] : Array.Empty<string>();
            // Sized from the same count as owned, so each Given line stays paired with its Parcels
            // line.
            var growth = new string[owned.Length];
            for (var i = 0; i < owned.Length; i++)
            {
                owned[i] = r.ReadString(128);
                growth[i] = r.ReadString(128);
            }

            return new BoardState
            {
                WithHandIns = withHands,
                HandIns = hands,
                WithParcels = withParcels,
                Given = owned,
                Parcels = growth,
                InReplyToSeq = seq,
                ObjectId = obj,
                Title = title,
                Subtitle = sub,
                Posting = post,
                Next = next,
                Jobs = jobs,
                Handed = handed,
                Reputation = rep,
                WhyNot = ban,
                Notices = notices,
            };
        }
    }
}
