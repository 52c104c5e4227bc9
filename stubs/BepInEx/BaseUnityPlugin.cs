// Stand-in for BepInEx: BaseUnityPlugin, the base class of every plug-in.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>(false)
                ?? throw new InvalidOperationException(type.FullName + " has no BepInPlugin attribute");
            // Created by the chainloader it finds its info there; created otherwise it gets a fresh one.
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.Type == type ? info : Chainloader.ToPluginInfo(type);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
