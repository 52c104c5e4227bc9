/*
 * Describes the Blitzspule module and installs its Harmony patches. Info builds a new descriptor
 * on each read from the constants: it applies to every side, needs no other module and names the
 * EpicLoot plugin id as its one foreign entry. PatchAll patches the listed classes one at a time,
 * so a class that fails is logged and recorded while the others still go in.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;

namespace GC.Mods.Blitzspule
{
    internal static class GcMod
    {
        public const string Id = "blitzspule";
        public const string Guid = "sollavex.gc.blitzspule";
        public const string Name = "GC_Blitzspule";
        public const string Version = "1.11.0";
        public const int Stufe = 4;

        public static GcModInfo Info
        {
            get
            {
                var info = new GcModInfo();
                info.Id = Id;
                info.Guid = Guid;
                info.Name = Name;
                info.Version = Version;
                info.Stufe = 4;
                info.Seite = GcSeite.Alle;
                info.Braucht = Array.Empty<string>();
                info.Partner = Array.Empty<string>();
                info.Fremd = new[] { "randyknapp.mods.epicloot" };
                info.AlteConfig = "";
                info.Ausgleich = 0f;
                return info;
            }
        }

        public static readonly Type[] PatchTypes =
        {
            typeof(CoilPlacementMessagePatch),
            typeof(CoilPlacementPatch),
            typeof(IncinerateStepPatch),
            typeof(IncineratorAwakePatch),
            typeof(IncineratorEmptyPatch),
            typeof(IncineratorLeverPatch),
            typeof(IncineratorStrikePatch),
        };

        public static readonly List<string> FailedPatches = new List<string>();

        public static void PatchAll(Harmony harmony)
        {
            foreach (var type in PatchTypes)
            {
                try
                {
                    // Each class is patched in its own try block. A failure adds the class's
                    // simple name to FailedPatches, which keeps growing across calls and is never
                    // cleared here.
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    FailedPatches.Add(type.Name);
                    Logger.CreateLogSource(Name).LogError(
                        $"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
                }
            }
        }
    }
}
