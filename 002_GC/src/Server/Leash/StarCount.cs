using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

[HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
internal static class StarCapPatch
{
    private static void Prefix(ref int level)
    {
        // Caps levels at 16, matching StarOverflow.MaxStars plus one.
        level = Mathf.Min(level, 16);
    }
}

/// <summary>While the enemy HUD updates, creatures above six stars show the boss bar.</summary>
internal static class StarBossBar
{
    /// <summary>
    /// Greater than zero only while EnemyHud.LateUpdate runs, so IsBoss changes only for the HUD.
    /// </summary>
    internal static int Depth;

    /// <summary>
    /// Level 7 and above, that is six stars or more.
    /// </summary>
    internal static bool Applies(Character character) =>
        Depth > 0 && character.GetLevel() > 6 && !character.IsPlayer();
}

[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.LateUpdate))]
internal static class StarBossBarScopePatch
{
    internal static void Prefix() => StarBossBar.Depth++;

    // Finalizer, not postfix: an exception between them must not leak the depth into every next star.
    internal static System.Exception? Finalizer(System.Exception? __exception)
    {
        StarBossBar.Depth = Mathf.Max(0, StarBossBar.Depth - 1);
        
        return __exception;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.IsBoss))]
internal static class StarBossBarPatch
{
    internal static void Postfix(Character __instance, ref bool __result)
    {
        if (!__result && StarBossBar.Applies(__instance))
        {
            __result = true;
        }
    }
}
