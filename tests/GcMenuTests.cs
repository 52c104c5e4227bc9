/*
 * Tests the option window by driving its UI objects as a player would. Buttons are found by object
 * name or label text, values are typed and submitted, and keys are pressed over frames. Test
 * modules register through a probe plugin, and their entries become rows labelled through an
 * identity translator, so key s_on shows as t_s_on_name. The tests cover opening, filtering,
 * editing every entry type and its file, server-rule scopes as host and otherwise, other plugins'
 * settings, and a section reapplied on close. Each test closes the window and restores shared
 * settings in finally.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GC.Tests
{
    /// <summary>
    /// An empty plugin that gives Probe a config file and plugin metadata; every probe shares the
    /// GUID test.menu.
    /// </summary>
    [BepInPlugin("test.menu", "MenuProbe", "1.0.0")]
    public class MenuProbe : BaseUnityPlugin { }

    // The open "GC Option" window, read and clicked as a player would.
    internal static class Ui
    {
        public static GcMenu Menu => KernPlugin.Menu;
        /// <summary>
        /// Looked up by name on every use, so it always refers to the window shown now.
        /// </summary>
        public static Transform Window => GameObject.Find("GC_Option_Window").transform;

        public static void Open()
        {
            // Show must report that it opened.
            Assert.True(Menu.Show());
            World.Frames();
        }

        // Closes the menu on the settings tab, which the next opening shows again.
        public static void Close()
        {
            // The tab is clicked only while the menu is open, since Click needs the window.
            if (Menu.IsOpen) Click("Tab_Settings");
            Menu.Hide();
        }

        /// <summary>
        /// Searches inactive children as well and matches on the object name or the first child
        /// Text; First throws when nothing matches.
        /// </summary>
        public static T Find<T>(string name, Transform under = null) where T : Component =>
            (under ?? Window).GetComponentsInChildren<T>(true).First(c => c.name == name || c.GetComponentInChildren<Text>(true)?.text == name);

        public static void Click(string label, Transform under = null) => Find<Button>(label, under).onClick.Invoke();

        // The settings row whose name reads so.
        public static Transform Row(string name)
        {
            // Climbs from the label up to the ancestor named Row, so the label must sit inside a
            // Row.
            Transform t = Window.GetComponentsInChildren<Text>(true).First(text => text.text == name).transform;
            while (t.name != "Row") t = t.parent;
            return t;
        }

        public static bool Shown(Transform row) => row.gameObject.activeInHierarchy;
        /// <summary>
        /// Reads the row's fixed children Control, Scope and Reset.
        /// </summary>
        public static string Value(Transform row) => row.Find("Control").GetComponentInChildren<Text>(true).text;
        public static string Scope(Transform row) => row.Find("Scope").GetComponentInChildren<Text>(true).text;
        public static Button Reset(Transform row) => row.Find("Reset").GetComponentInChildren<Button>(true);
        public static string Hint => Window.Cast<Transform>().Select(t => t.GetComponent<Text>()).Last(t => t != null).text;

        public static void Type(InputField field, string text)
        {
            field.text = text;
            // Setting the text alone does not fire end-edit, so it is invoked to act as finishing
            // the entry.
            field.onEndEdit.Invoke(text);
        }

        public static void Press(KeyCode key)
        {
            Input.Press(key);
            World.Frames();
            Input.Release(key);
            // A frame after the release lets the menu see the key go up before the next step.
            World.Frames();
        }
    }

    public class GcMenuTests
    {
        public GcMenuTests() { World.Start(); }

        static (MenuProbe, GcModule) Probe(string id, int stufe = 2)
        {
            var probe = new GameObject(id).AddComponent<MenuProbe>();
            // Registers the probe as a module shown as "Probe " + id; a stufe of 2 puts it under
            // the Stage 2 header.
            return (probe, GcKern.Register(probe, KernPlugin.Log, new GcModInfo { Id = id, Guid = "test.menu", Name = "Probe " + id, Stufe = stufe }));
        }

        [Fact]
        public void ButtonsAndHotkeyOpenTheMenuAndEscapeClosesIt()
        {
            GcMenu menu = Ui.Menu;
            // F7 is bound only for this test and set back to empty in finally.
            KernPlugin.MenuKey.Value = new KeyboardShortcut(KeyCode.F7);
            try
            {
                global::Menu.instance.Show();
                World.Frames();
                // Opened from the pause menu, the window pauses the game and hides the pause menu;
                // Close brings the pause menu back.
                Ui.Click(GcMenu.ButtonName, global::Menu.instance.m_root.transform);
                Assert.True(menu.IsOpen);
                Assert.True(Game.IsPaused());
                Assert.False(global::Menu.IsVisible());
                Ui.Click("Close");
                Assert.False(menu.IsOpen);
                Assert.True(global::Menu.IsVisible());
                global::Menu.instance.Hide();
                Game.Unpause();

                // F7 toggles the window, and the pause follows it.
                Ui.Press(KeyCode.F7);
                Assert.True(menu.IsOpen);
                Assert.True(Game.IsPaused());
                Ui.Press(KeyCode.F7);
                Assert.False(menu.IsOpen);
                Assert.False(Game.IsPaused());
                Ui.Press(KeyCode.F7);
                // Escape closes the window and unpauses.
                Ui.Press(KeyCode.Escape);
                Assert.False(menu.IsOpen);
                Assert.False(Game.IsPaused());
                // While the chat input is focused, F7 does nothing.
                Chat.instance.m_input.ActivateInputField();
                Ui.Press(KeyCode.F7);
                Assert.False(menu.IsOpen);
                Chat.instance.m_input.DeactivateInputField();

                // In the main menu, Return is not passed through while the window is open; two
                // frames after hiding, it submits once.
                GameHost.ShowMainMenu();
                World.Frames();
                Ui.Click(GcMenu.ButtonName, FejdStartup.instance.m_menuList.transform);
                Assert.True(menu.IsOpen);
                int submits = GameHost.MainMenuSubmits;
                Ui.Press(KeyCode.Return);
                Assert.Equal(submits, GameHost.MainMenuSubmits);
                menu.Hide();
                World.Frames(2);
                Ui.Press(KeyCode.Return);
                Assert.Equal(submits + 1, GameHost.MainMenuSubmits);
            }
            finally
            {
                menu.Hide();
                global::Menu.instance.Hide();
                Game.Unpause();
                KernPlugin.MenuKey.Value = KeyboardShortcut.Empty;
                // The main menu object is destroyed so later tests do not find it.
                if (FejdStartup.instance != null) UnityEngine.Object.DestroyImmediate(FejdStartup.instance.gameObject);
            }
        }

        [Fact]
        public void SettingsTabShowsGroupsRowsScopesAndSearches()
        {
            (MenuProbe probe, GcModule module) = Probe("settings");
            // on gates the amount row through requires, the locked row is always locked, and the
            // rule is bound as a synced entry.
            ConfigEntry<bool> on = probe.Config.Bind("S", "On", false, "");
            module.MenuGroup(key => key).Main("s_on", on)
                .Sub("s_amount", probe.Config.Bind("S", "Amount", 3, ""), requires: () => on.Value)
                .Sub("s_locked", probe.Config.Bind("S", "Locked", 1, ""), locked: () => true)
                .Main("s_rule", Gc.BindSynced(probe.Config, "S", "Rule", 1, ""));
            Ui.Open();
            try
            {
                // Both the stage header and the module's name header are shown.
                Assert.True(Ui.Find<Text>("Stage 2: Vanilla").gameObject.activeInHierarchy);
                Assert.True(Ui.Find<Text>("Probe settings").gameObject.activeInHierarchy);
                Assert.True(Ui.Shown(Ui.Row("Menu key")));
                // A local entry is scoped to the player alone.
                Assert.Equal("Only for you", Ui.Scope(Ui.Row("t_s_on_name")));
                Assert.False(Ui.Shown(Ui.Row("t_s_amount_name")));
                // The row's Off button switches the entry on, and the amount row then appears.
                Ui.Click("Off", Ui.Row("t_s_on_name"));
                Assert.True(Ui.Shown(Ui.Row("t_s_amount_name")));
                Assert.Equal("Main menu only", Ui.Scope(Ui.Row("t_s_locked_name")));
                Assert.False(Ui.Row("t_s_locked_name").GetComponentInChildren<InputField>().interactable);
                // The synced rule stays hidden until server rules are shown.
                Assert.False(Ui.Shown(Ui.Row("t_s_rule_name")));

                Ui.Find<Toggle>("ShowServer").isOn = true;
                Assert.True(Ui.Shown(Ui.Row("t_s_rule_name")));
                // The probe's mod is not loaded, so the server cannot carry it.
                Assert.Equal("Server lacks this mod", Ui.Scope(Ui.Row("t_s_rule_name")));
                Ui.Find<Toggle>("ShowServer").isOn = false;

                InputField search = Ui.Find<InputField>("Search");
                // Filtering is delayed: after 2 frames every row still shows, and after 10 more
                // only the probe's rows, matched by GUID, remain.
                search.text = "test.menu";
                World.Frames(2);
                Assert.True(Ui.Shown(Ui.Row("Menu key")));
                World.Frames(10);
                Assert.False(Ui.Shown(Ui.Row("Menu key")));
                Assert.True(Ui.Shown(Ui.Row("t_s_on_name")));
                // Amount matches only the amount row, which shows because on is now true.
                search.text = "Amount";
                World.Frames(12);
                Assert.True(Ui.Shown(Ui.Row("t_s_amount_name")));
                Assert.False(Ui.Shown(Ui.Row("t_s_locked_name")));
                // Only the hidden server rule matches, so the message counts one server match.
                search.text = "t_s_rule";
                World.Frames(12);
                Assert.Equal("No settings match “t_s_rule”. Server rules that match: 1. Turn on “Show server rules” to see them.", Ui.Find<Text>("No settings match “t_s_rule”. Server rules that match: 1. Turn on “Show server rules” to see them.").text);
            }
            finally { Ui.Close(); }
        }

        [Fact]
        public void EditingARowWritesTheEntryAndTheFile()
        {
            (MenuProbe probe, GcModule module) = Probe("edit", 1);
            ConfigFile config = probe.Config;
            var flag = config.Bind("E", "Flag", false, "");
            var day = config.Bind("E", "Day", DayOfWeek.Sunday, "");
            var size = config.Bind("E", "Size", "S", new ConfigDescription("", new AcceptableValueList<string>("S", "M", "L")));
            var shortcut = config.Bind("E", "Shortcut", KeyboardShortcut.Empty, "");
            var key = config.Bind("E", "Key", KeyCode.None, "");
            var speed = config.Bind("E", "Speed", 9f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 10f)));
            var count = config.Bind("E", "Count", 1, "");
            var label = config.Bind("E", "Label", "", "");
            module.MenuGroup(k => k).Main("e_flag", flag).Main("e_day", day).Main("e_size", size).Main("e_shortcut", shortcut)
                .Main("e_key", key).Main("e_speed", speed, step: 0.5).Main("e_count", count).Main("e_label", label);
            Ui.Open();
            try
            {
                // A bool row flips to On with one click.
                Ui.Row("t_e_flag_name").GetComponentInChildren<Button>().onClick.Invoke();
                Assert.True(flag.Value);
                Assert.Equal("On", Ui.Value(Ui.Row("t_e_flag_name")));
                // An enum row advances one value per click, Sunday to Monday.
                Ui.Row("t_e_day_name").GetComponentInChildren<Button>().onClick.Invoke();
                Assert.Equal(DayOfWeek.Monday, day.Value);
                // A list row advances per click: S to M, then M to L.
                Ui.Click("S", Ui.Row("t_e_size_name"));
                Ui.Click("M", Ui.Row("t_e_size_name"));
                Assert.Equal("L", size.Value);

                Transform row = Ui.Row("t_e_shortcut_name");
                // Clicking the shortcut's value starts capture; holding Ctrl while pressing K
                // records Ctrl + K.
                Ui.Click("None", row);
                Assert.Equal("Press a key…", Ui.Value(row));
                World.Frames();
                Input.Press(KeyCode.LeftControl);
                Ui.Press(KeyCode.K);
                Input.Release(KeyCode.LeftControl);
                Assert.Equal(new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl), shortcut.Value);
                Ui.Click("LeftControl + K", row);
                World.Frames();
                // Escape during capture only ends capture, leaving the menu open and the shortcut
                // unchanged.
                Ui.Press(KeyCode.Escape);
                Assert.True(Ui.Menu.IsOpen);
                Assert.Equal("LeftControl + K", Ui.Value(row));
                Ui.Click("LeftControl + K", row);
                World.Frames();
                // Right mouse during capture clears the shortcut to empty.
                Ui.Press(KeyCode.Mouse1);
                Assert.Equal(KeyboardShortcut.Empty, shortcut.Value);
                Ui.Click("None", Ui.Row("t_e_key_name"));
                World.Frames();
                Ui.Press(KeyCode.F5);
                Assert.Equal(KeyCode.F5, key.Value);

                // With step 0.5, + goes from 9 to 9.5 and then to 10, and the third click stays at
                // the top of the 0–10 range.
                row = Ui.Row("t_e_speed_name");
                Ui.Click("+", row);
                Assert.Equal(9.5f, speed.Value);
                Ui.Click("+", row);
                Ui.Click("+", row);
                Assert.Equal(10f, speed.Value);
                InputField field = row.GetComponentInChildren<InputField>();
                // A comma decimal is accepted, so 2,5 gives 2.5, and − then steps down to 2.
                Ui.Type(field, "2,5");
                Assert.Equal(2.5f, speed.Value);
                Ui.Click("−", row);
                Assert.Equal(2f, speed.Value);
                // Text that does not parse leaves the value at 2 but stays in the field.
                Ui.Type(field, "schnell");
                Assert.Equal(2f, speed.Value);
                Assert.Equal("schnell", field.text);
                Ui.Type(Ui.Row("t_e_count_name").GetComponentInChildren<InputField>(), "42");
                Assert.Equal(42, count.Value);
                Ui.Type(Ui.Row("t_e_label_name").GetComponentInChildren<InputField>(), "Hallo Welt");
                Assert.Equal("Hallo Welt", label.Value);

                // Reset shows only while a value differs from its default: key F5 against None;
                // after count is reset to 1 it hides.
                Assert.True(Ui.Reset(Ui.Row("t_e_key_name")).gameObject.activeSelf);
                Ui.Reset(Ui.Row("t_e_count_name")).onClick.Invoke();
                Assert.Equal(1, count.Value);
                Assert.False(Ui.Reset(Ui.Row("t_e_count_name")).gameObject.activeSelf);
                // The file holds the values set through the rows.
                string cfg = File.ReadAllText(config.ConfigFilePath);
                Assert.Contains("Flag = true", cfg);
                Assert.Contains("Day = Monday", cfg);
                Assert.Contains("Label = Hallo Welt", cfg);
                Assert.Contains("Count = 1", cfg);
            }
            finally { Ui.Close(); }
        }

        [Fact]
        public void ServerRulesChangeOnlyForTheHostAndArePushed()
        {
            Ui.Open();
            try
            {
                // Server rules are shown so the stage-limit row is visible.
                Ui.Find<Toggle>("ShowServer").isOn = true;
                Transform row = Ui.Row("Stage limit for player mods");
                Assert.Equal("Server rule", Ui.Scope(row));
                // As host, + raises the stage limit from 0 to 1, logs the change and writes the
                // file.
                Ui.Click("+", row);
                Assert.Equal(1, GcKern.StufeSetting.Value);
                Assert.Contains("sollavex.gc.kern [1 - Server] SpielerStufe = 1", World.Log);
                Assert.Contains("SpielerStufe = 1", File.ReadAllText(World.Config("sollavex.gc.kern.cfg")));
                // After Reconnect(false) and 30 frames, the row reads as set by the server and +
                // leaves the value at 1.
                GameHost.Reconnect(false);
                World.Frames(30);
                Assert.Equal("Set by the server", Ui.Scope(Ui.Row("Stage limit for player mods")));
                Ui.Click("+", Ui.Row("Stage limit for player mods"));
                Assert.Equal(1, GcKern.StufeSetting.Value);
            }
            finally
            {
                GameHost.Reconnect(true);
                // The stage limit returns to 0 after reconnecting as host.
                GcKern.StufeSetting.Value = 0;
                Ui.Find<Toggle>("ShowServer").isOn = false;
                Ui.Close();
            }
        }

        [Fact]
        public void OtherModsSettingsShowInFoldingBlocksByTheirAttributes()
        {
            Ui.Open();
            try
            {
                Assert.True(Ui.Find<Text>("Other mods").gameObject.activeInHierarchy);
                // Two plugins get no block of their own here.
                Assert.DoesNotContain(Ui.Window.GetComponentsInChildren<Text>(true), t => t.text.StartsWith("+ Valheim Plus") || t.text.StartsWith("+ GC_Kern"));
                // The block stays open as the player left it.
                Text header = Ui.Window.GetComponentsInChildren<Text>(true).First(t => t.text.EndsWith(" OtherMod  2.1.0"));
                // A header starting with + is folded and one starting with − is open; the open
                // state persists, so it is clicked only when folded.
                if (header.text.StartsWith("+")) header.GetComponentInParent<Button>().onClick.Invoke();
                Assert.Equal("− OtherMod  2.1.0", header.text);
                Transform speed = Ui.Row("Run speed");
                Assert.True(Ui.Shown(speed));
                Assert.Contains("How fast", speed.GetComponentsInChildren<Text>()[1].text);
                // Run speed sorts above Mode, Mode is tagged Advanced, and the Hidden entry gets
                // no row.
                Assert.True(speed.GetSiblingIndex() < Ui.Row("Mode").GetSiblingIndex());
                Assert.Contains("(Advanced)", Ui.Row("Mode").GetComponentsInChildren<Text>()[1].text);
                Assert.DoesNotContain(Ui.Window.GetComponentsInChildren<Text>(true), t => t.text == "Hidden");
                Assert.True(Ui.Find<Text>("Misc").gameObject.activeInHierarchy);
                // The Fixed entry is read-only and its input is disabled.
                Assert.Equal("Read-only", Ui.Scope(Ui.Row("Fixed")));
                Assert.False(Ui.Row("Fixed").GetComponentInChildren<InputField>().interactable);
                // After Plain is switched, its reset button stays hidden.
                Ui.Click("Off", Ui.Row("Plain"));
                Assert.False(Ui.Reset(Ui.Row("Plain")).gameObject.activeSelf);
                Assert.True(Ui.Find<Text>("For you").gameObject.activeInHierarchy);
                // Limit stays hidden until server rules are shown, then appears under the Server
                // rules header as a server rule.
                Assert.False(Ui.Shown(Ui.Row("Limit")));
                Ui.Find<Toggle>("ShowServer").isOn = true;
                Assert.True(Ui.Find<Text>("Server rules").gameObject.activeInHierarchy);
                Assert.Equal("Server rule", Ui.Scope(Ui.Row("Limit")));
                // Typing into Mode writes it to that plugin's own config file.
                Ui.Type(Ui.Row("Mode").GetComponentInChildren<InputField>(), "slow");
                Assert.Contains("Mode = slow", File.ReadAllText(World.Config("test.switch.base.cfg")));
            }
            finally
            {
                Ui.Find<Toggle>("ShowServer").isOn = false;
                Ui.Close();
            }
        }

        [Fact]
        public void ValheimPlusSectionsAreEditedInTheMainMenuAndReappliedOnClose()
        {
            // Config of the plugin registered under this GUID; its sections are edited below.
            var vplus = BepInEx.Bootstrap.Chainloader.PluginInfos["org.bepinex.plugins.valheim_plus"].Instance.Config;
            const string reapplied = "Patches re-applied (Einstellungen in GC Option geändert): Player, Hotkeys, Map";
            // Back in the main menu: no session.
            UnityEngine.Object.DestroyImmediate(ZNet.instance);
            Ui.Open();
            try
            {
                Assert.True(Ui.Find<Text>("Valheim Plus").gameObject.activeInHierarchy);
                Assert.True(Ui.Find<Text>("Map").gameObject.activeInHierarchy);
                Assert.DoesNotContain(Ui.Window.GetComponentsInChildren<Text>(true), t => t.text == "baseMaximumWeight");
                // The Player section starts off; switching its enable row on and waiting 30 frames
                // shows the weight row.
                Ui.Click("Off", Ui.Row("Changes to the player. Turn on to use the values below."));
                World.Frames(30);
                Transform weight = Ui.Row("baseMaximumWeight");
                Assert.True(Ui.Shown(weight));
                // With editing allowed, 350 is written to the entry.
                Ui.Type(weight.GetComponentInChildren<InputField>(), "350");
                Assert.Equal(350f, vplus["Player", "baseMaximumWeight"].BoxedValue);
                // While the watcher is not ready, the row is locked as main menu only and 400 is
                // ignored.
                ValheimPlus.Configurations.ConfigurationManagerWatcher.ReadyForEdit = false;
                World.Frames(30);
                Assert.Equal("Main menu only", Ui.Scope(weight));
                Ui.Type(weight.GetComponentInChildren<InputField>(), "400");
                Assert.Equal(350f, vplus["Player", "baseMaximumWeight"].BoxedValue);
                ValheimPlus.Configurations.ConfigurationManagerWatcher.ReadyForEdit = true;
                // Closing after a change logs the reapply line naming the changed sections.
                Ui.Menu.Hide();
                Assert.Contains(reapplied, World.Log);

                // Inside a session the rows are locked, so 150 is ignored and exploreRadius stays
                // 100; closing logs nothing new, and splitting on the line leaves exactly one
                // piece after the first match.
                GameHost.Reconnect(true);
                Ui.Open();
                Assert.Equal("Main menu only", Ui.Scope(Ui.Row("exploreRadius")));
                Ui.Type(Ui.Row("exploreRadius").GetComponentInChildren<InputField>(), "150");
                Assert.Equal(100, vplus["Map", "exploreRadius"].BoxedValue);
                Ui.Menu.Hide();
                Assert.Single(World.Log.Split(reapplied).Skip(1));
            }
            finally
            {
                // Restores editing, the session and the Player values even when an assertion
                // fails.
                ValheimPlus.Configurations.ConfigurationManagerWatcher.ReadyForEdit = true;
                if (ZNet.instance == null) GameHost.Reconnect(true);
                vplus["Player", "enabled"].BoxedValue = false;
                vplus["Player", "baseMaximumWeight"].BoxedValue = 300f;
                Ui.Close();
            }
        }
    }
}
