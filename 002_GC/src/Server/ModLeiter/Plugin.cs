/*
 * Loads the ladder as its own BepInEx plugin, which depends on Jotunn and the kern plugin and must
 * be present on every client. Awake registers with the kern and shares its logger and module
 * through ServerModule. It then has the ladder code bind its settings, takes over old settings,
 * applies patches, and adds the ladder switches to the overall menu.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using GC.Shared;

namespace GC.Server.ModLeiter {
  // Leiter als eigenes Plugin.
  [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
  [BepInDependency(Jotunn.Main.ModGuid)]
  [BepInDependency("sollavex.gc.kern")]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
  public class Plugin : global::BepInEx.BaseUnityPlugin {
    internal static GC.Shared.GcModule Module;
    void Awake() {
      Module = GC.Shared.GcKern.Register(this, Logger, GcMod.Info);
      // This must run before Init, because Init reads ServerModule.Log.
      global::GC.Server.ServerModule.Log = Logger; global::GC.Server.ServerModule.Module = Module;
      Harmony harmony = new Harmony(GcMod.Guid);
      // Leiter
      GC.Server.Ladder.Plugin.Init(Config, harmony);
      Module.TakeOverOldSettings();
      GcMod.PatchAll(harmony);
      // Schalter im Gesamtmenü, Texte mit dem Präfix gcsv_.
      Module.MenuGroup(key => GC.Shared.GcLoc.Get("gcsv_" + key))
        .Main("ladder", GC.Server.Ladder.Plugin.Enabled, () => GC.Server.Ladder.Plugin.Blocked, "GC_Ladder")
          .Sub("ladder_cost", GC.Server.Ladder.Plugin.WoodCost, 1, "")
          .Sub("ladder_exit", GC.Server.Ladder.Plugin.ExitDistance, 0.1, " m");
    }
  }
}
