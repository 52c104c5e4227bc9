/*
 * Plugin entry point: it registers the module, binds the coil settings, applies the Harmony
 * patches and builds the settings menu group. Coils.Init must run before IsOn and the menu are
 * set, because both read the config entries that Init creates.
 */
using BepInEx;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Mods.Blitzspule
{
    [BepInPlugin("sollavex.gc.blitzspule", "GC_Blitzspule", "1.11.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            Module = GcKern.Register(this, Logger, GcMod.Info);
            Coils.Init(Config, Logger);
            Module.TakeOverOldSettings();
            // The module reports on or off from the current Enabled value each time it is asked.
            Module.IsOn = () => Coils.Enabled.Value;
            GcMod.PatchAll(new Harmony("sollavex.gc.blitzspule"));

            // Range steps by 0.5 m and each percentage by 5; the two EpicLoot entries carry a
            // requires predicate on Recycling.EpicLootLoaded.
            Module.MenuGroup(key => GcLoc.Get("gcbs_" + key))
                .Main("enabled", Coils.Enabled)
                .Sub("range", Coils.Range, 0.5, " m")
                .Sub("rate1", Coils.Rates[0], 5, " %")
                .Sub("rate2", Coils.Rates[1], 5, " %")
                .Sub("rate3", Coils.Rates[2], 5, " %")
                .Sub("epicmin", Coils.EpicMin, 5, " %", requires: () => Recycling.EpicLootLoaded)
                .Sub("epicmax", Coils.EpicMax, 5, " %", requires: () => Recycling.EpicLootLoaded);
        }
    }
}
