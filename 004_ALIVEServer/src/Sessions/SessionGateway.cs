/*
 * Runs each connected peer's ALIVE session from connection to end, with one PeerSession per
 * transport peer id in _peers. PeerConnected creates the entry and PeerDisconnected ends it;
 * Receive passes each inbound frame through sender, channel, budget, decode, direction, session-id
 * and sequence checks before Dispatch. Dispatch moves a session from AwaitHello through
 * AwaitAttest (OnHello, OnAttest) to Ready, then answers heartbeats or sends requests to routes
 * added with Register, which apply rate limits, idempotent replay and permission checks. Tick,
 * called periodically, enforces the handshake and heartbeat deadlines and replaces a silent ready
 * session with a recovering one. Every outbound frame is numbered per session by Send or Resend.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using ALIVE.Core;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Diagnostics;
using ALIVE.Server.Authority;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Sessions;

/// <summary>Runs the ALIVE handshake (HELLO, CHALLENGE, ATTEST) for every connected peer, keeps
/// its session alive on heartbeats and routes its requests to the registered handlers.</summary>
/// <remarks>
/// A frame must arrive on the channel its ADMIN flag names, and a client cannot send a
/// server-to-client message type (TR-2). In the time before a peer is ready its message count
/// and its bytes are budgeted separately (TR-3).
/// </remarks>
public sealed partial class SessionGateway
{
    /// <summary>
    /// Cap on the _signals queue: AddSignal dequeues the oldest entries once the count passes
    /// 1,000, so RecentSignals never holds more than the newest 1,000.
    /// </summary>
    private const int MaxSignals = 1_000;

    private readonly SecurityOptions _options;
    private readonly IAttestationStore _attestation;
    private readonly IPeerTransport _transport;
    private readonly IAliveLog _log;
    private readonly IClock _clock;
    private readonly ISecureRandom _random;
    /// <summary>
    /// Called each time a session becomes ready, so every SessionReady carries the value current at
    /// that moment rather than one taken at construction.
    /// </summary>
    private readonly Func<ByteString> _manifestHash;
    /// <summary>
    /// Each guarded area wraps one kind of host callback; Ok and Failed report whether that call
    /// succeeded, so an exception thrown by a subscriber is reported under its own area and does
    /// not stop the handshake or request that triggered it.
    /// </summary>
    private readonly GuardedArea _activityArea;
    private readonly GuardedArea _startArea;
    private readonly GuardedArea _endArea;
    private readonly GuardedArea _mailArea;
    private readonly GuardedArea _noticeArea;

    /// <summary>
    /// Keyed by transport peer id. PeerConnected overwrites the entry, PeerDisconnected and Drop
    /// remove it, and LostHeartbeat puts a fresh recovering PeerSession under the same key.
    /// </summary>
    private readonly Dictionary<long, PeerSession> _peers = new();
    private readonly Queue<SecuritySignal> _signals = new();
    /// <summary>
    /// One route per message type, filled only by Register and RegisterQuiet; OnRequest refuses any
    /// type missing from it.
    /// </summary>
    private readonly Dictionary<ushort, Route> _routes = new();
    /// <summary>
    /// Zero means Tick has not run yet, so the first Tick measures an elapsed time of 0 and never
    /// counts as a stall.
    /// </summary>
    private long _lastTickMs;

    /// <summary>
    /// 24 h in milliseconds (86,400,000). Exceeding it in OnAttest only adds a soft signal; it
    /// never refuses the session.
    /// </summary>
    private const long MaxClockSkewMs = 24L * 60 * 60 * 1000;

    // How many times the server re-sends the challenge to a handshake that repeats HELLO:
    // the client did not have it.
    private const int MaxChallengeResends = 2;

    /// <summary>
    /// Shared by every peer through _globalBudget, so one busy peer can use up the whole server's
    /// allowance for the minute.
    /// </summary>
    public const int GlobalRequestsPerMinute = 4000;
    /// <summary>
    /// Ten minutes (600,000 ms); Remember sets each cached answer to expire this long after the
    /// request was answered.
    /// </summary>
    public const long IdempotencyTtlMs = 10L * 60 * 1000;
    public const int MaxCachedAnswers = 256;

    /// <summary>
    /// Created on the first Admit call rather than in the constructor, so its refill is measured
    /// from the time of the first request.
    /// </summary>
    private TokenBucket? _globalBudget;

    public SessionGateway(
        SecurityOptions options, IAttestationStore attestation, IPeerTransport transport,
        IAliveLog log, IClock clock, ISecureRandom random, Func<ByteString> manifestHash)
    {
        // Every dependency is required; any null argument throws before the guarded areas are
        // created.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _attestation = attestation ?? throw new ArgumentNullException(nameof(attestation));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _random = random ?? throw new ArgumentNullException(nameof(random));
        _manifestHash = manifestHash ?? throw new ArgumentNullException(nameof(manifestHash));
        // The guard timestamps its reports with UnixNow, the same clock the activity entries and
        // signals use.
        var guard = new ErrorGuard(_log, UnixNow);
        _activityArea = guard.Area("sessions: the activity log");
        _startArea = guard.Area("sessions: starting a player's services");
        _endArea = guard.Area("sessions: ending a player's services");
        _mailArea = guard.Area("sessions: the mail count");
        _noticeArea = guard.Area("sessions: the notice on joining");
    }

    /// <summary>Receives every activity entry the gateway records.</summary>
    public Action<ActivityEntry>? Activity { get; set; }

    /// <summary>Called with the platform identity and player name when the first ALIVE session
    /// of an identity becomes ready.</summary>
    public Action<string, string>? SessionStarted { get; set; }

    /// <summary>Called when the last ALIVE session of an identity ends.</summary>
    public Action<string>? SessionEnded { get; set; }

    /// <summary>Called when an identity that already has an ALIVE session gets another one.</summary>
    public Action<string>? SessionAdded { get; set; }

    /// <summary>How much mail the player has waiting. Carried on the session-ready message and on
    /// every heartbeat answer, so the game asks no extra question.</summary>
    public Func<string, int>? MailCountOf { get; set; }

    /// <summary>Feature bits sent to every client beside the SuperAdmin bit.</summary>
    public Func<uint>? MoreFeatures { get; set; }

    /// <summary>What to say to a player the moment their session is ready, or null for nothing.
    /// The client shows it as a notice.</summary>
    public Func<string, Notice?>? ReadyNotice { get; set; }

    /// <summary>
    /// A null callback means nobody is a SuperAdmin: callers read it with ?? false or != true.
    /// </summary>
    public Func<string, bool>? SuperAdminCheck { get; set; }

    /// <summary>Decides whether a peer may run a route: platform identity, permission, action and
    /// correlation id.</summary>
    public Func<string, string, string, string, bool>? Authorize { get; set; }

    /// <summary>
    /// Read only through NameOf, which turns a null result or an exception into an empty string.
    /// </summary>
    public Func<long, string>? PlayerNameOf { get; set; }

    /// <summary>Whether a platform identity holds a permission; lets a quiet route pass without
    /// the journalled check.</summary>
    public Func<string, string, bool>? Holds { get; set; }

    /// <summary>Whether the peer has loaded into the world. Until it has, the HELLO timeout is
    /// extended by the loading allowance.</summary>
    public Func<long, bool>? InWorld { get; set; }

    /// <summary>
    /// Counts every entry in _peers, including sessions still in the handshake, denied or closed.
    /// </summary>
    public int PeerCount => _peers.Count;

    /// <summary>
    /// Copies the queue, so the list a caller holds does not change as later signals arrive.
    /// </summary>
    public IReadOnlyList<SecuritySignal> RecentSignals => _signals.ToList();

    /// <summary>Tells every ready session whose SuperAdmin standing has changed, and returns how
    /// many were told.</summary>
    public int SuperAdminsChanged()
    {
        // Only ready sessions are considered, and they are copied to a list before the loop sends
        // and emits anything.
        int told = 0;
        foreach (var session in _peers.Values.Where(p => p.State == SessionState.Ready).ToList())
        {
            bool superAdmin = SuperAdminCheck?.Invoke(session.PlatformId) ?? false;
            // ToldSuperAdmin is set when the session becomes ready, so a session is told only when
            // the check's answer has flipped since then; calling this twice in a row tells nobody
            // the second time.
            if (superAdmin == session.ToldSuperAdmin)
            {
                continue;
            }
            session.ToldSuperAdmin = superAdmin;
            // SessionFlags carries the full feature word, so the client gets the other feature
            // bits again along with the SuperAdmin bit.
            Send(session, new SessionFlags { FeatureFlags = FeaturesFor(superAdmin) }, session.SessionId);
            told++;
            _log.Info("ALIVE session: " + session.PlatformId
                + (superAdmin ? " is now a SuperAdmin" : " is no longer a SuperAdmin")
                + " (adminlist.txt); told its game.");
            Emit(session, ActivityCategory.Session,
                superAdmin ? "session.super_admin" : "session.super_admin_ended",
                session.Role == ClientRole.AliveAdmin ? "admin_client" : "player_client",
                "adminlist.txt");
        }
        return told;
    }

    /// <summary>
    /// Bit 0 is the SuperAdmin bit and the callback's bits are ORed in: for a SuperAdmin with
    /// MoreFeatures returning 4 the word is 5; for a non-admin with no callback it is 0.
    /// </summary>
    private uint FeaturesFor(bool superAdmin) => (superAdmin ? 1u : 0u) | (MoreFeatures?.Invoke() ?? 0u);

    private ushort MailCountFor(string platformId)
    {
        try
        {
            // Clamped to the ushort range: a negative count such as -3 becomes 0, 70,000 becomes
            // 65,535, and a missing callback gives 0.
            var count = (ushort)Math.Min(ushort.MaxValue, Math.Max(0, MailCountOf?.Invoke(platformId) ?? 0));
            _mailArea.Ok();
            return count;
        }
        catch (Exception ex)
        {
            _mailArea.Failed(ex);
            // A throwing mail callback reports 0 waiting rather than failing the heartbeat or the
            // session-ready message.
            return 0;
        }
    }

    private Notice? ReadyNoticeFor(string platformId)
    {
        try
        {
            var notice = ReadyNotice?.Invoke(platformId);
            _noticeArea.Ok();
            return notice;
        }
        catch (Exception ex)
        {
            _noticeArea.Failed(ex);
            // A throwing notice callback means no notice; the session still becomes ready.
            return null;
        }
    }

    private void Emit(PeerSession? s, ActivityCategory category, string eventName, string subject = "",
        string detail = "", int outcome = 0, string correlation = "", int severity = 0)
    {
        // The delegate is copied to a local so the null check and the call use the same
        // subscriber; with none, nothing is built.
        var activity = Activity;
        if (activity == null)
        {
            return;
        }
        try
        {
            activity(new ActivityEntry
            {
                AtUnixMs = UnixNow(),
                PlatformId = s?.PlatformId ?? string.Empty,
                Category = category,
                Event = eventName,
                SubjectId = subject,
                Detail = detail,
                Outcome = outcome,
                Correlation = correlation,
                Severity = severity,
            });
            _activityArea.Ok();
        }
        catch (Exception ex)
        {
            // A throwing subscriber is reported to the activity area and swallowed, so recording
            // activity never interrupts session handling.
            _activityArea.Failed(ex);
        }
    }

    /// <summary>
    /// Finds another entry for the same platform identity (ordinal match) that is ready and not yet
    /// ended, skipping s itself by reference. Started and Ended use it so the host's start and end
    /// callbacks fire only for an identity's first and last session.
    /// </summary>
    private PeerSession? OtherSessionOf(PeerSession s)
    {
        foreach (var other in _peers.Values)
        {
            if (!ReferenceEquals(other, s) && other.State == SessionState.Ready && !other.Ended
                && string.Equals(other.PlatformId, s.PlatformId, StringComparison.Ordinal))
            {
                return other;
            }
        }
        return null;
    }

    private void Started(PeerSession s)
    {
        // Runs after s has been set to Ready, but s is skipped by reference, so a lone session
        // still finds no other and raises SessionStarted.
        var other = OtherSessionOf(s);
        try
        {
            if (other == null)
            {
                SessionStarted?.Invoke(s.PlatformId, NameOf(s.PeerId));
            }
            else
            {
                _log.Info("ALIVE session: " + s.PlatformId + " already has an ALIVE session (peer " + other.PeerId
                    + "); their services are on and are not started again.");
                SessionAdded?.Invoke(s.PlatformId);
            }
            _startArea.Ok();
        }
        catch (Exception ex)
        {
            _startArea.Failed(ex);
        }
    }

    /// <summary>
    /// Fires the end notifications at most once per session, and only for one that reached Ready.
    /// </summary>
    private void Ended(PeerSession s, string eventName, string why)
    {
        // ReadyAtUnixMs stays 0 until OnAttest makes the session ready, so a peer that leaves
        // mid-handshake raises no end event; the Ended flag stops a second call from repeating it.
        if (s.ReadyAtUnixMs == 0 || s.Ended)
        {
            return;
        }
        s.Ended = true;
        Emit(s, ActivityCategory.Session, eventName, "", why);
        // When another ready session of the identity remains, the end is recorded in the activity
        // log but SessionEnded is not raised, so the identity's services stay on.
        var other = OtherSessionOf(s);
        if (other != null)
        {
            _log.Info("ALIVE session: " + s.PlatformId + " still has another ALIVE session (peer " + other.PeerId
                + "); their services stay on.");
            return;
        }
        try
        {
            SessionEnded?.Invoke(s.PlatformId);
            _endArea.Ok();
        }
        catch (Exception ex)
        {
            _endArea.Failed(ex);
        }
    }

    /// <summary>
    /// Null for a peer id with no entry, including one refused in PeerConnected for a blank
    /// identity.
    /// </summary>
    public string? PlatformIdOf(long peerId) =>
        _peers.TryGetValue(peerId, out var session) ? session.PlatformId : null;

    public SessionState? StateOf(long peerId) =>
        _peers.TryGetValue(peerId, out var session) ? session.State : (SessionState?)null;

    /// <summary>
    /// Must run before Receive will act on a peer: Receive silently drops frames from peer ids with
    /// no entry.
    /// </summary>
    public void PeerConnected(long peerId, string platformId, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(platformId))
        {
            _log.Warning("ALIVE session: peer " + peerId
                + " has no platform identity, so ALIVE cannot serve it. Its messages will be ignored.");
            // Removes any entry left under this peer id, so the peer is ignored afterwards rather
            // than served under an earlier identity.
            _peers.Remove(peerId);
            return;
        }
        // Replaces any existing entry with a fresh session in AwaitHello, counting its HELLO
        // timeout from nowMs.
        _peers[peerId] = new PeerSession(peerId, platformId, nowMs);
    }

    public void PeerDisconnected(long peerId)
    {
        if (!_peers.TryGetValue(peerId, out var session))
        {
            return;
        }
        // Ended runs before removal; it raises SessionEnded only if this was the identity's last
        // ready session.
        Ended(session, "session.disconnected", "left the game");
        _peers.Remove(peerId);
    }

    /// <summary>
    /// Entry point for inbound frames; nowMs is the caller's monotonic clock, which every deadline
    /// in PeerSession is compared against.
    /// </summary>
    public void Receive(InboundRpc rpc, long nowMs)
    {
        if (rpc == null)
        {
            return;
        }
        try
        {
            // Any exception while handling the frame is logged and the frame dropped, so it never
            // reaches the transport's receive loop.
            ReceiveCore(rpc, nowMs);
        }
        catch (Exception ex)
        {
            _log.Failure("ALIVE session: an internal error dropped a message from peer " + rpc.SocketPeerId + ".", ex);
        }
    }

    /// <summary>
    /// Without an InWorld callback the HELLO limit counts from connection. With one, a peer still
    /// loading gets LoadingAllowanceMs + HelloTimeoutMs from connection, and once first seen loaded
    /// the limit restarts from that moment. Example with allowance 60,000 and timeout 30,000: not
    /// loaded at 80,000 ms after connecting is not overdue (limit 90,000); seen loaded at 85,000
    /// makes it overdue after 115,000.
    /// </summary>
    private bool HelloOverdue(PeerSession s, long nowMs)
    {
        var inWorld = InWorld;
        if (inWorld == null)
        {
            return nowMs - s.ConnectedMs > _options.HelloTimeoutMs;
        }
        if (!s.InWorldMs.HasValue)
        {
            bool loaded;
            try
            {
                loaded = inWorld(s.PeerId);
            }
            catch (Exception ex)
            {
                _log.Failure("ALIVE session: could not tell whether peer " + s.PeerId
                    + " is in the world; counting from now.", ex);
                // A failing check counts the peer as loaded now, so the HELLO timeout starts
                // rather than the loading allowance running on.
                loaded = true;
            }
            if (!loaded)
            {
                return nowMs - s.ConnectedMs > _options.LoadingAllowanceMs + _options.HelloTimeoutMs;
            }
            // Pinned once, so later calls do not ask InWorld again and the timeout keeps counting
            // from the first time the peer was seen loaded.
            s.InWorldMs = nowMs;
        }
        return nowMs - s.InWorldMs.Value > _options.HelloTimeoutMs;
    }

    public void Tick(long nowMs)
    {
        // Measures the gap since the previous Tick to detect a stalled server loop.
        long elapsed = _lastTickMs == 0 ? 0 : nowMs - _lastTickMs;
        _lastTickMs = nowMs;
        // A gap longer than StallAfterMs moves every session's clocks forward by the whole gap.
        // Example: StallAfterMs 5,000 and ticks at 10,000 then 40,000 give elapsed 30,000, so each
        // LastSeenMs, deadline and start time gains 30,000 and no peer times out because the
        // server paused. StallAfterMs 0 turns this off. DisconnectAtMs is not moved.
        if (_options.StallAfterMs > 0 && elapsed > _options.StallAfterMs)
        {
            foreach (var session in _peers.Values)
            {
                session.LastSeenMs += elapsed;
                session.AttestDeadlineMs += elapsed;
                session.ConnectedMs += elapsed;
                session.RecoverUntilMs += elapsed;
                if (session.InWorldMs.HasValue)
                {
                    session.InWorldMs = session.InWorldMs.Value + elapsed;
                }
            }
            _log.Warning("ALIVE session: the server did not tick for " + elapsed / 1000
                + " s; every player's waits were given that time back.");
        }

        // Iterates a copy because Drop removes entries and LostHeartbeat replaces them during the
        // loop.
        foreach (var session in _peers.Values.ToList())
        {
            // Partially received chunked messages are expired for every session, whatever its
            // state.
            session.Receiver.Chunks.Expire(nowMs);
            switch (session.State)
            {
                case SessionState.AwaitHello:
                    // A recovering session is bounded by its recovery window, not by HelloOverdue.
                    if (session.Recovering && nowMs > session.RecoverUntilMs)
                    {
                        GiveUp(session, nowMs);
                    }
                    else if (!session.Recovering && HelloOverdue(session, nowMs))
                    {
                        // With RequireAliveClient the peer is disconnected at once; otherwise the
                        // session is only marked Closed and the peer plays on, with ReceiveCore
                        // ignoring its later frames.
                        if (_options.RequireAliveClient)
                        {
                            _log.Info("ALIVE session: " + session.PlatformId + " sent no ALIVE handshake within "
                                + _options.HelloTimeoutMs / 1000 + " s"
                                + (session.InWorldMs.HasValue ? " of loading into the world" : string.Empty)
                                + ", so it has no ALIVE client mod. This server requires one; disconnecting.");
                            Emit(session, ActivityCategory.Session, "session.no_client", "", "",
                                (int)ErrorCode.ClientRequired, "", 1);
                            Drop(session);
                        }
                        else
                        {
                            session.State = SessionState.Closed;
                        }
                    }
                    break;
                case SessionState.AwaitAttest:
                    // AttestDeadlineMs is set when the challenge is sent and moved forward each
                    // time OnRepeatedHello sends it again.
                    if (nowMs > session.AttestDeadlineMs)
                    {
                        Deny(session, nowMs, ErrorCode.AttestTimeout, SignalStrength.Soft, "attest_timeout",
                            "no ATTEST within " + _options.AttestTimeoutMs + " ms of the challenge",
                            "Your client did not finish the handshake in time. Try joining again.",
                            Array.Empty<string>(), true);
                    }
                    break;
                case SessionState.Denied:
                    // A denied session stays in _peers until its disconnect time, then is removed
                    // and disconnected.
                    if (nowMs >= session.DisconnectAtMs)
                    {
                        Drop(session);
                    }
                    break;
                case SessionState.Ready:
                    // LastSeenMs is refreshed by every frame that passes ReceiveCore's checks, not
                    // only by heartbeats.
                    if (nowMs - session.LastSeenMs > _options.HeartbeatGraceMs)
                    {
                        LostHeartbeat(session, nowMs);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Handles a ready session that went silent: either the session is given up on, or it is
    /// replaced by a recovering session that waits for the client to run the handshake again.
    /// </summary>
    private void LostHeartbeat(PeerSession s, long nowMs)
    {
        long graceSeconds = _options.HeartbeatGraceMs / 1000;
        string why = "no heartbeat for " + graceSeconds + " s";
        // The recovery count restarts at 1 when the session had been ready longer than
        // RecoveryForgetMs. Example with MaxRecoveries 3: a session that recovered 3 times and was
        // ready 10 s with a forget time of 600 s reaches 4 and is given up; one ready for 700 s
        // starts again at 1.
        int recoveries = nowMs - s.ReadyAtMs > _options.RecoveryForgetMs ? 1 : s.Recoveries + 1;
        if (recoveries > _options.MaxRecoveries)
        {
            _log.Info("ALIVE session: " + s.PlatformId + " (peer " + s.PeerId + "): " + why + ", after "
                + _options.MaxRecoveries + " new session(s) on this connection already. Its ALIVE session is closed, and no new one is waited for.");
            // With RequireAliveClient the peer is denied by GiveUp instead, so the goodbye text
            // about reconnecting is sent only when the player may play on without ALIVE.
            if (!_options.RequireAliveClient)
            {
                SendGoodbye(s, graceSeconds);
            }
            Ended(s, "session.closed", why);
            GiveUp(s, nowMs);
            return;
        }

        // The goodbye and the end event go out under the old session before it is replaced in the
        // map.
        SendGoodbye(s, graceSeconds);
        Ended(s, "session.closed", why);
        // The replacement carries the channel flags, so a client that later sends on the other
        // channel is still caught as a dual client, and LoggedRejects, so the per-peer log cap
        // holds across recoveries. InWorldMs is set because the peer is already in the world.
        _peers[s.PeerId] = new PeerSession(s.PeerId, s.PlatformId, nowMs)
        {
            Recoveries = recoveries,
            Recovering = true,
            RecoverUntilMs = nowMs + _options.RecoverWindowMs,
            InWorldMs = nowMs,
            SawPlayerChannel = s.SawPlayerChannel,
            SawAdminChannel = s.SawAdminChannel,
            LoggedRejects = s.LoggedRejects,
        };
        _log.Info("ALIVE session: " + s.PlatformId + " (peer " + s.PeerId + "): " + why
            + ". Its ALIVE session is closed; waiting " + _options.RecoverWindowMs / 1000
            + " s for the player's game to start a new one (" + recoveries + " of " + _options.MaxRecoveries + ").");
    }

    /// <summary>
    /// Sent under the current session id; the detail text is clipped to 128 bytes.
    /// </summary>
    private void SendGoodbye(PeerSession s, long graceSeconds)
    {
        Send(s, new Goodbye
        {
            Reason = 2,
            Detail = Clip("The server heard nothing from your game for " + graceSeconds
                + " s. Your game connects to ALIVE again by itself.", 128),
        }, s.SessionId);
    }

    private void GiveUp(PeerSession s, long nowMs)
    {
        // With RequireAliveClient a peer that lost its session is denied and later disconnected by
        // Tick; otherwise the session is only closed and the connection kept.
        if (_options.RequireAliveClient)
        {
            Deny(s, nowMs, ErrorCode.SessionLost, SignalStrength.Soft, "lost_contact",
                "no new handshake within " + _options.RecoverWindowMs / 1000 + " s of a lost heartbeat",
                "The server lost contact with ALIVE in your game, and it did not come back. Join the server again.",
                Array.Empty<string>(), true);
            return;
        }
        s.State = SessionState.Closed;
        _log.Info("ALIVE session: " + s.PlatformId
            + " has no ALIVE session any more; they play on without ALIVE until they join again.");
    }

    private void ReceiveCore(InboundRpc rpc, long nowMs)
    {
        // A frame whose routed header names another sender is a hard signal against whatever
        // session owns the socket; onSocket may be null, in which case the signal is logged for an
        // unknown peer.
        if (rpc.ClaimedSenderId != rpc.SocketPeerId)
        {
            _peers.TryGetValue(rpc.SocketPeerId, out var onSocket);
            AddSignal(onSocket, rpc.SocketPeerId, SignalStrength.Hard, ErrorCode.SenderMismatch,
                "routed header claims sender " + rpc.ClaimedSenderId + " but the message arrived on peer "
                + rpc.SocketPeerId + "'s socket");
            return;
        }
        // Peers never registered by PeerConnected, or already removed, are ignored without a
        // signal.
        if (!_peers.TryGetValue(rpc.SocketPeerId, out var session))
        {
            return;
        }
        if (!rpc.TargetsServer)
        {
            AddSignal(session, session.PeerId, SignalStrength.Hard, ErrorCode.WrongDirection,
                "ALIVE message addressed to another peer (TR-2)");
            return;
        }
        // Denied and closed sessions ignore everything, Goodbye included.
        if (session.State == SessionState.Denied || session.State == SessionState.Closed)
        {
            return;
        }

        // The channel decides whether the frame is an admin frame; the header's ADMIN flag is
        // checked against this value after decoding.
        bool adminChannel;
        if (string.Equals(rpc.Channel, "ALIVE.c2s.player", StringComparison.Ordinal))
        {
            session.SawPlayerChannel = true;
            adminChannel = false;
        }
        else if (string.Equals(rpc.Channel, "ALIVE.c2s.admin", StringComparison.Ordinal))
        {
            session.SawAdminChannel = true;
            adminChannel = true;
        }
        else
        {
            AddSignal(session, session.PeerId, SignalStrength.Hard, ErrorCode.WrongDirection,
                "message on a channel clients do not send on");
            return;
        }
        // SawPlayerChannel and SawAdminChannel are never cleared, so a peer that has ever used
        // both channels is denied, even across a heartbeat recovery.
        if (session.SawPlayerChannel && session.SawAdminChannel)
        {
            DenyDualClient(session, nowMs, "one peer sent on both the player and the admin channel");
            return;
        }

        // Before Ready, every frame counts against the budget, including chunks of a message not
        // yet complete. A recovering session gets extra room: with 20 messages and 10 extra, the
        // 31st frame drops the peer. The byte sum is computed as long so adding the extra bytes
        // cannot overflow an int.
        if (session.State != SessionState.Ready)
        {
            session.PreAuthMessages++;
            session.PreAuthBytes += rpc.Payload.Length;
            int messageBudget = _options.PreAuthMessageBudget + (session.Recovering ? _options.RecoverExtraMessages : 0);
            long byteBudget = (long)_options.PreAuthByteBudget + (session.Recovering ? _options.RecoverExtraBytes : 0);
            if (session.PreAuthMessages > messageBudget || session.PreAuthBytes > byteBudget)
            {
                AddSignal(session, session.PeerId, SignalStrength.Soft, ErrorCode.RateLimited,
                    "pre-session budget exceeded (" + session.PreAuthMessages + " messages, "
                    + session.PreAuthBytes + " bytes); peer dropped (TR-3)");
                Drop(session);
                return;
            }
        }

        DecodeResult decoded = session.Receiver.Receive(rpc.Payload, nowMs);
        // Neither outcome yields a complete frame to act on, so nothing more is done yet.
        if (decoded.Outcome == DecodeOutcome.Ignored || decoded.Outcome == DecodeOutcome.Partial)
        {
            return;
        }
        if (decoded.Outcome == DecodeOutcome.Rejected)
        {
            // The header could not be trusted, so the rejection replies to sequence 0.
            Reject(session, 0, decoded.Error, decoded.HardSignal ? SignalStrength.Hard : SignalStrength.Soft,
                decoded.Detail);
            return;
        }

        FrameHeader header = decoded.Header;
        if (header.Admin != adminChannel)
        {
            AddSignal(session, session.PeerId, SignalStrength.Hard, ErrorCode.BadFrame,
                "the ADMIN flag does not match the channel the frame arrived on");
            return;
        }
        var direction = MessageTypes.DirectionOf(header.MsgType);
        if (direction == MessageDirection.Unknown)
        {
            Reject(session, header.Seq, ErrorCode.UnknownMessageType, SignalStrength.Soft,
                "unknown message type 0x" + header.MsgType.ToString("X4", CultureInfo.InvariantCulture));
            return;
        }
        if (direction == MessageDirection.ServerToClient)
        {
            Reject(session, header.Seq, ErrorCode.WrongDirection, SignalStrength.Hard,
                "a client sent a server-to-client message type");
            return;
        }
        // HELLO must carry session id 0 because no id exists before the challenge; every other
        // type must carry the id assigned in OnHello.
        ulong expectedSession = header.MsgType == MessageTypes.Hello ? 0UL : session.SessionId;
        if (header.SessionId != expectedSession)
        {
            // While a session is recovering the mismatch is still recorded as a signal but not
            // written to the log.
            Reject(session, header.Seq, ErrorCode.SessionMismatch, SignalStrength.Soft,
                "session id does not match this peer's session", !session.Recovering);
            return;
        }
        // The inbound sequence window refuses replayed or stale numbers; the signal is recorded
        // without a log line.
        if (!session.Inbound.Accept(header.Seq))
        {
            AddSignal(session, session.PeerId, SignalStrength.Soft, ErrorCode.None,
                "replayed or stale sequence number " + header.Seq, false);
            return;
        }
        // Only a frame that passed every check counts as proof the client is alive for the
        // heartbeat timeout.
        session.LastSeenMs = nowMs;
        Dispatch(session, header, decoded.Payload, adminChannel, nowMs);
    }

    /// <summary>
    /// Chooses the handler by session state and message type; only Goodbye is handled the same way
    /// in every state that reaches here.
    /// </summary>
    private void Dispatch(PeerSession s, FrameHeader header, ByteString payload, bool adminChannel, long nowMs)
    {
        ushort type = header.MsgType;
        if (type == MessageTypes.Goodbye)
        {
            // A well-formed Goodbye closes the session but keeps the peer connected; a malformed
            // one is a hard rejection.
            if (WireMessage.TryParse<Goodbye>(payload, Goodbye.Read, out _, out var error, out var detail))
            {
                Close(s, "the client said goodbye");
                return;
            }
            Reject(s, header.Seq, error, SignalStrength.Hard, detail);
            return;
        }

        switch (s.State)
        {
            case SessionState.AwaitHello:
                if (type == MessageTypes.Hello)
                {
                    OnHello(s, payload, adminChannel, nowMs);
                    return;
                }
                // Any other type before HELLO gets a SessionNotReady error.
                NotReady(s, header);
                return;
            case SessionState.AwaitAttest:
                if (type == MessageTypes.Attest)
                {
                    OnAttest(s, payload, nowMs);
                    return;
                }
                if (type == MessageTypes.Hello)
                {
                    // A second HELLO while the challenge is outstanding is taken as a lost
                    // challenge and may resend it instead of starting over.
                    OnRepeatedHello(s, adminChannel, nowMs);
                    return;
                }
                NotReady(s, header);
                return;
            case SessionState.Ready:
                if (type == MessageTypes.Heartbeat)
                {
                    OnHeartbeat(s, header, payload);
                    return;
                }
                // Handshake messages on a ready session change nothing; they only add a soft
                // signal.
                if (type == MessageTypes.Hello || type == MessageTypes.Attest)
                {
                    AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.None,
                        "handshake message after the session was ready; ignored");
                    return;
                }
                // Every remaining client-to-server type on a ready session is treated as a request
                // for the route table.
                OnRequest(s, header, payload, adminChannel, nowMs);
                return;
            default:
                return;
        }
    }

    private void OnHeartbeat(PeerSession s, FrameHeader header, ByteString payload)
    {
        // The heartbeat's fields are not used; it only has to parse, and LastSeenMs was already
        // refreshed in ReceiveCore.
        if (!WireMessage.TryParse<Heartbeat>(payload, Heartbeat.Read, out _, out var error, out var detail))
        {
            Reject(s, header.Seq, error, SignalStrength.Hard, detail);
            return;
        }
        // Each answer carries the server time, the session state byte and the current mail count,
        // so the client learns of new mail without asking.
        Send(s, new HeartbeatAck
        {
            ServerUnixMs = (ulong)UnixNow(),
            SessionState = (byte)s.State,
            MailCount = MailCountFor(s.PlatformId),
        }, s.SessionId);
    }

    private void NotReady(PeerSession s, FrameHeader header)
    {
        AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.SessionNotReady,
            "message 0x" + header.MsgType.ToString("X4", CultureInfo.InvariantCulture) + " before the session was ready");
        // Unlike Reject, this always sends the error reply, even though the session is not ready.
        SendError(s, header.Seq, ErrorCode.SessionNotReady);
    }

    private void Reject(PeerSession s, uint inReplyTo, ErrorCode code, SignalStrength strength, string detail,
        bool logIt = true)
    {
        AddSignal(s, s.PeerId, strength, code, detail, logIt);
        // Error replies go only to ready sessions; before that, a rejection is recorded as a
        // signal and nothing is sent back.
        if (s.State == SessionState.Ready)
        {
            SendError(s, inReplyTo, code);
        }
    }

    /// <summary>
    /// Each error gets a fresh GUID as its correlation id when none is supplied.
    /// </summary>
    private void SendError(PeerSession s, uint inReplyTo, ErrorCode code) =>
        SendError(s, inReplyTo, code, Guid.NewGuid().ToString("D"), 0);

    private void SendError(PeerSession s, uint inReplyTo, ErrorCode code, string correlationId, uint retryAfterMs,
        string detail = "")
    {
        Send(s, new ErrorReply
        {
            InReplyToSeq = inReplyTo,
            Code = (ushort)code,
            MessageKey = "alive.error." + ((int)code).ToString(),
            Detail = WireText.Clip(detail, 512),
            RetryAfterMs = retryAfterMs,
            CorrelationId = correlationId,
        }, s.SessionId);
    }

    private void Close(PeerSession s, string why)
    {
        // The entry stays in _peers as Closed and the transport connection stays open; ReceiveCore
        // then ignores its frames.
        s.State = SessionState.Closed;
        _log.Info("ALIVE session: " + s.PlatformId + " closed: " + why + ".");
        Ended(s, "session.closed", why);
    }

    private void Drop(PeerSession s)
    {
        // Removes the session and disconnects without raising the end notifications; Tick and
        // ReceiveCore use it for peers that are dropped outright.
        _peers.Remove(s.PeerId);
        _transport.Disconnect(s.PeerId);
    }

    private void Send(PeerSession s, IWireMessage message, ulong headerSessionId)
    {
        // Outbound traffic is written to the debug log only when debugging is on for this message
        // type.
        DebugArea area = DebugText.Traffic(DebugLog.Server, message.MessageType);
        if (area != DebugArea.None)
        {
            DebugLog.Server.Write(area, "→ " + MessageTypes.NameOf(message.MessageType) + " to " + Who(s) + " "
                + DebugText.Of(message));
        }
        // Every message, however many frames it splits into, takes the next outbound sequence
        // number and acknowledges the highest inbound sequence accepted so far.
        s.OutboundSeq++;
        var header = new FrameHeader
        {
            MsgType = message.MessageType,
            Seq = s.OutboundSeq,
            AckSeq = s.Inbound.Highest,
            SessionId = headerSessionId,
        };
        // Each message gets its own chunk id so the client can put its frames back together; the
        // counter wraps around on overflow instead of throwing.
        uint chunkId = unchecked(s.NextChunkId++);
        foreach (byte[] frame in FrameCodec.Encode(header, WireMessage.ToPayload(message), FrameLimits.ServerToClient, chunkId))
        {
            _transport.Send(s.PeerId, frame);
        }
    }

    private void AddSignal(PeerSession? s, long peerId, SignalStrength strength, ErrorCode code, string detail,
        bool logIt = true)
    {
        // Every signal is queued, whether or not it is logged, and the queue is trimmed to
        // MaxSignals.
        _signals.Enqueue(new SecuritySignal(UnixNow(), peerId, s?.PlatformId ?? string.Empty, strength, code, detail));
        while (_signals.Count > MaxSignals)
        {
            _signals.Dequeue();
        }
        if (!logIt)
        {
            return;
        }

        string who = s == null ? "unknown peer " + peerId : s.PlatformId + " (peer " + peerId + ")";
        string line = "ALIVE security: " + (strength == SignalStrength.Hard ? "HARD" : "soft") + " signal from "
            + who + ": " + detail + ".";
        if (s == null)
        {
            _log.Warning(line);
            return;
        }
        // Only logged signals count toward the per-peer cap. With a cap of 20, signals 1 to 20 are
        // written to the log, the 21st writes a single "no longer logged" line, and later ones are
        // only queued. Hard signals reach the activity log only while under the cap.
        s.LoggedRejects++;
        if (s.LoggedRejects <= _options.MaxLoggedRejectsPerPeer)
        {
            _log.Warning(line);
            if (strength == SignalStrength.Hard)
            {
                Emit(s, ActivityCategory.Security, "signal.hard", "", detail, (int)code, "", 2);
            }
        }
        else if (s.LoggedRejects == _options.MaxLoggedRejectsPerPeer + 1)
        {
            _log.Warning("ALIVE security: further signals from " + who + " are counted but not logged.");
        }
    }

    /// <summary>
    /// The clock's UtcNow is treated as UTC whatever its Kind, so local or unspecified values are
    /// not shifted by a time zone.
    /// </summary>
    private long UnixNow() =>
        new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// Checks HELLO in a fixed order and denies on the first failure: parse, protocol, role, role
    /// against channel, both plugins, old copy beside new, field formats, same release, then plugin
    /// policy. Only a HELLO that passes everything gets a session id and a challenge.
    /// </summary>
    private void OnHello(PeerSession s, ByteString payload, bool adminChannel, long nowMs)
    {
        if (!WireMessage.TryParse<Hello>(payload, Hello.Read, out var hello, out var error, out var detail))
        {
            Deny(s, nowMs, error, SignalStrength.Hard, "malformed", "unreadable HELLO: " + detail,
                "The server could not read your client's handshake. Reinstall the ALIVE client mod.",
                Array.Empty<string>(), false);
            return;
        }
        // Stored before validation, so DenyDualClient and later messages can name the plugins this
        // HELLO reported.
        s.Hello = hello;

        // Protocol 1 is the only one accepted, and the challenge repeats it.
        if (hello.ProtoVersion != 1)
        {
            Deny(s, nowMs, ErrorCode.ProtocolMismatch, SignalStrength.Soft, "proto",
                "client protocol " + hello.ProtoVersion + ", server protocol 1",
                "Your ALIVE client mod does not match this server. Install ALIVE " + AliveCoreVersion.Value + ".",
                new[] { AliveCoreVersion.Value, SafeVersion(hello.ModVersion) }, false);
            return;
        }
        if (!ClientRoles.TryParse(hello.Role, out var role))
        {
            Deny(s, nowMs, ErrorCode.FieldInvalid, SignalStrength.Hard, "field_invalid",
                "unknown client role byte " + hello.Role,
                "The server could not read your client's handshake. Reinstall the ALIVE client mod.",
                Array.Empty<string>(), false);
            return;
        }
        s.Role = role;
        // An admin role must arrive on the admin channel and a player role on the player channel.
        if ((role == ClientRole.AliveAdmin) != adminChannel)
        {
            DenyDualClient(s, nowMs, "HELLO says " + role + " but arrived on the "
                + (adminChannel ? "admin" : "player") + " channel");
            return;
        }
        if (hello.Plugins.Any(p => AliveGuid.IsPlayer(p.PluginId))
            && hello.Plugins.Any(p => AliveGuid.IsAdmin(p.PluginId)))
        {
            DenyDualClient(s, nowMs, "the client reports both ALIVE client plugins");
            return;
        }

        // An old-style plugin alone is allowed here; the denial applies only when a current ALIVE
        // plugin is reported beside it.
        var oldCopy = hello.Plugins.FirstOrDefault(p => AliveGuid.IsOld(p.PluginId));
        if (oldCopy != null && hello.Plugins.Any(p => AliveGuid.IsAlive(p.PluginId) && !AliveGuid.IsOld(p.PluginId)))
        {
            string oldName = (AliveGuid.IsAdmin(oldCopy.PluginId) ? "ALIVE Admin" : "ALIVE Player")
                + " v" + SafeVersion(oldCopy.Version);
            Deny(s, nowMs, ErrorCode.DualClient, SignalStrength.Soft, "dual_client",
                "the client reports an ALIVE client from before 0.61.0 beside the new one (" + oldCopy.PluginId + ")",
                "Two copies of ALIVE are installed in your game: " + oldName
                + " is an older copy. Delete the older copy's folder from BepInEx/plugins (keep the one your mod manager installed), then join again.",
                new[] { oldName + " (" + oldCopy.PluginId + ")" }, false);
            return;
        }

        if (!FieldRules.IsVersion(hello.ModVersion) || !FieldRules.IsBuildId(hello.BuildId))
        {
            Deny(s, nowMs, ErrorCode.FieldInvalid, SignalStrength.Soft, "field_invalid",
                "HELLO mod version or build id is not in the allowed format",
                "The server could not read your client's version. Reinstall the ALIVE client mod.",
                Array.Empty<string>(), false);
            return;
        }

        // When SameReleaseOnly is set the client's mod version must equal the server's exactly,
        // using ordinal comparison.
        if (_options.SameReleaseOnly
            && !string.Equals(hello.ModVersion, AliveCoreVersion.Value, StringComparison.Ordinal))
        {
            string serverVersion = AliveCoreVersion.Value;
            string clientVersion = SafeVersion(hello.ModVersion);
            string clientName = role == ClientRole.AliveAdmin ? "ALIVE Admin" : "ALIVE Player";
            Deny(s, nowMs, ErrorCode.ReleaseMismatch, SignalStrength.Soft, "proto",
                "client " + clientName + " " + clientVersion + ", this server is " + serverVersion,
                "This server runs ALIVE " + serverVersion + ". Your game has " + clientName + " " + clientVersion
                + ". Install " + clientName + " " + serverVersion + ", then join again."
                + (hello.Plugins.Any(p => AliveGuid.IsOld(p.PluginId))
                    ? " If you have installed it, an older copy is still in BepInEx/plugins and loaded instead: delete that copy."
                    : string.Empty),
                new[] { "This server: ALIVE " + serverVersion, "Your game: " + clientName + " " + clientVersion },
                false);
            return;
        }

        // Plugins with invalid ids are dropped before policy evaluation; the count of dropped ones
        // is reported as a soft signal, and the session goes on.
        var valid = hello.Plugins.Where(p => FieldRules.IsPluginId(p.PluginId)).ToList();
        if (valid.Count != hello.Plugins.Count)
        {
            AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.FieldInvalid,
                (hello.Plugins.Count - valid.Count) + " reported plugin(s) had an invalid GUID and were ignored");
        }

        // The verdict starts at 1; a Warn finding raises it to 2 unless it is already higher, and
        // a Flag finding sets 3, so it only rises.
        s.PluginVerdict = 1;
        var refused = new List<PluginReport>();
        foreach (PluginFinding finding in _options.Plugins.Evaluate(valid))
        {
            switch (finding.Action)
            {
                case PluginAction.DenySession:
                    refused.Add(finding.Plugin);
                    break;
                case PluginAction.Warn:
                    if (s.PluginVerdict < 2)
                    {
                        s.PluginVerdict = 2;
                    }
                    // Warnings are held on the session and sent only after SessionReady, since
                    // nothing but error replies goes out before then.
                    s.PendingNotices.Add(new Notice
                    {
                        Severity = 1,
                        MessageKey = "alive.notice.plugin_warn",
                        Params = new[] { Describe(finding.Plugin) },
                    });
                    break;
                case PluginAction.Flag:
                    s.PluginVerdict = 3;
                    AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.None,
                        "plugin policy flag (" + _options.Plugins.Mode + "): " + Describe(finding.Plugin));
                    break;
            }
        }
        if (refused.Count > 0)
        {
            // At most 16 refused plugins are named, and the player's text is clipped to 512 bytes.
            string[] denied = refused.Take(16).Select(Describe).ToArray();
            Deny(s, nowMs, ErrorCode.PluginDenied, SignalStrength.Soft, "plugin_policy",
                "plugin policy denies " + string.Join(", ", denied),
                Clip("This server does not allow: " + string.Join(", ", denied)
                    + ". Remove it from BepInEx/plugins and join again.", 512),
                denied, false);
            return;
        }

        // The session id, a fresh 16-byte nonce and the assemblies to prove for this role are
        // fixed here; OnAttest checks the response against these same values.
        s.SessionId = NewSessionId();
        var nonce = new byte[16];
        _random.Fill(nonce);
        s.ServerNonce = ByteString.CopyFrom(nonce);
        s.Challenged = AttestationPlan.For(role);
        s.State = SessionState.AwaitAttest;
        s.AttestDeadlineMs = nowMs + _options.AttestTimeoutMs;
        SendChallenge(s);
    }

    /// <summary>
    /// Resends the same challenge, with the same session id and nonce, at most MaxChallengeResends
    /// times. Each resend moves the deadline forward; a third repeat, or a HELLO on the channel
    /// that does not match the role, is ignored and the deadline stays.
    /// </summary>
    private void OnRepeatedHello(PeerSession s, bool adminChannel, long nowMs)
    {
        if (s.ChallengesResent >= MaxChallengeResends || (s.Role == ClientRole.AliveAdmin) != adminChannel)
        {
            AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.None, "repeated HELLO during the handshake; ignored");
            return;
        }
        s.ChallengesResent++;
        s.AttestDeadlineMs = nowMs + _options.AttestTimeoutMs;
        _log.Info("ALIVE session: " + s.PlatformId + " (peer " + s.PeerId
            + ") sent HELLO again, so its game has not had the challenge; sent it again ("
            + s.ChallengesResent + " of " + MaxChallengeResends + ").");
        SendChallenge(s);
    }

    private void SendChallenge(PeerSession s)
    {
        // The header goes out with session id 0, matching the HELLO it answers; the new id travels
        // in the message body.
        Send(s, new Challenge
        {
            SessionId = s.SessionId,
            ServerNonce = s.ServerNonce,
            ChallengeSpec = 1,
            Assemblies = s.Challenged,
            ServerUnixMs = (ulong)UnixNow(),
            ProtoVersion = 1,
        }, 0UL);
    }

    /// <summary>
    /// Completes the handshake: checks the ATTEST, grades it against the attestation mode, marks
    /// the session ready, raises the start notification and sends SessionReady followed by any
    /// notices.
    /// </summary>
    private void OnAttest(PeerSession s, ByteString payload, long nowMs)
    {
        if (!WireMessage.TryParse<Attest>(payload, Attest.Read, out var attest, out var error, out var detail))
        {
            Deny(s, nowMs, error, SignalStrength.Hard, "malformed", "unreadable ATTEST: " + detail,
                "The server could not read your client's handshake. Reinstall the ALIVE client mod.",
                Array.Empty<string>(), false);
            return;
        }
        if (attest.SessionId != s.SessionId)
        {
            Deny(s, nowMs, ErrorCode.SessionMismatch, SignalStrength.Hard, "malformed", "ATTEST names a different session",
                "The handshake went out of step. Try joining again.", Array.Empty<string>(), true);
            return;
        }

        // AwaitAttest is reached only through OnHello after Hello and Role are both set, so
        // neither is null here.
        Hello hello = s.Hello!;
        ClientRole role = s.Role!.Value;
        string verdict = "not checked";
        // AttestVerdict stays 1 when attestation is off; it becomes 2 when verified, 3 for an
        // unknown build and 4 for an audit-only failure.
        s.AttestVerdict = 1;
        if (_options.Attestation != AttestationMode.Off)
        {
            string? failure = Verify(s, attest, hello.ModVersion, role, out bool unknownBuild);
            if (failure != null)
            {
                // A failure denies the session only in Enforce mode; in Audit it becomes a hard
                // signal and the session still becomes ready.
                if (_options.Attestation == AttestationMode.Enforce)
                {
                    Deny(s, nowMs, ErrorCode.AttestationFailed, SignalStrength.Hard, "attestation", failure,
                        "Your ALIVE client mod files do not match release " + SafeVersion(hello.ModVersion)
                        + ". Reinstall the ALIVE client mod.",
                        new[] { SafeVersion(hello.ModVersion) }, false);
                    return;
                }
                AddSignal(s, s.PeerId, SignalStrength.Hard, ErrorCode.AttestationFailed, "attestation (audit): " + failure);
                verdict = "FAILED (audit only)";
                s.AttestVerdict = 4;
            }
            else if (unknownBuild)
            {
                // An unknown build is refused only when both Enforce mode and StrictBuilds are
                // set; otherwise it is a soft signal.
                if (_options.Attestation == AttestationMode.Enforce && _options.StrictBuilds)
                {
                    Deny(s, nowMs, ErrorCode.AttestationFailed, SignalStrength.Soft, "attestation",
                        "unknown client build " + SafeVersion(hello.ModVersion),
                        "This server does not recognise ALIVE client " + SafeVersion(hello.ModVersion)
                        + ". Install ALIVE " + AliveCoreVersion.Value + ".",
                        new[] { SafeVersion(hello.ModVersion) }, false);
                    return;
                }
                AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.None,
                    "unknown client build " + SafeVersion(hello.ModVersion) + "; attestation not verifiable");
                verdict = "unverifiable (server has no copy of this build)";
                s.AttestVerdict = 3;
            }
            else
            {
                verdict = "ok";
                s.AttestVerdict = 2;
            }
        }

        // A digest that does not match the plugins reported in HELLO only adds a soft signal.
        if (!attest.PluginSetHash.FixedTimeEquals(AttestationDigest.PluginSet(hello.Plugins)))
        {
            AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.None,
                "plugin-set digest does not match the plugins reported in HELLO");
        }
        // The first test keeps the cast to long from wrapping a huge client time to a negative
        // number before the difference is taken.
        if (attest.ClientUnixMs > long.MaxValue
            || Math.Abs((long)attest.ClientUnixMs - UnixNow()) > MaxClockSkewMs)
        {
            AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.None,
                "client clock is more than 24 h from the server's (informational only)");
        }

        // Ready is set before Started, and the non-zero ReadyAtUnixMs lets Ended report this
        // session when it ends. Clearing Recovering makes session-id mismatches logged again.
        s.State = SessionState.Ready;
        s.LastSeenMs = nowMs;
        s.ReadyAtUnixMs = UnixNow();
        s.ReadyAtMs = nowMs;
        s.Recovering = false;
        Started(s);

        // The standing sent now is recorded so SuperAdminsChanged can later tell the client only
        // when it changes.
        bool superAdmin = SuperAdminCheck?.Invoke(s.PlatformId) ?? false;
        s.ToldSuperAdmin = superAdmin;
        // Tells the client its session id, features, limits, the current manifest hash and mail
        // count; after this the client may send requests.
        Send(s, new SessionReady
        {
            SessionId = s.SessionId,
            PlatformId = Clip(s.PlatformId, 64),
            FeatureFlags = FeaturesFor(superAdmin),
            MaxReqPerMin = _options.MaxReqPerMin,
            MaxFrameBytes = 8192,
            QuoteTtlMs = _options.QuoteTtlMs,
            BalanceMinor = 0,
            ContentManifestHash = _manifestHash(),
            MailCount = MailCountFor(s.PlatformId),
            ServerUnixMs = (ulong)UnixNow(),
        }, s.SessionId);
        // Plugin warnings held from HELLO go out first and are cleared, then the host's own ready
        // notice if it has one.
        foreach (Notice pending in s.PendingNotices)
        {
            Send(s, pending, s.SessionId);
        }
        s.PendingNotices.Clear();
        var notice = ReadyNoticeFor(s.PlatformId);
        if (notice != null)
        {
            Send(s, notice, s.SessionId);
        }

        string clientName = role == ClientRole.AliveAdmin ? "ALIVE Admin" : "ALIVE Player";
        _log.Info("ALIVE session: " + s.PlatformId + " ready (" + clientName + " " + SafeVersion(hello.ModVersion)
            + "; attestation " + ModeName(_options.Attestation) + ": " + verdict
            + (superAdmin ? "; SuperAdmin" : string.Empty) + ").");
        Emit(s, ActivityCategory.Session, "session.ready",
            role == ClientRole.AliveAdmin ? "admin_client" : "player_client",
            SafeVersion(hello.ModVersion) + "; attestation " + verdict + (superAdmin ? "; SuperAdmin" : string.Empty));
    }

    /// <summary>
    /// Returns a failure text or null. Responses must cover exactly the challenged assemblies in
    /// the same order, and their combined digest must match. Each hash is then compared with the
    /// digest of the server nonce and the stored release bytes. A missing stored copy sets
    /// unknownBuild and moves on, so a mismatch in a later assembly still fails, and a null return
    /// can still have unknownBuild set.
    /// </summary>
    private string? Verify(PeerSession s, Attest attest, string modVersion, ClientRole role, out bool unknownBuild)
    {
        unknownBuild = false;
        IReadOnlyList<string> challenged = s.Challenged;
        if (attest.Responses.Count != challenged.Count)
        {
            return "the response covers " + attest.Responses.Count + " assemblies; " + challenged.Count + " were challenged";
        }
        for (int i = 0; i < challenged.Count; i++)
        {
            if (!string.Equals(attest.Responses[i].Assembly, challenged[i], StringComparison.Ordinal))
            {
                return "the response does not follow the challenge's assembly list";
            }
        }
        if (!attest.Combined.FixedTimeEquals(AttestationDigest.Combined(attest.Responses.Select(r => r.Hash).ToList())))
        {
            return "the combined digest does not match the per-assembly hashes";
        }
        for (int i = 0; i < challenged.Count; i++)
        {
            byte[]? released = _attestation.AssemblyBytes(modVersion, role, challenged[i]);
            if (released == null)
            {
                unknownBuild = true;
            }
            else if (!attest.Responses[i].Hash.FixedTimeEquals(AttestationDigest.Response(s.ServerNonce, released)))
            {
                return challenged[i] + " does not match the released build " + modVersion;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a dual-client denial that names both clients by their reported versions when HELLO
    /// reported them.
    /// </summary>
    private void DenyDualClient(PeerSession s, long nowMs, string why)
    {
        IReadOnlyList<PluginReport> reported = s.Hello?.Plugins ?? Array.Empty<PluginReport>();

        // Prefers a plugin whose id matches exactly, then any id of the same kind; with neither
        // reported, only the plain name is shown.
        string Name(string guid, string name)
        {
            var report = reported.FirstOrDefault(x => x.PluginId == guid)
                ?? reported.FirstOrDefault(x => guid == "com.calronex.alive.client.player"
                    ? AliveGuid.IsPlayer(x.PluginId)
                    : AliveGuid.IsAdmin(x.PluginId));
            return report != null ? name + " v" + SafeVersion(report.Version) : name;
        }

        Deny(s, nowMs, ErrorCode.DualClient, SignalStrength.Soft, "dual_client", why,
            "This server allows only one ALIVE client mod at a time, and both were detected. Delete one of them from BepInEx/plugins: keep ALIVE Admin only if you are a server admin; otherwise keep ALIVE Player.",
            new[]
            {
                Name("com.calronex.alive.client.player", "ALIVE Player"),
                Name("com.calronex.alive.client.admin", "ALIVE Admin"),
            }, false);
    }

    /// <summary>
    /// Draws random 8-byte ids until one is non-zero, since 0 is the id a HELLO carries, and not
    /// held by any current session.
    /// </summary>
    private ulong NewSessionId()
    {
        var bytes = new byte[8];
        ulong id;
        do
        {
            _random.Fill(bytes);
            id = BitConverter.ToUInt64(bytes, 0);
        }
        while (id == 0 || _peers.Values.Any(p => p.SessionId == id));
        return id;
    }

    /// <summary>
    /// Any string not in the version format, null included, is shown as "?".
    /// </summary>
    private static string SafeVersion(string? version) => FieldRules.IsVersion(version) ? version! : "?";

    /// <summary>
    /// Any mode other than Off or Audit is named "enforce".
    /// </summary>
    private static string ModeName(AttestationMode mode) => mode switch
    {
        AttestationMode.Off => "off",
        AttestationMode.Audit => "audit",
        _ => "enforce",
    };

    private static string Describe(PluginReport p) => p.PluginId + " " + SafeVersion(p.Version);

    internal static string Clip(string text, int maxBytes) => WireText.Clip(text, maxBytes);

    /// <summary>Registers a route whose allowed uses are not journalled; a refusal still is.</summary>
    public void RegisterQuiet(
        ushort type, string permission, int perMinute, string action,
        Func<RequestContext, IWireMessage?> handler)
    {
        // A quiet route must name a permission, since only permissioned routes are journalled and
        // quietness changes that journalling.
        if (string.IsNullOrEmpty(permission))
        {
            throw new ArgumentException("A quiet route still names a permission (doc 04 AZ-1).", nameof(permission));
        }
        // Register does all other validation and adds the route; it is then marked quiet.
        Register(type, permission, perMinute, action, false, handler);
        _routes[type].Quiet = true;
    }

    /// <summary>The outbound bytes queued behind a platform identity's peer, and -1 if the transport
    /// has no figure or the account holds no peer.</summary>
    public int QueuedBytes(string platformId)
    {
        // A transport that does not report backlogs gives -1.
        if (_transport is not ISendBacklog backlog) return -1;
        int queued = -1;
        foreach (var session in _peers.Values.Where(s =>
                     s.State == SessionState.Ready && string.Equals(s.PlatformId, platformId, StringComparison.Ordinal)))
        {
            // The largest backlog among the identity's ready sessions; a session whose figure
            // throws is skipped, so the result stays -1 if none could report.
            try { queued = Math.Max(queued, backlog.QueuedBytes(session.PeerId)); }
            catch (Exception) { /* a transport without a figure costs nothing */ }
        }

        return queued;
    }

    /// <param name="permission">The permission a caller must hold to ask for it, or
    /// null if every client may ask.</param>
    /// <param name="perMinute">The most the peer may ask for per minute.</param>
    /// <param name="action">The name the activity log records for it. Required.</param>
    /// <param name="handler">Returns the answer, or null if it should not be answered.
    /// Raising is an error and is reported as such.</param>
    /// <exception cref="ArgumentException">Thrown at registration, not at runtime,
    /// if the type is not a client request type, if an admin type names no permission,
    /// or if the permission is not registered.</exception>
    /// <exception cref="InvalidOperationException">Thrown if the type is already
    /// taken: one place answers for it, not two.</exception>
    public void Register(
        ushort type, string? permission, int perMinute, string action,
        Func<RequestContext, IWireMessage?> handler) => Register(type, permission, perMinute, action, false, handler);

    /// <param name="mutation">True for requests that change state. They must carry an idempotency
    /// key. A key already answered for this peer is answered with the remembered reply, without
    /// running the handler a second time; a key reused for a different payload is refused.
    /// Remembered replies expire after <see cref="IdempotencyTtlMs"/>, and a peer keeps at most
    /// <see cref="MaxCachedAnswers"/> of them.</param>
    public void Register(
        ushort type, string? permission, int perMinute, string action, bool mutation,
        Func<RequestContext, IWireMessage?> handler)
    {
        if (handler == null)
        {
            throw new ArgumentNullException(nameof(handler));
        }
        if (string.IsNullOrEmpty(action))
        {
            throw new ArgumentException("An action name is required.", nameof(action));
        }
        if (perMinute < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(perMinute));
        }
        // Handshake and heartbeat types are refused because Dispatch handles them itself and would
        // never pass them to a route.
        if (MessageTypes.DirectionOf(type) != MessageDirection.ClientToServer
            || type == MessageTypes.Hello || type == MessageTypes.Attest || type == MessageTypes.Heartbeat)
        {
            throw new ArgumentException($"0x{type:X4} is not a client request type.", nameof(type));
        }
        if (permission == null && MessageTypes.IsAdmin(type))
        {
            throw new ArgumentException(
                "An admin message type must name a permission (doc 04 AZ-1).", nameof(permission));
        }
        if (permission != null && !Permissions.IsKnown(permission))
        {
            throw new ArgumentException($"'{permission}' is not a registered permission.", nameof(permission));
        }
        // Registering a type twice throws instead of replacing the first handler.
        if (_routes.ContainsKey(type))
        {
            throw new InvalidOperationException($"0x{type:X4} already has a handler.");
        }
        _routes[type] = new Route(permission, perMinute, action, mutation, handler);
    }

    /// <summary>
    /// Everything OnRequest needs for one message type; Quiet is set afterwards only by
    /// RegisterQuiet.
    /// </summary>
    private sealed class Route(string? permission, int perMinute, string action, bool mutation,
        Func<RequestContext, IWireMessage?> handler)
    {
        internal string? Permission { get; } = permission;
        internal int PerMinute { get; } = perMinute;
        internal string Action { get; } = action;
        internal bool Mutation { get; } = mutation;
        internal Func<RequestContext, IWireMessage?> Handler { get; } = handler;
        internal bool Quiet { get; set; }
    }

    /// <summary>The sessions, ordered by platform identity and peer, at most 1024 of them.</summary>
    public IReadOnlyList<SessionListItem> Sessions(bool includeAttestation) =>
        _peers.Values
            .OrderBy(s => s.PlatformId, StringComparer.Ordinal).ThenBy(s => s.PeerId)
            .Take(1024)
            .Select(s => ListItemOf(s, includeAttestation))
            .ToArray();

    /// <summary>Whether the platform identity has a ready session.</summary>
    public bool IsOnline(string platformId) =>
        _peers.Values.Any(s => s.State == SessionState.Ready && string.Equals(s.PlatformId, platformId, StringComparison.Ordinal));

    /// <summary>Sends a server message to every ready session of the platform identity and
    /// returns how many got it.</summary>
    public int PushTo(string platformId, IWireMessage message)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }
        // Only client-to-server types are refused here; any other type is sent.
        if (MessageTypes.DirectionOf(message.MessageType) == MessageDirection.ClientToServer)
        {
            throw new ArgumentException($"0x{message.MessageType:X4} is not a message the server sends.",
                nameof(message));
        }
        int sent = 0;
        // Reaches every ready session of the identity, so a player on two peers gets the message
        // on both.
        foreach (var session in _peers.Values.Where(s =>
                     s.State == SessionState.Ready && string.Equals(s.PlatformId, platformId, StringComparison.Ordinal)).ToList())
        {
            Send(session, message, session.SessionId);
            sent++;
        }
        return sent;
    }

    /// <summary>Sends a server message to every SuperAdmin on an ALIVE Admin client of at least
    /// <paramref name="least"/>, and returns the names of those who got it.</summary>
    public IReadOnlyList<string> PushToAdmins(IWireMessage message, Version least)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }
        if (least == null)
        {
            throw new ArgumentNullException(nameof(least));
        }
        if (MessageTypes.DirectionOf(message.MessageType) == MessageDirection.ClientToServer)
        {
            throw new ArgumentException($"0x{message.MessageType:X4} is not a message the server sends.",
                nameof(message));
        }
        var oBatch = new List<string>();
        {
            foreach (var key in _peers.Values.Where(s =>
                         s.State == SessionState.Ready && s.Role == ClientRole.AliveAdmin).ToList())
            {
                // A missing check or a false answer skips the session.
                if (SuperAdminCheck?.Invoke(key.PlatformId) != true)
                {
                    continue;
                }
                // The client's mod version must parse and be at least the given version;
                // unparsable versions are skipped.
                if (AtLeast(key.Hello?.ModVersion, least))
                {
                    Send(key, message, key.SessionId);
                    var deadName = NameOf(key.PeerId);
                    // Reports the player's name, or the platform identity when no name is known.
                    oBatch.Add(deadName.Length > 0 ? deadName : key.PlatformId);
                }
            }
        }
        return oBatch;
    }

    public bool ClientAtLeast(string platformId, Version least)
    {
        if (least == null)
        {
            throw new ArgumentNullException(nameof(least));
        }
        // True when any ready session of the identity runs at least that version.
        return _peers.Values.Any(s => s.State == SessionState.Ready
            && string.Equals(s.PlatformId, platformId, StringComparison.Ordinal)
            && AtLeast(s.Hello?.ModVersion, least));
    }

    /// <summary>Whether a ready session of the platform identity reported the plugin.</summary>
    public bool HasPlugin(string platformId, string pluginId) =>
        _peers.Values.Any(s => s.State == SessionState.Ready
            && string.Equals(s.PlatformId, platformId, StringComparison.Ordinal)
            && s.Hello != null
            && s.Hello.Plugins.Any(p => string.Equals(p.PluginId, pluginId, StringComparison.Ordinal)));

    /// <summary>The client mod version of the identity's ready session, or an empty string.</summary>
    public string ClientVersionOf(string platformId)
    {
        // Uses the first ready session found for the identity; an empty string when there is none.
        var session = _peers.Values.FirstOrDefault(p =>
            p.State == SessionState.Ready && string.Equals(p.PlatformId, platformId, StringComparison.Ordinal));
        return session?.Hello != null ? SafeVersion(session.Hello.ModVersion) : string.Empty;
    }

    /// <summary>
    /// Keeps the leading digits and dots, trims dots from the ends and adds ".0" to a single
    /// number. "1.4.2-beta" becomes 1.4.2, "7" becomes 7.0, and "beta" becomes ".0", which does not
    /// parse, so the result is false, as it is for null.
    /// </summary>
    private static bool AtLeast(string? modVersion, Version least)
    {
        string numeric = new string((modVersion ?? string.Empty)
            .TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
        return Version.TryParse(numeric.Contains('.') ? numeric : numeric + ".0", out var version)
            && version >= least;
    }

    /// <summary>
    /// Turns a missing callback, a null name or a throwing callback into an empty string.
    /// </summary>
    private string NameOf(long peerId)
    {
        try
        {
            return PlayerNameOf?.Invoke(peerId) ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Handles a request on a ready session in a fixed order: find the route, admit it under the
    /// rate limits, replay or refuse by idempotency key, check permission, run the handler, journal
    /// the result, remember mutation replies, and send.
    /// </summary>
    private void OnRequest(PeerSession s, FrameHeader header, ByteString payload, bool adminChannel, long nowMs)
    {
        ushort type = header.MsgType;
        string typeName = "0x" + type.ToString("X4", CultureInfo.InvariantCulture);
        if (!_routes.TryGetValue(type, out var route))
        {
            Asked(s, header, null, "refused: this server does not handle it");
            Reject(s, header.Seq, ErrorCode.UnknownMessageType, SignalStrength.Soft,
                "message type " + typeName + " is not handled by this server");
            return;
        }

        // One correlation id ties together the error reply, the log lines, the signals and the
        // activity entries for this request.
        string correlation = Guid.NewGuid().ToString("D");
        var category = route.Permission == null ? ActivityCategory.Session : ActivityCategory.Admin;
        // A refused request gets an error carrying the retry time. The activity entry is written
        // only for the first refusal of each type, until a request of that type is admitted again.
        if (!Admit(s, type, route.PerMinute, nowMs, out uint retryAfterMs))
        {
            Asked(s, header, null, "refused: too many (retry in " + retryAfterMs.ToString(CultureInfo.InvariantCulture) + " ms)");
            AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.RateLimited,
                "rate limit on " + typeName + "; retry in " + retryAfterMs + " ms");
            SendError(s, header.Seq, ErrorCode.RateLimited, correlation, retryAfterMs);
            if (s.RateLimitLogged.Add(type))
            {
                Emit(s, category, "request.rate_limited", route.Action, "", (int)ErrorCode.RateLimited, correlation, 1);
            }
            return;
        }
        // Once a request of this type is admitted, the next refusal is journalled again.
        s.RateLimitLogged.Remove(type);

        string idemKey = string.Empty;
        if (route.Mutation)
        {
            // An all-zero key counts as no key, so a mutation without one is refused before its
            // handler runs.
            if (header.IdemKey.IsAllZero)
            {
                AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.IdempotencyKeyMissing,
                    typeName + " is a mutation and carries no idempotency key");
                SendError(s, header.Seq, ErrorCode.IdempotencyKeyMissing, correlation, 0);
                return;
            }
            idemKey = header.IdemKey.ToString();
            string payloadHash = Hash(payload);
            // Expired answers are removed before the lookup, so a key older than IdempotencyTtlMs
            // runs the handler again instead of being replayed.
            Forget(s, nowMs);
            if (s.Answers.TryGetValue(idemKey, out var answer))
            {
                // A key is bound to the request type and payload hash it was first answered for;
                // any difference is a hard conflict.
                if (answer.RequestType != type || !string.Equals(answer.PayloadHash, payloadHash, StringComparison.Ordinal))
                {
                    AddSignal(s, s.PeerId, SignalStrength.Hard, ErrorCode.IdempotencyConflict,
                        "idempotency key reused for a different " + typeName + " payload");
                    SendError(s, header.Seq, ErrorCode.IdempotencyConflict, correlation, 0);
                    return;
                }
                // The remembered reply is sent again with a new sequence number, without running
                // the handler.
                Resend(s, answer.ReplyType, answer.Reply);
                return;
            }
        }

        if (route.Permission != null)
        {
            if (MessageTypes.IsAdmin(type) && (!adminChannel || s.Role != ClientRole.AliveAdmin))
            {
                AddSignal(s, s.PeerId, SignalStrength.Hard, ErrorCode.NotAuthorized,
                    "admin message " + typeName + " from a Player client (AZ-4)");
            }
            bool allowed;
            try
            {
                // The && binds tighter than ||, so a quiet route whose identity Holds the
                // permission passes without Authorize; otherwise Authorize decides and journals
                // the check. A missing callback counts as no, and a throw refuses.
                allowed = route.Quiet && Holds?.Invoke(s.PlatformId, route.Permission) == true
                    || Authorize?.Invoke(s.PlatformId, route.Permission, route.Action, correlation) == true;
            }
            catch (Exception ex)
            {
                _log.Failure("ALIVE admins: the permission check for " + route.Action
                    + " failed, so it is refused (correlation " + correlation + ").", ex);
                allowed = false;
            }
            if (!allowed)
            {
                Asked(s, header, null, "denied: no '" + route.Permission + "' permission");
                Emit(s, category, "request.denied", route.Action, route.Permission, (int)ErrorCode.NotAuthorized, correlation, 2);
                AddSignal(s, s.PeerId, SignalStrength.Soft, ErrorCode.NotAuthorized,
                    "refused " + route.Action + ": no '" + route.Permission + "' permission (correlation " + correlation + ")");
                Send(s, new DenyReply
                {
                    InReplyToSeq = header.Seq,
                    Code = (ushort)ErrorCode.NotAuthorized,
                    Permission = route.Permission,
                    MessageKey = "alive.deny.not_authorized",
                    CorrelationId = correlation,
                }, s.SessionId);
                return;
            }
        }

        // A session with no role is treated as a player client.
        var context = new RequestContext(s.PlatformId, s.Role ?? ClientRole.Player, header.Seq, correlation, nowMs, payload);
        IWireMessage? reply;
        try
        {
            reply = route.Handler(context);
        }
        catch (RequestRefusedException refused)
        {
            Asked(s, header, context.Parsed, "refused (" + refused.Code + "): " + refused.Message);
            Emit(s, category, "request.refused", route.Action, "", (int)refused.Code, correlation, 1);
            AddSignal(s, s.PeerId, refused.HardSignal ? SignalStrength.Hard : SignalStrength.Soft, refused.Code,
                route.Action + " refused: " + refused.Message + " (correlation " + correlation + ")");
            // The refusal's text reaches the client only for an admin request type from an admin
            // client; others get the code alone.
            bool showDetail = MessageTypes.IsAdmin(type) && s.Role == ClientRole.AliveAdmin;
            SendError(s, header.Seq, refused.Code, correlation, 0, showDetail ? refused.Message : string.Empty);
            return;
        }
        catch (Exception ex)
        {
            Asked(s, header, context.Parsed, "FAILED: " + ex.GetType().Name + ": " + ex.Message);
            _log.Failure("ALIVE request: " + route.Action + " from " + s.PlatformId + " failed (correlation " + correlation + ").", ex);
            Emit(s, category, "request.failed", route.Action, "", (int)ErrorCode.Internal, correlation, 3);
            // An unexpected exception is reported to the client only as Internal with the
            // correlation id; the details stay in the server log.
            SendError(s, header.Seq, ErrorCode.Internal, correlation, 0);
            return;
        }

        // Allowed uses are journalled only for routes that need a permission and are not quiet.
        if (route.Permission != null && !route.Quiet)
        {
            Emit(s, category, route.Action, "", "", 0, correlation, 0);
        }
        Asked(s, header, context.Parsed, reply == null ? "done" : "answered with " + MessageTypes.NameOf(reply.MessageType));
        // With no reply nothing is sent and nothing is remembered, so a repeat of a mutation's key
        // runs its handler again.
        if (reply == null)
        {
            return;
        }
        if (route.Mutation)
        {
            // The payload is hashed again here, giving the same value the idempotency check
            // computed.
            Remember(s, idemKey, type, Hash(payload), reply, nowMs);
        }
        Send(s, reply, s.SessionId);
    }

    /// <summary>
    /// Writes a one-line trace of the request and its outcome to the debug log, only when debugging
    /// is on for that type.
    /// </summary>
    private void Asked(PeerSession s, FrameHeader header, object? parsed, string outcome)
    {
        DebugArea area = DebugText.Traffic(DebugLog.Server, header.MsgType);
        if (area == DebugArea.None)
        {
            return;
        }
        DebugLog.Server.Write(area, "← " + MessageTypes.NameOf(header.MsgType) + " from " + Who(s)
            + " #" + header.Seq.ToString(CultureInfo.InvariantCulture)
            + (parsed == null ? string.Empty : " " + DebugText.Of(parsed)) + " · " + outcome);
    }

    private string Who(PeerSession s)
    {
        string name = NameOf(s.PeerId);
        // The player's name with the identity in brackets, or the identity alone when no name is
        // known.
        return name.Length <= 0 ? s.PlatformId : name + " (" + s.PlatformId + ")";
    }

    /// <summary>
    /// The payload's SHA-256 in ByteString's text form, used only to compare two requests that
    /// share an idempotency key.
    /// </summary>
    private static string Hash(ByteString payload)
    {
        using var sha = SHA256.Create();
        return ByteString.CopyFrom(sha.ComputeHash(payload.ToArray())).ToString();
    }

    /// <summary>
    /// Removes answers from the oldest end while the oldest has expired, is no longer stored, or
    /// the cache holds more than MaxCachedAnswers. Example: with 257 entries and a fresh oldest,
    /// that one is removed and the loop stops at 256. Every entry has the same lifetime, so the
    /// oldest expires first.
    /// </summary>
    private static void Forget(PeerSession s, long nowMs)
    {
        while (s.AnswerOrder.Count > 0)
        {
            string oldest = s.AnswerOrder.Peek();
            bool stale = !s.Answers.TryGetValue(oldest, out var answer) || answer.ExpiresMs <= nowMs;
            if (!stale && s.Answers.Count <= MaxCachedAnswers)
            {
                break;
            }
            s.AnswerOrder.Dequeue();
            s.Answers.Remove(oldest);
        }
    }

    private static void Remember(PeerSession s, string idemKey, ushort type, string payloadHash, IWireMessage reply, long nowMs)
    {
        // A route that is not a mutation has an empty key and nothing is cached.
        if (idemKey.Length == 0)
        {
            return;
        }
        // The reply is stored as encoded bytes, so a replay sends exactly what was answered the
        // first time.
        s.Answers[idemKey] = new IdempotentAnswer(type, payloadHash, reply.MessageType, WireMessage.ToPayload(reply),
            nowMs + IdempotencyTtlMs);
        s.AnswerOrder.Enqueue(idemKey);
        Forget(s, nowMs);
    }

    /// <summary>
    /// Frames a stored payload as Send does, taking a new sequence number and chunk id, but writes
    /// no debug trace.
    /// </summary>
    private void Resend(PeerSession s, ushort type, ByteString payload)
    {
        s.OutboundSeq++;
        var header = new FrameHeader
        {
            MsgType = type,
            Seq = s.OutboundSeq,
            AckSeq = s.Inbound.Highest,
            SessionId = s.SessionId,
        };
        uint chunkId = unchecked(s.NextChunkId++);
        foreach (byte[] frame in FrameCodec.Encode(header, payload, FrameLimits.ServerToClient, chunkId))
        {
            _transport.Send(s.PeerId, frame);
        }
    }

    /// <summary>
    /// Three buckets must all allow the request: one per type per session, created on first use
    /// with the route's rate; one per session at MaxReqPerMin (at least 1); and _globalBudget. Each
    /// TryTake runs only when the one before it succeeded, and retryAfterMs comes from the last one
    /// called.
    /// </summary>
    private bool Admit(PeerSession s, ushort type, int perMinute, long nowMs, out uint retryAfterMs)
    {
        if (!s.TypeBudgets.TryGetValue(type, out var typeBudget))
        {
            typeBudget = new TokenBucket(perMinute, nowMs);
            s.TypeBudgets.Add(type, typeBudget);
        }
        s.RequestBudget ??= new TokenBucket(Math.Max(1, (int)_options.MaxReqPerMin), nowMs);
        _globalBudget ??= new TokenBucket(GlobalRequestsPerMinute, nowMs);
        return typeBudget.TryTake(nowMs, out retryAfterMs)
            && s.RequestBudget.TryTake(nowMs, out retryAfterMs)
            && _globalBudget.TryTake(nowMs, out retryAfterMs);
    }
}
