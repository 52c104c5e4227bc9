// Stand-in for BepInEx: ConfigFile, the settings of one .cfg file, read on Bind and written on Save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Only enumeration and a few lookup members exist here, where BepInEx's ConfigFile implements
    /// IDictionary&lt;ConfigDefinition, ConfigEntryBase&gt;.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly OrderedDictionary<ConfigDefinition, ConfigEntryBase> entries = new OrderedDictionary<ConfigDefinition, ConfigEntryBase>();
        readonly BepInPlugin owner;
        readonly object ioLock = new object();
        bool loading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        // When true every change of a value writes the file at once.
        public bool SaveOnConfigSet { get; set; } = true;
        // Values read from the file whose setting is not bound (yet); Bind takes them, Save keeps them.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public int Count => entries.Count;
        public ICollection<ConfigDefinition> Keys => entries.Keys.ToList();
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }
        public bool Remove(ConfigDefinition key) { return entries.Remove(key); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        // Binding a bound setting again returns the same entry; the value stored in the file wins over the default.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            // A setting already bound with another type throws InvalidOperationException here,
            // where BepInEx's cast throws InvalidCastException.
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                    "Setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (OrphanedEntries.Remove(configDefinition, out string stored))
            {
                loading = true;
                try { entry.SetSerializedValue(stored); }
                finally { loading = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again: bound settings take its values, the rest are kept as orphaned entries.
        public void Reload()
        {
            // No ConfigReloaded event follows the reading here, unlike BepInEx's ConfigFile.
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                loading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally { loading = false; }
            }
        }

        // Writes every setting, bound ones and orphaned ones, grouped by section.
        public void Save()
        {
            lock (ioLock)
            {
                var text = new StringWriter();
                if (owner != null)
                {
                    text.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.WriteLine("## Plugin GUID: " + owner.GUID);
                    text.WriteLine();
                }
                var lines = entries.Values.Select(e => (e.Definition, Entry: e, Value: e.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, o.Value)));
                foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.WriteLine("[" + section.Key + "]");
                    text.WriteLine();
                    foreach (var line in section)
                    {
                        line.Entry?.WriteDescription(text);
                        text.WriteLine(line.Definition.Key + " = " + line.Value);
                        text.WriteLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // The file is written before the file's handlers run, and one throwing handler stops
            // the rest; BepInEx calls each handler in its own try first and saves afterwards.
            if (!loading && SaveOnConfigSet) Save();
            try { SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry)); }
            catch (Exception e) { Logger.CreateLogSource("BepInEx").LogError($"SettingChanged of {Path.GetFileName(ConfigFilePath)} failed: {e}"); }
        }
    }
}
