using System;
using System.Globalization;
using System.Text;

namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// An immutable byte sequence with value semantics, so message types can
    /// own bytes, compare them and cache bytes without the aliasing hazards of
    /// a raw array. Public construction copies.
    /// </summary>
    public sealed class ByteString : IEquatable<ByteString>
    {
        /// <summary>The empty sequence.</summary>
        public static ByteString Empty { get; } = new ByteString(Array.Empty<byte>());

        /// <summary>
        /// Never mutated by this class after construction. Public entry points copy in or out, so
        /// equality and hash stay stable for an instance's lifetime.
        /// </summary>
        private readonly byte[] _bytes;

        /// <summary>
        /// Takes the array as is. Only callers handing over an array nothing else will write may
        /// use this.
        /// </summary>
        private ByteString(byte[] owned)
        {
            _bytes = owned;
        }

        public int Length => _bytes.Length;

        public byte this[int index] => _bytes[index];

        /// <summary>Copies the bytes.</summary>
        public static ByteString CopyFrom(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // Empty input returns the shared Empty instance instead of allocating.
            return bytes.Length == 0 ? Empty : new ByteString((byte[])bytes.Clone());
        }

        /// <summary>Copies a slice.</summary>
        public static ByteString CopyFrom(byte[] bytes, int offset, int count)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // Written as offset > Length - count so offset + count cannot overflow. For example,
            // Length 10, offset 8, count 3 is rejected because 8 > 7.
            if (offset < 0 || count < 0 || offset > bytes.Length - count)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            if (count == 0)
            {
                return Empty;
            }

            var copy = new byte[count];
            Buffer.BlockCopy(bytes, offset, copy, 0, count);
            return new ByteString(copy);
        }

        /// <summary>A run of zero bytes of the given length.</summary>
        public static ByteString Zeros(int length)
        {
            // A negative length fails in the array allocation itself, with an OverflowException.
            return length == 0 ? Empty : new ByteString(new byte[length]);
        }

        /// <summary>Takes ownership of an array the caller will not touch again.</summary>
        internal static ByteString Own(byte[] bytes)
        {
            // The instance shares the array, so the caller must not write to it afterwards.
            return bytes.Length == 0 ? Empty : new ByteString(bytes);
        }

        /// <summary>A copy of the bytes, for the codec and callers that need an array.</summary>
        public byte[] ToArray()
        {
            return (byte[])_bytes.Clone();
        }

        /// <summary>True when every byte is zero.</summary>
        public bool IsAllZero
        {
            get
            {
                foreach (byte b in _bytes)
                {
                    if (b != 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>Equality without an early exit on the first differing byte.</summary>
        public bool FixedTimeEquals(ByteString? other)
        {
            // Length is compared first and can return early. Only the contents of equal-length
            // sequences are compared without an early exit.
            if (other is null || other._bytes.Length != _bytes.Length)
            {
                return false;
            }

            int difference = 0;
            for (int i = 0; i < _bytes.Length; i++)
            {
                difference |= _bytes[i] ^ other._bytes[i];
            }

            return difference == 0;
        }

        /// <summary>Copies this sequence into an existing array, for chunk reassembly.</summary>
        internal void CopyTo(byte[] destination, int offset)
        {
            // Throws if destination lacks Length bytes from offset. The reassembler sizes its
            // array to the sum of the part lengths.
            Buffer.BlockCopy(_bytes, 0, destination, offset, _bytes.Length);
        }

        /// <summary>The backing array, for the codec only: writing from it does not copy again.</summary>
        internal byte[] Raw => _bytes;

        public bool Equals(ByteString? other) => FixedTimeEquals(other);

        public override bool Equals(object? obj) => obj is ByteString other && FixedTimeEquals(other);

        public override int GetHashCode()
        {
            // FNV-1a, equal whenever FixedTimeEquals is.
            int hash = unchecked((int)2166136261);
            foreach (byte b in _bytes)
            {
                // unchecked lets the multiply wrap. Equal bytes always give equal hashes, as
                // Equals requires.
                hash = unchecked((hash ^ b) * 16777619);
            }

            return hash;
        }

        /// <summary>Lowercase hex, for logs and diagnostics.</summary>
        public override string ToString()
        {
            var builder = new StringBuilder(_bytes.Length * 2);
            foreach (byte b in _bytes)
            {
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }
    }
}
