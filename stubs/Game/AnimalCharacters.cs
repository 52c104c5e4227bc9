// Stand-in for the game's creatures as the animal code sees them: level, health and death, movement, status effects, riding, skills, the player's controls, hotbar, riding and teleport.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public SEMan m_seman;
    public BaseAI m_baseAI;
    public Tameable m_tameable;
    public bool m_boss;
    public bool m_flying;
    public float m_speed = 2f;
    public float m_runSpeed = 5f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public Vector3 m_moveDir;
    public bool m_run;
    public Vector3 m_currentVel;
    public Vector3 m_pushForce;
    public Rigidbody m_body;
    public Rigidbody m_lastGroundBody;
    public Collider m_collider;
    public Transform m_head;
    public HitData m_lastHit;
    public float m_timeSinceLastAttack = 999f;
    public bool m_tamed;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public float m_swimDepth = 2f;
    public float m_waterLevel = -10000f;
    public bool m_dead;
    public bool m_aiSkipTarget;
    public bool m_staggerWhenBlocked = true;
    public GameObject m_visual;
    public bool m_tolerateFire;
    public bool m_tolerateWater = true;
    public bool m_aiCannotTargetOthers;
    public Vector3 m_lookDir = Vector3.forward;

    public static List<Character> GetAllCharacters() => FindObjectsOfType<Character>().ToList();

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in GetAllCharacters())
            if (Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }

    public SEMan GetSEMan() => m_seman ??= new SEMan(this, m_nview);
    public string GetHoverName() => Localization.instance.Localize(m_tameable != null ? m_tameable.GetText() : m_name);

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health * GetLevel()) : m_health;

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth()));
    }

    /// <summary>
    /// The showText argument is ignored here, so no heal number appears; the game shows one over
    /// the character when it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(GetHealth() + hp);
    }

    // The owner applies a hit: health drops, and at zero the character dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        // showDamageText, triggerEffects and mod are ignored in this stub, so no damage text and
        // no hit effects appear; the game uses them for both.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) OnDeath();
    }

    // Dies: the death effects (a ragdoll among them) appear, the drops fall, the object is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        foreach (GameObject made in m_deathEffects.Create(transform.position, transform.rotation, transform))
            if (made.GetComponent<Ragdoll>() != null) OnRagdollCreated(made.GetComponent<Ragdoll>());
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnRagdollCreated(Ragdoll ragdoll)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBoss() => m_boss;

    // Turns toward the move direction at the turn speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRotation(float turnSpeed, float dt)
    {
        if (m_moveDir.sqrMagnitude < 0.01f) return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(m_moveDir), turnSpeed * dt);
    }

    // The push a character gets this frame; the stand-in's movement adds it to the walking velocity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPushbackForce(ref Vector3 velocity)
    {
        if (m_pushForce != Vector3.zero)
        {
            velocity += m_pushForce;
            m_pushForce = Vector3.zero;
        }
    }

    // One frame of movement on the owner: walk or run along the move direction, plus pushes, on flat ground.
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        m_timeSinceLastAttack += dt;
        GetSEMan().Update(m_nview.GetZDO(), dt);
        float speed = m_run ? m_runSpeed : m_speed;
        GetSEMan().ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        Vector3 velocity = m_moveDir * speed;
        AddPushbackForce(ref velocity);
        m_currentVel = velocity;
        if (velocity != Vector3.zero) transform.position += velocity * dt;
        UpdateRotation(m_run ? m_runTurnSpeed : m_turnSpeed, dt);
        m_nview.GetZDO().SetPosition(transform.position);
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    /// <summary>
    /// transitionTime is ignored in this stub, so the look direction changes at once; the game
    /// turns toward it over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir.normalized;
    public Vector3 GetLookDir() => m_lookDir;
    public virtual bool InDodge() => false;
    public void SetRun(bool run) => m_run = run;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_currentVel;
    public float GetRadius() => m_collider != null ? m_collider.bounds.extents.x : 0.5f;
    /// <summary>
    /// The height is fixed at 1.8 in this stub, whatever the collider; the game reads it from the
    /// character's capsule collider.
    /// </summary>
    public float GetHeight() => 1.8f;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public bool IsSwimming() => transform.position.y < m_waterLevel - m_swimDepth;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => !IsSwimming() && !IsFlying();
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public bool IsKnockedBack() => false;
    public virtual bool InAttack() => false;
    public bool IsDodgeInvincible() => false;
    public bool InGodMode() => false;
    public bool InGhostMode() => false;
    public bool IsDebugFlying() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsTeleporting() => false;
    public float GetTimeSinceLastAttack() => m_timeSinceLastAttack;
    public void Stagger(Vector3 forceDirection) => m_staggerUntil = Time.time + 1f;
    public void ForceJump(Vector3 vel, bool effects = true) => m_pushForce += vel;

    // Ridden while its saddle has a rider.
    public bool HaveRider()
    {
        Tameable tameable = m_tameable != null ? m_tameable : GetComponent<Tameable>();
        return tameable != null && tameable.m_saddle != null && tameable.m_saddle.HaveValidUser();
    }
}

public partial class Humanoid
{
    public VisEquipment m_visEquipment;
    public GameObject[] m_defaultItems = new GameObject[0];
    public EffectList m_consumeItemEffects = new EffectList();
    public bool m_blocking;

    // Takes the first weapon from the inventory that can attack the target.
    public bool EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        // All four arguments are ignored in this stub, which takes the first weapon in the
        // inventory. The game chooses by the kind of target and by each weapon's AI target type,
        // range and interval.
        ItemDrop.ItemData weapon = m_inventory.GetAllItems().FirstOrDefault(i => i.IsWeapon());
        if (weapon == null) return false;
        if (m_rightItem != weapon) EquipItem(weapon);
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item || WearsGear(item));
    /// <summary>
    /// In this stub this is always false, so no character ever blocks. The game reports a raised
    /// shield or weapon here.
    /// </summary>
    public bool IsBlocking() => false;

    // Every worn item comes off: hands, armour and ammo.
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
            UnequipItem(item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // This stub only resets the attack timer. The game builds the attack, checks and spends
        // stamina, plays the animation and can refuse, and none of that happens here.
        m_timeSinceLastAttack = 0f;
        return true;
    }

    // Drops an amount of an item from the inventory in front of the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (amount >= item.m_stack) inventory.RemoveItem(item);
        else inventory.RemoveItem(item, amount);
        return drop != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnRagdollCreated(Ragdoll ragdoll)
    {
    }
}

public partial class Player
{
    public bool m_teleporting;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public bool m_distantTeleport;
    public IDoodadController m_doodadController;
    public bool m_attached;
    public Transform m_attachPoint;
    public float m_maxCarryWeight = 300f;
    public float m_stealthFactorUpdateTimer;
    public float m_stealthFactorTarget;
    public EffectList m_skillLevelupEffects = new EffectList();
    public readonly List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();

    public static Player GetPlayer(long playerID) => GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerID);

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float distance = maxRange;
        foreach (Player player in GetAllPlayers())
        {
            float d = Vector3.Distance(player.transform.position, point);
            if (d < distance) { distance = d; best = player; }
        }
        return best;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in GetAllPlayers())
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public Skills GetSkills()
    {
        m_skills.m_player = this;
        return m_skills;
    }

    public float GetSkillFactor(Skills.SkillType skill) => GetSkills().GetSkillFactor(skill);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills().RaiseSkill(skill, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    // Starts a teleport: the player is moved once the target area is there (next teleport update).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public override bool IsTeleporting() => m_teleporting;

    // Each frame while teleporting: after two seconds the player stands at the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        // After two seconds this stub moves the player without checking that the target area has
        // loaded. The game also waits until the area is ready before it moves the player.
        if (m_teleportTimer > 2f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(m_teleportTargetPos);
            m_teleporting = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStealth(float dt)
    {
        // This stub only counts time and never recomputes the stealth factor. The game updates it
        // from light, crouching and movement each time the timer runs out.
        m_stealthFactorUpdateTimer += dt;
    }

    // The frame's input as the game hands it to the character; attack and block start or hold. A rider steers what he sits on, and attack, jump or dodge throw him off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController != null)
        {
            if (attack || secondaryAttack || jump || dodge)
            {
                AttachStop();
                return;
            }
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, block);
            return;
        }
        m_moveDir = movedir;
        m_run = run;
        if (attack) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return false;
        ToggleEquipped(item);
        return true;
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_doodadController = colliderRoot != null ? colliderRoot.GetComponentInChildren<Sadle>(true) : null;
    }

    public override bool IsAttached() => m_attached;
    public IDoodadController GetDoodadController() => m_doodadController;

    /// <summary>
    /// In this stub these answers are fixed: no cutscene, no emote, no dodge, and input always
    /// taken. The game checks animations, open menus, chat and the console instead.
    /// </summary>
    public bool InCutscene() => false;
    public bool InEmote() => false;
    public override bool InDodge() => false;
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Contains(item);
    public bool TakeInput() => true;
    public Character GetHoverCreature() => m_hovering != null ? m_hovering.GetComponentInParent<Character>() : null;
}

// Anything a player can steer while attached to it (a saddle, a ship's helm).
public partial interface IDoodadController
{
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public partial class Sadle : IDoodadController
{
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
}

// The player's skills, with levels from 0 to 100 raised by use.
public partial class Skills
{
    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    // A skill's progress toward its next level; the level itself is kept in the owner's levels.
    public class Skill
    {
        public SkillDef m_info;
        public float m_accumulator;
        readonly Skills m_owner;

        public Skill(SkillDef info, Skills owner)
        {
            m_info = info;
            m_owner = owner;
        }

        public float m_level
        {
            get => m_owner.GetSkillLevel(m_info.m_skill);
            set => m_owner.m_levels[m_info.m_skill] = value;
        }

        // Each point of use adds to the accumulator; at the next level's requirement the level goes up.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float next = Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
            if (m_accumulator < next) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public EffectList m_skillLevelupEffects = new EffectList();
    public Player m_player;
    public readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def, this);
    }

    /// <summary>
    /// For any type but None this stub builds a bare definition when no list has one, so GetSkill
    /// never returns null for such a type. The game returns null for a skill it does not define.
    /// </summary>
    public SkillDef GetSkillDef(SkillType type) =>
        m_skills.FirstOrDefault(s => s.m_skill == type) ?? SkillDefs.FirstOrDefault(s => s.m_skill == type) ?? (type != SkillType.None ? new SkillDef { m_skill = type } : null);

    // Skills the mods add, known to every player.
    public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();

    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill == null || !skill.Raise(factor)) return;
        m_player?.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level);
    }

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
}

// What a character wears and holds, as shown.
public partial class VisEquipment : MonoBehaviour
{
    public int m_currentRightItemHash;
    public Transform m_rightHand;
    public Transform m_leftHand;
}

public partial class HitData
{
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public int m_statusEffectHash;
    public float m_healthReturn;
    public float m_eitrAdd;
    public Collider m_hitCollider;

    public HitData Clone() => (HitData)MemberwiseClone();

    public partial struct DamageTypes
    {
        // Damage that only hurts creatures which are not players.
        public float m_nonPlayer;
    }
}
