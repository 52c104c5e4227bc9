/*
 * Describes the parade module to the shared core, including the name of an older configuration
 * file in AlteConfig. It applies the deflect patch classes one at a time, logging each class that
 * fails and recording it in FailedPatches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using GC.Shared;

namespace GC.Server.ModParade
{
    internal static class GcMod
    {
        public const string Id = "parade";
        public const string Guid = "sollavex.gc.parade";
        public const string Name = "GC_Parade";
        public const string Version = "1.11.0";
        public const int Stufe = 4;
        public static GcModInfo Info { get { return new GcModInfo
        {
            Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
            Seite = GcSeite.Alle,
            Braucht = new string[] { }, Partner = new string[] { }, Fremd = new string[] { },
            AlteConfig = "sollavex.gc_server.cfg",
            Ausgleich = 2f,
        }; } }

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
        /// <summary>
        /// Only the classes listed here get patched, because PatchAll works class by class rather
        /// than scanning the assembly. A new deflect patch class therefore takes effect only once
        /// it is added to this array.
        /// </summary>
        public static readonly Type[] PatchTypes = new Type[] { typeof(GC.Server.Deflect.BlockAttackPatch), typeof(GC.Server.Deflect.GameStartPatch), typeof(GC.Server.Deflect.ProjectileOnHitPatch) };
        public static readonly List<string> FailedPatches = new List<string>();
    }
}
