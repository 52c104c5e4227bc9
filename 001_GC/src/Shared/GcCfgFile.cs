/*
 * Parses a .cfg into one flat ordinal dictionary keyed by Key(section, key), which lets
 * TakeOverOldSettings look up old values under the current entries' section and key names.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GC.Shared
{
    // Liest eine *.cfg als Abschnitt und Schlüssel zu Wert.
    internal static class GcCfgFile
    {
        public static string Key(string section, string key)
        {
            // Both parts are trimmed and joined with a control character, so spacing around names
            // makes no difference.
            return section.Trim() + "\u0001" + key.Trim();
        }

        public static Dictionary<string, string> Read(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # are skipped. Entries before any [header]
                // go into the "" section.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else
                {
                    int eq = line.IndexOf('=');
                    // eq > 0 skips lines that begin with '='. The value keeps everything after the
                    // first '=', and a repeated key keeps its last value.
                    if (eq > 0) values[Key(section, line.Substring(0, eq))] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }
    }
}
