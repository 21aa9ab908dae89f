/*
 * Turns a header and an already serialised payload into one or more whole wire frames, and turns a
 * whole frame back into a header-checked Frame or a DecodeResult. Encode may deflate the body,
 * then emits a single frame or splits the body into chunks. Build assembles each frame from the
 * header, optional 12-byte chunk info, a body slice and a CRC-32C trailer. TryDecode runs Check
 * before Parse, so no field is read from a frame whose size, magic or CRC failed. Open
 * decompresses and enforces the declared length, and is called only on a complete message; no
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;

namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// Encodes and decodes the version-1 frame.
    ///
    /// Stateless: everything that depends on what the peer has said so far
    /// (reassembly in flight) lives above this class. <see cref="TryDecode"/>
    /// never touches state and never throws on bad input.
    /// </summary>
    public static class FrameCodec
    {
        /// <summary>
        /// Encodes one message. The caller has already serialised the
        /// payload; this only chooses between one frame and a chunk set.
        /// </summary>
        /// <param name="chunkId">
        /// Chunked messages only. When the payload fits in one frame it is
        /// ignored and may be 0.
        /// </param>
        public static IReadOnlyList<byte[]> Encode(FrameHeader header, ByteString payload, FrameLimits limits, uint chunkId)
        {
            if (header == null)
            {
                throw new ArgumentNullException(nameof(header));
            }

            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            if (limits == null)
            {
                throw new ArgumentNullException(nameof(limits));
            }

            // The key must be exactly 16 bytes because Build writes it as a fixed field of the
            // 44-byte header.
            if (header.IdemKey == null || header.IdemKey.Length != Envelope.IdemKeyBytes)
            {
                throw new ArgumentException("The idempotency key must be 16 bytes.", nameof(header));
            }

            // Checked against the uncompressed length, the same value Parse later bounds on the
            // reading side.
            if (payload.Length > limits.MaxPayloadBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(payload), "Payload of " + payload.Length + " bytes exceeds the limit of " + limits.MaxPayloadBytes + ".");
            }

            bool compressed = false;
            // Starts as the payload's backing array without a copy; Build copies only the slice
            // each frame needs.
            byte[] body = payload.Raw;

            // Deflate only payloads worth it, and keep the result only when smaller.
            if (payload.Length >= 512)
            {
                byte[] deflated = Deflate(body);
                // Kept only when strictly smaller: a 600-byte payload that deflates to 640 bytes
                // is sent raw with the compressed flag clear.
                if (deflated.Length < body.Length)
                {
                    body = deflated;
                    compressed = true;
                }
            }

            // The chunk flag is added per frame in the chunk loop; reserved flag bits stay zero.
            byte flags = (byte)((compressed ? Envelope.FlagCompressed : 0) | (header.Admin ? Envelope.FlagAdmin : 0));

            // With 8192-byte frames the single-frame limit is 8192 - 44 - 4 = 8144 bytes, tested
            // on the possibly compressed body rather than the payload.
            if (body.Length <= Envelope.SingleBodyLimit(limits.MaxFrameBytes))
            {
                return new[] { Build(header, flags, payload.Length, null, body, 0, body.Length) };
            }

            int chunkBodyLimit = Envelope.ChunkBodyLimit(limits.MaxFrameBytes);
            // Ceiling division: a 20000-byte body with a chunk limit of 8192 - 44 - 12 - 4 = 8132
            // gives 3 chunks of 8132, 8132 and 3736 bytes.
            int count = (body.Length + chunkBodyLimit - 1) / chunkBodyLimit;
            if (count > limits.MaxChunks)
            {
                throw new ArgumentOutOfRangeException(nameof(payload), "Payload needs " + count + " chunks; the limit is " + limits.MaxChunks + ".");
            }

            var frames = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                int offset = i * chunkBodyLimit;
                int length = Math.Min(chunkBodyLimit, body.Length - offset);
                // Every chunk carries the same id, count and total; TotalLength is the body size
                // after any compression, while the header's payload length stays the uncompressed
                // size.
                ChunkInfo chunk = new ChunkInfo(chunkId, i, count, body.Length);
                frames[i] = Build(header, (byte)(flags | Envelope.FlagChunk), payload.Length, chunk, body, offset, length);
            }

            return frames;
        }

        /// <summary>
        /// Reads one frame from a WHOLE frame — header, body and CRC together.
        /// Returns false with a decode-result to send, and never throws on bad
        /// input.
        ///
        /// This is NOT a stream reader: a raw TCP read does not end on a frame
        /// boundary, so this must never be fed one.
        /// </summary>
        public static bool TryDecode(byte[] frame, FrameLimits limits, [NotNullWhen(true)] out Frame? decoded, [NotNullWhen(false)] out DecodeResult? failure)
        {
            decoded = null;
            failure = Check(frame, limits);
            if (failure != null)
            {
                return false;
            }

            DecodeResult? rejected = Parse(frame, limits, out Frame? result);
            if (rejected != null || result == null)
            {
                // If Parse yields neither a rejection nor a frame, a generic hard Malformed result
                // is returned so failure is never null on false.
                failure = rejected ?? DecodeResult.Reject(ErrorCode.Malformed, true, "The envelope could not be read.");
                return false;
            }

            decoded = result;
            failure = null;
            return true;
        }

        /// <summary>Everything decidable from the bytes alone, before any length field is trusted.</summary>
        private static DecodeResult? Check(byte[] frame, FrameLimits limits)
        {
            // Null limits is a caller error and throws; a null or short frame is bad input and is
            // reported instead.
            if (limits == null)
            {
                throw new ArgumentNullException(nameof(limits));
            }

            if (frame == null || frame.Length < 2)
            {
                return DecodeResult.Reject(ErrorCode.Malformed, true, "Frame is too short to hold an envelope.");
            }

            // The magic is read low byte first and checked before the envelope length, so short
            // foreign traffic is dropped rather than rejected.
            ushort magic = (ushort)(frame[0] | (frame[1] << 8));
            if (magic != 0xA71E)
            {
                // Dropped, not rejected: foreign traffic draws no error signal.
                return DecodeResult.Dropped("Not an ALIVE frame (magic mismatch).");
            }

            // A frame needs at least 44 + 4 = 48 bytes, the fixed header plus the CRC trailer,
            // even with an empty body.
            if (frame.Length < Envelope.HeaderBytes + Envelope.CrcBytes)
            {
                return DecodeResult.Reject(ErrorCode.Malformed, true, "Frame of " + frame.Length + " bytes is shorter than an envelope.");
            }

            if (frame.Length > limits.MaxFrameBytes)
            {
                return DecodeResult.Reject(ErrorCode.SizeLimit, true, "Frame of " + frame.Length + " bytes exceeds the limit of " + limits.MaxFrameBytes + ".");
            }

            int crcOffset = frame.Length - Envelope.CrcBytes;
            var crcReader = new WireReader(frame, crcOffset, Envelope.CrcBytes);
            uint sent = crcReader.ReadU32();
            if (sent != Crc32C.Compute(frame, 0, crcOffset))
            {
                // This is the only soft rejection in Check; every size and framing failure is
                // hard.
                return DecodeResult.Reject(ErrorCode.BadCrc, false, "CRC mismatch: the frame was corrupted or truncated.");
            }

            return null;
        }

        /// <summary>
        /// Bytes on the wire unknown to this protocol version are refused rather
        /// than ignored, and they are checked unconditionally.
        /// </summary>
        private static DecodeResult? Parse(byte[] frame, FrameLimits limits, out Frame? decoded)
        {
            decoded = null;

            int crcOffset = frame.Length - Envelope.CrcBytes;
            try
            {
                var r = new WireReader(frame, 2, crcOffset - 2);

                byte envVersion = r.ReadU8();
                if (envVersion != 1)
                {
                    // An unknown envelope version is soft, while the reserved flag bits and
                    // reserved byte below are hard.
                    return DecodeResult.Reject(ErrorCode.UnsupportedEnvVersion, false, "Envelope version " + envVersion + " is not supported.");
                }

                byte flags = r.ReadU8();
                if ((flags & Envelope.ReservedFlags) != 0)
                {
                    return DecodeResult.Reject(ErrorCode.ReservedBitsSet, true, "Reserved flag bits were set.");
                }

                ushort msgType = r.ReadU16();
                byte msgVersion = r.ReadU8();
                if (r.ReadU8() != 0)
                {
                    return DecodeResult.Reject(ErrorCode.ReservedBitsSet, true, "The reserved header byte was not zero.");
                }

                uint seq = r.ReadU32();
                uint ackSeq = r.ReadU32();
                ulong session = r.ReadU64();
                ByteString idem = r.ReadFixed(Envelope.IdemKeyBytes);
                // The fields read so far total 2 + 1 + 1 + 2 + 1 + 1 + 4 + 4 + 8 + 16 + 4 = 44
                // bytes, the fixed header size.
                uint payloadLength = r.ReadU32();

                // Bounded before anything larger is allocated.
                if (payloadLength > limits.MaxPayloadBytes)
                {
                    return DecodeResult.Reject(ErrorCode.SizeLimit, true, "Declared payload of " + payloadLength + " bytes exceeds the limit of " + limits.MaxPayloadBytes + ".");
                }

                ChunkInfo? chunk = null;
                if ((flags & Envelope.FlagChunk) != 0)
                {
                    uint chunkId = r.ReadU32();
                    ushort index = r.ReadU16();
                    ushort count = r.ReadU16();
                    uint total = r.ReadU32();

                    // These bounds let the reassembler size its part array from the count and use
                    // the index directly as a slot in it.
                    if (count == 0 || count > limits.MaxChunks)
                    {
                        return DecodeResult.Reject(ErrorCode.SizeLimit, true, "Chunk count " + count + " is outside 1-" + limits.MaxChunks + ".");
                    }

                    if (index >= count)
                    {
                        return DecodeResult.Reject(ErrorCode.Malformed, true, "Chunk index " + index + " is not below the count " + count + ".");
                    }

                    // With the server-to-client limits the total may reach 64 * 8132 = 520448
                    // bytes; it is bounded while still unsigned, before being narrowed to int.
                    if (total == 0 || total > limits.MaxChunkedBodyBytes)
                    {
                        return DecodeResult.Reject(ErrorCode.SizeLimit, true, "Chunked body of " + total + " bytes is outside the limit.");
                    }

                    // A chunk frame must carry at least one body byte after its 12-byte chunk
                    // info.
                    if (r.Remaining == 0)
                    {
                        return DecodeResult.Reject(ErrorCode.Malformed, true, "A chunk frame carried no bytes.");
                    }

                    chunk = new ChunkInfo(chunkId, index, count, checked((int)total));
                }

                var header = new FrameHeader
                {
                    Admin = (flags & Envelope.FlagAdmin) != 0,
                    MsgType = msgType,
                    MsgVersion = msgVersion,
                    Seq = seq,
                    AckSeq = ackSeq,
                    SessionId = session,
                    IdemKey = idem
                };

                // The payload length fits in int because it was bounded by MaxPayloadBytes; the
                // body is the rest of the reader's range, which ends at the trailer.
                decoded = new Frame(header, (flags & Envelope.FlagCompressed) != 0, (int)payloadLength, chunk, r.ReadRest());
                return null;
            }
            catch (WireException e)
            {
                // A WireException from any field read becomes a hard rejection carrying that
                // exception's own code and message.
                return DecodeResult.Reject(e.Code, true, e.Message);
            }
        }

        /// <summary>
        /// Decodes and opens a frame that must stand alone — no chunks, no
        /// reassembler.
        /// </summary>
        public static DecodeResult DecodeSingle(byte[] frame, FrameLimits limits)
        {
            if (!TryDecode(frame, limits, out Frame? decoded, out DecodeResult? failure))
            {
                return failure!;
            }

            // This path has no reassembler, so any chunk is refused, even one from a one-chunk
            // set.
            if (decoded!.Chunk != null)
            {
                return DecodeResult.Reject(ErrorCode.Malformed, true, "A chunk arrived where a single frame was required.");
            }

            return Open(decoded.Header, decoded.Body.Raw, decoded.Compressed, decoded.PayloadLength);
        }

        /// <summary>
        /// Checks the decompressed size as well as the compressed one: a few
        /// bytes of deflate inflate to almost anything, and the envelope limit
        /// must hold over what the program actually gets.
        /// </summary>
        internal static DecodeResult Open(FrameHeader header, byte[] body, bool compressed, int payloadLength)
        {
            // An uncompressed body is wrapped by Own without copying, and its length must match
            // the declared payload length exactly.
            if (!compressed)
            {
                if (body.Length != payloadLength)
                {
                    return DecodeResult.Reject(ErrorCode.Malformed, true, "Payload is " + body.Length + " bytes but declared " + payloadLength + ".");
                }

                return DecodeResult.Complete(header, ByteString.Own(body));
            }

            try
            {
                // The output buffer is sized from the declared length, which Parse has already
                // bounded by MaxPayloadBytes, so compressed input cannot drive a larger
                // allocation.
                var target = new byte[payloadLength];
                using (var source = new MemoryStream(body, false))
                using (var inflater = new DeflateStream(source, CompressionMode.Decompress))
                {
                    int filled = 0;
                    // Read may return fewer bytes than asked for, so this loops until the buffer
                    // is full or the stream ends.
                    while (filled < payloadLength)
                    {
                        int read = inflater.Read(target, filled, payloadLength - filled);
                        if (read == 0)
                        {
                            break;
                        }

                        filled += read;
                    }

                    // For example, a stream that ends after 900 of a declared 1000 bytes is
                    // rejected here.
                    if (filled != payloadLength)
                    {
                        return DecodeResult.Reject(ErrorCode.SizeLimit, true, "Compressed payload inflated to " + filled + " bytes but declared " + payloadLength + ".");
                    }

                    // A bomb declares a small payload; inflating past it means
                    // the stream itself is longer than the contract allows.
                    var probe = new byte[1];
                    if (inflater.Read(probe, 0, 1) != 0)
                    {
                        return DecodeResult.Reject(ErrorCode.SizeLimit, true, "Compressed payload inflates beyond its declared " + payloadLength + " bytes.");
                    }
                }

                return DecodeResult.Complete(header, ByteString.Own(target));
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException || e is NotSupportedException)
            {
                return DecodeResult.Reject(ErrorCode.Malformed, true, "Compressed payload is not valid deflate: " + e.Message);
            }
        }

        private static byte[] Deflate(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The deflater leaves the output stream open and is disposed first, which flushes
                // the final block before ToArray reads it.
                using (var deflater = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    deflater.Write(data, 0, data.Length);
                }

                return output.ToArray();
            }
        }

        private static byte[] Build(FrameHeader h, byte flags, int payloadLength, ChunkInfo? chunk, byte[] body, int offset, int length)
        {
            var writer = new WireWriter(Envelope.HeaderBytes + Envelope.ChunkHeaderBytes + length + Envelope.CrcBytes);
            // Fields are written in the exact order Parse reads them, with the envelope version
            // fixed at 1 and the reserved header byte at 0.
            writer.WriteU16(0xA71E);
            writer.WriteU8(1);
            writer.WriteU8(flags);
            writer.WriteU16(h.MsgType);
            writer.WriteU8(h.MsgVersion);
            writer.WriteU8(0);
            writer.WriteU32(h.Seq);
            writer.WriteU32(h.AckSeq);
            writer.WriteU64(h.SessionId);
            writer.WriteFixed(h.IdemKey, Envelope.IdemKeyBytes);
            // The uncompressed payload length, even when the body is deflated or split across
            // chunks.
            writer.WriteU32((uint)payloadLength);

            // The 12-byte chunk info is written only when a ChunkInfo is passed, matching the
            // chunk flag Encode sets.
            if (chunk != null)
            {
                writer.WriteU32(chunk.ChunkId);
                writer.WriteU16((ushort)chunk.Index);
                writer.WriteU16((ushort)chunk.Count);
                writer.WriteU32((uint)chunk.TotalLength);
            }

            writer.WriteRaw(ByteString.CopyFrom(body, offset, length));

            // The CRC is computed over every byte written so far and appended last, so it covers
            // magic, header, chunk info and body but not itself.
            var unsigned = writer.ToArray();
            writer.WriteU32(Crc32C.Compute(unsigned, 0, unsigned.Length));
            return writer.ToArray();
        }
    }
}
