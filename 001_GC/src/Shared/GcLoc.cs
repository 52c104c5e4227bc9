/*
 * Keeps translations as language to key to text, filled from embedded YAML resources and from user
 * files in the BepInEx config folder. Merge overwrites per key, so whichever source is merged last
 * wins. Init and AddAssembly therefore merge embedded files first, then re-read every user file
 * name seen so far. Get looks a key up in the selected game language, then English, then falls
 * back to the key itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GC.Shared {
  // Own translation table: user files config/<modname>.<culture>.yml win per key; the bundled embedded files serve the rest.
  public static class GcLoc {
    /// <summary>
    /// Language names match ignoring case; the inner key maps use the default comparer, so keys are
    /// case sensitive.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<Assembly> loadedAssemblies = new();
    // Mod names whose user files were read, in the order of their first read.
    private static readonly List<string> externalNames = new();

    private static ManualLogSource log;

    public static void Init(string name, ManualLogSource logger) {
      log = logger;
      AddAssembly(typeof(GcLoc).Assembly, name, logger);
      foreach (var mod in new[] {"GC_Server", "GC_Client", "ValheimPlusPlus"}) {
        LoadExternal(mod);
      }
    }

    public static void AddAssembly(Assembly asm, string modName, ManualLogSource logger = null) {
      if (log == null) {
        log = logger;
      }

      lock (loadedAssemblies) {
        // A second call for the same assembly skips its resources and only re-reads that mod's
        // user files.
        if (!loadedAssemblies.Add(asm)) {
          LoadExternal(modName);
          return;
        }
      }

      foreach (var resource in asm.GetManifestResourceNames().Where(r => r.Contains(".translations.") && r.EndsWith(".yml", StringComparison.OrdinalIgnoreCase))) {
        // For example "GC.translations.German.yml" gives noExt "GC.translations.German" and
        // language "German".
        var noExt = resource.Substring(0, resource.Length - 4);
        var language = noExt.Substring(noExt.LastIndexOf('.') + 1);
        using var stream = asm.GetManifestResourceStream(resource);
        if (stream == null) {
          continue;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        Merge(language, Parse(reader.ReadToEnd()));
      }

      // User files load after the embedded ones so their keys win in Merge, those read before this merge as well.
      foreach (var name in externalNames.ToList()) {
        LoadExternal(name);
      }

      LoadExternal(modName);
    }

    // User files config/<modname>.<culture>.yml
    [SuppressMessage("Design", "CA1031:Catch allgemeine Ausnahmetypen nicht abfangen")]
    private static void LoadExternal(string modName) {
      if (modName.Length == 0) {
        return;
      }

      if (!externalNames.Contains(modName)) {
        externalNames.Add(modName);
      }

      // A missing config folder or an unreadable file is logged as a warning, and the remaining
      // files of that mod are skipped.
      try {
        foreach (var file in Directory.GetFiles(Paths.ConfigPath, $"{modName}.*.yml")) {
          // The last dot part is the language, e.g. "GC_Client.German.yml" gives ["GC_Client",
          // "German"] and merges into "German".
          var parts = Path.GetFileNameWithoutExtension(file).Split('.');
          if (parts.Length < 2) {
            continue;
          }

          Merge(parts[parts.Length - 1], Parse(File.ReadAllText(file, Encoding.UTF8)));
          log?.LogInfo($"Übersetzung geladen: {file}");
        }
      } catch (Exception e) {
        log?.LogWarning($"Externe Übersetzungen konnten nicht gelesen werden: {e.Message}");
      }
    }

    private static void Merge(string language, Dictionary<string, string> entries) {
      lock (Texts) {
        if (!Texts.TryGetValue(language, out var bucket)) {
          Texts[language] = bucket = new Dictionary<string, string>();
        }

        foreach (var entry in entries) {
          bucket[entry.Key] = entry.Value;
        }
      }
    }

    // Flat "key: value" lines, "#" starts a comment; quotes optional, \" and \n unescaped inside quotes.
    [SuppressMessage("Usage", "CA2249:Contains-Aufrufe durch \"IsDefined\" ersetzen")]
    private static Dictionary<string, string> Parse(string content) {
      var result = new Dictionary<string, string>();
      foreach (var raw in content.Split('\n')) {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) {
          continue;
        }

        // Skips lines without a colon or with an empty key. Later colons stay in the value, so "a:
        // b: c" gives key "a" and value "b: c".
        var idx = line.IndexOf(':');
        if (idx <= 0) {
          continue;
        }

        var key = line.Substring(0, idx).Trim();
        var value = line.Substring(idx + 1).Trim();
        // Quotes are stripped only when both ends carry one; a lone quote character stays as it
        // is.
        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') {
          value = value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\n", "\n");
        }

        result[key] = value;
      }

      return result;
    }

    /// <summary>
    /// Before the game's Localization exists, or when it throws, lookups use "English".
    /// </summary>
    private static string CurrentLanguage() {
      try {
        return Localization.instance?.GetSelectedLanguage() ?? "English";
      } catch {
        return "English";
      }
    }

    // Every loaded translation of a key with its language.
    [SuppressMessage("Design", "CA1031:Catch allgemeine Ausnahmetypen nicht abfangen")]
    public static IEnumerable<KeyValuePair<string, string>> AllLanguages(string key) {
      // The results are copied under the lock so callers can enumerate them without holding it.
      var result = new List<KeyValuePair<string, string>>();
      lock (Texts) {
        foreach (var pair in Texts) {
          if (pair.Value.TryGetValue(key, out var text)) {
            result.Add(new KeyValuePair<string, string>(pair.Key, text));
          }
        }
      }

      return result;
    }

    // Text in the selected language, else English, else the key itself; $1, $2, ... are replaced by the arguments.
    public static string Get(string key, params object[] args) {
      string text = null;
      lock (Texts) {
        if (Texts.TryGetValue(CurrentLanguage(), out var dict)) {
          dict.TryGetValue(key, out text);
        }

        if (text == null && Texts.TryGetValue("English", out var eng)) {
          eng.TryGetValue(key, out text);
        }
      }

      if (text == null) {
        text = key;
      }

      // Replacing from the highest index down keeps "$1" from consuming the start of "$10". With
      // ten arguments, "$10" is replaced before "$1".
      for (var i = args.Length - 1; i >= 0; i--) {
        text = text.Replace("$" + (i + 1), args[i]?.ToString() ?? "");
      }

      return text;
    }
  }
}
