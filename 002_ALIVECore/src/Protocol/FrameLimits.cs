using System;

namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// Hard caps applied while reading, BEFORE any length field drives an
    /// allocation. The limits are per direction — client→server and
    /// server→client are different sizes — and the reader enforces the limits
    /// of the direction it is reading FROM, never its own sends.
    /// </summary>
    public sealed class FrameLimits
    {
        /// <summary>Server to client.</summary>
        public static FrameLimits ServerToClient { get; } = new FrameLimits(8192, 4194304, 64);

        /// <summary>Client to server.</summary>
        public static FrameLimits ClientToServer { get; } = new FrameLimits(8192, 262144, 8);

        public FrameLimits(int maxFrameBytes, int maxPayloadBytes, int maxChunks)
        {
            // At 1024 a chunk still carries 1024 - 44 - 12 - 4 = 964 body bytes.
            if (maxFrameBytes < 1024)
            {
                throw new ArgumentOutOfRangeException(nameof(maxFrameBytes), "The protocol needs frames of at least 1 KiB.");
            }

            if (maxPayloadBytes < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxPayloadBytes));
            }

            // The chunk count travels as a 16-bit wire field.
            if (maxChunks < 1 || maxChunks > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(maxChunks));
            }

            MaxFrameBytes = maxFrameBytes;
            MaxPayloadBytes = maxPayloadBytes;
            MaxChunks = maxChunks;
        }

        public int MaxFrameBytes { get; }

        public int MaxPayloadBytes { get; }

        public int MaxChunks { get; }

        /// <summary>The most body bytes one chunked message may declare.</summary>
        public long MaxChunkedBodyBytes
        {
            // long because MaxChunks times the chunk body limit can exceed int. ServerToClient
            // gives 64 × 8132 = 520448 and ClientToServer gives 8 × 8132 = 65056.
            get { return (long)MaxChunks * Envelope.ChunkBodyLimit(MaxFrameBytes); }
        }
    }
}
