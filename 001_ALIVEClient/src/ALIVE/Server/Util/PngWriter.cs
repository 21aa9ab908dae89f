/*
 * Streams an 8-bit RGB PNG to a stream the caller owns. The constructor writes the signature, the
 * IHDR chunk and the zlib header. Each WriteRow call Up-filters one row and feeds it either to a
 * DeflateStream or out as deflate stored blocks. Finish closes the zlib data with its Adler-32 and
 * writes IEND. All zlib bytes pass through the nested ChunkStream, which cuts them into IDAT
 * chunks. Exactly height rows must be written before Finish, and the Adler sums and the previous
 * row carry over between calls.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ALIVE.Server.Util
{
    /// <summary>
    /// Writes an 8-bit RGB PNG row by row, each row filtered against the one above it.
    /// Where deflate is unavailable the rows go out as stored blocks.
    /// </summary>
    public sealed class PngWriter : IDisposable
    {
        /// <summary>
        /// The fixed eight-byte signature that every PNG file starts with.
        /// </summary>
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Lookup table for the CRC-32 that PNG puts after every chunk, built once per process.
        /// </summary>
        private static readonly uint[] CrcTable = MakeCrcTable();

        private readonly Stream _output;
        private readonly int _width;
        private readonly int _height;
        private readonly ChunkStream _chunks;
        private readonly Stream _deflate;
        /// <summary>
        /// True when no DeflateStream could be made; rows then go out uncompressed as stored
        /// blocks, and _deflate is the same object as _chunks.
        /// </summary>
        private readonly bool _stored;
        /// <summary>
        /// One filtered row: a filter-type byte followed by width*3 colour bytes, so 49,153 bytes
        /// at the largest width of 16,384.
        /// </summary>
        private readonly byte[] _line;
        /// <summary>
        /// Unfiltered bytes of the last written row; it starts all zero, so the first row's Up
        /// filter leaves its bytes unchanged.
        /// </summary>
        private readonly byte[] _previous;
        /// <summary>
        /// Running Adler-32 sums over all uncompressed zlib bytes; A starts at 1 and B at 0.
        /// </summary>
        private uint _adlerA = 1u;
        private uint _adlerB;
        private int _rows;
        private bool _finished;

        public PngWriter(Stream output, int width, int height, bool compress = true)
        {
            if (width < 1 || height < 1 || width > 16384 || height > 16384)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "A picture is 1 to 16,384 points on a side.");
            }
            _output = output ?? throw new ArgumentNullException(nameof(output));
            _width = width;
            _height = height;
            _line = new byte[1 + width * 3];
            _previous = new byte[width * 3];

            _output.Write(Signature, 0, Signature.Length);
            byte[] header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;   // bit depth
            header[9] = 2;   // RGB
            header[10] = 0;
            header[11] = 0;
            header[12] = 0;
            // IHDR must come directly after the signature; the three trailing zero bytes select
            // deflate compression, adaptive filtering and no interlacing.
            WriteChunk(_output, "IHDR", header, header.Length);

            // Everything from here up to the Adler checksum is zlib data, and it goes through
            // _chunks so that it ends up inside IDAT chunks.
            _chunks = new ChunkStream(_output);
            // zlib header
            _chunks.WriteByte(120);
            // 120 selects deflate with a 32 KiB window, and 1 makes 120*256+1 = 30721 a multiple
            // of 31, which the zlib header check requires.
            _chunks.WriteByte(1);

            Stream deflate = null;
            if (compress)
            {
                try
                {
                    // leaveOpen is true so that disposing the DeflateStream in Finish flushes its
                    // last block without closing _chunks, which still has to take the checksum.
                    deflate = new DeflateStream(_chunks, CompressionLevel.Fastest, true);
                }
                catch (Exception e) when (e is DllNotFoundException || e is TypeInitializationException
                    || e is EntryPointNotFoundException || e is NotSupportedException
                    || e is PlatformNotSupportedException)
                {
                    // Falls back to stored blocks when the runtime cannot provide deflate; any
                    // other exception still propagates.
                    deflate = null;
                }
            }
            _stored = deflate == null;
            _deflate = deflate ?? _chunks;
        }

        public bool Stored => _stored;

        public void WriteRow(byte[] rgb)
        {
            if (rgb == null)
            {
                throw new ArgumentNullException(nameof(rgb));
            }
            if (rgb.Length < _width * 3)
            {
                throw new ArgumentException("A row is three bytes for each point.", nameof(rgb));
            }
            if (_finished || _rows >= _height)
            {
                throw new InvalidOperationException("The picture already has all its rows.");
            }

            // Filter "Up"
            _line[0] = 2;
            for (int i = 0; i < _width * 3; i++)
            {
                // Up filter: each byte minus the byte above it, wrapping mod 256, so 200 under 210
                // gives 246. Bytes of rgb past width*3 are ignored.
                _line[i + 1] = unchecked((byte)(rgb[i] - _previous[i]));
                _previous[i] = rgb[i];
            }
            // The checksum covers the filtered row including its filter byte, because that is the
            // uncompressed zlib data.
            Adler(_line, _line.Length);
            if (_stored)
            {
                // Only the last row's blocks can carry the final flag, which ends the deflate
                // data.
                StoredBlock(_line, _rows == _height - 1);
            }
            else
            {
                _deflate.Write(_line, 0, _line.Length);
            }
            _rows++;
        }

        public void Finish()
        {
            if (_finished)
            {
                return;
            }
            // Finish throws unless exactly height rows were written; a second call after a
            // successful one returns at once.
            if (_rows != _height)
            {
                throw new InvalidOperationException("The picture has " + _rows + " of its " + _height + " rows.");
            }
            _finished = true;
            if (!_stored)
            {
                // Disposing the DeflateStream writes its remaining compressed output into _chunks.
                // This must happen first, because the checksum follows the deflate data.
                _deflate.Dispose();
            }
            byte[] checksum = new byte[4];
            // Adler-32 puts B in the high 16 bits and A in the low 16, written most significant
            // byte first.
            BigEndian(checksum, 0, (_adlerB << 16) | _adlerA);
            _chunks.Write(checksum, 0, 4);
            // Emits the partly filled buffer as the last IDAT chunk before IEND.
            _chunks.Flush();
            WriteChunk(_output, "IEND", Array.Empty<byte>(), 0);
            _output.Flush();
        }

        public void Dispose()
        {
            // Releases the DeflateStream when Finish never ran. No IEND is written in that case,
            // and the output stream is left open for its owner.
            if (!_stored && !_finished)
            {
                _deflate.Dispose();
            }
        }

        public static uint Crc(byte[] data, int count)
        {
            // CRC-32: start with all bits set, process one byte per table lookup, then invert the
            // result.
            uint crc = uint.MaxValue;
            for (int i = 0; i < count; i++)
            {
                crc = CrcTable[(crc ^ data[i]) & 255] ^ (crc >> 8);
            }
            return crc ^ uint.MaxValue;
        }

        private void StoredBlock(byte[] data, bool last)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                // A stored block holds at most 65,535 bytes, so longer data is split across
                // several blocks.
                int length = Math.Min(65535, data.Length - offset);
                bool final = last && offset + length == data.Length;
                // Block header byte: bit 0 is the final flag, and the zero type bits mean stored;
                // stored data is byte aligned, so the header takes a whole byte.
                _chunks.WriteByte((byte)(final ? 1 : 0));
                _chunks.WriteByte((byte)(length & 255));
                _chunks.WriteByte((byte)(length >> 8));
                // LEN then NLEN, both little-endian, with NLEN the ones' complement of LEN; for
                // 49,153 bytes the four bytes are 1, 192, 254, 63.
                _chunks.WriteByte((byte)(~length & 255));
                _chunks.WriteByte((byte)((~length >> 8) & 255));
                _chunks.Write(data, offset, length);
                offset += length;
            }
        }

        private void Adler(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Both sums are reduced mod 65521 after every byte, which keeps them below 2^16
                // and free of overflow.
                _adlerA = (_adlerA + data[i]) % 65521u;
                _adlerB = (_adlerB + _adlerA) % 65521u;
            }
        }

        private static void WriteChunk(Stream output, string type, byte[] data, int count)
        {
            byte[] head = new byte[8];
            BigEndian(head, 0, (uint)count);
            for (int i = 0; i < 4; i++)
            {
                // Only the first four characters of type are used, each cast straight to a byte.
                head[4 + i] = (byte)type[i];
            }
            // The CRC covers the type and the data but not the length field, so the type is copied
            // in front of the data for it.
            byte[] covered = new byte[4 + count];
            Array.Copy(head, 4, covered, 0, 4);
            Array.Copy(data, 0, covered, 4, count);
            byte[] crc = new byte[4];
            BigEndian(crc, 0, Crc(covered, covered.Length));
            output.Write(head, 0, 8);
            output.Write(data, 0, count);
            output.Write(crc, 0, 4);
        }

        private static void BigEndian(byte[] into, int at, uint value)
        {
            into[at] = (byte)(value >> 24);
            into[at + 1] = (byte)(value >> 16);
            into[at + 2] = (byte)(value >> 8);
            into[at + 3] = (byte)value;
        }

        private static uint[] MakeCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0u; n < 256u; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    // Reflected form of the CRC-32 polynomial; each table entry is its index
                    // shifted through eight rounds.
                    c = (c & 1u) != 0u ? 3988292384u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        /// <summary>Gathers the compressed stream into IDAT chunks of up to 64 KiB.</summary>
        private sealed class ChunkStream : Stream
        {
            /// <summary>
            /// Data is buffered until 65,536 bytes and then written as one IDAT chunk; PNG lets the
            /// zlib stream split across IDAT chunks at any byte.
            /// </summary>
            private const int ChunkBytes = 65536;

            private readonly Stream _output;
            private readonly byte[] _buffer = new byte[ChunkBytes];
            private int _count;

            internal ChunkStream(Stream output)
            {
                _output = output;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    int take = Math.Min(count, ChunkBytes - _count);
                    Array.Copy(buffer, offset, _buffer, _count, take);
                    _count += take;
                    offset += take;
                    count -= take;
                    if (_count == ChunkBytes)
                    {
                        Emit();
                    }
                }
            }

            public override void WriteByte(byte value)
            {
                // No bounds check is needed here, because the buffer is emitted as soon as it
                // fills and _count stays below 65,536 between calls.
                _buffer[_count++] = value;
                if (_count == ChunkBytes)
                {
                    Emit();
                }
            }

            public override void Flush()
            {
                // An empty buffer is never emitted, so no zero-length IDAT chunk is written.
                if (_count > 0)
                {
                    Emit();
                }
            }

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            private void Emit()
            {
                WriteChunk(_output, "IDAT", _buffer, _count);
                _count = 0;
            }
        }
    }
}
