// Stand-in for the partner mod ValheimPlus (org.bepinex.plugins.valheim_plus): its plug-in with a few config sections, each with its "enabled" switch.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimPlus
{
    public enum MapSharing { Off, Party, Everyone }

    [BepInPlugin("org.bepinex.plugins.valheim_plus", "Valheim Plus", "0.9.9")]
    public class ValheimPlusPlugin : BaseUnityPlugin
    {
        internal static ConfigFile Settings;

        void Awake()
        {
            Settings = Config;
            Config.Bind("Player", "enabled", false, "Changes to the player. Turn on to use the values below.");
            Config.Bind("Player", "baseMaximumWeight", 300f, "Carry weight without a belt. Default is 300.");
            Config.Bind("Player", "cropNotifier", true, "Shows a message when crops are ready.");
            Config.Bind("Hotkeys", "enabled", true, "Own keys for actions.");
            Config.Bind("Hotkeys", "rollForwards", KeyCode.F9, "Rolls forwards.");
            Config.Bind("Hotkeys", "sit", new KeyboardShortcut(KeyCode.C, KeyCode.LeftAlt), "Sits down.");
            Config.Bind("Map", "enabled", true, "Map changes.");
            Config.Bind("Map", "exploreRadius", 100, "Radius explored around the player. Default is 100.");
            Config.Bind("Map", "sharing", MapSharing.Off, "Who shares the explored map.");
        }
    }
}
