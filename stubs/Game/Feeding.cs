// Stand-in for the game's creature AI, taming and breeding: BaseAI (the live AIs), MonsterAI (what it eats, its food search), Tameable (hunger, hover text), Procreation (mating), Sadle, levels of characters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public int m_level = 1;

    // Stars + 1, kept in the ZDO.
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;

    public void SetLevel(int level)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }

    public bool IsDead() => GetHealth() <= 0f;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public partial class Player
{
    public static List<Player> GetAllPlayers() => UnityEngine.Object.FindObjectsOfType<Player>().ToList();
}

public partial class ItemDrop
{
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
}

public partial class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public Character m_character;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        BaseAIInstances.Add(this);
    }

    public void OnDestroy() => BaseAIInstances.Remove(this);

    // The stand-in's world has no obstacles: every point can be walked to.
    public bool HavePath(Vector3 target) => true;
}

public partial class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_consumeSearchTimer;
    public Tameable m_tamable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_tamable = GetComponent<Tameable>();
    }

    public bool CanConsume(ItemDrop.ItemData item) => m_consumeItems.Any(food => food.m_itemData.m_shared.m_name == item.m_shared.m_name);

    // The nearest item on the ground it eats, within maxRange.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        return Physics.OverlapSphere(transform.position, maxRange, LayerMask.GetMask("item"))
            .Select(c => c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<ItemDrop>() : null)
            .Where(drop => drop != null && drop.m_nview != null && drop.m_nview.IsValid() && CanConsume(drop.m_itemData))
            .OrderBy(drop => Vector3.Distance(drop.transform.position, transform.position)).FirstOrDefault();
    }
}

// Tame and hungry until fed; fed for m_fedDuration seconds.
public partial class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public MonsterAI m_monsterAI;
    public Sadle m_saddle;
    public float m_fedDuration = 30f;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_saddle = GetComponentInChildren<Sadle>();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public bool IsHungry() => m_nview == null || !m_nview.IsValid()
        || Time.time - m_nview.GetZDO().GetFloat(ZDOVars.s_tameLastFeeding, float.NegativeInfinity) > m_fedDuration;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_character == null ? "" : Localization.instance.Localize(m_character.m_name);
}

// A tame, fed animal with a tame partner of its kind in range becomes pregnant.
public partial class Procreation
{
    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tameable;
    public GameObject m_seperatePartner;
    public float m_partnerCheckRange = 4f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant) != 0L;

    public bool ReadyForProcreation() => m_character.IsTamed() && !IsPregnant() && !m_tameable.IsHungry();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsOwner() || !ReadyForProcreation()) return;
        string partner = m_seperatePartner != null ? m_seperatePartner.name : Utils.GetPrefabName(gameObject);
        if (!BaseAI.BaseAIInstances.Any(ai => ai.m_character != m_character && ai.m_character.IsTamed() && Utils.GetPrefabName(ai.gameObject) == partner
            && Vector3.Distance(ai.transform.position, transform.position) <= m_partnerCheckRange)) return;
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, DateTime.Now.Ticks);
    }
}

// A saddle: in use while someone rides.
public partial class Sadle : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponentInParent<ZNetView>();

    public bool HaveValidUser() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_user) != 0L;
}

public static partial class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

// Ordered by the session that made it, then by its number.
public partial struct ZDOID : IComparable<ZDOID>
{
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
}
