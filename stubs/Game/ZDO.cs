// Stand-in for the game: its saved objects (ZDO), their manager, the views that tie them to GameObjects
// (ZNetView) and the scene of prefabs (ZNetScene). Sync.cs shares the objects between the server and its games.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid = ZDOID.None;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public bool Valid => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; DataRevision++; ZDOMan.instance?.Refile(this); }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; DataRevision++; }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; OwnerRevision++; }
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    private static int H(string name) => name.GetStableHashCode();

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        map[hash] = value;
        DataRevision++;
    }

    public void Set(string name, float value) => Set(H(name), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(string name, Vector3 value) => Set(H(name), value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(string name, Quaternion value) => Set(H(name), value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(string name, int value) => Set(H(name), value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, int value, bool okForNotOwner) => Set(hash, value);
    public void Set(string name, long value) => Set(H(name), value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, bool value) => Set(H(name), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, string value) => Set(H(name), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(string name, byte[] bytes) => Set(H(name), bytes);
    public void Set(int hash, byte[] bytes) => Put(m_byteArrays, hash, bytes);
    public void Set(string name, ZDOID id)
    {
        Set(name + "_u", id.UserID);
        Set(name + "_i", (long)id.ID);
    }

    private static T Get<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out var v) ? v : defaultValue;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(H(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(H(name), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(H(name), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(m_quats, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(H(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(H(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(H(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(H(name), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_byteArrays, hash, defaultValue);
    public ZDOID GetZDOID(string name) => new ZDOID(GetLong(name + "_u"), (uint)GetLong(name + "_i"));

    public override string ToString() => m_uid.ToString();
}

public static class ZDOVars
{
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_despawnInDay = "despawn_in_day".GetStableHashCode();
    public static readonly int s_modelIndex = "model_index".GetStableHashCode();
    public static readonly int s_hairItem = "hair_item".GetStableHashCode();
    public static readonly int s_beardItem = "beard_item".GetStableHashCode();
    public static readonly int s_skinColor = "skin_color".GetStableHashCode();
    public static readonly int s_hairColor = "hair_color".GetStableHashCode();
    public static readonly int s_helmetItem = "helmet_item".GetStableHashCode();
    public static readonly int s_chestItem = "chest_item".GetStableHashCode();
    public static readonly int s_legItem = "leg_item".GetStableHashCode();
    public static readonly int s_shoulderItem = "shoulder_item".GetStableHashCode();
    public static readonly int s_utilityItem = "utility_item".GetStableHashCode();
    public static readonly int s_rightItem = "right_item".GetStableHashCode();
    public static readonly int s_leftItem = "left_item".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public partial class ZDOMan
{
    public static ZDOMan instance;

    private uint m_nextUid = 1U;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    /// <summary>Called with each object as it is destroyed.</summary>
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan() => instance = this;

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do id = new ZDOID(GetSessionID(), m_nextUid++);
        while (m_objectsByID.ContainsKey(id));
        var zdo = CreateZDO(id, position);
        zdo.SetOwner(GetSessionID());
        zdo.SetPrefab(prefabHash);
        return zdo;
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = CreateZDO(uid, position);
        zdo.SetOwner(GetSessionID());
        if (prefabHash != 0) zdo.SetPrefab(prefabHash);
        return zdo;
    }

    internal ZDO CreateZDO(ZDOID uid, Vector3 position)
    {
        var zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        m_objectsByID[uid] = zdo;
        Refile(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        Refile(zdo);
        Forget(zdo);
        m_onZDODestroyed?.Invoke(zdo);
    }

    /// <summary>
    /// Empty in this stub, so nothing is sent. In the game, both overloads push the object out to
    /// peers right away: the first to everyone, the second to the one peer named.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }

    /// <summary>Fills the list with every object of the prefab; true when the whole list is done (here, at once).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        // This stub finishes in one call and moves the index past every value, so a caller's loop
        // stops at once. The game instead walks its sectors a few at a time over many calls. It
        // returns false until the last call, and only then is the list complete.
        index = int.MaxValue;
        return true;
    }

    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var at = zdo.GetSector();
            if (Math.Abs(at.x - sector.x) > area || Math.Abs(at.y - sector.y) > area) continue;
            if (zdo.Distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
            else sectorObjects.Add(zdo);
        }
    }
}

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    public ZDO.ObjectType m_type;
    public bool m_persistent;
    public bool m_distant;
    internal ZDO m_zdo;
    private Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // Each object answers its own calls: the engine does not copy a private field into a copy of its prefab.
        m_functions = new Dictionary<int, Action<long, ZPackage>>();
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null)
        {
            // Made for an object that already is (ZNetScene.CreateObjects): bound to it, as it is.
            m_zdo = s_initZDO;
            s_initZDO = null;
            ZNetScene.instance?.AddInstance(m_zdo, this);
            LoadFields();
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.Type = m_type;
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.Valid;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);
    public void Register(string name, Action<long, ZPackage> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>A call on this object, sent to its owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out var f)) f(data.m_senderPeerID, data.m_parameters);
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) =>
        m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        var view = FindInstance(zdo);
        return view == null ? null : view.gameObject;
    }

    /// <summary>Destroys the object and its saved object.</summary>
    public void Destroy(GameObject go)
    {
        var view = go == null ? null : go.GetComponent<ZNetView>();
        var zdo = view == null ? null : view.GetZDO();
        if (zdo != null)
        {
            RemoveInstance(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }
}
