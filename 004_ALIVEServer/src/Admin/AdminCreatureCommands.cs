/*
 * Turns operator and altar requests from the session gateway into calls on the creature service
 * and the store, and shapes each reply. Register binds every message type to a handler with a
 * permission name, a per-minute count and an action name. Each handler parses its request through
 * the context, checks it, and calls CreatureService. The write commands also record an audit row
 * through Audit before building an AdminMutationResult. Positions arrive in centimetres and
 * facings in hundredths of a degree, and both are converted here into the metres and degrees the
 * service takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Creatures;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Admin
{
    /// <summary>
    /// Operator requests for the creature population: <c>npc.read</c> (the archetypes, the spawner sets,
    /// the placements and what is alive around them) and <c>npc.write</c> (a SuperAdmin's hand spawn and
    /// clear, and the placing, moving and removing of spawner sets), plus the two commands an altar
    /// answers, <c>altar.open</c> and <c>altar.offer</c>.
    /// </summary>
    public sealed class AdminCreatureCommands
    {
        /// <summary>
        /// Per-minute counts handed to gateway.Register, one per command; enforcing them is left to
        /// the gateway. Hand spawns get a lower count than the other npc.write commands, and altar
        /// offers get the lowest count of all.
        /// </summary>
        public const int ReadPerMinute = 30;
        public const int SpawnPerMinute = 10;
        public const int WritePerMinute = 20;
        public const int AltarOpenPerMinute = 20;
        public const int AltarOfferPerMinute = 6;

        private readonly IAliveStore _store;
        private readonly CreatureService _creatures;
        private readonly AdminRoster _roster;
        private readonly IAliveLog _log;
        private readonly IClock _clock;

        /// <summary>
        /// Every dependency is required, so a null argument fails here at construction rather than
        /// later inside a request handler.
        /// </summary>
        public AdminCreatureCommands(IAliveStore store, CreatureService creatures, AdminRoster roster, IAliveLog log, IClock clock)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _creatures = creatures ?? throw new ArgumentNullException(nameof(creatures));
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        public void Register(SessionGateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));

            gateway.Register(MessageTypes.AdminCreatureListReq, "npc.read", ReadPerMinute, "creature.list",
                ctx =>
                {
                    // The parsed value is discarded, because List builds its reply from the
                    // context alone.
                    ctx.Parse(AdminCreatureListRequest.Read);
                    return List(ctx);
                });

            gateway.Register(MessageTypes.AdminCreatureSpawnReq, "npc.write", SpawnPerMinute, "creature.spawn",
                mutation: true,
                ctx => Spawn(ctx.Parse(AdminCreatureSpawnRequest.Read), ctx));

            gateway.Register(MessageTypes.AdminCreatureClearReq, "npc.write", WritePerMinute, "creature.clear",
                mutation: true,
                ctx => Clear(ctx.Parse(AdminCreatureClearRequest.Read), ctx));

            gateway.Register(MessageTypes.AdminSpawnerPlaceReq, "npc.write", WritePerMinute, "spawner.place",
                mutation: true,
                ctx => Place(ctx.Parse(AdminSpawnerPlaceRequest.Read), ctx));

            // The altar commands name no permission, unlike the npc.read and npc.write commands
            // above, and they keep their own per-minute counts.
            gateway.Register(MessageTypes.AltarOpenReq, permission: null, perMinute: AltarOpenPerMinute, "altar.open",
                ctx =>
                {
                    var req = ctx.Parse(AltarOpenRequest.Read);
                    // PlacementId is unsigned on the wire. Zero and anything above long.MaxValue
                    // are refused before the cast on the next line, so the cast cannot wrap: 2^63
                    // would otherwise become long.MinValue.
                    if (req.PlacementId == 0 || req.PlacementId > long.MaxValue) throw ctx.Refuse(ErrorCode.BadRequest, "That is not an altar.");
                    var state = _creatures.AltarOpen(ctx.PlatformId, (long)req.PlacementId, ctx.Seq, out var why);
                    // A null state is a refusal. It is answered with an AltarState carrying
                    // CanOffer false and the reason, not with an error.
                    return state ?? Refused(ctx, req.PlacementId, why);
                });

            gateway.Register(MessageTypes.AltarOfferReq, permission: null, perMinute: AltarOfferPerMinute, "altar.offer",
                mutation: true,
                ctx =>
                {
                    var req = ctx.Parse(AltarOfferRequest.Read);
                    if (req.PlacementId == 0 || req.PlacementId > long.MaxValue) throw ctx.Refuse(ErrorCode.BadRequest, "That is not an altar.");
                    var err = _creatures.AltarOffer(ctx.PlatformId, (long)req.PlacementId, ctx.Seq, out var state, out var why);
                    // AltarOffer has three outcomes. When both err and state are null, it is a
                    // refusal and the reason comes back in why. When err is set, it is pushed to
                    // the caller as a separate message and logged as activity. In every case other
                    // than a refusal, the reply is state.
                    if (err == null && state == null) return Refused(ctx, req.PlacementId, why);
                    if (err != null)
                    {
                        gateway.PushTo(ctx.PlatformId, err);
                        // The activity row's SubjectId is the placement id written in invariant
                        // text, and AtUnixMs comes from NowMs.
                        _store.AppendActivity(new ActivityEntry { AtUnixMs = NowMs(), PlatformId = ctx.PlatformId, Category = ActivityCategory.SocialEmote, Event = "altar.offer", SubjectId = req.PlacementId.ToString(CultureInfo.InvariantCulture), Detail = "asked for the offering", Correlation = ctx.CorrelationId });
                    }
                    return state;
                });
        }

        /// <summary>The state an altar answers with when it refuses, carrying the reason or "Nothing answers." when there is none.</summary>
        private static AltarState Refused(RequestContext ctx, ulong placementId, string why) => new AltarState
        {
            InReplyToSeq = ctx.Seq,
            PlacementId = placementId,
            CanOffer = false,
            WhyNot = WireText.Clip(why.Length > 0 ? why : "Nothing answers.", 256),
        };

        // -------------------------------------------------------------- list

        private AdminCreatureListResult List(RequestContext ctx)
        {
            // The live-creature list is read once and reused for every count below, so
            // per-archetype counts, per-placement counts and the totals all come from the same
            // snapshot. Each count scans the whole list, once per returned row.
            var placements = _store.AliveCreatures();
            var defs = _creatures.Spawners();

            // Each of the three row lists stops at 500 entries, but Alive and Mine count the whole
            // snapshot. Level is clamped to 1..10. ScaleCenti is Scale times 100 rounded half up
            // and clamped to 1..65535, so 1.234 gives 123 and 0.004 gives 1. Placement positions
            // are metres times 100, truncated toward zero. A negative MaxTotal reports as 0, and
            // Cllc is false when there is no World.
            return new AdminCreatureListResult
            {
                InReplyToSeq = ctx.Seq,

                Creatures = _creatures.Creatures().Take(500).Select(c => new CreatureRow
                {
                    Id = c.Id.ToString(),
                    Name = WireText.Clip(c.Envelope.DisplayName, 64),
                    Base = WireText.Clip(c.Base, 128),
                    Level = (byte)Math.Max(1, Math.Min(10, c.Level)),
                    Boss = c.Boss,
                    ScaleCenti = (ushort)Math.Max(1, Math.Min(ushort.MaxValue, (int)(c.Scale * 100 + 0.5))),
                    Alive = (ushort)Math.Min(ushort.MaxValue, placements.Count(a => string.Equals(a.CreatureId, c.Id.ToString(), StringComparison.Ordinal))),
                }).ToList(),

                Spawners = defs.Take(500).Select(s => new SpawnerRow
                {
                    Id = s.Id.ToString(),
                    Name = WireText.Clip(s.Envelope.DisplayName, 64),
                    Altar = s.IsAltar,
                    Look = WireText.Clip(s.Look, 128),
                }).ToList(),

                Placements = _store.SpawnerPlacements().Take(500).Select(p => new SpawnerPlacementRow
                {
                    PlacementId = (ulong)p.PlacementId,
                    SpawnerId = WireText.Clip(p.SpawnerId, 128),
                    Label = WireText.Clip(p.Label, 64),
                    Spot = new NpcSpot((long)(p.X * 100), (long)(p.Y * 100), (long)(p.Z * 100), Facing(p.RotY)),
                    Alive = (ushort)Math.Min(ushort.MaxValue, placements.Count(a => a.PlacementId == p.PlacementId)),
                }).ToList(),

                Alive = (uint)placements.Count,
                Mine = (uint)placements.Count(a => a.SpawnKind == "hand" && string.Equals(a.OwnerPlatformId, ctx.PlatformId, StringComparison.Ordinal)),
                Limit = (uint)Math.Max(0, _creatures.MaxTotal),
                Cllc = _creatures.World?.Cllc ?? false,
            };
        }

        // ------------------------------------------------------------- spawn

        private AdminMutationResult Spawn(AdminCreatureSpawnRequest request, RequestContext ctx)
        {
            // The SuperAdmin check comes first, so any other caller gets Forbidden before the spot
            // or the count is looked at. A count must be 1 to 5.
            if (!_roster.IsSuperAdmin(ctx.PlatformId)) throw ctx.Refuse(ErrorCode.Forbidden, "only a SuperAdmin may spawn creatures");
            if (!request.Spot.InRange) throw ctx.Refuse(ErrorCode.BadRequest, "that spot is outside the world");
            if (request.Count < 1 || request.Count > 5) throw ctx.Refuse(ErrorCode.BadRequest, "spawn 1 to 5 at a time");

            // Centimetres become metres and hundredths become degrees. For example, XCm 12345
            // becomes 123.45 and FacingCentiDeg 9000 becomes 90.0.
            var spawned = _creatures.HandSpawn(ctx.PlatformId, request.CreatureId, request.Count, Metres(request.Spot.XCm), Metres(request.Spot.YCm), Metres(request.Spot.ZCm), request.Spot.FacingCentiDeg / 100.0, out string why);
            // Only a spawn of zero is refused. The error code depends on the reason text: a reason
            // starting "there is no" gives NotFound, and anything else gives BadRequest. A partial
            // spawn still succeeds, with a warning.
            if (spawned.Count == 0) throw ctx.Refuse(why.StartsWith("there is no", StringComparison.Ordinal) ? ErrorCode.NotFound : ErrorCode.BadRequest, why);

            // The audit's after text is JSON built by hand, holding the count and the requested
            // position as "x, y, z" in metres.
            var audit = Audit(ctx, "creature.spawn", "creature", request.CreatureId, string.Empty, "{\"count\":" + spawned.Count.ToString(CultureInfo.InvariantCulture) + ",\"at\":\"" + Where(request.Spot) + "\"}", string.Empty);
            // If 5 are asked for and 3 are spawned, the warning reads "Spawned 3. The rest were
            // not: <why>." followed by the notice about hand-spawned creatures.
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq,
                Ok = true,
                OpId = ctx.CorrelationId,
                AuditId = (ulong)Math.Max(0, audit),
                Warnings = new[]
                {
                    (spawned.Count == 1 ? "Spawned one." : "Spawned " + spawned.Count.ToString(CultureInfo.InvariantCulture) + ".")
                        + (spawned.Count < request.Count ? " The rest were not: " + why + "." : string.Empty)
                        + " A creature spawned by hand gives no loot, kill credit or world key, except to you while your test mode is on.",
                },
            };
        }

        // ------------------------------------------------------------- clear

        private AdminMutationResult Clear(AdminCreatureClearRequest request, RequestContext ctx)
        {
            // Only the Everything scope needs a SuperAdmin. MineOnly and SpawnerPlacement go to
            // the service with npc.write alone.
            if (request.Scope == CreatureClearScope.Everything && !_roster.IsSuperAdmin(ctx.PlatformId)) throw ctx.Refuse(ErrorCode.Forbidden, "only a SuperAdmin may remove every ALIVE creature");
            if (request.Scope == CreatureClearScope.SpawnerPlacement && (request.PlacementId == 0 || request.PlacementId > long.MaxValue)) throw ctx.Refuse(ErrorCode.BadRequest, "that is not a placement id");

            // PlacementId is checked only for the placement scope. Clamping it to long.MaxValue
            // keeps the cast from going negative for the other scopes too.
            int n = _creatures.Clear(request.Scope, ctx.PlatformId, (long)Math.Min(request.PlacementId, long.MaxValue));
            // This text becomes both the audit subject and the warning. Any scope other than
            // MineOnly or SpawnerPlacement is described as every creature.
            string scope = request.Scope switch
            {
                CreatureClearScope.MineOnly => "the ones you spawned",
                CreatureClearScope.SpawnerPlacement => "the ones spawner placement #" + request.PlacementId.ToString(CultureInfo.InvariantCulture) + " made",
                _ => "every ALIVE creature",
            };

            // Here the reason is passed as the request gives it, whereas the spawn-set actions
            // below trim it first.
            long audit = Audit(ctx, "creature.clear", "creature", scope, string.Empty, "{\"removed\":" + n.ToString(CultureInfo.InvariantCulture) + "}", request.Reason);
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq,
                Ok = true,
                OpId = ctx.CorrelationId,
                AuditId = (ulong)Math.Max(0, audit),
                Warnings = new[] { n == 0 ? "There were none to remove (" + scope + ")." : "Removed " + n.ToString(CultureInfo.InvariantCulture) + " (" + scope + ")." },
            };
        }

        // ------------------------------------------------------------- spawn sets

        private AdminMutationResult Place(AdminSpawnerPlaceRequest request, RequestContext ctx)
        {
            // A null reason becomes empty and surrounding whitespace is dropped before it reaches
            // the audit rows of all three spawn-set actions.
            string reason = (request.Reason ?? string.Empty).Trim();

            switch (request.Action)
            {
                // Add and AddHere share one path. Only Add reads the request's spot; AddHere
                // passes a null spot, and what position is then used is up to
                // CreatureService.Place.
                case SpawnerPlaceAction.AddHere:
                case SpawnerPlaceAction.Add:
                    (double, double, double, double)? spot = null;
                    if (request.Action == SpawnerPlaceAction.Add)
                    {
                        if (!request.Spot.InRange) throw ctx.Refuse(ErrorCode.BadRequest, "that spot is outside the world");
                        spot = (Metres(request.Spot.XCm), Metres(request.Spot.YCm), Metres(request.Spot.ZCm), request.Spot.FacingCentiDeg / 100.0);
                    }
                    var added = _creatures.Place(ctx.PlatformId, request.SpawnerId, request.Label, spot, out string why);
                    // A null placement is a refusal, sorted into NotFound or BadRequest by the
                    // same "there is no" prefix rule as a hand spawn.
                    if (added == null) throw ctx.Refuse(why.StartsWith("there is no", StringComparison.Ordinal) ? ErrorCode.NotFound : ErrorCode.BadRequest, why);
                    // A new placement has nothing before it, so the audit's before text is empty
                    // and its after text is the placement's JSON.
                    long audit = Audit(ctx, "spawner.place", "spawner_placement", added.PlacementId.ToString(CultureInfo.InvariantCulture), string.Empty, Json(added), reason);
                    return Done(ctx, audit, string.Empty, Json(added), "Placed " + Name(added.SpawnerId) + " (#" + added.PlacementId.ToString(CultureInfo.InvariantCulture) + ")" + OnSpot(added) + ".");

                case SpawnerPlaceAction.Move:
                    // The id is checked before the spot, so a request with both wrong is refused
                    // for the id.
                    if (request.PlacementId == 0 || request.PlacementId > long.MaxValue) throw ctx.Refuse(ErrorCode.BadRequest, "that is not a placement id");
                    if (!request.Spot.InRange) throw ctx.Refuse(ErrorCode.BadRequest, "that spot is outside the world");
                    var moved = _creatures.Move(ctx.PlatformId, (long)request.PlacementId, Metres(request.Spot.XCm), Metres(request.Spot.YCm), Metres(request.Spot.ZCm), request.Spot.FacingCentiDeg / 100.0, out var was, out why);
                    // A null was means no placement had that id, which gives NotFound. A placement
                    // that was found but not moved gives BadRequest.
                    if (moved == null) throw ctx.Refuse(was == null ? ErrorCode.NotFound : ErrorCode.BadRequest, why);
                    long after = Audit(ctx, "spawner.move", "spawner_placement", moved.PlacementId.ToString(CultureInfo.InvariantCulture), Json(was), Json(moved), reason);
                    return Done(ctx, after, Json(was), Json(moved), "Moved " + Name(moved.SpawnerId) + " (#" + moved.PlacementId.ToString(CultureInfo.InvariantCulture) + ")" + OnSpot(moved) + ".");

                // Any action other than Add, AddHere or Move is handled as a removal.
                default:
                    if (request.PlacementId == 0 || request.PlacementId > long.MaxValue) throw ctx.Refuse(ErrorCode.BadRequest, "that is not a placement id");
                    var removed = _creatures.Remove(ctx.PlatformId, (long)request.PlacementId);
                    if (removed == null) throw ctx.Refuse(ErrorCode.NotFound, "no spawner placement " + request.PlacementId.ToString(CultureInfo.InvariantCulture) + " in the world");
                    // The removed placement's JSON goes in as the before text, and the after text
                    // is empty.
                    long end = Audit(ctx, "spawner.remove", "spawner_placement", removed.PlacementId.ToString(CultureInfo.InvariantCulture), Json(removed), string.Empty, reason);
                    return Done(ctx, end, Json(removed), string.Empty, "Removed " + Name(removed.SpawnerId) + " (#" + removed.PlacementId.ToString(CultureInfo.InvariantCulture) + ") and what it made.");
            }
        }

        /// <summary>
        /// The success reply shared by the spawn-set actions. A negative audit id is reported as 0,
        /// the same as a failed audit write.
        /// </summary>
        private static AdminMutationResult Done(RequestContext ctx, long audit, string before, string after, string line) => new AdminMutationResult
        {
            InReplyToSeq = ctx.Seq,
            Ok = true,
            OpId = ctx.CorrelationId,
            AuditId = (ulong)Math.Max(0, audit),
            BeforeJson = before,
            AfterJson = after,
            Warnings = new[] { line },
        };

        /// <summary>
        /// Falls back to the raw spawner id when the service has no definition for it.
        /// </summary>
        private string Name(string spawnerId) => _creatures.Spawner(spawnerId)?.Envelope.DisplayName ?? spawnerId;

        private string OnSpot(SpawnerPlacementRecord p)
        {
            // A placement with no spot key gets no extra text. Otherwise the spot's name comes
            // from the SpotByKey delegate, or the key itself is used when the delegate is unset or
            // returns null.
            if (p.SpotKey.Length == 0) return string.Empty;
            string name = _creatures.SpotByKey?.Invoke(p.SpotKey)?.Name ?? p.SpotKey;
            return " on the spot " + name + ", and it moves with the spot";
        }

        // ------------------------------------------------------------- shared

        private long Audit(RequestContext ctx, string action, string kind, string subject, string before, string after, string reason, string permission = "npc.write")
        {
            // A failed audit write does not fail the command. It is logged and returns 0, which
            // the replies carry as AuditId 0.
            try
            {
                // The tier is read from the roster at write time. Granted is always true because
                // Audit is only called after a command has succeeded.
                return _store.AppendAudit(new AuditEntry
                {
                    AtUtc = _clock.UtcNow,
                    Actor = ctx.PlatformId,
                    Tier = _roster.IsSuperAdmin(ctx.PlatformId) ? AuditTier.SuperAdmin : AuditTier.Admin,
                    Action = action,
                    Permission = permission,
                    Granted = true,
                    SubjectKind = kind,
                    SubjectId = subject.Length <= 128 ? subject : subject[..128],
                    Before = before,
                    After = after,
                    Reason = reason ?? string.Empty,
                    CorrelationId = ctx.CorrelationId,
                }).AuditId;
            }
            catch (Exception e)
            {
                _log.Failure("ALIVE creatures: could not write the audit row for " + action + ".", e);
                return 0;
            }
        }

        private static string Json(SpawnerPlacementRecord p)
        {
            // Built by hand. The label has its backslashes and quotes escaped, and the spot field
            // appears only when SpotKey is non-empty.
            return "{\"spawner\":\"" + p.SpawnerId + "\",\"label\":\"" + (p.Label ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"x\":" + Num(p.X) + ",\"y\":" + Num(p.Y) + ",\"z\":" + Num(p.Z) + ",\"rot\":" + Num(p.RotY) + (p.SpotKey.Length > 0 ? ",\"spot\":\"" + p.SpotKey + "\"" : string.Empty) + "}";
        }

        /// <summary>
        /// Up to two decimals with a dot separator in any culture: 12.3456 gives "12.35" and 3.0
        /// gives "3".
        /// </summary>
        private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static string Where(NpcSpot spot) => Num(Metres(spot.XCm)) + ", " + Num(Metres(spot.YCm)) + ", " + Num(Metres(spot.ZCm));
        /// <summary>
        /// For example, 150 centimetres gives 1.5 metres.
        /// </summary>
        private static double Metres(long centimetres) => centimetres / 100.0;

        /// <summary>The client's field is 0..35999, 100 per degree, with the angle wrapped into 0..360 first.</summary>
        private static uint Facing(double degrees)
        {
            // The C# remainder keeps the sign of the dividend, hence the fix-up below. For
            // example, -90 stays -90 here, becomes 270, and is sent as 27000. The value 359.999
            // gives 35999.9, which truncates to 35999.
            double d = degrees % 360.0;
            if (d < 0) d += 360.0;
            return (uint)Math.Max(0, Math.Min(35999, (long)(d * 100.0)));
        }

        /// <summary>
        /// SpecifyKind marks the clock value as UTC, so the DateTimeOffset constructor uses a zero
        /// offset and does not treat an Unspecified value as local time.
        /// </summary>
        private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    }
}
