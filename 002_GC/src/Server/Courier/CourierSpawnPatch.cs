using HarmonyLib;

namespace GC.Server.Courier;

// OnSpawned runs once per life; only the local player queries the status
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class CourierSpawnPatch
{
    private static void Postfix(Player __instance)
    {
        // Other players spawning must not trigger this client's status query.
        if (__instance == Player.m_localPlayer) Transport.Query();
    }
}
