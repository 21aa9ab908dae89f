using System;
using System.Collections.Generic;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// The player's side of a till being filled for them.
    ///
    /// The server asks for a payment into a till. This moves the items as soon as
    /// this player's view of the till has caught up with the revision the server
    /// asked about, and answers with what was moved.
    /// </summary>
    public sealed class TillPayer
    {
        /// <summary>
        /// How long to keep waiting for this player's view of the till to catch up
        /// with the server before giving up.
        /// </summary>
        public const long CatchUpMs = 5000;

        /// <summary>
        /// The uint it returns is not used here, and the second argument is always true.
        /// </summary>
        private readonly Func<IWireMessage, bool, uint> _send;

        /// <summary>
        /// Holds one request at most. A new request replaces a waiting one, and the waiting one is
        /// never answered.
        /// </summary>
        private PaymentRequest? _waiting;

        // The time last given to Tick, and when the waiting request was first seen
        // (not yet known while zero or less).
        private long _now;
        /// <summary>
        /// Starts below zero, meaning "not yet known". Handle copies _now into it, which is still
        /// zero before the first Tick, so the first Tick starts the clock.
        /// </summary>
        private long _since = -1;

        public TillPayer(Func<IWireMessage, bool, uint> send)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
        }

        public ITillSlot? Till { get; set; }

        /// <summary>
        /// Called once per answered request, with its purpose, whether anything moved,
        /// and the detail.
        /// </summary>
        public Action<string, bool, string>? Paid { get; set; }

        /// <summary>Whether a payment request is waiting to be answered.</summary>
        public bool Waiting => _waiting != null;

        public void Handle(ushort type, ByteString payload)
        {
            if (type != 73)
            {
                return;
            }

            // A payload that does not parse is dropped without an answer.
            if (!WireMessage.TryParse(payload, PaymentRequest.Read, out var request, out _, out _))
            {
                return;
            }

            _waiting = request;
            _since = _now;
            // Tries at once, so a till that is already up to date is paid without waiting for a
            // Tick.
            Try();
        }

        /// <summary>Call this from the game's own update loop.</summary>
        public void Tick(long nowMs)
        {
            _now = nowMs;
            if (_waiting == null)
            {
                return;
            }

            if (_since <= 0)
            {
                _since = nowMs;
            }

            Try();
        }

        /// <summary>Forget a request without answering it, for tests and shutdown.</summary>
        public void Clear()
        {
            _waiting = null;
        }

        private void Try()
        {
            var request = _waiting;
            if (request == null)
            {
                return;
            }

            var till = Till;
            if (till == null)
            {
                // With no till there is nothing to wait for, so the answer is immediate.
                Answer(request, false, "no till within reach");
                return;
            }

            var revision = till.RevisionOf(request.TillUser, request.TillId);
            // A till not in view, or behind the asked revision, is retried on each Tick. It gives
            // up only once strictly more than CatchUpMs has passed since the request was first
            // seen. Seen at 1000, it still waits at 6000 and gives up at 6001.
            if (!revision.HasValue || revision.Value < request.TillRevision)
            {
                // While the clock has not started, this never gives up.
                if (_since > 0 && _now - _since > CatchUpMs)
                {
                    Answer(request, false,
                        !revision.HasValue ? "the till is not in view" : "the till did not catch up with the server");
                }
                return;
            }

            IReadOnlyList<ShopCost> items = request.Items;
            if (request.UpTo)
            {
                // as much as is carried, of the one item asked for
                var wanted = items.Count == 1 && items[0].Kind == 1 ? items[0] : null;
                // Pays the smaller of the amount asked and the amount carried, with a negative
                // count taken as zero. Asked 50 with 20 carried pays 20. Asked 50 with 0 carried
                // sends "you carry none".
                var amount = wanted == null ? 0 : Math.Min(wanted.Amount, (long)Math.Max(0, till.Carried(wanted.Id)));
                if (wanted == null || amount <= 0)
                {
                    Answer(request, false,
                        wanted == null ? "the server asked for something other than one item" : "you carry none");
                    return;
                }

                // The reduced list is what is paid and what is reported back as Paid.
                items = new[] { new ShopCost { Kind = 1, Id = wanted.Id, Amount = amount } };
            }

            var moved = till.PayInto(request.TillUser, request.TillId, items, out var detail, out var marked);
            // Marked is reported only when items moved, and Paid only for an UpTo payment that
            // moved.
            Answer(request, moved, detail, moved ? marked : null, moved && request.UpTo ? items : null);
        }

        private void Answer(PaymentRequest request, bool moved, string detail,
            IReadOnlyList<ShopCost>? marked = null, IReadOnlyList<ShopCost>? paid = null)
        {
            // Cleared first, so a later Tick or Try cannot answer the same request twice.
            _waiting = null;

            var kept = new List<ShopCost>();
            if (marked != null)
            {
                foreach (var cost in marked)
                {
                    // Only kind-1 entries with a positive amount are reported, the first 16 in the
                    // order given. The rest are dropped without notice.
                    if (cost.Kind == 1 && cost.Amount > 0 && kept.Count < 16)
                    {
                        kept.Add(cost);
                    }
                }
            }

            _send(new PaymentMade
            {
                PaymentId = request.PaymentId,
                Moved = moved,
                Detail = detail,
                Marked = kept,
                Paid = paid ?? Array.Empty<ShopCost>(),
            }, true);

            // Runs after the answer is sent, so Waiting is already false inside the handler.
            Paid?.Invoke(request.Purpose, moved, detail);
        }
    }
}
