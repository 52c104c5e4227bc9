// Stand-in for Jotunn's ModCompatibility: what the server knows about the mods installed on it.
using BepInEx.Bootstrap;

namespace Jotunn.Utils
{
    public static class ModCompatibility
    {
        // Server and client run in one process here, so the server has exactly the plug-ins loaded here.
        public static bool IsModuleOnServer(string guid)
        {
            return guid != null && Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo info) && info.Instance != null;
        }
    }
}
