// Stand-in for BepInEx: the Chainloader, which finds, orders, checks and creates the plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        // Accepted plug-ins by GUID; Instance stays null for one whose Awake threw.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        // One line per plug-in left out, naming it as "[Name Version] (GUID)".
        public static List<string> DependencyErrors { get; } = new List<string>();
        // The object that carries every plug-in component.
        public static GameObject ManagerObject { get; private set; }

        public static void Start(params Assembly[] assemblies) { Start((IEnumerable<Assembly>)assemblies); }

        // The host's entry: finds the plug-ins in the assemblies, orders them by dependency, leaves out the
        // ones that cannot run and creates the rest (their Awake runs now).
        public static void Start(IEnumerable<Assembly> assemblies)
        {
            List<PluginInfo> found = DiscoverPlugins(assemblies);
            var present = new HashSet<string>(found.Select(p => p.Metadata.GUID).Concat(PluginInfos.Keys));
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (PluginInfo info in Order(found))
            {
                string guid = info.Metadata.GUID;
                if (PluginInfos.ContainsKey(guid))
                {
                    Log.LogWarning($"Skipping [{info}] ({guid}): a plug-in with this GUID is already loaded");
                    continue;
                }
                string reason = Refusal(info, present);
                if (reason != null)
                {
                    string line = $"Could not load [{info}] ({guid}) because {reason}";
                    DependencyErrors.Add(line);
                    Log.LogError(line);
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{info}] ({guid}): {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
            Log.LogMessage($"Chainloader startup complete: {PluginInfos.Values.Count(p => p.Instance != null)} plug-ins loaded");
        }

        // Every non-abstract BaseUnityPlugin with [BepInPlugin] in the assemblies, in assembly and type order.
        // Kept a separate method so that a preloader can patch it to leave plug-ins out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<PluginInfo> DiscoverPlugins(IEnumerable<Assembly> assemblies)
        {
            var found = new List<PluginInfo>();
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                    if (type.IsClass && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>(false) != null)
                        found.Add(ToPluginInfo(type));
            }
            return found;
        }

        internal static PluginInfo ToPluginInfo(Type type)
        {
            return new PluginInfo
            {
                Metadata = type.GetCustomAttribute<BepInPlugin>(false),
                Processes = type.GetCustomAttributes<BepInProcess>(false).ToArray(),
                Dependencies = type.GetCustomAttributes<BepInDependency>(false).ToArray(),
                Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>(false).ToArray(),
                Location = type.Assembly.IsDynamic ? "" : type.Assembly.Location,
                TypeName = type.FullName,
                Type = type,
            };
        }

        // Dependencies (hard and soft) before their dependents, otherwise the found order. In a cycle the
        // member reached last comes first and then misses its hard dependency.
        static List<PluginInfo> Order(List<PluginInfo> plugins)
        {
            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (PluginInfo info in plugins) byGuid.TryAdd(info.Metadata.GUID, info);
            var ordered = new List<PluginInfo>();
            var seen = new HashSet<PluginInfo>();
            void Visit(PluginInfo info)
            {
                if (!seen.Add(info)) return;
                foreach (BepInDependency dependency in info.Dependencies)
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out PluginInfo other)) Visit(other);
                ordered.Add(info);
            }
            foreach (PluginInfo info in plugins) Visit(info);
            return ordered;
        }

        // Why the plug-in cannot run, or null when it can.
        static string Refusal(PluginInfo info, HashSet<string> present)
        {
            string[] processes = info.Processes.Select(p => p.ProcessName).ToArray();
            if (processes.Length > 0 && !processes.Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
                return "it is meant for the processes " + string.Join(", ", processes) + ", not for " + Paths.ProcessName;
            string[] incompatible = info.Incompatibilities.Select(i => i.IncompatibilityGUID).Where(present.Contains).ToArray();
            if (incompatible.Length > 0)
                return "it is incompatible with the installed " + string.Join(", ", incompatible);
            // A hard dependency counts only when it was loaded and its Awake went through.
            string[] missing = info.Dependencies
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !(PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo dependency) && dependency.Instance != null))
                .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0)
                return "its hard dependencies are missing or failed: " + string.Join(", ", missing);
            return null;
        }
    }
}
