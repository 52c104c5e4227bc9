/*
 * Compares two positions by ward coverage and tells placed player chests apart from other
 * containers.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GC.Shared {
  // Same ward: both positions lie inside the same set of enabled wards; two positions outside every ward compare equal.
  public static class GcWard {
    public static bool SameWards(Vector3 a, Vector3 b) {
      foreach (var area in PrivateArea.m_allAreas) {
        // Disabled wards are ignored; any enabled ward containing exactly one of the two points
        // makes them differ.
        if (area != null && area.IsEnabled() && area.IsInside(a, 0f) != area.IsInside(b, 0f)) {
          return false;
        }
      }

      return true;
    }
    /// <summary>
    /// True only for a player-placed piece that has no Player, Vagon, Ship or Incinerator above it
    /// and no TombStone on it.
    /// </summary>
    public static bool IsPlayerChest(Container container) {
      if (container == null) {
        return false;
      }

      var piece = container.GetComponent<Piece>();
      return piece != null && piece.IsPlacedByPlayer() &&
             container.GetComponentInParent<Player>() == null && container.GetComponentInParent<Vagon>() == null &&
             container.GetComponentInParent<Ship>() == null && container.GetComponentInParent<Incinerator>() == null &&
             container.GetComponent<TombStone>() == null;
    }
  }
}
