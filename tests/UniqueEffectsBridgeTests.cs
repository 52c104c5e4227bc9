/*
 * Tests three ways the unique effects reach other systems: a Fenrir whistle bond bonus shared by
 * two leashed animals, a saddle sprint offered through EpicLoot's ability controller, and loot
 * rolls that depend on bear tameability and a deny list. The tests reuse the shared player, spawn
 * and cleanup helpers, plus UniqueEffectsTests.Blow and UniqueEffectsSaddleTests.Ride. Each test
 * removes what it spawned in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Abilities;
using GC.Server.Leash;
using UnityEngine;
using Xunit;
using static GC.Tests.TiereTests;
using Object = UnityEngine.Object;

namespace GC.Tests
{
    public class UniqueEffectsBridgeTests
    {
        /// <summary>
        /// xUnit builds a new instance for every Fact, so each test starts with the world running
        /// and earlier spawns cleared.
        /// </summary>
        public UniqueEffectsBridgeTests()
        {
            World.Start();
            CleanUp();
        }

        [Fact]
        public void FenrirsWhistleGivesEachAnimalABonusPerOtherAnimal()
        {
            Character boar = Spawn("Boar", new Vector3(2f, 0f, 0f)), wolf = Spawn("Wolf", new Vector3(-2f, 0f, 0f));
            // The boar is tamed onto the first leash, and the wolf is later tamed onto the second,
            // so the whistle sees two linked animals.
            Leash();
            Assert.True(boar.GetComponent<Tameable>().Interact(Me, false, false));
            // The second leash from the bar's first place, taken up with Alt+1.
            Me.GetSkills().GetSkill(Care.Skill).m_level = 25f;
            GameObject prefab = ObjectDB.instance.GetItemPrefab("GC_Leash_DeerHide");
            // The bar is given a clone of the prefab's item data, and the clone's drop prefab is
            // set back to that prefab.
            ItemDrop.ItemData second = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            second.m_dropPrefab = prefab;
            LeashBar.Of(Me).AddItem(second, new Vector2i(0, 0));
            Input.Press(KeyCode.LeftAlt);
            Me.UseHotbarItem(1);
            // Alt is released right after the hotbar use, so later input is not read as
            // Alt-modified.
            Input.Release(KeyCode.LeftAlt);
            Assert.True(wolf.GetComponent<Tameable>().Interact(Me, false, false));
            Character foe = Spawn("Lox", new Vector3(5f, 0f, 0f), tamed: false);
            try
            {
                // Blow returns the blown whistle, and Bonds.Of gives its base bond damage. With
                // two animals, each one has exactly one other animal, so each bond is the base
                // plus 8.
                float damage = Bonds.Of(UniqueEffectsTests.Blow("fenrir", foe)).Damage;
                Assert.Equal(damage + 8f, Links.ForAnimal(boar).WhistleBond.Damage);
                Assert.Equal(damage + 8f, Links.ForAnimal(wolf).WhistleBond.Damage);
            }
            finally { Me.m_hovering = null; CleanUp(boar, wolf, foe); }
        }

        [Fact]
        public void SparkSaddleSprintsThroughTheEpicLootAbility()
        {
            // The controller is added before riding, so the saddle's sprint has a controller to
            // register on.
            AbilityController controller = Me.gameObject.AddComponent<AbilityController>();
            Sadle sadle = UniqueEffectsSaddleTests.Ride("sparksaddle", "Asksvin");
            Character asksvin = sadle.m_character;
            try
            {
                Assert.Contains(EpicLoot.API.EffectsOf(Me), e => e.EffectType == "GC_SaddleSprint");
                Assert.Contains("GC_SaddleSprint", controller.Abilities);
                Assert.IsAssignableFrom<Sprite>(EpicLoot.API.Assets["GC_SaddleSprintIcon"]);
                Assert.True(controller.TryActivateAbility("GC_SaddleSprint"));
                float speed = 1f;
                // The speed starts at 1, and the active sprint's status-effect mod doubles it to
                // 2.
                asksvin.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                Assert.Equal(2f, speed);
                // After the rider dismounts, one frame is enough for the sprint to drop out of the
                // controller's abilities.
                Me.AttachStop();
                World.Frames();
                Assert.Empty(controller.Abilities);
            }
            finally { Object.Destroy(controller); Me.AttachStop(); CleanUp(asksvin); }
        }

        /// <summary>
        /// Builds a loot table with a single drop that names the given item.
        /// </summary>
        static EpicLoot.LootTable Table(string item) => new EpicLoot.LootTable { Loot = { new EpicLoot.LootDrop { Item = item } } };

        [Fact]
        public void BearSaddlesDropOnlyWhileBearsAreTameableAndLeashesStayOutOfOtherLoot()
        {
            // The bear tameability setting is saved here and restored in finally, so other tests
            // see the configured value.
            bool tameable = Species.Bear.Tameable.Value;
            try
            {
                Species.Bear.Tameable.Value = false;
                // The skipped roll hands back no list at all.
                Assert.Empty(EpicLoot.LootRoller.RollLootTableInternal(Table("GC_SaddleBjorn"), 1, "Test", Vector3.zero, false) ?? new List<GameObject>());
                Species.Bear.Tameable.Value = true;
                // With bears tameable, the one-drop saddle table yields exactly one object.
                Assert.Single(EpicLoot.LootRoller.RollLootTableInternal(Table("GC_SaddleBjorn"), 1, "Test", Vector3.zero, false));
            }
            finally { Species.Bear.Tameable.Value = tameable; }
            // The leash and the first whistle tier are on the deny list, yet a table that names
            // the leash itself still drops it. The deny list only keeps these items out of other
            // loot.
            Assert.True(EpicLoot.LootDenyList.IsDenied("GC_Leash_DeerHide"));
            Assert.True(EpicLoot.LootDenyList.IsDenied(Whistles.Tiers[0].PrefabName));
            Assert.Single(EpicLoot.LootRoller.RollLootTableInternal(Table("GC_Leash_DeerHide"), 1, "Test", Vector3.zero, false));
        }
    }
}
