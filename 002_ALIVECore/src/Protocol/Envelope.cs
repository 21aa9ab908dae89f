namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// Fixed wire constants of the version-1 frame.
    ///
    /// Kept separate from <see cref="FrameLimits"/>: these are what the byte
    /// layout actually is, the limits are what one direction of one peer will
    /// accept.
    /// </summary>
    public static class Envelope
    {
        /// <summary>Fixed header size in bytes.</summary>
        public const int HeaderBytes = 44;

        /// <summary>Chunk info size in bytes.</summary>
        public const int ChunkHeaderBytes = 12;

        /// <summary>CRC-32C trailer size in bytes.</summary>
        public const int CrcBytes = 4;

        /// <summary>Idempotency key size in bytes; one UUID.</summary>
        public const int IdemKeyBytes = 16;

        /// <summary>Deflate-compressed payload (body); decompress to reach plaintext.</summary>
        public const byte FlagCompressed = 0x01;

        /// <summary>Part of a chunked message (body carries 12-byte chunk info).</summary>
        public const byte FlagChunk = 0x02;

        /// <summary>Administrative pathway flag.</summary>
        public const byte FlagAdmin = 0x04;

        /// <summary>Mask of reserved, must-be-zero flag bits.</summary>
        public const byte ReservedFlags = 0xF8;

        /// <summary>
        /// The largest body a single frame can carry for these limits.
        /// Everything larger is chunked.
        /// </summary>
        public static int SingleBodyLimit(int maxFrameBytes)
        {
            // checked only guards the arithmetic. FrameLimits requires at least 1024, so this is
            // at least 976. With 8192 it is 8192 - 44 - 4 = 8144.
            return checked(maxFrameBytes - HeaderBytes - CrcBytes);
        }

        /// <summary>The most bytes one chunk of a chunked message may carry.</summary>
        public static int ChunkBodyLimit(int maxFrameBytes)
        {
            // A chunk frame also spends 12 bytes on chunk info. With 8192 this is 8192 - 44 - 12 -
            // 4 = 8132.
            return checked(maxFrameBytes - HeaderBytes - ChunkHeaderBytes - CrcBytes);
        }
    }
}
