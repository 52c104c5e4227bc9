/*
 * Holds the fixed identity of the animal mod, builds the GcModInfo record handed to
 * GcKern.Register, and applies the mod's Harmony patch classes. Plugin uses Guid, Name and Version
 * for its BepInPlugin attribute and Guid again as the Harmony instance id, then calls PatchAll
 * once during Awake. PatchAll walks PatchTypes in array order and patches each class with its own
 * class processor, so an exception in one class is caught, logged and recorded in FailedPatches
 * while the remaining classes are still applied.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GC.Server.Leash;
using HarmonyLib;
using GC.Shared;

namespace GC.Server.ModTiere
{
    /// <summary>
    /// Reine Mod-Daten: Kennung, Stufe, Seite und das Einspielen der Patches.
    /// </summary>
    internal static class GcMod
    {
        public const string Id = "tiere";
        /// <summary>
        /// Serves as both the BepInEx plugin GUID and the Harmony instance id in Plugin.Awake, so
        /// changing it changes which patches that Harmony instance owns as well as the identity
        /// BepInEx and dependent plugins see.
        /// </summary>
        public const string Guid = "sollavex.gc.tiere";
        public const string Name = "GC_Tiere";
        /// <summary>
        /// Also fed into the BepInPlugin attribute; with the Minor version strictness declared in
        /// Plugin, a change to the major or minor part makes peers still on the old value
        /// incompatible.
        /// </summary>
        public const string Version = "1.11.0";
        public const int Stufe = 5;

        /// <summary>
        /// Expression-bodied, so every read builds a fresh GcModInfo with new arrays, and a caller
        /// that edits the returned object does not affect later reads. Fremd names the same GUID
        /// that Plugin declares as a soft BepInDependency, and Braucht and Partner are empty arrays
        /// rather than null.
        /// </summary>
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id,
            Guid = Guid,
            Name = Name,
            Version = Version,
            Stufe = Stufe,
            Seite = GcSeite.Alle,
            Braucht = Array.Empty<string>(),
            Partner = Array.Empty<string>(),
            Fremd = new[] { "randyknapp.mods.epicloot" },
            AlteConfig = "sollavex.gc_server.cfg",
            Ausgleich = 5f
        };

        /// <summary>
        /// PatchAll applies exactly these classes in this order, so a new patch class takes effect
        /// through PatchAll only once it is listed here. Each entry goes whole to Harmony's class
        /// processor, which reads the Harmony attributes on that class to find its target methods.
        /// </summary>
        public static readonly Type[] PatchTypes =
        {
            typeof(GC.Server.Leash.AnimalXpDamagePatch),
            typeof(GC.Server.Leash.AnimalXpHitPatch),
            typeof(GC.Server.Leash.BondAttackPatch),
            typeof(GC.Server.Leash.BondAttackSpeedPatch),
            typeof(GC.Server.Leash.BondCarryPatch),
            typeof(GC.Server.Leash.BondDamagedPatch),
            typeof(GC.Server.Leash.BondDurabilityPatch),
            typeof(GC.Server.Leash.BondFaintSaddlePatch),
            typeof(GC.Server.Leash.BondFaintShieldPatch),
            typeof(GC.Server.Leash.BondFireproofPatch),
            typeof(GC.Server.Leash.BondLifeStealPatch),
            typeof(GC.Server.Leash.BondSpeedPatch),
            typeof(GC.Server.Leash.BondStealthPatch),
            typeof(GC.Server.Leash.BondSwimStaminaPatch),
            typeof(GC.Server.Leash.BondTamingPatch),
            typeof(GC.Server.Leash.BondUndyingPatch),
            typeof(GC.Server.Leash.CareAttackPatch),
            typeof(GC.Server.Leash.CareBornPatch),
            typeof(GC.Server.Leash.CareConsumeSourcePatch),
            typeof(GC.Server.Leash.CareDropMarkPatch),
            typeof(GC.Server.Leash.CareDropPatch),
            typeof(GC.Server.Leash.CareEggLaidPatch),
            typeof(GC.Server.Leash.CareEggPatch),
            typeof(GC.Server.Leash.CareFeedPatch),
            typeof(GC.Server.Leash.CareGrowupPatch),
            typeof(GC.Server.Leash.CareInfoHoverPatch),
            typeof(GC.Server.Leash.CareKillPatch),
            typeof(GC.Server.Leash.CareNamePatch),
            typeof(GC.Server.Leash.CarePetPatch),
            typeof(GC.Server.Leash.CarePickItemPatch),
            typeof(GC.Server.Leash.CarePickMarkPatch),
            typeof(GC.Server.Leash.CarePickPatch),
            typeof(GC.Server.Leash.CareProcreatePatch),
            typeof(GC.Server.Leash.CareSkillTextPatch),
            typeof(GC.Server.Leash.CareSpeedPatch),
            typeof(GC.Server.Leash.CareTamePatch),
            typeof(GC.Server.Leash.CareTamingPatch),
            typeof(GC.Server.Leash.CommandPatch),
            typeof(GC.Server.Leash.EggAddAtPatch),
            typeof(GC.Server.Leash.EggAddPatch),
            typeof(GC.Server.Leash.EggAutoStackPatch),
            typeof(GC.Server.Leash.EggFreeStackPatch),
            typeof(GC.Server.Leash.EggSameTypePatch),
            typeof(GC.Server.Leash.EggTooltipPatch),
            typeof(GC.Server.Leash.GameStartPatch),
            typeof(GC.Server.Leash.HoverPatch),
            typeof(GC.Server.Leash.IllusionDeathPatch),
            typeof(GC.Server.Leash.InteractPatch),
            typeof(GC.Server.Leash.KnotDamagePatch),
            typeof(GC.Server.Leash.LeashAnimalAIPatch),
            typeof(GC.Server.Leash.LeashAntlersPatch),
            typeof(GC.Server.Leash.LeashBarContainerPatch),
            typeof(GC.Server.Leash.LeashBarDragPatch),
            typeof(GC.Server.Leash.LeashBarDropPatch),
            typeof(GC.Server.Leash.LeashBarEquipPatch),
            typeof(GC.Server.Leash.LeashBarGraveDragPatch),
            typeof(GC.Server.Leash.LeashBarGraveFillPatch),
            typeof(GC.Server.Leash.LeashBarGraveKnownPatch),
            typeof(GC.Server.Leash.LeashBarGraveMovePatch),
            typeof(GC.Server.Leash.LeashBarGravePatch),
            typeof(GC.Server.Leash.LeashBarGravePickupPatch),
            typeof(GC.Server.Leash.LeashBarGraveTakeAllPatch),
            typeof(GC.Server.Leash.LeashBarGridPatch),
            typeof(GC.Server.Leash.LeashBarKeyPatch),
            typeof(GC.Server.Leash.LeashBarLoadPatch),
            typeof(GC.Server.Leash.LeashBarRepairPatch),
            typeof(GC.Server.Leash.LeashBarSavePatch),
            typeof(GC.Server.Leash.LeashBarSelectPatch),
            typeof(GC.Server.Leash.LeashControlPatch),
            typeof(GC.Server.Leash.LeashEquipHintPatch),
            typeof(GC.Server.Leash.LeashFatePatch),
            typeof(GC.Server.Leash.LeashFertilityPatch),
            typeof(GC.Server.Leash.LeashFollowPatch),
            typeof(GC.Server.Leash.LeashFoodPatch),
            typeof(GC.Server.Leash.LeashItemStandPatch),
            typeof(GC.Server.Leash.LeashPackPeacePatch),
            typeof(GC.Server.Leash.LeashReapPatch),
            typeof(GC.Server.Leash.LeashTargetPatch),
            typeof(GC.Server.Leash.LeashTooltipPatch),
            typeof(GC.Server.Leash.LeashUniqueDamagePatch),
            typeof(GC.Server.Leash.LeashUpgradeKeepDataPatch),
            typeof(GC.Server.Leash.LeashUpgradeStationPatch),
            typeof(GC.Server.Leash.LeashZoomPatch),
            typeof(GC.Server.Leash.NoBackstabLinePatch),
            typeof(GC.Server.Leash.PieceAwakePatch),
            typeof(GC.Server.Leash.PullPatch),
            typeof(GC.Server.Leash.RetiredLeashPatch),
            typeof(GC.Server.Leash.RetiredLeashScenePatch),
            typeof(GC.Server.Leash.RideAgileSpeedPatch),
            typeof(GC.Server.Leash.RideAgileTurnPatch),
            typeof(GC.Server.Leash.RideTurnPatch),
            typeof(GC.Server.Leash.SaddleItemAwakePatch),
            typeof(GC.Server.Leash.SaddleMaxStaminaPatch),
            typeof(GC.Server.Leash.SaddleRegenPatch),
            typeof(GC.Server.Leash.SaddleSpawnPatch),
            typeof(GC.Server.Leash.SaddleUniqueBerserkPatch),
            typeof(GC.Server.Leash.SaddleUniqueControlsPatch),
            typeof(GC.Server.Leash.SaddleUniqueDamagePatch),
            typeof(GC.Server.Leash.SaddleUniqueFacingPatch),
            typeof(GC.Server.Leash.SaddleUniqueFallPatch),
            typeof(GC.Server.Leash.SaddleUniqueFixedPatch),
            typeof(GC.Server.Leash.SaddleUniqueFreeRunPatch),
            typeof(GC.Server.Leash.SaddleUniqueHerdPatch),
            typeof(GC.Server.Leash.SaddleUniqueHitPatch),
            typeof(GC.Server.Leash.SaddleUniqueSprintPatch),
            typeof(GC.Server.Leash.SaddleUniqueStatusPatch),
            typeof(GC.Server.Leash.SaddleUniqueStealthPatch),
            typeof(GC.Server.Leash.SaddleUniqueTickPatch),
            typeof(GC.Server.Leash.SaddleUsePatch),
            typeof(GC.Server.Leash.SaddleUseStaminaPatch),
            typeof(GC.Server.Leash.TameableAwakePatch),
            typeof(GC.Server.Leash.TeleportPatch),
            typeof(GC.Server.Leash.TeleportStartPatch),
            typeof(GC.Server.Leash.UseItemPatch),
            typeof(GC.Server.Leash.WhistleLurePatch),
            typeof(GC.Server.Leash.WhistleTooltipPatch),
            typeof(GC.Server.Leash.WhistleVoidDamagePatch),
            typeof(GC.Server.Leash.WhistleVoidHitPatch),
            typeof(GC.Server.Leash.YoungStatusPatch)
        };

        /// <summary>
        /// Collects the simple type name of every class whose patching threw, in the order the
        /// failures happened. PatchAll only appends and never clears it, so a second call would
        /// record the same failures again.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();

        /// <summary>
        /// Using one class processor per type instead of a single Harmony.PatchAll means a failing
        /// class, for example one whose target method cannot be found, costs only that class while
        /// every other entry in PatchTypes is still tried.
        /// </summary>
        public static void PatchAll(Harmony harmony)
        {
            foreach (Type type in PatchTypes)
            {
                // The try covers only this one class, which keeps the loop going after an error.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e)
                {
                    // The short name goes into the list, while the log line carries the full name
                    // and the exception text.
                    FailedPatches.Add(type.Name);
                    // A new log source named after the mod is created for each failure, since
                    // GcMod holds no reference to the plugin's own Logger.
                    Logger.CreateLogSource(Name).LogError(
                        "Patch " + type.FullName + " nicht eingespielt, diese Funktion fehlt: " + e);
                }
            }
        }
    }
}
