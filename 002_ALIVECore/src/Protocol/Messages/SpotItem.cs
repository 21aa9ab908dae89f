namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// One point of interest the client can report a visit to: its key, name,
/// kind, position and the uid of the object behind it.
/// </summary>
public sealed class SpotItem
{
    public const byte KindPoint = 0;
    public const byte KindSeat = 1;
    public const byte KindBed = 2;
    public const byte KindWork = 3;
    /// <summary>
    /// A route rather than an object.
    /// </summary>
    public const byte KindRoute = 4;
    /// <summary>
    /// A creature to be seen.
    /// </summary>
    public const byte KindCreature = 5;

    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Uid { get; init; } = string.Empty;
    public byte Kind { get; init; }
    /// <summary>
    /// Where it stands, in centimetres.
    /// </summary>
    public long XCm { get; init; }
    public long YCm { get; init; }
    public long ZCm { get; init; }

    internal void Write(WireWriter w)
    {
        // Uid goes last, after the position, even though it is declared third. Read takes it in
        // the same place, so the two orders must stay matched.
        w.WriteString(Key, 96); w.WriteString(Name, 128); w.WriteU8(Kind);
        w.WriteI64(XCm); w.WriteI64(YCm); w.WriteI64(ZCm); w.WriteString(Uid, 48);
    }

    internal static SpotItem Read(WireReader r) => new()
    {
        Key = r.ReadString(96), Name = r.ReadString(128), Kind = r.ReadU8(),
        XCm = r.ReadI64(), YCm = r.ReadI64(), ZCm = r.ReadI64(), Uid = r.ReadString(48),
    };
}
