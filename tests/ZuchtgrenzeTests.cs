/*
 * Checks the breeding limit: a tamed herd is spawned, procreation is tried, and pregnancy is
 * checked against the creature's own maximum scaled by a factor, with a leashed animal counting
 * half. The cap on the component stays unchanged, so the scaling happens elsewhere. A second test
 * reads the process log for the summary written once at start. Spawned animals go into a static
 * list that finally destroys, and the hen factor is reset.
 */
using System.Collections.Generic;
using System.Linq;
using GC.Server.Leash;
using UnityEngine;
using Xunit;

namespace GC.Tests
{
    public class ZuchtgrenzeTests
    {
        public ZuchtgrenzeTests() { World.Start(); }

        static readonly List<GameObject> made = new List<GameObject>();

        static Procreation Herd(string prefab, int count, Vector3 at)
        {
            for (int i = 0; i < count; i++)
            {
                GameObject animal = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at + Vector3.right * i * 0.5f, Quaternion.identity);
                animal.GetComponent<Character>().SetTamed(true);
                // Feeds each tamed animal so it counts as fed.
                animal.GetComponent<Tameable>().OnConsumedItem(null);
                made.Add(animal);
            }
            // Returns the first animal of this batch, since made already holds the earlier herds.
            return made[made.Count - count].GetComponent<Procreation>();
        }

        [Fact]
        public void BreedingLimitCountsTheScaledHerd()
        {
            var at = new Vector3(-300f, 0f, -300f);
            try
            {
                // Five wolves and a cub: 6, not below 4 × 1.5.
                Procreation mother = Herd("Wolf", 5, at);
                made.Add(Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf_cub"), at + Vector3.forward, Quaternion.identity));
                mother.Procreate();
                Assert.False(mother.IsPregnant());
                Assert.Equal(4, mother.m_maxCreatures);
                // One of them on a leash counts half: 5.5.
                made[4].GetComponent<ZNetView>().GetZDO().Set("gc_leash_holder", 42L);
                mother.Procreate();
                Assert.True(mother.IsPregnant());
                Assert.Equal(4, mother.m_maxCreatures);

                // Six hens: the hens' own factor 2 allows 8, the others' 1.5 would stop at 6.
                BreedLimit.ChickenLimitFactor.Value = 2f;
                Procreation hen = Herd("Hen", 6, at + Vector3.forward * 50f);
                hen.Procreate();
                Assert.True(hen.IsPregnant());
            }
            finally
            {
                BreedLimit.ChickenLimitFactor.Value = 1f;
                made.ForEach(Object.DestroyImmediate);
                made.Clear();
            }
        }

        [Fact]
        public void BreedingLimitsAreLoggedOnceAtTheStart()
        {
            // Splitting on the heading leaves one piece per occurrence after the first, so Single
            // means it was logged exactly once.
            Assert.Single(World.Log.Split("Zuchtgrenze (an, an der Leine zählt").Skip(1));
            Assert.Contains("Wolf 4 in 10 m → 6 in 10 m, Hen 4 in 5 m → 4 in 5 m", World.Log);
        }
    }
}
