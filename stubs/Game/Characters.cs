// Stand-in for the game: its characters and creatures (Character, Humanoid, Player, the AIs, attacks and hits,
// drops, spawners and breeding). They hold the fields the plug-ins read and set; no creature thinks or moves.
// The methods the plug-ins patch are here with their parameters, so the patches take.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out var v) ? v : 0f;
    public void RaiseSkill(SkillType skillType, float factor = 1f) => m_levels[skillType] = GetSkillLevel(skillType) + factor;
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>
    /// In the game this creates an instance of each enabled effect prefab; this stub creates
    /// nothing and always gives an empty array.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => Array.Empty<GameObject>();
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType : byte { Undefined, EnemyHit, PlayerHit }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_toolTier;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>The attacker's character, when this process knows it.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go == null ? null : go.GetComponent<Character>();
    }

    public HitData Clone() => (HitData)MemberwiseClone();

    public void Serialize(ref ZPackage pkg)
    {
        var d = m_damage;
        foreach (var v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(v);
        pkg.Write(m_toolTier);
        pkg.Write(m_pushForce);
        pkg.Write(m_backstabBonus);
        pkg.Write(m_staggerMultiplier);
        pkg.Write(m_dodgeable);
        pkg.Write(m_blockable);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write((byte)m_hitType);
        pkg.Write((int)m_skill);
        pkg.Write(m_attacker);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(),
            m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(),
            m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle(),
        };
        m_toolTier = pkg.ReadInt();
        m_pushForce = pkg.ReadSingle();
        m_backstabBonus = pkg.ReadSingle();
        m_staggerMultiplier = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool();
        m_blockable = pkg.ReadBool();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_hitType = (HitType)pkg.ReadByte();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
    }
}

public class Character : MonoBehaviour
{
    // The factions the plug-ins and their content name, and one for hostile creatures.
    public enum Faction { Players, AnimalsVeg, Monsters, Dverger, PlayerSpawned, TrainingDummy, ForestMonsters, Undead, Demon, MountainMonsters,
        SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, DeepNorth }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    public string m_group = string.Empty;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = string.Empty;
    public string m_defeatSetGlobalKey = string.Empty;
    public float m_health = 10f;
    public float m_runSpeed = 4f;
    public EffectList m_deathEffects = new EffectList();
    public HitData.DamageModifiers m_damageModifiers;
    protected HitData m_lastHit;
    protected bool m_blocking;
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected int m_level = 1;

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, m_health * Math.Max(1, GetLevel()));
        m_nview?.Register("RPC_Damage", (sender, pkg) =>
        {
            var hit = new HitData();
            hit.Deserialize(ref pkg);
            RPC_Damage(sender, hit);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => s_characters.Remove(this);

    public ZNetView GetNView() => m_nview;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public virtual bool IsTamed() => GetComponent<Tameable>() != null && GetComponent<Tameable>().IsTamed();
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual bool InAttack() => false;
    public int GetLevel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public float GetMaxHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public void SetHealth(float health) => m_nview?.GetZDO()?.Set(ZDOVars.s_health, Math.Max(0f, health));
    public void SetMaxHealth(float health) => m_nview?.GetZDO()?.Set(ZDOVars.s_maxHealth, health);
    public bool IsDead() => GetHealth() <= 0f || (m_nview?.GetZDO()?.GetBool(ZDOVars.s_dead) ?? false);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (IsPlayer() && this == Player.m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>A blow: sent to the character's owner, wherever it is.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>A blow arrives: the owner applies it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // The game's handler also weighs dodging, blocking and the target's resistances in
        // m_damageModifiers before the damage; this stub takes the hit as it comes.
        if (hit == null || IsDead()) return;
        m_lastHit = hit;
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// The whole total comes off the health. mod and both flags are ignored here, where the game
    /// uses them for the damage text and the hit effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_nview?.GetZDO()?.Set(ZDOVars.s_dead, true);
        // A player lies where they fell, dead, for the server to see (the stand-in has no respawn).
        if (this is Player) return;
        GetComponent<CharacterDrop>()?.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = string.Empty;
        public GameObject[] m_items = Array.Empty<GameObject>();
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomArmor = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    public RandomItem[] m_randomItems = Array.Empty<RandomItem>();
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected string m_hairItem = string.Empty;
    protected string m_beardItem = string.Empty;

    // Each body has its own inventory, not the one of the prefab it was made from.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    // A creature's own attacks are in hand from its start, on its owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void Start()
    {
        if (m_nview != null && m_nview.IsOwner() && m_inventory.NrOfItems() == 0)
            foreach (var item in m_defaultItems) PickupPrefab(item);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The game refuses an item that cannot be equipped and takes off the one already in its slot.
    /// This stub equips anything and puts whatever is not armour or a shield in the right hand. The
    /// old item in that slot stays marked as equipped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        item.m_equipped = true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            default: m_rightItem = item; break;
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    // With nothing in hand, the bare hands.
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);

    /// <summary>
    /// In the game this starts the weapon's attack; this stub starts nothing and only says whether
    /// a weapon, bare hands included, is at hand.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack) => GetCurrentWeapon() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        // The picker takes the item's object first, and the item in a later frame, once the world has been told the object is its.
        var view = drop.GetNView();
        if (view != null && view.IsValid() && !view.IsOwner())
        {
            view.GetZDO().SetOwner(ZDOMan.GetSessionID());
            return false;
        }
        m_inventory.AddItem(drop.m_itemData);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        return true;
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0) item.m_stack = stackSize;
        if (!m_inventory.AddItem(item)) return null;
        if (autoequip) EquipItem(item);
        return item;
    }

    public void SetHair(string hair) => m_hairItem = hair ?? string.Empty;
    public void SetBeard(string beard) => m_beardItem = beard ?? string.Empty;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private string m_playerName = string.Empty;
    private GameObject m_placementGhost;
    internal GameObject m_hovering;
    private bool m_teleporting;
    private Skills m_skills;

    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    // Another game's player is known by the name its object carries.
    public string GetPlayerName() => m_playerName.Length > 0 ? m_playerName : m_nview?.GetZDO()?.GetString("playerName") ?? string.Empty;
    public void SetPlayerName(string name)
    {
        m_playerName = name ?? string.Empty;
        m_nview?.GetZDO()?.Set("playerName", m_playerName);
    }
    public GameObject GetHoverObject() => m_hovering;
    /// <summary>Whether everything carried may pass a portal, or everything at all.</summary>
    public bool IsTeleportable(bool teleportAll = false) => teleportAll || m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);
    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// In the game a teleport is marked as under way and ends over later frames, and a new one is
    /// refused while it runs; this stub moves the player at once and always gives true.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        m_nview?.GetZDO()?.SetPosition(pos);
        m_teleporting = false;
        return true;
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece) => piece != null && PlacePiece(piece);

    /// <summary>
    /// In the game this and SetPlacementGhostValid move and recolour the build ghost; here both
    /// bodies are empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go == null ? null : go.GetComponentInParent<Interactable>();
        interactable?.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlacementGhostValid(bool valid) { }
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Tameable : MonoBehaviour
{
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The owner keeps the creature's data: taming ends there, and the tame follows the player named.
        m_nview?.Register("RPC_Tame", (sender, pkg) =>
        {
            Tame();
            m_nview.GetZDO()?.Set(ZDOVars.s_follow, pkg.ReadString());
        });
    }

    public bool IsTamed() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void Tame() => m_nview?.GetZDO()?.Set(ZDOVars.s_tamed, true);

    /// <summary>The taming ends, and the tame follows the player.</summary>
    public void TameFor(Player player) => m_nview?.InvokeRPC("RPC_Tame", player.GetPlayerName());

    /// <summary>The player the tame follows, when one is in the world here.</summary>
    public Player GetFollowTarget()
    {
        string follow = IsTamed() ? m_nview.GetZDO().GetString(ZDOVars.s_follow) : string.Empty;
        return follow.Length == 0 ? null : Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == follow);
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, Big, Small }

    public static Pathfinding instance;

    public void Awake() => instance = this;

    /// <summary>No navigation mesh in the stand-in: a path is the straight line.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_aggravatable;
    public bool m_passiveAggresive;
    public string m_spawnMessage = string.Empty;
    public string m_deathMessage = string.Empty;
    public string m_alertedMessage = string.Empty;
    protected Character m_character;
    protected ZNetView m_nview;
    protected Vector3 m_patrolPoint;
    protected bool m_patrol;
    protected bool m_alerted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => s_instances.Remove(this);

    /// <summary>Whether two characters are foes, by their factions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || a == null || b == null) return false;
        var fa = a.GetFaction();
        var fb = b.GetFaction();
        // A tame is on the players' side, whatever its kind.
        if (fa == fb || (fa == Character.Faction.AnimalsVeg && !a.IsTamed()) || (fb == Character.Faction.AnimalsVeg && !b.IsTamed())) return false;
        bool aPlayers = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned || a.IsTamed();
        bool bPlayers = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned || b.IsTamed();
        return aPlayers != bPlayers;
    }

    public bool IsAggravated() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool("aggravated");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAlerted(bool alert) => m_alerted = alert;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    /// <summary>
    /// The game's MoveTowards steers the character. This stub moves nothing and only says whether
    /// dir is non-zero. MoveTowardsSwoop does nothing, and every random move point passes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTowards(Vector3 dir, bool run) => dir.sqrMagnitude > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTowardsSwoop(Vector3 dir, bool run, float distance) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidRandomMovePoint(Vector3 point) => true;
}

public partial class MonsterAI : BaseAI
{
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_circulateWhileCharging;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_maxChaseDistance;
    public bool m_sleeping;
    public bool m_noiseWakeup;
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private float m_timeSinceSensedTargetCreature;

    /// <summary>
    /// The game's monsters find targets by sight and hearing. Here only a tame whose followed
    /// player is in this world looks for one, and canHearTarget always comes back false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        m_timeSinceSensedTargetCreature += dt;
        // A tame turns on the nearest foe near the player it follows.
        var leader = m_character != null ? m_character.GetComponent<Tameable>()?.GetFollowTarget() : null;
        if (leader == null || m_targetCreature != null && !m_targetCreature.IsDead()) return;
        m_targetCreature = Character.GetAllCharacters()
            .Where(c => !c.IsDead() && IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, leader.transform.position) <= m_viewRange)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        canSeeTarget = m_targetCreature != null;
    }
}

public class AnimalAI : BaseAI
{
    public bool IsTamed() => GetComponent<Tameable>() != null && GetComponent<Tameable>().IsTamed();
}

public class StaticTarget : MonoBehaviour
{
}

public partial class Attack
{
    private Humanoid m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLevelDamageFactor() => m_character == null ? 1f : 1f + Math.Max(0, m_character.GetLevel() - 1) * 0.5f;
}

public class VisEquipment : MonoBehaviour
{
    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_hairItem;
    private int m_beardItem;
    private int m_helmetItem;
    private int m_chestItem;
    private int m_legItem;
    private int m_utilityItem;
    private int m_shoulderItem;
    private int m_shoulderItemVariant;
    private int m_leftItem;
    private int m_leftItemVariant;
    private int m_rightItem;
    private GameObject m_helmetItemInstance;
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;

    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetUtilityItem(int hash) => m_utilityItem = hash;
    public void SetShoulderItem(int hash, int variant) { m_shoulderItem = hash; m_shoulderItemVariant = variant; }
    public void SetShoulderItem(int hash, int variant, int unused) => SetShoulderItem(hash, variant);
    public void SetLeftItem(int hash, int variant) { m_leftItem = hash; m_leftItemVariant = variant; }
    public void SetLeftItem(int hash, int variant, int unused) => SetLeftItem(hash, variant);
    public void SetRightItem(int hash) => m_rightItem = hash;
    public void SetRightItem(int hash, int unused) => SetRightItem(hash);
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    /// <summary>What the creature drops: each drop by its chance, between its amounts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        if (!m_dropsEnabled) return list;
        foreach (var drop in m_drops)
            if (drop.m_prefab != null && UnityEngine.Random.value <= drop.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        return list;
    }

    internal void OnDeath()
    {
        foreach (var drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++) Instantiate(drop.Key, transform.position + m_spawnOffset, Quaternion.identity);
    }
}

public class Ragdoll : MonoBehaviour
{
    private ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// The game's ragdoll takes the velocity, colours and drops passed here; this stub's body is
    /// empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop) { }
}

public class LevelEffects : MonoBehaviour
{
    /// <summary>
    /// In the game these show and tint a creature by its level; here nothing is shown and the
    /// colour changes are always zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        hue = 0f;
        saturation = 0f;
        value = 0f;
    }
}

public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    private Tameable m_tameable;

    /// <summary>
    /// The game's Procreate checks and advances breeding; in this stub it does nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate() { }
}

public class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public bool m_tamed;

    /// <summary>
    /// The game lets an egg grow only where its conditions, such as warmth, hold; here it always
    /// can.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanGrow() => true;
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();
    private Character m_owner;

    /// <summary>
    /// In the game this spawns from m_spawnPrefab over time; this coroutine ends at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Spawn(Transform targetTransform)
    {
        yield break;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;

    /// <summary>
    /// The game also gives the creature a level between m_minLevel and m_maxLevel; this stub leaves
    /// the prefab's level as it is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        var made = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        return made.GetComponent<ZNetView>();
    }
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    private List<SpawnData> m_prefabs = new List<SpawnData>();

    /// <summary>
    /// The game picks a prefab by weight. This stub always spawns the first entry that has a prefab
    /// and sets no level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        var data = m_prefabs.FirstOrDefault(p => p.m_prefab != null);
        if (data == null) return false;
        Instantiate(data.m_prefab, transform.position, Quaternion.identity);
        return true;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = string.Empty;
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = string.Empty;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }

    /// <summary>
    /// The game also sets the spawn's level and more from the entry. This stub only places the
    /// prefab, and eventSpawner is ignored.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter?.m_prefab != null) Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
    }
}
