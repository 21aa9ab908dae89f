/*
 * Handles two game messages by passing each to the place service. Message 319 carries an Admin
 * Tool action whose Action code picks one service call; a null result becomes a refusal carrying
 * the service's own reason, and a record becomes a one-line success reply built by Done. Message
 * 181 hands a lock over and returns either the payment request the service makes or an on-screen
 * notice. All world state lives in the place service, so this class only checks input, converts
 * units and words the replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Admin
{
    /// <summary>
    /// The Admin Tool: it protects a place, locks a thing, makes a piece an object,
    /// makes spots and routes, and puts up or takes down job boards.
    ///
    /// The game sends each action as one message. What the server says back is
    /// shown on the spot: its own words for a refusal, or a line saying what was
    /// made.
    /// </summary>
    public sealed class AdminProtectCommands
    {
        /// <summary>
        /// A SuperAdmin makes a place once in a while, and twenty a minute is
        /// plenty.
        /// </summary>
        public const int WritePerMinute = 20;

        /// <summary>Ten a minute is plenty, and a screen of buttons must not be a
        /// spam cannon.</summary>
        public const int HandOverPerMinute = 10;

        /// <summary>
        /// Every action is delegated to this service, which checks, stores and reports the reason
        /// for any refusal.
        /// </summary>
        private readonly PlaceService _places;

        /// <summary>
        /// A null service is rejected here, so no handler has to check for it later.
        /// </summary>
        public AdminProtectCommands(PlaceService places)
        {
            _places = places ?? throw new ArgumentNullException(nameof(places));
        }

        public void Register(SessionGateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));

            // Protect actions need the npc.write permission and are limited to WritePerMinute per
            // minute.
            gateway.Register(319, "npc.write",
                WritePerMinute, "world.protect", true, ctx =>
                {
                    AdminProtectRequest req = ctx.Parse(AdminProtectRequest.Read);
                    return Protect(req, ctx);
                });

            // No permission: the place service settles who may have a lock
            // handed over.
            gateway.Register(181, null!,
                HandOverPerMinute, "lock.hand_over", true, ctx =>
                {
                    LockHandOverRequest req = ctx.Parse(LockHandOverRequest.Read);
                    // A lock id of zero is refused before the service is asked, so zero never
                    // reaches HandOver as a lock.
                    if (req.LockId == 0) throw ctx.Refuse(ErrorCode.InvalidArgument, "That is not a lock.");

                    // HandOver returns a payment request when there is something to pay; otherwise
                    // it returns null and fills reason, which may be empty.
                    PaymentRequest? pay = _places.HandOver(ctx.PlatformId, req.LockId, ctx.Seq,
                        ctx.CorrelationId, out string reason);
                    // The payment request is the whole reply; the notice below is sent only when
                    // there is nothing to pay.
                    if (pay != null) return pay;

                    // Nothing to pay: the reason, or that it does not open, is
                    // shown on screen.
                    return new Notice
                    {
                        Severity = 0,
                        MessageKey = "alive.say",
                        Params = new[] { reason.Length > 0 ? reason : "It does not open.",
                            "center" },
                        CorrelationId = ctx.CorrelationId,
                    };
                });
        }

        /// <summary>
        /// Each case turns a null service result into a thrown refusal, so Done is reached only
        /// with a real record. The cases are not in numeric order, and code 11 sits after 14.
        /// </summary>
        private AdminMutationResult Protect(AdminProtectRequest request, RequestContext ctx)
        {
            switch (request.Action)
            {
                case 1:
                {
                    // A null or whitespace-only name is refused here, so ProtectHere never sees an
                    // empty name.
                    string name = (request.Name ?? string.Empty).Trim();
                    if (name.Length == 0)
                        throw ctx.Refuse(ErrorCode.InvalidArgument, "give the place a name");

                    PlaceRecord? place = _places.ProtectHere(ctx.PlatformId, name, request.Radius,
                        ctx.CorrelationId, out string reason);
                    if (place is null) throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    // The radius is cut to whole metres in the reply, so an R of 12.7 reads as "12
                    // m".
                    return Done(ctx, "Made " + place.Name + ": "
                        + ((int)place.Area.R).ToString(CultureInfo.InvariantCulture)
                        + " m around you, holding back building, removing, damage and digging. "
                        + "Set what it holds back, and who it does not, on the browser editor's World page.");
                }

                case 2:
                {
                    // The name goes to the service as sent, null included; LockObject decides what
                    // an empty name means.
                    LockRecord? rec = _places.LockObject(ctx.PlatformId, request.Uid, request.Name,
                        ctx.CorrelationId, out string reason);
                    if (rec is null) throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    return Done(ctx, "Locked " + rec.Name
                        + ". It opens for nobody but admins until you say what opens it, "
                        + "on the browser editor's World page (Locks).");
                }

                case 3:
                {
                    // A failed unlock is reported as NotFound, while a failed lock is
                    // InvalidArgument.
                    LockRecord? rec = _places.Unlock(ctx.PlatformId, request.Uid, ctx.CorrelationId,
                        out string reason);
                    if (rec is null) throw ctx.Refuse(ErrorCode.NotFound, reason);
                    return Done(ctx, "Took the lock off " + rec.Name + ". It opens for everyone.");
                }

                case 4:
                {
                    ObjectRecord? o = _places.MakeObject(ctx.PlatformId, request.Uid, request.Name,
                        ctx.CorrelationId, out string reason);
                    if (o is null) throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    return Done(ctx, "It speaks as " + _places.ObjectName(o.NpcId)
                        + " now: players use it and get the object's words or conversation. "
                        + "Name it, or choose another object, on the browser editor's World page (Objects).");
                }

                case 5:
                {
                    // Only whether Unmake found something matters; the returned record is not used
                    // in the reply.
                    if (_places.Unmake(ctx.PlatformId, request.Uid, ctx.CorrelationId, out string reason) is null)
                        throw ctx.Refuse(ErrorCode.NotFound, reason);
                    return Done(ctx, "It is a plain piece again. The object itself stays, on the browser editor's NPCs page.");
                }

                case 6:
                {
                    // The ?? throw form works like the null checks above: the refusal is thrown
                    // before rec is used.
                    LockRecord? rec = _places.SetOutside(ctx.PlatformId, request.Uid,
                        ctx.CorrelationId, out string reason)
                        ?? throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    return Done(ctx, "The side of " + rec.Name
                        + " you stand on is outside now: with opening hours, whoever is "
                        + "on the other side can always get out.");
                }

                case 7:
                {
                    // On an existing spot it is the player standing there moving
                    // it: the same gesture as building one, told apart by where
                    // the hammer pointed.
                    if (_places.IsWorkSpot(request.Uid))
                    {
                        // Moving an existing spot uses its own refusal reason, so a failure here
                        // is not mistaken for a failed creation.
                        SpotRecord moved = _places.WorkFromHere(ctx.PlatformId, request.Uid,
                            ctx.CorrelationId, out string workReason)
                            ?? throw ctx.Refuse(ErrorCode.InvalidArgument, workReason);
                        return Done(ctx, "NPCs who work at “" + moved.Name
                            + "” stand where you stand now to work at it.");
                    }

                    SpotRecord spot = _places.MakeSpot(ctx.PlatformId, request.Uid, request.Name,
                        ctx.CorrelationId, out string reason)
                        ?? throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    // The sentence about where NPCs stand is added only when the new spot has a
                    // Stand position.
                    return Done(ctx, "Made the spot “" + spot.Name + "” (" + spot.Key + ")."
                        + (spot.Stand.HasValue ? " NPCs who work at it stand where you stand now." : string.Empty)
                        + " Give it to an NPC on its pane on the browser editor's World page, "
                        + "or on their page under Their day.");
                }

                case 8:
                {
                    SpotRecord spot = _places.SpotHere(ctx.PlatformId, request.Name,
                        ctx.CorrelationId, out string reason)
                        ?? throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    return Done(ctx, "Made the spot “" + spot.Name + "” (" + spot.Key
                        + ") where you stand. NPCs can stand, wander, sit or gather there.");
                }

                case 9:
                {
                    // Route points arrive in centimetres and are turned into metres, so (250,
                    // -100) becomes (2.5, -1.0).
                    var points = new List<System.ValueTuple<double, double>>();
                    foreach (var (xCm, yCm) in request.Route) points.Add((xCm / 100.0, yCm / 100.0));

                    // Kind is passed on as a flag that is true only for the value 1.
                    SpotRecord route = _places.WalkedRoute(ctx.PlatformId, request.Name, points,
                        request.Kind == 1, ctx.CorrelationId, out string reason)
                        ?? throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    // The length is cut to whole metres, and the last part of the line follows the
                    // route's Round flag.
                    return Done(ctx, "Made the route “" + route.Name + "”: "
                        + route.Points.Count.ToString(CultureInfo.InvariantCulture) + " points, "
                        + ((int)route.Length).ToString(CultureInfo.InvariantCulture) + " m"
                        + (route.Round ? ", round" : ", there and back") + ".");
                }

                case 10:
                {
                    SpotRecord spot = _places.CreatureSpotHere(ctx.PlatformId, request.Name,
                        ctx.CorrelationId, out string reason)
                        ?? throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    return Done(ctx, "Made the creature spot “" + spot.Name + "” (" + spot.Key
                        + ") where you stand. Place a spawner on it with the hammer, or on "
                        + "the browser editor (a spawner's page, or the spot's pane on the "
                        + "World page); a quest's creature can wait here.");
                }

                case 12:
                {
                    // Named by display name, the way every NPC in the editor is:
                    // an empty name takes the hand-in back to the board itself.
                    string giver = (request.Name ?? string.Empty).Trim();
                    // An empty giver sends an empty string; any other name gets the prefix, so
                    // "Baker" becomes "alive:npc/Baker".
                    ObjectRecord o = _places.SetBoardHandIn(ctx.PlatformId, request.Uid,
                            giver.Length == 0 ? string.Empty : "alive:npc/" + giver,
                            ctx.CorrelationId, out string reason)
                        ?? throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    // The reply follows the hand-in the service stored, not the name that was
                    // sent.
                    return Done(ctx, o.HandIn.Length == 0
                        ? "Its jobs are handed in at the board now. Jobs already taken keep where they go."
                        : "Its jobs are handed in to " + _places.ObjectName(o.HandIn) + " now. "
                            + "Jobs already taken keep where they go.");
                }

                case 13:
                {
                    // The pivot comes in centimetres and the facing in degrees.
                    // The NPC who takes the jobs in is named by display name.
                    string giver = (request.Prefab ?? string.Empty).Trim();
                    // Coordinates are centimetres changed to metres (1250 becomes 12.5), and
                    // Radius carries the facing. In C#, % 360 keeps the sign, so 450 becomes 90
                    // and -90 stays -90. A null Land is sent as empty.
                    ObjectRecord made = _places.PutUpBoard(ctx.PlatformId, request.Name,
                            request.XCm / 100.0, request.YCm / 100.0, request.ZCm / 100.0,
                            request.Radius % 360,
                            giver.Length == 0 ? string.Empty : "alive:npc/" + giver,
                            request.Kind, ctx.CorrelationId, out string reason,
                            request.Land ?? string.Empty)
                        ?? throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    // The land phrase is added only when the board uses the pool and has a land
                    // set.
                    return Done(ctx, "The job board is up as " + _places.ObjectName(made.NpcId)
                        + (made.Label.Length > 0 ? ", named " + made.Label : string.Empty)
                        + (_places.UsesPool(made) && made.Land.Length > 0
                            ? ", its jobs from the " + PlaceService.LandWords(made.Land) : string.Empty)
                        + (made.HandIn.Length > 0
                            ? ", its jobs handed in to " + _places.ObjectName(made.HandIn)
                            : ", its jobs handed in at the board")
                        + ". Its first notices go up within a few seconds. Players cannot build on it, "
                        + "damage it or take it down; you take it down with the Admin Tool.");
                }

                case 14:
                {
                    // Kind 1 is passed on as a true flag. taken is the count of open jobs drawn
                    // from the board, and it is mentioned only when above zero.
                    if (_places.TakeDownBoard(ctx.PlatformId, request.Uid, request.Kind == 1,
                            ctx.CorrelationId, out string reason, out int taken) is null)
                        throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    return Done(ctx, "The job board is taken down."
                        + (taken > 0 ? " The " + taken.ToString(CultureInfo.InvariantCulture) + " open job(s) taken from it stay, and are handed in where they say." : string.Empty));
                }

                case 11:
                {
                    // Only the name is sent; the service finds the creature spot to move by that
                    // name and puts it where the caller stands.
                    SpotRecord moved = _places.MoveSpotHere(ctx.PlatformId, request.Name,
                        ctx.CorrelationId, out string reason)
                        ?? throw ctx.Refuse(ErrorCode.InvalidArgument, reason);

                    return Done(ctx, "Moved the creature spot “" + moved.Name
                        + "” to where you stand. What waits or spawns there moves with it.");
                }

                default:
                    // Any code not handled above, zero included, is refused with a line listing
                    // what the tool does.
                    throw ctx.Refuse(ErrorCode.InvalidArgument,
                        "the Admin Tool protects a place, locks or unlocks something, "
                        + "makes a piece an object, makes a spot, or puts up or takes down a job board");
            }
        }

        /// <summary>
        /// The success line goes back in Warnings as the only entry, which is where the game reads
        /// the text it shows. AuditId and AfterJson are left at their defaults.
        /// </summary>
        private static AdminMutationResult Done(RequestContext ctx, string line)
        {
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq,
                Ok = true,
                OpId = ctx.CorrelationId,
                Warnings = new[] { line },
            };
        }
    }
}
