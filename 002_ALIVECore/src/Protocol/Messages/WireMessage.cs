/*
 * Turns one message into a bare body and parses a body back, and offers a shared codec for counted
 * string lists. ToPayload runs the message's own Write. TryParse runs a supplied read delegate,
 * requires the reader to be at the end, and turns a WireException into false with its code and
 * text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ALIVE.Core.Protocol.Messages;

public static class WireMessage
{
    public const int MaxPlugins = 256;

    public const int MaxParams = 16;

    public const int MaxAssemblies = 16;

    public const int HashBytes = 32;

    public const int NonceBytes = 16;

    /// <summary>Serializes one message's body, with no opcode prefix.</summary>
    public static ByteString ToPayload(IWireMessage message)
    {
        if (message is null) throw new ArgumentNullException(nameof(message));
        var writer = new WireWriter(MaxPlugins);
        message.Write(writer);
        return ByteString.Own(writer.ToArray());
    }

    /// <summary>Decodes one message's body and insists on its end.</summary>
    public static bool TryParse<T>(ByteString payload, Func<WireReader, T> read, [NotNullWhen(true)] out T? message, out ErrorCode error, out string detail)
        where T : class
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        if (read is null) throw new ArgumentNullException(nameof(read));
        // Cleared before the try, so every failure path returns with message null, as
        // NotNullWhen(true) promises.
        message = null;

        try
        {
            var reader = new WireReader(payload.Raw);
            var decoded = read(reader);
            // A body with bytes left over fails here, and because message is assigned only
            // afterwards, it stays null.
            reader.EnsureEnd();
            message = decoded;
            error = ErrorCode.None;
            detail = string.Empty;
            return true;
        }
        catch (WireException failure)
        {
            error = failure.Code;
            detail = failure.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes the count bounded by maxCount, then each string bounded by maxBytes; ReadStrings
    /// expects this exact layout.
    /// </summary>
    internal static void WriteStrings(WireWriter w, IReadOnlyList<string> values, int maxCount, int maxBytes)
    {
        w.WriteCount(values.Count, maxCount);
        foreach (var value in values) w.WriteString(value, maxBytes);
    }

    internal static string[] ReadStrings(WireReader r, int maxCount, int maxBytes)
    {
        int count = r.ReadCount(maxCount);
        var values = new string[count];
        for (int i = 0; i < count; i++) values[i] = r.ReadString(maxBytes);
        return values;
    }
}
