namespace ALIVE.Core.Protocol.Messages;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// An administrator's protection request (ADMIN_PROTECT_REQUEST): one Action
/// together with the fields that action uses.
/// </summary>
public sealed class AdminProtectRequest : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.AdminProtectReq;

    public byte Action { get; init; }
    public const byte ProtectHere = 1;
    public const byte Lock = 2;
    public const byte Unlock = 3;
    public const byte MakeObject = 4;
    public const byte Unmake = 5;
    public const byte Outside = 6;
    public const byte MakeSpot = 7;
    public const byte SpotHere = 8;
    public const byte WalkedRoute = 9;
    public const byte CreatureSpotHere = 10;
    public const byte MoveSpotHere = 11;
    public const byte BoardHandIn = 12;
    public const byte PutUpBoard = 13;
    public const byte TakeDownBoard = 14;

    /// <summary>The position, in centimetres, and the radius.</summary>
    public long XCm { get; init; }
    public long YCm { get; init; }
    public long ZCm { get; init; }
    public ushort Radius { get; init; }

    /// <summary>The site's name, uid and prefab.</summary>
    public string Name { get; init; } = string.Empty;
    public string Uid { get; init; } = string.Empty;
    public string Prefab { get; init; } = string.Empty;

    /// <summary>The protection kind, for MAKE_OBJECT.</summary>
    public byte Kind { get; init; }

    /// <summary>The optional reason.</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>The land the request is for.</summary>
    public string Land { get; init; } = string.Empty;

    /// <summary>The points of a walked route.</summary>
    public IReadOnlyList<(long XCm, long YCm)> Route { get; init; }
        = Array.Empty<(long, long)>();

    /// <summary>
    /// These ceilings bound the route count and the land's bytes on both write and read.
    /// </summary>
    public const int MaxRoutePoints = 64;
    public const int MaxLandBytes = 64;

    /// <summary>
    /// Fields go out in a fixed order that Read follows exactly. Land and Route come last so that a
    /// message without them still reads.
    /// </summary>
    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU8(Action);
        writer.WriteString(Name, 64);
        writer.WriteI64(XCm);
        writer.WriteI64(YCm);
        writer.WriteI64(ZCm);
        writer.WriteU16(Radius);
        writer.WriteString(Uid, 48);
        writer.WriteString(Prefab, 64);
        writer.WriteU8(Kind);
        writer.WriteString(Reason, 256);
        writer.WriteString(Land, MaxLandBytes);
        // With no route points, nothing follows the land. Read then sees no bytes left and yields
        // an empty route rather than reading a count of zero.
        if (Route.Count == 0) { return; }
        writer.WriteCount(Route.Count, MaxRoutePoints);
        foreach (var (x, y) in Route)
        {
            writer.WriteI64(x);
            writer.WriteI64(y);
        }
    }

    public static AdminProtectRequest Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        var action = r.ReadU8();
        var name = r.ReadString(64);
        var xc = r.ReadI64();
        var yc = r.ReadI64();
        var zc = r.ReadI64();
        var radius = r.ReadU16();
        var uid = r.ReadString(48);
        var prefab = r.ReadString(64);
        var kind = r.ReadU8();
        var reason = r.ReadString(256);

        // The land travels after the reason, so a client that predates it sends
        // nothing and the land reads as empty.
        var land = r.Remaining > 0 ? r.ReadString(MaxLandBytes) : string.Empty;

        // The route follows the land, so a client that predates walking sends
        // nothing and the route reads as empty.
        var route = new List<(long, long)>();
        // Any bytes left after the land are taken as a route count, bounded by MaxRoutePoints,
        // followed by that many x/y pairs.
        if (r.Remaining > 0)
        {
            var n = r.ReadCount(MaxRoutePoints);
            for (var i = 0; i < n; i++) { route.Add((r.ReadI64(), r.ReadI64())); }
        }
        return new AdminProtectRequest
        {
            Action = action,
            Name = name,
            XCm = xc,
            YCm = yc,
            ZCm = zc,
            Radius = radius,
            Uid = uid,
            Prefab = prefab,
            Kind = kind,
            Reason = reason,
            Land = land,
            Route = route,
        };
    }
}
