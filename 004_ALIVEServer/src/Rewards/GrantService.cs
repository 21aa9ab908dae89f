/*
 * Tracks player reward grants as rows in the store, moved between Queued, Delivering, Delivered,
 * Mailbox, Stalled and Expired states. Give records a grant and offers it right away when the
 * store returns it as Queued. Offer checks each stack against ItemExists, moves the row to
 * Delivering and pushes a GrantOffer, then falls back to the mailbox if nothing was sent. The
 * client answers through Acknowledge, and Collect offers mailbox and stalled grants again. Sweep
 * times out unanswered deliveries and expires old item grants, and Recover returns in-flight
 * grants to the mailbox and restores expired money. Every transition goes through MoveGrant with
 * the state the row is expected to be in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;

namespace ALIVE.Server.Rewards
{
    public sealed class GrantService
    {
        /// <summary>
        /// Prefab that counts as money even when no currency content is loaded.
        /// </summary>
        private const string GameCoins = "Coins";
        /// <summary>
        /// Sweep writes this detail when a grant expires, and Recover matches it exactly to find
        /// money to restore, so both must keep the same text.
        /// </summary>
        private const string NeverCollected = "never collected";
        /// <summary>
        /// Cap on the rows each read in Recover returns; when the expired read reaches it, Recover
        /// logs that some rows were not checked.
        /// </summary>
        private const int MostExpiredRead = 1000;

        private readonly IAliveStore _store;
        private readonly ContentService _content;
        private readonly IAliveLog _log;
        private readonly IClock _clock;
        private readonly GrantOptions _options;

        public GrantService(IAliveStore store, ContentService content, IAliveLog log, IClock clock, GrantOptions? options = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _options = options ?? new GrantOptions();
        }

        /// <summary>
        /// Sends a message to a player by platform id and returns a count. Offer treats a result
        /// above zero as sent and anything else as offline. While this is null, Offer leaves grants
        /// in their current state.
        /// </summary>
        public Func<string, IWireMessage, int>? Push { get; set; }

        // Whether the running game's catalogue has the prefab.
        public Func<string, bool>? ItemExists { get; set; }

        /// <summary>
        /// Throws on a null or empty list. Money grants get ExpiresMs 0, which Sweep reads as never
        /// expiring. Other grants expire ExpiryMs after creation: now 1,000,000 with ExpiryMs
        /// 86,400,000 gives 87,400,000, and checked throws if the sum overflows.
        /// </summary>
        public GrantRecord Give(string platformId, byte reason, string sourceKind, string sourceId, string label, IReadOnlyList<GrantItem> items)
        {
            if (items == null || items.Count == 0)
                throw new ArgumentException("A grant needs at least one stack.", nameof(items));

            long now = NowMs();
            bool money = IsMoney(reason, items);
            var grant = _store.AddGrant(new NewGrant
            {
                GrantId    = Guid.NewGuid().ToString("D"),
                PlatformId = platformId,
                Reason     = reason,
                SourceKind = sourceKind,
                SourceId   = sourceId,
                Label      = label ?? string.Empty,
                Items      = items,
                CreatedMs  = now,
                ExpiresMs  = money ? 0L : checked(now + _options.ExpiryMs)
            });

            // The store sets the starting state, and only a Queued row is offered at once; any
            // other row waits for Collect.
            if (grant.State == GrantState.Queued)
                Offer(grant, GrantState.Queued);

            // Reads the row again so the caller sees the state left by Offer, and falls back to
            // the AddGrant result if the read finds nothing.
            return _store.Grant(grant.GrantId) ?? grant;
        }

        /// <summary>
        /// Returns UnknownGrant when the id is unknown or belongs to another player. Otherwise it
        /// returns null, including for late or repeated acks.
        /// </summary>
        public ErrorCode? Acknowledge(string platformId, GrantAck ack)
        {
            if (ack == null)
                throw new ArgumentNullException(nameof(ack));

            var grant = _store.Grant(ack.GrantId);
            if (grant == null || !string.Equals(grant.PlatformId, platformId, StringComparison.Ordinal))
                return ErrorCode.UnknownGrant;

            // Anything no longer being delivered is ignored.
            if (grant.State != GrantState.Delivering)
                return null;

            // An item the client already holds is recorded as delivered, with a detail that says
            // so.
            if (ack.Status == GrantAck.StatusOk || ack.Status == GrantAck.StatusAlreadyHeld)
            {
                _store.MoveGrant(grant.GrantId, GrantState.Delivering, GrantState.Delivered, NowMs(),
                    countAttempt: false, detail: ack.Status == GrantAck.StatusAlreadyHeld ? "already delivered" : string.Empty);
                _log.Info("ALIVE grants: " + Describe(grant) + " delivered to " + platformId + ".");
                return null;
            }

            // Any other status goes back through ToMailbox, which can stall the grant once
            // MaxAttempts is reached.
            string why = ack.Status == GrantAck.StatusInventoryFull
                ? "no room"
                : "client failed: " + ack.Detail;
            ToMailbox(grant, why);
            return null;
        }

        /// <summary>
        /// Reads up to 200 mailbox or stalled grants and offers each one, returning how many were
        /// actually pushed.
        /// </summary>
        public int Collect(string platformId)
        {
            int presented = 0;
            foreach (var grant in _store.Grants(platformId, Collectable, 200))
            {
                if (grant.State == GrantState.Stalled)
                    _log.Warning("ALIVE grants: " + platformId + " is collecting stalled " + Describe(grant) + " (" + grant.Detail + ").");

                // Stalls get another go: the item may have appeared in this game since, and the
                // validation fails again, cheaply, if it has not.
                if (Offer(grant, grant.State))
                    presented++;
            }

            return presented;
        }

        public int Waiting(string platformId)
        {
            if (string.IsNullOrEmpty(platformId))
                return 0;
            // Counts the same set as Collect, so the result never exceeds 200.
            return _store.Grants(platformId, Collectable, 200).Count;
        }

        /// <summary>
        /// Total is the number of rows read (at most 200), while Rows holds at most 50 of them.
        /// </summary>
        public MailList Mail(string platformId, uint inReplyToSeq)
        {
            var rows = string.IsNullOrEmpty(platformId)
                ? Array.Empty<GrantRecord>()
                : (IReadOnlyList<GrantRecord>)_store.Grants(platformId, Collectable, 200);

            var list = new List<MailRow>(Math.Min(rows.Count, 50));
            // Each row is trimmed for the wire: label to 120 characters, at most 16 stacks,
            // quantity at least 1, quality 1–255 and variant 0–255. For example, quality 0 becomes
            // 1 and quality 300 becomes 255.
            foreach (var g in rows.Take(50)) list.Add(new MailRow
            {
                GrantId = g.GrantId,
                Label   = Clip(g.Label, 120),
                Items   = g.Items.Take(16).Select(i => new GrantItemView
                {
                    ItemId  = i.Prefab,
                    Qty     = Math.Max(1, i.Count),
                    Quality = (byte)Math.Max(1, Math.Min(255, i.Quality)),
                    Variant = (byte)Math.Max(0, Math.Min(255, i.Variant))
                }).ToList(),
                CreatedUnixMs = g.CreatedMs,
                ExpiresUnixMs = IsMoney(g.Reason, g.Items) ? 0L : g.ExpiresMs
            });

            return new MailList
            {
                InReplyToSeq = inReplyToSeq,
                MailboxAt    = MailboxName(),
                Total        = rows.Count,
                Rows         = list
            };
        }

        /// <summary>
        /// Among published NPC definitions marked Mailbox, picks the one whose envelope id string
        /// sorts first by ordinal order, so repeated calls give the same NPC. Returns empty when no
        /// content is loaded or no NPC is marked.
        /// </summary>
        public string MailboxName()
        {
            var pack = _content.Current;
            if (pack == null) return string.Empty;

            var mailbox = pack.Published.Values.Select(l => l.Definition)
                .OfType<NpcDefinition>()
                .Where(n => n.Mailbox)
                .OrderBy(n => n.Envelope.Id.ToString(), StringComparer.Ordinal)
                .FirstOrDefault();
            return mailbox?.Envelope.DisplayName ?? string.Empty;
        }

        /// <summary>
        /// Returns the number of grants it moved in both passes.
        /// </summary>
        public int Sweep()
        {
            long now = NowMs();
            int done = 0;

            foreach (var grant in _store.Grants(string.Empty, new[] { GrantState.Delivering }, 500))
            {
                // A Delivering row whose last update is at least AckTimeoutMs old goes to the
                // mailbox, or is stalled. With AckTimeoutMs 30,000 the detail reads "30 s".
                if (checked(now - grant.UpdatedMs) >= _options.AckTimeoutMs
                    && ToMailbox(grant, "no answer within " + (_options.AckTimeoutMs / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s"))
                    done++;
            }

            // Only item grants expire; money stays.
            foreach (var grant in _store.Grants(string.Empty, Collectable, 500))
            {
                // Money is checked again here because IsMoney depends on the currencies loaded
                // now, not only on the ExpiresMs stored at creation.
                if (grant.ExpiresMs == 0L || grant.ExpiresMs > now || IsMoney(grant.Reason, grant.Items)) continue;
                if (_store.MoveGrant(grant.GrantId, grant.State, GrantState.Expired, now, false, NeverCollected))
                {
                    done++;
                    _log.Warning("ALIVE grants: " + Describe(grant) + " for " + grant.PlatformId + " expired uncollected.");
                }
            }

            return done;
        }

        /// <summary>
        /// Returns the count of in-flight grants moved plus money grants restored.
        /// </summary>
        public int Recover()
        {
            int done = 0;
            foreach (var grant in _store.Grants(string.Empty, new[] { GrantState.Delivering, GrantState.Queued }, MostExpiredRead))
            {
                if (_store.MoveGrant(grant.GrantId, grant.State, GrantState.Mailbox, NowMs(), false,
                        "server restarted mid-delivery"))
                    done++;
            }

            if (done > 0)
                _log.Info("ALIVE grants: " + done + " grant(s) that were on their way when the server stopped are in the mailbox.");

            // Warns only when grants were moved and no loaded NPC can act as a mailbox.
            if (done > 0 && MailboxName().Length == 0)
                _log.Warning("ALIVE grants: no NPC in the loaded content is a mailbox, so players cannot collect waiting rewards. Mark one with \"mailbox\": true.");

            // Money that was expired uncollected goes back to the mailbox.
            int healed = 0;
            // Restores an expired row only if Sweep expired it (detail NeverCollected) and it
            // counts as money.
            var expired = _store.Grants(string.Empty, ExpiredOnly, MostExpiredRead);
            foreach (var grant in expired)
            {
                if (!string.Equals(grant.Detail, NeverCollected, StringComparison.Ordinal)) continue;
                if (!IsMoney(grant.Reason, grant.Items)) continue;
                if (_store.MoveGrant(grant.GrantId, GrantState.Expired, GrantState.Mailbox, NowMs(), false,
                        "money never expires (0.60.3)"))
                    healed++;
            }

            if (healed > 0)
                _log.Info("ALIVE mail: " + healed.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " expired item(s) of mail held money and are back in the mailbox; money in the mail no longer expires.");
            if (expired.Count >= MostExpiredRead)
                _log.Warning("ALIVE mail: more than 1,000 expired items of mail; only the oldest 1,000 were looked at for money.");

            return done + healed;
        }

        /// <summary>Bank withdrawals, sent mail and any stack of a currency's coin or bank item
        /// count as money.</summary>
        private bool IsMoney(byte reason, IReadOnlyList<GrantItem> items)
        {
            // The reason alone decides for these two kinds, before any stack is looked at.
            if (reason == GrantReason.BankWithdraw || reason == GrantReason.MailSend) return true;
            if (items == null || items.Count == 0) return false;
            if (items.Any(i => string.Equals(i.Prefab, GameCoins, StringComparison.Ordinal))) return true;

            // With no content loaded only the coin check applies, so the answer can change once
            // content loads.
            var pack = _content.Current;
            if (pack == null) return false;
            foreach (var currency in pack.Published.Values.Select(l => l.Definition).OfType<CurrencyDefinition>())
            {
                string numeraire = currency.NumeraireItem;
                string bank = currency.BankItem;
                foreach (var item in items)
                {
                    // Stacks with an empty prefab are skipped.
                    if (item.Prefab.Length == 0) continue;
                    if (string.Equals(item.Prefab, numeraire, StringComparison.Ordinal)) return true;
                    if (string.Equals(item.Prefab, bank, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------- internals

        private bool Offer(GrantRecord grant, GrantState from)
        {
            // The first stack that GrantPrefixes treats as an item and ItemExists rejects stalls
            // the whole grant. When ItemExists is unset, nothing is checked.
            var missing = grant.Items.FirstOrDefault(i => ItemExists != null && !GrantPrefixes.IsNotItem(i.Prefab) && !ItemExists(i.Prefab));
            if (missing != null)
            {
                // The warning is logged only if the move succeeds, but the notice below is pushed
                // either way.
                if (_store.MoveGrant(grant.GrantId, from, GrantState.Stalled, NowMs(),
                        countAttempt: false, detail: "item '" + missing.Prefab + "' no longer exists"))
                {
                    _log.Warning("ALIVE grants: " + Describe(grant) + " for " + grant.PlatformId + " holds '"
                        + missing.Prefab + "', which this game does not have. An admin needs to replace it.");
                }

                // The player sees why their grant did not arrive instead of a silent wait.
                Push?.Invoke(grant.PlatformId, new Notice
                {
                    Severity   = Notice.SeverityError,
                    MessageKey = "alive.say",
                    Params     = new[]
                    {
                        (grant.Label.Length > 0 ? grant.Label + ": " : string.Empty)
                        + "this reward cannot be handed over yet, because this server's game has no " + missing.Prefab
                        + ". It is kept for you, and an admin has been told.",
                        "center"
                    }
                });
                return false;
            }

            // Copied to a local so the delegate checked for null is the same one invoked.
            var push = Push;
            if (push == null)
                return false;

            // Attempting moves the row first so a concurrent drain cannot present it twice.
            if (!_store.MoveGrant(grant.GrantId, from, GrantState.Delivering, NowMs(), true, string.Empty))
                return false;

            // Attempt is the Attempts value read before the move plus one, capped at 255.
            var offer = new GrantOffer
            {
                GrantId     = grant.GrantId,
                Reason      = grant.Reason,
                Label       = grant.Label,
                Items       = grant.Items.Select(i => new GrantItemView
                {
                    ItemId  = i.Prefab,
                    Qty     = i.Count,
                    Quality = (byte)Math.Min(255, i.Quality),
                    Variant = (byte)Math.Min(255, i.Variant)
                }).ToList(),
                MailboxAt   = MailboxName(),
                Attempt     = (byte)Math.Min(255, grant.Attempts + 1)
            };

            // A result above zero counts as presented; the row stays Delivering until Acknowledge
            // or Sweep moves it.
            int sent = push(grant.PlatformId, offer);
            if (sent > 0)
                return true;

            // Nothing went out. Back to the mailbox.
            ToMailbox(_store.Grant(grant.GrantId) ?? grant, "not online", countFailure: false);
            return false;
        }

        /// <summary>
        /// Moves the grant from its current stored state to Mailbox, or to Stalled when failures
        /// count and Attempts has reached MaxAttempts. With MaxAttempts 3 and Attempts 3 it stalls.
        /// Returns false when MoveGrant fails, and then nothing is logged.
        /// </summary>
        private bool ToMailbox(GrantRecord grant, string why, bool countFailure = true)
        {
            var current = _store.Grant(grant.GrantId) ?? grant;
            GrantState next = countFailure && current.Attempts >= _options.MaxAttempts
                ? GrantState.Stalled
                : GrantState.Mailbox;
            if (!_store.MoveGrant(current.GrantId, current.State, next, NowMs(), countAttempt: false, detail: why))
                return false;

            _log.Info("ALIVE grants: " + Describe(current) + " for " + current.PlatformId + " is "
                + (next == GrantState.Stalled ? "stalled" : "in the mailbox") + " (" + why + ").");
            return true;
        }

        /// <summary>
        /// Log label made of the first 8 characters of the id and each stack's count and prefab.
        /// </summary>
        private static string Describe(GrantRecord grant)
            => "grant " + grant.GrantId.Substring(0, Math.Min(8, grant.GrantId.Length))
               + " (" + string.Join(", ", grant.Items.Select(i => i.Count + " " + i.Prefab)) + ")";

        /// <summary>
        /// Treats the clock value as UTC whatever its Kind, then converts it to Unix milliseconds.
        /// </summary>
        private long NowMs()
            => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        private static string Clip(string? text, int max)
            => text is null ? string.Empty : text.Length <= max ? text : text.Substring(0, max);

        /// <summary>
        /// States a player can collect from the mailbox; Collect, Waiting, Mail and Sweep all read
        /// this set.
        /// </summary>
        private static readonly GrantState[] Collectable = { GrantState.Mailbox, GrantState.Stalled };
        private static readonly GrantState[] ExpiredOnly = { GrantState.Expired };
    }
}
