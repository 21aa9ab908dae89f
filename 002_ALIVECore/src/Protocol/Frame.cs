using System;

namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// A header-validated frame: the body still carries the wire's deflate
    /// flag and is opened only once the message is complete.
    /// </summary>
    public sealed class Frame
    {
        /// <summary>
        /// Internal: only the codec builds frames, and only after the header and chunk fields have
        /// been range-checked.
        /// </summary>
        internal Frame(FrameHeader header, bool compressed, int payloadLength, ChunkInfo? chunk, ByteString body)
        {
            Header = header;
            Compressed = compressed;
            PayloadLength = payloadLength;
            Chunk = chunk;
            Body = body;
        }

        public FrameHeader Header { get; }

        /// <summary>True when <see cref="Body"/> is deflate of the payload, not the payload itself.</summary>
        public bool Compressed { get; }

        /// <summary>Declared uncompressed payload length; validated against the reading direction's limit.</summary>
        public int PayloadLength { get; }

        /// <summary>Present only on a single chunk of a chunked message.</summary>
        public ChunkInfo? Chunk { get; }

        /// <summary>On a complete frame: the payload, deflate-compressed when <see cref="Compressed"/>.</summary>
        public ByteString Body { get; }
    }

    /// <summary>Identity of one chunk of a chunked message.</summary>
    public sealed class ChunkInfo
    {
        /// <summary>
        /// Index, Count and TotalLength arrive as unsigned wire fields and are narrowed to int only
        /// after range checks. TotalLength counts body bytes as sent, which are compressed bytes
        /// when the message is compressed.
        /// </summary>
        internal ChunkInfo(uint chunkId, int index, int count, int totalLength)
        {
            ChunkId = chunkId;
            Index = index;
            Count = count;
            TotalLength = totalLength;
        }

        /// <summary>Shared by every chunk of one message.</summary>
        public uint ChunkId { get; }

        /// <summary>Zero-based position, below <see cref="Count"/>.</summary>
        public int Index { get; }

        /// <summary>At least 1, at most the limits' MaxChunks.</summary>
        public int Count { get; }

        /// <summary>Total body length across all chunks; bounded by MaxChunkedBodyBytes at read.</summary>
        public int TotalLength { get; }
    }
}
