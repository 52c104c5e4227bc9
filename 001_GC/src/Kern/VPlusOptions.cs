using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Kern;

/// <summary>
/// Trägt die Einstellungen von Valheim Plus als eigene Abschnitte ins Menü "GC Option" ein.
///
/// Jede Config-Gruppe von VPlus wird eine klappbare Gruppe; die Widgets bilden sich direkt auf
/// VPlus' <c>ConfigEntryBase</c> ab. Werte und Typen kommen damit von dort, nicht aus einer
/// zweiten Liste.
///
/// Wird vor dem Laden einer Welt etwas geändert, wendet VPlus seine Patches beim Schließen des
/// Menüs neu an.
/// </summary>
internal static class VPlusOptions
{
	/// <summary>
	/// Set only when Register finds the plugin instance; while null, Build does nothing.
	/// </summary>
	static ConfigFile config;
	static GcMenu menu;
	/// <summary>
	/// Set only by changes made before a world exists; OnClosed clears it and reapplies once per
	/// close.
	/// </summary>
	static bool dirty;
	static MethodInfo reapply;
	static PropertyInfo readyForEdit;

	internal static void Register(GcMenu gcMenu)
	{
		// Without a loaded instance there is no config to list, so the section is never built.
		if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.valheim_plus", out PluginInfo info) || info.Instance == null)
		{
			return;
		}
		menu = gcMenu;
		config = info.Instance.Config;
		// A missing method leaves reapply null; OnClosed then invokes nothing and edits take
		// effect only after a restart.
		reapply = AccessTools.Method(AccessTools.TypeByName("ValheimPlus.Configurations.BepInExConfig"), "ReapplyPatches", new Type[] { typeof(string) }, null);
		readyForEdit = AccessTools.Property(AccessTools.TypeByName("ValheimPlus.Configurations.ConfigurationManagerWatcher"), "ReadyForEdit");
		if (reapply == null)
		{
			KernPlugin.Log.LogWarning("ValheimPlus: BepInExConfig.ReapplyPatches nicht gefunden. Änderungen im Menü wirken erst nach dem nächsten Start.");
		}
		config.SettingChanged += (_, e) =>
		{
			// Changes made while a world runs never mark the menu dirty, so closing the menu then
			// triggers no reapply.
			if (ZNet.instance == null)
			{
				dirty = true;
			}
			// Only an "enabled" key changes which rows exist; any other change keeps the current
			// layout.
			if (e?.ChangedSetting?.Definition.Key == "enabled")
			{
				Build(); // ein ganzer Erweiterungsbereich schaltet sich an oder aus: Zeilen erscheinen oder entfallen.
			}
		};
		Build();
		gcMenu.Closed += OnClosed;
	}

	static void Build()
	{
		if (config == null || menu == null)
		{
			return;
		}
		// Build runs again after every toggle, so it relies on Section and Group returning the
		// same section and group for the same ids.
		GcMenuSection section = menu.Section("gc_vplus", 60, key => GcLoc.Get("gck_vplus_" + key), "");
		int shown = 0;
		int boxes = 0;
		// Groups are sorted case-insensitively so the menu order does not depend on config file
		// order.
		foreach (IGrouping<string, ConfigDefinition> group in config.Keys.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
		{
			List<ConfigEntryBase> entries = group.Select(d => config[d]).Where(Supported).ToList();
			if (entries.Count == 0)
			{
				continue;
			}
			// Keys are compared ordinally, so two keys differing only in case would make
			// ToDictionary throw.
			Dictionary<string, string> descriptions = entries.ToDictionary(e => e.Definition.Key, e => e.Description?.Description ?? "", StringComparer.Ordinal);

			string title = group.Key;
			GcMenuGroup box = section.Group("vplus_" + group.Key, () => title, key => Text(key, descriptions), "");
			ConfigEntryBase enabled = entries.FirstOrDefault(e => e.Definition.Key == "enabled" && e.SettingType == typeof(bool));
			if (enabled != null)
			{
				// In a world the toggle is shown only while it is on, so a disabled extension does
				// not surface mid-game.
				box.Main("enabled", enabled, null, "", null, 0d, "", () => ZNet.instance == null || IsOn(enabled), Locked);
				shown++;
				if (!IsOn(enabled))
				{
					boxes++;
					continue;   // ohne aktive Erweiterung entfallen die übrigen Zeilen einfach.
				}
			}
			foreach (ConfigEntryBase entry in entries)
			{
				if (!ReferenceEquals(entry, enabled))
				{
					if (enabled != null)
					{
						// With an enabled toggle the other entries become sub-rows; without one
						// they are main rows.
						box.Sub(entry.Definition.Key, entry, locked: Locked);
					}
					else
					{
						box.Main(entry.Definition.Key, entry, locked: Locked);
					}
					shown++;
				}
			}
			boxes++;
		}
		KernPlugin.Log.LogDebug($"ValheimPlus im Menü GC Option: {boxes} Abschnitte, {shown} Zeilen.");
	}

	static bool IsOn(ConfigEntryBase entry) => entry.BoxedValue is bool b && b;

	static bool Locked()
	{
		if (ZNet.instance != null)
		{
			return true;
		}
		try
		{
			// Solange VPlus seine Einstellungen nicht zum Bearbeiten freigibt, bleibt das Menü gesperrt.
			return readyForEdit != null && readyForEdit.GetValue(null) is bool ready && !ready;
		}
		catch
		{
			return false;
		}
	}

	// Was das Menü als Widget anbietet.
	static bool Supported(ConfigEntryBase entry)
	{
		Type type = entry.SettingType;
		if (type.IsEnum)
		{
			// Flags enums could hold several values at once, which a single-choice widget cannot
			// show.
			return !type.IsDefined(typeof(FlagsAttribute), false); // Mehrfachauswahl gibt es hier nicht.
		}
		return type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(KeyboardShortcut) || type == typeof(KeyCode);
	}

	// t_<Schlüssel>_name liefert den Schlüssel, t_<Schlüssel>_desc die ersten Sätze seiner Beschreibung.
	static string Text(string key, Dictionary<string, string> descriptions)
	{
		if (key.StartsWith("t_", StringComparison.Ordinal) && key.EndsWith("_name", StringComparison.Ordinal))
		{
			// Drops the 2-character "t_" and 5-character "_name": "t_speed_name" gives "speed".
			return key.Substring(2, key.Length - 7);
		}
		if (key.StartsWith("t_", StringComparison.Ordinal) && key.EndsWith("_desc", StringComparison.Ordinal))
		{
			return descriptions.TryGetValue(key.Substring(2, key.Length - 7), out string description) ? FirstSentences(description) : "";
		}
		return key.StartsWith("enum_", StringComparison.Ordinal) ? key.Substring(5) : key;
	}

	// Die ersten Sätze, höchstens.
	static string FirstSentences(string text)
	{
		// Line breaks become spaces so a sentence end before a newline still counts.
		text = text.Replace("\r", " ").Replace("\n", " ").Trim();
		int cut = -1;
		int sentences = 0;
		for (int i = 0; i < text.Length; i++)
		{
			// A period counts only before a space or at the end, so "1.5" does not end a sentence;
			// the cut comes after the second period.
			if (text[i] == '.' && (i + 1 == text.Length || text[i + 1] == ' ') && ++sentences == 2)
			{
				cut = i + 1;
				break;
			}
		}
		return cut > 0 ? text.Substring(0, cut) : text;
	}

	static void OnClosed()
	{
		// Nothing is reapplied while a world is running, and dirty stays set for a later close.
		if (!dirty || ZNet.instance != null)
		{
			return;
		}
		// Cleared before invoking, so a failed reapply is not retried on the next close.
		dirty = false;
		try
		{
			reapply?.Invoke(null, new object[] { "Einstellungen in GC Option geändert" });
		}
		catch (Exception e)
		{
			KernPlugin.Log.LogWarning("ValheimPlus konnte die Änderungen nicht neu anwenden: " + e.Message);
		}
	}
}
