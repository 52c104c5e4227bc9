// Stand-in for Jotunn's SynchronizationManager: the admin check and pushing changed admin-only config entries to the clients.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        static SynchronizationManager instance;
        static readonly ManualLogSource Log = Logger.CreateLogSource("Jotunn");
        // The value of each admin-only entry as last sent to the clients.
        readonly Dictionary<ConfigEntryBase, string> sent = new Dictionary<ConfigEntryBase, string>();
        bool? admin;

        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();

        // The host of the session is admin; on a client the server's word counts, which the host or a test sets here.
        public bool PlayerIsAdmin
        {
            get => admin ?? (ZNet.instance != null && ZNet.instance.IsServer());
            set => admin = value;
        }

        // Every admin-only entry of the loaded plug-ins.
        static IEnumerable<(PluginInfo plugin, ConfigEntryBase entry)> AdminOnlyEntries()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.ToList())
            {
                if (info.Instance == null) continue;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in info.Instance.Config)
                    if (pair.Value.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly))
                        yield return (info, pair.Value);
            }
        }

        // At the start of a session every admin-only entry goes to the clients as it stands.
        internal void InitialSynchronization()
        {
            sent.Clear();
            foreach ((PluginInfo _, ConfigEntryBase entry) in AdminOnlyEntries()) sent[entry] = entry.GetSerializedValue();
        }

        // Sends the admin-only entries changed since they were last sent (never sent: changed from the default).
        private void SynchronizeChangedConfig()
        {
            if (ZNet.instance == null) return;
            if (!PlayerIsAdmin)
            {
                Log.LogWarning("Only an admin can change admin-only settings; nothing was sent");
                return;
            }
            var changed = new List<string>();
            foreach ((PluginInfo plugin, ConfigEntryBase entry) in AdminOnlyEntries())
            {
                string value = entry.GetSerializedValue();
                string before = sent.TryGetValue(entry, out string last) ? last : TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
                if (value == before) continue;
                sent[entry] = value;
                changed.Add(plugin.Metadata.GUID + " [" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + value);
            }
            if (changed.Count > 0)
                Log.LogInfo("Sending " + changed.Count + " changed admin-only setting(s) to the clients: " + string.Join("; ", changed));
        }
    }
}
