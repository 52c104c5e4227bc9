/*
 * Starts the courier module. It registers with the kern, hands the log and module to
 * CourierAnchor, sets up Transport from the config, wires Transport's on state, whistle handler
 * and tooltip text into GcHooks, applies the patches and builds the settings menu. Update then
 * passes Transport.Tick to Module.Guard on every frame, with the label Walküren-Transport.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using GC.Server.Courier;
using GC.Server;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Server.ModWalkuerenTransport
{
    [BepInPlugin("sollavex.gc.walkuerentransport", "GC_WalkuerenTransport", "1.11.0")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.tiere", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            Module = GcKern.Register(this, Logger, GcMod.Info);
            // CourierAnchor's fields are filled right after registering, before any Transport
            // setup runs.
            CourierAnchor.Log = Logger;
            CourierAnchor.Module = Module;
            Harmony harmony = new Harmony("sollavex.gc.walkuerentransport");
            Transport.Init(Config);
            Module.TakeOverOldSettings();
            // The on state is a lambda that reads Transport.On anew on each call, while whistle
            // and tooltip are handed over as method groups.
            GcHooks.CourierOn = () => Transport.On;
            GcHooks.CourierWhistle = Transport.OnWhistle;
            GcHooks.CourierTooltip = Transport.TooltipStatus;

            GcMod.PatchAll(harmony);

            // Menu keys get the "gcsv_" prefix, so "courier_meat" is looked up as
            // "gcsv_courier_meat".
            Module.MenuGroup(key => GcLoc.Get("gcsv_" + key), null)
                .Main("courier", Transport.Enabled)
                .Sub("courier_meat", Transport.MeatAmount, 1d)
                .Sub("courier_ymir", Transport.YmirAmount, 1d)
                .Sub("courier_raid", Transport.RaidAfter, 0d)
                .Sub("courier_easter", Transport.EasterEgg, 0d);
        }
        private void Update()
        {
            // Runs once per frame and hands the tick to the module instead of calling it directly.
            Module.Guard("Walküren-Transport", Transport.Tick);
        }
    }
}
