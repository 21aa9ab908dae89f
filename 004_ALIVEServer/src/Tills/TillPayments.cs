using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.Tills
{
    /// <summary>
    /// One handing-over waiting to be paid.
    ///
    /// The SERVER runs the screen for a placed till. It asks the host for the till's contents the
    /// instant the price is struck -- that reply is the baseline. When the till's contents say the
    /// price is in, the goods are taken out and the sale is struck. A player who hands over only part
    /// of the load and never hands the rest over still gets every item they gave back, and the sale
    /// never happens.
    ///
    /// The till is read the moment the player says the goods are in, and every payment that was said
    /// to be made is read again on each tick. What is still waiting past <see cref="AnswerMs"/>, or past
    /// <see cref="ArriveMs"/> once the player has answered, is given up.
    /// </summary>
    public sealed class TillPayments
    {
        /// <summary>
        /// How long a player may take to answer before the ask lapses.
        /// </summary>
        public const long AnswerMs = 60 * 1000;

        /// <summary>
        /// How long the handing-over has to show in the till once the player has said they did it.
        /// </summary>
        public const long ArriveMs = 10 * 1000;

        /// <summary>
        /// The refusal for a till that is missing or cannot be read.
        /// </summary>
        private const string CannotPay = "Goods cannot be paid here yet. Try again in a moment.";

        private readonly IAliveLog _log;
        private readonly IClock _clock;
        /// <summary>
        /// Keyed by the payment's own id, so one till or one player can be looked up only by
        /// scanning the values.
        /// </summary>
        private readonly Dictionary<string, Pending> _pending =
            new Dictionary<string, Pending>(StringComparer.Ordinal);

        /// <summary>
        /// The host's till port.
        ///
        /// Set it after construction. Several handings-over can be waiting at once, each at its own
        /// till.
        /// </summary>
        public ITillPort? Port { get; set; }

        /// <summary>Gives goods back to a player: the player, the goods and a label for them.</summary>
        public Action<string, IReadOnlyDictionary<string, int>, string>? Returns { get; set; }

        /// <summary>How many are waiting.</summary>
        public int Waiting => _pending.Count;

        public TillPayments(IAliveLog log, IClock clock)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// Asks <paramref name="platformId"/> to put goods into the till they are facing.
        ///
        /// Returns null when that cannot be asked -- there is no till, its contents cannot be read,
        /// or another player is already paying at it.
        /// <paramref name="refusal"/> is the words to tell the player.
        /// </summary>
        public PaymentRequest? Ask(
            string platformId,
            long placementId,
            IReadOnlyDictionary<string, int> items,
            string? purpose,
            uint seq,
            Func<bool, bool> settle,
            out string refusal)
        {
            if (settle is null)
            {
                throw new ArgumentNullException(nameof(settle));
            }

            // The marked goods are dropped here; this settle sees only whether the sale was
            // struck.
            return Ask(platformId, placementId, items, purpose, seq, (arrived, _) => settle(arrived), out refusal);
        }

        /// <summary>
        /// Asks <paramref name="platformId"/> to put goods into the till they are facing, settling with
        /// the goods that were marked -- <see cref="Made"/> records which of them were.
        ///
        /// Returns null when that cannot be asked -- there is no till, its contents cannot be read,
        /// or another player is already paying at it.
        /// <paramref name="refusal"/> is the words to tell the player.
        /// </summary>
        public PaymentRequest? Ask(
            string platformId,
            long placementId,
            IReadOnlyDictionary<string, int> items,
            string? purpose,
            uint seq,
            Func<bool, IReadOnlyDictionary<string, int>, bool> settle,
            out string refusal)
        {
            if (items is null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            if (settle is null)
            {
                throw new ArgumentNullException(nameof(settle));
            }

            refusal = string.Empty;
            var port = Port;
            var till = port?.TillOf(placementId);
            // The till is read now, at the ask, so a till that exists but cannot be read is
            // refused just as a missing one is, before any earlier payment is closed.
            if (till is null || port!.Contents(till) is null)
            {
                refusal = CannotPay;
                return null;
            }

            // Lapsed payments are cleared first, so one that ran out a moment ago does not keep
            // this till busy.
            Expire(NowMs());

            // Two players at one till would share a baseline, and each would count the other's
            // goods. The same player asking again is not refused; their earlier payment is closed
            // below.
            if (_pending.Values.Any(p => p.Till.Equals(till) && !string.Equals(p.PlatformId, platformId, StringComparison.Ordinal)))
            {
                refusal = "Someone else is paying here. Try again in a moment.";
                return null;
            }

            // One owed payment, not two. If an earlier one is still waiting for this player, close it out first --
            // anything that had already reached its till goes back through <c>Returns</c> (Finish handles that).
            foreach (var earlier in _pending.Values.Where(p => string.Equals(p.PlatformId, platformId, StringComparison.Ordinal)).ToList())
            {
                // This settles the earlier payment with false and gives back whatever of it had
                // reached its till.
                Finish(earlier, arrived: false);
            }

            // The baseline is read once lapsed and earlier payments have had their arrived goods taken out.
            var baseline = port.Contents(till);
            if (baseline is null)
            {
                refusal = CannotPay;
                return null;
            }

            // The baseline is copied so it stays as read even if the port's dictionary changes
            // later. Counts of zero or less are left out of the load.
            var pending = new Pending(Guid.NewGuid().ToString("D"), platformId, till, Copy(baseline),
                items.Where(i => i.Value > 0).ToDictionary(i => i.Key, i => i.Value, StringComparer.Ordinal),
                settle, NowMs());
            _pending[pending.Id] = pending;

            // Items are sorted by ordinal key so a load always goes out in the same order.
            return new PaymentRequest
            {
                InReplyToSeq = seq,
                PaymentId = pending.Id,
                TillUser = till.User,
                TillId = till.Id,
                TillRevision = port!.Revision(till),
                Items = pending.Items.OrderBy(i => i.Key, StringComparer.Ordinal)
                    .Select(i => new ShopCost { Kind = 1, Id = i.Key, Amount = i.Value })
                    .ToList(),
                Purpose = purpose ?? string.Empty,
            };
        }

        /// <summary>
        /// Asks <paramref name="platformId"/> to put up to <paramref name="most"/> of <paramref name="item"/>
        /// into the till they are facing, settling with how many of them went in -- 0 if none.
        ///
        /// This is <see cref="Ask"/> for a trade in which the count is not fixed. The request still asks for
        /// <paramref name="most"/>, and <c>UpTo</c> tells the client it need not hand over that many.
        /// </summary>
        public PaymentRequest? AskUpTo(
            string platformId,
            long placementId,
            string item,
            int most,
            string? purpose,
            uint seq,
            Func<int, bool> settle,
            out string refusal)
        {
            if (settle is null)
            {
                throw new ArgumentNullException(nameof(settle));
            }

            refusal = string.Empty;
            // Refused before Ask, so nothing is left waiting for an empty trade.
            if (string.IsNullOrEmpty(item) || most <= 0)
            {
                refusal = "There is nothing to hand over.";
                return null;
            }

            // Filled in just below, once the payment exists. Settle reads the count from Items,
            // which Made has capped by then, not from the asked amount.
            Pending? made = null;
            var request = Ask(platformId, placementId, new Dictionary<string, int>(StringComparer.Ordinal) { [item] = most }, purpose, seq,
                (arrived, _) => settle(arrived && made != null && made.Items.TryGetValue(item, out var paid) ? paid : 0), out refusal);
            if (request is null)
            {
                return null;
            }

            // Ask has just stored this id, so the lookup cannot miss.
            made = _pending[request.PaymentId];
            made.UpTo = true;
            return new PaymentRequest
            {
                InReplyToSeq = request.InReplyToSeq,
                PaymentId = request.PaymentId,
                TillUser = request.TillUser,
                TillId = request.TillId,
                TillRevision = request.TillRevision,
                Items = request.Items,
                Purpose = request.Purpose,
                UpTo = true,
            };
        }

        /// <summary>
        /// The player has said they put the goods in.
        ///
        /// The till is checked the instant these words land -- see <see cref="Check"/> -- but a sale is never
        /// struck on what the client claimed, only on what the till holds when it is read.
        ///
        /// Returns <see cref="ErrorCode.NotYourSession"/> when the payment belongs to another player, and null
        /// otherwise.
        /// </summary>
        public ErrorCode? Made(string platformId, PaymentMade made)
        {
            if (made is null)
            {
                throw new ArgumentNullException(nameof(made));
            }

            if (!_pending.TryGetValue(made.PaymentId, out var pending))
            {
                // Nothing of this is waiting -- it went on too long, or it was already settled.
                // Not an error: the trade simply did not happen.
                return null;
            }

            // Ownership is checked before the answer can change anything. TillRequests disconnects
            // the player on this code.
            if (!string.Equals(pending.PlatformId, platformId, StringComparison.Ordinal))
            {
                return ErrorCode.NotYourSession;
            }

            // The payment is given up at once, and whatever did reach the till goes back.
            if (!made.Moved)
            {
                // The player could not hand the goods over.
                _log.Info("ALIVE tills: " + platformId + " could not pay into till " + pending.Till + ": " + made.Detail + ".");
                Finish(pending, arrived: false);
                return null;
            }

            if (pending.UpTo)
            {
                // A trade bought up to a count is struck at what the player reports went in, capped at what
                // was asked for.
                foreach (var item in pending.Items.Keys.ToList())
                {
                    // Only a positive report from the player lowers the count. A missing or zero
                    // report leaves the full amount asked. For example, 10 asked and 4 reported
                    // gives 4; 15 reported stays at 10.
                    var reported = made.Paid.FirstOrDefault(p => p.Kind == 1 && string.Equals(p.Id, item, StringComparison.Ordinal));
                    if (reported != null && reported.Amount > 0)
                    {
                        // The minimum is never more than the int already stored, so the cast
                        // cannot overflow.
                        pending.Items[item] = (int)Math.Min(pending.Items[item], reported.Amount);
                    }
                }
            }

            _log.Info("ALIVE tills: " + platformId + " says they paid " + Words(pending.Items) + " into till " + pending.Till +
                (made.Detail.Length > 0 ? " (" + made.Detail + ")" : string.Empty) + "; checking the till.");

            // Remember what the till was marked with -- clamped to what the load actually holds of each.
            foreach (var entry in made.Marked)
            {
                if (entry.Kind == 1 && pending.Items.TryGetValue(entry.Id, out var offered))
                {
                    // Clamped to 0..offered, after any up-to cap. With 5 offered, 8 marked gives 5
                    // and -2 gives 0. Entries of other kinds, or for goods not in the load, are
                    // ignored.
                    pending.Marked[entry.Id] = (int)Math.Min(offered, Math.Max(0, entry.Amount));
                }
            }

            // And check the till now, not on the next tick. Check removes the payment before settling it, so
            // the same payment is settled exactly once whichever of the two reads it first.
            pending.MadeMs = NowMs();
            // MadeMs is now set, so from here the payment expires on ArriveMs instead of AnswerMs,
            // and Tick reads it again.
            Check(pending);
            return null;
        }

        /// <summary>
        /// Verifies waiting payments against the till itself, then gives up the ones that waited too long.
        /// </summary>
        public void Tick()
        {
            if (_pending.Count == 0)
            {
                return;
            }

            // self-healing verifier: checks every Made payment on each tick so a transient
            // till-read failure in one tick is corrected by the next, without waiting for the player to re-report.
            foreach (var pending in _pending.Values.Where(p => p.MadeMs > 0).ToList())
            {
                Check(pending);
            }

            // Expiry comes after the reads, so goods that show up on this tick are settled and not
            // given up.
            Expire(NowMs());
        }

        /// <summary>One player's payments are being stopped, whatever stopped them -- they left, say.</summary>
        public void Cancel(string platformId)
        {
            // ToList is needed because Finish removes entries from the dictionary being walked.
            foreach (var pending in _pending.Values.Where(p => string.Equals(p.PlatformId, platformId, StringComparison.Ordinal)).ToList())
            {
                Finish(pending, arrived: false);
            }
        }

        private void Check(Pending pending)
        {
            var port = Port;
            var contents = port is null ? null : port.Contents(pending.Till);
            if (port is null || contents is null)
            {
                // An unreadable till leaves the payment waiting. The next tick reads it again, and
                // Expire gives it up in the end.
                return;
            }

            foreach (var entry in pending.Items)
            {
                var now = contents.TryGetValue(entry.Key, out var value) ? value : 0;
                var before = pending.Baseline.TryGetValue(entry.Key, out var b) ? b : 0;
                // Every item must have risen by at least its count over the baseline, and any
                // extra is ignored. With a baseline of 3 and 5 asked, the till must show 8 or
                // more; 7 keeps it waiting.
                if (now < before + entry.Value)
                {
                    return;
                }
            }

            // Remove the pending BEFORE settling: settle is what can re-enter this service
            // (a charge's resume arrives on the session thread and can start the very next charge's
            // payment), and it must not find this one still waiting and take its goods a second time.
            _pending.Remove(pending.Id);
            var settled = false;
            try
            {
                // Settle gets the marked counts, while Take below removes the whole load.
                settled = pending.Settle(true, pending.Marked);
            }
            catch (Exception ex)
            {
                // A settle that throws fails only this payment. The goods are still taken out and given back below.
                _log.Failure("ALIVE tills: settling a payment at till " + pending.Till + " failed; its goods go back to the player.", ex);
            }

            // The goods come out of the till whichever way it went; a refused payment's goods go back to the player.
            if (!port.Take(pending.Till, pending.Items))
            {
                _log.Failure("ALIVE tills: " + pending.PlatformId + "'s payment of " + Words(pending.Items) +
                    " at till " + pending.Till + " was " + (settled ? "settled" : "refused") +
                    ", but the goods could not be taken out. Check the till.");
                // When the goods cannot be taken out, a refused payment gives nothing back. The
                // goods are still in the till, and only the log records it.
                return;
            }

            if (!settled)
            {
                Return(pending.PlatformId, pending.Items, "Returned payment");
            }
        }

        private void ReturnArrived(Pending pending)
        {
            var port = Port;
            var contents = port is null ? null : port.Contents(pending.Till);
            if (port is null || contents is null)
            {
                return;
            }

            var arrived = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var entry in pending.Items)
            {
                var now = contents.TryGetValue(entry.Key, out var value) ? value : 0;
                var before = pending.Baseline.TryGetValue(entry.Key, out var b) ? b : 0;
                // Only what rose above the baseline, capped at what was asked, goes back. With a
                // baseline of 3, 5 asked and 6 now, that is 3. A till that fell below its baseline
                // gives nothing back.
                var got = Math.Min(entry.Value, now - before);
                if (got > 0)
                {
                    arrived[entry.Key] = got;
                }
            }

            if (arrived.Count == 0)
            {
                return;
            }

            // Only the counts that arrived are taken out, never the whole load.
            if (!port.Take(pending.Till, arrived))
            {
                _log.Failure("ALIVE tills: " + Words(arrived) + " of " + pending.PlatformId + "'s unfinished payment reached till " + pending.Till + " but could not be taken out. Check the till.");
                return;
            }

            Return(pending.PlatformId, arrived, "Returned payment");
        }

        private void Return(string platformId, IReadOnlyDictionary<string, int> items, string label)
        {
            // Read once, so a change to Returns mid-call cannot leave this holding null.
            var returns = Returns;
            if (returns is null)
            {
                _log.Failure("ALIVE tills: nothing is set up to give back " + Words(items) + " to " + platformId + ".");
                return;
            }

            try
            {
                returns(platformId, items, label);
                _log.Info("ALIVE tills: gave " + Words(items) + " back to " + platformId + ".");
            }
            catch (Exception ex)
            {
                // Wholly isolated: the trade is already decided and the goods are already out of the till;
                // one player failing to get them back is one player's problem.
                _log.Failure("ALIVE tills: could not give " + Words(items) + " back to " + platformId + ".", ex);
            }
        }

        private void Expire(long now)
        {
            foreach (var pending in _pending.Values.Where(p => p.MadeMs > 0 ? now - p.MadeMs > ArriveMs : now - p.AskedMs > AnswerMs).ToList())
            {
                // Described before Finish, so the log shows the till before any arrived goods are
                // taken out.
                Explain(pending);
                Finish(pending, arrived: false);
            }
        }

        /// <summary>
        /// Logs what the till looked like when <paramref name="pending"/> was given up -- the words its
        /// <c>settle</c> cannot carry on its own.
        /// </summary>
        private void Explain(Pending pending)
        {
            // Everything is caught, so a failure to describe the till never stops Expire from
            // giving the payment up.
            try
            {
                var port = Port;
                var contents = port is null ? null : port.Contents(pending.Till);
                _log.Warning("ALIVE tills: " + pending.PlatformId + "'s payment at till " + pending.Till + " " +
                    (pending.MadeMs > 0 ? "did not arrive within " + (ArriveMs / 1000) + " s" : "was not answered within " + (AnswerMs / 1000) + " s") +
                    ". Wanted " + Words(pending.Items) + " on top of " + Words(pending.Baseline) +
                    "; the till holds " + (contents is null ? "(unreadable)" : Words(contents)) + ". " +
                    (port?.Describe(pending.Till) ?? "No till port."));
            }
            catch (Exception ex)
            {
                _log.Warning("ALIVE tills: could not describe till " + pending.Till + ": " + ex.Message);
            }
        }

        private static string Words(IReadOnlyDictionary<string, int> items) =>
            items.Count == 0 ? "nothing" : string.Join(", ", items.OrderBy(i => i.Key, StringComparer.Ordinal).Select(i => i.Value.ToString(CultureInfo.InvariantCulture) + " " + i.Key));

        private void Finish(Pending pending, bool arrived)
        {
            // Check also removes a payment before settling it, so whichever of the two gets to a
            // payment second does nothing and no payment is settled twice.
            if (!_pending.Remove(pending.Id))
            {
                return; // Already settled or given up.
            }

            if (!arrived)
            {
                // Goods that reached the till go back before settle is told the sale failed.
                ReturnArrived(pending);
            }

            // Settled only after any goods that had arrived have gone back.
            try
            {
                pending.Settle(arrived, pending.Marked);
            }
            catch (Exception ex)
            {
                _log.Failure("ALIVE tills: a payment's close-out failed.", ex);
            }
        }

        private static Dictionary<string, int> Copy(IReadOnlyDictionary<string, int> contents) =>
            contents.ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal);

        private long NowMs()
        {
            // Forcing Utc stops DateTimeOffset from applying the local offset to a clock value of
            // Unspecified kind.
            return new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// One waiting payment. Items may be lowered by an up-to report, and Marked is filled only
        /// once the player answers.
        /// </summary>
        private sealed class Pending
        {
            public Pending(string id, string platformId, TillRef till, Dictionary<string, int> baseline, Dictionary<string, int> items, Func<bool, IReadOnlyDictionary<string, int>, bool> settle, long askedMs)
            {
                Id = id;
                PlatformId = platformId;
                Till = till;
                Baseline = baseline;
                Items = items;
                Settle = settle;
                AskedMs = askedMs;
            }

            public string Id { get; }
            public string PlatformId { get; }
            public TillRef Till { get; }
            public Dictionary<string, int> Baseline { get; }
            public Dictionary<string, int> Items { get; }
            public Dictionary<string, int> Marked { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
            public Func<bool, IReadOnlyDictionary<string, int>, bool> Settle { get; }
            public long AskedMs { get; }
            /// <summary>
            /// 0 until the player says the goods are in. Expire and Tick use that to tell answered
            /// payments from unanswered ones.
            /// </summary>
            public long MadeMs { get; set; }

            /// <summary>Bought as far as the player handed over, rather than the whole load; see <see cref="PaymentRequest.UpTo"/>.</summary>
            public bool UpTo { get; set; }
        }
    }
}
