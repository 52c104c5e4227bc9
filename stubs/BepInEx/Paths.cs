// Stand-in for BepInEx: Paths, the folders under one BepInEx root that the host chooses.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static string root;

        // Sets the BepInEx root folder (config, cache and plugins below it) and creates the folders.
        // Without a call, <program folder>/BepInEx is used.
        public static string SetRoot(string folder)
        {
            root = Path.GetFullPath(folder);
            foreach (string sub in new[] { "config", "cache", "plugins" })
                Directory.CreateDirectory(Path.Combine(root, sub));
            return root;
        }

        public static string BepInExRootPath => root ?? SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        // Name of the game's process without extension, matched against BepInProcess.
        public static string ProcessName { get; set; } = "valheim";
    }
}
