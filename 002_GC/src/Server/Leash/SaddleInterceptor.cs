using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

/// <summary>
/// Saddle bond support:
///  - SaddleItemAwakePatch:   hands saddle items that wake while a saddle is being dropped to Saddles
///  - SaddleMaxStaminaPatch:  scales mount stamina pool based on the bond
///  - SaddleUseStaminaPatch:  reduces stamina drain per action based on the bond
///  - SaddleRegenPatch:       scales base stamina regen (including hungry rate) via Prefix+Finalizer
/// </summary>

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
static class SaddleItemAwakePatch
{
    static void Postfix(ItemDrop __instance)
    {
        // Only items that wake while a saddle drop is in progress are forwarded; all other item
        // spawns are ignored.
        if (Saddles.Dropping != null)
            Saddles.OnSaddleItemAwake(__instance);
    }
}

// Multiply max stamina by (1 + MountStamina/100) for the bonded player.
[HarmonyPatch(typeof(Sadle), nameof(Sadle.GetMaxStamina))]
static class SaddleMaxStaminaPatch
{
    static void Postfix(Sadle __instance, ref float __result)
    {
        BondStats b = Saddles.Bond(__instance.m_character);
        // Only a positive bonus is applied.
        if (b.MountStamina > 0)
            __result *= 1f + b.MountStamina / 100f;
    }
}

// Reduce stamina drain per action by MountStaminaSave% (at least 10% of the drain remains).
[HarmonyPatch(typeof(Sadle), nameof(Sadle.UseStamina))]
static class SaddleUseStaminaPatch
{
    static void Prefix(Sadle __instance, ref float v)
    {
        BondStats b = Saddles.Bond(__instance.m_character);
        if (b.MountStaminaSave > 0)
        {
            // Clamped at 0.1 so a save of 90 or more still costs 10%; e.g. 40 turns a drain of 10
            // into 6.
            v *= Mathf.Max(0.1f, 1f - b.MountStaminaSave / 100f);
        }
    }
}

// Per-player: scale m_staminaRegen by (1 + MountStaminaRegen/100).
// Prefix temporarily scales the rate fields; UpdateStamina runs with the scaled
// rates; Finalizer restores the originals.
[HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
static class SaddleRegenPatch
{
    // __state = (original m_staminaRegen, original m_staminaRegenHungry) pair if scaled, else null
    static void Prefix(Sadle __instance, out Vector2? __state)
    {
        __state = null;
        BondStats b = Saddles.Bond(__instance.m_character);
        if (b.MountStaminaRegen <= 0) return;
        // Original rates are saved before scaling so the Finalizer can write them back; without
        // the restore, every call would compound the multiplier onto the shared fields.
        __state = new Vector2(__instance.m_staminaRegen, __instance.m_staminaRegenHungry);
        // A regen bonus of 50 gives m = 1.5, so a rate of 2 becomes 3.
        float m = 1f + b.MountStaminaRegen / 100f;
        __instance.m_staminaRegen       *= m;
        __instance.m_staminaRegenHungry *= m;
    }
    /// <summary>
    /// A Finalizer runs even when UpdateStamina throws, so the scaled rates never stay on the Sadle
    /// after an exception; a null state means nothing was scaled and nothing is restored.
    /// </summary>
    static void Finalizer(Sadle __instance, Vector2? __state)
    {
        if (__state is Vector2 v)
        {
            __instance.m_staminaRegen       = v.x;
            __instance.m_staminaRegenHungry = v.y;
        }
    }
}
