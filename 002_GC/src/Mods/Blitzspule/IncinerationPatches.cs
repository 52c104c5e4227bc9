/*
 * Harmony hooks that feed incinerator events into Recycling, each wrapped in Plugin.Module.Guard.
 * Awake registers the incinerator and the lever sends the local crafting skill. Begin and End
 * bracket every step of the Incinerate coroutine, so an Inventory.RemoveAll or a new Aoe during
 * that step can find the current run.
 */
using System.Reflection;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Mods.Blitzspule
{
    [HarmonyPatch(typeof(Incinerator), "Awake")]
    internal static class IncineratorAwakePatch
    {
        private static void Postfix(Incinerator __instance)
        {
            Plugin.Module.Guard("Vernichter", () => Recycling.Register(__instance));
        }
    }

    // Beim Betätigen des Hebels den Handwerks-Wert an den Besitzer melden.
    [HarmonyPatch(typeof(Incinerator), "OnIncinerate")]
    internal static class IncineratorLeverPatch
    {
        private static void Prefix(Incinerator __instance)
        {
            Plugin.Module.Guard("Vernichter", () => Recycling.SendSkill(__instance));
        }
    }

    [HarmonyPatch]
    internal static class IncinerateStepPatch
    {
        // Jeder Schritt der Incinerate-Coroutine.
        private static MethodBase TargetMethod()
        {
            // The MoveNext of the enumerator behind Incinerate is patched, so the prefix and
            // postfix run around each resumption of the coroutine rather than once per
            // incineration.
            return AccessTools.EnumeratorMoveNext(
                AccessTools.Method(typeof(Incinerator), "Incinerate"));
        }

        private static void Prefix(object __instance)
        {
            Plugin.Module.Guard("Vernichter", () => Recycling.Begin(__instance));
        }

        private static void Postfix()
        {
            Plugin.Module.Guard("Vernichter", Recycling.End);
        }

        /// <summary>
        /// Harmony skips the postfix when the step throws, so Abort clears the run here. Returning
        /// the exception unchanged lets it propagate as before.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            if (__exception != null)
            {
                Recycling.Abort();
            }

            return __exception;
        }
    }

    // Ausgewertet wird nur der Puffer des laufenden Vernichters.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveAll))]
    internal static class IncineratorEmptyPatch
    {
        private static void Prefix(Inventory __instance)
        {
            Plugin.Module.Guard("Vernichter", () => Recycling.BeforeDestroy(__instance));
        }
    }

    [HarmonyPatch(typeof(Aoe), "Awake")]
    internal static class IncineratorStrikePatch
    {
        private static void Postfix(Aoe __instance)
        {
            Plugin.Module.Guard("Vernichter", () => Recycling.Strike(__instance));
        }
    }
}
