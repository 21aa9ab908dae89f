/*
 * Sends a JSON body too large for one wire string by cutting it into pieces of at most 1024 UTF-16
 * characters, written as a string list. Read joins the pieces back together. Both sides limit the
 * whole body to 65536 UTF-8 bytes.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>A content document body on the wire: UTF-8 JSON in §4.4 string pieces.</summary>
public static class ContentBody
{
    public const int MaxBytes = 65536;
    public const int MaxPieces = 64;
    private const int PieceChars = 1024;

    public static void Write(WireWriter w, string text)
    {
        if (w == null) throw new ArgumentNullException(nameof(w));
        text ??= string.Empty;
        // The size is checked before any piece is built, so an oversized body throws without
        // writing anything to w.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxBytes)
        {
            throw new ArgumentException($"A content body is at most {MaxBytes} bytes.", nameof(text));
        }

        var pieces = new List<string>();
        var i = 0;
        while (i < text.Length)
        {
            var size = Math.Min(PieceChars, text.Length - i);
            // When a cut would fall just after a high surrogate and text remains, the piece is
            // made one character shorter so the pair is not split. For example, 2500 characters
            // with a high surrogate at index 1023 give pieces of 1023, 1024 and 453.
            if (size < text.Length - i && char.IsHighSurrogate(text[i + size - 1]))
            {
                size--;
            }

            pieces.Add(text.Substring(i, size));
            i += size;
        }

        WireMessage.WriteStrings(w, pieces, MaxPieces, 4096);
    }

    public static string Read(WireReader r)
    {
        if (r == null) throw new ArgumentNullException(nameof(r));
        var text = string.Concat(WireMessage.ReadStrings(r, MaxPieces, 4096));
        // The limit is checked again after joining, because each piece is capped on its own.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxBytes)
        {
            throw new WireException(ErrorCode.StringTooLong, $"A content body is at most {MaxBytes} bytes.");
        }

        return text;
    }
}
