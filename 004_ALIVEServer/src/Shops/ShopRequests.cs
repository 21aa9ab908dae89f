/*
 * Connects the six shop message types to ShopService on the session gateway, giving each its own
 * per-minute limit and a label. Opening a shop either returns a ShopState reply or, when the
 * service refuses, pushes a Notice and returns no reply. Buy, sell and barter follow one pattern:
 * parse, call the service, push any updated state, return the service's reply, and turn a
 * ShopRefusedException into a gateway refusal. Close and the pay-from-bank preference only forward
 * to the service and return no reply.
 */
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Shops
{
    /// <summary>
    /// Wires the shop message family to <see cref="ShopService"/> and sets
    /// their rate limits (SHOPS.md workstream 3). Per-session rate limiting is the
    /// gateway's existing category mechanism; the mutating calls additionally
    /// REQUIRE an idempotency key — a retried account decision is exactly
    /// the "two sales of one item" pathology the protocol exists to shut.
    /// </summary>
    public static class ShopRequests
    {
        /// <summary>
        /// Each constant is passed to gateway.Register as that message's per-minute allowance, so
        /// changing one only affects its own message type.
        /// </summary>
        public const int OpenPerMinute = 10;
        public const int BuyPerMinute = 20;
        public const int SellPerMinute = 20;
        public const int BarterPerMinute = 15;
        public const int ClosePerMinute = 10;
        public const int PayPrefPerMinute = 20;

        public static void Register(SessionGateway gateway, ShopService shops)
        {
            if (gateway == null) throw new System.ArgumentNullException(nameof(gateway));
            if (shops == null) throw new System.ArgumentNullException(nameof(shops));
            // Open, close and pay preference use the Register overload without the extra true
            // argument that buy, sell and barter pass.
            gateway.Register(MessageTypes.ShopOpenReq, null, OpenPerMinute, "shop.open",
                ctx =>
                {
                    var request = ctx.Parse(ShopOpenRequest.Read);
                    // Both ids are checked for emptiness before calling the service. ctx.Refuse
                    // produces an exception that is thrown here, which ends the handler.
                    if (request.NpcId.Length == 0 || request.ShopId.Length == 0)
                        throw ctx.Refuse(ErrorCode.RuleViolation, "a shop and a merchant are needed");
                    var state = shops.Open(
                        ctx.PlatformId, request.NpcId, request.ShopId, ctx.CorrelationId,
                        out string refusal);
                    // A null state means the service refused to open the shop. The refusal text
                    // becomes the Notice's single parameter, and returning null sends no direct
                    // reply.
                    if (state == null)
                    {
                        gateway.PushTo(ctx.PlatformId, new Notice
                        {
                            Severity = 0,
                            MessageKey = "alive.shop.closed",
                            Params = new[] { refusal },
                        });
                        return null;
                    }
                    // Each field is copied from the service's state. InReplyToSeq carries the
                    // request's sequence number so the client can pair this reply with its
                    // request.
                    return new ShopState
                    {
                        InReplyToSeq = ctx.Seq,
                        ShopId = state.ShopId,
                        NpcId = state.NpcId,
                        Title = state.Title,
                        Greeting = state.Greeting,
                        Etag = state.Etag,
                        CreditVu = state.CreditVu,
                        Balances = state.Balances,
                        Lines = state.Lines,
                        Trades = state.Trades,
                        Sell = state.Sell,
                        PayFromBank = state.PayFromBank,
                        BankOff = state.BankOff,
                    };
                });
            gateway.Register(MessageTypes.ShopBuyReq, null, BuyPerMinute, "shop.buy", true, ctx =>
            {
                var request = ctx.Parse(ShopBuyRequest.Read);
                try
                {
                    // The updated state is pushed before the reply is returned. Push skips the
                    // push when the out state is null.
                    var reply = shops.Buy(ctx.PlatformId, request, ctx.CorrelationId, ctx.Seq, out var state);
                    Push(gateway, ctx.PlatformId, state);
                    return reply;
                }
                catch (ShopRefusedException refusal)
                {
                    // Only ShopRefusedException is mapped to a refusal, keeping its code and
                    // message. Any other exception leaves the handler unchanged.
                    throw ctx.Refuse(refusal.Code, refusal.Message);
                }
            });
            gateway.Register(MessageTypes.ShopSellReq, null, SellPerMinute, "shop.sell", true, ctx =>
            {
                var request = ctx.Parse(ShopSellRequest.Read);
                try
                {
                    var reply = shops.Sell(ctx.PlatformId, request, ctx.CorrelationId, ctx.Seq, out var state);
                    Push(gateway, ctx.PlatformId, state);
                    return reply;
                }
                catch (ShopRefusedException refusal)
                {
                    throw ctx.Refuse(refusal.Code, refusal.Message);
                }
            });
            gateway.Register(MessageTypes.ShopBarterReq, null, BarterPerMinute, "shop.barter", true, ctx =>
            {
                var request = ctx.Parse(ShopBarterRequest.Read);
                try
                {
                    var reply = shops.Barter(ctx.PlatformId, request, ctx.CorrelationId, ctx.Seq, out var state);
                    Push(gateway, ctx.PlatformId, state);
                    return reply;
                }
                catch (ShopRefusedException refusal)
                {
                    throw ctx.Refuse(refusal.Code, refusal.Message);
                }
            });
            gateway.Register(
                MessageTypes.ShopClose, null, ClosePerMinute, "shop.close", ctx =>
                {
                    // The parsed value is discarded. Parsing still runs, so a malformed close
                    // message is handled by ctx.Parse before Close is called.
                    ctx.Parse(ShopClose.Read);
                    shops.Close(ctx.PlatformId);
                    return null;
                });
            // Persist the payFromBank preference (fire-and-forget).
            gateway.Register(MessageTypes.ShopPayPref, null, PayPrefPerMinute, "shop.pay_pref", ctx =>
            {
                // The preference goes straight to the service, and the handler returns no reply.
                var pref = ctx.Parse(ShopPayPreference.Read);
                shops.SetPayFromBank(ctx.PlatformId, pref.FromBank);
                return null;
            });
        }

        /// <summary>
        /// The state is optional because a service call may produce no updated state to send.
        /// </summary>
        private static void Push(SessionGateway gateway, string platformId, ShopState? state)
        {
            if (state != null) gateway.PushTo(platformId, state);
        }
    }
}
