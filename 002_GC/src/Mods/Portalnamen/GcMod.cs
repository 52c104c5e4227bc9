/*
 * Static descriptor of the portal-names mod: identity constants, the GcModInfo handed to
 * registration and the Harmony patch classes. PatchAll applies each class separately, so a failing
 * patch is logged and recorded in FailedPatches while the others still load.
 */
using System;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;

namespace GC.Mods.Portalnamen;

internal static class GcMod
{
	public const string Id = "portalnamen";
	public const string Guid = "sollavex.gc.portalnamen";
	public const string Name = "GC_Portalnamen";
	public const string Version = "1.11.0";
	public const int Stufe = 1;
	public static readonly Type[] PatchTypes = { typeof(GC.Server.PortalNames.GameStartPatch) };
	public static readonly System.Collections.Generic.List<string> FailedPatches = new();
	/// <summary>
	/// A new GcModInfo object is built on each read.
	/// </summary>
	public static GcModInfo Info => new() { Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe, Seite = GcSeite.Alle, Braucht = Array.Empty<string>(), Partner = new[] { "portalschutz" }, Fremd = Array.Empty<string>(), AlteConfig = "sollavex.gc_client.cfg;sollavex.gc_server.cfg", Ausgleich = 0f };
	public static void PatchAll(Harmony harmony)
	{
		foreach (Type t in PatchTypes)
			try
			{
				harmony.CreateClassProcessor(t).Patch();
			}
			catch (Exception e)
			{
				FailedPatches.Add(t.Name);
				Logger.CreateLogSource(Name).LogError("Patch " + t.FullName + " nicht eingespielt, diese Funktion fehlt: " + e);
			}
	}
}
