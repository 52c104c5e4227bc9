// Stand-in for BepInEx: PluginInfo, what the chainloader knows about one plug-in.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInProcess> Processes { get; set; } = Array.Empty<BepInProcess>();
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; set; } = Array.Empty<BepInIncompatibility>();
        // Path of the plug-in's assembly, empty for an assembly without a file.
        public string Location { get; set; } = "";
        // The created plug-in; null until created, and null for good when its Awake failed.
        public BaseUnityPlugin Instance { get; set; }
        public string TypeName { get; set; }
        internal Type Type { get; set; }

        public override string ToString() { return Metadata?.Name + " " + Metadata?.Version; }
    }
}
