using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UnityEngine;

namespace GC.Shared {
  // Durable id per chest, stored on its ZDO under gc_uid, with a local map from id to the loaded container.
  [SuppressMessage("Design", "CA1708:Bezeichner müssen sich durch mehr als Groß-/Kleinschreibung unterscheiden")]
  public static class GcIds {
    /// <summary>
    /// Holds only chests loaded on this client; Find drops entries whose container has gone.
    /// </summary>
    private static readonly Dictionary<string, Container> Map = new();

    public const string Key = "gc_uid";

    public static string Read(ZNetView view) => view != null && view.IsValid() ? view.GetZDO().GetString(Key, "") : "";

    // True while the chest's ZDO is marked in use.
    public static bool InUse(ZNetView view) => view != null && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    public static void Track(Container container, ZNetView ownView) {
      var id = Read(ownView);
      if (id.Length > 0) {
        Map[id] = container;
      }
    }

    public static void Untrack(Container container) {
      // Entries whose Unity object was destroyed compare equal to null and are removed too.
      foreach (var dead in Map.Where(pair => pair.Value == container || pair.Value == null).Select(pair => pair.Key).ToList()) {
        Map.Remove(dead);
      }
    }

    public static Container Find(string id) {
      if (string.IsNullOrEmpty(id)) {
        return null;
      }

      if (Map.TryGetValue(id, out var container)) {
        // The view is checked as well, since a destroyed chest can remain in the map after losing
        // its ZDO.
        if (container != null && container.m_nview != null && container.m_nview.IsValid()) {
          return container;
        }

        Map.Remove(id);
      }

      return null;
    }

    // Creates the id on first use: on the owner only, and not while the chest is in use
    [SuppressMessage("Design", "CA1859:Konkrete Typen beim Speichern von Werten verwenden, um Systemleistung und Anwendungsantwortzeit zu verbessern")]
    public static string Ensure(Container container, ZNetView ownView) {
      var id = Read(ownView);
      if (id.Length > 0) {
        Map[id] = container;
        return id;
      }

      // Only the owner writes the id, so two clients never create different ids for one chest;
      // null means try again later.
      if (InUse(ownView) || !Gc.Own(ownView)) {
        return null; // the caller retries
      }

      // "N" gives 32 hex digits without dashes.
      id = Guid.NewGuid().ToString("N");
      ownView.GetZDO().Set(Key, id);
      Map[id] = container;
      return id;
    }
  }
}
