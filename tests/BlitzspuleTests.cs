/*
 * Checks the lightning coil pieces in a running world: their hammer entries and build data, the
 * rule that coils stand at an incinerator in tier order, and what a lever pull at an incinerator
 * with coils gives. A pull gives back part of the burnt items' materials, sends the puller's
 * crafting skill along, weakens the strike and draws bolts at the coil crowns. Incinerator sets up
 * an incinerator with its first coils, 1 m apart along x. Pull and BurnResin work its lever. Each
 * test builds at its own x, so the distance filters find only that test's objects.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GC.Mods.Blitzspule;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GC.Tests
{
    public class BlitzspuleTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so World.Start runs before every one of
        /// them.
        /// </summary>
        public BlitzspuleTests() { World.Start(); }

        static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        // An incinerator with the first coils of the chain beside it.
        static Incinerator Incinerator(Vector3 at, int coils)
        {
            var incinerator = Object.Instantiate(Prefab("incinerator"), at, Quaternion.identity).GetComponent<Incinerator>();
            // Coil i stands 1 + i m east of the incinerator, in the tier order of
            // Coils.PrefabNames; the bolt test expects crowns at x 501 and 502 from this spacing.
            for (int i = 0; i < coils; i++) Object.Instantiate(Prefab(Coils.PrefabNames[i]), at + new Vector3(1 + i, 0, 0), Quaternion.identity);
            return incinerator;
        }

        static void Pull(Incinerator incinerator)
        {
            incinerator.OnIncinerate(Player.m_localPlayer);
            // The lever is pulled with the local player as puller, then 60 frames pass before the
            // caller looks for the strike.
            World.Frames(60);
        }

        // Burns 5 resin made from 10 wood and 4 stone a piece.
        static void BurnResin(Incinerator incinerator, System.Action pulled = null)
        {
            // The recipe gives resin a known cost, so 5 resin are worth 50 wood and 20 stone; with
            // m_amountPerLevel 0 the item's quality adds nothing.
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = Prefab("Resin").GetComponent<ItemDrop>();
            recipe.m_resources = new[] { Cost("Wood", 10), Cost("Stone", 4) };
            // The recipe is taken out again in the finally block, so no later test sees resin with
            // this cost, even when an assertion fails.
            ObjectDB.instance.m_recipes.Add(recipe);
            try
            {
                incinerator.m_container.GetInventory().AddItem(Prefab("Resin"), 5);
                incinerator.OnIncinerate(Player.m_localPlayer);
                // pulled runs after the lever but before any frame passes, so a caller can look at
                // state that exists only while the pull is being handled.
                pulled?.Invoke();
                World.Frames(60);
            }
            finally { ObjectDB.instance.m_recipes.Remove(recipe); }
        }

        static Piece.Requirement Cost(string item, int amount) => new Piece.Requirement { m_resItem = Prefab(item).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = 0 };

        [Fact]
        public void ThreeCoilPiecesStandOnTheHammer()
        {
            // The mod's plugin must be loaded under GcMod.Guid before the pieces are looked up.
            Assert.IsType<Plugin>(Chainloader.PluginInfos[GcMod.Guid].Instance);
            PieceTable hammer = PieceManager.Instance.GetPieceTable("_HammerPieceTable");
            string[] items = { "Silver", "Eitr", "Gold" };
            for (int i = 0; i < 3; i++)
            {
                GameObject coil = Prefab("GC_Blitzspule" + (i + 1));
                Piece piece = coil.GetComponent<Piece>();
                Assert.Contains(coil, hammer.m_pieces);
                Assert.Equal(Piece.PieceCategory.Crafting, piece.m_category);
                Assert.Equal("forge", piece.m_craftingStation.name);
                // The second requirement differs per tier: Silver for tier 1, Eitr for tier 2,
                // Gold for tier 3.
                Assert.Equal(items[i], piece.m_resources[1].m_resItem.name);
                WearNTear wear = coil.GetComponent<WearNTear>();
                Assert.Equal(HitData.DamageModifier.Immune, wear.m_damages.m_lightning);
                Assert.Equal(HitData.DamageModifier.Immune, wear.m_damages.m_fire);
                // The coil mesh has two submeshes, and its first material is the one named here.
                Assert.Equal(2, coil.GetComponentInChildren<MeshFilter>(true).sharedMesh.subMeshCount);
                Assert.Equal("Obliterator_mat", coil.GetComponentInChildren<MeshRenderer>(true).sharedMaterials[0].name);
            }
        }

        [Fact]
        public void ACoilNeedsItsPredecessorsAtAnIncinerator()
        {
            // The incinerator stands at x 100 with no coils, so every coil below has to be placed.
            Incinerator(new Vector3(100, 0, 0), 0);
            // The coil chosen on the hammer, placed with the place press where the camera looks; the message if refused.
            string Place(int tier, float x)
            {
                // Place compares the count of valid coils before and after the build; a refused
                // piece leaves the count unchanged, and the last message is returned.
                int coils = Coil.All.Count(c => c.Valid);
                World.Build(Coils.PrefabNames[tier - 1], new Vector3(x, 0f, 0f));
                return Coil.All.Count(c => c.Valid) > coils ? null : GameHost.LastMessage;
            }
            // Traced: x 120 is 20 m off, too far; tier 2 at 102 comes before any tier 1; tier 1 at
            // 101 stands; a second tier 1 at 102 is refused; tier 2 at 102 then stands.
            Assert.Equal("Needs an incinerator within 5 m.", Place(1, 120));
            Assert.Equal("Build Lightning coil I at this incinerator first.", Place(2, 102));
            Assert.Null(Place(1, 101));
            Assert.Equal("Lightning coil I already stands at this incinerator.", Place(1, 102));
            Assert.Null(Place(2, 102));
        }

        [Fact]
        public void BurntItemsGiveBackPartOfTheirMaterials()
        {
            Incinerator incinerator = Incinerator(new Vector3(200, 0, 0), 1);
            BurnResin(incinerator);
            // 25 % of 50 wood and 20 stone: the wood fits into the buffer, the stone lands in front.
            Assert.Equal(12, incinerator.m_container.GetInventory().CountItems("$item_wood"));
            // The 12.5 wood above was counted as 12, so the fraction is dropped; the 5 stone (25 %
            // of 20) is looked for as one dropped stack within 3 m.
            ItemDrop stone = Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == "Stone(Clone)" && Vector3.Distance(d.transform.position, incinerator.transform.position) < 3f);
            Assert.Equal(5, stone.m_itemData.m_stack);
            ZoneSystem.instance.SetGlobalKey("NoCraftCost");
            try
            {
                // The buffer is emptied first, so the zero below counts only the second burn,
                // which under NoCraftCost gives nothing back.
                incinerator.m_container.GetInventory().RemoveAll();
                BurnResin(incinerator);
                Assert.Equal(0, incinerator.m_container.GetInventory().NrOfItems());
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("NoCraftCost"); }
        }

        [Fact]
        public void TheLeverReportsTheSkillAndThePullerSeesTheResult()
        {
            Incinerator incinerator = Incinerator(new Vector3(300, 0, 0), 2);
            Player.m_localPlayer.m_skills.m_levels[Skills.SkillType.Crafting] = 40f;
            try
            {
                // Traverse reads Recycling's private static SkillByPeer, which is keyed by session
                // id.
                var skills = Traverse.Create(typeof(Recycling)).Field("SkillByPeer").GetValue<Dictionary<long, float>>();
                BurnResin(incinerator, () => Assert.Equal(40f, skills[ZDOMan.GetSessionID()]));
                // 55 % of 50 wood is 27.5 and of 20 stone is 11, shown as 27 and 11; two coils and
                // skill 40 give 55 %, where one coil with no skill gave 25 %.
                Assert.Equal((MessageHud.MessageType.TopLeft, "Lightning coils returned (55%): Wood ×27, Stone ×11"), GameHost.Messages.Last());
            }
            finally { Player.m_localPlayer.m_skills.m_levels.Clear(); }
        }

        [Fact]
        public void EachCoilTakesAThirdOffTheStrike()
        {
            Aoe Strike(Vector3 at, int coils)
            {
                Pull(Incinerator(at, coils));
                // The strike's AOE is matched at exactly the incinerator's position, which keeps
                // the strikes at x 400 and 450 apart.
                return Object.FindObjectsOfType<Aoe>().Single(a => a.name == "Incinerator_Lightning_AOE(Clone)" && a.transform.position == at);
            }
            Aoe one = Strike(new Vector3(400, 0, 0), 1);
            // With one coil the strike deals 60 lightning with a force of 40.
            Assert.Equal(60f, one.m_damage.m_lightning, 3);
            Assert.Equal(40f, one.m_attackForce, 3);
            Aoe three = Strike(new Vector3(450, 0, 0), 3);
            // With three coils the AOE is switched off and deals no lightning.
            Assert.False(three.enabled);
            Assert.Equal(0f, three.m_damage.m_lightning);
        }

        [Fact]
        public void BoltsStrikeTheCoilCrownsWithoutDamage()
        {
            Pull(Incinerator(new Vector3(500, 0, 0), 2));
            GameObject[] bolts = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .Where(g => g.name == "fx_Lightning(Clone)" && Vector3.Distance(g.transform.position, new Vector3(500, 0, 0)) < 10f).ToArray();
            // There is one bolt per coil, at that coil's x and at Coils.CrownHeight.
            Assert.Equal(new[] { new Vector3(501, Coils.CrownHeight, 0), new Vector3(502, Coils.CrownHeight, 0) }, bolts.Select(b => b.transform.position));
            // No bolt carries an Aoe or a TerrainOp, so bolts neither hurt nor change the ground.
            Assert.All(bolts, b => Assert.DoesNotContain(b.GetComponentsInChildren<Component>(true), c => c is Aoe || c is TerrainOp));
        }
    }
}
