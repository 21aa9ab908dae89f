// Stand-in for the game: building pieces and the world's props and resource nodes (doors, chests, stands, portals,
// beds, chairs, stations, trees, rocks ...). They hold the fields the plug-ins read; the methods the plug-ins patch
// are here with their parameters.
using System;
using System.Collections.Generic;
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

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = string.Empty;
    public Transform[] m_slots = Array.Empty<Transform>();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = string.Empty;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = string.Empty;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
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
