/*
 * Hooks the tameable's interaction and its hover text so that, for the local player, use on an
 * animal with one of these saddles mounts it instead of petting, and the prompt says so. Both
 * patches ask BearSaddles.RidesOnUse, so prompt and action always agree. A third patch registers
 * the species RPCs after the game starts.
 */
using HarmonyLib;

namespace GC.Server.Leash
{
    /// <summary>$KEY_Use auf einem gesattelten Bären steigt auf, statt das Tier zu streicheln.</summary>
    [HarmonyPatch(typeof(Tameable), "Interact")]
    [HarmonyPriority(Priority.High)]
    internal static class BearSaddleInteractPatch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Hold, alternate use, other users and anything RidesOnUse rejects fall through to the
            // original Interact.
            if (hold || alt || user == null || user != Player.m_localPlayer ||
                !BearSaddles.RidesOnUse(__instance, (Player)user)) { return true; }
            // The result is the saddle's own Interact; returning false skips the petting.
            __result = __instance.m_saddle.Interact(user, false, false);
            return false;
        }
    }

    /// <summary>„$hud_pet“ wird als „$gc_ride“ gezeigt, solange gesattelt wird.</summary>
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    [HarmonyPriority(Priority.Low)]
    internal static class BearSaddleHoverPatch
    {
        private const string PetLine = "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
        private const string RideLine = "\n[<color=yellow><b>$KEY_Use</b></color>] $gc_ride";

        private static void Postfix(Tameable __instance, ref string __result)
        {
            var player = Player.m_localPlayer;
            // Empty hover text stays empty, and non-rideable animals keep their text.
            if (string.IsNullOrEmpty(__result) || player == null ||
                !BearSaddles.RidesOnUse(__instance, player)) { return; }
            var pet = Localization.instance.Localize(PetLine);
            var ride = Localization.instance.Localize(RideLine);
            // The localized pet prompt is swapped for the ride prompt. If there is no pet prompt,
            // the ride prompt is appended.
            __result = __result.Contains(pet)
                ? __result.Replace(pet, ride)
                : __result + ride;
        }
    }

    /// <summary>Registriert die RPCs der Tierarten beim Spielstart.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class SpeciesGameStartPatch
    {
        private static void Postfix()
        {
            Species.RegisterRpcs();
        }
    }
}
