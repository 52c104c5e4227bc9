/*
 * Compares the server's mod list with the plugins loaded on the client and shows the differences.
 * On each new connection the server sends a package over its own RPC: its plugins, its tier,
 * whether it checks mods, and its modules with their side. The client reads this in Receive,
 * stores the server info and, when both sides check, builds a Report of missing mods, mods with
 * another version and client-only mods. Static fields on Plugin hold the last list and report
 * between calls. ZNet patches clear them per session and per connection, and patches on connect
 * errors and on spawning open ReportWindow, as does the console command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Kern.ModCheck;

/// <summary>
/// Init must run before any other member reads the config entries, since they start as null! and
/// are only bound there.
/// </summary>
internal static class Plugin
{
	public const string Guid = "sollavex.gc_modcheck";
	public const string ModName = "GC_ModCheck";
	public const string Version = "1.0.0";

	static internal ManualLogSource Log = null!;
	static internal ConfigEntry<bool> Enabled = null!;
	static internal ConfigEntry<bool> ShowOnFailure = null!;
	static internal ConfigEntry<bool> ShowOnJoinIfMissing = null!;
	static internal ConfigEntry<string> HiddenOnServer = null!;
	static internal ConfigEntry<string> IgnoreClientOnly = null!;

	// Vom Server gemeldete Module, die er nicht verlangt; sie gelten nicht als fehlend.
	internal static HashSet<string> OptionalOnServer = new(StringComparer.Ordinal);

	// Auf dem Client: empfangene Serverliste und daraus gebautes Ergebnis der letzten Verbindung.
	internal static List<ModInfo>? ServerMods;
	/// <summary>
	/// LastReport stays null when the check is off here, when the server says not to check, or when
	/// no package arrived; ConnectErrorPatch, SpawnPatch and the console command all rely on that
	/// null.
	/// </summary>
	internal static Report? LastReport;

	/// <summary>
	/// Server and client register and invoke the RPC under this one name, so both ends need the
	/// identical string.
	/// </summary>
	internal const string Rpc = "GC_Kern_ServerInfo_v1";

	// Ist der eigenständige GC_ModCheck geladen, bleibt der Abgleich hier aus.
	static internal bool Blocked => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);

	/// <summary>
	/// Every gate in this file reads On, which joins the config switch with Blocked, rather than
	/// reading Enabled alone.
	/// </summary>
	static internal bool On => Enabled.Value && !Blocked;

	static internal void Init(ConfigFile Config)
	{
		Log = KernPlugin.Log;
		Enabled = Gc.Bind(Config, "5 - ModCheck", "Enabled", true, "Funktion ein- oder ausschalten (auch im Menü GC Option).");
		ShowOnFailure = Gc.Bind(Config, "5 - ModCheck", "ShowOnFailedConnection", true, "Nach einer fehlgeschlagenen Verbindung das Vergleichsfenster im Hauptmenü zeigen.");
		ShowOnJoinIfMissing = Gc.Bind(Config, "5 - ModCheck", "ShowOnJoinIfMissing", true, "Nach erfolgreichem Beitritt das Fenster zeigen, wenn dir Mods des Servers fehlen.");
		HiddenOnServer = Gc.Bind(Config, "5 - ModCheck - Server", "HiddenGuids", "", "Nur Server: kommagetrennte Plugin-GUIDs, die nicht an Spieler gemeldet werden (reine Server-Mods).");
		IgnoreClientOnly = Gc.Bind(Config, "5 - ModCheck - Client", "ClientOnlyGuids", "", "Kommagetrennte GUIDs eigener Client-Mods, die nicht als 'nur bei dir' gelistet werden.");
		CommandManager.Instance.AddConsoleCommand(new ConsoleCommand());
	}

	/// <summary>
	/// Example of the package name: a DLL in plugins/SomePack gives "SomePack", while a DLL lying
	/// directly in plugins gives "". The result is sorted by name, case-insensitively.
	/// </summary>
	internal static List<ModInfo> LocalMods()
	{
		List<ModInfo> list = new();
		foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
		{
			// Paketname: der Ordner der Mod-DLL, sofern es nicht der plugins-Ordner selbst ist.
			string package = "";
			// If a Path call throws on an odd location, the package stays empty and the mod is
			// still listed.
			try
			{
				string? folder = Path.GetDirectoryName(info.Location);
				string? leaf = folder == null ? null : Path.GetFileName(folder);
				if (leaf != null && !leaf.Equals("plugins", StringComparison.OrdinalIgnoreCase))
				{
					package = leaf;
				}
			}
			catch
			{
			}
			list.Add(new ModInfo(info.Metadata.GUID, info.Metadata.Name, info.Metadata.Version.ToString(), package));
		}
		return list.OrderBy(mod => mod.Name, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>
	/// Receive must read the package in this same order: mod count, then guid, name, version and
	/// package per mod, then tier as int, check flag as bool, module count, then guid and side as
	/// int per module.
	/// </summary>
	internal static ZPackage BuildPackage()
	{
		HashSet<string> hidden = Gc.ParseList(HiddenOnServer.Value);
		// Eigene GC-Mods werden immer gemeldet, der Rest nur bei aktivem Abgleich und wenn er nicht versteckt ist.
		List<ModInfo> list = LocalMods().Where(mod => IsGc(mod.Guid) || (On && !hidden.Contains(mod.Guid))).ToList();
		ZPackage pkg = new();
		pkg.Write(list.Count);
		foreach (ModInfo mod in list)
		{
			pkg.Write(mod.Guid);
			pkg.Write(mod.Name);
			pkg.Write(mod.Version);
			pkg.Write(mod.Package);
		}
		// Dahinter die Stufe.
		pkg.Write(Math.Max(1, GcKern.HighestLocalStufe));
		// Ob auf dem Server der Mod-Abgleich aktiv ist.
		pkg.Write(On);
		// Die Module mit GUID und Seite.
		pkg.Write(GcKern.Modules.Count);
		// The side is sent as an int; Receive treats 0 as a module the server does not require.
		foreach (GcModule module in GcKern.Modules)
		{
			pkg.Write(module.Info.Guid);
			pkg.Write((int)module.Info.Seite);
		}
		return pkg;
	}

	// Eigene GC-Mods erkennt man am GUID-Präfix.
	internal static bool IsGc(string guid) => guid == "sollavex.gc.kern" || guid.StartsWith("sollavex.gc.", StringComparison.Ordinal);

	/// <summary>
	/// Called only on a client, through the handler in NewConnectionPatch. GcKern.Server,
	/// ServerMods and OptionalOnServer are set even when checking is off; LastReport is only built
	/// and logged when On is true here and the server's flag is true.
	/// </summary>
	internal static void Receive(ZPackage pkg)
	{
		List<ModInfo> server = new();
		int count = pkg.ReadInt();
		for (int i = 0; i < count; i++)
		{
			// C# evaluates arguments left to right, so the four reads land in guid, name, version,
			// package order, as written.
			server.Add(new ModInfo(pkg.ReadString(), pkg.ReadString(), pkg.ReadString(), pkg.ReadString()));
		}
		// Serverpakete älterer Versionen enden hier: dann bleiben Stufe 5 und leere Modulliste.
		int stufe = 5;
		bool check = true;
		HashSet<string> optional = new(StringComparer.Ordinal);
		// Reading past the end throws and is caught below, and the values read up to then are
		// kept. For example, if only the tier follows, stufe takes it and check stays true.
		try
		{
			stufe = pkg.ReadInt();
			check = pkg.ReadBool();
			// Module mit Seite 0 verlangt der Server nicht.
			int moduleCount = pkg.ReadInt();
			for (int i = 0; i < moduleCount; i++)
			{
				string guid = pkg.ReadString();
				if (pkg.ReadInt() == 0)
				{
					optional.Add(guid);
				}
			}
		}
		catch
		{
		}
		OptionalOnServer = optional;
		GcServerInfo info = new() { Stufe = stufe };
		foreach (ModInfo mod in server)
		{
			info.Guids.Add(mod.Guid);
		}
		GcKern.Server = info;
		Log.LogInfo($"Server: {server.Count} Mods, Stufe {stufe} ({GcKern.StufeName(stufe)}).");
		ServerMods = server;
		// check is the server's own flag; false means the server has its check off, so no report
		// is made.
		if (!On || !check)
		{
			return;
		}
		HashSet<string> ignore = Gc.ParseList(IgnoreClientOnly.Value);
		LastReport = Report.Create(server, LocalMods(), ignore, optional);
		Log.LogInfo($"Server meldet {server.Count} Mods. Fehlend: {LastReport.Missing.Count}, andere Version: {LastReport.Different.Count}, nur hier: {LastReport.ClientOnly.Count}.");
		foreach (string line in LastReport.ToText().Split('\n'))
		{
			if (line.Trim().Length > 0)
			{
				Log.LogInfo(line);
			}
		}
	}
}

internal sealed class ModInfo
{
	public ModInfo(string guid, string name, string version, string package)
	{
		Guid = guid;
		Name = name;
		Version = version;
		Package = package;
	}

	public string Guid { get; }
	public string Name { get; }
	public string Version { get; }
	public string Package { get; }

	/// <summary>
	/// Example: name "Foo", version "1.2" and package "Pack" give "Foo 1.2  [Pack]"; with no
	/// package, the GUID is shown in parentheses instead.
	/// </summary>
	public string Describe() => Package.Length > 0 ? $"{Name} {Version}  [{Package}]" : $"{Name} {Version}  ({Guid})";
}

internal sealed class Report
{
	public List<ModInfo> Missing = new();
	public List<(ModInfo server, ModInfo local)> Different = new();
	public List<ModInfo> ClientOnly = new();

	/// <summary>
	/// Client-only mods are not counted as problems, so a report with only those gets the OK
	/// header.
	/// </summary>
	public bool HasProblems => Missing.Count > 0 || Different.Count > 0;

	public static Report Create(List<ModInfo> server, List<ModInfo> client, HashSet<string> ignoreClientOnly, HashSet<string> optional)
	{
		Report report = new();
		// With duplicate GUIDs the first entry wins, so ToDictionary never meets a repeated key.
		Dictionary<string, ModInfo> clientByGuid = client.GroupBy(mod => mod.Guid).ToDictionary(g => g.Key, g => g.First());
		Dictionary<string, ModInfo> serverByGuid = server.GroupBy(mod => mod.Guid).ToDictionary(g => g.Key, g => g.First());

		foreach (ModInfo mod in server)
		{
			if (optional.Contains(mod.Guid))
			{
				continue;   // was der Server nicht verlangt, fehlt auch nicht
			}
			// The optional set only filters the server loop; the ignore list only filters
			// ClientOnly.
			if (!clientByGuid.TryGetValue(mod.Guid, out ModInfo? local))
			{
				report.Missing.Add(mod);
			}
			else if (local.Version != mod.Version)
			{
				report.Different.Add((mod, local));
			}
		}
		foreach (ModInfo mod in client)
		{
			if (!serverByGuid.ContainsKey(mod.Guid) && !ignoreClientOnly.Contains(mod.Guid))
			{
				report.ClientOnly.Add(mod);
			}
		}
		return report;
	}

	/// <summary>
	/// Plain text for the log and the copy buffer. All three sections are written even when their
	/// count is 0.
	/// </summary>
	public string ToText()
	{
		StringBuilder sb = new();
		sb.AppendLine(GcLoc.Get("gcm_title"));
		sb.AppendLine();
		sb.AppendLine(GcLoc.Get("gcm_missing", Missing.Count));
		foreach (ModInfo mod in Missing)
		{
			sb.AppendLine("- " + mod.Describe());
		}
		sb.AppendLine();
		sb.AppendLine(GcLoc.Get("gcm_different", Different.Count));
		foreach ((ModInfo server, ModInfo local) in Different)
		{
			sb.AppendLine("- " + GcLoc.Get("gcm_version_line", server.Name, server.Version, local.Version) + (server.Package.Length > 0 ? "  [" + server.Package + "]" : ""));
		}
		sb.AppendLine();
		sb.AppendLine(GcLoc.Get("gcm_client_only", ClientOnly.Count));
		foreach (ModInfo mod in ClientOnly)
		{
			sb.AppendLine("- " + mod.Describe());
		}
		return sb.ToString();
	}
}

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class NewConnectionPatch
{
	private static void Postfix(ZNet __instance, ZNetPeer peer)
	{
		// Eigener RPC-Kanal: der Server schickt seine Liste, der Client wertet sie aus.
		peer.m_rpc.Register<ZPackage>(Plugin.Rpc, (_, pkg) =>
		{
			if (!ZNet.instance.IsServer())
			{
				Plugin.Receive(pkg);
			}
		});
		if (__instance.IsServer())
		{
			// The server pushes its package to the new peer right after registering.
			peer.m_rpc.Invoke(Plugin.Rpc, new object[] { Plugin.BuildPackage() });
		}
		else
		{
			// Neuer Verbindungsversuch: alte Liste verwerfen, die neue kommt gleich.
			Plugin.ServerMods = null;
			Plugin.LastReport = null;
			GcKern.Server = null;
		}
	}
}

[HarmonyPatch(typeof(ZNet), "OnDestroy")]
internal static class ServerInfoResetPatch
{
	private static void Postfix()
	{
		GcKern.Server = null;   // was der Server diesmal meldet, steht erst mit dem nächsten Verbindungsaufbau fest
	}
}

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class SessionResetPatch
{
	/// <summary>
	/// Runs at the start of each ZNet session and resets shown, so SpawnPatch can show the window
	/// once again.
	/// </summary>
	private static void Prefix()
	{
		Plugin.ServerMods = null;
		Plugin.LastReport = null;
		SpawnPatch.shown = false;
	}
}

[HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
internal static class ConnectErrorPatch
{
	private static void Postfix()
	{
		// LastReport is null when no package came before the failure, and then nothing is shown.
		if (Plugin.On && Plugin.ShowOnFailure.Value && Plugin.LastReport != null)
		{
			ReportWindow.Show(Plugin.LastReport);
		}
	}
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class SpawnPatch
{
	internal static bool shown;   // einmal pro Sitzung: mitten im Spiel will niemand wieder gestoppt werden

	private static void Postfix(Player __instance)
	{
		// shown keeps this to a single display until SessionResetPatch clears it.
		if (__instance != Player.m_localPlayer || shown || !Plugin.On || !Plugin.ShowOnJoinIfMissing.Value)
		{
			return;
		}
		// Only missing mods open the window here; other versions or client-only mods alone do not.
		if (Plugin.LastReport != null && Plugin.LastReport.Missing.Count > 0)
		{
			shown = true;
			ReportWindow.Show(Plugin.LastReport);
		}
	}
}

internal class ConsoleCommand : Jotunn.Entities.ConsoleCommand
{
	public override string Name => "modcheck";
	public override string Help => "GC_Kern: Mod-Abgleich mit dem Server anzeigen";

	public override void Run(string[] args)
	{
		if (Plugin.LastReport == null)
		{
			Console.instance.Print("Keine Serverliste empfangen (Server ohne GC_Kern, Mod-Abgleich aus oder nicht verbunden).");
			return;
		}
		ReportWindow.Show(Plugin.LastReport);
	}
}

internal static class ReportWindow
{
	static GameObject window = null!;
	static Text header = null!, body = null!;
	static string text = "";

	/// <summary>
	/// Each call rebuilds the text from the given report, so a window that is already open shows
	/// the newest report.
	/// </summary>
	public static void Show(Report report)
	{
		// Auf einem Server gibt es kein Fenster: er kennt seinen Abgleich nur aus dem Logbuch.
		if (Gc.IsHeadless || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
		{
			return;
		}
		// Build creates the window once, and later calls reuse it.
		Build();
		text = report.ToText();
		header.text = GcLoc.Get(report.HasProblems ? "gcm_header_problems" : "gcm_header_ok");
		body.text = Colorize(report);
		// Input is blocked only when the window goes from hidden to shown, so repeated Show calls
		// do not stack; the close button releases it once.
		bool wasInactive = !window.activeSelf;
		window.SetActive(true);
		window.transform.SetAsLastSibling();   // vor alle anderen Fenster
		if (wasInactive)
		{
			GUIManager.BlockInput(true);
		}
	}

	/// <summary>
	/// Rich-text version of ToText for the window: bullets, colored headers and a closing note.
	/// Lines for other versions leave out the package.
	/// </summary>
	static string Colorize(Report report)
	{
		StringBuilder sb = new();
		sb.AppendLine($"<color=#ff8866><b>{GcLoc.Get("gcm_missing", report.Missing.Count)}</b></color>");
		foreach (ModInfo mod in report.Missing)
		{
			sb.AppendLine("  • " + mod.Describe());
		}
		sb.AppendLine();

		sb.AppendLine($"<color=#ffd166><b>{GcLoc.Get("gcm_different", report.Different.Count)}</b></color>");
		foreach ((ModInfo server, ModInfo local) in report.Different)
		{
			sb.AppendLine("  • " + GcLoc.Get("gcm_version_line", server.Name, server.Version, local.Version));
		}
		sb.AppendLine();

		sb.AppendLine($"<color=#9fd3ff><b>{GcLoc.Get("gcm_client_only", report.ClientOnly.Count)}</b></color>");
		foreach (ModInfo mod in report.ClientOnly)
		{
			sb.AppendLine("  • " + mod.Describe());
		}
		sb.AppendLine();
		sb.AppendLine($"<i>{GcLoc.Get("gcm_note")}</i>");
		return sb.ToString();
	}

	static void Build()
	{
		// Until the first Build, window is null; after that this returns at once, so the buttons
		// are added only once.
		if (window != null)
		{
			return;
		}
		window = GcUi.CreateWindow("GC_ModCheck_Window", 900f, 620f, out header, out RectTransform windowBody);

		RectTransform scroll = GcUi.CreateScroll(windowBody, 820f, 440f);
		body = GUIManager.Instance.CreateText("", scroll,
			new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero,
			GUIManager.Instance.AveriaSerifBold, 18, Color.white,
			true, Color.black, 780f, 0f, true).GetComponent<Text>();
		body.supportRichText = true;
		body.horizontalOverflow = HorizontalWrapMode.Wrap;
		body.verticalOverflow = VerticalWrapMode.Overflow;

		GcUi.CreateButton(window.transform,
			GcLoc.Get("gcm_copy"),
			new Vector2(0.5f, 0f), new Vector2(-130f, 44f), 240f, 44f,
			() =>
			{
				// Copies the plain text from the last Show, not the colored text.
				GUIUtility.systemCopyBuffer = text;
				Gc.Center(GcLoc.Get("gcm_copied"));
				// With no local player, as in the main menu, the confirmation also goes into the
				// header until the next Show replaces it.
				if (Player.m_localPlayer == null)
				{
					header.text = GcLoc.Get("gcm_copied");
				}
			});
		GcUi.CreateButton(window.transform,
			GcLoc.Get("gcm_close"),
			new Vector2(0.5f, 0f), new Vector2(130f, 44f), 200f, 44f,
			() =>
			{
				window.SetActive(false);
				GUIManager.BlockInput(false);
			});
	}
}
