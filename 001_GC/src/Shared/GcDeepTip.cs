using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using DeepTip;
using UnityEngine;

namespace GC.Shared {
  // Registers the DeepTip glossary tables a mod embeds (<rootNamespace>.deeptip.<culture>.json) and formats config values
  // for them. Each resource registers only once.
  public static class GcDeepTip {
    /// <summary>
    /// Guards against registering the same embedded table twice when several mods carry this
    /// library.
    /// </summary>
    private static readonly HashSet<string> Registered = new(StringComparer.Ordinal); // resource names already registered
    /// <summary>
    /// Matched on the language part before any dash, so "de-AT" and "de" both use a comma.
    /// </summary>
    private static readonly HashSet<string> DecimalComma = new(StringComparer.OrdinalIgnoreCase) {
      "de", "fr", "es", "it", "pt", "ru", "pl", "cs", "sk", "hu", "ro", "bg", "el", "tr", "uk",
      "sv", "no", "nb", "da", "fi", "is", "nl", "et", "lv", "lt", "hr", "sr", "sl", "mk", "ka", "vi", "id"
    };

    public static void RegisterMod(Assembly assembly, string rootNamespace, string owner) {
      var prefix = rootNamespace + ".deeptip.";
      var registered = 0;
      foreach (var resource in assembly.GetManifestResourceNames()) {
        // Add runs last, so only resources with the right prefix and extension are remembered.
        if (!resource.StartsWith(prefix, StringComparison.Ordinal) || !resource.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
            !Registered.Add(resource)) {
          continue;
        }

        // "<ns>.deeptip.de.json" yields culture "de"; with a dotted namespace only the text after
        // the prefix is taken.
        var culture = resource.Substring(prefix.Length, resource.Length - prefix.Length - ".json".Length);
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream == null) {
          continue;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Only tables DeepTip accepts count towards the logged number of languages.
        if (Api.Register(owner, reader.ReadToEnd(), culture)) {
          registered++;
        }
      }

      if (registered > 0) {
        KernPlugin.Log.LogInfo($"{owner}: DeepTip-Glossar angemeldet ({registered} Sprachen).");
      }
    }

    // Value provider for a placeholder in the DeepTip tables.
    public static void Value(string name, Func<string> provider) => Api.SetValue(name, provider);

    public static bool Has(string key) => Api.Has(key);

    // Marks the element with the first key the glossary knows.
    [SuppressMessage("Globalization", "CA1303:Hartcodierte Zeichenfolgen nicht als Übergabeparameter übergeben")]
    public static bool Mark(GameObject element, params string[] keys) {
      // Keys are tried in order, so put the most specific first; a null element marks nothing and
      // returns false.
      foreach (var key in keys) {
        if (element != null && Api.Has(key)) {
          Api.Mark(element, key);
          return true;
        }
      }

      return false;
    }

    // Readable text for a config value: booleans as on/off, numbers in the locale's decimal style, keys by name. Enum
    // and string choices take their choice text unless it only echoes its enum_ key. Booleans get no unit.
    [SuppressMessage("Globalization", "CA1303:Methode nicht hartkodierte Zeichenfolge an das Ziellesegerät übergeben")]
    internal static string Format(ConfigEntryBase entry, string unit, Func<string, string> choiceText = null) {
      var value = entry.BoxedValue;
      var text = value switch {
        bool flag => GcLoc.Get(flag ? "gck_dt_on" : "gck_dt_off"),
        float f => Number(f),
        double d => Number(d),
        int i => i.ToString(CultureInfo.InvariantCulture),
        KeyboardShortcut shortcut => Shortcut(shortcut),
        KeyCode key => Key(key),
        _ => value?.ToString() ?? ""
      };
      // Choice texts that end in their own enum_ key are untranslated, so the raw value is kept
      // instead.
      if (value is Enum or string && choiceText != null && text.Length > 0) {
        var named = choiceText(text);
        text = named.EndsWith($"enum_{text}", StringComparison.Ordinal) ? text : named;
      }

      // A unit is appended only when non-empty and the value is not a boolean, so "on" never
      // becomes "on m".
      return unit.Length > 0 && value is not bool ? text + unit : text;
    }

    // Modifiers first, then the main key, joined with "+". An unset main key shows as none.
    [SuppressMessage("Globalization", "CA1303:Methode nicht hartkodierte Zeichenfolge an das Ziellesegerät übergeben")]
    private static string Shortcut(KeyboardShortcut shortcut) {
      // An unset main key shows as none even when modifiers are set.
      if (shortcut.MainKey == KeyCode.None) {
        return Key(KeyCode.None);
      }

      var keys = new List<string>();
      foreach (var modifier in shortcut.Modifiers) {
        keys.Add(Key(modifier));
      }

      keys.Add(Key(shortcut.MainKey));
      return string.Join("+", keys);
    }

    // Localized names (gck_dt_key_*) for modifier, mouse and a few special keys; digits as numbers; all other keys keep
    // Unity's name.
    [SuppressMessage("Globalization", "CA1303:Methode nicht hartkodierte Zeichenfolge an das Ziellesegerät übergeben")]
    private static string Key(KeyCode code) => code switch {
      KeyCode.None => GcLoc.Get("gck_dt_key_none"),
      KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
      KeyCode.LeftShift or KeyCode.RightShift => GcLoc.Get("gck_dt_key_shift"),
      KeyCode.LeftControl or KeyCode.RightControl => GcLoc.Get("gck_dt_key_ctrl"),
      KeyCode.Mouse0 => GcLoc.Get("gck_dt_key_mouse_left"),
      KeyCode.Mouse1 => GcLoc.Get("gck_dt_key_mouse_right"),
      KeyCode.Mouse2 => GcLoc.Get("gck_dt_key_mouse_middle"),
      KeyCode.Delete => GcLoc.Get("gck_dt_key_delete"),
      KeyCode.Escape => "Esc",
      KeyCode.Space => GcLoc.Get("gck_dt_key_space"),
      KeyCode.Return => GcLoc.Get("gck_dt_key_enter"),
      >= KeyCode.Alpha0 and <= KeyCode.Alpha9 => ((int)code - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture),
      >= KeyCode.Mouse3 and <= KeyCode.Mouse6 =>
        GcLoc.Get("gck_dt_key_mouse_n", ((int)code - (int)KeyCode.Mouse0 + 1).ToString(CultureInfo.InvariantCulture)),
      _ => code.ToString()
    };

    // Up to two decimals; a decimal comma for the languages that use one, judged by DeepTip's locale, a dot elsewhere.
    private static string Number(double value) {
      // Without a locale from DeepTip, English with a dot is assumed.
      var locale = Api.Locale ?? "en";
      var dash = locale.IndexOf('-');
      // "0.##" cuts to two decimals with trailing zeros dropped: 1.5 gives "1.5", 2.0 gives "2",
      // 0.125 rounds to "0.13".
      var text = value.ToString("0.##", CultureInfo.InvariantCulture);
      // The text is always built invariant and then swapped, so no digit grouping ever appears.
      return DecimalComma.Contains(dash > 0 ? locale.Substring(0, dash) : locale) ? text.Replace('.', ',') : text;
    }
  }
}
