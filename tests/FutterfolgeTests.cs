/*
 * Tests the feeding-order plugin with boars and berries built by hand. Each check adds the berry
 * to an animal's food list and runs the closest-food search, which returns the berry or null
 * depending on range, leash, rank and waiting. Rank reads the care level from the ZDO key
 * gc_care_level, then stars, then the older ID, and pregnant animals go last. Hover text shows the
 * rank place, the wait and the mate level, and each test uses its own far-apart x range.
 */
using BepInEx;
using BepInEx.Bootstrap;
using GC.Mods.Futterfolge;
using GC.Shared;
using UnityEngine;
using Xunit;

namespace GC.Tests
{
    public class FutterfolgeTests
    {
        public FutterfolgeTests() { World.Start(); }

        // A tame, hungry boar with its care level and stars.
        static MonsterAI Boar(Vector3 at, float care = 0f, int level = 1, bool tamed = true)
        {
            // The object stays inactive while components are added, so their Awake runs at
            // activation with all of them present.
            var go = new GameObject("Boar(Clone)");
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Character>().m_name = "$enemy_boar";
            go.AddComponent<Tameable>();
            go.AddComponent<Procreation>();
            MonsterAI ai = go.AddComponent<MonsterAI>();
            go.SetActive(true);
            ai.m_character.SetTamed(tamed);
            ai.m_character.SetLevel(level);
            // The care level is written after activation, once the ZNetView has its ZDO.
            ai.m_nview.GetZDO().Set("gc_care_level", care);
            return ai;
        }

        static ItemDrop Berry(Vector3 at)
        {
            var go = new GameObject("Raspberry");
            go.SetActive(false);
            // Berries go on the layer named item.
            go.layer = LayerMask.NameToLayer("item");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_raspberry";
            go.SetActive(true);
            return drop;
        }

        static ItemDrop Find(MonsterAI ai, ItemDrop food)
        {
            // Adds the food to the animal's list and searches only within its consume search
            // range, returning null when nothing is chosen.
            ai.m_consumeItems.Add(food);
            return ai.FindClosestConsumableItem(ai.m_consumeSearchRange);
        }

        [Fact]
        public void TameAnimalsSeeFoodFartherButNotPastTheirPost()
        {
            Assert.IsType<Plugin>(Chainloader.PluginInfos[GcMod.Guid].Instance);
            // The berry lies 8 m from the tame boar.
            ItemDrop berry = Berry(new Vector3(1008, 0, 0));
            MonsterAI tame = Boar(new Vector3(1000, 0, 0));
            Assert.Same(berry, Find(tame, berry));
            ZDO zdo = tame.m_nview.GetZDO();
            // With a leash post at the boar's own position and a 3 m maximum, the berry at 8 m is
            // out of bounds.
            zdo.Set("gc_leash_tied", 1);
            zdo.Set("gc_leash_post", new Vector3(1000, 0, 0));
            zdo.Set("gc_leash_max", 3f);
            Assert.Null(Find(tame, berry));
            // A wild boar 8 m from a berry finds nothing until the Wild option is on.
            MonsterAI wild = Boar(new Vector3(1000, 0, 30), tamed: false);
            ItemDrop far = Berry(new Vector3(1008, 0, 30));
            Assert.Null(Find(wild, far));
            FeedOrder.Wild.Value = true;
            try { Assert.Same(far, Find(wild, far)); }
            finally { FeedOrder.Wild.Value = false; }
        }

        [Fact]
        public void TheHigherAnimalEatsFirstAndTheOtherWaits()
        {
            ItemDrop berry = Berry(new Vector3(2003, 0, 0));
            // Care outranks stars: high has care 2 and one star, low has care 1 and three stars,
            // so low must wait.
            MonsterAI high = Boar(new Vector3(2000, 0, 0), care: 2f);
            MonsterAI low = Boar(new Vector3(2001, 0, 0), care: 1f, level: 3);
            // Their own search (every 10 s, started at random) stays out of the test's frames.
            high.m_consumeSearchTimer = low.m_consumeSearchTimer = 0f;
            // Shortens the wait to 1 s; finally sets it back to 60.
            FeedOrder.WaitSeconds.Value = 1f;
            try
            {
                Assert.Null(Find(low, berry));
                Assert.Same(berry, Find(high, berry));
                Assert.Contains("Waiting for higher-ranked animals", low.m_tamable.GetHoverText());
                // Having eaten, it waits no longer.
                low.m_tamable.m_fedDuration = 0f;
                low.m_tamable.OnConsumedItem(berry);
                World.Frames(1);
                Assert.DoesNotContain("Waiting for higher-ranked animals", low.m_tamable.GetHoverText());
                Assert.Null(Find(low, berry));
                // After 60 more frames the wait is over and low takes the berry.
                World.Frames(60);
                Assert.Same(berry, Find(low, berry));
            }
            finally { FeedOrder.WaitSeconds.Value = 60f; }
        }

        [Fact]
        public void StarsThenTheOlderIdDecideAndPregnantAnimalsGoLast()
        {
            // Who of the two gets the one berry between them.
            MonsterAI Winner(MonsterAI a, MonsterAI b)
            {
                ItemDrop berry = Berry(a.transform.position + Vector3.right);
                ItemDrop forA = Find(a, berry), forB = Find(b, berry);
                // Exactly one of the two may find the berry.
                Assert.True(forA == null ^ forB == null);
                return forA != null ? a : b;
            }
            // With equal care, three stars beat one.
            MonsterAI stars = Boar(new Vector3(5100, 0, 0), level: 3);
            Assert.Same(stars, Winner(Boar(new Vector3(5100, 0, 1)), stars));
            // older is created before the boar built in the argument, so it holds the older ID.
            MonsterAI older = Boar(new Vector3(5200, 0, 0));
            Assert.Same(older, Winner(Boar(new Vector3(5200, 0, 1)), older));
            // Even with care 5, the pregnant boar loses to one with care 0.
            MonsterAI pregnant = Boar(new Vector3(5300, 0, 0), care: 5f);
            pregnant.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L);
            MonsterAI other = Boar(new Vector3(5300, 0, 1));
            Assert.Same(other, Winner(pregnant, other));
        }

        [Fact]
        public void SearchesAreStaggeredAndTheBestReadyMateCounts()
        {
            MonsterAI mother = Boar(new Vector3(3000, 0, 0));
            // The search timer starts at a random point within (0, interval], so two boars get
            // different timers.
            Assert.InRange(mother.m_consumeSearchTimer, 0.0001f, mother.m_consumeSearchInterval);
            Assert.NotEqual(mother.m_consumeSearchTimer, Boar(new Vector3(3000, 0, 50)).m_consumeSearchTimer);
            // The boar with care 7 is never fed; of the fed mates, best (care 5) outranks fair
            // (care 3), so the mate level is 5.
            MonsterAI fair = Boar(new Vector3(3001, 0, 0), care: 3f);
            Boar(new Vector3(3002, 0, 0), care: 7f);
            MonsterAI best = Boar(new Vector3(3000, 0, 2), care: 5f);
            foreach (MonsterAI fed in new[] { mother, fair, best }) fed.m_tamable.OnConsumedItem(null);
            var tiere = new PluginInfo();
            // TryAdd keeps an existing entry, and finally removes only an entry this test added.
            bool added = Chainloader.PluginInfos.TryAdd("sollavex.gc.tiere", tiere);
            try
            {
                Procreation procreation = mother.GetComponent<Procreation>();
                procreation.Procreate();
                Assert.Equal(5f, mother.m_nview.GetZDO().GetFloat("gc_ff_mate_level", -1f));
                Assert.Equal(5f, GcHooks.GetMateLevel(procreation));
                Assert.Contains("Partner level for the young: 5", mother.m_tamable.GetHoverText());
            }
            finally { if (added) Chainloader.PluginInfos.Remove("sollavex.gc.tiere"); }
        }

        [Fact]
        public void TheHoverShowsTheRankPlace()
        {
            // Care 4 against 0 puts the second boar at place 2 of 2.
            Boar(new Vector3(4000, 0, 0), care: 4f);
            MonsterAI low = Boar(new Vector3(4001, 0, 0));
            Assert.Contains("Feeding order: 2 of 2", low.m_tamable.GetHoverText());
            FeedOrder.ShowRank.Value = false;
            try { Assert.DoesNotContain("Feeding order:", Boar(new Vector3(4000, 0, 1)).m_tamable.GetHoverText()); }
            finally { FeedOrder.ShowRank.Value = true; }
        }
    }
}
