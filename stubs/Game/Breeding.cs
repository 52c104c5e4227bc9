// Stand-in for the game's taming and breeding: tamed animals (hunger, hover text), creature AI instances, the count of a prefab's instances nearby, and Procreation (a partner in range, the count below the limit, then pregnancy).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

// Tame and hungry until fed; fed for m_fedDuration seconds.
public partial class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public MonsterAI m_monsterAI;
    public Sadle m_saddle;
    public float m_fedDuration = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_saddle == null) m_saddle = GetComponentInChildren<Sadle>(true);
        Awoken();
    }

    partial void Awoken();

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

// A creature's brain; every live one is listed.
public partial class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public Character m_character;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        BaseAIInstances.Add(this);
        Awoken();
    }

    partial void Awoken();

    public void OnDestroy() => BaseAIInstances.Remove(this);

    // The stand-in's world has no obstacles: every point can be walked to.
    public bool HavePath(Vector3 target) => true;
}

public partial class SpawnSystem
{
    // Live objects made from the prefab within range of the point (range 0: anywhere).
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        int count = 0;
        foreach (ZNetView view in Object.FindObjectsOfType<ZNetView>())
        {
            if (Utils.GetPrefabName(view.gameObject) != prefab.name) continue;
            if (maxRange <= 0f || Vector3.Distance(center, view.transform.position) <= maxRange) count++;
        }
        return count;
    }
}

// The owner of a tame, fed animal with a tame partner of its kind in range counts its kind and their offspring
// around it; below m_maxCreatures it becomes pregnant.
public partial class Procreation
{
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public float m_partnerCheckRange = 4f;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tameable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        Awoken();
    }

    partial void Awoken();

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant) != 0L;

    public bool ReadyForProcreation() => m_tameable != null && m_tameable.IsTamed() && !IsPregnant() && !m_tameable.IsHungry();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (IsPregnant())
        {
            if (IsDue()) GiveBirth();
            return;
        }
        if (!ReadyForProcreation()) return;
        string partner = m_seperatePartner != null ? m_seperatePartner.name : Utils.GetPrefabName(gameObject);
        if (!BaseAI.BaseAIInstances.Any(ai => ai.m_character != m_character && ai.m_character != null && ai.m_character.IsTamed()
            && Utils.GetPrefabName(ai.gameObject) == partner && Vector3.Distance(ai.transform.position, transform.position) <= m_partnerCheckRange)) return;
        GameObject self = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab());
        int count = (self != null ? SpawnSystem.GetNrOfInstances(self, transform.position, m_totalCheckRange) : 0)
            + (m_offspring != null ? SpawnSystem.GetNrOfInstances(m_offspring, transform.position, m_totalCheckRange) : 0);
        if (count >= m_maxCreatures) return;
        MakePregnant();
    }
}

public static partial class ZDOVars
{
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
}
