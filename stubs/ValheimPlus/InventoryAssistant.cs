// Stand-in for ValheimPlus's chest search (InventoryAssistant): the built containers the game has within range of an object.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimPlus
{
    public static class InventoryAssistant
    {
        // Containers of built pieces within range; with checkWard none inside an active ward, without vehicles none on a cart or ship.
        public static List<Container> GetNearbyChests(GameObject target, float range, bool checkWard = true, bool includeVehicles = false)
        {
            Vector3 from = target.transform.position;
            return Object.FindObjectsOfType<Container>()
                .Where(c => c.GetComponentInParent<Piece>() != null && Vector3.Distance(c.transform.position, from) <= range)
                .Where(c => includeVehicles || (c.GetComponentInParent<Vagon>() == null && c.GetComponentInParent<Ship>() == null))
                .Where(c => !checkWard || !PrivateArea.m_allAreas.Any(a => a.IsEnabled() && a.IsInside(c.transform.position, 0f)))
                .ToList();
        }
    }
}
