/*
 * Checks the kernel plugin's start and its module framework: the config file sections and Harmony
 * patches, the stage rules that decide whether a registered module may run, guarded calls, taking
 * over old settings, the translation lookup order and DeepTip keys on menu rows. StageProbe and
 * LaterProbe are empty plugins that serve only as hosts for modules registered in the tests.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DeepTip;
using GC.Shared;
using HarmonyLib;
using Xunit;

namespace GC.Tests
{
    [BepInPlugin("test.stage", "StageProbe", "1.0.0")]
    public class StageProbe : BaseUnityPlugin { }

    [BepInPlugin("test.later", "LaterProbe", "1.0.0")]
    public class LaterProbe : BaseUnityPlugin { }

    public class KernTests
    {
        public KernTests() { World.Start(); }

        [Fact]
        public void PluginStartsFromTheChainloader()
        {
            PluginInfo info = Chainloader.PluginInfos[GcKern.Guid];
            Assert.IsType<KernPlugin>(info.Instance);
            // The config file must already hold the numbered sections and the player stage default
            // of 0 after start.
            string cfg = File.ReadAllText(World.Config("sollavex.gc.kern.cfg"));
            Assert.Contains("[1 - Server]", cfg);
            Assert.Contains("SpielerStufe = 0", cfg);
            Assert.Contains("[2 - Menue]", cfg);
            Assert.Contains("[5 - ModCheck]", cfg);
            Assert.Contains("[13 - Boss Progression]", cfg);
            // The kernel's Harmony patches on TombStone.Interact and Localization.SetLanguage are
            // owned by its guid.
            Assert.Contains(GcKern.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(TombStone), nameof(TombStone.Interact))).Owners);
            Assert.Contains(GcKern.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Localization), nameof(Localization.SetLanguage))).Owners);
            Assert.NotNull(KernPlugin.Menu);
            Assert.Contains("GC_Kern 1.3.0 geladen.", World.Log);
        }

        [Fact]
        public void StageRulesDecideWhetherAModIsAllowed()
        {
            var probe = new UnityEngine.GameObject("probe").AddComponent<StageProbe>();
            GcModule module = GcKern.Register(probe, KernPlugin.Log, new GcModInfo { Id = "probe", Guid = "test.stage", Name = "StageProbe", Stufe = 3, Seite = GcSeite.Spieler });
            Assert.Contains(module, GcKern.Modules);
            // Host: no server limits the stages.
            Assert.True(module.Allowed);
            GameHost.Reconnect(false);
            try
            {
                // A server stage of 2 is below the module's stage 3, so the module is neither
                // allowed nor on.
                GcKern.Server = new GcServerInfo { Stufe = 2 };
                Assert.Equal(2, GcKern.ServerStufe);
                Assert.False(module.Allowed);
                Assert.False(module.On);
                // A server-optional module is allowed only once the server's mod list holds its
                // guid.
                module.Info.Seite = GcSeite.ServerOptional;
                Assert.False(module.Allowed);
                GcKern.Server.Guids.Add("test.stage");
                Assert.True(module.Allowed);
                module.Info.Seite = GcSeite.Spieler;
                // A player stage setting of 3 also allows the stage-3 module; with the setting
                // back at 0, a module of stage 0 is allowed.
                GcKern.StufeSetting.Value = 3;
                Assert.True(module.Allowed);
                GcKern.StufeSetting.Value = 0;
                module.Info.Stufe = 0;
                Assert.True(module.Allowed);
            }
            finally
            {
                GcKern.Server = null;
                GameHost.Reconnect(true);
            }
            // Counting split pieces counts how often the label appears in the log: two failures
            // under the same label add only one entry.
            int before = World.Log.Split("Teil kaputt").Length;
            module.Guard("Teil kaputt", () => throw new InvalidOperationException("eins"));
            module.Guard("Teil kaputt", () => throw new InvalidOperationException("zwei"));
            Assert.Equal(before + 1, World.Log.Split("Teil kaputt").Length);
        }

        [Fact]
        public void OldSettingsAreTakenOverOnTheFirstStartOnly()
        {
            // The value 7 comes from an old settings file taken over on the first start, and is
            // written into the kernel's own file.
            Assert.Equal(7f, Kern.Progression.BossScaling.PercentPerBoss.Value);
            Assert.Contains("PercentPerBoss = 7", File.ReadAllText(World.Config("sollavex.gc.kern.cfg")));
            // A later start: the mod's own file is there already, so the old one is not read.
            File.WriteAllText(World.Config("test.later.cfg"), "[A]\nValue = 1\n");
            File.WriteAllText(World.Config("old.later.cfg"), "[A]\nValue = 5\n");
            var probe = new UnityEngine.GameObject("later").AddComponent<LaterProbe>();
            GcModule module = GcKern.Register(probe, KernPlugin.Log, new GcModInfo { Id = "later", Guid = "test.later", Name = "LaterProbe", AlteConfig = "old.later.cfg" });
            var value = probe.Config.Bind("A", "Value", 0, "");
            module.TakeOverOldSettings();
            Assert.Equal(1, value.Value);
        }

        [Fact]
        public void TranslationsFollowTheLanguageThenEnglishThenTheKey()
        {
            // The word is found in the current language first, then in English, and the key itself
            // is returned when neither has it.
            Assert.Equal("Hello Welt", GcLoc.Get("gck_test_greeting", "Welt"));
            Localization.instance.SetLanguage("German");
            try
            {
                Assert.Equal("Hallo Welt", GcLoc.Get("gck_test_greeting", "Welt"));
                Assert.Equal("only English", GcLoc.Get("gck_test_english"));
                Assert.Equal("gck_test_missing", GcLoc.Get("gck_test_missing"));
            }
            finally { Localization.instance.SetLanguage("English"); }
        }

        [Fact]
        public void OwnTextFilesWinOverTheShippedTextsAndAModsOwnFileOverTheServers()
        {
            // These texts must come from the text files that win over the shipped ones.
            Assert.Equal("Walk up to the cart.", GcLoc.Get("gccr_too_far"));
            Assert.Equal("This cart is on its way.", GcLoc.Get("gccr_cart_taken"));
            Assert.Equal("This cart cannot be sent right now.", GcLoc.Get("gccr_no_cart"));
        }

        [Fact]
        public void DeepTipGetsValuesAndMenuRowsCarryTheirKeys()
        {
            Assert.True(Api.Register("test", "{\"gc.kern.stufe\": \"Stufe {gc_kern_stufe}\", \"gc.kern.menukey\": \"Taste\"}", "en"));
            // The placeholder is filled with the current stage value, 0 here.
            Assert.Equal("Stufe 0", Api.Text("gc.kern.stufe"));
            Assert.True(KernPlugin.Menu.Show());
            try
            {
                // Showing the menu must create a DeepTip mark that carries the row's key.
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<DeepTipMark>(), m => m.Key == "gc.kern.menukey");
            }
            finally { KernPlugin.Menu.Hide(); }
        }
    }
}
