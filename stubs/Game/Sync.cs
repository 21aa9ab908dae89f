// Stand-in for the game: its networking's share of the world. Each object's saved data (ZDO: id, prefab, place,
// owner, values, revisions) goes from the process that changed it to the server, and from the server to every other
// joined game, when it is made, changed or destroyed; a game that joins gets every object first. Each process makes
// an instance of an object whose prefab it knows (as ZNetScene does), moves it with its object (the owner moves the
// object), and destroys it with its object. The world's clock is the server's and reaches the games.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZDO
{
    /// <summary>Everything but the id, which the caller writes.</summary>
    internal void Write(ZPackage pkg)
    {
        pkg.Write(OwnerRevision);
        pkg.Write(m_owner);
        pkg.Write(DataRevision);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        WriteMap(pkg, m_floats, v => pkg.Write(v));
        WriteMap(pkg, m_vec3, v => pkg.Write(v));
        WriteMap(pkg, m_quats, v => pkg.Write(v));
        WriteMap(pkg, m_ints, v => pkg.Write(v));
        WriteMap(pkg, m_longs, v => pkg.Write(v));
        WriteMap(pkg, m_strings, v => pkg.Write(v));
        WriteMap(pkg, m_byteArrays, v => pkg.Write(v));
    }

    private static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, System.Action<T> write)
    {
        pkg.Write(map.Count);
        foreach (var kv in map)
        {
            pkg.Write(kv.Key);
            write(kv.Value);
        }
    }

    /// <summary>Reads what Write wrote. The owner is taken when its revision is newer than this one's, the data when
    /// its revision is newer (or the object is new here). Gives the revisions read.</summary>
    internal void Read(ZPackage pkg, bool isNew, out uint dataRevision, out ushort ownerRevision)
    {
        ownerRevision = pkg.ReadUShort();
        long owner = pkg.ReadLong();
        dataRevision = pkg.ReadUInt();
        int prefab = pkg.ReadInt();
        var position = pkg.ReadVector3();
        var rotation = pkg.ReadQuaternion();
        bool persistent = pkg.ReadBool();
        bool distant = pkg.ReadBool();
        var type = (ObjectType)pkg.ReadInt();
        bool takeData = isNew || dataRevision > DataRevision;
        ReadMap(pkg, m_floats, takeData, pkg.ReadSingle);
        ReadMap(pkg, m_vec3, takeData, pkg.ReadVector3);
        ReadMap(pkg, m_quats, takeData, pkg.ReadQuaternion);
        ReadMap(pkg, m_ints, takeData, pkg.ReadInt);
        ReadMap(pkg, m_longs, takeData, pkg.ReadLong);
        ReadMap(pkg, m_strings, takeData, pkg.ReadString);
        ReadMap(pkg, m_byteArrays, takeData, pkg.ReadByteArray);
        if (isNew || ownerRevision > OwnerRevision)
        {
            m_owner = owner;
            OwnerRevision = ownerRevision;
        }
        if (!takeData) return;
        m_prefab = prefab;
        m_position = position;
        m_rotation = rotation;
        Persistent = persistent;
        Distant = distant;
        Type = type;
        DataRevision = dataRevision;
    }

    private static void ReadMap<T>(ZPackage pkg, Dictionary<int, T> map, bool take, System.Func<T> read)
    {
        int count = pkg.ReadInt();
        if (take) map.Clear();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            var value = read();
            if (take) map[key] = value;
        }
    }
}

public partial class ZDOMan
{
    // What each peer is known to hold of each object (its data and owner revisions), and the destroys it is owed.
    private readonly Dictionary<long, Dictionary<ZDOID, (uint, ushort)>> m_peerHas = new Dictionary<long, Dictionary<ZDOID, (uint, ushort)>>();
    private readonly Dictionary<long, List<ZDOID>> m_peerDestroys = new Dictionary<long, List<ZDOID>>();

    internal IEnumerable<ZDO> Objects() => m_objectsByID.Values.ToList();

    /// <summary>A peer joins: it is owed every object.</summary>
    internal void AddPeer(ZNetPeer peer)
    {
        m_peerHas[peer.m_uid] = new Dictionary<ZDOID, (uint, ushort)>();
        m_peerDestroys[peer.m_uid] = new List<ZDOID>();
        peer.m_rpc.Register("ZDOData", (rpc, pkg) => RPC_ZDOData(peer, pkg.ReadPackage()));
        peer.m_rpc.Register("DestroyZDO", (rpc, pkg) => RPC_DestroyZDO(peer, pkg.ReadPackage()));
    }

    /// <summary>A peer leaves. On the server its character leaves the world with it, and the server takes over the
    /// other objects it ran. A game that loses its server leaves its world, all but its player.</summary>
    internal void RemovePeer(ZNetPeer peer, bool server)
    {
        m_peerHas.Remove(peer.m_uid);
        m_peerDestroys.Remove(peer.m_uid);
        if (!server)
        {
            var me = Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            foreach (var zdo in Objects().Where(z => z.m_uid != me)) DestroyZDO(zdo);
            return;
        }
        foreach (var zdo in Objects().Where(z => z.GetOwner() == peer.m_uid))
        {
            if (zdo.m_uid == peer.m_characterID) DestroyZDO(zdo);
            else zdo.SetOwner(GetSessionID());
        }
    }

    // From DestroyZDO: every peer that holds the object is told, the one that told this process too: should its data
    // have been on the way here meanwhile, the copy made of it goes as well.
    private void Forget(ZDO zdo)
    {
        foreach (var peer in m_peerHas)
            if (peer.Value.Remove(zdo.m_uid)) m_peerDestroys[peer.Key].Add(zdo.m_uid);
    }

    /// <summary>Each frame: every peer gets the objects it does not hold as they are here, and the destroys it is owed.
    /// A game sends to its server; the server hands on to each other game.</summary>
    internal void SendZDOs(List<ZNetPeer> peers)
    {
        foreach (var peer in peers)
        {
            if (!peer.IsReady() || !m_peerHas.TryGetValue(peer.m_uid, out var has)) continue;
            var data = new ZPackage();
            var sent = new List<ZDO>();
            foreach (var zdo in m_objectsByID.Values)
            {
                if (has.TryGetValue(zdo.m_uid, out var held) && held == (zdo.DataRevision, zdo.OwnerRevision)) continue;
                sent.Add(zdo);
                has[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision);
            }
            if (sent.Count > 0)
            {
                data.Write(sent.Count);
                foreach (var zdo in sent)
                {
                    data.Write(zdo.m_uid);
                    zdo.Write(data);
                }
                peer.m_rpc.Invoke("ZDOData", data);
            }
            var destroys = m_peerDestroys[peer.m_uid];
            if (destroys.Count == 0) continue;
            var gone = new ZPackage();
            gone.Write(destroys.Count);
            foreach (var id in destroys) gone.Write(id);
            destroys.Clear();
            peer.m_rpc.Invoke("DestroyZDO", gone);
        }
    }

    private void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        m_peerHas.TryGetValue(peer.m_uid, out var has);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var id = pkg.ReadZDOID();
            var zdo = GetZDO(id);
            bool isNew = zdo == null;
            if (isNew) zdo = new ZDO { m_uid = id };
            zdo.Read(pkg, isNew, out uint dataRevision, out ushort ownerRevision);
            if (isNew) m_objectsByID[id] = zdo;
            Refile(zdo);
            if (has != null) has[id] = (dataRevision, ownerRevision);
        }
    }

    private void RPC_DestroyZDO(ZNetPeer peer, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) DestroyZDO(GetZDO(pkg.ReadZDOID()));
    }
}

public partial class ZNetView
{
    // The object the next view to wake is bound to, instead of a new one.
    internal static ZDO s_initZDO;
}

public partial class ZNetScene
{
    private readonly HashSet<ZDO> m_noPrefab = new HashSet<ZDO>();
    private int m_prefabsKnown = -1;

    /// <summary>Each frame: an instance whose object is gone is destroyed; an instance follows its object, or (on the
    /// owner) the object follows its instance; an object with no instance whose prefab is known gets one.</summary>
    internal void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (var pair in m_instances.ToList())
        {
            var zdo = pair.Key;
            var view = pair.Value;
            if (!view) continue;
            if (!zdo.Valid)
            {
                m_instances.Remove(zdo);
                Debug.Log("ZNetScene: " + Utils.GetPrefabName(view.gameObject) + " for object " + zdo.m_uid + " is gone with its object");
                Object.Destroy(view.gameObject);
                continue;
            }
            var t = view.transform;
            if (zdo.IsOwner())
            {
                if (t.position != zdo.GetPosition()) zdo.SetPosition(t.position);
                if (t.rotation != zdo.GetRotation()) zdo.SetRotation(t.rotation);
            }
            else if (t.position != zdo.GetPosition() || t.rotation != zdo.GetRotation())
                t.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
        }
        if (m_prefabsKnown != m_prefabs.Count + m_nonNetViewPrefabs.Count) m_noPrefab.Clear();
        m_prefabsKnown = m_prefabs.Count + m_nonNetViewPrefabs.Count;
        foreach (var zdo in ZDOMan.instance.Objects())
        {
            if (FindInstance(zdo) != null || m_noPrefab.Contains(zdo)) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null)
            {
                m_noPrefab.Add(zdo);
                continue;
            }
            ZNetView.s_initZDO = zdo;
            GameObject made;
            try
            {
                made = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            }
            finally
            {
                ZNetView.s_initZDO = null;
            }
            // A prefab kept inactive wakes later; its view is bound now.
            var view = made.GetComponent<ZNetView>();
            if (view.m_zdo == null)
            {
                view.m_zdo = zdo;
                AddInstance(zdo, view);
            }
            Debug.Log("ZNetScene: made " + prefab.name + " for object " + zdo.m_uid + " (owner " + zdo.GetOwner() + ")");
        }
    }
}

public partial class ZNet
{
    private float m_timeSentAt;

    /// <summary>Sets the world's clock. The server's clock is the world's: its games are told at once.</summary>
    public void SetNetTime(double time)
    {
        m_netTime = time;
        if (m_isServer) SendNetTime();
    }

    private void SendNetTime()
    {
        m_timeSentAt = Time.time;
        foreach (var peer in m_peers) peer.m_rpc.Invoke("NetTime", m_netTime);
    }

    // A peer joins: the objects, and on a game the server's clock.
    private void JoinWorld(ZNetPeer peer)
    {
        ZDOMan.instance?.AddPeer(peer);
        if (!m_isServer) peer.m_rpc.Register("NetTime", (rpc, pkg) => RPC_NetTime(pkg.ReadDouble()));
    }

    private void RPC_NetTime(double time)
    {
        // A jump (the server's clock set) is said; the steady ticks are not.
        if (System.Math.Abs(time - m_netTime) > 5.0)
            Debug.Log("ZNet: the server's clock is at " + time.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s"
                + (EnvMan.instance != null ? " (day " + (long)(time / EnvMan.instance.m_dayLengthSec) + ")" : string.Empty));
        m_netTime = time;
    }

    private void LeaveWorld(ZNetPeer peer) => ZDOMan.instance?.RemovePeer(peer, m_isServer);

    // After the peers' calls: the instances follow the objects, the objects go out, and each second the server's clock.
    private void SyncWorld()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.CreateDestroyObjects();
        ZDOMan.instance?.SendZDOs(m_peers);
        if (m_isServer && Time.time - m_timeSentAt >= 1f) SendNetTime();
    }
}
