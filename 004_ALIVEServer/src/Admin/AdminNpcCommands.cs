/*
 * Serves the NPC placement requests an admin's game sends. These are a list of placements and
 * placeable NPCs, plus placing, moving, removing and going to a placement. Each handler parses its
 * request, validates ids and spots, and calls NpcPlacements or the store. On success it appends an
 * audit entry whose id goes back in an AdminMutationResult, along with JSON snapshots of the
 * placement before and after. Placements are stored in metres and degrees, while the wire carries
 * centimetres and hundredths of a degree, so values are converted both ways. Three optional
 * per-builder callbacks decide which newer parts of the list the game is told it may use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Admin
{
    /// <summary>
    /// Where an NPC stands: listing the placements, and placing, moving and removing them — each
    /// change audited.
    /// </summary>
    public sealed class AdminNpcCommands
    {
        /// <summary>Placement changes per minute — a burst of clicks at most.</summary>
        public const int WritePerMinute = 20;
        /// <summary>Lists per minute.</summary>
        public const int ReadPerMinute = 30;
        /// <summary>Trips to an NPC per minute.</summary>
        public const int TeleportPerMinute = 20;

        public static readonly Version BuiltOnlySince = new Version(0, 50);
        public static readonly Version FoldersSince = new Version(0, 51);

        private readonly IAliveStore _store;
        private readonly NpcPlacements _placements;
        private readonly AdminRoster _roster;
        private readonly IClock _clock;

        public AdminNpcCommands(IAliveStore store, NpcPlacements placements, AdminRoster roster, IClock clock)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _placements = placements ?? throw new ArgumentNullException(nameof(placements));
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>Whether this builder's game understands NPCs built only as placed objects; absent, no.</summary>
        public Func<string, bool> UnderstandsBuiltOnly { get; set; }

        /// <summary>Whether this builder's game understands NPC folders; absent, no.</summary>
        public Func<string, bool> UnderstandsFolders { get; set; }

        /// <summary>Whether this builder's game understands boards; absent, no.</summary>
        public Func<string, bool> UnderstandsBoards { get; set; }

        public void Register(SessionGateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));
            // Listing needs only npc.read, while the four changes need npc.write and share
            // WritePerMinute.
            gateway.Register(270, "npc.read", ReadPerMinute, "npc.list", ListPlacements);

            gateway.Register(301, "npc.write", WritePerMinute, "npc.place",
                true, Place);
            gateway.Register(306, "npc.write", WritePerMinute, "npc.place_at",
                true, PlaceAt);
            gateway.Register(307, "npc.write", WritePerMinute, "npc.move",
                true, Move);
            gateway.Register(302, "npc.write", WritePerMinute, "npc.remove",
                true, Remove);

            // A SuperAdmin's convenience: it reads where an NPC stands rather than changing it.
            gateway.Register(305, "npc.read", TeleportPerMinute, "npc.teleport_to",
                true, TeleportTo);
        }

        private AuditRecord Audit(RequestContext ctx, string action, long placementId, string before,
            string after, string reason, string permission = "npc.write")
        {
            // The tier is looked up from the roster at call time. The returned record's AuditId is
            // what each reply echoes. Permission defaults to npc.write and is overridden only for
            // going to an NPC.
            return _store.AppendAudit(new AuditEntry
            {
                AtUtc = _clock.UtcNow,
                Actor = ctx.PlatformId,
                Tier = _roster.IsSuperAdmin(ctx.PlatformId) ? AuditTier.SuperAdmin : AuditTier.Admin,
                Action = action,
                Permission = permission,
                Granted = true,
                SubjectKind = "npc_placement",
                SubjectId = placementId.ToString(CultureInfo.InvariantCulture),
                Before = before,
                After = after,
                Reason = reason,
                CorrelationId = ctx.CorrelationId
            });
        }

        private static string Json(NpcPlacementRecord p)
        {
            string label = "\"label\":\"" + Escape(p.Label) + "\"";
            // Builds the audit and reply snapshot by hand, with the label escaped and each
            // coordinate passed through Num. A placement at 2.5, 0, -1.25 facing 90 gives x 2.5, y
            // 0, z -1.25, rot 90.
            return "{\"npc\":\"" + p.NpcId + "\"," + label + ",\"x\":" + Num(p.X) + ",\"y\":" + Num(p.Y)
                + ",\"z\":" + Num(p.Z) + ",\"rot\":" + Num(p.RotY) + "}";
        }

        private static string Num(double value)
        {
            // Invariant culture keeps a "." decimal point whatever the server's locale. "0.##"
            // rounds to two places and drops trailing zeros: 4.0 gives "4" and 3.456 gives "3.46".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>Centimetres back to metres — the content table's unit.</summary>
        private static double Metres(long centimetres) => centimetres / 100d;

        /// <summary>
        /// A facing for <see cref="NpcPlacementRow.FacingCentiDeg"/>, in hundredths of a degree within
        /// [0, 360): -90 is given as 270.
        /// </summary>
        private static uint Facing(double degrees)
        {
            // C#'s % keeps the sign of the dividend, so -90 % 360 is -90 and needs 360 added. 450
            // reduces to 90, which becomes 9000.
            double reduced = degrees % 360;
            if (reduced < 0) reduced += 360;
            // The cast truncates. A tiny negative angle such as -1e-20 becomes exactly 360 after
            // adding 360, and the clamp turns its 36000 into 35999.
            long centi = (long)(reduced * 100);
            return (uint)Math.Max(0, Math.Min(35999, centi));
        }

        private static string Escape(string text)
        {
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added before each quote would itself be doubled.
            return (text ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>The hand-in's reason as the audit is given it: trimmed, so "" means none said.</summary>
        private static string Reason(string reason) => (reason ?? string.Empty).Trim();

        private IWireMessage ListPlacements(RequestContext ctx)
        {
            var request = ctx.Parse(AdminNpcListRequest.Read);
            // At most 200 placements are sent, in the order the store yields them. The name falls
            // back to the NPC id when NpcPlacements doesn't know the NPC. The centimetre cast
            // truncates toward zero, so 2.5 m gives 250 and fractions of a centimetre are lost. A
            // negative PlacedMs is sent as 0.
            var rows = _store.Placements(request.IncludeRemoved).Take(200).Select(p => new NpcPlacementRow
            {
                PlacementId = (ulong)p.PlacementId,
                NpcId = p.NpcId,
                Name = _placements.Npc(p.NpcId)?.Envelope.DisplayName ?? p.NpcId,
                Label = p.Label,
                // The content table's unit is metres; the wire's is fixed-point centimetres.
                XCm = (long)(p.X * 100), YCm = (long)(p.Y * 100), ZCm = (long)(p.Z * 100),
                Enabled = p.Enabled, PlacedBy = p.PlacedBy, PlacedUnixMs = (ulong)Math.Max(0, p.PlacedMs),
                FacingCentiDeg = Facing(p.RotY)
            }).ToList();

            // Placeable is cut to 200 ids. Names, Shapes and Folders are each built from this list
            // in the same order, so the game can match them by index. People, BuiltOnly and Boards
            // are filtered subsets, and BoardsUsePool lines up by index with Boards.
            var placeable = _placements.Placeable().Take(200).ToList();
            var boards = placeable.Where(IsBoard).ToList();

            // The flags chain: folders are offered only to a game that also understands built-only
            // NPCs, and boards only to one that understands folders. A missing callback counts as
            // no. The lists are filled either way, and only the With flags differ.
            bool builtOnly = UnderstandsBuiltOnly?.Invoke(ctx.PlatformId) ?? false;
            bool folders = builtOnly && (UnderstandsFolders?.Invoke(ctx.PlatformId) ?? false);
            bool withBoards = folders && (UnderstandsBoards?.Invoke(ctx.PlatformId) ?? false);

            return new AdminNpcListResult
            {
                InReplyToSeq = ctx.Seq,
                Placements = rows,
                Placeable = placeable,
                People = placeable.Where(
                    id => NpcLook.For(_placements.Npc(id)).Person).ToList(),
                Names = placeable.Select(
                    id => WireText.Clip(_placements.Npc(id)?.Envelope.DisplayName ?? id, 64)).ToList(),
                Shapes = placeable.Select(
                    id => WireText.Clip(NpcLook.For(_placements.Npc(id)).Shape, 128)).ToList(),
                BuiltOnly = placeable.Where(id => _placements.Npc(id)?.UsePlacedObject == true).ToList(),
                WithBuiltOnly = builtOnly,
                Folders = placeable.Select(
                    id => WireText.Clip(_placements.Npc(id)?.Envelope.Folder ?? string.Empty, 97)).ToList(),
                WithFolders = folders,
                Boards = boards,
                BoardsUsePool = boards.Select(id => _placements.Npc(id)?.Board?.UsesPool ?? false).ToList(),
                WithBoards = withBoards
            };
        }

        private bool IsBoard(string id)
        {
            var npc = _placements.Npc(id);
            // An NPC counts as a board only when it has board data and its kind is Board. Either
            // alone is not enough, and an unknown id is not a board.
            return npc?.Board != null && npc.NpcKind == NpcKind.Board;
        }

        private IWireMessage Place(RequestContext ctx)
        {
            var request = ctx.Parse(AdminNpcPlaceRequest.Read);
            string reason = Reason(request.Reason);

            // No position comes with this request. On failure NpcPlacements gives a reason: one
            // starting "there is no NPC" maps to NotFound, and any other maps to Invalid. The
            // audit's before is empty because the placement is new.
            var placement = _placements.PlaceAt(request.NpcId, request.Label, ctx.PlatformId, out var trouble);
            if (placement == null)
                throw ctx.Refuse(trouble.StartsWith("there is no NPC", StringComparison.Ordinal)
                        ? ErrorCode.NotFound : ErrorCode.Invalid,
                    trouble);

            var audit = Audit(ctx, "npc.place", placement.PlacementId, string.Empty, Json(placement), reason);
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq, Ok = true,
                AuditId = (ulong)audit.AuditId, AfterJson = Json(placement)
            };
        }

        private IWireMessage PlaceAt(RequestContext ctx)
        {
            var request = ctx.Parse(AdminNpcPlaceAtRequest.Read);
            string reason = Reason(request.Reason);

            var spot = request.Spot;
            // The spot is checked before NpcPlacements is called. Its centimetres then become
            // metres and its hundredths of a degree become degrees, so 150 becomes 1.5 m and a
            // facing of 27000 becomes 270 degrees.
            if (!spot.InRange)
                throw ctx.Refuse(ErrorCode.Invalid, "that spot is outside the world");

            var placement = _placements.PlaceAtSpot(request.NpcId, request.Label, ctx.PlatformId,
                Metres(spot.XCm), Metres(spot.YCm), Metres(spot.ZCm), spot.FacingCentiDeg / 100d,
                out var trouble);
            if (placement == null)
                throw ctx.Refuse(trouble.StartsWith("there is no NPC", StringComparison.Ordinal)
                        ? ErrorCode.NotFound : ErrorCode.Invalid,
                    trouble);

            var audit = Audit(ctx, "npc.place", placement.PlacementId, string.Empty, Json(placement), reason);
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq, Ok = true,
                AuditId = (ulong)audit.AuditId, AfterJson = Json(placement)
            };
        }

        private IWireMessage Move(RequestContext ctx)
        {
            var request = ctx.Parse(AdminNpcMoveRequest.Read);
            string reason = Reason(request.Reason);
            // Placement ids arrive unsigned. Zero and anything above long.MaxValue are refused, so
            // the cast to long below cannot wrap to a negative id.
            if (request.PlacementId == 0 || request.PlacementId > long.MaxValue)
                throw ctx.Refuse(ErrorCode.Invalid, "that is not a placement id");
            var spot = request.Spot;
            if (!spot.InRange)
                throw ctx.Refuse(ErrorCode.Invalid, "that spot is outside the world");

            var placement = _placements.Move((long)request.PlacementId, ctx.PlatformId,
                Metres(spot.XCm), Metres(spot.YCm), Metres(spot.ZCm), spot.FacingCentiDeg / 100d,
                out var before, out var trouble);
            // Move hands back the placement as it was. A null before means there was no such
            // placement, so the refusal is NotFound, while a failure with a before present is
            // Invalid. Both snapshots go into the audit and the reply.
            if (placement == null)
                throw ctx.Refuse(before == null ? ErrorCode.NotFound : ErrorCode.Invalid, trouble);

            var audit = Audit(ctx, "npc.move", placement.PlacementId, Json(before), Json(placement), reason);
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq, Ok = true,
                AuditId = (ulong)audit.AuditId, BeforeJson = Json(before), AfterJson = Json(placement)
            };
        }

        private IWireMessage Remove(RequestContext ctx)
        {
            var request = ctx.Parse(AdminNpcRemoveRequest.Read);
            string reason = Reason(request.Reason);
            if (request.PlacementId == 0 || request.PlacementId > long.MaxValue)
                throw ctx.Refuse(ErrorCode.Invalid, "that is not a placement id");

            // Remove returns the placement as it stood, and that becomes the before snapshot. The
            // after value is left empty.
            var removed = _placements.Remove((long)request.PlacementId, ctx.PlatformId);
            if (removed == null)
                throw ctx.Refuse(ErrorCode.NotFound, "no placement " + request.PlacementId + " in the world");

            var audit = Audit(ctx, "npc.remove", removed.PlacementId, Json(removed), string.Empty, reason);
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq, Ok = true,
                AuditId = (ulong)audit.AuditId, BeforeJson = Json(removed)
            };
        }

        private IWireMessage TeleportTo(RequestContext ctx)
        {
            var request = ctx.Parse(AdminNpcTeleportRequest.Read);
            // The request is registered under npc.read, but it is further limited to SuperAdmins,
            // checked after parsing.
            if (!_roster.IsSuperAdmin(ctx.PlatformId))
                throw ctx.Refuse(ErrorCode.Forbidden, "only a SuperAdmin may go to an NPC");
            if (request.PlacementId == 0 || request.PlacementId > long.MaxValue)
                throw ctx.Refuse(ErrorCode.Invalid, "that is not a placement id");

            // The placement is read straight from the store rather than through NpcPlacements, and
            // nothing is moved here. A disabled placement is answered as not found, just like a
            // missing one. The audit is logged under npc.read with an empty reason, and the after
            // snapshot carries the position.
            var placement = _store.Placement((long)request.PlacementId);
            if (placement == null || !placement.Enabled)
                throw ctx.Refuse(ErrorCode.NotFound, "no placement " + request.PlacementId + " in the world");

            var audit = Audit(ctx, "npc.teleport_to", placement.PlacementId, string.Empty,
                Json(placement), string.Empty, permission: "npc.read");
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq, Ok = true,
                AuditId = (ulong)audit.AuditId, AfterJson = Json(placement)
            };
        }
    }
}
