using HarmonyLib;
using UnityEngine;

namespace GC.Kern
{
    // Ein Ragdoll übernimmt beim Erwachen die im ZDO gespeicherte Größe, sofern eine gesetzt ist.
    [HarmonyPatch(typeof(Ragdoll), "Awake")]
    internal static class RagdollScalePatch
    {
        /// <summary>
        /// Runs after Awake so the stored scale overrides the prefab scale.
        /// </summary>
        static void Postfix(Ragdoll __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            float scale = view.GetZDO().GetFloat(Shared.GcKeys.RagdollScaleHash, 0f);
            // Zero, the default when no scale was stored, and negative values leave the scale
            // untouched.
            if (scale > 0f) __instance.transform.localScale = Vector3.one * scale;
        }
    }
}
