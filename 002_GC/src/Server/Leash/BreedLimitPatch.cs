using HarmonyLib;

namespace GC.Server.Leash;

// the count, the pregnancy roll and the spawn sit in one method: the limit only holds if it
// is in place for all three and comes out again afterwards.
[HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
internal static class BreedLimitPatch
{
    private static void Prefix(Procreation __instance, out int __state)
    {
        // The original limit is saved before Apply changes it, so the finalizer can restore it.
        __state = __instance.m_maxCreatures;
        BreedLimit.Apply(__instance);
    }

    // always restores: every exit path of the method, normal or with an exception, goes
    // through here, so the changed m_maxCreatures cannot survive.
    private static System.Exception Finalizer(Procreation __instance, int __state, System.Exception __exception)
    {
        // Returning the exception unchanged rethrows it, so errors in Procreate are not swallowed.
        __instance.m_maxCreatures = __state;
        return __exception;
    }
}
