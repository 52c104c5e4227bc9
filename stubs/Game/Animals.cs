// Stand-in for the game's animals: taming, their AI, saddles, breeding and growing up, status effects, level looks, loot and spawners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// Taming and the tame's commands. Tamed state, fed time and taming progress live in the ZDO.
public partial class Tameable : MonoBehaviour, Interactable
{
    public Procreation m_procreation;
    public float m_tamingTime = 1800f;
    public bool m_commandable = true;
    public ItemDrop m_saddleItem;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public Skills.SkillType m_levelUpOwnerSkill;
    public EffectList m_petEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public float m_lastPetTime;
    public float m_tamingSpeedMultiplierRange = 60f;
    public float m_tamingBoostMultiplier = 2f;
    public bool m_nameBeforeText = true;
    public string m_tameText = "$hud_tamelove";
    public Func<string> m_tameTextGetter;

    // The tame's commands arrive by RPC; a wild one tames a little every few seconds.
    partial void Awoken()
    {
        m_procreation = GetComponent<Procreation>();
        if (m_character != null) m_character.m_tameable = this;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
    }

    public void Start() => InvokeRepeating(nameof(TamingUpdate), 3f, 3f);

    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();
    public string GetName() => GetText();

    public string GetHoverName() => Localization.instance.Localize(GetText());

    // The name set by the player, else the creature's own.
    public string GetText()
    {
        string custom = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName) : "";
        return custom.Length > 0 ? custom : m_character != null ? m_character.m_name : name;
    }

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetStatusString()
    {
        if (m_monsterAI != null && m_monsterAI.IsAlerted()) return "$hud_tamefrightened";
        return IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy";
    }

    // E on a tame: with a saddle the rider mounts, else a short press pets it or commands it to follow.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || hold || !IsTamed()) return false;
        // In this stub an alt use just gives false, unlike the game, where it opens the naming of
        // the tame.
        if (alt) return false;
        if (HaveSaddle()) return m_saddle.Interact(user, hold, alt);
        if (Time.time - m_lastPetTime > 1f)
        {
            m_lastPetTime = Time.time;
            m_petEffect.Create(transform.position, transform.rotation);
            if (m_commandable) Command(user);
            else user.Message(MessageHud.MessageType.Center, GetHoverName() + " " + m_tameText);
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || item == null) return false;
        if (m_saddleItem != null && IsTamed() && item.m_shared.m_name == m_saddleItem.m_itemData.m_shared.m_name)
        {
            if (HaveSaddle()) return false;
            user.GetInventory().RemoveOneItem(item);
            m_nview.InvokeRPC("AddSaddle");
            return true;
        }
        return false;
    }

    // Follow or stay: the owner's AI follows the commanding player, or stops following.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Command(Humanoid user, bool message = true)
    {
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = ZNetScene.instance.FindInstance(characterID)?.GetComponent<Player>();
        if (player == null || m_monsterAI == null) return;
        if (m_monsterAI.GetFollowTarget() != null)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);

    void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle()) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
    }

    void RPC_SetSaddle(long sender, bool enabled)
    {
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    /// <summary>
    /// This stub ignores the fly direction and only places the saddle at the drop offset. The game
    /// also pushes the dropped saddle along that direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSaddle(Vector3 flyDirection)
    {
        if (m_saddleItem == null) return;
        Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
    }

    public float GetRemainingTime() => m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float left = Mathf.Max(0f, GetRemainingTime() - time);
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
    }

    // Once a second on the owner: a fed wild animal near no enemy tames a little; at zero it is tamed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry()) return;
        if (m_monsterAI != null && m_monsterAI.IsAlerted()) return;
        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f) Tame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null) closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
    }

    public Player GetPlayer(ZDOID characterID) => ZNetScene.instance.FindInstance(characterID)?.GetComponent<Player>();
}

// The part of an AI the code reads and steers: follow target, patrol point, alert state, movement orders.
public partial class BaseAI : MonoBehaviour
{
    public Tameable m_tamable;
    public float m_viewRange = 50f;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_tolerateFire;
    public float m_randomMoveUpdateTimer;
    public Vector3 m_randomMoveTarget;
    public bool m_reachedRandomMoveTarget = true;
    public float m_timeSinceHurt = 99999f;
    public Vector3 m_lastKnownTargetPos;
    public bool m_beenAtLastPos;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public GameObject m_followTarget;

    partial void Awoken()
    {
        m_tamable = GetComponent<Tameable>();
        if (m_character != null) m_character.m_baseAI = this;
    }
    public Vector3 m_moveDir;
    public bool m_run;
    public Vector3 m_lookDir;

    // Each frame on the owner.
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        return true;
    }

    public Character GetCharacter() => m_character;
    public GameObject GetFollowTarget() => m_followTarget;
    public virtual void SetFollowTarget(GameObject go) => m_followTarget = go;
    public bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;
    public virtual bool IsSleeping() => false;

    public bool IsAlerted() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_alert);

    public virtual void SetAlerted(bool alert)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
    }

    public bool IsAggravated() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_aggravated);

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
    }

    public void ResetPatrolPoint() => m_nview.GetZDO().Set(ZDOVars.s_patrol, false);

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, transform.position);
        return m_nview.GetZDO().GetBool(ZDOVars.s_patrol);
    }

    public void ResetRandomMovement()
    {
        m_reachedRandomMoveTarget = true;
        m_randomMoveUpdateTimer = m_randomMoveInterval;
    }

    // A step toward a random point near the spawn point or patrol point.
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(offset.x, 0f, offset.y);
            m_reachedRandomMoveTarget = false;
        }
        if (!m_reachedRandomMoveTarget && MoveTo(dt, m_randomMoveTarget, 0f, false)) m_reachedRandomMoveTarget = true;
    }

    // Follows the target: walks up to it, runs when far, stops within 3 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }

    // Heads for the point; true once within the distance. No path finding: the character walks straight.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 flat = point - transform.position;
        flat.y = 0f;
        if (flat.magnitude <= Mathf.Max(dist, 0.5f))
        {
            StopMoving();
            return true;
        }
        m_run = run;
        m_moveDir = flat.normalized;
        if (m_character != null) m_character.SetMoveDir(m_moveDir);
        if (m_character != null) m_character.SetRun(run);
        return false;
    }

    public bool CanUseAttack(ItemDrop.ItemData item) => item != null && Time.time - item.m_lastAttackTime > item.m_shared.m_aiAttackInterval;

    public void StopMoving()
    {
        m_moveDir = Vector3.zero;
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    public void LookAt(Vector3 point) => m_lookDir = (point - transform.position).normalized;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir;
    public bool CanSeeTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) < m_viewRange;

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    // Other factions fight, tames fight only what their own kind fights; players don't fight tames.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool tameA = a.IsTamed(), tameB = b.IsTamed();
        Character.Faction fa = tameA ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = tameB ? Character.Faction.Players : b.GetFaction();
        return fa != fb;
    }
}

// The AI of monsters and tamed animals: targets, attacks, eating.
public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public ItemDrop m_consumeTarget;
    public float m_updateTargetTimer;
    public float m_timeSinceAttacking;
    public float m_timeSinceSensedTargetCreature;
    public bool m_enableHuntPlayer;
    public float m_minAttackInterval;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out _, out _);
        if (UpdateConsumeItem(humanoid, dt)) return true;
        if (m_targetCreature != null)
        {
            MoveTo(dt, m_targetCreature.transform.position, 2f, true);
            return true;
        }
        if (m_followTarget != null)
        {
            Follow(m_followTarget, dt);
            return true;
        }
        return true;
    }

    // Picks the closest enemy within view as the target, every two seconds; a lost target is dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        m_timeSinceAttacking += dt;
        m_timeSinceSensedTargetCreature += dt;
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character closest = null;
            float best = m_viewRange;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (!IsEnemy(other) || other.IsDead()) continue;
                float distance = Vector3.Distance(other.transform.position, transform.position);
                if (distance < best) { best = distance; closest = other; }
            }
            if (closest != null) m_targetCreature = closest;
        }
        if (m_targetCreature != null)
        {
            canSeeTarget = CanSeeTarget(m_targetCreature);
            canHearTarget = canSeeTarget;
            if (canSeeTarget) m_timeSinceSensedTargetCreature = 0f;
        }
    }

    // A hungry tame walks to food on the ground within search range and eats it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            Tameable tameable = GetComponent<Tameable>();
            if (tameable != null && !tameable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            ItemDrop food = m_consumeTarget;
            m_consumeTarget = null;
            if (food != null && food.RemoveOne() && m_tamable != null) m_tamable.OnConsumedItem(food);
        }
        return true;
    }

    public override void SetFollowTarget(GameObject go) => m_followTarget = go;

    // The target this AI was ordered to attack, kept in its ZDO.
    public void SetTargetInfo(ZDOID targetID)
    {
        GameObject target = ZNetScene.instance.FindInstance(targetID);
        m_targetCreature = target != null ? target.GetComponent<Character>() : null;
    }

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }
}

// Deer, hares and the like: they flee; no attacks.
public partial class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (m_followTarget != null) Follow(m_followTarget, dt);
        return true;
    }
}

// Something a monster can attack that is not a character (a building piece).
public partial class StaticTarget : MonoBehaviour { }

// Breeding: a tamed, fed animal with a partner near gains love points and gets pregnant; the offspring is born after the pregnancy.
public partial class Procreation : MonoBehaviour
{
    public BaseAI m_baseAI;
    public GameObject m_myPrefab;
    public GameObject m_offspringPrefab;
    public float m_updateInterval = 10f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    partial void Awoken()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_myPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        m_offspringPrefab = m_offspring;
    }

    public void Start() => InvokeRepeating(nameof(Procreate), UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 1.5f), m_updateInterval);

    public int GetLovePoints() => m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePregnant()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }

    public bool IsDue() => IsPregnant() && (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pregnant))).TotalSeconds > m_pregnancyDuration;

    // The offspring comes behind the mother: a tamed young of at least the mother's stars, or the egg.
    public void GiveBirth()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
        GameObject prefab = m_offspringPrefab != null ? m_offspringPrefab : m_offspring;
        if (prefab == null) return;
        GameObject child = Instantiate(prefab, transform.position - transform.forward * m_spawnOffset, Quaternion.identity);
        Character baby = child.GetComponent<Character>();
        if (baby != null)
        {
            baby.SetTamed(true);
            baby.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
        }
        m_birthEffects.Create(child.transform.position, Quaternion.identity);
    }
}

// A young animal that becomes its grown prefab after its grow time.
public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public BaseAI m_baseAI;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L) m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    public void Start() => InvokeRepeating(nameof(GrowUpdate), 5f, 5f);

    public float GetTimeSinceSpawned() => m_nview != null && m_nview.IsValid() ? (float)(ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks))).TotalSeconds : 0f;

    // Once grown the young is replaced by the grown animal, with its level and tamed state.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetTimeSinceSpawned() < m_growTime) return;
        Character young = GetComponent<Character>();
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (young != null && grown != null)
        {
            if (m_inheritTame) grown.SetTamed(young.IsTamed());
            grown.SetLevel(young.GetLevel());
        }
        m_nview.Destroy();
    }
}

// An egg that hatches into a creature after its grow time while warm.
public partial class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public ZNetView m_nview;
    public ItemDrop m_item;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
    }

    public void Start() => InvokeRepeating(nameof(GrowUpdate), 5f, 5f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_item == null || m_item.m_itemData.m_stack > 1) return;
        float start = m_nview.GetZDO().GetFloat(ZDOVars.s_growStart);
        if (start <= 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds());
            return;
        }
        if (ZNet.instance.GetTimeSeconds() - start < m_growTime) return;
        Character hatched = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (hatched != null)
        {
            hatched.SetTamed(m_tamed);
            hatched.SetLevel(m_item.m_itemData.m_quality);
        }
        m_nview.Destroy();
    }
}

// A saddle on a tame: the rider's seat, its stamina, and the mount's steering.
public partial class Sadle : MonoBehaviour, Interactable, Hoverable
{
    public Character m_character;
    public Tameable m_tambable;
    public MonsterAI m_monsterAI;
    public string m_hoverText = "$hud_saddle";
    public Vector3 m_hoverOffset;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;
    public Vector3 m_controlDir;
    public Speed m_speed;

    public enum Speed { Stop, Walk, Run, Turn, NoChange }

    partial void Awoken()
    {
        m_character = GetComponentInParent<Character>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_attachPoint == null) m_attachPoint = transform;
        if (m_nview != null) m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    public string GetHoverText() => Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride");
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);

    // The user sits up: the animal's ZDO names the rider.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || !(character is Player player)) return false;
        if (HaveValidUser()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_user, player.GetZDOID().UserID);
        player.AttachStart(m_attachPoint, m_character.gameObject, false, false, false, m_attachAnimation, m_detachOffset, null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public Character GetCharacter() => m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxStamina() => m_maxStamina;

    public float GetStamina() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, GetMaxStamina()) : 0f;

    public void SetStamina(float stamina) => m_nview.GetZDO().Set(ZDOVars.s_stamina, stamina);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v)
    {
        if (v == 0f || m_nview == null || !m_nview.IsValid()) return;
        SetStamina(Mathf.Max(0f, GetStamina() - v));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStamina(float dt)
    {
        float regen = m_tambable != null && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
        SetStamina(Mathf.Min(GetMaxStamina(), GetStamina() + regen * dt));
    }

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateStamina(Time.fixedDeltaTime);
        if (HaveValidUser()) UpdateRiding(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRiding(float dt)
    {
        if (m_character == null) return;
        m_character.SetMoveDir(m_speed == Speed.Stop ? Vector3.zero : m_controlDir);
        m_character.SetRun(m_speed == Speed.Run);
    }

    // The rider's input: forward and back set the speed, the look direction steers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (moveDir.z > 0.5f) m_speed = run ? Speed.Run : Speed.Walk;
        else if (moveDir.z < -0.5f) m_speed = Speed.Stop;
        m_controlDir = lookDir;
    }
}

// The status effects on a character: their speed, attack and stat modifiers.
public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();

    public readonly Character m_character;
    public readonly ZNetView m_nview;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public StatusEffect.StatusAttribute m_statusEffectAttributes;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(e => e.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(e => e.NameHash() == nameHash);
    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => (m_statusEffectAttributes & value) != 0;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect present = GetStatusEffect(statusEffect.NameHash());
        if (present != null)
        {
            if (resetTime) present.ResetTime();
            return present;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        copy.SetLevel(itemLevel, skillLevel);
        m_statusEffectAttributes |= copy.m_attributes;
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        return effect != null && RemoveStatusEffect(effect, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        // This stub only takes the effect out of the list and rebuilds the attribute flags from
        // the effects left. Unlike the game, it never calls Stop on the removed effect, so an
        // effect's own shutdown work does not run here.
        if (!m_statusEffects.Remove(se)) return false;
        m_statusEffectAttributes = 0;
        foreach (StatusEffect effect in m_statusEffects) m_statusEffectAttributes |= effect.m_attributes;
        return true;
    }

    public void Update(ZDO zdo, float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) RemoveStatusEffect(effect, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttack(skill, ref hitData);
    }

    /// <summary>
    /// The damage comes back unchanged in this stub, unlike the game, where each active status
    /// effect may change fall damage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }

    /// <summary>
    /// The stamina use comes back unchanged in this stub, unlike the game, where each active status
    /// effect may change swim stamina use.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    /// <summary>
    /// The stealth comes back unchanged in this stub, unlike the game, where each active status
    /// effect may change stealth.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStealth(float baseStealth, ref float stealth)
    {
    }
}

// One status effect: its name, time to live, and what it modifies.
public partial class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4, TamingBoost = 8 }

    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public StatusAttribute m_attributes;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character) => m_character = character;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void Stop() { }
}

// The look of a creature's star level: its scale and colour per level.
public partial class LevelEffects : MonoBehaviour
{
    // The level materials made so far, by level and original.
    public static Dictionary<string, Material> m_materials = new Dictionary<string, Material>();
    public Renderer m_mainRender;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;

    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (m_character != null) SetupLevelVisualization(m_character.GetLevel());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = new Vector3(setup.m_scale, setup.m_scale, setup.m_scale);
        if (setup.m_enableObject != null) setup.m_enableObject.SetActive(true);
        // The level's colour: a copy of the main material, one per level and original, on the renderer.
        if (m_mainRender == null || m_mainRender.sharedMaterials.Length == 0) return;
        Material[] materials = (Material[])m_mainRender.sharedMaterials.Clone();
        string key = level + "_" + materials[0].name;
        if (!m_materials.TryGetValue(key, out Material material))
        {
            material = new Material(materials[0]);
            material.SetFloat("_Hue", setup.m_hue);
            material.SetFloat("_Saturation", setup.m_saturation);
            material.SetFloat("_Value", setup.m_value);
            m_materials[key] = material;
        }
        materials[0] = material;
        m_mainRender.sharedMaterials = materials;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        int level = m_character != null ? m_character.GetLevel() : 1;
        LevelSetup setup = level > 1 && m_levelSetups.Count >= level - 1 ? m_levelSetups[level - 2] : null;
        hue = setup?.m_hue ?? 0f;
        saturation = setup?.m_saturation ?? 0f;
        value = setup?.m_value ?? 0f;
    }
}

// What a creature drops when it dies, by chance and level.
public partial class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;
    public bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public void Start() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        List<KeyValuePair<GameObject, int>> drops = GenerateDropList();
        DropItems(drops, transform.position + Vector3.up * 0.75f, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    // Each item is dropped one by one around the centre.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated = false)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            }
    }
}

// The world's spawners: each makes a creature from its prefab.
public partial class SpawnSystem : MonoBehaviour
{
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        Character character = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity).GetComponent<Character>();
        // This stub picks the level uniformly between the minimum and the maximum. The game
        // instead starts from the minimum and raises the level step by step by a level-up chance,
        // so high levels are rarer there.
        if (character != null && critter.m_maxLevel > 1) character.SetLevel(UnityEngine.Random.Range(critter.m_minLevel, critter.m_maxLevel + 1));
    }
}

public partial class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_maxLevel = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        Character character = go.GetComponent<Character>();
        // In this stub every creature with a maximum above 1 gets exactly the maximum level. The
        // game rolls the level up from the minimum by chance.
        if (character != null && m_maxLevel > 1) character.SetLevel(m_maxLevel);
        return go.GetComponent<ZNetView>();
    }
}

public partial class SpawnArea : MonoBehaviour
{
    public List<SpawnData> m_prefabs = new List<SpawnData>();

    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_maxLevel = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        if (m_prefabs.Count == 0) return false;
        SpawnData data = m_prefabs[UnityEngine.Random.Range(0, m_prefabs.Count)];
        Character character = Instantiate(data.m_prefab, transform.position, Quaternion.identity).GetComponent<Character>();
        // The picked creature always gets the entry's maximum level in this stub, unlike the game,
        // which rolls its level up by chance.
        if (character != null && data.m_maxLevel > 1) character.SetLevel(data.m_maxLevel);
        return true;
    }
}

public partial class TriggerSpawner : MonoBehaviour
{
    public GameObject[] m_creaturePrefabs = new GameObject[0];
    public int m_maxLevel = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        if (m_creaturePrefabs.Length == 0) return;
        // This stub always spawns the first prefab in the list, unlike the game, which picks one
        // of the listed prefabs at random. It also always gives the maximum level instead of a
        // chance-based roll.
        Character character = Instantiate(m_creaturePrefabs[0], transform.position, Quaternion.identity).GetComponent<Character>();
        if (character != null && m_maxLevel > 1) character.SetLevel(m_maxLevel);
    }
}
