using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using System.Diagnostics;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Adapter
{
    /// <summary>
    /// Moves ALIVE's own messages between server and clients, and tells the
    /// gateway about accounts coming and going.
    ///
    /// ALIVE's frames travel as routed RPC messages whose method hash names
    /// the ALIVE channel. Incoming ones are recognised by that hash, handed to
    /// the gateway and never routed on; every other routed message is passed
    /// through untouched.
    /// </summary>
    internal sealed class NetBridge : IPeerTransport, ISendBacklog
    {
        // Where RoutedRPCData.Serialize puts the method hash: after the message
        // id, the sender, the target and the target ZDO.
        private const int MethodHashOffset = 36;

        /// <summary>
        /// Started once for the process, so NowMs is a monotonic millisecond count from first use
        /// of this type, not wall-clock time.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private readonly IAliveLog _log;
        // ZRoutedRpc's own peer id, read through a compiled accessor.
        private readonly AccessTools.FieldRef<ZRoutedRpc, long> _routedId;
        // ZNet.GetPeer(ZRpc) and ZNet.InternalKick(ZNetPeer), compiled once each.
        private readonly Func<ZNet, ZRpc, ZNetPeer> _peerByRpc;
        private readonly Action<ZNet, ZNetPeer> _kick;
        /// <summary>
        /// Every routed message's method hash is compared with these three; GetStableHashCode gives
        /// the same value on every machine for the same name.
        /// </summary>
        private readonly int _hashPlayer = StringExtensionMethods.GetStableHashCode("ALIVE.c2s.player");
        private readonly int _hashAdmin = StringExtensionMethods.GetStableHashCode("ALIVE.c2s.admin");
        private readonly int _hashServer = StringExtensionMethods.GetStableHashCode("ALIVE.s2c");
        // Whether this game build's RoutedRPCData is read where the writer wrote
        // it. Computed from the type's own writer at creation.
        private bool _fastPeek;
        // The game's routed message counter, when this build exposes it.
        private AccessTools.FieldRef<ZRoutedRpc, int> _messageNumber;
        // Whether frames can be written straight to a peer's connection.
        private bool _direct;
        // Message counter used when the game's own cannot be read.
        private int _ownMessageNumber;
        // Peers the first ALIVE message announced, so each is logged once.
        private readonly System.Collections.Generic.HashSet<long> _announced = new System.Collections.Generic.HashSet<long>();
        // Peers whose ALIVE message arrived but whose frame could not be found
        // among the raw bytes, so those bytes are logged once.
        private readonly System.Collections.Generic.HashSet<long> _rawLogged = new System.Collections.Generic.HashSet<long>();

        /// <summary>
        /// Starts at zero, so the first Update after a gateway is set ticks at once.
        /// </summary>
        private float _nextTick;

        private NetBridge(
            IAliveLog log,
            AccessTools.FieldRef<ZRoutedRpc, long> routedId,
            Func<ZNet, ZRpc, ZNetPeer> peerByRpc,
            Action<ZNet, ZNetPeer> kick)
        {
            _log = log;
            _routedId = routedId;
            _peerByRpc = peerByRpc;
            _kick = kick;
        }

        internal static NetBridge Current { get; private set; }
        internal SessionGateway Gateway { get; set; }

        internal static NetBridge Create(IAliveLog log)
        {
            try
            {
                // FieldRefAccess throws when the field is missing; the catch below then leaves
                // networking off and returns null.
                var routedId = AccessTools.FieldRefAccess<ZRoutedRpc, long>("m_id");

                var getPeer = AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) })
                              ?? throw new MissingMethodException("ZNet.GetPeer(ZRpc)");
                var peerByRpc = AccessTools.MethodDelegate<Func<ZNet, ZRpc, ZNetPeer>>(getPeer);

                var internalKick = AccessTools.Method(typeof(ZNet), "InternalKick", new[] { typeof(ZNetPeer) })
                                   ?? throw new MissingMethodException("ZNet.InternalKick(ZNetPeer)");
                var kick = AccessTools.MethodDelegate<Action<ZNet, ZNetPeer>>(internalKick);

                var bridge = new NetBridge(log, routedId, peerByRpc, kick);

                // Must run before the log below, because it is what sets _direct; a failed round
                // trip turns ALIVE networking off entirely.
                if (!bridge.CheckParameterLayout())
                    return null;

                // Only an optimisation: when false, every routed message is deserialized in
                // OnRoutedRpc to learn its hash.
                bridge._fastPeek = bridge.CheckMethodHashOffset();
                if (!bridge._fastPeek)
                    log.Warning("ALIVE network: the routed-RPC layout differs from the one ALIVE was built for; using the slower safe path.");

                // Without the game's own counter, NextMessageNumber keeps one of its own.
                try
                {
                    bridge._messageNumber = AccessTools.FieldRefAccess<ZRoutedRpc, int>("m_rpcMsgID");
                }
                catch (Exception)
                {
                    // A null accessor makes NextMessageNumber fall back to _ownMessageNumber.
                    bridge._messageNumber = null;
                }

                log.Info(bridge._direct
                    ? "ALIVE network: ALIVE's messages go straight to each player's connection, so a mod that rewrites who a routed message is from cannot change them."
                    : "ALIVE network: ALIVE's messages go through the game's routed messages (the game packs them differently from what ALIVE expects); a mod that rewrites who a routed message is from can stop players joining.");

                // Set only after every check passed; while it is null the patches hand every
                // message to the game.
                Current = bridge;
                return bridge;
            }
            catch (Exception e)
            {
                log.Failure("ALIVE network: this game build does not expose what ALIVE needs, so ALIVE networking is off. " + e.Message, e);
                return null;
            }
        }

        internal static void Shutdown()
        {
            // Only detaches the patches; the instance and its gateway are left as they are.
            Current = null;
        }

        internal static long NowMs => Clock.ElapsedMilliseconds;

        internal void Update(float realtime)
        {
            // Ticks the gateway at most once per second of the given realtime; while there is no
            // gateway, _nextTick does not move.
            if (Gateway == null || realtime < _nextTick)
                return;
            _nextTick = realtime + 1f;
            Gateway.Tick(NowMs);
        }

        internal void OnPeerAdded(ZNetPeer peer)
        {
            if (Gateway == null || peer == null)
                return;
            // Empty when the socket is missing or asking it fails, so a join is still reported.
            var connection = SafeHostName(peer);
            _log.Info("ALIVE session: peer " + peer.m_uid.ToString() + " connected as '" + connection + "'.");
            Gateway.PeerConnected(peer.m_uid, connection, NowMs);
        }

        internal void OnPeerRemoved(ZNetPeer peer)
        {
            if (Gateway == null || peer == null)
                return;
            // Forgetting the peer lets a later connection with the same uid be announced again.
            _announced.Remove(peer.m_uid);
            Gateway.PeerDisconnected(peer.m_uid);
        }

        /// <summary>
        /// Intercepts routed messages that carry an ALIVE frame. Returning
        /// false keeps the game from reacting to them; anything else is passed
        /// through untouched.
        /// </summary>
        internal bool OnRoutedRpc(ZRpc rpc, ZPackage pkg)
        {
            if (Gateway == null || pkg == null)
                return true;

            int methodHash;
            ZRoutedRpc.RoutedRPCData data;
            if (_fastPeek)
            {
                // The method hash sits at a fixed offset on this build, so a
                // foreign message is passed on without being deserialized.
                int saved = pkg.GetPos();
                // A package too short to hold a hash cannot be ALIVE's, so it goes to the game.
                if (pkg.Size() < MethodHashOffset + 4)
                    return true;
                pkg.SetPos(MethodHashOffset);
                methodHash = pkg.ReadInt();
                // The read position is restored so the game's own handler reads the package from
                // where it was.
                pkg.SetPos(saved);
                if (methodHash != _hashPlayer && methodHash != _hashAdmin && methodHash != _hashServer)
                    return true;
            }

            data = new ZRoutedRpc.RoutedRPCData();
            // Deserializes a copy, so pkg's position stays untouched; a message that fails to
            // parse is left to the game.
            try { data.Deserialize(new ZPackage(pkg.GetArray())); }
            catch (Exception) { return true; }
            methodHash = data.m_methodHash;
            if (methodHash != _hashPlayer && methodHash != _hashAdmin && methodHash != _hashServer)
                return true;

            try
            {
                var peer = ZNet.instance == null ? null : _peerByRpc(ZNet.instance, rpc);
                if (peer == null)
                {
                    _log.Warning("ALIVE network: dropped an ALIVE message whose connection matches no peer.");
                    // Returning false drops the message instead of letting the game route it on.
                    return false;
                }

                // The channel follows the frame's method hash.
                var name = methodHash == _hashPlayer ? "ALIVE.c2s.player"
                         : methodHash == _hashAdmin ? "ALIVE.c2s.admin"
                         : "ALIVE.s2c";

                if (_announced.Add(peer.m_uid))
                    _log.Info("ALIVE network: first ALIVE message from peer " + peer.m_uid.ToString()
                        + " on " + name + ": sender " + data.m_senderPeerID.ToString()
                        + ", target " + data.m_targetPeerID.ToString()
                        + ", server " + (ZRoutedRpc.instance == null ? 0L : _routedId(ZRoutedRpc.instance)).ToString() + ".");

                var frame = ExtractFrame(data.m_parameters);
                // The raw bytes are logged at most once per peer; the empty frame is still handed
                // to the gateway.
                if (frame.Length == 0 && _announced.Contains(peer.m_uid) && _rawLogged.Add(peer.m_uid))
                    _log.Warning("ALIVE network: could not find a frame in peer " + peer.m_uid.ToString()
                        + "'s parameters: " + Hex(data.m_parameters?.GetArray() ?? Array.Empty<byte>()) + ".");
                // Both the connection's peer and the sender the message claims are passed, and the
                // gateway decides what to trust.
                Gateway.Receive(new InboundRpc
                {
                    SocketPeerId = peer.m_uid,
                    ClaimedSenderId = data.m_senderPeerID,
                    TargetsServer = ZRoutedRpc.instance != null && data.m_targetPeerID == _routedId(ZRoutedRpc.instance),
                    Channel = name,
                    Payload = frame,
                }, NowMs);
            }
            catch (Exception e)
            {
                // Even a failed ALIVE message is consumed, since the return below is false.
                _log.Failure("ALIVE network: an ALIVE message could not be handled and was dropped.", e);
            }

            // ALIVE's messages are consumed here and never routed on.
            return false;
        }

        /// <summary>
        /// Sends a frame to a peer: through the game's routed messages, or,
        /// where the game packs parameters the way ALIVE does, as a routed
        /// package written straight to the peer's connection.
        /// </summary>
        public void Send(long peerId, byte[] frame)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null)
                return;

            if (!_direct)
            {
                routed.InvokeRoutedRPC(peerId, "ALIVE.s2c", WrapFrame(frame));
                return;
            }

            var peer = ZNet.instance?.GetPeer(peerId);
            // A peer that is gone or not yet ready gets nothing and is not retried.
            if (peer?.m_rpc == null || !peer.IsReady())
                return;

            long self = _routedId(routed);
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = checked(self + NextMessageNumber(routed)),
                m_senderPeerID = self,
                m_targetPeerID = peerId,
                m_targetZDO = ZDOID.None,
                m_methodHash = _hashServer,
                m_parameters = Parameters(frame),
            };
            var package = new ZPackage();
            data.Serialize(package);
            // Written to the peer's own connection, bypassing the routing that would fill in the
            // sender.
            peer.m_rpc.Invoke("RoutedRPC", new object[] { package });
        }

        // The frame packed the way an ordinary RPC packs a single package parameter.
        private static ZPackage Parameters(byte[] frame)
        {
            var parameters = new ZPackage();
            parameters.Write(new ZPackage(frame));
            // Rewound so the serializer reads the package from its start.
            parameters.SetPos(0);
            return parameters;
        }

        // The game's own routed message counter when it is readable, else ours.
        private int NextMessageNumber(ZRoutedRpc routed)
        {
            var field = _messageNumber;
            int number;
            if (field != null)
            {
                // A ref into the game's field, so the game's counter advances too and its next
                // routed message does not reuse this number.
                ref int counter = ref field(routed);
                number = counter;
                counter = checked(number + 1);
                return number;
            }
            number = _ownMessageNumber;
            // Checked: reaching int.MaxValue throws instead of wrapping to a negative number.
            _ownMessageNumber = checked(number + 1);
            return number;
        }

        public int QueuedBytes(long peerId)
        {
            var socket = ZNet.instance?.GetPeer(peerId)?.m_socket;
            if (socket != null)
                return socket.GetSendQueueSize();
            // -1 means the peer or its socket is unknown, which an empty queue (0) would not say.
            return -1;
        }

        public void Disconnect(long peerId)
        {
            var net = ZNet.instance;
            var peer = net?.GetPeer(peerId);
            if (net == null || peer == null)
                return;
            _kick(net, peer);
        }

        // A frame is a little-endian length followed by exactly that many bytes.
        private static byte[] ExtractFrame(ZPackage parameters)
        {
            if (parameters == null)
                return Array.Empty<byte>();
            var raw = parameters.GetArray();
            if (raw.Length < 4)
                return Array.Empty<byte>();
            // Assembled little-endian: bytes 03 00 00 00 give 3. A set top bit makes it negative,
            // which the check below rejects.
            int length = raw[0] | raw[1] << 8 | raw[2] << 16 | raw[3] << 24;
            // The length must account for every remaining byte, so trailing bytes or frames over
            // 8192 bytes yield an empty frame.
            if (length < 0 || length > 8192 || length != raw.Length - 4)
                return Array.Empty<byte>();
            var frame = new byte[length];
            Buffer.BlockCopy(raw, 4, frame, 0, length);
            return frame;
        }

        private static string SafeHostName(ZNetPeer peer)
        {
            try
            {
                return peer.m_socket?.GetHostName() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // The first 32 bytes in hex, and the total length.
        private static string Hex(byte[] bytes)
        {
            var text = new StringBuilder();
            // A 40-byte array gives 64 hex digits, then "...", then " (40 bytes)".
            for (int i = 0; i < bytes.Length && i < 32; i++)
                text.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            if (bytes.Length > 32)
                text.Append("...");
            return text.Append(" (").Append(bytes.Length).Append(" bytes)").ToString();
        }

        // Round-trips a small frame through the game's own parameter packing and
        // routed-message writer and reader, and decides whether the direct path
        // packs parameters identically.
        private bool CheckParameterLayout()
        {
            // Three distinct non-zero bytes, so any shift or truncation in the round trip is
            // visible.
            var probe = new byte[] { 7, 8, 9 };
            try
            {
                var serialize = AccessTools.Method(typeof(ZRpc), "Serialize", new[] { typeof(object[]), typeof(ZPackage).MakeByRefType() })
                                ?? throw new MissingMethodException("ZRpc.Serialize(object[], ref ZPackage)");
                var arguments = new object[] { WrapFrame(probe), new ZPackage() };
                // Serialize writes its result through a ref parameter, which reflection returns in
                // arguments[1].
                serialize.Invoke(null, arguments);

                var written = new ZRoutedRpc.RoutedRPCData
                {
                    m_msgID = 1L,
                    m_senderPeerID = 2L,
                    m_targetPeerID = 3L,
                    m_methodHash = _hashPlayer,
                    m_parameters = (ZPackage)arguments[1],
                };
                var package = new ZPackage();
                written.Serialize(package);

                var read = new ZRoutedRpc.RoutedRPCData();
                read.Deserialize(new ZPackage(package.GetArray()));
                var frame = ExtractFrame(read.m_parameters);
                // Networking goes on only if the game's writer and reader give back exactly the
                // probe bytes.
                if (frame.Length == 3 && frame[0] == 7 && frame[1] == 8 && frame[2] == 9)
                {
                    // Direct sends are used only when Parameters packs byte for byte as the game
                    // does; otherwise Send falls back to InvokeRoutedRPC.
                    _direct = ((ZPackage)arguments[1]).GetArray().AsSpan().SequenceEqual(Parameters(probe).GetArray());
                    return true;
                }

                _log.Failure("ALIVE network: the game carries routed-RPC parameters differently from what ALIVE expects (" + Hex(read.m_parameters.GetArray()) + "), so ALIVE networking is off.", null);
                return false;
            }
            catch (Exception e)
            {
                _log.Failure("ALIVE network: could not verify how the game carries routed-RPC parameters, so ALIVE networking is off. " + e.Message, e);
                return false;
            }
        }

        internal static object[] WrapFrame(byte[] frame)
        {
            // One package argument, which the game's RPC packing then length-prefixes.
            return new object[] { new ZPackage(frame) };
        }

        private bool CheckMethodHashOffset()
        {
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = 1L,
                m_senderPeerID = 2L,
                m_targetPeerID = 3L,
                m_methodHash = _hashPlayer,
                m_parameters = new ZPackage(),
            };
            var written = new ZPackage();
            data.Serialize(written);
            // A fresh package over the written bytes reads from position zero.
            var package = new ZPackage(written.GetArray());
            if (package.Size() < MethodHashOffset + 4)
                return false;
            package.SetPos(MethodHashOffset);
            return package.ReadInt() == _hashPlayer;
        }
    }
}
