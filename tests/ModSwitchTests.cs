/*
 * Drives the mods tab, the profiles tab and the preloader's plug-in filter against a fake plug-in
 * assembly holding four test plug-ins. LayDown writes what an earlier session would leave: the
 * list file, plus an older mod menu's disabled list and one profile. LoadPlugins then starts the
 * chainloader on PluginDll, and the expected states rely on those files being present when it
 * runs. Each test opens the window, finds rows and buttons by their Text, and in finally calls
 * Restore and closes the window, so the list file again names only test.switch.off.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Example;
using GC.Kern;
using GC.Shared;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GC.Tests
{
    // A plug-in DLL in the player's folder: other mods with settings, one needing another, one switched off at the
    // last start, one missing its dependency.
    [BepInPlugin("test.switch.base", "OtherMod", "2.1.0")]
    public class OtherMod : BaseUnityPlugin
    {
        void Awake()
        {
            // Binds one setting per ConfigurationManagerAttributes option the settings view must
            // honour: display name, description and order, advanced, read-only, not browsable,
            // category with no default button, and admin-only. The mods-tab test finds Speed by
            // its display name "Run speed".
            Config.Bind("General", "Speed", 1.5f, new ConfigDescription("plain", new AcceptableValueRange<float>(0f, 10f),
                new ConfigurationManagerAttributes { DispName = "Run speed", Description = "How fast", Order = 2 }));
            Config.Bind("General", "Mode", "fast", new ConfigDescription("", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            Config.Bind("General", "Fixed", 3, new ConfigDescription("", null, new ConfigurationManagerAttributes { ReadOnly = true }));
            Config.Bind("General", "Hidden", true, new ConfigDescription("", null, new ConfigurationManagerAttributes { Browsable = false }));
            Config.Bind("Extra", "Plain", false, new ConfigDescription("", null, new ConfigurationManagerAttributes { Category = "Misc", HideDefaultButton = true }));
            Config.Bind("Server", "Limit", 10, new ConfigDescription("", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }

    /// <summary>
    /// OtherAddon depends on OtherMod, so the mods tab must switch the two together.
    /// </summary>
    [BepInPlugin("test.switch.addon", "OtherAddon", "1.0.0")]
    [BepInDependency("test.switch.base")]
    public class OtherAddon : BaseUnityPlugin { }

    [BepInPlugin("test.switch.off", "SwitchedOff", "1.0.0")]
    public class SwitchedOff : BaseUnityPlugin { }

    /// <summary>
    /// No loaded plug-in has the GUID test.missing, so the chainloader refuses BrokenMod and the
    /// tab shows its reason.
    /// </summary>
    [BepInPlugin("test.switch.broken", "BrokenMod", "1.0.0")]
    [BepInDependency("test.missing")]
    public class BrokenMod : BaseUnityPlugin { }

    public class ModSwitchTests
    {
        /// <summary>
        /// Hands the chainloader the four test types without an assembly file; only GetTypes is
        /// overridden.
        /// </summary>
        sealed class PluginDll : Assembly
        {
            public override Type[] GetTypes() => new[] { typeof(OtherMod), typeof(OtherAddon), typeof(SwitchedOff), typeof(BrokenMod) };
        }

        /// <summary>
        /// Path of the list file the mod menu keeps and the preloader reads: one GUID per line
        /// after the first line.
        /// </summary>
        static string ListFile => World.Config(Path.Combine("GC_Kern", "aus.txt"));

        // Before the start: the list of the last start, and what the older mod menu left behind.
        internal static void LayDown()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ListFile));
            // At the start, the list file names only SwitchedOff, which is why the tab later shows
            // it as "Off".
            File.WriteAllText(ListFile, "test.switch.off\n");
            Directory.CreateDirectory(World.Config(Path.Combine("ModMenu", "profiles")));
            // The older menu's disabled list names test.switch.base.
            File.WriteAllText(World.Config(Path.Combine("ModMenu", "disabled.txt")), "test.switch.base\n");
            // A profile from the older menu naming a GUID no plug-in has; the profiles tab reports
            // it as "Not installed: 1".
            File.WriteAllText(World.Config(Path.Combine("ModMenu", "profiles", "Alt.txt")), "old.gone.mod\n");
        }

        internal static void LoadPlugins() => Chainloader.Start(new PluginDll());

        public ModSwitchTests() { World.Start(); }

        // The row of a mod in the mods tab: its switch and its status line.
        static Transform Mod(string name) => Ui.Window.GetComponentsInChildren<Transform>(true)
            .First(t => t.name == "ModRow" && t.GetComponentsInChildren<Text>(true)[1].text.StartsWith(name + "  ", StringComparison.Ordinal));
        /// <summary>
        /// Reads the fourth Text of the row. Mod matches the second Text against the name followed
        /// by two spaces, so a name that is the start of a longer one cannot pick the wrong row.
        /// </summary>
        static string Status(string name) => Mod(name).GetComponentsInChildren<Text>(true)[3].text;
        static Toggle Switch(string name) => Mod(name).GetComponentInChildren<Toggle>(true);
        /// <summary>
        /// Skips the first line of the list file and returns only the GUID lines.
        /// </summary>
        static string[] Listed() => File.ReadAllLines(ListFile).Skip(1).ToArray();

        /// <summary>
        /// Switches everything on, then switches SwitchedOff off again, which brings the list back
        /// to the single GUID LayDown wrote.
        /// </summary>
        static void Restore()
        {
            ModSwitch.AllOn();
            ModSwitch.SetOff(ModSwitch.Find("test.switch.off"), true);
        }

        [Fact]
        public void ModsTabShowsStatesAndSwitchesModsWithTheirDependencies()
        {
            Ui.Open();
            try
            {
                Ui.Click("Tab_Mods");
                // GC_Kern and DeepTip are protected, so their rows say so and their switches
                // cannot be used.
                Assert.Equal("Always on, the core needs it", Status("GC_Kern"));
                Assert.Equal("Always on, the core needs it", Status("DeepTip"));
                Assert.False(Switch("GC_Kern").interactable);
                Assert.Equal("Running", Status("OtherMod"));
                // Left out at this start by the preloader, as the list of the last start asked.
                Assert.Equal("Off", Status("SwitchedOff"));
                Assert.False(Switch("SwitchedOff").isOn);
                // The status line repeats the chainloader's failure text for the missing hard
                // dependency.
                Assert.Equal("Failed to load: Could not load [BrokenMod 1.0.0] (test.switch.broken) because its hard dependencies are missing or failed: test.missing", Status("BrokenMod"));
                Assert.Equal("Mods you switch on or off change at the next game start.", Ui.Hint);

                // Setting isOn fires the toggle's handler. Switching OtherMod off also switches
                // off OtherAddon, which needs it, and the list is rewritten at once with its GUIDs
                // in sorted order.
                Switch("OtherMod").isOn = false;
                Assert.Equal("Off after the next start", Status("OtherAddon"));
                Assert.False(Switch("OtherAddon").isOn);
                Assert.Equal(new[] { "test.switch.addon", "test.switch.base", "test.switch.off" }, Listed());
                Assert.Equal("Restart the game to apply your mod changes.", Ui.Hint);
                // Switching the dependent back on also switches its dependency back on. The list
                // then matches the start again, so the hint returns to its idle text.
                Switch("OtherAddon").isOn = true;
                Assert.Equal("Running", Status("OtherMod"));
                Assert.Equal(new[] { "test.switch.off" }, Listed());
                Assert.Equal("Mods you switch on or off change at the next game start.", Ui.Hint);

                // "Turn all on" empties the list, and SwitchedOff, left out at this start, now
                // shows a pending change.
                Ui.Click("Turn all on");
                Assert.Empty(Listed());
                Assert.Equal("On after the next start", Status("SwitchedOff"));
                Assert.Equal("Restart the game to apply your mod changes.", Ui.Hint);

                // The row's Settings button moves to the settings view, filtered by the mod's
                // name.
                Ui.Click("Settings", Mod("OtherMod"));
                Assert.Equal("OtherMod", Ui.Find<InputField>("Search").text);
                Assert.True(Ui.Shown(Ui.Row("Run speed")));
            }
            finally
            {
                Restore();
                Ui.Close();
            }
        }

        [Fact]
        public void AtTheNextStartThePreloaderLeavesSwitchedOffModsOut()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            // The preloader passes its results through these AppDomain data slots. They are saved
            // here and put back in finally, so this test's second discovery pass does not leave
            // its values for the rest of the run.
            object all = domain.GetData("GC.ModSchalter.All"), skipped = domain.GetData("GC.ModSchalter.Skipped"), kept = domain.GetData("GC.ModSchalter.Protected");
            Ui.Open();
            try
            {
                Ui.Click("Tab_Mods");
                // Switching this installed plug-in off writes its GUID to the list file.
                Switch("Valheim Plus").isOn = false;
                // The two protected GUIDs are added by hand, to show that the list cannot leave
                // them out.
                File.AppendAllText(ListFile, "sollavex.deeptip\nsollavex.gc.kern\n");
                // The next start finds the plug-ins again, with the preloader's patch in place.
                var found = Chainloader.DiscoverPlugins(Host.Plugins).Select(p => p.Metadata.GUID).ToList();
                Assert.DoesNotContain("org.bepinex.plugins.valheim_plus", found);
                Assert.Contains("sollavex.deeptip", found);
                Assert.Contains("sollavex.gc.kern", found);
                // The skipped list gains the switched-off plug-in as its last entry.
                Assert.Equal("org.bepinex.plugins.valheim_plus", ((System.Collections.Generic.List<PluginInfo>)domain.GetData("GC.ModSchalter.Skipped")).Last().Metadata.GUID);
                // Sorted before comparing, because the order of the protected GUIDs is not fixed
                // by the assertion.
                Assert.Equal(new[] { "com.jotunn.jotunn", "sollavex.deeptip", "sollavex.gc.kern" }, ((string[])domain.GetData("GC.ModSchalter.Protected")).OrderBy(g => g));
            }
            finally
            {
                domain.SetData("GC.ModSchalter.All", all);
                domain.SetData("GC.ModSchalter.Skipped", skipped);
                domain.SetData("GC.ModSchalter.Protected", kept);
                Restore();
                Ui.Close();
            }
        }

        // The profile row named so, once the rows replaced by a rebuild are gone.
        static Transform Profile(string name)
        {
            World.Frames();
            return Ui.Window.GetComponentsInChildren<Transform>(true).First(t => t.name == "ProfileRow" && t.GetComponentInChildren<Text>(true).text == name);
        }

        [Fact]
        public void ProfilesAreSavedPastedLoadedCopiedAndDeleted()
        {
            // Folder where saved profiles live, one .txt file per profile name.
            string folder = World.Config(Path.Combine("GC_Kern", "profile"));
            Ui.Open();
            try
            {
                Ui.Click("Tab_Profiles");
                // Taken over once from the older mod menu; its list was not, as this folder had one already.
                Assert.Contains("Not installed: 1", Profile("Alt").GetComponentsInChildren<Text>(true)[1].text);
                // The log has no message about taking over the older menu's disabled list.
                Assert.DoesNotContain("ausgeschaltete Mods aus Mod Menu", World.Log);
                // The profile-name field sits in the ProfilesTools row.
                InputField name = Ui.Find<Transform>("ProfilesTools").GetComponentInChildren<InputField>(true);
                name.text = "Set A";
                Ui.Click("Save profile");
                // Saving writes the current list after a first line, so "Set A" holds only
                // test.switch.off.
                Assert.Equal(new[] { "test.switch.off" }, File.ReadAllLines(Path.Combine(folder, "Set A.txt")).Skip(1));
                // Saving under a name that already exists asks for confirmation before writing.
                Ui.Click("Save profile");
                Assert.Equal("Sure?", Ui.Find<Button>("Sure?").GetComponentInChildren<Text>().text);
                Ui.Click("Sure?");
                Assert.Equal("Profile Set A saved.", Ui.Find<Text>("Profile Set A saved.").text);

                name.text = "Pasted";
                // The clipboard text has a line starting with "#", one installed GUID and one GUID
                // no plug-in has.
                GUIUtility.systemCopyBuffer = "# list\ntest.switch.base\nnot.installed.mod\n";
                Ui.Click("Paste from clipboard");
                // Pasting created the "Pasted" row.
                Ui.Click("Load", Profile("Pasted"));
                Assert.Equal("Profile Pasted loaded. Missing mods: 1.", Ui.Find<Text>("Profile Pasted loaded. Missing mods: 1.").text);
                // Loading replaces the list rather than adding to it. test.switch.off is gone,
                // test.switch.base is off, and the addon that needs it is off too; the one unknown
                // GUID is counted as missing.
                Assert.Equal(new[] { "test.switch.addon", "test.switch.base" }, Listed());

                // Overwriting with confirmation stores the current list in "Set A", so its copied
                // text ends with the two GUIDs just loaded.
                Ui.Click("Overwrite", Profile("Set A"));
                Ui.Click("Sure?", Profile("Set A"));
                Ui.Click("Copy", Profile("Set A"));
                Assert.EndsWith("test.switch.addon\ntest.switch.base\n", GUIUtility.systemCopyBuffer);
                // After confirmation, deleting moves the file into the geloescht subfolder under a
                // name starting with "Pasted-", instead of leaving it in the profile folder.
                Ui.Click("Delete", Profile("Pasted"));
                Ui.Click("Sure?", Profile("Pasted"));
                Assert.False(File.Exists(Path.Combine(folder, "Pasted.txt")));
                Assert.Single(Directory.GetFiles(Path.Combine(folder, "geloescht"), "Pasted-*.txt"));
            }
            finally
            {
                Restore();
                Ui.Close();
            }
        }
    }
}
