using System;

namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>
    /// One world-placement row as the admin panel's list shows it.
    /// </summary>
    public sealed class NpcPlacementRow
    {
        public ulong PlacementId { get; init; }

        /// <summary>
        /// The NPC definition's declared id.
        /// </summary>
        public string NpcId { get; init; } = string.Empty;

        public string Name { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;

        /// <summary>
        /// World position in centimetres.
        /// </summary>
        public long XCm { get; init; }

        /// <summary>
        /// Signed centimetres, so negative positions survive: 1250 is 12.5 m.
        /// </summary>
        public long YCm { get; init; }
        public long ZCm { get; init; }
        /// <summary>
        /// Defaults to true, so a row built without setting it reads as live. Tombstoned rows come
        /// back false when IncludeRemoved is set.
        /// </summary>
        public bool Enabled { get; init; } = true;
        public string PlacedBy { get; init; } = string.Empty;
        /// <summary>
        /// Milliseconds since the Unix epoch.
        /// </summary>
        public ulong PlacedUnixMs { get; init; }

        /// <summary>
        /// Which way the NPC faces, in centidegrees.
        /// </summary>
        public uint FacingCentiDeg { get; init; }

        /// <summary>
        /// Field order is the wire layout and must match Read. There is no null check, so the
        /// caller must pass a writer.
        /// </summary>
        internal void Write(WireWriter w)
        {
            w.WriteU64(PlacementId);
            w.WriteString(NpcId, 128);
            w.WriteString(Name, 64);
            w.WriteString(Label, 64);
            w.WriteI64(XCm);
            w.WriteI64(YCm);
            w.WriteI64(ZCm);
            w.WriteBool(Enabled);
            w.WriteString(PlacedBy, 64);
            w.WriteU64(PlacedUnixMs);
            // In centidegrees, 9000 faces 90° and 36000 is a full turn.
            w.WriteU32(FacingCentiDeg);
        }

        internal static NpcPlacementRow Read(WireReader r)
        {
            return new NpcPlacementRow
            {
                PlacementId = r.ReadU64(),
                NpcId = r.ReadString(128),
                Name = r.ReadString(64),
                Label = r.ReadString(64),
                XCm = r.ReadI64(),
                YCm = r.ReadI64(),
                ZCm = r.ReadI64(),
                Enabled = r.ReadBool(),
                PlacedBy = r.ReadString(64),
                PlacedUnixMs = r.ReadU64(),
                FacingCentiDeg = r.ReadU32(),
            };
        }
    }

    /// <summary>
    /// Ask for NPC placements as the server's world holds them.
    /// </summary>
    public sealed class AdminNpcListRequest : IWireMessage
    {
        public ushort MessageType => MessageTypes.AdminNpcListReq;

        /// <summary>
        /// true lists tombstoned rows too (marked disabled) rather than only live ones.
        /// </summary>
        public bool IncludeRemoved { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            // The whole request is this one bool.
            writer.WriteBool(IncludeRemoved);
        }

        public static AdminNpcListRequest Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new AdminNpcListRequest { IncludeRemoved = r.ReadBool() };
        }
    }
}
