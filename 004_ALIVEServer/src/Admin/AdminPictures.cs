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
using ALIVE.Server.Web;

namespace ALIVE.Server.Admin
{
    /// <summary>
    /// Pictures that a game sends up for the browser editor.
    ///
    /// A SuperAdmin's game photographs things and sends them up: a creature, a
    /// character, an item, a piece, or a character's look. The server keeps each
    /// one as a PNG beside the thing's name and kind. It counts what each run
    /// saved and refused, and it writes one audit row once the run is done.
    /// </summary>
    public sealed class AdminPictures
    {
        /// <summary>A run of pictures arrives in bursts, page after page.</summary>
        public const int PerMinute = 150;
        /// <summary>
        /// This limit applies to the listing handler, which runs far fewer requests than the upload
        /// pages.
        /// </summary>
        public const int ListPerMinute = 60;

        /// <summary>
        /// This is the kind name that kind 6, a character's look, is stored under.
        /// </summary>
        public const string Portrait = "portrait";

        /// <summary>The number of runs tracked at once. It is also the number of
        /// refusals that one page reports.</summary>
        private const int MaxRuns = 16;

        private readonly WebPictures _pictures;
        private readonly IAliveStore _store;
        private readonly AdminRoster _roster;
        private readonly IAliveLog _log;
        private readonly IClock _clock;
        /// <summary>
        /// Keys are run ids compared ordinally. The dictionary never holds more than MaxRuns
        /// entries, because Track evicts first.
        /// </summary>
        private readonly Dictionary<string, Run> _runs = new Dictionary<string, Run>(StringComparer.Ordinal);

        public AdminPictures(WebPictures pictures, IAliveStore store, AdminRoster roster,
            IAliveLog log, IClock clock)
        {
            _pictures = pictures ?? throw new ArgumentNullException(nameof(pictures));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// Whether this server's game has something by that name. A run of
        /// pictures against the wrong game is then refused thing by thing instead
        /// of storing pictures of nothing. It is null before a game has introduced
        /// itself, and then nothing is refused on its say-so.
        /// </summary>
        public Func<string, bool>? KnownPrefab { get; set; }

        /// <summary>
        /// Who is waiting for a picture of a character's look. It is null where the
        /// server has no character looks to picture. A portrait is kept only when
        /// someone asked for that look, and they are told it arrived.
        /// </summary>
        public NpcPortraits? Portraits { get; set; }

        public void Register(SessionGateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));

            gateway.Register(310, "content.write",
                PerMinute, "content.pictures", true, ctx =>
                {
                    AdminPicturesRequest req = ctx.Parse(AdminPicturesRequest.Read);
                    return Save(req, ctx);
                });

            // A game asks, page by page, which things this server already has
            // pictures of.
            gateway.Register(311, "content.write",
                ListPerMinute, "content.pictures.list", ctx =>
                {
                    AdminPictureListRequest req = ctx.Parse(AdminPictureListRequest.Read);
                    return List(req, ctx);
                });
        }

        private AdminPictureListResult List(AdminPictureListRequest request, RequestContext ctx)
        {
            // Pages hold up to 1000 names. more tells the game whether to ask again after the last
            // name it received.
            IReadOnlyList<string> page = _pictures.Page(request.After, 1000, out bool more);

            // Only the first page says what is arriving: the rest of a listing is
            // every page of it, and the page after the first is the tail of the same
            // transfer, not a new one.
            if (string.IsNullOrEmpty(request.After))
            {
                _log.Info("ALIVE pictures: " + ctx.PlatformId + "'s game is starting to take pictures; "
                    + "the server has " + _pictures.Count.ToString(CultureInfo.InvariantCulture) + ".");
            }

            return new AdminPictureListResult
            {
                InReplyToSeq = ctx.Seq,
                Prefabs = page,
                More = more,
                Total = (uint)_pictures.Count,
            };
        }

        private AdminMutationResult Save(AdminPicturesRequest request, RequestContext ctx)
        {
            // Holding content.write is not enough to save pictures. The sender must also be on the
            // roster as a SuperAdmin.
            if (!_roster.IsSuperAdmin(ctx.PlatformId))
            {
                throw ctx.Refuse(ErrorCode.Forbidden,
                    "only a SuperAdmin may send pictures for the browser editor");
            }

            // Every page names the run it belongs to.
            if (!Guid.TryParse(request.RunId, out _))
                throw ctx.Refuse(ErrorCode.InvalidArgument, "the pictures carry no run id");

            // The clock's value is stamped as UTC before conversion because a DateTimeOffset built
            // from an unspecified DateTime is read as local time, which would shift every stored
            // millisecond stamp by the server's offset.
            long now = new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc))
                .ToUnixTimeMilliseconds();
            int saved = 0;
            // This list is capped at MaxRuns reasons per page. The refused count further down
            // still counts every picture that was not kept.
            var refusals = new List<string>();

            foreach (PictureItem item in request.Pictures)
            {
                string reason;

                // An unknown kind is refused before anything else, so Save only ever receives a
                // kind that IsKind accepts.
                if (!AdminPicturesRequest.IsKind(item.Kind))
                {
                    reason = "\"" + item.Prefab + "\" has no kind this server knows";
                }
                else if (item.Kind == 6)
                {
                    // A look has no prefab to check against. Only a look that
                    // someone asked for is kept.
                    NpcPortraits? portraits = Portraits;
                    // A look is kept only if portraits are being tracked, the name is a valid look
                    // key, and someone is waiting for that look.
                    if (portraits == null || !NpcPortrait.IsKey(item.Prefab)
                        || !portraits.IsWanted(item.Prefab))
                    {
                        reason = "nobody asked for a picture of the look \"" + item.Prefab + "\"";
                    }
                    else if (_pictures.Save(item.Prefab, KindName(item.Kind), item.Png.ToArray(), ctx.PlatformId,
                                 now, out reason))
                    {
                        portraits.Arrived(item.Prefab);
                        saved++;
                        continue;
                    }
                }
                else if (KnownPrefab != null && !Known(item.Prefab))
                {
                    reason = "this server's game has nothing called \"" + item.Prefab + "\"";
                }
                else if (_pictures.Save(item.Prefab, KindName(item.Kind), item.Png.ToArray(), ctx.PlatformId,
                             now, out reason))
                {
                    saved++;
                    continue;
                }

                // Each reason is clipped so one long name cannot swell the page's reply.
                if (refusals.Count < MaxRuns) refusals.Add(Clip(reason));
            }

            // For example, 40 pictures with 30 saved gives 10 refused. Only the first 16 of those
            // reasons are listed.
            int refused = request.Pictures.Count - saved;
            Run run = Track(request.RunId);
            run.Saved += saved;
            run.Refused += refused;
            // When refused is above zero, at least one reason reached the list, because its first
            // entry is always under the cap. Only the run's first refusal is kept across pages.
            if (refused > 0 && run.FirstRefusal.Length == 0) run.FirstRefusal = refusals[0];

            // Every page is flushed, not just the last, so a run that never finishes still keeps
            // what it saved.
            _pictures.Flush();

            // This stays zero on every page except the last, because only the last page writes an
            // audit row.
            ulong auditId = 0;
            // This reports the current page alone. The audit row below carries the whole run's
            // tally.
            string afterJson = "{\"saved\":" + saved.ToString(CultureInfo.InvariantCulture)
                + ",\"refused\":" + refused.ToString(CultureInfo.InvariantCulture)
                + ",\"total\":" + _pictures.Count.ToString(CultureInfo.InvariantCulture) + "}";

            // Only once the run is over: one row describes the transfer, and one
            // hundred rows for one push would bury the audit's real changes.
            if (request.Done)
            {
                // The entry is removed before auditing, and run still holds the tally. A later
                // page with the same id would start a new tally from zero.
                _runs.Remove(request.RunId);

                string reason = "{\"run\":\"" + request.RunId + "\",\"saved\":" + run.Saved.ToString(CultureInfo.InvariantCulture)
                    + ",\"refused\":" + run.Refused.ToString(CultureInfo.InvariantCulture)
                    + ",\"total\":" + _pictures.Count.ToString(CultureInfo.InvariantCulture) + "}";

                AuditRecord auditRow = _store.AppendAudit(new AuditEntry
                {
                    AtUtc = _clock.UtcNow,
                    Actor = ctx.PlatformId,
                    Tier = AuditTier.ServerAdmin,
                    Action = "content.pictures_taken",
                    Permission = "content.write",
                    Granted = true,
                    SubjectKind = "pictures",
                    SubjectId = request.RunId,
                    Before = string.Empty,
                    After = reason,
                    Reason = run.FirstRefusal.Length == 0 ? string.Empty : "first refusal: " + run.FirstRefusal,
                    CorrelationId = ctx.CorrelationId,
                });
                auditId = (ulong)auditRow.AuditId;

                _log.Info("ALIVE pictures: " + ctx.PlatformId + "'s game sent " + run.Saved.ToString(CultureInfo.InvariantCulture)
                    + " picture(s)" + (run.Refused > 0
                        ? ", " + run.Refused.ToString(CultureInfo.InvariantCulture)
                            + " refused (first: " + run.FirstRefusal + ")"
                        : string.Empty)
                    + "; the browser editor has " + _pictures.Count.ToString(CultureInfo.InvariantCulture) + ".");
            }

            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq,
                Ok = true,
                OpId = ctx.CorrelationId,
                AuditId = auditId,
                AfterJson = afterJson,
                Warnings = refusals,
            };
        }

        private bool Known(string prefab)
        {
            try
            {
                // This is only reached after the caller has seen KnownPrefab set.
                return KnownPrefab!(prefab);
            }
            catch (Exception ex)
            {
                // A callback that throws counts as not knowing the thing.
                _log.Warning("ALIVE pictures: could not check \"" + prefab + "\" against the game: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The tally of a run, kept until its last page arrives. When too many
        /// runs are open, the oldest is evicted rather than refusing the new one.
        /// A run whose last page never arrives would otherwise leak its entry.
        /// </summary>
        private Run Track(string runId)
        {
            if (_runs.TryGetValue(runId, out Run existing)) return existing;

            if (_runs.Count >= MaxRuns)
            {
                // At most MaxRuns entries are scanned, so finding the oldest stays cheap.
                _runs.Remove(_runs.OrderBy(r => r.Value.Started).First().Key);
            }

            var fresh = new Run { Started = _clock.UtcNow };
            _runs[runId] = fresh;
            return fresh;
        }

        /// <summary>
        /// What the pictures page reports the render as: the game's own word for
        /// the kind it sent.
        /// </summary>
        public static string KindName(byte kind)
        {
            // Kind 5, and any kind not listed, is reported as "object".
            switch (kind)
            {
                case 1: return "creature";
                case 2: return "character";
                case 3: return "item";
                case 4: return "piece";
                case 6: return Portrait;
                default: return "object";
            }
        }

        private static string Clip(string text)
        {
            // A 250-character reason comes back as its first 200 characters plus an ellipsis.
            return text.Length > 200 ? text.Substring(0, 200) + "…" : text;
        }

        private sealed class Run
        {
            public DateTime Started { get; set; }

            public int Saved { get; set; }

            public int Refused { get; set; }

            public string FirstRefusal { get; set; } = string.Empty;
        }
    }
}
