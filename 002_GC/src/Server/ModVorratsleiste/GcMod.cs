/*
 * Describes the Vorratsleiste module for the kern and applies its Harmony patches one class at a
 * time. Info builds a fresh GcModInfo on every read from the constants above it, with side Alle
 * and empty Braucht, Partner and Fremd arrays. PatchAll walks PatchTypes in array order. A class
 * that fails to patch is logged and its name is appended to FailedPatches, and the remaining
 * classes are still tried.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GC.Server.Supplies;
using HarmonyLib;
using GC.Shared;

namespace GC.Server.ModVorratsleiste
{
    internal static class GcMod
    {
        public const string Id = "vorratsleiste";
        public const string Guid = "sollavex.gc.vorratsleiste";
        public const string Name = "GC_Vorratsleiste";
        public const string Version = "1.11.0";
        public const int Stufe = 1;
        public static GcModInfo Info => new GcModInfo {
            Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
            Seite = GcSeite.Alle, Braucht = new string[0], Partner = new string[0], Fremd = new string[0],
            AlteConfig = "", Ausgleich = 0f };

        /// <summary>
        /// Each entry is a class that carries Harmony patch attributes. PatchAll applies only the
        /// classes this array lists, so a new patch class takes effect only once it is added here.
        /// </summary>
        public static readonly Type[] PatchTypes = {
            typeof(SupplyAmmoEquipPatch),
            typeof(SupplyAmmoFindPatch),
            typeof(SupplyAmmoHavePatch),
            typeof(SupplyAmmoUsePatch),
            typeof(SupplyBarContainerPatch),
            typeof(SupplyBarDragPatch),
            typeof(SupplyBarDropPatch),
            typeof(SupplyBarGraveDragPatch),
            typeof(SupplyBarGraveFillPatch),
            typeof(SupplyBarGraveKnownPatch),
            typeof(SupplyBarGraveMovePatch),
            typeof(SupplyBarGravePatch),
            typeof(SupplyBarGravePickupPatch),
            typeof(SupplyBarGraveTakeAllPatch),
            typeof(SupplyBarGridPatch),
            typeof(SupplyBarHidePatch),
            typeof(SupplyBarLoadPatch),
            typeof(SupplyBarSavePatch),
            typeof(SupplyBarSelectPatch),
            typeof(SupplyBarWeightPatch),
            typeof(SupplyChestReplyPatch),
            typeof(SupplyContainsPatch),
            typeof(SupplyEquipPatch),
            typeof(SupplyGetAmmoPatch),
            typeof(SupplyRemoveOnePatch),
            typeof(SupplyRemovePatch),
        };

        /// <summary>
        /// Collects the simple type names of patch classes that threw while being applied. It grows
        /// across calls to PatchAll.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();

        public static void PatchAll(Harmony harmony)
        {
            foreach (var type in PatchTypes)
            {
                // Each class is patched inside its own try, so one broken target does not stop the
                // others. The error text goes to a log source named after the module.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception error)
                {
                    FailedPatches.Add(type.Name);
                    Logger.CreateLogSource(Name).LogError(
                        $"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {error}");
                }
            }
        }
    }
}
