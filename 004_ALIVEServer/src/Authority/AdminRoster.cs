using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Authority
{
    /// <summary>
    /// The SuperAdmin set, re-read from <c>adminlist.txt</c> whenever it changes.
    ///
    /// <para>
    /// The game watches that one file continuously — it is how the host already edits
    /// its admins — so this wraps the existing mechanism rather than adding a second
    /// way to name an administrator. A change does three things, in this order:
    /// the new set is published, the audit log gets an attributed entry, and then the
    /// players who are connected are told.
    /// </para>
    /// </summary>
    public sealed class AdminRoster
    {
        private readonly IAliveLog _log;
        private readonly IAliveStore _store;
        private readonly IClock _clock;

        /// <summary>
        /// The set is replaced wholesale on each change rather than mutated, so IsSuperAdmin sees
        /// either the old set or the new one, never a half-built one.
        /// </summary>
        private HashSet<string> _admins = new HashSet<string>(StringComparer.Ordinal);
        private bool _loaded;
        private bool _unavailableLogged;
        /// <summary>
        /// Each distinct rejected line is warned about once for the roster's lifetime. The set is
        /// never cleared, so a line that is fixed and later broken again is not warned about twice.
        /// </summary>
        private readonly HashSet<string> _rejectedLogged = new HashSet<string>(StringComparer.Ordinal);

        public AdminRoster(IAliveLog log, IAliveStore store, IClock clock)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>Fires after the SuperAdmin set has changed.</summary>
        public Action Changed { get; set; }

        /// <summary>Read on every window the game opens.</summary>
        public bool IsSuperAdmin(string platformId)
        {
            // An id that normalizes to empty never matches.
            var id = PlatformIds.Normalize(platformId);
            return id.Length > 0 && _admins.Contains(id);
        }

        public int Count { get { return _admins.Count; } }
        public bool Loaded { get { return _loaded; } }

        public void Update(IEnumerable<string> entries, string source)
        {
            if (entries == null)
            {
                // The file was absent or unreadable; the set stays as it was.
                // Logged once rather than on every tick, or a missing file floods the log.
                if (!_unavailableLogged)
                {
                    _unavailableLogged = true;
                    _log.Failure($"ALIVE admins: {source} could not be read; keeping the last known SuperAdmin set ({_admins.Count}).", null);
                }
                return;
            }
            // A successful read re-arms the unavailable warning, so a file that disappears again
            // is reported again.
            _unavailableLogged = false;

            // Only plausible player ids become SuperAdmins. An entry that is not one
            // of them — a typo, or the kind of garbage an empty or hostile file yields
            // — is ignored, and logged once, so the mistake is visible rather than a
            // promotion that silently names nobody.
            var next = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in entries)
            {
                var line = (raw ?? string.Empty).Trim();
                // Blank lines and lines starting with // are not entries.
                if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal)) continue;
                // The check runs on the trimmed line before normalizing, so STEAM_123 and V_123
                // both pass and are both stored as 123.
                if (!PlatformIds.IsPlausible(line))
                {
                    if (_rejectedLogged.Add(line))
                        _log.Warning($"ALIVE admins: ignored an adminlist.txt line that is not a player id: '{Clip(line)}'.");
                    continue;
                }
                next.Add(PlatformIds.Normalize(line));
            }

            List<string> added, removed;
            bool firstLoad;
            HashSet<string> previous;

            // Sorted so the log line and the audit reason list ids in a stable order.
            added = next.Except(_admins).OrderBy(x => x, StringComparer.Ordinal).ToList();
            removed = _admins.Except(next).OrderBy(x => x, StringComparer.Ordinal).ToList();
            firstLoad = !_loaded;
            // This is set before the early return. The first successful read always publishes and
            // audits, even when the file names nobody, while later reads that change nothing
            // return without logging.
            _loaded = true;

            if (!firstLoad && added.Count == 0 && removed.Count == 0) return;

            previous = _admins;
            // The new set is live before the audit write, so a failed audit does not hold back a
            // change already read from the file.
            _admins = next;

            _log.Info(firstLoad
                ? $"ALIVE admins: {next.Count} SuperAdmin(s) from {source}."
                : $"ALIVE admins: SuperAdmin set changed (" +
                  $"{Describe(added, "added")}{Describe(removed, "removed")}" +
                  $"now {next.Count}).");

            // The audit entry is what makes a promotion or demotion attributable after
            // the fact, so it is written before the connected players are told.
            try
            {
                // A failed audit write is logged, and Changed still fires.
                _store.AppendAudit(new AuditEntry
                {
                    AtUtc = _clock.UtcNow,
                    Tier = AuditTier.Administrative,
                    Action = firstLoad ? "admin_set_loaded" : "admin_set_changed",
                    SubjectKind = "adminlist",
                    SubjectId = source,
                    Before = Json(previous),
                    After = Json(next),
                    Reason = firstLoad ? "server start" : Describe(added, "added") + Describe(removed, "removed").TrimEnd(' ', ';'),
                    CorrelationId = Guid.NewGuid().ToString("D"),
                });
            }
            catch (Exception e)
            {
                _log.Failure("ALIVE admins: the SuperAdmin change could not be written to the audit log.", e);
            }

            // A throwing handler is contained here, so its exception does not escape Update after
            // the set has already changed.
            try { Changed?.Invoke(); }
            catch (Exception e)
            {
                _log.Failure("ALIVE admins: the players already connected could not be told about the SuperAdmin change.", e);
            }
        }

        /// <summary>
        /// For example, ids 1 and 2 with "added" give "added 1, 2; ", and an empty list gives
        /// nothing, so either half may be absent.
        /// </summary>
        private static string Describe(IReadOnlyCollection<string> ids, string verb)
            => ids.Count == 0 ? string.Empty : $"{verb} {string.Join(", ", ids)}; ";

        private static string Json(IEnumerable<string> ids)
        {
            var s = new Newtonsoft.Json.Linq.JArray(ids.OrderBy(x => x, StringComparer.Ordinal)).ToString(Newtonsoft.Json.Formatting.None);
            // Capped at 4096 characters: a longer list keeps its first 4095 characters followed by
            // a closing bracket.
            return s.Length <= 4096 ? s : s.Substring(0, 4095) + "]";
        }

        /// <summary>
        /// Keeps 40 characters plus "..." so one long line of garbage cannot swamp the log.
        /// </summary>
        private static string Clip(string s) => s.Length <= 40 ? s : s.Substring(0, 40) + "...";
    }

    /// <summary>
    /// Whether a request may proceed, and how it will appear in the log.
    ///
    /// Carrying the tier with the decision keeps the authorization log and the audit
    /// log saying the same thing about a request — a separate lookup could drift, and
    /// the two logs would disagree.
    /// </summary>
    public sealed class AuthDecision
    {
        internal AuthDecision(bool granted, AuditTier tier, string permission)
        {
            Granted = granted;
            Tier = tier;
            Permission = permission;
        }

        public bool Granted { get; }
        public AuditTier Tier { get; }
        public string Permission { get; }
    }

    /// <summary>
    /// The single gate every request from a game client must pass.
    ///
    /// Stateless, and the roster is consulted once per request. Do not cache a
    /// decision; a demoted client that kept one is exactly what this exists to stop.
    ///
    /// The audit record is written before the answer is returned, not after the
    /// handler has acted: an action that cannot be recorded must not happen, and an
    /// action whose record is written afterwards could be lost to the action itself.
    /// </summary>
    public sealed class Authorizer
    {
        private readonly AdminRoster _roster;
        private readonly IAliveStore _store;
        private readonly IAliveLog _log;
        private readonly IClock _clock;

        public Authorizer(AdminRoster roster, IAliveStore store, IAliveLog log, IClock clock)
        {
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <param name="platformId">The caller, normalized by the transport. May be unknown.</param>
        /// <param name="permission">The single permission the action needs.</param>
        /// <param name="action">The action name, as it will appear in the log.</param>
        /// <param name="correlationId">Ties this check to the rest of the request, when the caller has one.</param>
        public AuthDecision Check(string platformId, string permission, string action, string correlationId)
        {
            // An unregistered permission throws here instead of being audited as a denial.
            if (!Permissions.IsKnown(permission))
                throw new ArgumentException($"'{permission}' is not a registered permission.", nameof(permission));

            var allowed = _roster.IsSuperAdmin(platformId);
            // A denied request is recorded at Attempt tier under the action authz.denied, and the
            // requested action is kept as the subject.
            var tier = allowed ? AuditTier.Consequential : AuditTier.Attempt;

            try
            {
                _store.AppendAudit(new AuditEntry
                {
                    AtUtc = _clock.UtcNow,
                    Actor = platformId ?? string.Empty,
                    Tier = tier,
                    Action = allowed ? action : "authz.denied",
                    Permission = permission,
                    Granted = allowed,
                    SubjectKind = "request",
                    SubjectId = action,
                    CorrelationId = correlationId ?? string.Empty,
                });
            }
            catch (Exception e)
            {
                // Without the record, the authorization log and the audit log would
                // disagree about what happened. So the decision itself is refused.
                _log.Failure("ALIVE admins: an authorization decision could not be audited, so it is refused.", e);
                // The refusal keeps the tier computed above, even though the request is not
                // granted.
                return new AuthDecision(false, tier, permission);
            }

            return new AuthDecision(allowed, tier, permission);
        }
    }

    /// <summary>
    /// The names of the things a SuperAdmin may be allowed to do.
    ///
    /// Kept as small stable strings rather than an enum: they are the vocabulary a
    /// per-client grant list will be written in, and the audit log records them. A
    /// request names one of these, so a new request is not honoured until it has
    /// been given a permission deliberately — the fail-safe default. An unknown
    /// permission is refused rather than guessed at.
    /// </summary>
    public static class Permissions
    {
        public const string PlayerRead = "player.read";
        public const string QuestRead = "quest.read";
        public const string QuestWrite = "quest.write";
        public const string QuestRevoke = "quest.revoke";
        public const string LedgerRead = "ledger.read";
        public const string LedgerWrite = "ledger.write";
        public const string ContentRead = "content.read";
        public const string ContentWrite = "content.write";
        public const string ContentDelete = "content.delete";
        public const string LogRead = "log.read";
        public const string FlagRead = "flag.read";
        public const string GrantWrite = "grant.write";
        public const string SanctionWrite = "sanction.write";
        public const string SessionRead = "session.read";
        public const string NpcRead = "npc.read";
        public const string NpcWrite = "npc.write";

        public static bool IsKnown(string permission)
        {
            // The comparison is ordinal and case-sensitive, so Player.Read is unknown. A null
            // permission matches nothing.
            foreach (var p in All) { if (string.Equals(p, permission, StringComparison.Ordinal)) return true; }
            return false;
        }

        /// <summary>
        /// Every constant above must also appear in this list, or IsKnown rejects it and Check
        /// throws.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = new[]
        {
            PlayerRead, QuestRead, QuestWrite, QuestRevoke, LedgerRead, LedgerWrite,
            ContentRead, ContentWrite, ContentDelete, LogRead, FlagRead,
            GrantWrite, SanctionWrite, SessionRead, NpcRead, NpcWrite,
        };
    }

    /// <summary>
    /// Player ids, as the game names them on the wire and on disk.
    ///
    /// Two spellings name the same player, and every comparison here must see through
    /// it. A <c>SteamDisplay</c> connection arrives as <c>V_76561198000000000</c> —
    /// the SteamID64 with the prefix the game puts on a player's display name — so an
    /// <c>adminlist.txt</c> line written the way the host types it would not match the
    /// id the connection carried. Folding here keeps the records stable, so a player
    /// who connects another way is still the player they were.
    /// </summary>
    public static class PlatformIds
    {
        private const string SteamPrefix = "STEAM_";
        private const string SteamDisplayPrefix = "V_";

        public static string Normalize(string raw)
        {
            if (raw == null) return string.Empty;
            // Upper-cased first, so v_123 and steam_123 fold the same way, and stored ids compare
            // without regard to case.
            var id = raw.Trim().ToUpperInvariant();
            if (id.Length == 0) return string.Empty;

            // A prefix is stripped only when digits, and nothing but digits, follow it: STEAM_123
            // gives 123, while V_ABC and a bare V_ stay as they are.
            if (id.StartsWith(SteamPrefix, StringComparison.Ordinal) && IsDigits(id, SteamPrefix.Length))
                return id.Substring(SteamPrefix.Length);
            if (id.StartsWith(SteamDisplayPrefix, StringComparison.Ordinal) && IsDigits(id, SteamDisplayPrefix.Length))
                return id.Substring(SteamDisplayPrefix.Length);

            return id;
        }

        /// <summary>
        /// True when <paramref name="raw"/> has the shape of a player id: one to 64
        /// letters, digits, <c>_</c>, <c>.</c>, <c>:</c> or <c>-</c>.
        ///
        /// Other punctuation is refused outright: an id reaches paths and log files,
        /// so anything that is not a plain identifier is not an id.
        /// </summary>
        public static bool IsPlausible(string raw)
        {
            // Checked on the raw string, so surrounding spaces make an id implausible. Update
            // trims each line before calling.
            if (raw == null || raw.Length == 0 || raw.Length > 64) return false;
            foreach (var c in raw)
            {
                var ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                         || c == '_' || c == '.' || c == ':' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        private static bool IsDigits(string s, int start)
        {
            // An empty tail is not digits, so a bare prefix is never stripped down to an empty id.
            if (start >= s.Length) return false;
            for (var i = start; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }
    }
}
