/*
 * Exercises the kernel's services against a simulated game host: the mod check's server-to-client
 * package, its report window and console command, boss-based foe scaling, taking items from a
 * grave owned elsewhere, language switching and ragdoll scaling. The package tests share one
 * pattern: build or capture a package with this process as server, then switch to client with
 * GameHost.Reconnect(false), deliver it, inspect the kernel's server info, the report or the
 * window, and restore the server role with Reconnect(true) in a finally block. Settings that a
 * test changes are put back in finally blocks so later tests start from the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GC.Kern.ModCheck;
using GC.Kern.Progression;
using GC.Shared;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GC.Tests
{
    public class KernServicesTests
    {
        /// <summary>
        /// RPC name used in both directions: the server sends the package under it and the client
        /// handles it under it.
        /// </summary>
        const string Rpc = "GC_Kern_ServerInfo_v1";

        /// <summary>
        /// xUnit builds a new instance for each test, so World.Start runs before every test.
        /// </summary>
        public KernServicesTests() { World.Start(); }

        // What the server sends to a client that connects (this process as server).
        static ZPackage ServerPackage()
        {
            // Registering the handler on the new peer and then delivering messages captures
            // whatever the server sends on connect; got stays null if nothing arrives.
            ZNetPeer client = GameHost.ConnectPeer("Client");
            ZPackage got = null;
            client.m_rpc.Register<ZPackage>(Rpc, (_, pkg) => got = pkg);
            GameHost.DeliverMessages();
            GameHost.DisconnectPeer(client);
            return got;
        }

        // This process joins as a client and gets the package from its server.
        static void JoinAndReceive(ZPackage pkg)
        {
            // Passing false makes this process a client, so the package is handled on the
            // receiving side; the tests restore the server role with Reconnect(true).
            GameHost.Reconnect(false);
            GameHost.ConnectPeer().m_rpc.Invoke(Rpc, pkg);
            GameHost.DeliverMessages();
        }

        /// <summary>
        /// Null whenever no mod check window exists, which the tests use to check that a window has
        /// closed.
        /// </summary>
        static GameObject Window => GameObject.Find("GC_ModCheck_Window");

        /// <summary>
        /// Button index 0 copies the report to the clipboard and index 1 closes the window, as the
        /// tests below use them.
        /// </summary>
        static void Click(int button) => Window.GetComponentsInChildren<Button>()[button].onClick.Invoke();

        [Fact]
        public void ServerSendsItsModsStageAndModulesOnANewConnection()
        {
            // Hiding Jotunn on the server must drop it from the mod list that is sent.
            Plugin.HiddenOnServer.Value = Jotunn.Main.ModGuid;
            try
            {
                ZPackage pkg = ServerPackage();
                var guids = new List<string>();
                // Each mod entry is four strings (guid, name, version, package); only the guid is
                // kept here.
                for (int i = pkg.ReadInt(); i > 0; i--)
                {
                    guids.Add(pkg.ReadString());
                    pkg.ReadString(); pkg.ReadString(); pkg.ReadString();
                }
                Assert.Contains(GcKern.Guid, guids);
                Assert.Contains("sollavex.deeptip", guids);
                Assert.DoesNotContain(Jotunn.Main.ModGuid, guids);
                // After the mods come the stage, never below 1, a flag, the module count, and then
                // the first module's guid and side.
                Assert.Equal(Math.Max(1, GcKern.HighestLocalStufe), pkg.ReadInt());
                Assert.True(pkg.ReadBool());
                Assert.Equal(GcKern.Modules.Count, pkg.ReadInt());
                Assert.Equal(GcKern.Guid, pkg.ReadString());
                Assert.Equal((int)GcSeite.Spieler, pkg.ReadInt());
            }
            finally { Plugin.HiddenOnServer.Value = ""; }
        }

        [Fact]
        public void ClientReportsTheDifferenceAndShowsTheWindowOnSpawnAndFailure()
        {
            // A fake plugin exists only while the server package is built, so after it is removed
            // the client lacks it and reports it as missing.
            Chainloader.PluginInfos["test.servermod"] = new PluginInfo { Metadata = new BepInPlugin("test.servermod", "ServerMod", "2.0.0") };
            Plugin.HiddenOnServer.Value = Jotunn.Main.ModGuid + ",sollavex.deeptip";
            ZPackage pkg;
            try { pkg = ServerPackage(); }
            finally { Chainloader.PluginInfos.Remove("test.servermod"); Plugin.HiddenOnServer.Value = ""; }
            // deeptip is hidden on the server but ignored as client-only here, so only Jotunn is
            // left as client-only.
            Plugin.IgnoreClientOnly.Value = "sollavex.deeptip";
            var fejd = new GameObject("fejd").AddComponent<FejdStartup>();
            try
            {
                JoinAndReceive(pkg);
                Assert.Equal(Math.Max(1, GcKern.HighestLocalStufe), GcKern.ServerStufe);
                Assert.Contains("test.servermod", GcKern.Server.Guids);
                Assert.Equal("test.servermod", Assert.Single(Plugin.LastReport.Missing).Guid);
                Assert.Equal(Jotunn.Main.ModGuid, Assert.Single(Plugin.LastReport.ClientOnly).Guid);
                // The first spawn shows the report window; after it is closed a second spawn does
                // not reopen it, but a connect error on the start screen does.
                Player.m_localPlayer.OnSpawned();
                Click(0);
                // The copied report lists the missing mod by name and version.
                Assert.Contains("ServerMod 2.0.0", GUIUtility.systemCopyBuffer);
                Click(1);
                Assert.Null(Window);
                Player.m_localPlayer.OnSpawned();
                Assert.Null(Window);
                fejd.ShowConnectError();
                Assert.NotNull(Window);
                Click(1);
            }
            finally
            {
                Plugin.IgnoreClientOnly.Value = "";
                UnityEngine.Object.DestroyImmediate(fejd.gameObject);
                GameHost.Reconnect(true);
            }
        }

        [Fact]
        public void ModcheckCommandShowsTheReportOrSaysThereIsNone()
        {
            GameHost.RunCommand("modcheck");
            // Before any package has arrived, the command only writes its no-list message to the
            // console.
            Assert.StartsWith("Keine Serverliste empfangen", global::Console.instance.m_output.Last());
            ZPackage pkg = ServerPackage();
            try
            {
                JoinAndReceive(pkg);
                GameHost.RunCommand("modcheck");
                // The package comes from this same process, so the mod lists match exactly.
                Assert.Equal("Your mods match the server", Window.GetComponentsInChildren<Text>()[0].text);
                Click(1);
            }
            finally { GameHost.Reconnect(true); }
        }

        [Fact]
        public void ReportNamesTheCountsAndAGcModInAnotherVersionOnTheServer()
        {
            // The server runs the same mods as this client, GC_Kern in an older version.
            List<ModInfo> mods = Plugin.LocalMods();
            // A hand-built package in the same layout: the mods, then stage 1, the flag set to
            // true and zero modules.
            var pkg = new ZPackage();
            pkg.Write(mods.Count);
            foreach (ModInfo mod in mods)
            {
                pkg.Write(mod.Guid); pkg.Write(mod.Name); pkg.Write(mod.Guid == GcKern.Guid ? "1.2.0" : mod.Version); pkg.Write(mod.Package);
            }
            pkg.Write(1); pkg.Write(true); pkg.Write(0);
            try
            {
                JoinAndReceive(pkg);
                GameHost.RunCommand("modcheck");
                Text[] texts = Window.GetComponentsInChildren<Text>();
                Assert.Equal("Your mods do not match the server", texts[0].text);
                Assert.Contains("<b>Missing on your side: 0</b>", texts[1].text);
                Assert.Contains("<b>Other version: 1</b>", texts[1].text);
                // Only GC_Kern's version differs, so it is the one entry under other versions.
                Assert.Contains("  • GC_Kern: server 1.2.0, yours 1.3.0", texts[1].text);
                Assert.Contains("<b>Only on your side: 0</b>", texts[1].text);
                Click(1);
            }
            finally { GameHost.Reconnect(true); }
        }

        [Fact]
        public void WithTheCheckOffOrAnOldServerNoReportIsMade()
        {
            // With the check off, the server still sends its GC mods, but the client makes no
            // report and the command keeps saying no list was received.
            Plugin.Enabled.Value = false;
            ZPackage pkg;
            try { pkg = ServerPackage(); }
            finally { Plugin.Enabled.Value = true; }
            var old = new ZPackage();
            // A mod count of zero with nothing after it stands for an older server; the client
            // then assumes stage 5.
            old.Write(0);
            try
            {
                // The check is off on the server: only the GC mods are sent, the client makes no report.
                JoinAndReceive(pkg);
                Assert.Contains(GcKern.Guid, GcKern.Server.Guids);
                Assert.DoesNotContain("sollavex.deeptip", GcKern.Server.Guids);
                GameHost.RunCommand("modcheck");
                Assert.StartsWith("Keine Serverliste empfangen", global::Console.instance.m_output.Last());
                // A package of an older server ends after the mods: stage 5.
                GameHost.ConnectPeer().m_rpc.Invoke(Rpc, old);
                GameHost.DeliverMessages();
                Assert.Equal(5, GcKern.ServerStufe);
            }
            finally { GameHost.Reconnect(true); }
        }

        static Character Spawn(string prefab) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)).GetComponent<Character>();

        static HitData Hit(float damage, Character attacker)
        {
            // Pure slash damage with a set attacker, so the scaling can tell whether the hit comes
            // from or goes to a foe.
            var hit = new HitData { m_damage = { m_slash = damage } };
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void DefeatedBossesMakeFoesTougherAndStronger()
        {
            float percent = BossScaling.PercentPerBoss.Value;
            bool automatic = BossScaling.Automatic.Value;
            // Automatic off and 10 % per boss make the result depend on exactly one defeated boss.
            BossScaling.Automatic.Value = false;
            BossScaling.PercentPerBoss.Value = 10f;
            Character foe = Spawn("Greydwarf"), pet = Spawn("Greydwarf");
            pet.SetTamed(true);
            try
            {
                Engine.Tick(20f);
                Engine.Tick(20f);
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                Engine.Tick(3f);
                // One boss key gives one 10 % step.
                Assert.Equal("Foes grow stronger by 10 %, now 10 % in total.", GameHost.LastMessage);
                foe.Damage(Hit(11f, Player.m_localPlayer));
                // Both asserts agree with a start health of 40: the player's 11 damage divided by
                // 1.1 gives 10, leaving 30, and the foe's 10 damage to the tamed pet times 1.1
                // gives 11, leaving 29.
                Assert.Equal(30f, foe.GetHealth(), 3);
                pet.Damage(Hit(10f, foe));
                Assert.Equal(29f, pet.GetHealth(), 3);
            }
            finally
            {
                // Removing the key and ticking again lets the scaling drop back before the
                // settings are restored.
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                Engine.Tick(3f);
                BossScaling.Automatic.Value = automatic;
                BossScaling.PercentPerBoss.Value = percent;
                UnityEngine.Object.Destroy(foe.gameObject);
                UnityEngine.Object.Destroy(pet.gameObject);
            }
        }

        // The local player's grave with five resin, its object owned by another session.
        static TombStone Grave()
        {
            TombStone grave = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone")).GetComponent<TombStone>();
            grave.Setup(GameHost.PlayerName, Game.instance.GetPlayerProfile().GetPlayerID());
            ItemDrop.ItemData resin = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData.Clone();
            resin.m_stack = 5;
            grave.m_container.GetInventory().AddItem(resin);
            // An owner id other than this session's makes the grave's object owned elsewhere,
            // which is the case the grant handling covers.
            grave.m_nview.GetZDO().SetOwner(4242L);
            return grave;
        }

        [Fact]
        public void OwnGraveOwnedElsewhereIsTakenAllAfterTheGrant()
        {
            Player player = Player.m_localPlayer;
            // items is the live inventory list, so the RemoveAll in finally takes the picked-up
            // resin out of the player again.
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems(), before = items.ToList();
            int resin = player.GetInventory().CountItems("$item_resin");
            TombStone grave = Grave();
            try
            {
                Assert.True(grave.Interact(player, false, false));
                // Right after Interact nothing has moved yet; the items are taken only once the
                // grant arrives in later frames.
                Assert.Equal(5, grave.m_container.GetInventory().CountItems("$item_resin"));
                World.Frames();
                Assert.Contains("nach sicherer Übergabe eingesammelt", World.Log);
                Assert.Equal(0, grave.m_container.GetInventory().NrOfItems());
                Assert.Equal(resin + 5, player.GetInventory().CountItems("$item_resin"));
                // The grave is emptied into the inventory without opening its container window.
                Assert.NotSame(grave.m_container, GameHost.OpenedContainer);
            }
            finally
            {
                items.RemoveAll(i => !before.Contains(i));
                UnityEngine.Object.Destroy(grave.gameObject);
            }
        }

        [Fact]
        public void RefusedOrUnansweredGraveRequestTakesNothing()
        {
            TombStone refused = Grave(), lost = Grave();
            try
            {
                // Marking the grave as in use makes the owner refuse the request, and the player
                // gets the in-use message.
                refused.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
                Assert.True(refused.Interact(Player.m_localPlayer, false, false));
                Assert.Equal("Someone else is using this", GameHost.LastMessage);
                // Without its RequestOpen handler the grave never answers; after two tries and the
                // waiting time the log reports that the handover did not arrive.
                lost.m_nview.Unregister("RequestOpen");
                Assert.True(lost.Interact(Player.m_localPlayer, false, false));
                Engine.Tick(2f);
                Assert.True(lost.Interact(Player.m_localPlayer, false, false));
                Engine.Tick(2f);
                World.Frames();
                Assert.Contains("Übergabe kam nicht an", World.Log);
                Assert.Equal(5, refused.m_container.GetInventory().CountItems("$item_resin"));
                Assert.Equal(5, lost.m_container.GetInventory().CountItems("$item_resin"));
            }
            finally
            {
                UnityEngine.Object.Destroy(refused.gameObject);
                UnityEngine.Object.Destroy(lost.gameObject);
            }
        }

        [Fact]
        public void LanguageSwitchKeepsTheWordsOfMods()
        {
            Localization loc = Localization.instance;
            loc.AddWord("gc_test_modword", "Mod word");
            var label = new GameObject("label").AddComponent<Text>();
            label.text = "$gc_test_modword";
            // A Localize component is alive during the switch, so refreshing the shown texts takes
            // part in it.
            label.gameObject.AddComponent<Localize>();
            try
            {
                loc.SetLanguage("German");
                // A word added by a mod survives the language switch, while the game's own words
                // switch to German.
                Assert.Equal("Mod word", loc.Localize("$gc_test_modword"));
                Assert.Equal("Einstellungen", loc.Localize("$menu_settings"));
            }
            finally
            {
                loc.SetLanguage("English");
                UnityEngine.Object.Destroy(label.gameObject);
            }
        }

        [Fact]
        public void RagdollTakesTheScaleFromItsZdo()
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Greydwarf_ragdoll".GetStableHashCode());
            // The scale stored in the ZDO is applied when the object is created from it.
            zdo.Set(GcKeys.RagdollScaleHash, 1.5f);
            GameObject ragdoll = ZNetScene.instance.CreateObject(zdo);
            try { Assert.Equal(Vector3.one * 1.5f, ragdoll.transform.localScale); }
            finally { UnityEngine.Object.Destroy(ragdoll); }
        }
    }
}
