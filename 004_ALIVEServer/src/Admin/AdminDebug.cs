/*
 * Lets a SuperAdmin drive the server's debug log from the game through one registered request.
 * Each request is parsed, checked against the admin roster, then dispatched on its action number
 * to query, start or change areas, stop, or add a note. Every path that isn't refused ends by
 * building the current state reply with State. Starting, changing or stopping a running log is
 * written both to the audit store and to the server log, while queries and notes are written to
 * neither.
 */
using System;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Admin
{
    /// <summary>
    /// Turns the server's debug log on and off, and reads back its state — for a SuperAdmin, from the game.
    /// Every change is audited and written to the server's log.
    /// </summary>
    public sealed class AdminDebug
    {
        /// <summary>Requests per minute a session may make.</summary>
        public const int PerMinute = 30;

        private readonly DebugLog _debug;
        private readonly IAliveStore _store;
        private readonly AdminRoster _roster;
        private readonly IAliveLog _log;
        private readonly IClock _clock;

        public AdminDebug(DebugLog debug, IAliveStore store, AdminRoster roster,
            IAliveLog log, IClock clock)
        {
            _debug = debug ?? throw new ArgumentNullException(nameof(debug));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>Which display name a platform id has — optional; absent, the id itself is shown.</summary>
        public Func<string, string> NameOf { get; set; }

        public void Register(SessionGateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));
            // PerMinute and content.write are handed to the gateway, and Handle then adds a
            // SuperAdmin check, so holding content.write alone is not enough.
            gateway.Register(280, "content.write", PerMinute, "debug.log", ctx =>
                Handle(ctx.Parse(AdminDebugRequest.Read), ctx));
        }

        private AdminDebugState Handle(AdminDebugRequest request, RequestContext ctx)
        {
            if (!_roster.IsSuperAdmin(ctx.PlatformId))
                throw ctx.Refuse(ErrorCode.Forbidden, "only a SuperAdmin may use the server's debug log");

            // The actor text is the display name followed by the id in brackets, as in "name
            // (id)". With no NameOf callback, or a null or empty name, it is the bare id.
            string name = NameOf?.Invoke(ctx.PlatformId);
            string actor = !string.IsNullOrEmpty(name) ? name + " (" + ctx.PlatformId + ")" : ctx.PlatformId;
            string said;

            switch (request.Action)
            {
                // Action 0 changes nothing, so the reply is just the current state with an empty
                // message.
                case 0:
                    said = string.Empty;
                    break;

                case 1:
                {
                    // Only the low seven bits of the requested mask are kept, and higher bits are
                    // dropped without a word. A mask with none of those bits set is refused before
                    // the log is touched.
                    var areas = (DebugArea)(request.Areas & 127);
                    if (areas == 0)
                        throw ctx.Refuse(ErrorCode.Invalid, "choose at least one thing for it to write");

                    // This is read before Start, because Start turns IsOn true. wasOn decides
                    // whether the request changes the areas of a running log or turns the log on,
                    // which picks the reply text, the server-log wording and the audit's before
                    // value.
                    bool wasOn = _debug.IsOn;
                    if (!_debug.Start(areas, actor + " in game", out string trouble))
                        throw ctx.Refuse(ErrorCode.Internal, "the debug log could not start: " + trouble);

                    Audit(ctx, wasOn, true, areas);
                    said = wasOn
                        ? "The debug log now writes: " + Words(areas) + "."
                        : "The debug log is on, writing to " + _debug.CurrentFile + ".";
                    _log.Info("ALIVE admins: " + ctx.PlatformId
                        + (wasOn ? " changed the debug log (" : " turned the debug log on (")
                        + string.Join(", ", DebugAreas.Keys(areas)) + ").");
                    break;
                }

                case 2:
                {
                    // Stop is called whether or not the log was on. The audit entry and the
                    // server-log line are written only when the log actually went from on to off,
                    // so repeated stops leave no trail.
                    bool wasOn = _debug.IsOn;
                    _debug.Stop(actor + " in game");
                    if (wasOn)
                        Audit(ctx, true, false, 0);
                    said = wasOn
                        ? "The debug log is off. Its files are kept on the server machine."
                        : "The debug log was already off.";
                    if (wasOn)
                        _log.Info("ALIVE admins: " + ctx.PlatformId + " turned the debug log off.");
                    break;
                }

                case 3:
                    // A note is accepted only while the log runs, and it is tagged with the actor
                    // text rather than the bare id.
                    if (!_debug.IsOn)
                        throw ctx.Refuse(ErrorCode.Invalid, "the debug log is off; turn it on first");
                    _debug.Note(actor, request.Note);
                    said = "Noted.";
                    break;

                default:
                    throw ctx.Refuse(ErrorCode.Invalid, "unknown debug log action " + request.Action);
            }

            return State(ctx.Seq, said);
        }

        /// <summary>The state as the game is told it — also the reply to a plain state request.</summary>
        public AdminDebugState State(uint seq, string said)
        {
            // Areas is reported as zero whenever the log is off, whatever value DebugLog still
            // holds. The file list is cut to the first 20 entries Files returns. Each text is
            // clipped to its wire limit, and a null message is sent as empty.
            return new AdminDebugState
            {
                InReplyToSeq = seq,
                On = _debug.IsOn,
                Areas = (ushort)(_debug.IsOn ? (int)_debug.Areas : 0),
                SinceUnixMs = _debug.SinceMs,
                By = WireText.Clip(_debug.By, 256),
                Folder = WireText.Clip(_debug.Folder, 1024),
                File = WireText.Clip(_debug.CurrentFile, 256),
                Said = WireText.Clip(said ?? string.Empty, 1024),
                Files = _debug.Files()
                    .Take(20)
                    .Select(f => (WireText.Clip(f.Name, 256), f.Bytes))
                    .ToList()
            };
        }

        private static string Words(DebugArea areas)
        {
            // Joins the wording of each area in DebugAreas.Each whose bit is set in the mask,
            // keeping that order and separating the entries with commas.
            return string.Join(", ", DebugAreas.Each.Where(a => (areas & a) != 0).Select(DebugAreas.Words));
        }

        private void Audit(RequestContext ctx, bool before, bool after, DebugArea areas)
        {
            // The tier is always SuperAdmin here, because Handle refuses anyone else before
            // auditing. Before and after are small hand-built JSON objects, and after carries the
            // area keys as a JSON string array.
            _store.AppendAudit(new AuditEntry
            {
                AtUtc = _clock.UtcNow,
                Actor = ctx.PlatformId,
                Tier = AuditTier.SuperAdmin,
                Action = "debug.log",
                Permission = "content.write",
                Granted = true,
                SubjectKind = "server",
                SubjectId = "debug_log",
                Before = "{\"on\":" + (before ? "true" : "false") + "}",
                After = "{\"on\":" + (after ? "true" : "false") + ",\"areas\":["
                    + string.Join(",", DebugAreas.Keys(areas).Select(k => "\"" + k + "\"")) + "]}",
                CorrelationId = ctx.CorrelationId
            });
        }
    }
}
