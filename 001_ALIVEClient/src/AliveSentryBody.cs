/*
 * Runs a sentry character's fight from settings stored on its network object. Awake reads the
 * name, sentry ranges, kit, start point and scale from the ZDO and registers the body in All.
 * Update works only on the owning client: it dresses the body once, then calls Think every quarter
 * second. Think keeps or drops the MonsterAI's target, picks the nearest hostile when there is
 * none and raises or lowers the shield. After five quiet seconds it sends the body back to its
 * start point and marks the fight done once the body is within 2 m or 40 s have passed. Private
 * game members are reached through reflection handles looked up once in static fields, and a
 * missing handle switches off only the step that needs it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ALIVE.Client
{
    /// <summary>
    /// A sentry's fighting body. The dressing properties make it look like the people of its town; the kit puts a
    /// weapon, a shield and armour on it; and the game's own AI does the fighting once this picks its target.
    /// Only the owner of the body drives it; when nothing hostile is left in reach, it walks back to where the fight
    /// began and the fight is over.
    /// </summary>
    internal sealed class AliveSentryBody : MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the share of maximum health the fight starts with. Dress clamps it to
        /// 0.05–1, so a stored 0.5 with a kit health of 200 starts the body at 100.
        /// </summary>
        internal const string StartHealthKey = "alive_fight_hp";

        /// <summary>
        /// Set from the kit in Awake; it stays 1 if the ZDO could not be read.
        /// </summary>
        internal float Damage { get; private set; } = 1f;

        /// <summary>
        /// Returns null for a null character or for one with no sentry body registered on this
        /// client.
        /// </summary>
        internal static AliveSentryBody Of(Character c) =>
            c != null && All.TryGetValue(c, out AliveSentryBody a) ? a : null;

        /// <summary>Whether another character stands farther from where the fight began than this sentry will chase.</summary>
        internal bool TooFar(Character other) =>
            other != null && Flat(other.transform.position - _from) > _sentry.GivesUpBeyond;

        // ---------- wiring ----------
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _me = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            if (_me != null)
            {
                // The body is registered before the ZDO is read, so Of finds it even when the
                // setup below returns early or throws; OnDestroy removes it again.
                All[(Character)_me] = this;
            }
            try
            {
                // Without a valid view there is nothing to read, and the field defaults stay in
                // place.
                ZDO d = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                if (d == null)
                {
                    return;
                }
                _name = d.GetString("alive_name", _name);
                // A value that does not parse keeps NpcSentry.Default, and the kit below likewise
                // keeps a new SentryKit.
                if (NpcSentry.TryParse(d.GetString("alive_sentry", string.Empty), out NpcSentry sentry))
                {
                    _sentry = sentry;
                }
                if (SentryKit.TryParse(d.GetString("alive_fight_kit", string.Empty), out SentryKit kit))
                {
                    _kit = kit;
                }
                Damage = (float)_kit.Damage;
                // If no start point is stored, the body's current position becomes the place it
                // returns to.
                _from = d.GetVec3("alive_fight_from", transform.position);
                if (_me != null)
                {
                    _me.m_name = _name;
                }
                // Scale is held between 0.7 and 1.4, so a stored 2 becomes 1.4 and a stored 0.5
                // becomes 0.7.
                float s = Mathf.Clamp(d.GetFloat("alive_scale", 1f), 0.7f, 1.4f);
                transform.localScale = new Vector3(s, s, s);

                if (_ai != null)
                {
                    // Sight and hearing both reach the engage range, and the game's own chase
                    // limit matches the give-up range that TooFar and Think check.
                    _ai.m_viewRange = (float)_sentry.EngagesWithin;
                    _ai.m_hearRange = (float)_sentry.EngagesWithin;
                    _ai.m_maxChaseDistance = (float)_sentry.GivesUpBeyond;
                }
            }
            catch (Exception e)
            {
                AliveProps.Log?.Warning("ALIVE: a sentry's fighting body could not be set up: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            if (_me != null)
            {
                All.Remove(_me);
            }
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid() || _me == null || _me.IsDead())
            {
                return;
            }
            // Clearing _dressed on a client that does not own the body means it dresses the body
            // again if it later becomes the owner.
            if (!_view.IsOwner())
            {
                _dressed = false;
                return;
            }
            try
            {
                if (!_dressed)
                {
                    Dress();
                }
                if (Time.time < _nextThink)
                {
                    return;
                }
                // Think therefore runs at most four times a second, whatever the frame rate.
                _nextThink = Time.time + ThinkEvery;
                Think();
            }
            catch (Exception e)
            {
                _dressed = true;       // do not retry on every frame after a failure
                // A failure also holds off Think for five seconds.
                _nextThink = Time.time + 5f;
                AliveProps.Log?.Warning("ALIVE: " + _name + "'s fight: " + e.Message);
            }
        }

        /// <summary>Kit, hair, face, and the numbers — applied where the body is, once it exists here.</summary>
        private void Dress()
        {
            // Set first, so a throw partway through still counts as dressed.
            _dressed = true;
            ZDO d = _view.GetZDO();
            Humanoid me = _me;

            VisEquipment vis = GetComponent<VisEquipment>();
            if (vis != null)
            {
                // Model and colours come from the ZDO, falling back to model 0 and Vector3.one
                // when they are missing.
                vis.SetModel(d.GetInt("alive_model", 0));
                vis.SetSkinColor(d.GetVec3("alive_skin", Vector3.one));
                vis.SetHairColor(d.GetVec3("alive_hair_color", Vector3.one));
            }
            me.SetHair(d.GetString("alive_hair", string.Empty));
            me.SetBeard(d.GetString("alive_beard", string.Empty));

            Inventory inv = me.GetInventory();
            // The kit goes only into an empty inventory, so dressing again after an ownership
            // change does not add a second set.
            if (inv != null && inv.NrOfItems() == 0)
            {
                Give(_kit.Weapon, weapon: true);
                Give(_kit.Shield, weapon: false);
                foreach (string armour in _kit.Armour)
                {
                    Give(armour, weapon: false);
                }
            }

            // The flag is kept in the ZDO, so health is set once for the body across every client
            // that owns it; later owners keep the current health.
            if (!d.GetBool("alive_fight_hp_set", false))
            {
                float max = (float)_kit.Health;
                me.SetMaxHealth(max);
                me.SetHealth(max * Mathf.Clamp(d.GetFloat(StartHealthKey, 1f), 0.05f, 1f));
                d.Set("alive_fight_hp_set", true);
            }

            if (_ai != null)
            {
                _ai.SetPatrolPoint();

                // The fight that called this body up.
                Character target = AliveSentry.TakeTarget(d.m_uid);
                // A missing or dead target is left for Think to replace with the nearest hostile.
                if (target != null && !target.IsDead())
                {
                    Aim(target);
                }
            }
        }

        /// <summary>
        /// Adds one item of the named prefab to the body and equips it. An empty name, a missing
        /// ObjectDB or an unknown prefab is skipped without notice.
        /// </summary>
        private void Give(string prefab, bool weapon)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null)
            {
                return;
            }
            GameObject p = ObjectDB.instance.GetItemPrefab(prefab);
            if (p == null)
            {
                return;
            }
            ItemDrop.ItemData made = _me.PickupPrefab(p, 0, true);
            if (made == null)
            {
                return;
            }
            // The item's SharedData is copied with MemberwiseClone before it is changed, because
            // other items of this prefab may point to the same object. If the copy fails, the item
            // keeps its settings untouched and is still equipped.
            if (CloneMethod?.Invoke(made.m_shared, null) is ItemDrop.ItemData.SharedData shared)
            {
                made.m_shared = shared;
                shared.m_useDurability = false;
                if (weapon)
                {
                    // Range comes from Reach. The attack interval is 1.8 s for two-handed weapons
                    // and 1.2 s for others, and the remaining flags let the AI use the weapon on
                    // enemies at any health and while walking, swimming or flying.
                    float reach = Reach(shared);
                    shared.m_aiAttackRange = reach;
                    shared.m_aiAttackRangeMin = 0f;
                    shared.m_aiAttackInterval = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? 1.8f : 1.2f;
                    shared.m_aiAttackMaxAngle = 25f;
                    shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
                    shared.m_aiWhenWalking = true;
                    shared.m_aiWhenSwiming = true;
                    shared.m_aiWhenFlying = true;
                    shared.m_aiInDungeonOnly = false;
                    shared.m_aiInMistOnly = false;
                    shared.m_aiPrioritized = false;
                    shared.m_aiMinHealthPercentage = 0f;
                    shared.m_aiMaxHealthPercentage = 1f;
                }
            }
            if (!_me.IsItemEquiped(made))
            {
                _me.EquipItem(made, false);
            }
        }

        /// <summary>
        /// Knives reach 1.8, spears 2.6 and polearms 2.9. Any other two-handed weapon reaches 2.5,
        /// and every other weapon 2.2.
        /// </summary>
        private static float Reach(ItemDrop.ItemData.SharedData shared)
        {
            switch (shared.m_skillType)
            {
                case Skills.SkillType.Knives:
                    return 1.8f;
                case Skills.SkillType.Spears:
                    return 2.6f;
                case Skills.SkillType.Polearms:
                    return 2.9f;
            }
            return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? 2.5f : 2.2f;
        }

        // ---------- the fight ----------
        private void Think()
        {
            MonsterAI ai = _ai;
            if (ai == null || _done)
            {
                return;
            }

            // With no reflected target field, the target reads as null every time.
            Character target = TargetField != null ? TargetField.Invoke(ai) : null;
            // A target is kept only while it lives, stays inside the give-up range of the start
            // point, and is either hostile or itself going after a player or a sentry body.
            if (target != null && (target.IsDead() || TooFar(target) || (!AliveSentry.Hostile(target) && !Attacking(target))))
            {
                Drop(ai);                            // dead, out of reach, or no longer a foe
                target = null;
            }
            // The body also gives up when it has been drawn more than 5 m past its own give-up
            // range. With a range of 30 that happens 35 m from the start point.
            if (Flat(transform.position - _from) > _sentry.GivesUpBeyond + 5d && target != null)
            {
                Drop(ai);
                target = null;
            }

            if (target == null)
            {
                // A new foe is searched for only when no target remains, within the engage range
                // of the body's current position.
                Character near = AliveSentry.NearestHostile(transform.position, (float)_sentry.EngagesWithin, this);
                if (near != null)
                {
                    Aim(near);
                    target = near;
                }
            }

            // Called on every think, with or without a target, so the shield comes down once the
            // target is gone.
            Block(target);

            if (target != null)
            {
                // Any target resets both timers, so a walk home in progress is abandoned and the
                // five-second wait starts over.
                _quietSince = -1f;
                _returningSince = -1f;
                return;
            }

            // Nothing in reach: stand down, and when it has been quiet long enough, walk home.
            if (_quietSince < 0f)
            {
                // A value of -1 marks the timer as not started.
                _quietSince = Time.time;
            }
            if (Time.time - _quietSince < GiveUpQuietly)
            {
                return;
            }
            if (_returningSince < 0f)
            {
                _returningSince = Time.time;
                // Aims the patrol at the start point when the game offers a SetPatrolPoint
                // overload that takes a Vector3, and otherwise uses the call without arguments.
                if (PatrolMethod != null)
                {
                    PatrolMethod.Invoke(ai, new object[] { _from });
                }
                else
                {
                    ai.SetPatrolPoint();
                }
                if (DebugLog.Game.On(DebugArea.Fight))
                {
                    DebugLog.Game.Write(DebugArea.Fight, "'" + _name + "': nothing left to fight; goes back " + Metres(Flat(transform.position - _from)));
                }
            }
            // The fight ends at 2 m from the start or 40 s into the walk, whichever comes first.
            // The ZDO flag records it, and _done stops Think on this client from then on.
            if (Flat(transform.position - _from) <= GoesBackWithin || Time.time - _returningSince > GivesUpGoingBack)
            {
                _done = true;
                _view.GetZDO().Set("alive_fight_done", true);
                if (DebugLog.Game.On(DebugArea.Fight))
                {
                    DebugLog.Game.Write(DebugArea.Fight, "'" + _name + "': back where the fight began; the fight is over");
                }
            }
        }

        /// <summary>
        /// Sets the AI's target, zeroes its time-since-sensed counter and alerts it. Without the
        /// target field nothing happens, and without the other members only those steps are
        /// skipped.
        /// </summary>
        private void Aim(Character target)
        {
            MonsterAI ai = _ai;
            if (ai == null || TargetField == null)
            {
                return;
            }
            TargetField.Invoke(ai) = target;
            if (SensedField != null)
            {
                SensedField.Invoke(ai) = 0f;
            }
            AlertMethod?.Invoke(ai, AlertOn);
        }

        /// <summary>
        /// Clears the AI's target and turns its alert off, each only if the reflected member was
        /// found.
        /// </summary>
        private static void Drop(MonsterAI ai)
        {
            if (TargetField != null)
            {
                TargetField.Invoke(ai) = null;
            }
            AlertMethod?.Invoke(ai, AlertOff);
        }

        /// <summary>Whether the character is going after a player or a sentry body.</summary>
        private static bool Attacking(Character c)
        {
            // Only characters with a MonsterAI can count as attacking, and none do when the target
            // field is missing.
            if (!(c.GetBaseAI() is MonsterAI ai) || TargetField == null)
            {
                return false;
            }
            Character t = TargetField.Invoke(ai);
            return t != null && (t.IsPlayer() || Of(t) != null);
        }

        /// <summary>
        /// Raises the shield while the target is attacking close by and this body is not attacking itself, and
        /// lowers it otherwise.
        /// </summary>
        private void Block(Character target)
        {
            // Without a blocking field the notice is logged once for all bodies, since the flag is
            // static, and only by a body whose kit has a shield.
            if (BlockingField == null)
            {
                if (_saidNoBlock || string.IsNullOrEmpty(_kit.Shield))
                {
                    return;
                }
                _saidNoBlock = true;
                AliveProps.Log?.Info("ALIVE: this game build gives sentries no way to raise their shields; they carry them.");
                return;
            }
            // For example, a target swinging 3 m away while this body is idle raises the shield;
            // the same swing at 5 m, or while the body is mid-attack, lowers it.
            bool raise = target != null && _kit.Shield.Length > 0 && !_me.InAttack()
                && target.InAttack() && Vector3.Distance(target.transform.position, transform.position) < 4f;
            BlockingField.SetValue(_me, raise);
        }

        // ---------- what the world is told ----------
        /// <summary>
        /// Tells the world that this sentry fell. Once only: more than one path may report the same fall.
        /// </summary>
        internal void Fell()
        {
            if (_fell)
            {
                return;
            }
            _fell = true;
            try
            {
                // _fell is already set, so a body whose view is gone reports nothing and does not
                // try again.
                ZDO d = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                if (d == null)
                {
                    return;
                }
                AliveSentry.Fell(d.GetString("alive_sentry_of", string.Empty), _sentry, _name);
            }
            catch (Exception e)
            {
                AliveProps.Log?.Warning("ALIVE: " + _name + " fell, but could not be laid down: " + e.Message);
            }
        }

        // ---------- distances ----------
        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// Rounds to whole metres, formatted the same in every culture.
        /// </summary>
        private static string Metres(float m) =>
            Mathf.RoundToInt(m).ToString(CultureInfo.InvariantCulture) + " m";

        // ---------- reflection, once ----------
        private static AccessTools.FieldRef<MonsterAI, T> Field<T>(string name)
        {
            // Returns null instead of throwing when the field cannot be bound, and each use of
            // these handles checks for null first.
            try
            {
                return AccessTools.FieldRefAccess<MonsterAI, T>(name);
            }
            catch (Exception)
            {
                return null;             // a build that moves the field keeps the rest of what this does
            }
        }

        /// <summary>
        /// The argument-type and argument-value arrays are built once and reused for every
        /// reflected call.
        /// </summary>
        private static readonly Type[] BoolArgs = { typeof(bool) };
        private static readonly Type[] PointArgs = { typeof(Vector3) };
        private static readonly object[] AlertOn = { true };
        private static readonly object[] AlertOff = { false };
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetField = Field<Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, float> SensedField = Field<float>("m_timeSinceSensedTargetCreature");
        /// <summary>
        /// The blocking flag is looked for on Character first, then on Humanoid.
        /// </summary>
        private static readonly FieldInfo BlockingField = AccessTools.Field(typeof(Character), "m_blocking")
            ?? AccessTools.Field(typeof(Humanoid), "m_blocking");
        private static readonly MethodInfo AlertMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted", BoolArgs);
        private static readonly MethodInfo PatrolMethod = AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", PointArgs);
        /// <summary>
        /// MemberwiseClone is protected on object, so Give reaches it through reflection.
        /// </summary>
        private static readonly MethodInfo CloneMethod = AccessTools.Method(typeof(object), "MemberwiseClone");

        /// <summary>
        /// Seconds between Think calls on the owning client.
        /// </summary>
        private const float ThinkEvery = 0.25f;
        private const float GiveUpQuietly = 5f;             // this long with nothing hostile in reach, going home
        private const float GoesBackWithin = 2f;            // of where the fight began, the fight is over
        private const float GivesUpGoingBack = 40f;         // and gives up trying to get back, all the same

        /// <summary>Every sentry body present here, by its character.</summary>
        internal static readonly Dictionary<Character, AliveSentryBody> All = new Dictionary<Character, AliveSentryBody>();

        private static bool _saidNoBlock;

        private ZNetView _view;
        private Humanoid _me;
        private MonsterAI _ai;
        private NpcSentry _sentry = NpcSentry.Default;
        private SentryKit _kit = new SentryKit();
        private Vector3 _from;
        /// <summary>
        /// _dressed is reset whenever ownership is lost, while _done and _fell are never cleared
        /// once set.
        /// </summary>
        private bool _dressed, _done, _fell;
        private float _nextThink, _quietSince = -1f, _returningSince = -1f;
        private string _name = "A sentry";
    }
}
