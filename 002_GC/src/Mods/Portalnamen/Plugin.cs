/*
 * BepInEx entry point that wires the client and server halves of the portal-names feature to one
 * module from GcKern. Awake registers, hands the logger and module to both anchor classes, lets
 * each half bind its settings, applies the patches and builds two menu groups from those settings.
 * Update drives the client window each frame except on headless instances.
 */
using System;
using BepInEx;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Mods.Portalnamen;

[BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("sollavex.gc.portalschutz", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
	internal static GcModule Module = null!;

	private void Awake()
	{
		Module = GcKern.Register(this, Logger, GcMod.Info);
		// Must come before the Init calls, which copy Log from these anchors.
		GC.Client.ClientPlugin.Log = Logger;
		GC.Client.ClientPlugin.Module = Module;
		GC.Server.PortalNamesAnchor.Log = Logger;
		GC.Server.PortalNamesAnchor.Module = Module;
		Harmony harmony = new(GcMod.Guid);
		GC.Client.PortalNames.Plugin.Init(Config, harmony);
		GC.Server.PortalNames.Plugin.Init(Config, harmony);
		Module.TakeOverOldSettings();
		GcMod.PatchAll(harmony);
		Module.MenuGroup(key => GcLoc.Get("gccm_" + key))
			.Main("portalnames", GC.Client.PortalNames.Plugin.Enabled)
			.Sub("portalnames_click", GC.Client.PortalNames.Plugin.ClickRenames);
		Module.MenuGroup(key => GcLoc.Get("gcsv_" + key), "gck_mod_portalnamen_server")
			.Main("portalnames", GC.Server.PortalNames.Plugin.Enabled)
			.Sub("portalnames_editors", GC.Server.PortalNames.Plugin.EditBy);
	}

	private void Update()
	{
		//! Headless: kein Fenster
		if (Gc.IsHeadless)
			return;
		Module.Guard("Portalnamen", GC.Client.PortalNames.Plugin.Update);
	}
}
