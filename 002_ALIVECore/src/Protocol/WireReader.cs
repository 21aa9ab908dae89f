using System;
using System.Text;

namespace ALIVE.Core.Protocol;

/// <summary>
/// Pulls the primitives of Protocol §4.3 off a byte array in field order. Every multi-byte number
/// is little-endian. A read that runs off the end, or meets a value it cannot accept, raises
/// <see cref="WireException"/>.
/// </summary>
public sealed class WireReader
{
    /// <summary>
    /// With throwOnInvalidBytes, bad UTF-8 raises DecoderFallbackException instead of decoding to
    /// U+FFFD, which lets ReadString reject it.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private readonly byte[] _buffer;
    private readonly int _end;
    private int _position;

    /// <summary>Reads from the whole of <paramref name="buffer"/>.</summary>
    public WireReader(byte[] buffer) : this(buffer, 0, buffer?.Length ?? 0) { }

    /// <summary>Reads <paramref name="count"/> bytes starting at <paramref name="offset"/>.</summary>
    public WireReader(byte[] buffer, int offset, int count)
    {
        _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        // Comparing against buffer.Length − count avoids the int overflow that offset + count
        // could hit near int.MaxValue.
        if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
        _position = offset;
        _end = offset + count;
    }

    /// <summary>How many bytes have not been read yet.</summary>
    public int Remaining => _end - _position;

    public byte ReadU8()
    {
        Need(1, "u8");
        return _buffer[_position++];
    }

    public bool ReadBool()
    {
        var value = ReadU8();
        // Only 0 and 1 are accepted, so each bool has exactly one encoding.
        return value switch
        {
            0 => false,
            1 => true,
            _ => throw new WireException(ErrorCode.Malformed, $"A bool field held {value}; only 0 and 1 are valid.")
        };
    }

    public ushort ReadU16()
    {
        Need(2, "u16");
        var value = _buffer[_position] | (_buffer[_position + 1] << 8);
        _position += 2;
        return (ushort)value;
    }

    public uint ReadU32()
    {
        Need(4, "u32");
        uint value = 0;
        for (var i = 0; i < 4; i++)
        {
            value |= (uint)_buffer[_position + i] << (8 * i);
        }

        _position += 4;
        return value;
    }

    public ulong ReadU64()
    {
        Need(8, "u64");
        ulong value = 0;
        for (var i = 0; i < 8; i++)
        {
            // The byte is widened to ulong before the shift; as an int, a shift of 32 or more
            // would wrap its count and misplace the byte.
            value |= (ulong)_buffer[_position + i] << (8 * i);
        }

        _position += 8;
        return value;
    }

    /// <summary>A signed 64-bit number, two's complement, little-endian; the transaction ledger's values use this (§6.5).</summary>
    public long ReadI64() => unchecked((long)ReadU64());

    /// <summary>Copies exactly <paramref name="length"/> bytes: the response- and per-request tags of §4.1.</summary>
    public ByteString ReadFixed(int length)
    {
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        Need(length, $"byte[{length}]");
        var value = ByteString.CopyFrom(_buffer, _position, length);
        _position += length;
        return value;
    }

    /// <summary>Everything that was left, for the final field of a message such as the event data of §6.7.</summary>
    public ByteString ReadRest()
    {
        // No Need call is required: Remaining is never negative, and an exhausted reader yields an
        // empty ByteString.
        var value = ByteString.CopyFrom(_buffer, _position, Remaining);
        _position = _end;
        return value;
    }

    /// <summary>A blob or authored document: a four-byte count, then that many bytes (§4.3). <paramref name="maxBytes"/> is the schema's ceiling.</summary>
    public ByteString ReadBlob(int maxBytes)
    {
        var length = ReadU32();
        // The u32 is compared as a wider number before any bytes are read, so a count above
        // int.MaxValue fails here as SizeLimit rather than wrapping in the int cast below.
        if (length > maxBytes)
        {
            throw new WireException(ErrorCode.SizeLimit, $"A blob declared {length} bytes; the limit is {maxBytes}.");
        }

        return ReadFixed((int)length);
    }

    /// <summary>A UTF-8 string: a two-byte count in bytes, then the bytes. <paramref name="maxBytes"/> must be what the schema says (§4.4, §4.6).</summary>
    public string ReadString(int maxBytes)
    {
        var length = ReadU16();
        if (length > maxBytes)
        {
            throw new WireException(ErrorCode.StringTooLong, $"A string declared {length} bytes; the field allows {maxBytes}.");
        }

        // The ceiling is checked before availability, so an oversized count reports StringTooLong
        // even when the data is also short.
        Need(length, "string");

        string value;
        try
        {
            value = Utf8.GetString(_buffer, _position, length);
        }
        catch (DecoderFallbackException ex)
        {
            throw new WireException("A string field was not valid UTF-8.", ex);
        }

        _position += length;
        return value;
    }

    /// <summary>
    /// Reads a u16 list length and checks it against the schema's bound <paramref name="max"/>. The
    /// caller reads that many entries itself (Protocol §4.4).
    /// </summary>
    public int ReadCount(int max)
    {
        var count = ReadU16();
        // Callers can size a list from the result, since it never exceeds max whatever the wire
        // declares.
        if (count > max)
        {
            throw new WireException(ErrorCode.CollectionTooLarge, $"A list declared {count} entries; the field allows {max}.");
        }

        return count;
    }

    /// <summary>
    /// Raises <see cref="WireException"/> if any bytes remain after the last field.
    /// </summary>
    public void EnsureEnd()
    {
        if (_position != _end)
        {
            throw new WireException(ErrorCode.TrailingBytes, $"{Remaining} byte(s) remained after the last field.");
        }
    }

    private void Need(int count, string what)
    {
        // Written as a subtraction so that a large count cannot overflow _position + count.
        if (count > _end - _position)
        {
            throw new WireException(ErrorCode.Malformed, $"The data ended in the middle of a {what} field.");
        }
    }
}
