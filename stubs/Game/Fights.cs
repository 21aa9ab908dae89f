// Stand-in for the game's creature AI in a fight: a monster's mind with a target closes on it in a straight line and
// strikes it with what its body holds (its bare hands, or a creature's own attack), as often as the weapon's AI interval
// lets it; with no target a tame follows its player, others walk back to their patrol point. A tame takes as its
// target the nearest foe near the player it follows (UpdateTarget). Only the owner of the body drives it. No
// pathfinding, no animation, no dodging or blocking.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI
{
    private float m_attackTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        float dt = Time.deltaTime;
        m_attackTimer -= dt;
        var humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out _, out _);
        var target = m_targetCreature;
        if (target != null && !target.IsDead())
        {
            m_timeSinceSensedTargetCreature = 0f;
            var weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            if (Step(target.transform.position, weapon != null ? weapon.m_shared.m_aiAttackRange : 2f, dt)) return;
            if (m_attackTimer > 0f || weapon == null || !humanoid.StartAttack(target, false)) return;
            m_attackTimer = weapon.m_shared.m_aiAttackInterval;
            float factor = new Attack(humanoid).GetLevelDamageFactor();
            var damage = weapon.m_shared.m_damages;
            damage.m_damage *= factor; damage.m_blunt *= factor; damage.m_slash *= factor; damage.m_pierce *= factor;
            damage.m_chop *= factor; damage.m_pickaxe *= factor; damage.m_fire *= factor; damage.m_frost *= factor;
            damage.m_lightning *= factor; damage.m_poison *= factor; damage.m_spirit *= factor;
            var hit = new HitData
            {
                m_damage = damage,
                m_skill = weapon.m_shared.m_skillType,
                m_attacker = m_character.GetZDOID(),
                m_point = target.transform.position,
                m_dir = (target.transform.position - transform.position).normalized,
                m_dodgeable = true,
                m_blockable = true,
            };
            Debug.Log("[Fight] " + m_character.GetHoverName() + " " + m_character.GetZDOID() + " strikes " + target.GetHoverName() + " " + target.GetZDOID()
                + " for " + hit.GetTotalDamage().ToString(System.Globalization.CultureInfo.InvariantCulture));
            target.Damage(hit);
            return;
        }
        var leader = GetComponent<Tameable>()?.GetFollowTarget();
        if (leader != null) Step(leader.transform.position, 3f, dt);
        else if (m_patrol) Step(m_patrolPoint, 0.5f, dt);
    }

    // A step at run speed along the ground toward a point, facing it; false once within reach of it.
    private bool Step(Vector3 to, float reach, float dt)
    {
        var way = to - transform.position;
        way.y = 0f;
        if (way.magnitude <= reach) return false;
        transform.rotation = Quaternion.LookRotation(way);
        var at = transform.position + way.normalized * Mathf.Min(way.magnitude - reach * 0.5f, m_character.m_runSpeed * dt);
        if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
        transform.position = at;
        return true;
    }
}

public partial class Attack
{
    public Attack() { }

    // The attack a body makes with what it holds.
    internal Attack(Humanoid character) => m_character = character;
}
