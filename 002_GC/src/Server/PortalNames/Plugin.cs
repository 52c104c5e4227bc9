/*
 * Keeps a shared per-world list of portal names on the server and mirrors it to clients over three
 * routed RPCs. Clients ask with Request, edit with Send and receive the whole list in OnList,
 * which replaces their copy and bumps version; the list is registered with GcPortalNames as the
 * "server" source. The server loads the world file lazily in EnsureLoaded, checks rights in
 * MayEdit, normalizes and saves after each change and broadcasts the new list to everyone.
 * GameStartPatch clears the client copy and registers the RPC handlers each time a game starts.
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

namespace GC.Server.PortalNames;

internal static class Plugin
{
	//! Routed-RPC-Namen
	internal const string RpcRequest = "GC_PortalNames_Request";
	internal const string RpcEdit = "GC_PortalNames_Edit";
	internal const string RpcList = "GC_PortalNames_List";

	internal static ManualLogSource Log = null!;
	internal static ConfigEntry<bool> Enabled = null!;
	internal static ConfigEntry<Editors> EditBy = null!;

	/// <summary>
	/// The synced setting and PortalNamesAnchor.OnServer must both be true.
	/// </summary>
	internal static bool On => Enabled.Value && PortalNamesAnchor.OnServer;

	private static readonly List<string> Stored = new();
	/// <summary>
	/// Client copy from the last OnList; it is replaced by a new list, never edited in place.
	/// </summary>
	private static List<string> received = new();
	private static bool haveList;
	private static int version;
	/// <summary>
	/// Path of the world file that Stored mirrors; null means nothing loaded yet or the last read
	/// failed, so the next call retries.
	/// </summary>
	private static string? loadedFile;

	internal static void Init(ConfigFile Config, Harmony harmony)
	{
		Log = PortalNamesAnchor.Log;
		Enabled = Gc.BindSynced(Config, "6 - Portal Names", "Enabled", true, "Gemeinsame Server-Liste der Portalnamen für den Portal-Dialog von GC_Client (wird vom Server vorgegeben).");
		EditBy = Gc.BindSynced(Config, "6 - Portal Names", "EditBy", Editors.Admins, "Wer die Server-Liste bearbeiten darf: Admins oder Everyone (alle Spieler).");
		// The source stays hidden until the first OnList sets haveList.
		GcPortalNames.Register("server", 10, () => GcLoc.Get("gcsv_pn_title"), () => On && haveList,
			() => new List<string>(received), CanEditLocal, name => Send(true, name), name => Send(false, name), Request, () => version);
	}

	/// <summary>
	/// Local check for the client side only; the server repeats the rights check in MayEdit.
	/// </summary>
	private static bool CanEditLocal() => On && ZNet.instance != null &&
		(EditBy.Value == Editors.Everyone || GcMenu.CanChangeServer);

	//! Liste beim Server anfordern
	private static void Request()
	{
		if (On && ZRoutedRpc.instance is not null && ZNet.instance != null)
			ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest);
	}

	private static void Send(bool add, string name)
	{
		if (CanEditLocal() && ZRoutedRpc.instance is not null)
			ZRoutedRpc.instance.InvokeRoutedRPC(RpcEdit, add, GcPortalNames.Clean(name));
	}

	//! Client gegen die Liste eines frischen Servers tauschen
	internal static void ResetClient()
	{
		received = new List<string>();
		haveList = false;
		version++;
	}

	//! Gemeinsame Liste lesen (GC-Netzformat)

	internal static void OnList(long sender, ZPackage pkg)
	{
		// Reads an int count followed by that many strings, the layout SendList writes.
		int n = pkg.ReadInt();
		List<string> list = new();
		for (int i = 0; i < n; i++)
			list.Add(pkg.ReadString());
		received = list;
		haveList = true;
		version++;
	}

	//! Server: Änderungen entgegennehmen, prüfen, speichern, verteilen

	internal static void OnRequest(long sender)
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer() || !On)
			return;
		EnsureLoaded();
		SendList(sender);
	}

	internal static void OnEdit(long sender, bool add, string name)
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer() || !On)
			return;
		if (!MayEdit(sender))
		{
			Log.LogWarning($"Portalnamen: Änderung von {sender} abgelehnt (keine Rechte).");
			return;
		}
		EnsureLoaded();
		string cleaned = GcPortalNames.Clean(name);
		bool present = Stored.Contains(cleaned);
		if (add == present) //! Nichts zu tun, keine neue Version
		{
			// The sender still gets the current list, so its view matches the server.
			SendList(sender);
			return;
		}
		// Caps the list at 200 names; a refused add answers only the sender with the unchanged
		// list.
		if (add && Stored.Count >= 200)
		{
			SendList(sender);
			return;
		}
		if (add)
			Stored.Add(cleaned);
		else
			Stored.Remove(cleaned);
		// Normalized and copied back into the same Stored instance before saving and broadcasting.
		List<string> normal = GcPortalNames.Normalize(Stored);
		Stored.Clear();
		Stored.AddRange(normal);
		Save();
		Log.LogInfo($"Portalnamen: '{cleaned}' {(add ? "hinzugefügt" : "entfernt")} von {sender}.");
		SendList(0); //! an alle
	}

	//! Wer darf: Admins oder alle (EditBy); die Sitzung des Servers zählt auch auf einem Listen-Server
	private static bool MayEdit(long sender)
	{
		// The host's own UID may always edit on a listen server; on a dedicated server this
		// shortcut is skipped.
		if (EditBy.Value == Editors.Everyone || (sender == ZNet.GetUID() && !ZNet.instance.IsDedicated()))
			return true;
		ZNetPeer? peer = ZNet.instance.GetPeer(sender);
		// Any other sender needs a known peer whose host name passes IsAdmin; an unknown peer is
		// refused.
		return peer?.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
	}

	private static void SendList(long target)
	{
		ZPackage pkg = new();
		pkg.Write(Stored.Count);
		foreach (string s in Stored)
			pkg.Write(s);
		// OnEdit passes 0 after a change for everyone; otherwise only the requester gets the list.
		ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcList, pkg);
	}

	//! Je Welt: config/GC_Server/portalnames_<Welt>.txt, eine Zeile je Name, UTF-8

	private static string FileName()
	{
		// A missing or empty world name falls back to "world"; every character invalid in file
		// names becomes '_'.
		string world = ZNet.World is { } w && !string.IsNullOrEmpty(w.m_name) ? w.m_name : "world";
		foreach (char c in Path.GetInvalidFileNameChars())
			world = world.Replace(c, '_');
		return Path.Combine(Paths.ConfigPath, "GC_Server", "portalnames_" + world + ".txt");
	}

	private static void EnsureLoaded()
	{
		string file = FileName();
		// Reloads only when the file name changes, so a different world swaps in its own list.
		if (loadedFile == file)
			return;
		loadedFile = file;
		Stored.Clear();
		try
		{
			if (File.Exists(file))
				Stored.AddRange(GcPortalNames.Normalize(File.ReadAllLines(file, Encoding.UTF8)));
		}
		catch (Exception e)
		{
			Log.LogWarning("Portalnamen konnten nicht gelesen werden (" + file + "): " + e.Message);
			// Resetting loadedFile makes the next call retry the read and makes Save refuse to
			// write in the meantime.
			loadedFile = null;
		}
	}

	private static void Save()
	{
		try
		{
			string file = FileName();
			// Writes only to the file that was loaded, so a failed read or a changed world never
			// overwrites another list.
			if (loadedFile != file)
				return;
			// The GC_Server folder is created on the first save if it does not exist.
			Directory.CreateDirectory(Path.GetDirectoryName(file)!);
			File.WriteAllLines(file, Stored, Encoding.UTF8);
		}
		catch (Exception e)
		{
			Log.LogWarning("Portalnamen konnten nicht gespeichert werden: " + e.Message);
		}
	}
}

//! Bei jedem Spielstart: Client-Liste zurücksetzen und die RPCs anmelden
[HarmonyPatch(typeof(Game), "Start")]
internal static class GameStartPatch
{
	private static void Postfix()
	{
		// Runs before the handlers are registered, so no list from an earlier session remains once
		// a new OnList can arrive.
		Plugin.ResetClient();
		ZRoutedRpc.instance.Register(Plugin.RpcRequest, Plugin.OnRequest);
		ZRoutedRpc.instance.Register<bool, string>(Plugin.RpcEdit, Plugin.OnEdit);
		ZRoutedRpc.instance.Register<ZPackage>(Plugin.RpcList, Plugin.OnList);
	}
}
