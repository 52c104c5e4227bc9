using HarmonyLib;

namespace GC.Server.Courier
{
    /// <summary>
    /// Der Himmel der Walküren-Dienste: solange eine Vorführung ein Wetter vorgibt,
    /// ersetzt es das Wetter des Spiels. Während der Einführungssequenz bleibt das
    /// Wetter des Spiels unberührt.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
    internal static class CourierEnvPatch
    {
        private static void Postfix(ref string __result)
        {
            string env = Show.CurrentEnv();
            // If Show.CurrentEnv() returns null, there is no show, and the game's own weather
            // stays.
            if (env == null) return;
            if (Player.m_localPlayer != null && Player.m_localPlayer.InIntro()) return;
            __result = env;
        }
    }

    /// <summary>
    /// Die Musik der Walküren-Dienste: solange eine Vorführung ein Musikstück vorgibt,
    /// ersetzt es die Musik des Spiels.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "GetMusicOverride")]
    internal static class CourierMusicPatch
    {
        private static void Postfix(ref string __result)
        {
            string name = Show.CurrentMusic();
            // If Show.CurrentMusic() returns null, the game's own music override stays as it is.
            if (name != null) __result = name;
        }
    }
}
