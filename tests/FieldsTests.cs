/*
 * Drives the field marker and grid planting through simulated input in a running test world, then
 * checks the result through messages, field views, ZDOs and placed objects. Each test builds its
 * state with the helpers. Hold equips the cultivator and picks a piece, Stand and Aim place the
 * player and camera so the view ray meets the ground at a chosen x/z, and Press and Click feed
 * keys through frames. Cleanup in finally then clears drafts, fields and plants so the next test
 * starts empty. Server rules and client settings changed by a test are static, so finally sets
 * them back as well.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GC.Client.Fields;
using GC.Shared;
using UnityEngine;
using Xunit;
using Marker = GC.Client.Fields.Plugin;
using Rules = GC.Server.Fields.Plugin;

namespace GC.Tests
{
    // Fields are drawn on a flat ground at height 31 (above the water at 30), seen through the game camera.
    public class FieldsTests
    {
        /// <summary>
        /// Every Stand, Aim and expected position uses this height, so clicked points land on the
        /// ground plane placed below.
        /// </summary>
        const float H = 31f;
        /// <summary>
        /// Static because xUnit makes a new instance for each test; the constructor creates ground
        /// and camera only on the first run.
        /// </summary>
        static Heightmap ground;
        static GameCamera cam;

        public FieldsTests()
        {
            // World.Start runs for every test instance, and the null check after it keeps the
            // ground and camera from being created twice.
            World.Start();
            if (ground != null) return;
            // With the heightmap at H, every point the camera ray hits has y = H, which is what
            // Near compares against.
            ground = new GameObject("Ground").AddComponent<Heightmap>();
            ground.transform.position = new Vector3(0f, H, 0f);
            cam = new GameObject("Camera").AddComponent<GameCamera>();
        }

        static Player P => Player.m_localPlayer;
        /// <summary>
        /// The cultivator's build piece table; Hold and Square select pieces from it by prefab
        /// name.
        /// </summary>
        static PieceTable Table => ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        static void Hold(string piece)
        {
            // The cultivator is only equipped while the right hand is empty, so repeated Hold
            // calls just switch the selected piece; Cleanup unequips it so each test equips
            // afresh.
            if (P.GetRightItem() == null)
            {
                ItemDrop.ItemData cultivator = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.Clone();
                P.GetInventory().AddItem(cultivator);
                // Last picks the newest stack with the cultivator's name, which is the clone added
                // just above.
                P.EquipItem(P.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == cultivator.m_shared.m_name));
            }
            // First throws when no piece carries this name, so a wrong name fails at the call.
            Table.m_selected = Table.m_pieces.Select(p => p.GetComponent<Piece>()).First(p => p.name == piece);
            // Runs frames so the new selection is in place before the caller aims or clicks.
            World.Frames();
        }

        /// <summary>
        /// Puts the player 3 m south of the target at ground height, so the target lies ahead and
        /// within reach of the click.
        /// </summary>
        static void Stand(float x, float z) => P.transform.position = new Vector3(x, H, z - 3f);

        static void Aim(float x, float z)
        {
            // The camera sits 4 m above and 3 m behind the target, and pointing it at the target
            // makes the view ray hit exactly (x, H, z); Aim(0, 0) puts it at (0, 35, -3) looking
            // along (0, -4, 3).
            cam.transform.position = new Vector3(x, H + 4f, z - 3f);
            cam.transform.forward = new Vector3(x, H, z) - cam.transform.position;
        }

        static void Press(KeyCode key)
        {
            // The key stays down through the frames so the game sees it held, and it is released
            // afterwards so the next Press counts as a new press.
            Input.Press(key);
            World.Frames();
            Input.Release(key);
        }

        static void Click(float x, float z)
        {
            Stand(x, z);
            Aim(x, z);
            Press(KeyCode.Mouse0);
        }

        // Marks a square field through the marker's clicks; returns its view.
        static FieldView Square(float x, float z, float size)
        {
            Hold(Marker.MarkerName);
            // The fifth click repeats the first corner, which closes the field, so Square leaves
            // no draft behind.
            Click(x, z); Click(x + size, z); Click(x + size, z + size); Click(x, z + size); Click(x, z);
            // The last entry of FieldView.All is taken to be the field just closed.
            return FieldView.All.Last();
        }

        /// <summary>
        /// The tolerance is 1 cm, and the failure message shows both vectors.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);

        // The plants placed, without the build ghost's copy.
        static Plant[] Planted() => Object.FindObjectsOfType<Plant>().Where(p => p.gameObject != P.m_placementGhost).ToArray();

        static void Cleanup()
        {
            // Releases E, which the hold-to-plant test leaves pressed, so it is up for the tests
            // that follow.
            Input.Release(KeyCode.E);
            P.UnequipItem(P.GetRightItem());
            Marker.Draft.Clear();
            // Iterates over a copy of FieldView.All because views are destroyed inside the loop.
            foreach (FieldView view in FieldView.All.ToList()) ZNetScene.instance.Destroy(view.gameObject);
            foreach (Plant plant in Object.FindObjectsOfType<Plant>()) ZNetScene.instance.Destroy(plant.gameObject);
            World.Frames();
        }

        [Fact]
        public void FieldRulesAreBoundSyncedAndPublished()
        {
            // The plugin must be loaded under its GUID with no failed patches.
            Assert.IsType<GC.Mods.Felder.Plugin>(Chainloader.PluginInfos["sollavex.gc.felder"].Instance);
            Assert.Empty(GC.Mods.Felder.GcMod.FailedPatches);
            string cfg = File.ReadAllText(World.Config("sollavex.gc.felder.cfg"));
            // The written config file must carry both section headers and the default edge limit
            // of 50.
            Assert.Contains("[11 - Fields]", cfg);
            Assert.Contains("MaxEdgeLength = 50", cfg);
            Assert.Contains("[12 - Fields]", cfg);
            try
            {
                // Each server entry is read back through GcFields.Get under its synced key:
                // AdminOnly arrives as 3, and maxPoints 32 and interval 0.5 are the untouched
                // defaults.
                Rules.RemoveBy.Value = GC.Server.Fields.Removers.AdminOnly;
                Rules.Reach.Value = 20f;
                Rules.SpacingMushroom.Value = 0.8f;
                Assert.Equal(3, GcFields.Get("removeBy", 0));
                Assert.Equal(20f, GcFields.Get("reach", 0f));
                Assert.Equal(0.8f, GcFields.Get("spacingMushroom", 0f));
                Assert.Equal(32, GcFields.Get("maxPoints", 0));
                Assert.Equal(0.5f, GcFields.Get("interval", 0f));
            }
            finally
            {
                // Defaults are restored so later tests see Everyone, reach 10 and mushroom spacing
                // 0.5.
                Rules.RemoveBy.Value = GC.Server.Fields.Removers.Everyone;
                Rules.Reach.Value = 10f;
                Rules.SpacingMushroom.Value = 0.5f;
            }
        }

        [Fact]
        public void ClicksWithTheMarkerCloseAFieldObject()
        {
            try
            {
                // The corners are (-10,10), (-4,10), (-4,16) and (-10,16), a 6 × 6 m square, hence
                // 36 m² and Points[2] at (-4, H, 16).
                FieldView view = Square(-10f, 10f, 6f);
                Assert.Equal("Field created (36 m²).", GameHost.LastMessage);
                Assert.Empty(Marker.Draft);
                // The field is a networked object with the GC_Field prefab hash, the local player
                // as creator and -1 stored as its guild.
                ZDO zdo = view.View.GetZDO();
                Assert.Equal("GC_Field".GetStableHashCode(), zdo.GetPrefab());
                Assert.Equal(P.GetPlayerID(), zdo.GetLong("gc_field_creator"));
                Assert.Equal(-1, zdo.GetInt("gc_field_guild", 0));
                Assert.Equal(36f, view.Data.Area, 3);
                Near(new Vector3(-4f, H, 16f), view.Data.Points[2]);
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void CornersBreakingTheRulesAreRefused()
        {
            try
            {
                // This field covers x and z from 0 to 6.
                Square(0f, 0f, 6f);
                // (2, 2) lies inside the existing field, so it is refused as a first corner.
                Click(2f, 2f);
                Assert.Equal("This point lies inside another field.", GameHost.LastMessage);
                // (10, 2) lies outside and starts the draft; (4, 2) would draw the edge back into
                // the field and is refused as an overlap.
                Click(10f, 2f);
                Click(4f, 2f);
                Assert.Equal("Fields must not overlap.", GameHost.LastMessage);
                // With the limit at 5 m, the edge from (10,2) to (10,9) is 7 m long and is
                // refused; at 50 m the same click is taken.
                Rules.MaxEdge.Value = 5f;
                Click(10f, 9f);
                Assert.Equal("An edge can be at most 5 m long.", GameHost.LastMessage);
                Rules.MaxEdge.Value = 50f;
                Click(10f, 9f);
                // (10.1, 9.1) is about 0.14 m from (10, 9) and adds no corner, so the draft stays
                // (10,2), (10,9).
                Click(10.1f, 9.1f);
                Assert.Equal(2, Marker.Draft.Count);
                // The edge from (14,9) to (8,5) reaches x = 10 at z ≈ 6.33, which lies on the edge
                // from (10,2) to (10,9).
                Click(14f, 9f);
                Click(8f, 5f);
                Assert.Equal("The edges of a field must not cross.", GameHost.LastMessage);
                // The draft already holds three corners, so a fourth is refused at MaxPoints 3.
                Rules.MaxPoints.Value = 3;
                Click(14f, 4f);
                Assert.Equal("A field can have at most 3 corners.", GameHost.LastMessage);
                Marker.Draft.Clear();
                // All three clicks lie on z = -3, and the third is 0.2 m from the first; the
                // expected answer is that a field needs three corners.
                Click(8f, -3f); Click(12f, -3f); Click(8.2f, -3f);
                Assert.Equal("A field needs at least three corners.", GameHost.LastMessage);
                Rules.MaxPoints.Value = 32;
                Marker.Draft.Clear();
                // The square from -1 to 7 encloses the field from 0 to 6 with no corner inside it
                // and no crossing edge, and it is still refused, so only one field remains.
                Click(-1f, -1f); Click(7f, -1f); Click(7f, 7f); Click(-1f, 7f); Click(-1f, -1f);
                Assert.Equal("Fields must not overlap.", GameHost.LastMessage);
                Assert.Single(FieldView.All);
            }
            finally
            {
                // Both limits go back to their defaults even when an assertion fails.
                Rules.MaxEdge.Value = 50f;
                Rules.MaxPoints.Value = 32;
                Cleanup();
            }
        }

        [Fact]
        public void DraftLineFollowsTheCornersToTheGhost()
        {
            try
            {
                Hold(Marker.MarkerName);
                // Two corners are set and the camera then aims at a third point without clicking.
                Click(20f, 20f); Click(24f, 20f);
                Aim(24f, 23f);
                World.Frames(2);
                LineRenderer line = GameObject.Find("GC_FieldDraft").GetComponent<LineRenderer>();
                Assert.True(line.enabled);
                // The line runs through both corners and then the ghost point, which sits 0.15 m
                // above the ground.
                Assert.Equal(3, line.positionCount);
                Near(new Vector3(24f, H + 0.15f, 23f), line.GetPosition(2));
                Assert.Same(Materials.Draft, line.material);
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void RightClickUndoesACornerThenRemovesTheAimedField()
        {
            try
            {
                // The field covers x -20 to -15 and z -10 to -5, so the clicks at (-10,-10) and
                // (-8,-10) lie outside it and start a two-corner draft.
                FieldView view = Square(-20f, -10f, 5f);
                Click(-10f, -10f); Click(-8f, -10f);
                // The first right click drops the last corner and the second drops the remaining
                // one.
                Press(KeyCode.Mouse1);
                Assert.Single(Marker.Draft);
                Press(KeyCode.Mouse1);
                Assert.Empty(Marker.Draft);
                // With the draft empty, a right click aimed into the field asks for confirmation,
                // and the test runs the yes callback itself.
                Stand(-18f, -8f); Aim(-18f, -8f);
                Press(KeyCode.Mouse1);
                var popup = Assert.IsType<YesNoPopup>(UnifiedPopup.instance.m_popups.Peek());
                popup.m_yesCallback();
                World.Frames();
                Assert.False(UnifiedPopup.IsVisible());
                Assert.DoesNotContain(view, FieldView.All);
                Assert.Equal("Field removed.", GameHost.LastMessage);
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void RemovingAFieldNeedsTheRightRemoveByNames()
        {
            try
            {
                FieldView view = Square(-20f, 20f, 5f);
                Stand(-18f, 22f); Aim(-18f, 22f);
                // Reconnecting and listing this mod's GUID in the server info set up the session
                // in which the remove rules below are checked.
                GameHost.Reconnect(false);
                GcKern.Server = new GcServerInfo { Guids = { "sollavex.gc.felder" } };
                Rules.RemoveBy.Value = GC.Server.Fields.Removers.CreatorOrAdmin;
                // Player ID 77 is not the field's creator.
                P.SetPlayerID(77L, "Other");
                Press(KeyCode.Mouse1);
                Assert.Equal("Only the field's creator or an admin may remove it.", GameHost.LastMessage);
                // Under AdminOnly the same player is refused with its own message and no
                // confirmation opens.
                Rules.RemoveBy.Value = GC.Server.Fields.Removers.AdminOnly;
                Press(KeyCode.Mouse1);
                Assert.Equal("Only an admin may remove this field.", GameHost.LastMessage);
                Assert.False(UnifiedPopup.IsVisible());
                // With the creator's ID back and this rule in force, the confirmation opens.
                Rules.RemoveBy.Value = GC.Server.Fields.Removers.CreatorGuildLeadersOrAdmin;
                P.SetPlayerID(GameHost.LocalPlayerID, GameHost.PlayerName);
                Press(KeyCode.Mouse1);
                Assert.True(UnifiedPopup.IsVisible());
                // Pop closes the confirmation without answering yes, so the field stays.
                UnifiedPopup.Pop();
                Assert.Contains(view, FieldView.All);
            }
            finally
            {
                Rules.RemoveBy.Value = GC.Server.Fields.Removers.Everyone;
                P.SetPlayerID(GameHost.LocalPlayerID, GameHost.PlayerName);
                GcKern.Server = null;
                GameHost.Reconnect(true);
                Cleanup();
            }
        }

        [Fact]
        public void EscapeCancelsTheDraftAndKeepsThePauseMenuShut()
        {
            try
            {
                Hold(Marker.MarkerName);
                Click(20f, -20f); Click(24f, -20f);
                // Escape with an open draft discards it and does not open the pause menu.
                Press(KeyCode.Escape);
                Assert.Empty(Marker.Draft);
                Assert.Equal("Field marking discarded.", GameHost.LastMessage);
                Assert.False(Menu.IsVisible());
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void FieldsShowWhileTheCultivatorIsHeldInTheSetLook()
        {
            EnvMan env = null;
            try
            {
                FieldView view = Square(10f, -10f, 4f);
                World.Frames();
                LineRenderer outline = view.GetComponentInChildren<LineRenderer>();
                MeshRenderer fill = view.GetComponentInChildren<MeshRenderer>();
                Assert.True(outline.enabled && fill.enabled);
                // A 4 × 4 m square fills with two triangles, which is six indices.
                Assert.Equal(6, fill.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
                // The outline's default alpha is 0.55.
                Assert.Equal(0.55f, outline.material.color.a, 3);
                Marker.Tint.Value = FieldColor.Blue;
                Marker.FillOpacity.Value = 50;
                // A blue tint at 50 % opacity gives the fill (0.25, 0.45, 1, 0.5), read from the
                // shared material.
                Assert.Equal(new Color(0.25f, 0.45f, 1f, 0.5f), fill.sharedMaterial.color);
                env = new GameObject("Env").AddComponent<EnvMan>();
                // With the day fraction at 0.9, the fill alpha drops from 0.5 to 0.2.
                env.m_dayFraction = 0.9f;
                World.Frames();
                Assert.Equal(0.2f, fill.sharedMaterial.color.a, 3);
                // Turning the option off hides outline and fill; after it is turned on again, the
                // outline shows within two frames.
                Marker.Enabled.Value = false;
                World.Frames();
                Assert.False(outline.enabled || fill.enabled);
                Marker.Enabled.Value = true;
                World.Frames(2);
                Assert.True(outline.enabled);
                // Once the cultivator is unequipped, the outline hides.
                P.UnequipItem(P.GetRightItem());
                World.Frames();
                Assert.False(outline.enabled);
            }
            finally
            {
                // The environment object is destroyed and the look settings go back to on, yellow
                // and 10 %.
                if (env != null) Object.DestroyImmediate(env.gameObject);
                Marker.Enabled.Value = true;
                Marker.Tint.Value = FieldColor.Yellow;
                Marker.FillOpacity.Value = 10;
                Cleanup();
            }
        }

        [Fact]
        public void GhostOfAPlantGoesToTheNextFreeCultivatedGridPoint()
        {
            try
            {
                // The field covers x and z from -20 to -14, and the cultivated patch lies at (-15,
                // -19.5) near its south edge.
                Square(-20f, -20f, 6f);
                Object.Instantiate(ZNetScene.instance.GetPrefab("cultivate_v2"), new Vector3(-15f, H, -19.5f), Quaternion.identity);
                Hold("sapling_carrot");
                // The aim is at (-18, -18), yet the ghost is expected on a grid point.
                Stand(-17f, -17f); Aim(-18f, -18f);
                World.Frames();
                // Grid points step 0.62 m along x from the west edge on a row 0.1 m inside the
                // south edge; -20 + 5 × 0.62 = -16.9 is the expected first free cultivated point.
                Vector3 first = new Vector3(-20f + 5 * 0.62f, H, -19.9f);
                Near(first, P.m_placementGhost.transform.position);
                // With placement cost off, the press places the plant without seeds.
                P.m_noPlacementCost = true;
                Press(KeyCode.Mouse0);
                Assert.Equal(first.x, Planted().Single().transform.position.x, 2);
                World.Frames();
                // That point is now taken, so the ghost moves one step east to -16.28.
                Assert.Equal(first.x + 0.62f, P.m_placementGhost.transform.position.x, 2);
            }
            finally
            {
                P.m_noPlacementCost = false;
                Cleanup();
            }
        }

        [Fact]
        public void GridPointsUnderARoofBlockedOrInWaterAreSkipped()
        {
            var things = new System.Collections.Generic.List<GameObject>();
            try
            {
                Square(-20f, -20f, 6f);
                Object.Instantiate(ZNetScene.instance.GetPrefab("cultivate_v2"), new Vector3(-15f, H, -19.5f), Quaternion.identity);
                // A roof box 3 m above the first grid point (-16.9) and a small rock on the second
                // (-16.28) block both, so the ghost goes to -16.9 + 2 × 0.62 = -15.66.
                things.Add(new GameObject("Roof"));
                things[0].AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
                things[0].transform.position = new Vector3(-16.9f, H + 3f, -19.9f);
                things.Add(new GameObject("Rock"));
                things[1].AddComponent<SphereCollider>().radius = 0.05f;
                things[1].transform.position = new Vector3(-16.28f, H, -19.9f);
                Hold("sapling_carrot");
                Stand(-17f, -17f); Aim(-18f, -18f);
                World.Frames();
                Near(new Vector3(-15.66f, H, -19.9f), P.m_placementGhost.transform.position);
                // The water level is raised to 32, 1 m above the ground, and 0.3 s later placement
                // reports MoreSpace.
                ZoneSystem.instance.m_waterLevel = H + 1f;
                Engine.Tick(0.3f);
                Assert.Equal(Player.PlacementStatus.MoreSpace, P.m_placementStatus);
            }
            finally
            {
                // The water goes back to 30, and roof and rock are destroyed.
                ZoneSystem.instance.m_waterLevel = 30f;
                things.ForEach(Object.DestroyImmediate);
                Cleanup();
            }
        }

        [Fact]
        public void GridPlantingStaysOffWithPlantEasilyAndOutsideFields()
        {
            try
            {
                // The field covers x 20 to 26 and z 0 to 6; the aim at (22, 10) lies 4 m outside
                // it.
                Square(20f, 0f, 6f);
                Object.Instantiate(ZNetScene.instance.GetPrefab("cultivate_v2"), new Vector3(23f, H, 3f), Quaternion.identity);
                Hold("sapling_carrot");
                Stand(22f, 10f); Aim(22f, 10f);
                World.Frames();
                Near(new Vector3(22f, H, 10f), P.m_placementGhost.transform.position);
                // Outside a field the ghost stays at the aim and the usual cultivated-ground
                // status applies.
                Assert.Equal(Player.PlacementStatus.NeedCultivated, P.m_placementStatus);
                // A plugin entry under that GUID turns grid planting off, so even inside the field
                // at (22, 2) the ghost stays at the aim and a log line is expected.
                Chainloader.PluginInfos["advize.PlantEasily"] = new PluginInfo();
                Stand(22f, 2f); Aim(22f, 2f);
                World.Frames();
                Near(new Vector3(22f, H, 2f), P.m_placementGhost.transform.position);
                Assert.Contains("PlantEasily ist installiert", World.Log);
            }
            finally
            {
                // The fake plugin entry is removed so later tests plant on the grid again.
                Chainloader.PluginInfos.Remove("advize.PlantEasily");
                Cleanup();
            }
        }

        [Fact]
        public void HoldingUsePlantsEveryIntervalUntilTheSeedsRunOut()
        {
            try
            {
                Square(20f, -30f, 6f);
                Hold("sapling_carrot");
                Stand(23f, -27f); Aim(23f, -27f);
                // E stays down across all the steps below; Cleanup releases it.
                Input.Press(KeyCode.E);
                World.Frames(2);
                // With no cultivated ground yet there is no grid point to plant on.
                Assert.Equal("No free spot to plant here.", GameHost.LastMessage);
                // Cultivates the field centre and gives the player two seeds.
                Object.Instantiate(ZNetScene.instance.GetPrefab("cultivate_v2"), new Vector3(23f, H, -27f), Quaternion.identity);
                ItemDrop.ItemData seeds = ObjectDB.instance.GetItemPrefab("CarrotSeeds").GetComponent<ItemDrop>().m_itemData.Clone();
                seeds.m_stack = 2;
                P.GetInventory().AddItem(seeds);
                // With the 0.5 s interval, one plant stands after 0.3 s and the second by 0.9 s; a
                // further second finds the seeds gone, so the count stays 2.
                Engine.Run(0.3f);
                Assert.Single(Planted());
                Engine.Run(0.6f);
                Assert.Equal(2, Planted().Length);
                Engine.Run(1f);
                Assert.Equal("You lack the requirements to plant this.", GameHost.LastMessage);
                Assert.Equal(2, Planted().Length);
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void HintsComeWhenTheMarkerOrAPlantIsChosenAtMostEveryMinute()
        {
            try
            {
                Square(-30f, 0f, 4f);
                Hold("sapling_carrot");
                // 121 s pass so any earlier hint is more than a minute old.
                Engine.Tick(121f);
                Hold(Marker.MarkerName);
                Assert.Equal("Click to set corners, click the first corner again to close the field. Right click undoes a corner or removes a field, Escape discards.", GameHost.LastMessage);
                // Switching pieces again within the minute adds no message.
                int count = GameHost.Messages.Count;
                Hold("sapling_carrot");
                Hold(Marker.MarkerName);
                Assert.Equal(count, GameHost.Messages.Count);
                // After another 61 s, Stand(-28, 2) puts the player at z -1, 1 m south of the
                // field covering x -30 to -26 and z 0 to 4, so the plant hint shows.
                Engine.Tick(61f);
                Stand(-28f, 2f);
                Hold("sapling_carrot");
                Assert.Equal("Near a field, plants snap to its rows. Hold Use to plant one spot after another.", GameHost.LastMessage);
            }
            finally { Cleanup(); }
        }
    }
}
