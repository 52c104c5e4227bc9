/*
 * Harmony prefixes make a character immune whenever WhistleUniqueEffects.Untouchable returns true
 * for it: incoming damage RPCs are zeroed, shown as immune and skipped, and ApplyDamage is skipped
 * too.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class WhistleVoidHitPatch
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            // A null hit or a character that is not untouchable runs the original method
            // unchanged.
            if (hit == null || !WhistleUniqueEffects.Untouchable(__instance)) return true;

            // Zeroing the shared hit means later patches see no damage, status effect, push or
            // stagger.
            hit.m_damage = default;
            hit.m_statusEffectHash = 0;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            if (DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Immune, hit.m_point, 0f, false);
            // Returning false skips the original RPC_Damage.
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class WhistleVoidDamagePatch
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Character __instance) =>
            !WhistleUniqueEffects.Untouchable(__instance);
    }
}
