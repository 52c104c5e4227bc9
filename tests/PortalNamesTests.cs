/*
 * Tests the portal name window. When a portal is interacted with, the window appears in Jotunn's
 * front GUI and lists names from two sources: the player's own list, kept in a text file, and a
 * per-world server list. Its buttons either rename the portal or fill the text input. The helpers
 * open and close the window, find buttons by source heading and label, and record which
 * portal-name RPCs reach a connected peer. The server tests check that the list is saved per
 * world, sent to clients, edited only by permitted peers and capped at 200 names.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using OwnNames = GC.Client.PortalNames.Plugin;
using ServerNames = GC.Server.PortalNames.Plugin;

namespace GC.Tests
{
    public class PortalNamesTests
    {
        public PortalNamesTests() { World.Start(); }

        /// <summary>
        /// A bare portal with no text yet; the tests read an unnamed portal's text as the empty
        /// string.
        /// </summary>
        static TeleportWorld Portal() => new GameObject("portal_wood", typeof(ZNetView), typeof(TeleportWorld)).GetComponent<TeleportWorld>();

        static void Open(TeleportWorld portal)
        {
            // Interact brings up the vanilla text input, and the following frame lets the window
            // build its rows.
            portal.Interact(Player.m_localPlayer, false, false);
            World.Frames();
        }

        static GameObject Window => GUIManager.CustomGUIFront.transform.Find("GC_PortalNames")?.gameObject;

        static string Label(Button b) => b.GetComponentInChildren<Text>().text;

        // A button of the window below a source's heading, by its label; remove: the "-" in that name's row.
        static Button Find(string source, string label, bool remove = false)
        {
            string at = null;
            // Each layout row either starts with a heading Text or holds buttons; at keeps the
            // last heading seen, so a label only matches under its own source.
            foreach (Transform row in Window.GetComponentInChildren<VerticalLayoutGroup>().transform)
            {
                Text head = row.GetChild(0).GetComponent<Text>();
                if (head != null) at = head.text;
                Button[] buttons = row.GetComponentsInChildren<Button>();
                // buttons[^1] relies on the remover being the last button in a name row.
                if (at == source && buttons.Any(b => Label(b) == label)) return remove ? buttons[^1] : buttons.First(b => Label(b) == label);
            }
            return null;
        }


        // The routed RPCs arriving at the other side.
        static List<string> Arrivals(ZNetPeer other)
        {
            // The list is filled later, each time a delivered message runs the handler, so callers
            // look at it only after DeliverMessages.
            var names = new List<string>();
            // Only the portal names' own calls; other mods talk over the same connection.
            other.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => { pkg.ReadLong(); pkg.ReadLong(); string name = pkg.ReadString(); if (name.StartsWith("GC_PortalNames")) names.Add(name); });
            return names;
        }

        static void Close()
        {
            // Hiding the text input and waiting one frame also takes the window down, as the
            // rename test shows after its click.
            TextInput.instance.Hide();
            World.Frames();
        }

        [Fact]
        public void PluginStartsFromTheChainloader()
        {
            // The combined plugin must be created by the Chainloader and own a Harmony patch on
            // Game.Start. Its single config file must hold both the client and the server section,
            // and the two sources must be registered in the order own, then server.
            Assert.IsType<GC.Mods.Portalnamen.Plugin>(Chainloader.PluginInfos["sollavex.gc.portalnamen"].Instance);
            Assert.Contains("sollavex.gc.portalnamen", Harmony.GetPatchInfo(AccessTools.Method(typeof(Game), nameof(Game.Start))).Owners);
            string cfg = File.ReadAllText(World.Config("sollavex.gc.portalnamen.cfg"));
            Assert.Contains("[10 - PortalNames]", cfg);
            Assert.Contains("[6 - Portal Names]", cfg);
            Assert.Equal(new[] { "own", "server" }, GcPortalNames.Sources.Select(s => s.Id));
        }

        [Fact]
        public void OwnListIsAFileTheWindowEdits()
        {
            string file = World.Config("sollavex.gc_client.portalnames.txt");
            Open(Portal());
            try
            {
                // The surrounding spaces must be trimmed, because the file has to contain a line
                // that is exactly Hafen.
                TextInput.instance.m_inputField.text = " Hafen ";
                Find("My names", "Add current name").onClick.Invoke();
                Assert.Contains("Hafen", File.ReadAllLines(file));
                // One frame lets the window rebuild, so the new name's row and its remover exist
                // before Find looks for them.
                World.Frames();
                Find("My names", "Hafen", remove: true).onClick.Invoke();
                Assert.DoesNotContain("Hafen", File.ReadAllLines(file));
            }
            finally { Close(); }
        }

        [Fact]
        public void NameWindowRenamesThePortalOrFillsTheInput()
        {
            // The name is added through the source itself and removed again in finally, leaving
            // the own-list file as it was.
            GcPortalNames.Sources.First(s => s.Id == "own").Add("Nord");
            TeleportWorld portal = Portal();
            try
            {
                Open(portal);
                Assert.True(Window.activeSelf);
                // With ClickRenames on, a click renames the portal and hides the input at once;
                // the window follows one frame later.
                Find("My names", "Nord").onClick.Invoke();
                Assert.Equal("Nord", portal.GetText());
                Assert.False(TextInput.IsVisible());
                World.Frames();
                Assert.False(Window.activeSelf);

                // With ClickRenames off, the click only copies the name into the input field and
                // the portal stays unnamed.
                OwnNames.ClickRenames.Value = false;
                TeleportWorld other = Portal();
                Open(other);
                Find("My names", "Nord").onClick.Invoke();
                Assert.Equal("Nord", TextInput.instance.m_inputField.text);
                Assert.Equal("", other.GetText());
                Close();

                // Switched off: no window.
                OwnNames.Enabled.Value = false;
                Open(other);
                Assert.False(Window.activeSelf);
            }
            finally
            {
                OwnNames.ClickRenames.Value = true;
                OwnNames.Enabled.Value = true;
                Close();
                GcPortalNames.Sources.First(s => s.Id == "own").Remove("Nord");
            }
        }

        [Fact]
        public void ServerListIsKeptPerWorldAndSentToEveryone()
        {
            // Swapping ZNet.World gives the server list its own file,
            // GC_Server/portalnames_<world>.txt; the previous world comes back in finally.
            global::World before = ZNet.World;
            ZNet.World = new global::World { m_name = "Insel" };
            Game.instance.Start(); // a session of this world: the RPCs are registered
            ZNetPeer client = GameHost.ConnectPeer("Gast");
            List<string> arrived = Arrivals(client);
            try
            {
                Open(Portal());
                TextInput.instance.m_inputField.text = "Markt";
                // As host, adding writes the world file at once and sends the list RPC to the
                // connected guest.
                Find("Server names", "Add current name").onClick.Invoke();
                Assert.Equal(new[] { "Markt" }, File.ReadAllLines(World.Config("GC_Server/portalnames_Insel.txt")));
                GameHost.DeliverMessages();
                Assert.Contains(ServerNames.RpcList, arrived);
                // After one frame the window shows the saved name under the server heading.
                World.Frames();
                Assert.NotNull(Find("Server names", "Markt"));
            }
            finally
            {
                GameHost.DisconnectPeer(client);
                ZNet.World = before;
                Close();
            }
        }

        [Fact]
        public void ClientGetsTheServerListAndEditsOnlyAsAllowed()
        {
            // Reconnect(false) makes this process a client, and the connected peer plays the
            // server.
            GameHost.Reconnect(false);
            Game.instance.Start();
            ZNetPeer server = GameHost.ConnectPeer();
            GcKern.Server = new GcServerInfo { Guids = { "sollavex.gc.portalnamen" } }; // as the server reports it
            List<string> arrived = Arrivals(server);
            try
            {
                Open(Portal());
                GameHost.DeliverMessages();
                // Opening the window makes the client send the list request exactly once, and no
                // other portal-name call.
                Assert.Equal(new[] { ServerNames.RpcRequest }, arrived);
                var list = new ZPackage();
                // A list package is a count followed by that many names.
                list.Write(1);
                list.Write("Turm");
                World.SendFrom(server, ServerNames.RpcList, list);
                World.Frames();
                Assert.NotNull(Find("Server names", "Turm"));
                // Not an admin: no editing while only admins may edit.
                Assert.Null(Find("Server names", "Add current name"));
                // Once EditBy is Everyone, the add button appears after a frame, and using it
                // sends the edit RPC to the server.
                ServerNames.EditBy.Value = GC.Server.PortalNames.Editors.Everyone;
                World.Frames();
                TextInput.instance.m_inputField.text = "Neu";
                Find("Server names", "Add current name").onClick.Invoke();
                GameHost.DeliverMessages();
                Assert.Equal(ServerNames.RpcEdit, arrived.Last());
            }
            finally
            {
                // Restores host mode and restarts the game session, so later tests run as the
                // server again.
                ServerNames.EditBy.Value = GC.Server.PortalNames.Editors.Admins;
                GameHost.DisconnectPeer(server);
                GcKern.Server = null;
                GameHost.Reconnect(true);
                Game.instance.Start();
                Close();
            }
        }

        [Fact]
        public void ServerChecksWhoEditsAndKeepsAtMost200Names()
        {
            global::World before = ZNet.World;
            ZNet.World = new global::World { m_name = "Rechte" };
            string file = World.Config("GC_Server/portalnames_Rechte.txt");
            Game.instance.Start();
            ZNetPeer client = GameHost.ConnectPeer("Gast");
            try
            {
                // The edit RPC carries an add flag and a name. Under the default Admins setting a
                // non-admin's edit is dropped, so no file is created.
                World.SendFrom(client, ServerNames.RpcEdit, true, "Fremd");
                Assert.False(File.Exists(file));
                // Putting the peer's host name on the admin list is enough for the same edit to be
                // written.
                ZNet.instance.m_adminList.Add(GameHost.LocalPeer(client).m_socket.GetHostName());
                World.SendFrom(client, ServerNames.RpcEdit, true, "Fremd");
                Assert.Equal(new[] { "Fremd" }, File.ReadAllLines(file));
                ZNet.instance.m_adminList.Clear();
                // With Everyone, any peer may edit; flag false removes the name and leaves an
                // empty file.
                ServerNames.EditBy.Value = GC.Server.PortalNames.Editors.Everyone;
                World.SendFrom(client, ServerNames.RpcEdit, false, "Fremd");
                Assert.Empty(File.ReadAllLines(file));

                ZNet.World = new global::World { m_name = "Voll" };
                string full = World.Config("GC_Server/portalnames_Voll.txt");
                // A list already holding 200 names refuses another add, so the file still has 200
                // lines.
                File.WriteAllLines(full, Enumerable.Range(0, 200).Select(i => "P" + i));
                World.SendFrom(client, ServerNames.RpcEdit, true, "Zuviel");
                Assert.Equal(200, File.ReadAllLines(full).Length);

                // A list that could not be read once is read again before an edit, not overwritten.
                ZNet.World = new global::World { m_name = "Gesperrt" };
                string locked = World.Config("GC_Server/portalnames_Gesperrt.txt");
                File.WriteAllLines(locked, new[] { "Alt" });
                // While this exclusive handle is open, the request cannot read the file; the edit
                // afterwards must still keep Alt and append Neu.
                using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    World.SendFrom(client, ServerNames.RpcRequest);
                World.SendFrom(client, ServerNames.RpcEdit, true, "Neu");
                Assert.Equal(new[] { "Alt", "Neu" }, File.ReadAllLines(locked));
            }
            finally
            {
                ServerNames.EditBy.Value = GC.Server.PortalNames.Editors.Admins;
                GameHost.DisconnectPeer(client);
                ZNet.World = before;
            }
        }
    }
}
