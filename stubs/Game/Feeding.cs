// Stand-in for the game's creature feeding: MonsterAI (what it eats, its food search), Sadle, levels of characters.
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
    }

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public partial class Player
{
    /// <summary>
    /// FindObjectsOfType searches the scene on every call, so only active Player objects are found,
    /// and each call returns a new list. The game instead returns its own static list, which
    /// players join in Awake and leave in OnDestroy.
    /// </summary>
    public static List<Player> GetAllPlayers() => UnityEngine.Object.FindObjectsOfType<Player>().ToList();
}

public partial class ItemDrop
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Awoken();
    }

    partial void Awoken();
}

public partial class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_consumeSearchTimer;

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

// A saddle: in use while someone rides.
public partial class Sadle : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        Awoken();
    }

    partial void Awoken();

    public bool HaveValidUser() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_user) != 0L;
}

public static partial class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

// Ordered by the session that made it, then by its number.
public partial struct ZDOID : IComparable<ZDOID>
{
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
}
