// Stand-in for the game: items (ItemDrop and its data), inventories, the item database and what drops from
// resources (drop tables, pickables). Inventories keep their items and save and load them through a ZPackage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friends }

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft }

        [Serializable]
        public class SharedData
        {
            internal SharedData Clone() => (SharedData)MemberwiseClone();

            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public string m_description = string.Empty;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public AiTarget m_aiTargetType;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public Vector2i m_gridPos = Vector2i.zero;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        // Its own data, not its prefab's; an item that already is (made elsewhere) reads its object.
        m_itemData = m_itemData.Clone();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            if (m_nview.GetZDO().GetInt(ZDOVars.s_stack, 0) > 0) LoadFromZDO(m_itemData, m_nview.GetZDO());
            else SaveToZDO(m_itemData, m_nview.GetZDO());
        }
    }

    public ZNetView GetNView() => m_nview;

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_durability, itemData.m_durability);
        zdo.Set(ZDOVars.s_stack, itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, itemData.m_crafterName);
        zdo.Set(ZDOVars.s_dataCount, itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i++, kv.Value);
        }
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo) => LoadFromZDO(itemData, zdo, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int unused)
    {
        itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, itemData.m_durability);
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, itemData.m_crafterName);
        int count = zdo.GetInt(ZDOVars.s_dataCount, 0);
        itemData.m_customData.Clear();
        for (int i = 0; i < count; i++) itemData.m_customData[zdo.GetString("data_" + i, string.Empty)] = zdo.GetString("data__" + i, string.Empty);
    }
}

public class PieceTable : MonoBehaviour
{
}

public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));

    // Free room for the item: its stacks' space and the empty slots.
    private int Room(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int inStacks = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality).Sum(i => max - i.m_stack);
        return inStacks + GetEmptySlots() * max;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        return drop != null && Room(drop.m_itemData) >= (stack > 0 ? stack : drop.m_itemData.m_stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack > 0 ? stack : item.m_stack);

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null || !CanAddItem(prefab, amount)) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>Fills its stacks first, then empty slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < max))
        {
            int moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
            if (left == 0) break;
        }
        while (left > 0)
        {
            var part = item.Clone();
            part.m_stack = Math.Min(left, max);
            part.m_gridPos = FreeSlot();
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        m_onChanged?.Invoke();
        return true;
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) m_onChanged?.Invoke();
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        m_onChanged?.Invoke();
    }

    /// <summary>Each item by its prefab name and its state.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? string.Empty : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            var item = drop == null ? new ItemDrop.ItemData() : drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int data = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int d = 0; d < data; d++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMax = 1;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register("RPC_Pick", (sender, pkg) => RPC_Pick(sender, pkg.ReadInt()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_nview.GetZDO().GetBool(ZDOVars.s_picked)) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        // Only m_amount plus bonus copies of m_itemPrefab are spawned here and m_extraDrops is
        // never used, while the game's Pickable also spawns items from its extra drop table when
        // it is picked.
        if (m_itemPrefab != null)
            for (int i = 0; i < m_amount + bonus; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
    }
}

public class PickableItem : MonoBehaviour
{
    [Serializable]
    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
        public int m_stackMin;
        public int m_stackMax;
    }

    public ItemDrop m_itemPrefab;
    public int m_stack;
    public RandomItem[] m_randomItemPrefabs = Array.Empty<RandomItem>();
}
