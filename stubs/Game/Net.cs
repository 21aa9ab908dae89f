// Stand-in for the host: the game's networking. A server and its clients, each in its own process, talk over a
// loopback TCP socket: each connection is a peer with its own ZRpc, and routed messages (ZRoutedRpc) travel as the
// "RoutedRPC" call, arriving through ZRoutedRpc.RPC_RoutedRPC. A client says who it is (platform id, character) first.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    int GetCurrentSendRate();
    bool IsHost();
    void Dispose();
    bool GotNewData();
    void Close();
    string GetEndPointString();
    string GetHostName();
}

public class ZRpc : IDisposable
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) => m_socket = socket;

    public bool IsConnected() => m_socket.IsConnected();

    /// <summary>A call by name: its handler gets the package of the call's parameters.</summary>
    public void Register(string name, Action<ZRpc, ZPackage> f) => m_functions[name.GetStableHashCode()] = f;

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Packs parameters one after another; a package as its length and bytes.</summary>
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (var p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case uint u: pkg.Write(u); break;
                case long l: pkg.Write(l); break;
                case ulong ul: pkg.Write(ul); break;
                case float f: pkg.Write(f); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case byte by: pkg.Write(by); break;
                case short s: pkg.Write(s); break;
                case string str: pkg.Write(str); break;
                case ZPackage z: pkg.Write(z); break;
                case byte[] bytes: pkg.Write(bytes); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion q: pkg.Write(q); break;
                case ZDOID id: pkg.Write(id); break;
                case Vector2i v2: pkg.Write(v2); break;
                case HitData hit: hit.Serialize(ref pkg); break;
                case List<string> list:
                    pkg.Write(list.Count);
                    foreach (var item in list) pkg.Write(item);
                    break;
                default: throw new ArgumentException("ZRpc cannot pack a " + (p?.GetType().Name ?? "null"));
            }
        }
    }

    /// <summary>Handles every call that has arrived; false once the connection is gone.</summary>
    public bool Update(float dt)
    {
        // dt is not used here: the game's ZRpc uses it to send pings and to drop a silent
        // connection, while this one ends only when the socket closes.
        if (!m_socket.IsConnected()) return false;
        while (m_socket.GotNewData())
        {
            var pkg = m_socket.Recv();
            if (pkg == null) break;
            int hash = pkg.ReadInt();
            if (m_functions.TryGetValue(hash, out var f)) f(this, pkg);
        }
        return m_socket.IsConnected();
    }

    public void Dispose() => m_socket.Dispose();
}

public class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = string.Empty;
    public int m_simulationDistance = 4;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(m_socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;

    // The character's saved position when it has one.
    public Vector3 GetRefPos()
    {
        // The game's ZNetPeer.GetRefPos returns the reference position the client last reported,
        // while this stub prefers the character object's current position and falls back to
        // m_refPos only when no such object is found.
        var zdo = ZDOMan.instance?.GetZDO(m_characterID);
        return zdo != null ? zdo.GetPosition() : m_refPos;
    }

    public void Dispose() => m_rpc.Dispose();
}

public class World
{
    public string m_name = string.Empty;
    public string m_seedName = string.Empty;
    public int m_seed;
    public long m_uid;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long _uid;
    private static World _world;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal bool m_isServer;
    // The world clock in seconds: a new world starts on the morning of its second day.
    internal double m_netTime = 1560.0;
    internal ALIVE.Stubs.Network m_network;

    public static World World => _world;

    internal static void SetIdentity(long uid, World world)
    {
        _uid = uid;
        _world = world;
    }

    /// <summary>This process's peer id.</summary>
    public static long GetUID() => _uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    public bool IsServer() => m_isServer;
    public DateTime GetTime() => new DateTime((long)(m_netTime * 1000.0) * 10000L);
    public double GetTimeSeconds() => m_netTime;
    public string GetWorldName() => _world?.m_name ?? string.Empty;
    public List<ZNetPeer> GetPeers() => m_peers.ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public bool IsConnected(long uid) => uid == _uid || GetPeer(uid) != null;

    /// <summary>The ids in adminlist.txt at the root, one a line ("//" starts a comment).</summary>
    public List<string> GetAdminList() => ReadList("adminlist.txt");
    public bool IsAdmin(string hostName) => GetAdminList().Contains(hostName);

    private static List<string> ReadList(string file)
    {
        var path = Path.Combine(BepInEx.Paths.GameRootPath, file);
        if (!File.Exists(path)) return new List<string>();
        return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//", StringComparison.Ordinal)).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalKick(ZNetPeer peer)
    {
        if (peer == null) return;
        Debug.Log("Kicking " + peer.m_playerName);
        peer.m_rpc.Invoke("Kicked");
        Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) return;
        ZRoutedRpc.instance?.RemovePeer(peer);
        m_peers.Remove(peer);
        LeaveWorld(peer);
        peer.m_socket.Close();
        peer.Dispose();
    }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        JoinWorld(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    /// <summary>Each frame: new connections join, every peer's calls are handled, lost ones leave, the clock moves on, the world is shared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_netTime += Time.deltaTime;
        m_network?.Pump(this);
        foreach (var peer in m_peers.ToList())
            if (!peer.m_rpc.Update(Time.deltaTime))
            {
                Disconnect(peer);
                if (peer.m_server) ALIVE.Stubs.GameWorld.Lost();
            }
        SyncWorld();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (var peer in m_peers.ToList()) Disconnect(peer);
        m_network?.Dispose();
        if (instance == this) instance = null;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public Action<long> m_onNewPeer;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("RoutedRPC", (rpc, pkg) => RPC_RoutedRPC(rpc, pkg.ReadPackage()));
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    /// <summary>A routed call: its handler gets the sender's id and the package of its parameters.</summary>
    public void Register(string name, Action<long, ZPackage> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    // Sends a routed call on: a server to its target (or everyone but the sender), a client to its server.
    private void RouteRPC(RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (var peer in m_peers)
        {
            if (!peer.IsReady() || peer.m_uid == data.m_senderPeerID) continue;
            if (m_server ? data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid : peer.m_server)
                peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out var f)) f(data.m_senderPeerID, data.m_parameters);
            return;
        }
        var zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        var view = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(data);
    }

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        /// <summary>Message id, sender, target (8 bytes each), target object (8 + 4), method hash at byte 36, then the parameters.</summary>
        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }
}

namespace ALIVE.Stubs
{
    /// <summary>One TCP connection: packages go out as an int32 length and their bytes, and come in on a reader thread.</summary>
    public sealed class LoopbackSocket : ISocket
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly ConcurrentQueue<ZPackage> _received = new ConcurrentQueue<ZPackage>();
        private readonly object _sendLock = new object();
        private volatile bool _open = true;
        private int _queued;

        public LoopbackSocket(TcpClient client, string hostName)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            HostName = hostName;
        }

        public string HostName { get; set; }

        internal void StartReading() => new Thread(ReadLoop) { IsBackground = true, Name = "socket " + HostName }.Start();

        private void ReadLoop()
        {
            try
            {
                while (_open)
                {
                    var pkg = ReadOne();
                    if (pkg == null) break;
                    _received.Enqueue(pkg);
                }
            }
            catch (Exception)
            {
            }
            _open = false;
        }

        /// <summary>Blocks for the next package; null when the other side has gone.</summary>
        internal ZPackage ReadOne()
        {
            var head = new byte[4];
            if (!Fill(head)) return null;
            int length = BitConverter.ToInt32(head, 0);
            if (length < 0 || length > 64 * 1024 * 1024) return null;
            var body = new byte[length];
            return Fill(body) ? new ZPackage(body) : null;
        }

        private bool Fill(byte[] buffer)
        {
            for (int at = 0; at < buffer.Length;)
            {
                int n = _stream.Read(buffer, at, buffer.Length - at);
                if (n <= 0) return false;
                at += n;
            }
            return true;
        }

        public bool IsConnected() => _open || !_received.IsEmpty;

        public void Send(ZPackage pkg)
        {
            if (!_open) return;
            var data = pkg.GetArray();
            Interlocked.Add(ref _queued, data.Length);
            try
            {
                lock (_sendLock)
                {
                    _stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                    _stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception)
            {
                _open = false;
            }
            finally
            {
                Interlocked.Add(ref _queued, -data.Length);
            }
        }

        public ZPackage Recv() => _received.TryDequeue(out var pkg) ? pkg : null;
        public bool GotNewData() => !_received.IsEmpty;
        public int GetSendQueueSize() => Volatile.Read(ref _queued);
        public int GetCurrentSendRate() => 0;
        public bool IsHost() => false;
        public string GetEndPointString() => _client.Client?.RemoteEndPoint?.ToString() ?? string.Empty;

        /// <summary>The platform id the other side gave when it connected.</summary>
        public string GetHostName() => HostName;

        public void Close()
        {
            _open = false;
            try { _client.Close(); } catch (Exception) { }
        }

        public void Dispose() => Close();
    }

    /// <summary>The connections of one process: a server listens, a client connects once.</summary>
    public sealed class Network : IDisposable
    {
        private readonly ConcurrentQueue<ZNetPeer> _joining = new ConcurrentQueue<ZNetPeer>();
        private TcpListener _listener;

        /// <summary>A server: each client's first package says its peer id, platform id, character name and character.</summary>
        public static Network Listen(int port)
        {
            var network = new Network { _listener = new TcpListener(IPAddress.Loopback, port) };
            network._listener.Start();
            new Thread(network.AcceptLoop) { IsBackground = true, Name = "listener" }.Start();
            return network;
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Greet(client)) { IsBackground = true }.Start();
            }
        }

        private void Greet(TcpClient client)
        {
            try
            {
                var socket = new LoopbackSocket(client, string.Empty);
                var hello = socket.ReadOne();
                if (hello == null || hello.ReadString() != "hello") { socket.Close(); return; }
                long uid = hello.ReadLong();
                socket.HostName = hello.ReadString();
                var peer = new ZNetPeer(socket, false)
                {
                    m_uid = uid,
                    m_playerName = hello.ReadString(),
                    m_characterID = hello.ReadZDOID(),
                    m_refPos = hello.ReadVector3(),
                };
                _joining.Enqueue(peer);
            }
            catch (Exception)
            {
                client.Close();
            }
        }

        /// <summary>A client: says who it is, waits for the server's id and clock, and gives the server's peer.</summary>
        public static Network Connect(string address, long uid, string platformId, string characterName, ZDOID character, Vector3 position, out double serverTime)
        {
            int colon = address.LastIndexOf(':');
            var client = new TcpClient();
            client.Connect(address.Substring(0, colon), int.Parse(address.Substring(colon + 1), System.Globalization.CultureInfo.InvariantCulture));
            var socket = new LoopbackSocket(client, address);
            var hello = new ZPackage();
            hello.Write("hello");
            hello.Write(uid);
            hello.Write(platformId);
            hello.Write(characterName);
            hello.Write(character);
            hello.Write(position);
            socket.Send(hello);
            var welcome = socket.ReadOne() ?? throw new IOException("The server closed the connection.");
            if (welcome.ReadString() != "welcome") throw new IOException("The server did not welcome this client.");
            var peer = new ZNetPeer(socket, true) { m_uid = welcome.ReadLong(), m_playerName = "server" };
            peer.m_rpc.Register("Kicked", (rpc, pkg) => GameWorld.Kicked());
            serverTime = welcome.ReadDouble();
            // The server's world, so the game's ground is the server's.
            var world = new World { m_name = welcome.ReadString(), m_seed = welcome.ReadInt() };
            world.m_seedName = world.m_name;
            ZNet.SetIdentity(uid, world);
            new WorldGenerator(world);
            socket.StartReading();
            var network = new Network();
            network._joining.Enqueue(peer);
            return network;
        }

        // On the main thread, from ZNet.Update.
        internal void Pump(ZNet net)
        {
            while (_joining.TryDequeue(out var peer))
            {
                if (net.IsServer())
                {
                    // The server knows the character the client made, as the game syncs it.
                    if (!peer.m_characterID.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(peer.m_characterID) == null)
                    {
                        var zdo = ZDOMan.instance.CreateZDO(peer.m_characterID, peer.m_refPos);
                        zdo.SetPrefab("Player".GetStableHashCode());
                        zdo.SetOwner(peer.m_uid);
                        zdo.Persistent = true;
                        zdo.Set("playerName", peer.m_playerName);
                        // Until the game's own object for it arrives, which is newer.
                        zdo.DataRevision = 0;
                    }
                    var welcome = new ZPackage();
                    welcome.Write("welcome");
                    welcome.Write(ZNet.GetUID());
                    welcome.Write(net.GetTimeSeconds());
                    welcome.Write(ZNet.World.m_name);
                    welcome.Write(ZNet.World.m_seed);
                    peer.m_socket.Send(welcome);
                    ((LoopbackSocket)peer.m_socket).StartReading();
                    Debug.Log("Got connection from " + peer.m_socket.GetHostName() + " (" + peer.m_playerName + ", peer " + peer.m_uid + ")");
                }
                net.AddPeer(peer);
            }
        }

        public void Dispose()
        {
            try { _listener?.Stop(); } catch (Exception) { }
        }
    }
}
