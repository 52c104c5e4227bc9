/*
 * Harmony patches route game hooks into LeashUniqueEffects: procreation, damage received over RPC,
 * damage application, death, outgoing damage, and AI hostility checks. For procreation, the prefix
 * captures a Breeding state through BeforeProcreate, and Harmony passes that state to the postfix
 * and the finalizer. WhistleTier holds per-tier settings and derives its tone, reduction and speed
 * from them.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GC.Server.Leash;

[HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
internal static class LeashFertilityPatch
{
    /// <summary>
    /// The out __state is how Harmony shares this Breeding value with Postfix and Finalizer for the
    /// same call.
    /// </summary>
    private static void Prefix(Procreation __instance, out LeashUniqueEffects.Breeding __state)
    {
        __state = LeashUniqueEffects.BeforeProcreate(__instance);
    }

    private static void Postfix(Procreation __instance, LeashUniqueEffects.Breeding __state)
    {
        LeashUniqueEffects.AfterProcreate(__instance, __state);
    }

    /// <summary>
    /// Finalizers run even when Procreate throws, so m_requiredLovePoints is put back whenever the
    /// captured state is Active.
    /// </summary>
    private static void Finalizer(Procreation __instance, LeashUniqueEffects.Breeding __state)
    {
        if (__state.Active)
        {
            __instance.m_requiredLovePoints = __state.Required;
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class LeashUniqueDamagePatch
{
    /// <summary>
    /// Running last and reading __runOriginal lets this skip hits that an earlier prefix already
    /// cancelled.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
    {
        if (!__runOriginal || hit == null)
        {
            return;
        }

        // Guard applies only to the local player while at least one link is active; any other
        // character is passed to Provoke while peace is active.
        if (__instance == Player.m_localPlayer)
        {
            if (Links.Active.Count > 0)
            {
                LeashUniqueEffects.Guard((Player)__instance, hit);
            }
        }
        else if (LeashUniqueEffects.PeaceActive)
        {
            LeashUniqueEffects.Provoke(__instance, hit);
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class LeashFatePatch
{
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(Character __instance, HitData hit, bool __runOriginal)
    {
        // Returning false skips ApplyDamage, which happens only for the local player, with a
        // non-null hit, when Fate returns true.
        return !__runOriginal || hit == null || __instance != Player.m_localPlayer || !LeashUniqueEffects.Fate((Player)__instance, hit);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class LeashReapPatch
{
    private static void Prefix(Character __instance)
    {
        LeashUniqueEffects.Reap(__instance);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class LeashAntlersPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        LeashUniqueEffects.Antlers(__instance, hit);
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
internal static class LeashPackPeacePatch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // Peaceful is tried in both argument orders, and it can only clear hostility, never create
        // it.
        if (__result && LeashUniqueEffects.PeaceActive && (LeashUniqueEffects.Peaceful(a, b, false) || LeashUniqueEffects.Peaceful(b, a, false)))
        {
            __result = false;
        }
    }
}

internal sealed class WhistleTier
{
    public int Level;
    public float Strength;

    public bool Workbench;

    public string Bar = "";
    public Color Color;
    public string PrefabName = "";
    public ItemDrop Prefab;

    public CustomItem Item;

    public bool Valkyrie;

    public int SoundLevel;
    public float ExtraLightning;
    public float ExtraNormal;

    /// <summary>
    /// With SoundLevel 0 and Level 3, Tone is 3.
    /// </summary>
    public int Tone => SoundLevel > 0 ? SoundLevel : Level;

    /// <summary>
    /// With Strength 2, Reduction is 0.125 and Speed is 6.25.
    /// </summary>
    public float Reduction => Strength * 0.0625f;

    public float Speed => Strength * 3.125f;

    public string Extra = "";
}
