// Stand-in for the game: building pieces and the world's props and resource nodes (doors, chests, stands, portals,
// beds, chairs, stations, trees, rocks ...). They hold the fields the plug-ins read; the methods the plug-ins patch
// are here with their parameters. A smelter, a cooking station and a fermenter take what a use gives them from the
// user's pack and work it on the world's clock, on the game that owns them, keeping it on their objects as the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    [Serializable]
    public class Requirement
    {
        public int m_amount = 1;
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    private ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    // What a use did, in the log.
    internal static bool Used(Component thing, Humanoid who, string what)
    {
        Debug.Log("[game] " + Who(who) + " " + what + " " + thing.GetComponent<ZNetView>()?.GetZDO()?.m_uid);
        return true;
    }

    internal static string Who(Humanoid who) => who is Player player ? player.GetPlayerName() : who.GetHoverName();

    // A station's use takes one of the first item in the user's pack that it takes; that item's prefab name, or null.
    internal static string TakeOne(Humanoid user, IEnumerable<ItemDrop> takes)
    {
        foreach (var from in takes)
        {
            var item = from == null ? null : user.GetInventory().GetItem(from.gameObject.name, -1, true);
            if (item == null) continue;
            user.GetInventory().RemoveItem(item, 1);
            return from.gameObject.name;
        }
        return null;
    }

    // What a station makes comes out beside it, as the game drops it.
    internal static void Make(Component station, ItemDrop item, int count)
    {
        for (int i = 0; i < count; i++) Instantiate(item.gameObject, station.transform.position + station.transform.forward + Vector3.up * 0.5f, Quaternion.identity);
        Debug.Log("[game] " + Utils.GetPrefabName(station.gameObject) + " " + station.GetComponent<ZNetView>()?.GetZDO()?.m_uid + " makes " + count + " " + item.gameObject.name);
    }

    // The world's clock, which the server sets.
    internal static long Now() => ZNet.instance.GetTime().Ticks;
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register("RPC_Damage", (sender, pkg) =>
        {
            var hit = new HitData();
            hit.Deserialize(ref pkg);
            RPC_Damage(sender, hit);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit != null) ApplyDamage(hit.GetTotalDamage());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        var zdo = m_nview?.GetZDO();
        if (zdo == null) return false;
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public class Door : MonoBehaviour, Interactable
{
    public string m_name = "door";

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register("UseDoor", (sender, pkg) => RPC_UseDoor(sender, pkg.ReadBool()));
    }

    // A use asks the door's owner to open it (the way the user faces) or shut it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        Debug.Log("[game] " + Piece.Who(character) + " uses " + m_name + " " + m_nview.GetZDO().m_uid);
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f);
        return true;
    }

    // Opens a shut door and shuts an open one.
    private void RPC_UseDoor(long sender, bool forward)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? (forward ? 1 : -1) : 0);
        Debug.Log("[game] " + m_name + " " + zdo.m_uid + (zdo.GetInt(ZDOVars.s_state) != 0 ? " opens" : " shuts"));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    public void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && Piece.Used(this, character, "opens " + m_name);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ItemStand : MonoBehaviour, Interactable
{
    public string m_name = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Piece.Used(this, user, "takes from the item stand");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => item != null && Piece.Used(this, user, "puts an item on the item stand");
}

public class TeleportWorld : MonoBehaviour, Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => !hold && Piece.Used(this, human, "sets the portal's tag");

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player) { }
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableTerrainOps) return;
    }
}

public class Sign : MonoBehaviour
{
    public string m_name = "Sign";
    private ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void SetText(string text) => m_nview?.GetZDO()?.Set("text", text);
}

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
}

public class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
    public int m_useAnimation;
}

// A use puts one raw item of the pack on a free slot ("slot0" ... holds its prefab name, and as a long the world's time
// it went on); the owner turns it into the cooked item once its cooking time has passed on the world's clock.
public class CookingStation : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = string.Empty;
    public Transform[] m_slots = Array.Empty<Transform>();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private float m_updateTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register("RPC_AddItem", (sender, pkg) => RPC_AddItem(sender, pkg.ReadString()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (Free() < 0) return Piece.Used(this, user, "finds no free slot on " + Utils.GetPrefabName(gameObject));
        string raw = Piece.TakeOne(user, m_conversion.Select(c => c.m_from));
        if (raw == null) return Piece.Used(this, user, "has nothing to cook on " + Utils.GetPrefabName(gameObject));
        m_nview.InvokeRPC("RPC_AddItem", raw);
        return Piece.Used(this, user, "puts " + raw + " on " + Utils.GetPrefabName(gameObject));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private int Free() => Enumerable.Range(0, m_slots.Length).FirstOrDefault(i => m_nview.GetZDO().GetString("slot" + i).Length == 0, -1);

    private void RPC_AddItem(long sender, string raw)
    {
        int slot = m_nview.IsOwner() ? Free() : -1;
        if (slot < 0) return;
        m_nview.GetZDO().Set("slot" + slot, raw);
        m_nview.GetZDO().Set("slot" + slot, Piece.Now());
    }

    // Once a second the owner cooks what has been on long enough.
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || (m_updateTimer -= Time.deltaTime) > 0f) return;
        m_updateTimer = 1f;
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            var c = m_conversion.FirstOrDefault(k => k.m_from != null && k.m_from.gameObject.name == zdo.GetString("slot" + i));
            if (c == null || Piece.Now() - zdo.GetLong("slot" + i) < (long)(c.m_cookTime * TimeSpan.TicksPerSecond)) continue;
            zdo.Set("slot" + i, c.m_to.gameObject.name);
            Debug.Log("[game] " + Utils.GetPrefabName(gameObject) + " " + zdo.m_uid + " has cooked " + c.m_to.gameObject.name + " on slot " + i);
        }
    }
}

// A use puts one item of the pack in an empty fermenter ("Content" holds its prefab name, "StartTime" the world's time);
// once it has fermented for its time on the world's clock, a use taps it: it is emptied and its drink comes out.
public class Fermenter : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = string.Empty;
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register("RPC_AddItem", (sender, pkg) => RPC_AddItem(sender, pkg.ReadString()));
        m_nview?.Register("RPC_Tap", sender => RPC_Tap(sender));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        string content = m_nview.GetZDO().GetString("Content");
        if (content.Length > 0 && !Done()) return Piece.Used(this, user, "finds " + content + " still fermenting in " + Utils.GetPrefabName(gameObject));
        if (content.Length > 0)
        {
            m_nview.InvokeRPC("RPC_Tap");
            return Piece.Used(this, user, "taps " + Utils.GetPrefabName(gameObject));
        }
        string from = Piece.TakeOne(user, m_conversion.Select(c => c.m_from));
        if (from == null) return Piece.Used(this, user, "has nothing to put in " + Utils.GetPrefabName(gameObject));
        m_nview.InvokeRPC("RPC_AddItem", from);
        return Piece.Used(this, user, "puts " + from + " in " + Utils.GetPrefabName(gameObject));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private bool Done() => Piece.Now() - m_nview.GetZDO().GetLong("StartTime") >= (long)(m_fermentationDuration * TimeSpan.TicksPerSecond);

    private void RPC_AddItem(long sender, string from)
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetString("Content").Length > 0) return;
        m_nview.GetZDO().Set("Content", from);
        m_nview.GetZDO().Set("StartTime", Piece.Now());
    }

    private void RPC_Tap(long sender)
    {
        var zdo = m_nview.GetZDO();
        var c = m_conversion.FirstOrDefault(k => k.m_from != null && k.m_from.gameObject.name == zdo.GetString("Content"));
        if (!m_nview.IsOwner() || c == null || !Done()) return;
        zdo.Set("Content", string.Empty);
        Piece.Make(this, c.m_to, c.m_producedItems);
    }
}

// A use puts one item of the pack that it smelts at the back of its queue ("queued", and "item0" ... in order); the
// owner works through the queue front first, one item each m_secPerProduct of the world's clock since "StartTime".
public class Smelter : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = string.Empty;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private float m_updateTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register("RPC_AddOre", (sender, pkg) => RPC_AddOre(sender, pkg.ReadString()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        string ore = Piece.TakeOne(user, m_conversion.Select(c => c.m_from));
        if (ore == null) return Piece.Used(this, user, "has nothing to smelt in " + Utils.GetPrefabName(gameObject));
        m_nview.InvokeRPC("RPC_AddOre", ore);
        return Piece.Used(this, user, "adds " + ore + " to " + Utils.GetPrefabName(gameObject));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_AddOre(long sender, string ore)
    {
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        int queued = zdo.GetInt("queued");
        // An empty smelter starts on it now.
        if (queued == 0) zdo.Set("StartTime", Piece.Now());
        zdo.Set("item" + queued, ore);
        zdo.Set("queued", queued + 1);
    }

    // Once a second the owner takes off the front what has had its time, and makes its product.
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || (m_updateTimer -= Time.deltaTime) > 0f) return;
        m_updateTimer = 1f;
        var zdo = m_nview.GetZDO();
        int queued = zdo.GetInt("queued");
        long start = zdo.GetLong("StartTime"), each = (long)(m_secPerProduct * TimeSpan.TicksPerSecond);
        if (queued == 0 || Piece.Now() - start < each) return;
        for (; queued > 0 && Piece.Now() - start >= each; start += each)
        {
            var c = m_conversion.FirstOrDefault(k => k.m_from != null && k.m_from.gameObject.name == zdo.GetString("item0"));
            for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
            queued--;
            zdo.Set("item" + queued, string.Empty);
            zdo.Set("queued", queued);
            if (c != null) Piece.Make(this, c.m_to, 1);
        }
        zdo.Set("StartTime", start);
    }
}

public class Trader : MonoBehaviour
{
    public string m_name = string.Empty;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 1f;
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public GameObject m_subLogPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class MineRock : MonoBehaviour
{
    public string m_name = string.Empty;
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public string m_name = string.Empty;
    public DropTable m_dropItems = new DropTable();
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
    public float m_health = 1f;
}
