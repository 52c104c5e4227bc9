/*
 * Runs two game-level checks on the one-metre ladder piece after World.Start has brought up the
 * world. The first covers what the hammer table offers, the piece's components, cost and station,
 * and how the plugin's settings change its cost and availability. The second interacts with a
 * stack of two ladders: up to the top, back down in front of the stack, and refused inside a ward
 * whose creator is another id. Both tests change shared state (settings, the player's build table
 * and position, scene objects) and put it back in finally blocks.
 */
using System.Linq;
using GC.Server.Ladder;
using UnityEngine;
using Xunit;

namespace GC.Tests
{
    public class LeiterTests
    {
        public LeiterTests() { World.Start(); }

        /// <summary>
        /// Reads the build-piece table from the Hammer prefab's shared item data, so both tests
        /// look at the one table the prefab carries.
        /// </summary>
        static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        [Fact]
        public void LadderPieceIsOnTheHammerAndFollowsItsSettings()
        {
            GameObject ladder = Hammer.m_pieces.Single(p => p.name == "GC_Ladder_1m");
            Piece piece = ladder.GetComponent<Piece>();
            Assert.NotNull(ladder.GetComponent<LadderClimb>());
            Assert.NotNull(ladder.GetComponent<BoxCollider>());
            Assert.NotNull(ladder.transform.Find("rail_R"));
            Assert.NotNull(ladder.transform.Find("rung_2"));
            Assert.NotNull(piece.m_icon);
            Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
            // Single also asserts that the piece has exactly one resource; name and amount are
            // compared together as a tuple.
            Assert.Equal(("Wood", 2), (piece.m_resources.Single().m_resItem.name, piece.m_resources.Single().m_amount));
            Assert.NotNull(ZNetScene.instance.GetPrefab("GC_Ladder"));
            // The full GC_Ladder prefab is registered with the scene, but only the 1m variant is
            // offered on the hammer.
            Assert.DoesNotContain(Hammer.m_pieces, p => p.name == "GC_Ladder");
            // The piece is built far from the spot the climbing test uses and destroyed at once.
            GameObject built = World.Build("GC_Ladder_1m", new Vector3(300f, 0f, 300f));
            Assert.NotNull(built.GetComponent<LadderClimb>());
            Object.Destroy(built);

            // The local player gets the hammer table only for the settings part of the test, and
            // the finally block clears it again.
            Player.m_localPlayer.m_buildPieces = Hammer;
            try
            {
                Plugin.WoodCost.Value = 7;
                // The 1m piece costs 2 wood at a WoodCost of 4, and 4 wood at a WoodCost of 7,
                // while the full GC_Ladder piece takes the whole 7.
                Assert.Equal(4, piece.m_resources[0].m_amount);
                Assert.Equal(7, ZNetScene.instance.GetPrefab("GC_Ladder").GetComponent<Piece>().m_resources[0].m_amount);
                Plugin.Enabled.Value = false;
                Assert.False(piece.m_enabled);
                Assert.DoesNotContain(piece, Hammer.m_availablePieces);
            }
            finally
            {
                // These are the values the first half of the test ran with, so later tests see the
                // same cost and availability.
                Plugin.WoodCost.Value = 4;
                Plugin.Enabled.Value = true;
                Player.m_localPlayer.m_buildPieces = null;
            }
        }

        [Fact]
        public void ClimbingTakesThePlayerToTheEndsOfTheStack()
        {
            Player me = Player.m_localPlayer;
            Vector3 home = me.transform.position;
            var at = new Vector3(100f, 0f, 100f);
            var floor = new GameObject("gc_test_floor");
            floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            // The floor box is 1 high with its centre at y = -0.5, so its top surface lies at y =
            // 0, the base height of the ladder stack.
            floor.transform.position = at + Vector3.down * 0.5f;
            GameObject prefab = ZNetScene.instance.GetPrefab("GC_Ladder_1m");
            // Two 1m pieces, one directly above the other, form the stack being climbed.
            GameObject low = Object.Instantiate(prefab, at, Quaternion.identity), high = Object.Instantiate(prefab, at + Vector3.up, Quaternion.identity);
            GameObject ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), at, Quaternion.identity);
            try
            {
                // The player stands one metre behind the base of the lower piece.
                me.transform.position = at + Vector3.back;
                Assert.Contains("Climb up", low.GetComponent<LadderClimb>().GetHoverText());
                me.Interact(low, false, false);
                // Using the lower piece takes the player to the top end of the two-piece stack,
                // 2.2 above its base.
                Assert.Equal(at + Vector3.up * 2.2f, me.transform.position);
                // The air altitude is compared to three decimals and must equal the arrival
                // height.
                Assert.Equal(2.2f, me.m_maxAirAltitude, 3);
                // With the player now at the top, the upper piece no longer offers climbing up.
                Assert.DoesNotContain("Climb up", high.GetComponent<LadderClimb>().GetHoverText());

                // The alternate use (third argument true) takes the player down.
                me.Interact(high, false, true);
                // The player lands 0.05 above the floor top, ExitDistance along z from the stack.
                Assert.Equal(at + new Vector3(0f, 0.05f, Plugin.ExitDistance.Value), me.transform.position);

                // Creator id 999 makes the ward belong to someone other than the local player.
                ward.GetComponent<Piece>().SetCreator(999L);
                ward.GetComponent<PrivateArea>().SetEnabled(true);
                me.Interact(low, false, false);
                Assert.Equal("$msg_privatezone", GameHost.LastMessage);
                // The height is unchanged from the descent, so the refused climb moved the player
                // nowhere.
                Assert.Equal(0.05f, me.transform.position.y, 3);
            }
            finally
            {
                // DestroyImmediate removes the objects before the next test runs, and the player
                // goes back to where the test found them.
                foreach (GameObject go in new[] { floor, low, high, ward }) Object.DestroyImmediate(go);
                me.transform.position = home;
            }
        }
    }
}
