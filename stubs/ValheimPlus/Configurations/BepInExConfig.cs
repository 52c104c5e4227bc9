// Stand-in for ValheimPlus's configuration members reached by name: re-applying the patches after a change, and whether the settings may be edited.
using System.Linq;
using BepInEx.Logging;

namespace ValheimPlus.Configurations
{
    public static class BepInExConfig
    {
        static readonly ManualLogSource Log = Logger.CreateLogSource("ValheimPlus");

        // Applies the patches again from the settings as they stand: the sections switched on.
        public static void ReapplyPatches(string reason)
        {
            string[] on = ValheimPlusPlugin.Settings.Keys.Where(d => d.Key == "enabled" && ValheimPlusPlugin.Settings[d].BoxedValue is true)
                .Select(d => d.Section).ToArray();
            Log.LogInfo("Patches re-applied (" + reason + "): " + string.Join(", ", on));
        }
    }

    public static class ConfigurationManagerWatcher
    {
        // False while the settings are being read again; edits then wait.
        public static bool ReadyForEdit { get; set; } = true;
    }
}
