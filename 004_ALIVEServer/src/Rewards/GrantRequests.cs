using System;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Rewards;

// The reward channel's request rates: acknowledging a grant and listing mail, each
// bounded per player.
public static class GrantRequests
{
    public const int AckPerMinute = 30;
    public const int MailListPerMinute = 30;

    public static void Register(SessionGateway gateway, GrantService grants)
    {
        if (gateway == null)
        {
            throw new ArgumentNullException(nameof(gateway));
        }
        if (grants == null)
        {
            throw new ArgumentNullException(nameof(grants));
        }

        gateway.Register(
            MessageTypes.GrantAck,
            permission: null, AckPerMinute, "grant.ack",
            ctx =>
            {
                var request = ctx.Parse(GrantAck.Read);
                // An empty grant id is refused before the grant service is asked.
                if (request.GrantId.Length == 0)
                {
                    throw ctx.Refuse(ErrorCode.InvalidId, "that is not a grant");
                }
                // Only GrantNotFound is refused. Success and every other result send nothing back.
                var error = grants.Acknowledge(ctx.PlatformId, request);
                // A foreign grant id is the one answer a well-behaved client cannot
                // cause, so it is refused as a hard signal.
                if (error == ErrorCode.GrantNotFound)
                {
                    throw new RequestRefusedException(
                        ErrorCode.GrantNotFound, "acknowledged a grant that is not theirs",
                        hardSignal: true);
                }
                return null;
            });

        gateway.Register(
            MessageTypes.MailListReq,
            permission: null, MailListPerMinute, "mail.list",
            ctx =>
            {
                // The parsed request is not used. The list depends only on the player and the
                // sequence.
                ctx.Parse(MailListRequest.Read);
                return grants.Mail(ctx.PlatformId, ctx.Seq);
            });
    }
}
