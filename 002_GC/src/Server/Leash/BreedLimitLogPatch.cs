using HarmonyLib;

namespace GC.Server.Leash;

// the prefabs are known once the scene is awake; the limits are logged only once
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class BreedLimitLogPatch
{
    private static bool logged;

    private static void Postfix(ZNetScene __instance)
    {
        // ZNetScene wakes on every world load; the flag keeps the list to the first one.
        if (logged) return;
        logged = true;

        try
        {
            BreedLimit.LogLimits(__instance);
        }
        catch (System.Exception error)
        {
            // Only the message is logged, since a failed list must not stop the scene from
            // loading.
            ServerPlugin.Log.LogWarning($"Zuchtgrenze: Liste nicht geschrieben: {error.Message}");
        }
    }
}
