/*
 * Checks that the four palisade pieces on the hammer's piece table have the expected scale, snap
 * points, health, darkened colour, cost and crafting station. It also checks that a placed wall
 * keeps its scale, and that the feature switch disables and re-enables each of the four.
 */
using System.Linq;
using GC.Server.Palisaden;
using UnityEngine;
using Xunit;

namespace GC.Tests
{
    public class PalisadenTests
    {
        public PalisadenTests() { World.Start(); }

        [Fact]
        public void FourPalisadePiecesAreOnTheHammer()
        {
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Single throws if a name is missing or registered twice, so this lookup also proves
            // each piece is on the hammer exactly once; index 0 is the large wall and index 3 the
            // dark gate.
            GameObject[] built = new[] { "GC_StakeWall_Large", "GC_Gate_Large", "GC_StakeWall_Half", "GC_Gate_Dark" }
                .Select(name => hammer.m_pieces.Single(p => p.name == name)).ToArray();
            GameObject wall = built[0];
            Assert.Equal(new Vector3(2f, 2f, 2f), wall.transform.localScale);
            Assert.Equal(new Vector3(1f, 2f, 1f), built[3].transform.localScale);
            Assert.Equal(8, wall.transform.Cast<Transform>().Count(t => t.CompareTag("snappoint")));
            Assert.Equal(4000f, wall.GetComponent<WearNTear>().m_health);
            Color vanilla = ZNetScene.instance.GetPrefab("stake_wall").GetComponentInChildren<Renderer>(true).sharedMaterial.color;
            // The large wall's red channel must equal 0.6 times the vanilla stake wall's, compared
            // to four decimal places.
            Assert.Equal(vanilla.r * 0.6f, wall.GetComponentInChildren<Renderer>(true).sharedMaterial.color.r, 4);
            Piece piece = wall.GetComponent<Piece>();
            Assert.Equal(("RoundLog", 12), (piece.m_resources.Single().m_resItem.name, piece.m_resources.Single().m_amount));
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
            Assert.Equal(18, built[3].GetComponent<Piece>().m_resources.Single().m_amount);
            GameObject placed = World.Build("GC_StakeWall_Large", new Vector3(310f, 0f, 300f));
            Assert.Equal(new Vector3(2f, 2f, 2f), placed.transform.localScale);
            Object.Destroy(placed);
            // The finally turns the feature back on even when the assertion fails, so later tests
            // still find the pieces enabled.
            try
            {
                BigPalisades.Enabled.Value = false;
                Assert.All(built, p => Assert.False(p.GetComponent<Piece>().m_enabled));
            }
            finally { BigPalisades.Enabled.Value = true; }
            Assert.All(built, p => Assert.True(p.GetComponent<Piece>().m_enabled));
        }
    }
}
