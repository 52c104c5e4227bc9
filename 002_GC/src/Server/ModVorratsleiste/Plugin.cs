/*
 * Starts the Vorratsleiste module. It registers with the kern, sets up the supply bar settings,
 * ties the module's on state to SupplyBar.Enabled, applies the patches and builds the settings
 * menu.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using GC.Server.Supplies;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Server.ModVorratsleiste
{
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            // Register comes first because every later step uses the returned Module.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            SupplyBar.Init(Config, Logger);
            Module.TakeOverOldSettings();
            // The lambda reads SupplyBar.Enabled each time it is invoked rather than capturing the
            // value it has now.
            Module.IsOn = () => SupplyBar.Enabled.Value;

            GcMod.PatchAll(new Harmony(GcMod.Guid));

            // Each menu key is prefixed before lookup, so "slots" is looked up as "gcvl_slots".
            Module.MenuGroup(key => GcLoc.Get("gcvl_" + key), null)
                .Main("enabled", SupplyBar.Enabled)
                .Sub("slots", SupplyBar.SlotCount, 1d)
                .Sub("keepone", SupplyBar.KeepOne, 0d)
                .Sub("visiblerows", SupplyBar.VisibleRows, 1d);
        }
    }
}
