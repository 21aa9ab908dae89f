using System;
using System.Collections.Generic;
using ALIVE.Core.Places;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// One protection area: a circle or a rectangle on the ground in world
/// centimetres, with an optional height band.
/// </summary>
public sealed class PlaceItem
{
    /// <summary>
    /// Area tests only for ShapeCircle. Any other Shape value, not just ShapeRect, reads as a
    /// rectangle.
    /// </summary>
    public const byte ShapeCircle = 0;
    public const byte ShapeRect = 1;
    public uint Id { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public byte Shape { get; init; }
    /// <summary>circle X / rect corner 1 X, in cm.</summary>
    public long ACm { get; init; }
    /// <summary>circle Z / rect corner 1 Z, in cm.</summary>
    public long BCm { get; init; }
    /// <summary>circle radius / rect corner 2 X, in cm.</summary>
    public long CCm { get; init; }
    /// <summary>rect corner 2 Z, in cm.</summary>
    public long DCm { get; init; }
    /// <summary>
    /// When false, FromCm and ToCm are still written and read, but Area leaves From and To null.
    /// </summary>
    public bool Band { get; init; }
    public long FromCm { get; init; }
    public long ToCm { get; init; }
    public ushort Holds { get; init; }
    public ushort Rules { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Fields go in declaration order and Read mirrors it, so a new field must be added at the same
    /// point in both.
    /// </summary>
    internal void Write(WireWriter w)
    {
        w.WriteU32(Id); w.WriteString(Key, 128); w.WriteString(Name, 64); w.WriteU8(Shape);
        w.WriteI64(ACm); w.WriteI64(BCm); w.WriteI64(CCm); w.WriteI64(DCm);
        w.WriteBool(Band); w.WriteI64(FromCm); w.WriteI64(ToCm);
        w.WriteU16(Holds); w.WriteU16(Rules); w.WriteString(Message, 256);
    }

    internal static PlaceItem Read(WireReader r) => new()
    {
        Id = r.ReadU32(), Key = r.ReadString(128), Name = r.ReadString(64), Shape = r.ReadU8(),
        ACm = r.ReadI64(), BCm = r.ReadI64(), CCm = r.ReadI64(), DCm = r.ReadI64(),
        Band = r.ReadBool(), FromCm = r.ReadI64(), ToCm = r.ReadI64(),
        Holds = r.ReadU16(), Rules = r.ReadU16(), Message = r.ReadString(256),
    };

    /// <summary>
    /// The area as the core place type, in world metres converted from the
    /// wire's centimetres.
    /// </summary>
    public PlaceArea Area() => Shape == ShapeCircle
        ? new PlaceArea
          {
              Circle = true, X = ACm / 100.0, Z = BCm / 100.0, R = CCm / 100.0,
              From = Band ? FromCm / 100.0 : null, To = Band ? ToCm / 100.0 : null,
          }
        : new PlaceArea
          {
              Circle = false, X1 = ACm / 100.0, Z1 = BCm / 100.0, X2 = CCm / 100.0, Z2 = DCm / 100.0,
              From = Band ? FromCm / 100.0 : null, To = Band ? ToCm / 100.0 : null,
          };
}

/// <summary>
/// One lock: its kind and position, whether it is open, ready and locked,
/// the key it asks for and how, and an optional hours tail.
/// </summary>
public sealed class LockItem
{
    public const byte KindDoor = 1;
    public const byte KindChest = 2;
    public const byte KindStand = 3;
    /// <summary>
    /// A door leading elsewhere: the wire position is where the door stands.
    /// </summary>
    public const byte KindPortal = 4;
    /// <summary>
    /// How the key is asked for: not at all, by carrying it, or by handing it over.
    /// </summary>
    public const byte KeyNone = 0;
    public const byte KeyCarry = 1;
    public const byte KeyHandOver = 2;

    public uint Id { get; init; }
    public string Uid { get; init; } = string.Empty;
    public byte Kind { get; init; }
    public long XCm { get; init; }
    public long YCm { get; init; }
    public long ZCm { get; init; }
    public bool Open { get; init; }
    public bool Ready { get; init; }
    public bool Locked { get; init; }
    public string KeyItem { get; init; } = string.Empty;
    public ushort KeyCount { get; init; }
    public byte KeyMode { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// The hours tail. Defaults are what a snapshot without the tail reads as.
    /// </summary>
    public bool Closed { get; init; }
    public bool LetOut { get; init; }

    public bool ShutsItself { get; init; }

    /// <summary>
    /// The outward direction of the door as a vector (<c>OutX</c>, <c>OutZ</c>),
    /// valid only when <c>HasOutside</c> is set. On the wire each component is
    /// encoded as (v + 1) · 10000: 20000 at +1, 10000 at 0, 0 at -1.
    /// </summary>
    public bool HasOutside { get; init; }
    /// <summary>
    /// Only meaningful with HasOutside. The wire keeps four decimal places, so 0.25 survives but
    /// 0.33333 comes back as 0.3333.
    /// </summary>
    public double OutX { get; init; }
    /// <summary>
    /// IsInside uses XCm and ZCm in metres and ignores Y. For example, with a door at XCm 1000 (10
    /// m), OutX 1 and OutZ 0, x = 9 gives -1 (inside) and x = 10 gives 0 (outside).
    /// </summary>
    public double OutZ { get; init; }

    /// <summary>
    /// Whether (x, z) — world metres — stands on the inside. Strictly
    /// negative, so a point on the line is on the outside; always false when
    /// <see cref="HasOutside"/> is false.
    /// </summary>
    public bool IsInside(double x, double z) =>
        HasOutside && (x - XCm / 100.0) * OutX + (z - ZCm / 100.0) * OutZ < 0.0;

    /// <summary>
    /// Written only in ProtectionState's hours tail, once per lock in list order. WithHours must
    /// read these six values in the same order.
    /// </summary>
    internal void WriteHours(WireWriter w)
    {
        w.WriteBool(Closed); w.WriteBool(LetOut); w.WriteBool(ShutsItself);
        w.WriteBool(HasOutside); w.WriteU16(Direction(OutX)); w.WriteU16(Direction(OutZ));
    }

    /// <summary>
    /// Returns a copy because every property is init-only. A new LockItem property must be copied
    /// here too, or a snapshot with hours drops it.
    /// </summary>
    internal LockItem WithHours(WireReader r) => new()
    {
        Id = Id, Uid = Uid, Kind = Kind, XCm = XCm, YCm = YCm, ZCm = ZCm,
        Open = Open, Ready = Ready, Locked = Locked, KeyItem = KeyItem,
        KeyCount = KeyCount, KeyMode = KeyMode, Message = Message, Label = Label,
        Closed = r.ReadBool(), LetOut = r.ReadBool(), ShutsItself = r.ReadBool(),
        HasOutside = r.ReadBool(), OutX = Direction(r.ReadU16()), OutZ = Direction(r.ReadU16()),
    };

    /// <summary>
    /// Clamps to [-1, 1], shifts to [0, 2], scales by 10000 and rounds to nearest: -1 → 0, 0 →
    /// 10000, 0.5 → 15000, 1 → 20000. The result never exceeds 20000, so the cast cannot wrap.
    /// </summary>
    private static ushort Direction(double v) =>
        (ushort)((Math.Max(-1.0, Math.Min(1.0, v)) + 1.0) * 10000.0 + 0.5);
    /// <summary>
    /// The inverse of the encoder: 15000 → 0.5. A raw value above 20000 decodes past +1, because
    /// nothing clamps here.
    /// </summary>
    private static double Direction(ushort v) => v / 10000.0 - 1.0;

    internal void Write(WireWriter w)
    {
        w.WriteU32(Id); w.WriteString(Uid, 48); w.WriteU8(Kind);
        w.WriteI64(XCm); w.WriteI64(YCm); w.WriteI64(ZCm);
        w.WriteBool(Open); w.WriteBool(Ready); w.WriteBool(Locked);
        w.WriteString(KeyItem, 64); w.WriteU16(KeyCount); w.WriteU8(KeyMode);
        w.WriteString(Message, 256); w.WriteString(Label, 64);
    }

    internal static LockItem Read(WireReader r) => new()
    {
        Id = r.ReadU32(), Uid = r.ReadString(48), Kind = r.ReadU8(),
        XCm = r.ReadI64(), YCm = r.ReadI64(), ZCm = r.ReadI64(),
        Open = r.ReadBool(), Ready = r.ReadBool(), Locked = r.ReadBool(),
        KeyItem = r.ReadString(64), KeyCount = r.ReadU16(), KeyMode = r.ReadU8(),
        Message = r.ReadString(256), Label = r.ReadString(64),
    };
}

/// <summary>
/// 0xB4 (server → client). A snapshot of what this character may see and do:
/// the admin flag, the protection areas, the locks, and optional trailing
/// sections for the locks' hours and the points of interest.
/// </summary>
public sealed class ProtectionState : IWireMessage
{
    public ushort MessageType => 180;
    public const int MaxPlaces = 500;
    public const int MaxLocks = 600;
    public const int MaxSpots = 300;

    public bool Admin { get; init; }
    public IReadOnlyList<PlaceItem> Places { get; init; } = System.Array.Empty<PlaceItem>();
    public IReadOnlyList<LockItem> Locks { get; init; } = System.Array.Empty<LockItem>();
    /// <summary>
    /// Write emits the hours tail when either this flag or WithSpots is set. Read sets it from
    /// whether any bytes follow the locks.
    /// </summary>
    public bool WithHours { get; init; }
    public IReadOnlyList<SpotItem> Spots { get; init; } = System.Array.Empty<SpotItem>();

    // The spots follow the hours tail, so the hours tail is written whenever
    // spots are.
    public bool WithSpots { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteBool(Admin);
        writer.WriteCount(Places.Count, MaxPlaces);
        foreach (PlaceItem p in Places) p.Write(writer);
        writer.WriteCount(Locks.Count, MaxLocks);
        foreach (LockItem l in Locks) l.Write(writer);
        // The hours tail carries no count. The reader expects one entry per lock already read, so
        // both loops must walk the same list.
        if (!WithHours && !WithSpots) return;
        // The hours tail, per lock in the same order.
        foreach (LockItem l in Locks) l.WriteHours(writer);
        if (!WithSpots) return;
        writer.WriteCount(Spots.Count, MaxSpots);
        foreach (SpotItem s in Spots) s.Write(writer);
    }

    public static ProtectionState Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        bool admin = r.ReadBool();
        int placeCount = r.ReadCount(MaxPlaces);
        var places = new PlaceItem[placeCount];
        for (int i = 0; i < placeCount; i++) places[i] = PlaceItem.Read(r);
        int lockCount = r.ReadCount(MaxLocks);
        var locks = new LockItem[lockCount];
        for (int i = 0; i < lockCount; i++) locks[i] = LockItem.Read(r);
        // A snapshot that ends after the locks leaves every lock at its hours defaults.
        bool withHours = r.Remaining > 0;
        if (withHours)
            for (int i = 0; i < lockCount; i++) locks[i] = locks[i].WithHours(r);
        var spots = new List<SpotItem>();
        // Spots are looked for only after the hours. A payload with hours but nothing after them
        // reads WithSpots as false.
        bool withSpots = r.Remaining > 0;
        if (withSpots)
        {
            int spotCount = r.ReadCount(MaxSpots);
            for (int i = 0; i < spotCount; i++) spots.Add(SpotItem.Read(r));
        }
        return new ProtectionState
        {
            Admin = admin, Places = places, Locks = locks,
            WithHours = withHours, Spots = spots, WithSpots = withSpots,
        };
    }
}
