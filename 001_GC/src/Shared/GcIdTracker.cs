using System;
using UnityEngine;

namespace GC.Shared {
  // Removes a destroyed chest from the id map.
  public class GcIdTracker : MonoBehaviour {
    public Container Container;

    /// <summary>
    /// Untrack also sweeps other dead entries, so the map is cleaned on any destroy.
    /// </summary>
    private void OnDestroy() {
      if (Container != null) {
        GcIds.Untrack(Container);
      }
    }
  }
}
