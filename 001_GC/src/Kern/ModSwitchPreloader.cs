using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;

namespace GC.Kern
{
    // Preloader des Mod-Schalters: der Host startet ihn vor dem Chainloader, wie BepInEx einen Preloader-Patcher.
    // Er lässt die in config/GC_Kern/aus.txt genannten Mods beim Finden der Plugins aus, nie den Kern und seine
    // harten Abhängigkeiten, und legt für ModSwitch in der AppDomain ab, was er fand und ausließ.
    public static class ModSwitchPreloader
    {
        static string file;

        public static void Initialize()
        {
            file = Path.Combine(Paths.ConfigPath, "GC_Kern", "aus.txt");
            AppDomain.CurrentDomain.SetData("GC.ModSchalter.File", file);
            new Harmony("sollavex.gc.modschalter").Patch(AccessTools.Method(typeof(Chainloader), nameof(Chainloader.DiscoverPlugins)),
                postfix: new HarmonyMethod(typeof(ModSwitchPreloader), nameof(LeaveOut)));
        }

        // Die Liste wird bei jedem Finden gelesen; geschützt sind der Kern und alles, was er hart braucht. Findet der
        // Chainloader mehrmals, kommen die Funde zu den früheren.
        static void LeaveOut(List<PluginInfo> __result)
        {
            AppDomain domain = AppDomain.CurrentDomain;
            List<PluginInfo> all = (domain.GetData("GC.ModSchalter.All") as List<PluginInfo> ?? new List<PluginInfo>()).Concat(__result).ToList();
            var off = new HashSet<string>(File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")) : Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "sollavex.gc.kern" };
            var queue = new Queue<string>(keep);
            while (queue.Count > 0)
            {
                string guid = queue.Dequeue();
                foreach (PluginInfo info in all.Where(i => string.Equals(i.Metadata.GUID, guid, StringComparison.OrdinalIgnoreCase)))
                    foreach (BepInDependency dependency in info.Dependencies)
                        if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && keep.Add(dependency.DependencyGUID)) queue.Enqueue(dependency.DependencyGUID);
            }
            List<PluginInfo> skipped = __result.Where(i => off.Contains(i.Metadata.GUID) && !keep.Contains(i.Metadata.GUID)).ToList();
            domain.SetData("GC.ModSchalter.All", all);
            domain.SetData("GC.ModSchalter.Skipped", (domain.GetData("GC.ModSchalter.Skipped") as List<PluginInfo> ?? new List<PluginInfo>()).Concat(skipped).ToList());
            domain.SetData("GC.ModSchalter.Protected", keep.ToArray());
            __result.RemoveAll(skipped.Contains);
        }
    }
}
