/*
 * Connects two kinds of player message to their services: a payment answer goes to
 * TillPayments.Made, and a banker request goes to BankService.Handle. Register takes the gateway
 * and both services, and any null argument throws before anything is registered.
 */
using System;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server.Sessions;
using ALIVE.Server.Shops;

namespace ALIVE.Server.Tills
{
    /// <summary>
    /// Registers the handlers for a player's answer to a payment and for a request to a banker.
    /// </summary>
    public static class TillRequests
    {
        /// <summary>
        /// Each limit is passed as the per-minute rate for its registration below, and the two are
        /// kept apart.
        /// </summary>
        public const int PaidPerMinute = 30;
        public const int BankPerMinute = 30;

        public static void Register(SessionGateway gateway, TillPayments payments, BankService bank)
        {
            if (gateway is null)
            {
                throw new ArgumentNullException(nameof(gateway));
            }

            if (payments is null)
            {
                throw new ArgumentNullException(nameof(payments));
            }

            if (bank is null)
            {
                throw new ArgumentNullException(nameof(bank));
            }

            gateway.Register(74, null, PaidPerMinute, "till.paid", true, ctx =>
            {
                var made = ctx.Parse(PaymentMade.Read);
                // An empty id is refused as a bad request here, so Made never looks one up.
                if (made.PaymentId.Length == 0)
                {
                    throw ctx.Refuse(ErrorCode.BadRequest, "that is not a payment");
                }

                // Only an answer to another player's payment is refused, as a hard signal. An unknown
                // or lapsed id is quietly ignored.
                if (payments.Made(ctx.PlatformId, made) == ErrorCode.NotYourSession)
                {
                    throw new RequestRefusedException(ErrorCode.NotYourSession, "answered a payment that is not theirs", hardSignal: true);
                }

                // No reply.
                return null;
            });

            gateway.Register(76, null, BankPerMinute, "bank.request", true, ctx =>
            {
                var request = ctx.Parse(BankRequest.Read);
                if (request.NpcId.Length == 0)
                {
                    throw ctx.Refuse(ErrorCode.BadRequest, "a banker is needed");
                }

                try
                {
                    // The bank's result is sent back as the reply. A ShopRefusedException becomes
                    // a refusal with its own code and message, and any other exception passes
                    // through unchanged.
                    return bank.Handle(ctx.PlatformId, request, ctx.Seq, ctx.CorrelationId);
                }
                catch (ShopRefusedException ex)
                {
                    throw ctx.Refuse(ex.Code, ex.Message);
                }
            });
        }
    }
}
