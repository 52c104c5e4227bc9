/*
 * Keeps a personal list of portal names in a UTF-8 text file in the BepInEx config folder and
 * registers it with GcPortalNames as the "own" source shown beside the rename dialog. Init binds
 * the two settings, loads the file, then hands over callbacks for listing, adding and removing,
 * plus a getter for a version counter that rises on each save. A failed read blocks later writes,
 * so the file is not replaced by the empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Client.PortalNames;

internal static class Plugin
{
	internal static ManualLogSource Log = null!;
	internal static ConfigEntry<bool> Enabled = null!;
	internal static ConfigEntry<bool> ClickRenames = null!;

	/// <summary>
	/// Both the local setting and the module permission from ClientPlugin must hold.
	/// </summary>
	internal static bool On => Enabled.Value && ClientPlugin.Allowed;

	//! Eigene Liste außerhalb der Menüstruktur

	private static string FilePath => Path.Combine(Paths.ConfigPath, "sollavex.gc_client.portalnames.txt");
	private static readonly List<string> Own = new();
	private static int ownVersion;
	private static bool ownUnread; //! nicht lesbar: die Datei nicht mit der leeren Liste überschreiben

	internal static void Init(ConfigFile Config, Harmony harmony)
	{
		Log = ClientPlugin.Log;
		Enabled = Gc.Bind(Config, "10 - PortalNames", "Enabled", true, "Liste gemerkter Portalnamen neben dem Umbenennen-Dialog.");
		ClickRenames = Gc.Bind(Config, "10 - PortalNames", "ClickRenames", true,
			"Klick auf einen Namen benennt das Portal sofort um. Aus = der Name wird nur ins Eingabefeld geschrieben.");
		LoadOwn();
		// The list getter hands out a copy, so callers cannot change Own directly.
		GcPortalNames.Register("own", 0, () => GcLoc.Get("gcpn_own"), () => true,
			() => new List<string>(Own), () => true, AddOwn, RemoveOwn, () => { }, () => ownVersion);
	}

	internal static void Update() => PortalNameWindow.Tick();

	//! Dauerhafte Liste als einfache Textzeilen (UTF-8)

	private static void LoadOwn()
	{
		try
		{
			if (File.Exists(FilePath))
			{
				// Cleared only when the file exists; without a file the list stays empty as it
				// started.
				Own.Clear();
				Own.AddRange(GcPortalNames.Normalize(File.ReadAllLines(FilePath, Encoding.UTF8)));
			}
		}
		catch (Exception e)
		{
			Log.LogWarning("Portalnamen-Liste konnte nicht gelesen werden: " + e.Message);
			ownUnread = true;
		}
	}

	private static void SaveOwn()
	{
		try
		{
			if (!ownUnread)
				File.WriteAllLines(FilePath, Own, Encoding.UTF8);
		}
		catch (Exception e)
		{
			Log.LogWarning("Portalnamen-Liste konnte nicht gespeichert werden: " + e.Message);
		}
		// The version rises even when writing was skipped or failed, so the change in memory is
		// still announced.
		ownVersion++;
	}

	private static void AddOwn(string name)
	{
		string cleaned = GcPortalNames.Clean(name);
		// Checked after cleaning, so two inputs that clean to the same text add one entry; a
		// duplicate neither saves nor bumps the version.
		if (Own.Contains(cleaned))
			return;
		Own.Add(cleaned);
		// The whole list is normalized again after each add and copied back into the same List
		// instance.
		List<string> normalized = GcPortalNames.Normalize(Own);
		Own.Clear();
		Own.AddRange(normalized);
		SaveOwn();
	}

	private static void RemoveOwn(string name)
	{
		// Removal compares the raw name without cleaning; a name not in the list changes nothing
		// and is not saved.
		if (Own.Remove(name))
			SaveOwn();
	}
}
