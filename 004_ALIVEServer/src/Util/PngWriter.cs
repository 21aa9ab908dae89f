using System;
using System.IO;
using System.IO.Compression;

namespace ALIVE.Server.Util
{
    /// <summary>
    /// Writes a truecolour PNG one row of pixels at a time, holding one row
    /// and the compressor's window in memory rather than the picture
    ///
    /// Each row is given the "Up" filter, the row above it subtracted from
    /// it. Where no compression is asked for, or the platform cannot make a
    /// compressing stream, the rows are written as stored deflate blocks
    /// instead; the file is a valid PNG either way
    /// </summary>
    public sealed class PngWriter : IDisposable
    {
        private static readonly byte[] Signature =
            { 137, 80, 78, 71, 13, 10, 26, 10 };

        private static readonly uint[] CrcTable = MakeCrcTable();

        private readonly Stream _output;
        private readonly int _width;
        private readonly int _height;
        private readonly ChunkStream _chunks;
        private readonly Stream _deflate;
        private readonly bool _stored;
        /// <summary>
        /// One filtered row: the filter type byte, then three bytes per point.
        /// </summary>
        private readonly byte[] _line;
        /// <summary>
        /// This starts as zeros, which the Up filter takes as the row above the first, so the first
        /// row goes out unchanged.
        /// </summary>
        private readonly byte[] _previous;
        /// <summary>
        /// Adler-32 of the uncompressed zlib data, kept as rows are written, with A starting at 1
        /// and B at 0.
        /// </summary>
        private uint _adlerA = 1;
        private uint _adlerB;
        private int _rows;
        private bool _finished;

        /// <summary>
        /// Starts a picture that is this many points wide and this many high,
        /// true colour with a byte for each channel and no alpha
        /// </summary>
        public PngWriter(Stream output, int width, int height, bool compress = true)
        {
            if (width < 1 || height < 1 || width > 16384 || height > 16384)
            {
                throw new ArgumentOutOfRangeException(nameof(width),
                    "A picture is 1 to 16,384 points on a side.");
            }

            _output = output ?? throw new ArgumentNullException(nameof(output));
            _width = width;
            _height = height;
            // Width 100 gives a 301-byte line. At the 16,384 limit it is 49,153, under the 65,535
            // that one stored block can hold.
            _line = new byte[1 + width * 3];
            _previous = new byte[width * 3];

            // The signature and IHDR go straight to the output; only the zlib stream goes through
            // the IDAT chunker.
            _output.Write(Signature, 0, Signature.Length);
            byte[] header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;  // a byte for each channel
            header[9] = 2;  // true colour
            // Deflate, filter method 0 and no interlacing
            header[10] = 0;
            header[11] = 0;
            header[12] = 0;
            WriteChunk(_output, "IHDR", header, header.Length);

            _chunks = new ChunkStream(_output);
            // DeflateStream writes raw deflate without zlib framing. The two-byte zlib header is
            // therefore written here, and the Adler-32 trailer in Finish.
            _chunks.WriteByte(0x78);
            _chunks.WriteByte(0x01);
            Stream deflate = null;
            if (compress)
            {
                try
                {
                    // leaveOpen keeps the chunker usable after the compressor is disposed, since
                    // Finish writes the trailer to it then.
                    deflate = new DeflateStream(_chunks, CompressionLevel.Fastest, true);
                }
                catch (Exception reason)
                    when (reason is DllNotFoundException ||
                          reason is TypeInitializationException ||
                          reason is EntryPointNotFoundException ||
                          reason is NotSupportedException ||
                          reason is PlatformNotSupportedException)
                {
                    deflate = null;
                }
            }

            _stored = deflate == null;
            // In stored mode the rows go to the chunker as stored blocks, and _deflate is the
            // chunker itself.
            _deflate = deflate ?? _chunks;
        }

        /// <summary>
        /// Whether the data is written as stored deflate blocks rather than
        /// as a compressed stream. It is a file that is read back the same
        /// either way
        /// </summary>
        public bool Stored => _stored;

        /// <summary>
        /// Writes the next row of pixels, left to right, three bytes a pixel
        /// (red, green, blue). The row is not named with an index, so the
        /// rows are only written in order, top to bottom
        /// </summary>
        public void WriteRow(byte[] rgb)
        {
            if (rgb == null)
            {
                throw new ArgumentNullException(nameof(rgb));
            }

            // Longer rows are allowed; only the first width × 3 bytes are used.
            if (rgb.Length < _width * 3)
            {
                throw new ArgumentException("A row is three bytes for each point.",
                    nameof(rgb));
            }

            if (_finished || _rows >= _height)
            {
                throw new InvalidOperationException("The picture already has all its rows.");
            }

            _line[0] = 2; // the Up filter: each byte less the one above it
            for (int i = 0; i < _width * 3; i++)
            {
                // Byte arithmetic wraps: 10 under 250 gives 16, and a reader adding 250 back gets
                // 10.
                _line[i + 1] = (byte)(rgb[i] - _previous[i]);
                _previous[i] = rgb[i];
            }

            // The checksum is over the filtered line, filter byte included, since that is what the
            // zlib stream holds before compression.
            Adler(_line, _line.Length);
            if (_stored)
            {
                // Only the last row's last block is marked final, which ends the deflate data.
                StoredBlock(_line, _rows == _height - 1);
            }
            else
            {
                _deflate.Write(_line, 0, _line.Length);
            }

            _rows++;
        }

        /// <summary>
        /// Ends the picture: the compressor closes its stream, the zlib
        /// checksum follows, and the IEND chunk last of all. Calling it again
        /// does nothing
        /// </summary>
        public void Finish()
        {
            if (_finished)
            {
                return;
            }

            if (_rows != _height)
            {
                throw new InvalidOperationException("The picture has " + _rows + " of its " +
                                                    _height + " rows.");
            }

            // Set before the compressor is disposed, so Dispose does not dispose it a second time.
            _finished = true;
            if (!_stored)
            {
                // Disposing the compressor writes its last data and final block into the chunker,
                // and the trailer has to come after that.
                _deflate.Dispose();
            }

            byte[] adler = new byte[4];
            BigEndian(adler, 0, (_adlerB << 16) | _adlerA);
            _chunks.Write(adler, 0, 4);
            // Writes the last, shorter IDAT before IEND follows.
            _chunks.Flush();

            WriteChunk(_output, "IEND", Array.Empty<byte>(), 0);
            _output.Flush();
        }

        /// <summary>
        /// Lets go of the compressor of a picture that was not finished
        /// </summary>
        public void Dispose()
        {
            // Neither this nor Finish closes the output stream, which stays the caller's. An
            // unfinished picture is left without its trailer or IEND.
            if (!_stored && !_finished)
            {
                _deflate.Dispose();
            }
        }

        /// <summary>
        /// The CRC a PNG puts after every chunk, taken over its type and its
        /// data but not its length
        /// </summary>
        public static uint Crc(byte[] data, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < count; i++)
            {
                crc = CrcTable[((int)crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }

            return crc ^ 0xFFFFFFFFu;
        }

        private void StoredBlock(byte[] data, bool last)
        {
            int at = 0;
            while (at < data.Length)
            {
                // A stored block holds at most 65,535 bytes.
                int size = Math.Min(65535, data.Length - at);
                bool final = last && at + size == data.Length;
                // Each block header fits in one byte, since the stream holds only stored blocks
                // and each starts on a byte boundary. The low bit is the final flag, and the type
                // bits are zero for a stored block.
                _chunks.WriteByte((byte)(final ? 1 : 0));
                // The length goes low byte first, then its ones' complement the same way.
                _chunks.WriteByte((byte)(size & 0xFF));
                _chunks.WriteByte((byte)(size >> 8));
                _chunks.WriteByte((byte)((~size) & 0xFF));
                _chunks.WriteByte((byte)((~size) >> 8 & 0xFF));
                _chunks.Write(data, at, size);
                at += size;
            }
        }

        private void Adler(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Taking the remainder at every byte keeps both sums below 65,521, so neither
                // overflows.
                _adlerA = (_adlerA + data[i]) % 65521;
                _adlerB = (_adlerB + _adlerA) % 65521;
            }
        }

        private static void WriteChunk(Stream output, string type, byte[] data, int count)
        {
            byte[] head = new byte[8];
            BigEndian(head, 0, (uint)count);
            for (int i = 0; i < 4; i++)
            {
                head[4 + i] = (byte)type[i];
            }

            // The CRC is taken over the type and the data together, so they are copied into one
            // array.
            byte[] everything = new byte[4 + count];
            Array.Copy(head, 4, everything, 0, 4);
            Array.Copy(data, 0, everything, 4, count);
            byte[] sum = new byte[4];
            BigEndian(sum, 0, Crc(everything, everything.Length));

            output.Write(head, 0, 8);
            output.Write(data, 0, count);
            output.Write(sum, 0, 4);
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
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }

        /// <summary>
        /// Gathers the zlib stream into IDAT chunks of up to 64 KiB each and
        /// writes each one out as soon as it is full
        /// </summary>
        private sealed class ChunkStream : Stream
        {
            /// <summary>
            /// Every IDAT but the last carries exactly 64 KiB.
            /// </summary>
            private const int ChunkBytes = 65536;

            private readonly Stream _output;
            private int _count;
            private readonly byte[] _buffer = new byte[ChunkBytes];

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
                    int at = Math.Min(count, ChunkBytes - _count);
                    Array.Copy(buffer, offset, _buffer, _count, at);
                    _count += at;
                    offset += at;
                    count -= at;
                    if (_count == ChunkBytes)
                    {
                        Emit();
                    }
                }
            }

            public override void WriteByte(byte value)
            {
                // _count is below ChunkBytes here, since a full buffer is emitted at once.
                _buffer[_count++] = value;
                if (_count == ChunkBytes)
                {
                    Emit();
                }
            }

            public override void Flush()
            {
                // No empty IDAT is written. An early Flush only makes a shorter one, which readers
                // join with the rest.
                if (_count > 0)
                {
                    Emit();
                }
            }

            public override int Read(byte[] buffer, int offset, int count) =>
                throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin) =>
                throw new NotSupportedException();

            public override void SetLength(long value) =>
                throw new NotSupportedException();

            private void Emit()
            {
                WriteChunk(_output, "IDAT", _buffer, _count);
                _count = 0;
            }
        }
    }
}
