namespace ALIVE.Core.Protocol.Messages;

using System;

/// <summary>
/// Teleport the player: the server moved the player character and the client puts the
/// player at the same place. Server to client.
/// </summary>
/// <remarks>
/// Coordinates are game world coordinates in centimetres.
/// <code language="aml">
/// type_entry PlayerTeleport {
///   message_type: 164
///   field XCm: i64
///   field YCm: i64
///   field ZCm: i64
///   field Text: String
/// }
/// </code>
/// </remarks>
public sealed class PlayerTeleport : IWireMessage
{
    /// <summary>
    /// Must equal message_type 164 in the type_entry above.
    /// </summary>
    public ushort MessageType => 164;

    /// <summary>
    /// In centimetres, so an XCm of 12345 is 123.45 metres.
    /// </summary>
    public long XCm { get; init; }

    public long YCm { get; init; }

    public long ZCm { get; init; }

    /// <summary>The chat line printed on arrival; empty for a silent move.</summary>
    public string Text { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        // X, Y and Z go out as signed 64-bit values, then a text of up to 256. Read takes them in
        // the same order.
        writer.WriteI64(XCm);
        writer.WriteI64(YCm);
        writer.WriteI64(ZCm);
        writer.WriteString(Text, 256);
    }

    public static PlayerTeleport Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        return new PlayerTeleport { XCm = r.ReadI64(), YCm = r.ReadI64(), ZCm = r.ReadI64(), Text = r.ReadString(256) };
    }
}
