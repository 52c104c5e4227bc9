// Stand-in for Jotunn's own plug-in: loaded by the Chainloader like any mod, it hooks the game so the managers do their work at the right time.
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        static Harmony harmony;

        private void Awake()
        {
            // Patched once per process, however often a host creates the plug-in.
            if (harmony != null) return;
            harmony = new Harmony(ModGuid);
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Main).Assembly))
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Logger.LogError("Patch " + type.FullName + " failed: " + e); }
            }
            Logger.LogInfo(ModName + " " + Version + " loaded");
        }

        // The world starts when the ZNetScene wakes; the vanilla prefabs are there once the ObjectDB has woken too,
        // whichever of the two comes second.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class ZNetSceneAwake
        {
            static void Postfix() => PrefabManager.Instance.WorldStarted();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class ObjectDBAwake
        {
            static void Postfix() => PrefabManager.Instance.WorldStarted();
        }

        // A session starts when the ZNet wakes: the admin-only settings go to the clients as they stand.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class ZNetAwake
        {
            static void Postfix() => SynchronizationManager.Instance.InitialSynchronization();
        }

        // A language switch rebuilds the game's word table, so the mods' words go in again.
        [HarmonyPatch(typeof(Localization), "SetLanguage")]
        static class LocalizationSetLanguage
        {
            static void Postfix() => LocalizationManager.Instance.Apply();
        }
    }
}
