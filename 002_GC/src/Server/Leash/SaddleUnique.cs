/*
 * Hooks game methods so that saddle effects and riding combat get their say in player input,
 * saddle physics, stamina, speed, attack, fall damage, incoming damage, status effects, stealth
 * and hostility. Control and per-frame hooks act only for the local player, while saddle, status
 * and combat hooks act on whatever instance the game passes in. Input is handed to RideCombat
 * first, then to the saddle effects, then back to RideCombat to keep the seat. Every
 * result-altering hook only narrows: it zeroes, blocks or cancels, and never turns a refused
 * result into an allowed one.
 */
using System;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class SaddleUniqueTickPatch
    {
        private static void Postfix(Player __instance)
        {
            // Update runs for every player object; filtering to the local one makes the tick run
            // once per frame on each client.
            if (__instance == Player.m_localPlayer) SaddleUniqueEffects.Tick();
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class SaddleUniqueControlsPatch
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer) return;
            // RideCombat sees the raw attack, block and secondary flags first, so the saddle
            // effects below act on whatever it leaves set.
            RideCombat.OnControls(__instance, ref attack, ref attackHold,
                ref secondaryAttack, ref secondaryAttackHold, ref block, ref blockHold);
            // The saddle effects are consulted only when jump or an attack flag is still set after
            // RideCombat.
            if (jump || attack || attackHold) SaddleUniqueEffects.OnControls(__instance, ref attack, ref attackHold, ref jump);
            // KeepSeat runs last so it can still adjust jump and dodge after both earlier steps.
            RideCombat.KeepSeat(__instance, ref jump, ref dodge);
        }
    }

    [HarmonyPatch(typeof(Sadle), "FixedUpdate")]
    internal static class SaddleUniqueFixedPatch
    {
        private static void Postfix(Sadle __instance) => SaddleUniqueEffects.FixedTick(__instance);
    }

    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    internal static class SaddleUniqueFacingPatch
    {
        private static void Postfix(Sadle __instance) => SaddleUniqueEffects.KeepFacing(__instance);
    }

    /// <summary>Only calls that spend stamina are zeroed; calls that raise
    /// stamina still count.</summary>
    [HarmonyPatch(typeof(Sadle), "UseStamina")]
    internal static class SaddleUniqueFreeRunPatch
    {
        private static void Prefix(Sadle __instance, ref float v)
        {
            if (v > 0f && SaddleUniqueEffects.FreeRun(__instance)) v = 0f;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    internal static class SaddleUniqueSprintPatch
    {
        private static void Postfix(SEMan __instance, ref float speed)
        {
            // Runs after the vanilla status modifiers, so the sprint factor multiplies the already
            // modified speed.
            if (SaddleUniqueEffects.Sprinting(__instance.m_character)) speed *= SaddleUniqueEffects.SprintFactor;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
    internal static class SaddleUniqueBerserkPatch
    {
        private static void Postfix(SEMan __instance, ref HitData hitData)
        {
            Character character = __instance.m_character;
            if (character != null && hitData != null) SaddleUniqueEffects.Berserk(character, hitData);
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
    internal static class SaddleUniqueFallPatch
    {
        private static void Postfix(SEMan __instance, ref float damage)
        {
            if (damage > 0f && SaddleUniqueEffects.NoFallDamage(__instance.m_character)) damage = 0f;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SaddleUniqueHitPatch
    {
        /// <summary>
        /// A null hit passes through untouched; otherwise OnHit returning false skips the original
        /// damage RPC. Priority.Last orders this prefix after other prefixes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Character __instance, HitData hit) =>
            hit == null || SaddleUniqueEffects.OnHit(__instance, hit);
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class SaddleUniqueDamagePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Character __instance, HitData hit) =>
            hit == null || SaddleUniqueEffects.OnDamage(__instance, hit);
    }

    [HarmonyPatch(typeof(StatusEffect), "CanAdd")]
    internal static class SaddleUniqueStatusPatch
    {
        private static void Postfix(StatusEffect __instance, Character character, ref bool __result)
        {
            // A status that was already refused stays refused; this can only turn an allowed add
            // into a refused one.
            if (__result && SaddleUniqueEffects.Blocks(__instance, character)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStealth")]
    internal static class SaddleUniqueStealthPatch
    {
        private static void Postfix(Player __instance) => SaddleUniqueEffects.Stealth(__instance);
    }

    /// <summary>
    /// The type array selects the static two-Character overload of IsEnemy.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class SaddleUniqueHerdPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Only turns hostility into peace, never the other way round.
            if (__result && SaddleUniqueEffects.HerdPeace(a, b)) __result = false;
        }
    }
}
