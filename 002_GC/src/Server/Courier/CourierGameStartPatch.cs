using HarmonyLib;
using UnityEngine;

namespace GC.Server.Courier;

// once per game start: registers the RPCs and resets what is shown
[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class CourierGameStartPatch
{
    private static void Postfix()
    {
        // Runs on every game start, so the RPCs and the shown state begin fresh for each session.
        Transport.RegisterRpcs();
        Show.Reset();
    }
}
