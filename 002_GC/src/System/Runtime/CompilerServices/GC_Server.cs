/*
 * Declares the IgnoresAccessChecksTo attribute type, which the .NET runtime looks for when an
 * assembly asks to reach another assembly's non-public members. It also holds ServerContext, the
 * static log and module handles shared by the server code. The parade plugin's Awake registers
 * with the core, fills ServerContext and binds the deflect options. It then takes over old
 * settings and applies the patches with one Harmony instance. Finally it adds the menu entries.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using GC.Shared;

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)] internal sealed class IgnoresAccessChecksToAttribute : Attribute { public IgnoresAccessChecksToAttribute(string assemblyName) { } } }

namespace GC.Server
{
    internal static class ServerContext
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;
        /// <summary>
        /// Before the module is registered, Allowed is true and OnServer is false.
        /// </summary>
        internal static bool Allowed { get { return Module == null || Module.Allowed; } }
        internal static bool OnServer { get { return Module != null && Module.OnServer; } }
    }

}

namespace GC.Server.ModParade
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
            // ServerContext has to be filled before Deflect.Plugin.Init runs, because Init copies
            // ServerContext.Log into its own Log field.
            ServerContext.Log = Logger;
            ServerContext.Module = Module;
            // The same Harmony instance goes to Init and to PatchAll.
            var harmony = new Harmony(GcMod.Guid);
            Deflect.Plugin.Init(Config, harmony);
            Module.TakeOverOldSettings();
            Module.IsOn = () => Deflect.Plugin.On;
            GcMod.PatchAll(harmony);
            var folder = Module.MenuGroup(key => GcLoc.Get("gcsv_" + key));
            folder.Main("deflect", Deflect.Plugin.Enabled, () => Deflect.Plugin.Blocked, Deflect.Plugin.ModName, null)
                .Sub("deflect_arrows", Deflect.Plugin.DeflectArrows)
                .Sub("deflect_damage", Deflect.Plugin.DamageFactor, 0.1, " ×");
        }
    }
}
