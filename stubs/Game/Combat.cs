// Stand-in for the game's fighting: blocking with a shield (timed-block bonus), attacks with their projectile, projectiles that fly and hit, skills, and the hit's direction and kind.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public bool IsDead() => GetHealth() <= 0f;

    // Where a shot at this creature aims.
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    // Only humanoids can block.
    public virtual bool BlockAttack(HitData hit, Character attacker) => false;
}

public partial class Humanoid
{
    // Seconds since the block was raised; -1 while not blocking. The host or a test sets it.
    public float m_blockTimer = -1f;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;
    public Attack m_previousAttack;

    // The shield in the left hand, else the weapon in the right.
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    // Raised in time (under 0.25 s) the blocker's timed-block bonus multiplies its block power; the blocked amount
    // comes off the blockable damage. Only a hit from the front is blocked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null || m_blockTimer < 0f || Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        float power = blocker.m_shared.m_blockPower;
        if (blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer < 0.25f) power *= blocker.m_shared.m_timedBlockBonus;
        hit.BlockDamage(power);
        return true;
    }
}

// One attack of a weapon or creature, and the projectile it fires.
public partial class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
}

public partial class Skills
{
    public enum SkillType
    {
        None,
        Blocking,
        Bows,
        Crossbows,
        Crafting,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Ride,
    }
}

public partial class HitData
{
    public enum HitType
    {
        Undefined,
        PlayerHit,
        EnemyHit,
        Cart,
        CinderFire,
        AshlandsOcean,
    }

    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_ranged;
    public bool m_blockable;
    public bool m_dodgeable;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public HitType m_hitType;

    public partial struct DamageTypes
    {
        public DamageTypes Clone() => this;
    }

    // What a shield can stop: everything but chop, pickaxe and untyped damage.
    public float GetTotalBlockableDamage() =>
        m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning + m_damage.m_poison + m_damage.m_spirit;

    // The blocked amount comes off the blockable damage, each kind by the same share.
    public void BlockDamage(float blocked)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        float keep = Mathf.Max(0f, total - blocked) / total;
        m_damage.m_blunt *= keep; m_damage.m_slash *= keep; m_damage.m_pierce *= keep; m_damage.m_fire *= keep;
        m_damage.m_frost *= keep; m_damage.m_lightning *= keep; m_damage.m_poison *= keep; m_damage.m_spirit *= keep;
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_blockPower;
            public float m_timedBlockBonus = 1f;
        }
    }
}

// A shot in flight: who fired it, how fast, and what it does on a hit.
public partial class Projectile : MonoBehaviour
{
    public Vector3 m_vel;
    public float m_gravity;
    public HitData.DamageTypes m_damage;
    public string m_statusEffect = "";
    public Skills.SkillType m_skill;
    public Character m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData == null) return;
        m_damage = hitData.m_damage;
        m_skill = hitData.m_skill;
    }

    // The networked object the collider belongs to.
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView view = collider != null ? collider.GetComponentInParent<ZNetView>() : null;
        return view != null ? view.gameObject : null;
    }

    // A creature hit takes the shot's damage from its owner's direction; the shot is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        GameObject target = FindHitObject(collider);
        Character character = target != null ? target.GetComponent<Character>() : null;
        if (character != null && character != m_owner)
        {
            var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_ranged = true, m_blockable = true, m_skill = m_skill };
            hit.SetAttacker(m_owner);
            character.Damage(hit);
        }
        Destroy(gameObject);
    }
}

public partial class ZNet
{
    // This session's id.
    public static long GetUID() => ZDOMan.GetSessionID();
}
