namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// The plaintext header of a version-1 frame, fixed at 44 bytes on the wire.
    /// </summary>
    public sealed class FrameHeader
    {
        /// <summary>Administrative pathway flag.</summary>
        public bool Admin { get; init; }

        /// <summary>Message type tag.</summary>
        public ushort MsgType { get; init; }

        /// <summary>Per-message schema version, independent of the envelope version.</summary>
        public byte MsgVersion { get; init; } = 1;

        /// <summary>Sequence number of this message.</summary>
        public uint Seq { get; init; }

        /// <summary>Cumulative acknowledgement.</summary>
        public uint AckSeq { get; init; }

        /// <summary>Session identifier; 0 until one is issued.</summary>
        public ulong SessionId { get; init; }

        /// <summary>16 bytes; unique per logical message, not per frame.</summary>
        public ByteString IdemKey { get; init; } = ByteString.Zeros(Envelope.IdemKeyBytes);

        /// <summary>Value equality over every plaintext field, including the idempotency key (fixed-time).</summary>
        public bool SameAs(FrameHeader? other)
        {
            // Returns false for null. The reassembler uses this to tie chunks to one message, so a
            // difference in any field, even Admin or AckSeq, means a different message.
            return other != null
                && Admin == other.Admin
                && MsgType == other.MsgType
                && MsgVersion == other.MsgVersion
                && Seq == other.Seq
                && AckSeq == other.AckSeq
                && SessionId == other.SessionId
                && IdemKey.FixedTimeEquals(other.IdemKey);
        }
    }
}
