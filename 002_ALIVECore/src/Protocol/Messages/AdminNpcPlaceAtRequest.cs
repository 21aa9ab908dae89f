using System;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// Where a spot stands: centimetres on three axes and a centidegree
/// heading. Shared by the place and move requests so the encoding lives once.
/// </summary>
public sealed class NpcSpot
{
    /// <summary>
    /// The shared default for the place and move requests. The type is immutable, so one instance
    /// can serve all of them.
    /// </summary>
    public static readonly NpcSpot Zero = new(0, 0, 0, 0);
    /// <summary>
    /// InRange applies this bound to each axis: 2,000,000 cm is 20 km either side of zero.
    /// </summary>
    public const long MaxCm = 2_000_000;
    public long XCm { get; }
    public long YCm { get; }
    public long ZCm { get; }
    public uint FacingCentiDeg { get; }

    public NpcSpot(long xCm, long yCm, long zCm, uint facingCentiDeg)
    {
        XCm = xCm;
        YCm = yCm;
        ZCm = zCm;
        FacingCentiDeg = facingCentiDeg;
    }

    /// <summary>
    /// Facing must be below 36,000, that is 0 to 359.99 degrees, so 36,000 itself is out. Write and
    /// Read do not consult this, so an out-of-range spot still travels.
    /// </summary>
    public bool InRange =>
        System.Math.Abs(XCm) <= MaxCm && System.Math.Abs(YCm) <= MaxCm &&
        System.Math.Abs(ZCm) <= MaxCm && FacingCentiDeg < 36_000;

    internal void Write(WireWriter w)
    {
        // Three signed 64-bit coordinates, then the unsigned heading. Read takes them back in the
        // same order.
        w.WriteI64(XCm); w.WriteI64(YCm); w.WriteI64(ZCm); w.WriteU32(FacingCentiDeg);
    }

    internal static NpcSpot Read(WireReader r) =>
        new(r.ReadI64(), r.ReadI64(), r.ReadI64(), r.ReadU32());
}

/// <summary>
/// 0x132. Place an NPC at a given spot, with a label and a reason.
/// </summary>
public sealed class AdminNpcPlaceAtRequest : IWireMessage
{
    public ushort MessageType => 306;
    public string NpcId { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public NpcSpot Spot { get; init; } = NpcSpot.Zero;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(NpcId, 128);
        writer.WriteString(Label, 64);
        writer.WriteString(Reason, 256);
        // The spot comes last, after the three strings, in both this request and the move request.
        Spot.Write(writer);
    }

    public static AdminNpcPlaceAtRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminNpcPlaceAtRequest
        {
            NpcId = r.ReadString(128),
            Label = r.ReadString(64),
            Reason = r.ReadString(256),
            Spot = NpcSpot.Read(r),
        };
    }
}

/// <summary>
/// 0x133. Move a placement to a given spot, with a reason.
/// </summary>
public sealed class AdminNpcMoveRequest : IWireMessage
{
    public ushort MessageType => 307;
    public ulong PlacementId { get; init; }
    public string Reason { get; init; } = string.Empty;
    public NpcSpot Spot { get; init; } = NpcSpot.Zero;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU64(PlacementId);
        writer.WriteString(Reason, 256);
        Spot.Write(writer);
    }

    public static AdminNpcMoveRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminNpcMoveRequest
        {
            PlacementId = r.ReadU64(),
            Reason = r.ReadString(256),
            Spot = NpcSpot.Read(r),
        };
    }
}
