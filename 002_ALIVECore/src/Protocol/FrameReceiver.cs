using System;

namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// Decodes AND reassembles, for a peer that holds whole frames.
    ///
    /// Never feed this class a raw TCP read: a read does not end on a frame
    /// boundary, and every frame handed in here must be whole.
    /// </summary>
    public sealed class FrameReceiver
    {
        private readonly FrameLimits _limits;

        public FrameReceiver(FrameLimits limits)
        {
            _limits = limits ?? throw new ArgumentNullException(nameof(limits));
            // Uses the same limits as decoding, so reassembly applies this direction's caps too.
            Chunks = new Reassembler(limits);
        }

        public Reassembler Chunks { get; }

        /// <summary>
        /// Feeds one complete frame, in receive order. Chunks are accepted
        /// without decompressing (parsing and decompression are never
        /// interleaved); a complete message is decompressed and bounded as one.
        /// </summary>
        public DecodeResult Receive(byte[] frame, long nowMs)
        {
            if (!FrameCodec.TryDecode(frame, _limits, out Frame? decoded, out DecodeResult? failure))
            {
                return failure!;
            }

            if (decoded!.Chunk != null)
            {
                // nowMs is in milliseconds and is compared against each partial message's start
                // time for expiry.
                return Chunks.Accept(decoded, nowMs);
            }

            // A single frame is opened directly, with the same length and inflation checks as a
            // reassembled message.
            return FrameCodec.Open(decoded.Header, decoded.Body.Raw, decoded.Compressed, decoded.PayloadLength);
        }
    }
}
