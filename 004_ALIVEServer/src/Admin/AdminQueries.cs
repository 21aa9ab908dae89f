/*
 * Registers six read-only admin request handlers with the session gateway and implements the
 * queries behind five of them: session list, player search, activity log search, currency ledger
 * and quest overview. Register checks its required services, then binds each handler to a scope
 * string, a per-minute limit and a name. Each handler parses its request with ctx.Parse and passes
 * it to one query method. The paged queries share one shape: reject bad input with ctx.Refuse,
 * fetch one row more than the limit to learn whether another page exists, and return a cursor the
 * client sends back for the next page. Text bound for the wire is clipped with WireText.Clip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Content;
using ALIVE.Server.Economy;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Admin
{
    /// <summary>
    /// The read-only queries the admin App calls: the content list, the session list,
    /// the player search, the log search, the ledger and the quest overview.
    /// </summary>
    public static partial class AdminQueries
    {
        /// <summary>
        /// Per-minute request limits, passed to gateway.Register alongside each handler.
        /// </summary>
        public const int ContentListPerMinute = 240;
        public const int SessionListPerMinute = 20;
        public const int PlayerSearchPerMinute = 30;
        public const int LogSearchPerMinute = 20;
        public const int LedgerPerMinute = 20;
        public const int QuestOverviewPerMinute = 30;

        /// <summary>
        /// The ASCII unit separator, which joins character name and platform id in the
        /// player-search cursor.
        /// </summary>
        private const char KeySeparator = '\u001F';

        /// <summary>
        /// The quest states that scopes 1 and 2 filter with QuestStates.IsOpen and
        /// QuestStates.IsTerminal.
        /// </summary>
        private static readonly QuestState[] AllStates;

        /// <summary>
        /// The last two services are optional and are passed through as given, possibly null, to
        /// the content list and quest overview queries.
        /// </summary>
        public static void Register(SessionGateway gateway, ContentService content,
            IAliveStore store, LedgerService ledger, QuestEngine quests,
            QuestLifecycle lifecycle = null, ContentDrafts drafts = null)
        {
            if (gateway == null) { throw new ArgumentNullException(nameof(gateway)); }
            if (content == null) { throw new ArgumentNullException(nameof(content)); }
            if (store == null) { throw new ArgumentNullException(nameof(store)); }
            if (ledger == null) { throw new ArgumentNullException(nameof(ledger)); }
            if (quests == null) { throw new ArgumentNullException(nameof(quests)); }

            // content.Current is read when each request arrives, not when Register runs.
            gateway.Register(266, "content.read",
                ContentListPerMinute, "content.list", ctx =>
                    ListContent(content.Current, ctx.Parse(AdminContentListRequest.Read), ctx,
                        drafts));

            // The session list has no paging; the request's IncludeAttestation flag goes straight
            // to gateway.Sessions.
            gateway.Register(268, "session.read",
                SessionListPerMinute, "session.list", ctx =>
                {
                    AdminSessionListRequest request =
                        ctx.Parse(AdminSessionListRequest.Read);
                    return new AdminSessionListResult
                    {
                        InReplyToSeq = ctx.Seq,
                        Sessions = gateway.Sessions(request.IncludeAttestation),
                    };
                });

            gateway.Register(256, "player.read",
                PlayerSearchPerMinute, "player.search", ctx =>
                    SearchPlayers(store, gateway, ctx.Parse(AdminPlayerSearchRequest.Read),
                        ctx));

            gateway.Register(260, "log.read",
                LogSearchPerMinute, "log.search", ctx =>
                    SearchLog(store, ctx.Parse(AdminLogSearchRequest.Read), ctx));

            gateway.Register(262, "ledger.read",
                LedgerPerMinute, "ledger.read", ctx =>
                    ReadLedger(store, ledger, ctx.Parse(AdminLedgerRequest.Read), ctx));

            gateway.Register(258, "quest.read",
                QuestOverviewPerMinute, "quest.overview", ctx =>
                    QuestOverview(quests, ctx.Parse(AdminQuestOverviewRequest.Read), ctx,
                        lifecycle));
        }

        /// <summary>
        /// The quest ledger: one page of instances, newest instance id first, filtered
        /// by scope / definition / identity. Scope 3 is the waiting-on-admin queue: the
        /// active and ready rows the lifecycle reports as waiting, oldest first; without
        /// a lifecycle it is empty.
        /// </summary>
        internal static AdminQuestOverviewResult QuestOverview(QuestEngine quests,
            AdminQuestOverviewRequest request, RequestContext ctx,
            QuestLifecycle lifecycle = null)
        {
            // Limit must be 1 to 100; the search itself is asked for Limit + 1 rows, so at most
            // 101.
            if (request.Limit < 1
                || request.Limit > 100)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "limit " + request.Limit + " is outside 1-100");
            }
            // An empty platform id is allowed here and skips the check; other values must pass
            // PlatformIds.IsPlausible.
            if (request.PlatformId.Length > 0
                && !PlatformIds.IsPlausible(request.PlatformId))
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "the platform id is not plausible");
            }
            // Scope is 0 to 3; values above 3 are refused before any search runs.
            if (request.Scope > 3)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "scope " + request.Scope + " is not 0-3");
            }

            // The waiting-on-admin queue considers only active and ready instances, at most 1000
            // fetched. It keeps those where lifecycle.WaitingOnAdmin returns a non-empty list,
            // sorts them by ascending instance id and takes Limit. No cursor is set, so the queue
            // is always a single page.
            if (request.Scope == 3)
            {
                if (lifecycle == null)
                {
                    // Without a lifecycle nothing can be judged as waiting, so an empty result is
                    // returned.
                    return new AdminQuestOverviewResult { InReplyToSeq = ctx.Seq };
                }
                IEnumerable<QuestInstanceRecord> open = quests.Search(new QuestInstanceQuery
                {
                    PlatformId = request.PlatformId,
                    QuestId = request.QuestId,
                    States = new[] { QuestState.Active, QuestState.Ready },
                    Limit = 1000,
                });
                List<QuestInstanceRecord> waiting = open
                    .Where(q => lifecycle.WaitingOnAdmin(q).Count > 0)
                    .OrderBy(q => q.InstanceId).Take(request.Limit).ToList();
                return new AdminQuestOverviewResult
                {
                    InReplyToSeq = ctx.Seq,
                    Instances = waiting.Select(q => Row(q, lifecycle)).ToList(),
                };
            }

            // A cursor must be a positive decimal integer. NumberStyles.None rejects signs, spaces
            // and separators, so "-1", "+5" and " 7" are refused, and so is "0" by the parsed < 1
            // test.
            long? before = null;
            if (request.Cursor.Length > 0)
            {
                if (!long.TryParse(request.Cursor, NumberStyles.None,
                        CultureInfo.InvariantCulture, out long parsed) || parsed < 1)
                {
                    throw ctx.Refuse(ErrorCode.MalformedMessage,
                        "the cursor is not one this server issued");
                }
                before = parsed;
            }

            List<QuestState> states;
            // Scope 1 asks for the open states, scope 2 for the terminal states, and scope 0
            // passes an empty state list.
            switch (request.Scope)
            {
                case 1:
                    states = AllStates.Where(QuestStates.IsOpen).ToList();
                    break;
                case 2:
                    states = AllStates.Where(QuestStates.IsTerminal).ToList();
                    break;
                default:
                    states = new List<QuestState>();
                    break;
            }

            // One extra row is requested so the presence of a further page is known without a
            // count query.
            List<QuestInstanceRecord> page = quests.Search(new QuestInstanceQuery
            {
                PlatformId = request.PlatformId,
                QuestId = request.QuestId,
                States = states,
                BeforeId = before,
                Limit = request.Limit + 1,
            }).ToList();
            // For example, with Limit 50 a result of 51 rows means more is true; the 51st row is
            // dropped and 50 are returned.
            bool more = page.Count > request.Limit;
            if (more) { page.RemoveAt(page.Count - 1); }
            // The cursor is the instance id of the last row kept. Sent back, it becomes BeforeId,
            // so the next page continues below it.
            return new AdminQuestOverviewResult
            {
                InReplyToSeq = ctx.Seq,
                Instances = page.Select(q => Row(q, lifecycle)).ToList(),
                Cursor = more ? page[page.Count - 1].InstanceId.ToString(CultureInfo.InvariantCulture) : string.Empty,
            };
        }

        private static ulong Stamp(long? value) =>
            value.HasValue && value.Value > 0 ? (ulong)value.Value : 0;

        /// <summary>
        /// One currency's wallet over a time window: one page of postings, newest first,
        /// with the page's opening/closing balances, the wallet balance and whether the
        /// wallet reconciles with the ledger.
        /// </summary>
        internal static AdminLedgerResult ReadLedger(IAliveStore store, LedgerService ledger,
            AdminLedgerRequest request, RequestContext ctx)
        {
            // Ledger pages allow up to 200 rows, while quest and player pages allow up to 100.
            if (request.Limit < 1
                || request.Limit > 200)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    $"limit {request.Limit} is outside 1-200");
            }
            // Unlike the quest overview, a ledger read always needs a plausible platform id,
            // because it covers one wallet.
            if (!PlatformIds.IsPlausible(request.PlatformId))
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "the platform id is not plausible");
            }
            // A currency counts as known only when ledger.BoundsFor returns a value for it.
            if (ledger.BoundsFor(request.CurrencyId) == null)
            {
                throw ctx.Refuse(ErrorCode.UnknownCurrency,
                    $"'{request.CurrencyId}' is not a ledger currency on this server");
            }
            // Bounding ToUnixMs by long.MaxValue, with From not above To, lets both checked casts
            // below succeed.
            if (request.ToUnixMs < request.FromUnixMs
                || request.ToUnixMs > (ulong)long.MaxValue)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "the time range must run forwards");
            }
            long? before = null;
            if (request.Cursor.Length > 0)
            {
                if (!long.TryParse(request.Cursor, NumberStyles.None,
                        CultureInfo.InvariantCulture, out long parsed) || parsed < 1)
                {
                    throw ctx.Refuse(ErrorCode.MalformedMessage,
                        "the cursor is not one this server issued");
                }
                before = parsed;
            }

            // FromMs and ToMs use the same checked conversion that the range test above allows.
            List<LedgerRecord> page = store.SearchLedger(new LedgerQuery
            {
                PlatformId = request.PlatformId,
                CurrencyId = request.CurrencyId,
                FromMs = checked((long)request.FromUnixMs),
                ToMs = checked((long)request.ToUnixMs),
                BeforeId = before,
                Limit = request.Limit + 1,
            }).ToList();
            bool more = page.Count > request.Limit;
            if (more) { page.RemoveAt(page.Count - 1); }

            // The wallet balance is read after the page, so both come from separate store calls.
            long wallet = store.Balance(request.PlatformId, request.CurrencyId);
            // Rows are newest first. The opening balance is the balance before the oldest posting
            // on the page. For example, a last row with BalanceAfterMinor 300 and DeltaMinor +50
            // gives 250. The closing balance is the newest row's BalanceAfterMinor. An empty page
            // reports the wallet balance for both.
            return new AdminLedgerResult
            {
                InReplyToSeq = ctx.Seq,
                CurrencyId = WireText.Clip(request.CurrencyId, 128),
                OpeningMinor = page.Count == 0
                    ? wallet
                    : page[page.Count - 1].BalanceAfterMinor
                        - page[page.Count - 1].Posting.DeltaMinor,
                ClosingMinor = page.Count == 0 ? wallet : page[0].BalanceAfterMinor,
                WalletMinor = wallet,
                Reconciles = store.WalletReconciles(request.PlatformId,
                    request.CurrencyId),
                Rows = page.Select(r => new LedgerRow
                {
                    TxnId = checked((ulong)r.TxnId),
                    AtUnixMs = checked((ulong)Math.Max(0L, r.AtUnixMs)),
                    DeltaMinor = r.Posting.DeltaMinor,
                    BalanceAfterMinor = r.BalanceAfterMinor,
                    Reason = (byte)r.Posting.Reason,
                    SourceKind = (byte)r.Posting.SourceKind,
                    SourceId = WireText.Clip(r.Posting.SourceId, 512),
                    SourceSub = WireText.Clip(r.Posting.SourceSub, 256),
                    Actor = WireText.Clip(r.Posting.Actor, 64),
                    Note = WireText.Clip(r.Posting.Note, 1024),
                    GroupId = WireText.Clip(r.Posting.GroupId, 36),
                    CorrelationId = WireText.Clip(r.Posting.Correlation, 36),
                }).ToList(),
                Cursor = more ? page[page.Count - 1].TxnId.ToString(CultureInfo.InvariantCulture) : string.Empty,
            };
        }

        /// <summary>
        /// Looks players up by platform id or by character name. A single record is the
        /// exact-id answer - the console's "find this player" - sharing the name-cursor
        /// listing keeps one validation set and one ordering for both modes.
        /// </summary>
        internal static AdminPlayerSearchResult SearchPlayers(IAliveStore store,
            SessionGateway gateway, AdminPlayerSearchRequest request, RequestContext ctx)
        {
            // QueryKind 1 searches by platform id and 2 by character name; any other value is
            // refused.
            if (request.Limit < 1
                || request.Limit > 100)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "limit " + request.Limit + " is outside 1-100");
            }
            PlayerQueryKind kind;
            if (request.QueryKind == 1)
            {
                kind = PlayerQueryKind.PlatformId;
            }
            else if (request.QueryKind == 2)
            {
                kind = PlayerQueryKind.Name;
            }
            else
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "query kind " + request.QueryKind + " is not 1 or 2");
            }
            // The query is trimmed before validation, so surrounding spaces do not make a platform
            // id implausible.
            string text = request.Query.Trim();
            if (kind == PlayerQueryKind.PlatformId && !PlatformIds.IsPlausible(text))
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "the platform id is not plausible");
            }

            // afterName stays null when there is no cursor, while afterPlatformId defaults to
            // empty.
            string afterName = null;
            string afterPlatformId = string.Empty;
            if (request.Cursor.Length > 0)
            {
                // Splitting at the last separator keeps any separator inside a character name
                // within afterName; the platform id is the text after it.
                int split = request.Cursor.LastIndexOf(KeySeparator);
                if (split < 0)
                {
                    throw ctx.Refuse(ErrorCode.MalformedMessage,
                        "the cursor is not one this server issued");
                }
                afterName = request.Cursor.Substring(0, split);
                afterPlatformId = request.Cursor.Substring(split + 1);
            }

            // For platform-id queries, AlternateText carries the normalized form of the text
            // alongside the raw text; name queries send an empty alternate.
            List<PlayerRecord> page = store.SearchPlayers(new PlayerQuery
            {
                Kind = kind,
                Text = text,
                AlternateText = kind == PlayerQueryKind.PlatformId ? PlatformIds.Normalize(text) : string.Empty,
                AfterName = afterName,
                AfterPlatformId = afterPlatformId,
                Limit = request.Limit + 1,
            }).ToList();
            bool more = page.Count > request.Limit;
            if (more) { page.RemoveAt(page.Count - 1); }
            // The cursor is taken from the last row kept after the extra row is dropped, so the
            // next page starts after it in the name and platform-id order.
            PlayerRecord last = more ? page[page.Count - 1] : null;
            // Seen times are clamped to at least 0 before the unsigned cast. SessionCount is
            // clamped into 0..uint.MaxValue, so its checked cast cannot throw. Online is read live
            // from the gateway for each row.
            return new AdminPlayerSearchResult
            {
                InReplyToSeq = ctx.Seq,
                Players = page.Select(p => new PlayerSearchItem
                {
                    PlatformId = WireText.Clip(p.PlatformId, 64),
                    LastName = WireText.Clip(p.CharacterName, 64),
                    FirstSeenUnixMs = checked((ulong)Math.Max(0L, p.FirstSeenMs)),
                    LastSeenUnixMs = checked((ulong)Math.Max(0L, p.LastSeenMs)),
                    SessionCount = checked((uint)Math.Min(uint.MaxValue, Math.Max(0L, p.SessionCount))),
                    Online = gateway.IsOnline(p.PlatformId),
                }).ToList(),
                Cursor = last == null
                    ? string.Empty
                    : WireText.Clip(
                        last.CharacterName + KeySeparator + last.PlatformId,
                        256),
            };
        }

        /// <summary>
        /// The activity log, newest first. The player name is resolved per page - the
        /// table keeps the platform id as identity and looks the name up through the
        /// player table, so a renamed player shows one name going backwards.
        /// </summary>
        internal static AdminLogSearchResult SearchLog(IAliveStore store,
            AdminLogSearchRequest request, RequestContext ctx)
        {
            // Log pages allow up to 200 rows.
            if (request.Limit < 1
                || request.Limit > 200)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "limit " + request.Limit + " is outside 1-200");
            }
            // 2,678,400,000 ms is 31 days of 86,400,000 ms, so one search covers at most 31 days.
            // The long.MaxValue bound keeps the checked casts below from throwing.
            if (request.ToUnixMs < request.FromUnixMs
                || request.ToUnixMs - request.FromUnixMs > 2_678_400_000UL
                || request.ToUnixMs > (ulong)long.MaxValue)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "the time range must run forwards and cover at most 31 days");
            }
            // FilterMode is cast straight to TextMatch below, so only 0 to 3 pass.
            if (request.FilterMode > 3)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    $"filter mode {request.FilterMode} is not 0-3");
            }
            // Mode 0 is the only mode allowed with empty filter text; every other mode needs text
            // to match.
            if (request.FilterMode != 0
                && request.TextFilter.Length == 0)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "a filter mode needs filter text");
            }

            long? before = null;
            if (request.Cursor.Length > 0)
            {
                if (!long.TryParse(request.Cursor, NumberStyles.None,
                        CultureInfo.InvariantCulture, out long parsed) || parsed < 1)
                {
                    throw ctx.Refuse(ErrorCode.MalformedMessage,
                        "the cursor is not one this server issued");
                }
                before = parsed;
            }

            // Categories, PlatformId and TextFilter are passed to the store as they arrive; only
            // their shape was checked above.
            List<ActivityRecord> page = store.SearchActivity(new ActivityQuery
            {
                FromMs = checked((long)request.FromUnixMs),
                ToMs = checked((long)request.ToUnixMs),
                PlatformId = request.PlatformId,
                Categories = request.Categories,
                Text = request.TextFilter,
                Match = (TextMatch)request.FilterMode,
                BeforeId = before,
                Limit = request.Limit + 1,
            }).ToList();
            bool more = page.Count > request.Limit;
            if (more) { page.RemoveAt(page.Count - 1); }

            // Names are cached for this page only, with ordinal keys, so each distinct platform id
            // triggers at most one FindPlayer call.
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            string NameOf(string platformId)
            {
                // An empty platform id maps to an empty name without a lookup.
                if (platformId.Length == 0) { return string.Empty; }
                if (!names.TryGetValue(platformId, out string name))
                {
                    // An unknown player is cached as an empty name too, so a missing record is not
                    // looked up again within the page.
                    name = store.FindPlayer(platformId)?.CharacterName ?? string.Empty;
                    names[platformId] = name;
                }
                return name;
            }

            // The server's UTC offset travels with the rows so the console can show times in
            // server-local time.
            return new AdminLogSearchResult
            {
                InReplyToSeq = ctx.Seq,
                ServerUtcOffsetMinutes = ServerOffsetMinutes(),
                Rows = page.Select(r => new LogSearchItem
                {
                    EventId = checked((ulong)r.ActivityId),
                    AtUnixMs = checked((ulong)Math.Max(0L, r.Entry.AtUnixMs)),
                    PlatformId = WireText.Clip(r.Entry.PlatformId, 64),
                    PlayerName = WireText.Clip(NameOf(r.Entry.PlatformId), 64),
                    Category = (byte)r.Entry.Category,
                    Event = WireText.Clip(r.Entry.Event, 64),
                    SubjectId = WireText.Clip(r.Entry.SubjectId, 512),
                    SubjectSub = WireText.Clip(r.Entry.SubjectSub, 256),
                    Detail = WireText.Clip(r.Entry.Detail, 2048),
                    Outcome = (ushort)r.Entry.Outcome,
                    Severity = (byte)r.Entry.Severity,
                    CorrelationId = WireText.Clip(r.Entry.Correlation, 36),
                    HasPosition = r.Entry.PosX.HasValue && r.Entry.PosZ.HasValue,
                    PosX = r.Entry.PosX ?? 0,
                    PosZ = r.Entry.PosZ ?? 0,
                }).ToList(),
                Cursor = more ? page[page.Count - 1].ActivityId.ToString(CultureInfo.InvariantCulture) : string.Empty,
            };
        }

        /// <summary>
        /// Gives the local UTC offset in whole minutes, clamped to -840..840, which is plus or
        /// minus 14 hours and fits a short. Any exception from the time-zone lookup gives 0.
        /// </summary>
        private static short ServerOffsetMinutes()
        {
            try
            {
                double minutes = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
                // The int cast drops fractional minutes. For example, UTC+5:30 gives 330 and
                // UTC-3:00 gives -180.
                return (short)Math.Max(-840, Math.Min(840, (int)minutes));
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
