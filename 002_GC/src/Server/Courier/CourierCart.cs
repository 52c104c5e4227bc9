/*
 * Three Harmony patches treat characters for which Guards.Is returns true specially. Their
 * ragdolls are enlarged to match, and the ragdoll size is written to its ZDO. Boss health bars are
 * stacked while a guard holds one. Damage they deal is doubled. The patches share no state with
 * each other; the HUD patch alone keeps state between frames.
 */
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Courier
{
    // Die Leiche einer vergrößerten Wache wird mitvergrößert.
    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    internal static class GuardRagdollPatch
    {
        private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            if (ragdoll == null || !Guards.Is(__instance)) return;

            var ragdollTransform = ragdoll.transform;
            var live             = __instance.transform.localScale.x;
            // Only a ragdoll clearly smaller than the living body is enlarged, so one already at
            // full size is not scaled twice; with a live scale of 1.5 the threshold is 1.35, and a
            // ragdoll at 1.0 gets multiplied by Guards.Scale.
            if (ragdollTransform.localScale.x < live * 0.9f)
            {
                ragdollTransform.localScale *= Guards.Scale;
            }

            // Die Größe der Leiche im ZDO ablegen.
            var nview = ragdoll.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // The stored value is the final x scale after any enlargement, read from the
                // transform rather than the live body.
                nview.GetZDO().Set(Guards.RagdollScaleHash, ragdollTransform.localScale.x);
            }
        }
    }

    // Stapelt die Bossleisten untereinander, solange eine Wache eine Leiste hält.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class GuardHudPatch
    {
        /// <summary>
        /// Remembers whether the previous pass offset the bars, so one more pass after the last
        /// guard disappears can put them back at offset zero.
        /// </summary>
        private static bool shifted;

        private static void Postfix(EnemyHud __instance)
        {
            Bosses.Clear();
            var hasGuard = false;
            foreach (var hud in __instance.m_huds.Values)
            {
                if (hud.m_gui == null || hud.m_character == null || !hud.m_character.IsBoss()) continue;
                Bosses.Add(hud);
                hasGuard |= Guards.Is(hud.m_character);
            }

            // Nach dem Ende einmal zurücksetzen, danach nichts mehr anfassen.
            if (!hasGuard && !shifted) return;

            var bar = __instance.m_baseHudBoss != null ? __instance.m_baseHudBoss.transform as RectTransform : null;
            if (bar == null) return;

            // Spacing is the bar height capped at 120 plus an 8 gap; a height of 50 gives 58, and
            // a height of 10 or less falls back to 60.
            var pitch = bar.rect.height > 10f ? Mathf.Min(bar.rect.height, 120f) + 8f : 60f;
            // Sorting by instance ID keeps each boss in the same slot from frame to frame instead
            // of following dictionary order.
            Bosses.Sort((a, b) => a.m_character.GetInstanceID().CompareTo(b.m_character.GetInstanceID()));
            for (var i = 0; i < Bosses.Count; i++)
            {
                if (Bosses[i].m_gui.transform is RectTransform gui)
                {
                    // Without a guard every offset is zero, which is the reset pass that puts all
                    // bars back on the base bar position.
                    gui.anchoredPosition = bar.anchoredPosition + Vector2.down * (hasGuard ? pitch * i : 0f);
                }
            }
            shifted = hasGuard;
        }

        private static readonly System.Collections.Generic.List<EnemyHud.HudData> Bosses = new();
    }

    // Was eine Wache austeilt, fällt doppelt aus.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class GuardDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            var attacker = hit.GetAttacker();
            // Self-inflicted damage is excluded; ApplyModifier(2f) doubles every damage type in
            // the hit before the original Damage runs.
            if (attacker != null && attacker != __instance && Guards.Is(attacker))
            {
                hit.ApplyModifier(2f);
            }
        }
    }
}
