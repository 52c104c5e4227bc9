// Stand-in for the game's build pieces and world objects the code tells apart: Piece (who built it), PrivateArea (wards), carts, ships, incinerators, portals, breeding.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    // Built by a player rather than placed by the world.
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

// A ward: guards the ground within its radius while enabled.
public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public void SetEnabled(bool enabled)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    }

    // Measured on the ground plane.
    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 center = transform.position;
        float dx = point.x - center.x, dz = point.z - center.z;
        return Mathf.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }
}

public partial class Vagon : MonoBehaviour { }

public partial class Ship : MonoBehaviour { }

public partial class Incinerator : MonoBehaviour { }

public partial class TeleportWorld : MonoBehaviour { }

public partial class Procreation : MonoBehaviour { }
