using System;
using System.Text;

namespace ALIVE.Core.Protocol;

/// <summary>
/// Writes the primitives of Protocol §4.3 onto a growing array, in the field order a message's
/// appendix gives. Every multi-byte number is little-endian. The writer owns no framing: a bound
/// violation raises <see cref="ArgumentException"/> because it is a mistake in the caller, not in
/// the data.
/// </summary>
public sealed class WireWriter
{
    /// <summary>
    /// With throwOnInvalidBytes, GetBytes throws EncoderFallbackException, which is an
    /// ArgumentException, on a lone surrogate instead of writing U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private byte[] _buffer;
    private int _length;

    public WireWriter(int capacity = 256)
    {
        // At least 16 so that doubling in Ensure always grows; a capacity of 0 would never reach
        // needed.
        _buffer = new byte[Math.Max(16, capacity)];
    }

    /// <summary>How many bytes have been written.</summary>
    public int Length => _length;

    public void WriteU8(byte value)
    {
        Ensure(1);
        _buffer[_length++] = value;
    }

    public void WriteBool(bool value) => WriteU8(value ? (byte)1 : (byte)0);

    public void WriteU16(ushort value)
    {
        Ensure(2);
        // The cast keeps the low 8 bits, and the low byte goes first for little-endian order.
        _buffer[_length++] = (byte)value;
        _buffer[_length++] = (byte)(value >> 8);
    }

    public void WriteU32(uint value)
    {
        Ensure(4);
        for (var i = 0; i < 4; i++)
        {
            _buffer[_length++] = (byte)(value >> (8 * i));
        }
    }

    public void WriteU64(ulong value)
    {
        Ensure(8);
        for (var i = 0; i < 8; i++)
        {
            _buffer[_length++] = (byte)(value >> (8 * i));
        }
    }

    /// <summary>A signed 64-bit number, two's complement, little-endian, for the money values in the ledger (§6.5).</summary>
    public void WriteI64(long value) => WriteU64(unchecked((ulong)value));

    /// <summary>Writes a byte array of exact known length with no count: a request, sender or response tag of §4.1.</summary>
    public void WriteFixed(ByteString value, int length)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // No count is written, so the reader relies on the exact length; a mismatch would shift
        // every later field.
        if (value.Length != length)
        {
            throw new ArgumentException($"Expected exactly {length} bytes, got {value.Length}.", nameof(value));
        }

        Ensure(length);
        value.CopyTo(_buffer, _length);
        _length += length;
    }

    /// <summary>Writes bytes with no count of any kind: a message's event data (§6.7), which a record carries the size of.</summary>
    public void WriteRaw(ByteString value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // Nothing marks where these bytes end, so they must be the final field or have their size
        // carried elsewhere; WireReader.ReadRest takes everything left.
        Ensure(value.Length);
        value.CopyTo(_buffer, _length);
        _length += value.Length;
    }

    /// <summary>A blob or authored document: a four-byte count of bytes, then the bytes (§4.3). <paramref name="maxBytes"/> is the schema's ceiling.</summary>
    public void WriteBlob(ByteString value, int maxBytes)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        if (value.Length > maxBytes)
        {
            throw new ArgumentException($"Blob of {value.Length} bytes exceeds its limit of {maxBytes}.", nameof(value));
        }

        // Length is never negative, so the uint cast keeps its value.
        WriteU32((uint)value.Length);
        WriteRaw(value);
    }

    /// <summary>
    /// A string is a two-byte count of UTF-8 bytes, then the bytes (Protocol §4.4). There is no
    /// terminator. <paramref name="maxBytes"/> is the schema's ceiling, at most 4096.
    /// </summary>
    public void WriteString(string value, int maxBytes)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // A ceiling of 4096 guarantees the byte count fits the u16 written below.
        if (maxBytes < 0 || maxBytes > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        }

        var encoded = Utf8.GetBytes(value);
        if (encoded.Length > maxBytes)
        {
            throw new ArgumentException($"String of {encoded.Length} UTF-8 bytes exceeds its limit of {maxBytes}.", nameof(value));
        }

        // The count is UTF-8 bytes, not value.Length: "é" is one char but counts 2.
        WriteU16((ushort)encoded.Length);
        Ensure(encoded.Length);
        Buffer.BlockCopy(encoded, 0, _buffer, _length, encoded.Length);
        _length += encoded.Length;
    }

    /// <summary>
    /// Writes a u16 list length checked against the schema's bound <paramref name="max"/>, then
    /// leaves the caller to write that many entries (Protocol §4.4). The bound itself is at most 1024.
    /// </summary>
    public void WriteCount(int count, int max)
    {
        // Capping max at 1024 makes the ushort cast below exact for any count that passes.
        if (max < 0 || max > 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(max));
        }

        if (count < 0 || count > max)
        {
            throw new ArgumentOutOfRangeException(nameof(count), $"List of {count} exceeds its limit of {max}.");
        }

        WriteU16((ushort)count);
    }

    /// <summary>Returns a copy of the bytes written so far, with nothing beyond the end of the message.</summary>
    public byte[] ToArray()
    {
        // A fresh array of exactly _length bytes, so spare capacity is not included and later
        // writes do not alter it.
        var result = new byte[_length];
        Buffer.BlockCopy(_buffer, 0, result, 0, _length);
        return result;
    }

    private void Ensure(int more)
    {
        var needed = _length + more;
        if (needed <= _buffer.Length)
        {
            return;
        }

        var capacity = _buffer.Length;
        while (capacity < needed)
        {
            // Past int.MaxValue / 2, doubling would overflow, so capacity jumps straight to
            // needed.
            capacity = capacity > int.MaxValue / 2 ? needed : capacity * 2;
        }

        Array.Resize(ref _buffer, capacity);
    }
}
