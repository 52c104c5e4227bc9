/*
 * Describes this module as a GcModInfo and applies its Harmony patch classes one at a time. A
 * class that fails to patch is logged and its name is added to FailedPatches, while the remaining
 * classes are still applied.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;

namespace GC.Server.ModWalkuerenTransport
{
    /// <summary>
    /// GC_WalkuerenTransport – der Walkuerenwagen.
    /// </summary>
    static class GcMod
    {
        public const string Id      = "walkuerentransport";
        public const string Guid    = "sollavex.gc.walkuerentransport";
        public const string Name    = "GC_WalkuerenTransport";
        public const string Version = "1.11.0";
        public const int    Stufe   = 5;

        /// <summary>
        /// Builds a new object on every access. Braucht names the tiere module as a dependency.
        /// </summary>
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
            Seite    = GcSeite.Alle,
            Braucht  = new[] { "tiere" },
            Partner  = Array.Empty<string>(),
            Fremd    = Array.Empty<string>(),
            AlteConfig = "sollavex.gc_server.cfg",
            Ausgleich = 0f
        };

        /// <summary>
        /// Short type names of patch classes that failed. The list accumulates across PatchAll
        /// calls.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();

        public static readonly Type[] PatchTypes = new Type[]
        {
            typeof(Courier.CourierCartPatch),
            typeof(Courier.CourierDescriptionPatch),
            typeof(Courier.CourierEnvPatch),
            typeof(Courier.CourierEquipHintPatch),
            typeof(Courier.CourierGameStartPatch),
            typeof(Courier.CourierMusicPatch),
            typeof(Courier.CourierSpawnPatch),
            typeof(Courier.GuardAwakePatch),
            typeof(Courier.GuardDamagePatch),
            typeof(Courier.GuardDeathPatch),
            typeof(Courier.GuardHealthPatch),
            typeof(Courier.GuardHudPatch),
            typeof(Courier.GuardRagdollPatch),
            typeof(Courier.RaidHenAttackPatch),
            typeof(Courier.RaidHenEnemyPatch),
            typeof(Courier.RaidHenEventPatch),
        };

        /// <summary>
        /// Patches each class separately, so one exception disables only that class's behaviour
        /// instead of aborting the rest.
        /// </summary>
        public static void PatchAll(Harmony harmony)
        {
            foreach (var t in PatchTypes)
            {
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e)
                {
                    FailedPatches.Add(t.Name);
                    Logger.CreateLogSource(Name).LogError($"Patch {t.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
                }
            }
        }
    }
}
