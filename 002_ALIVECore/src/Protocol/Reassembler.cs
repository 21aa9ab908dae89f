using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// Reassembles chunked messages under hard memory bounds, before anything
    /// is decompressed.
    ///
    /// Partial messages are bounded in number, age and buffered bytes, so
    /// stalled or interleaved chunks cannot grow without bound. Every bound
    /// here is checked before the data it would admit.
    /// </summary>
    public sealed class Reassembler
    {
        /// <summary>Default cap on simultaneous partial messages.</summary>
        public const int DefaultMaxConcurrent = 4;

        /// <summary>Default time a partial message survives after its first chunk, in milliseconds.</summary>
        public const long DefaultTtlMs = 30000;

        /// <summary>Default ceiling on chunk bytes buffered across all partial messages, in bytes.</summary>
        public const long DefaultMemoryBudget = 8388608;

        private readonly FrameLimits _limits;
        private readonly int _maxConcurrent;
        private readonly long _ttlMs;
        private readonly long _memoryBudget;
        /// <summary>
        /// Keyed by the sender-chosen chunk id, with at most _maxConcurrent entries after each
        /// Accept.
        /// </summary>
        private readonly Dictionary<uint, Pending> _pending = new Dictionary<uint, Pending>();
        /// <summary>
        /// Insertion counter that breaks ties between partials started in the same millisecond.
        /// </summary>
        private long _order;

        public Reassembler(FrameLimits limits, int maxConcurrent = DefaultMaxConcurrent, long ttlMs = DefaultTtlMs, long memoryBudget = DefaultMemoryBudget)
        {
            _limits = limits ?? throw new ArgumentNullException(nameof(limits));
            if (maxConcurrent < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxConcurrent));
            }

            if (ttlMs < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(ttlMs));
            }

            if (memoryBudget < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(memoryBudget));
            }

            _maxConcurrent = maxConcurrent;
            _ttlMs = ttlMs;
            _memoryBudget = memoryBudget;
        }

        /// <summary>Partial messages currently held open: live state and sizing visibility only.</summary>
        public int PendingCount
        {
            get { return _pending.Count; }
        }

        /// <summary>Chunk bytes currently buffered. Live state, not an event counter.</summary>
        public long BufferedBytes { get; private set; }

        /// <summary>Partial messages evicted to make room; diagnostic only.</summary>
        public int Evictions { get; private set; }

        /// <summary>Partial messages that timed out before completing; diagnostic only.</summary>
        public int Expirations { get; private set; }

        /// <summary>
        /// Accepts one chunk. Chunks of a compressed message are concatenated
        /// FIRST and decompressed only once the whole message is present, so a
        /// declaration can never outpace the bytes actually received.
        /// </summary>
        public DecodeResult Accept(Frame frame, long nowMs)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            ChunkInfo chunk = frame.Chunk ?? throw new ArgumentException("Not a chunk frame.", nameof(frame));

            // Re-checked here rather than trusting the codec: a peer with a
            // larger local send limit must not be able to drive this reader
            // past its own contract.
            if (chunk.Count > _limits.MaxChunks || frame.PayloadLength > _limits.MaxPayloadBytes)
            {
                return DecodeResult.Reject(ErrorCode.SizeLimit, true, "Chunked message " + chunk.ChunkId + " exceeds this direction's limits.");
            }

            // Runs before the lookup and the capacity check, so stale partials give up their slots
            // and bytes first.
            Expire(nowMs);

            if (!_pending.TryGetValue(chunk.ChunkId, out Pending? state))
            {
                // A new id can only arrive while there is room: evict the
                // oldest partial rather than refusing the message behind it.
                while (_pending.Count >= _maxConcurrent)
                {
                    // Oldest by start time, then by insertion order. The scan stays small because
                    // the count is capped at _maxConcurrent.
                    Pending oldest = _pending.Values.OrderBy(x => x.StartedMs).ThenBy(x => x.Order).First();
                    Remove(oldest);
                    Evictions++;
                }

                // The first chunk's frame becomes the reference that every later chunk must match.
                state = new Pending(frame, nowMs, _order++);
                _pending.Add(chunk.ChunkId, state);
            }
            else if (!state.Matches(frame))
            {
                // The id is chosen by the sending side, so two senders reusing
                // it must not corrupt each other's reassembly silently.
                Remove(state);
                return DecodeResult.Reject(ErrorCode.ProtocolViolation, true, "Chunk " + chunk.Index + " of message " + chunk.ChunkId + " changed the message's header or chunk count mid-stream.");
            }

            // Index is below Count by the codec's check, and Count equals the array size because
            // Matches compared it.
            ByteString? existing = state.Parts[chunk.Index];
            if (existing != null)
            {
                // An identical repeat is a gap-fill retransmit and is idempotent;
                // different bytes for the same chunk are never both true.
                if (existing.FixedTimeEquals(frame.Body))
                {
                    return DecodeResult.Pending();
                }

                Remove(state);
                return DecodeResult.Reject(ErrorCode.ProtocolViolation, true, "Chunk " + chunk.Index + " of message " + chunk.ChunkId + " arrived twice with different bytes.");
            }

            // Checked before the chunk is stored. Clear also drops the entry just created for a
            // new id.
            if (BufferedBytes + frame.Body.Length > _memoryBudget)
            {
                // The ceiling is global: every partial message is dropped, and
                // the error is soft, so the connection is not closed over it.
                Clear();
                return DecodeResult.Reject(ErrorCode.SizeLimit, false, "Reassembly memory budget of " + _memoryBudget + " bytes exhausted; all partial messages dropped.");
            }

            // Keeps a message from buffering more than its declared TotalLength, checked before
            // storing.
            if (state.Bytes + frame.Body.Length > chunk.TotalLength)
            {
                Remove(state);
                return DecodeResult.Reject(ErrorCode.Malformed, true, "Chunks of message " + chunk.ChunkId + " exceed its declared " + chunk.TotalLength + " bytes.");
            }

            state.Parts[chunk.Index] = frame.Body;
            state.Received++;
            state.Bytes += frame.Body.Length;
            BufferedBytes += frame.Body.Length;

            // Duplicates returned earlier, so Received counts distinct indices. Reaching Count
            // means every slot in Parts is filled.
            if (state.Received < chunk.Count)
            {
                return DecodeResult.Pending();
            }

            // Removed before joining, so BufferedBytes is released even if opening fails. The
            // local state stays readable.
            Remove(state);

            // A shortfall is caught here; an excess was refused chunk by chunk above.
            if (state.Bytes != chunk.TotalLength)
            {
                return DecodeResult.Reject(ErrorCode.Malformed, true, "Message " + chunk.ChunkId + " reassembled to " + state.Bytes + " bytes but declared " + chunk.TotalLength + ".");
            }

            // Joined exactly once, into a fresh array.
            var joined = new byte[state.Bytes];
            int offset = 0;
            // Parts are in index order, so the body is rebuilt in send order whatever the arrival
            // order.
            foreach (ByteString part in state.Parts)
            {
                part.CopyTo(joined, offset);
                offset += part.Length;
            }

            // Opened with the first chunk's header and flags, which Matches required every chunk
            // to share. Inflation is bounded by PayloadLength.
            return FrameCodec.Open(state.First.Header, joined, state.First.Compressed, state.First.PayloadLength);
        }

        /// <summary>Drops partial messages that have waited too long. Called on entry to <see cref="Accept"/>.</summary>
        public void Expire(long nowMs)
        {
            // ToList snapshots the matches so removal does not modify the dictionary
            // mid-enumeration. With a strict ">", a partial exactly TTL old survives.
            foreach (Pending state in _pending.Values.Where(x => nowMs - x.StartedMs > _ttlMs).ToList())
            {
                Remove(state);
                Expirations++;
            }
        }

        /// <summary>Drops everything held.</summary>
        public void Clear()
        {
            // Evictions and Expirations are left unchanged.
            _pending.Clear();
            BufferedBytes = 0;
        }

        private void Remove(Pending state)
        {
            // Subtracts only when the entry was present, so removing the same state twice cannot
            // double-count.
            if (_pending.Remove(state.First.Chunk!.ChunkId))
            {
                BufferedBytes -= state.Bytes;
            }
        }

        private sealed class Pending
        {
            internal Pending(Frame first, long startedMs, long order)
            {
                First = first;
                StartedMs = startedMs;
                Order = order;
                // One slot per chunk index, null until that chunk arrives.
                Parts = new ByteString?[first.Chunk!.Count];
            }

            internal Frame First { get; }

            internal long StartedMs { get; }

            internal long Order { get; }

            internal ByteString?[] Parts { get; }

            internal int Received { get; set; }

            internal int Bytes { get; set; }

            /// <summary>Whether two chunks belong to the same logical message.</summary>
            internal bool Matches(Frame f)
            {
                ChunkInfo a = First.Chunk!;
                ChunkInfo b = f.Chunk!;
                // Compressed and PayloadLength must agree as well, since the joined body is opened
                // with the first chunk's values.
                return a.Count == b.Count && a.TotalLength == b.TotalLength
                    && First.Compressed == f.Compressed && First.PayloadLength == f.PayloadLength
                    && First.Header.SameAs(f.Header);
            }
        }
    }
}
