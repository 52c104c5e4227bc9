// Stand-in for the game's breeding: tamed animals, creature AI instances, the count of a prefab's instances nearby, and Procreation (count, then pregnancy).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour
{
    public Character m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_character = GetComponent<Character>();

    public bool IsTamed() => m_character != null && m_character.IsTamed();
}

// A creature's brain; every live one is listed.
public partial class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new List<BaseAI>();
    public static List<BaseAI> BaseAIInstances => s_instances;

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    public void OnDestroy() => s_instances.Remove(this);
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

public partial class Procreation
{
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public GameObject m_offspring;
    public ZNetView m_nview;
    public Tameable m_tameable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant) != 0L;

    // The owner of a tamed animal counts its kind and their offspring around it; below m_maxCreatures it becomes pregnant.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_tameable == null || !m_tameable.IsTamed() || IsPregnant()) return;
        GameObject self = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab());
        int count = SpawnSystem.GetNrOfInstances(self, transform.position, m_totalCheckRange)
            + (m_offspring != null ? SpawnSystem.GetNrOfInstances(m_offspring, transform.position, m_totalCheckRange) : 0);
        if (count >= m_maxCreatures) return;
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, System.DateTime.Now.Ticks);
    }
}

public static partial class ZDOVars
{
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
}
