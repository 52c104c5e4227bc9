/*
 * Entry point of the palisade module. It registers with the core and lets BigPalisades bind its
 * switch and set up the pieces. It then takes over old settings, ties the module's on state to
 * Enabled, applies the patches and adds the menu switch.
 */
using HarmonyLib;
using BepInEx;
using Jotunn.Utils;
using GC.Shared;
using GC.Server.Palisaden;

namespace GC.Server.ModPalisaden
{
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;
        private void Awake()
        {
            Module = GcKern.Register(this, Logger, GcMod.Info);
            BigPalisades.Init(Config, Logger);
            Module.TakeOverOldSettings();
            Module.IsOn = () => BigPalisades.Enabled.Value;
            GcMod.PatchAll(new Harmony(GcMod.Guid));
            var folder = Module.MenuGroup(key => GcLoc.Get("gcpa_" + key));
            folder.Main("enabled", BigPalisades.Enabled);
        }
    }
}
