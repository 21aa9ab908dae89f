using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// The game-side ALIVE handshake: send Hello, answer the Challenge with one hash per assembly it
    /// asks about, receive SessionReady, and from then on dispatch what the server sends and send what
    /// the game asks for.
    ///
    /// <para>Everything arriving is judged before it is acted on, and every message is checked against
    /// the session the stream belongs to (0 still asks for one): a frame from another session is
    /// dropped.</para>
    /// </summary>
    public sealed class ClientSession
    {
        /// <summary>
        /// How long the server may take to answer before the handshake is treated as not there.
        /// </summary>
        public const long ResponseTimeoutMs = 60000;

        /// <summary>
        /// Hello is resent every 5000 ms while waiting for the Challenge, at most twice. With exact
        /// ticks the resends go out at 5000 and 10000 ms. Both fall well inside the 60000 ms
        /// timeout, which resends never restart.
        /// </summary>
        public const long HelloRetryMs = 5000;
        public const int MaxHelloRetries = 2;

        /// <summary>
        /// A heartbeat goes out only in Ready, at most one per Tick, no sooner than this after the
        /// previous one or after acceptance.
        /// </summary>
        public const long HeartbeatIntervalMs = 15000;

        /// <summary>Where the handshake stands.</summary>
        public ClientState State { get; private set; } = ClientState.Idle;

        /// <summary>
        /// Taken from the Challenge, so it is set before SessionReady arrives. It is 0 until then,
        /// and Start resets it to 0.
        /// </summary>
        public ulong SessionId { get; private set; }
        public SessionReady? Acceptance { get; private set; }

        /// <summary>The feature flags the server gave this session, updated by <see cref="SessionFlags"/>.</summary>
        public uint FeatureFlags { get; private set; }

        /// <summary>The reason the server refused, if it did.</summary>
        public SessionDeny? Denial { get; private set; }

        /// <summary>The server's reason for ending the session, if it ended it politely.</summary>
        public byte LastGoodbye { get; private set; }

        /// <summary>What the server has announced so far this session.</summary>
        public IReadOnlyList<Notice> Notices => _notices;

        /// <summary>The channel name for this client's role.</summary>
        public string Channel =>
            _identity.Role == ClientRole.Admin ? "ALIVE.c2s.admin" : "ALIVE.c2s.player";

        /// <summary>
        /// All three are required. Nothing is sent until Start.
        /// </summary>
        public ClientSession(ClientIdentity identity, IClientTransport transport, IAliveLog log)
        {
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>Called once the server has accepted this client.</summary>
        public Action<SessionReady>? OnReady { get; set; }

        /// <summary>Called if the server refused, with the reason it gave.</summary>
        public Action<SessionDeny>? OnDenied { get; set; }

        /// <summary>Called for every Notice the server sends.</summary>
        public Action<Notice>? OnNotice { get; set; }

        /// <summary>
        /// Called with the type and payload of anything that is not session plumbing — the bridge layer
        /// reads, reports and intents from here, and is the only thing that needs to know their shapes.
        /// </summary>
        public Action<ushort, ByteString>? OnResult { get; set; }

        /// <summary>Called for a request-level ERROR_REPLY, so the game sees its own answer.</summary>
        public Action<ErrorReply>? OnError { get; set; }

        /// <summary>Called for DENY_REPLY — a request refused for lack of a permission.</summary>
        public Action<DenyReply>? OnDenyReply { get; set; }

        /// <summary>Called when the server says what this connection may do (SESSION_FLAGS).</summary>
        public Action<SessionFlags>? OnFlags { get; set; }

        private readonly ClientIdentity _identity;
        private readonly IClientTransport _transport;
        private readonly IAliveLog _log;
        /// <summary>
        /// Outbound sequence for this session, reset by Start, so the first message sent is 1. Send
        /// increments it checked, so running past uint.MaxValue throws instead of reusing numbers.
        /// </summary>
        private uint _outSeq;
        /// <summary>
        /// Never reset and wraps unchecked. Each message gets the next value, shared by all of its
        /// frames.
        /// </summary>
        private uint _chunkId;
        /// <summary>
        /// When the last handshake step (Hello, then Attest) was sent. The response timeout counts
        /// from here.
        /// </summary>
        private long _sentAtMs;
        private long _lastHelloMs;
        private int _helloRetries;
        private Hello? _hello;
        private long _lastHeartbeatMs;
        private int _loggedRejects;
        private readonly List<Notice> _notices = new List<Notice>();
        private FrameReceiver _receiver = new FrameReceiver(FrameLimits.ServerToClient);
        private ReplayWindow _inbound = new ReplayWindow();

        /// <summary>Enough log lines to see the shape of a problem, not to fill the disk with a misbehaving server.</summary>
        private const int MaxLoggedRejects = 10;

        /// <summary>Starts the handshake; it does nothing else until the server has accepted.</summary>
        public void Start(long nowMs)
        {
            // Every Start begins from nothing: fragment and replay state, sequences, notices and
            // everything learned from a previous server are cleared before the new Hello goes out.
            _receiver = new FrameReceiver(FrameLimits.ServerToClient);
            _inbound = new ReplayWindow();
            _outSeq = 0;
            _loggedRejects = 0;
            _notices.Clear();
            SessionId = 0;
            Acceptance = null;
            FeatureFlags = 0;
            Denial = null;
            LastGoodbye = 0;
            // A fresh 16-byte nonce from a cryptographic generator on every Start.
            var nonce = new byte[16];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(nonce);
            }
            _hello = new Hello
            {
                ProtoVersion = 1,
                Role = (byte)_identity.Role,
                ModVersion = Clip(_identity.ModVersion, 32),
                GameVersion = Clip(_identity.GameVersion, 32),
                BuildId = Clip(_identity.BuildId, 40),
                ClientNonce = ByteString.CopyFrom(nonce),
                Plugins = Reportable(_identity.Plugins),
                ContentManifestHash = ByteString.Zeros(32),
            };
            Send(_hello);
            State = ClientState.AwaitChallenge;
            _sentAtMs = nowMs;
            _lastHelloMs = nowMs;
            _helloRetries = 0;
        }

        /// <summary>Sends a request the server should answer, idempotency-keyed when it is a mutation.</summary>
        public uint Request(IWireMessage message, bool mutation = false)
        {
            if (message is null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            // Nothing is sent before the session is Ready. Real sequence numbers start at 1, so 0
            // means "not sent".
            if (State != ClientState.Ready)
            {
                return 0;
            }
            byte[]? key = null;
            // A mutation gets a new random 16-byte key on every call, so two calls for the same
            // change carry different keys.
            if (mutation)
            {
                key = new byte[16];
                using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    random.GetBytes(key);
                }
            }
            return Send(message, key);
        }

        /// <summary>Says goodbye (a clean quit).</summary>
        public void Stop()
        {
            // Goodbye goes out only from Ready. In any other state Stop just returns to Idle.
            if (State == ClientState.Ready)
            {
                Send(new Goodbye { Reason = 1, Detail = string.Empty });
            }
            State = ClientState.Idle;
        }

        /// <summary>Stops without telling the server. This sends nothing.</summary>
        public void Abandon()
        {
            // Without the stored Hello, Tick has nothing to resend until the next Start.
            State = ClientState.Idle;
            _hello = null;
        }

        /// <summary>Drives the handshake's own patience: Hello retries, and deciding the server is not there.</summary>
        public void Tick(long nowMs)
        {
            // The timeout covers both handshake waits. Once in NoServerMod, Tick does nothing more
            // for this session. The subtraction is checked, so an overflowing clock difference
            // throws rather than wraps.
            if ((State == ClientState.AwaitChallenge || State == ClientState.AwaitReady)
                && checked(nowMs - _sentAtMs) > ResponseTimeoutMs)
            {
                State = ClientState.NoServerMod;
                _log.Info("ALIVE: the server did not answer the ALIVE handshake, so it probably does not run ALIVE. ALIVE features are off for this server.");
                return;
            }
            // Resends do not touch _sentAtMs, so the timeout still counts from the first Hello.
            if (State == ClientState.AwaitChallenge && _hello is not null
                && _helloRetries < MaxHelloRetries && checked(nowMs - _lastHelloMs) >= HelloRetryMs)
            {
                // A lost Hello would otherwise look exactly like a server that is not modded.
                _helloRetries++;
                _lastHelloMs = nowMs;
                Send(_hello);
                return;
            }
            // At most one action per Tick: a timeout or a Hello resend returns before this.
            if (State == ClientState.Ready && checked(nowMs - _lastHeartbeatMs) >= HeartbeatIntervalMs)
            {
                _lastHeartbeatMs = nowMs;
                // The timestamp is wall-clock time, separate from the nowMs used for scheduling.
                // LastAckSeq tells the server the highest sequence taken in.
                Send(new Heartbeat
                {
                    ClientUnixMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    LastAckSeq = _inbound.Highest,
                });
            }
        }

        /// <summary>Takes in one frame handed over by the transport.</summary>
        public void Receive(byte[] frame, bool fromServer, long nowMs)
        {
            try
            {
                ReceiveCore(frame, fromServer, nowMs);
            }
            catch (Exception ex)
            {
                // A peer must never be able to take ALIVE out through a hole in a decoder: this is the
                // single place inbound traffic is touched. Own the loss rather than own the error.
                _log.Failure("ALIVE: a message from the server could not be handled and was dropped.", ex);
            }
        }

        private void ReceiveCore(byte[] frame, bool fromServer, long nowMs)
        {
            // Counted and logged like any other reject.
            if (!fromServer)
            {
                Reject("an ALIVE message that did not come from the server");
                return;
            }
            // Dropped silently and before the receiver, so these frames neither build fragment
            // state nor use up the reject log allowance.
            if (State == ClientState.Idle || State == ClientState.Closed)
            {
                return;
            }
            var decoded = _receiver.Receive(frame, nowMs);
            // Only Rejected is logged. Every outcome other than Accepted stops here.
            if (decoded.Outcome == DecodeOutcome.Rejected)
            {
                Reject(decoded.Detail);
            }
            if (decoded.Outcome != DecodeOutcome.Accepted)
            {
                return;
            }
            var h = decoded.Header!;
            var direction = MessageTypes.DirectionOf(h.MsgType);
            if (direction != MessageDirection.ServerToClient && direction != MessageDirection.Both)
            {
                Reject($"message type {h.MsgType} is not one the server sends");
                return;
            }
            // 0 before the handshake, the established session afterwards. A different non-zero id is a
            // frame from a session this connection no longer is.
            if (h.SessionId != 0 && h.SessionId != SessionId)
            {
                Reject("a message for a different session");
                return;
            }
            // Runs after the direction and session checks, so a frame refused above never reaches
            // the replay window.
            if (!_inbound.Accept(h.Seq))
            {
                return; // a repeat
            }
            Dispatch(h, decoded.Payload!, nowMs);
        }

        private void Dispatch(FrameHeader header, ByteString payload, long nowMs)
        {
            // These log-only parses call TryParse directly, so a failure here is silent. The
            // dispatch below parses again and reports it.
            var logTraffic = DebugText.Traffic(DebugLog.Game, header.MsgType);
            if (logTraffic != DebugArea.None)
            {
                // Parse deliberately quietly: this is for the log alone.
                var summary = header.MsgType == 496 && WireMessage.TryParse(payload, ErrorReply.Read, out var e, out _, out _)
                    ? " " + DebugText.Of(e)
                    : header.MsgType == 497 && WireMessage.TryParse(payload, DenyReply.Read, out var d, out _, out _)
                        ? " " + DebugText.Of(d)
                        : header.MsgType == 9 && WireMessage.TryParse(payload, Notice.Read, out var n, out _, out _)
                            ? " " + DebugText.Of(n)
                            : string.Empty;
                DebugLog.Game.Write(logTraffic,
                    $"← {MessageTypes.NameOf(header.MsgType)} #{header.Seq.ToString(CultureInfo.InvariantCulture)} ({payload.Length.ToString(CultureInfo.InvariantCulture)} bytes){summary}");
            }
            switch (header.MsgType)
            {
                // A Challenge is acted on only while one is awaited.
                case 2 when State == ClientState.AwaitChallenge:
                    if (Parse(payload, Challenge.Read, out var challenge))
                    {
                        OnChallenge(challenge, nowMs);
                    }
                    break;
                case 4 when State == ClientState.AwaitReady:
                    // A SessionReady naming a different session is ignored without a log line, and
                    // the state stays AwaitReady until the timeout.
                    if (Parse(payload, SessionReady.Read, out var ready)
                        && ready.SessionId == SessionId)
                    {
                        State = ClientState.Ready;
                        Acceptance = ready;
                        FeatureFlags = ready.FeatureFlags;
                        // The heartbeat clock starts at acceptance, so the first heartbeat follows
                        // 15000 ms later.
                        _lastHeartbeatMs = nowMs;
                        _log.Info("ALIVE: connected to the server's ALIVE (session ready).");
                        OnReady?.Invoke(ready);
                    }
                    break;
                case 5:
                    // Taken in any state, including Ready. The first denial wins: a later one is
                    // parsed and then ignored.
                    if (Parse(payload, SessionDeny.Read, out var deny) && State != ClientState.Denied)
                    {
                        State = ClientState.Denied;
                        Denial = deny;
                        _log.Warning($"ALIVE: the server refused this client ({deny.Code}): {deny.Detail} Reference {deny.CorrelationId}.");
                        OnDenied?.Invoke(deny);
                    }
                    break;
                case 9:
                    // Notices accumulate for the whole session without a cap, and only Start
                    // clears them.
                    if (Parse(payload, Notice.Read, out var notice)) { _notices.Add(notice); OnNotice?.Invoke(notice); }
                    break;
                case 496:
                    if (Parse(payload, ErrorReply.Read, out var error))
                    {
                        _log.Warning($"ALIVE: the server answered request {error.InReplyToSeq} with error {error.Code}. Reference {error.CorrelationId}.");
                        OnError?.Invoke(error);
                    }
                    break;
                case 497:
                    if (Parse(payload, DenyReply.Read, out var deniedResult))
                    {
                        _log.Warning($"ALIVE: the server refused request {deniedResult.InReplyToSeq}: no '{deniedResult.Permission}'. Reference {deniedResult.CorrelationId}.");
                        OnDenyReply?.Invoke(deniedResult);
                    }
                    break;
                case 8:
                    // Closes from any state. Afterwards ReceiveCore drops every frame until the
                    // next Start.
                    if (Parse(payload, Goodbye.Read, out var goodbye))
                    {
                        State = ClientState.Closed;
                        LastGoodbye = goodbye.Reason;
                        _log.Info($"ALIVE: the server ended the ALIVE session ({goodbye.Reason}).");
                    }
                    break;
                // SessionReady sets the initial flags. From Ready on, each SESSION_FLAGS replaces
                // the whole word rather than merging into it, and only a change in bit 0 is
                // logged.
                case 10 when State == ClientState.Ready:
                    // The server says what this connection may do now.
                    if (Parse(payload, SessionFlags.Read, out var shared))
                    {
                        var previous = FeatureFlags;
                        FeatureFlags = shared.FeatureFlags;
                        if ((previous & 1u) != (FeatureFlags & 1u))
                        {
                            _log.Info(
                                (FeatureFlags & 1u) != 0
                                    ? "ALIVE: the server now sees this player as a SuperAdmin."
                                    : "ALIVE: the server no longer sees this player as a SuperAdmin.");
                        }
                        OnFlags?.Invoke(shared);
                    }
                    break;
                // Accepted by the replay window, then deliberately consumed so it never reaches
                // OnResult.
                case 7:
                    break;
                default:
                    // Before Ready these are dropped without a log line.
                    if (State == ClientState.Ready) { OnResult?.Invoke(header.MsgType, payload); }
                    break;
            }
        }

        private void OnChallenge(Challenge challenge, long nowMs)
        {
            // A mismatch is only logged. The client still attests, and the server is expected to
            // follow with its reason.
            if (challenge.ProtoVersion != 1 || challenge.ChallengeSpec != 1)
            {
                _log.Warning("ALIVE: the server speaks a different ALIVE protocol; waiting for its explanation.");
            }
            // From here on, Attest and every later header carry this id.
            SessionId = challenge.SessionId;
            // One response per listed name, in the Challenge's order. A repeated name yields a
            // repeated entry.
            var responses = challenge.Assemblies.Select(name => new AssemblyHash
            {
                Assembly = name,
                // A name this build is asked for but does not have is attested as empty rather than
                // left out: the response list must line up with the Challenge's.
                Hash = AttestationDigest.Response(challenge.ServerNonce, _identity.AssemblyBytes(name) ?? Array.Empty<byte>()),
            }).ToArray();
            Send(new Attest
            {
                SessionId = SessionId,
                Responses = responses,
                Combined = AttestationDigest.Combined(responses.Select(r => r.Hash).ToList()),
                PluginSetHash = AttestationDigest.PluginSet(Reportable(_identity.Plugins)),
                ClientUnixMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            // The response timeout restarts at the Attest.
            State = ClientState.AwaitReady;
            _sentAtMs = nowMs;
        }

        private bool Parse<T>(ByteString payload, Func<WireReader, T> read, out T message)
            where T : class
        {
            // A parse failure counts toward the reject log limit.
            if (WireMessage.TryParse(payload, read, out message, out _, out var detail))
            {
                return true;
            }
            Reject($"unreadable message from the server: {detail}");
            return false;
        }

        private uint Send(IWireMessage message, byte[]? idemKey = null)
        {
            _outSeq = checked(_outSeq + 1);
            var logTraffic = DebugText.Traffic(DebugLog.Game, message.MessageType);
            if (logTraffic != DebugArea.None)
            {
                DebugLog.Game.Write(logTraffic, $"→ {MessageTypes.NameOf(message.MessageType)} #{_outSeq.ToString(CultureInfo.InvariantCulture)} {DebugText.Of(message)}");
            }
            var header = new FrameHeader
            {
                Admin = _identity.Role == ClientRole.Admin,
                MsgType = message.MessageType,
                Seq = _outSeq,
                AckSeq = _inbound.Highest,
                // Hello is the one message a client sends before it has the id; everything after it
                // names the session the Challenge established.
                SessionId = message.MessageType == 1 ? 0 : SessionId,
                IdemKey = idemKey is null ? ByteString.Zeros(16) : ByteString.CopyFrom(idemKey),
            };
            var payload = WireMessage.ToPayload(message);
            var chunkId = _chunkId;
            _chunkId = unchecked(_chunkId + 1);
            // A payload too large for one frame comes back as several frames under the
            // client-to-server limits. They are handed to the transport in order, all with the
            // same chunk id.
            foreach (var frame in FrameCodec.Encode(header, payload, FrameLimits.ClientToServer, chunkId))
            {
                _transport.SendToServer(frame);
            }
            return header.Seq;
        }

        private void Reject(string why)
        {
            // The counter keeps rising. Only the first 10 rejects after each Start are logged, and
            // the rest are dropped quietly.
            _loggedRejects++;
            if (_loggedRejects <= MaxLoggedRejects)
            {
                _log.Warning($"ALIVE: ignored {why}.");
            }
        }

        /// <summary>
        /// At most 256 plugins, ids clipped to 128 bytes and versions to 32. Hello and the plugin
        /// set hash both use this trimming, so they describe the same list.
        /// </summary>
        private static PluginReport[] Reportable(IReadOnlyList<PluginReport> plugins) =>
            plugins.Take(256).Select(p => new PluginReport
            {
                PluginId = Clip(p.PluginId, 128),
                Version = Clip(p.Version, 32),
                FileHash = p.FileHash,
            }).ToArray();

        private static string Clip(string text, int maxBytes) => WireText.Clip(text, maxBytes);
    }
}
