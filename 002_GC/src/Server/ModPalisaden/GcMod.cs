/*
 * Describes the palisade module to the shared core, building a fresh GcModInfo on every read of
 * Info, and applies the module's Harmony patch classes from PatchTypes one at a time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using GC.Shared;

namespace GC.Server.ModPalisaden
{
    internal static class GcMod
    {
        public const string Id = "palisaden";
        public const string Guid = "sollavex.gc.palisaden";
        public const string Name = "GC_Palisaden";
        public const string Version = "1.11.0";
        public const int Stufe = 3;
        public static GcModInfo Info { get { return new GcModInfo
        {
            Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
            Seite = GcSeite.Alle,
            Braucht = new string[] { }, Partner = new string[] { }, Fremd = new string[] { },
            AlteConfig = "",
            Ausgleich = 0f,
        }; } }

        /// <summary>
        /// Each class is patched inside its own try block. A failing class is logged and its name
        /// added to FailedPatches, while the remaining classes still get applied.
        /// </summary>
        public static void PatchAll(Harmony harmony)
        {
            foreach (var type in PatchTypes)
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e)
                {
                    FailedPatches.Add(type.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name).LogError(
                        "Patch " + type.FullName + " nicht eingespielt, diese Funktion fehlt: " + e);
                }
            }
        }
        public static readonly Type[] PatchTypes = new Type[] { };
        public static readonly List<string> FailedPatches = new List<string>();
    }
}
