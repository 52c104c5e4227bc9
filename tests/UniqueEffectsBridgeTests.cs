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
        public UniqueEffectsBridgeTests()
        {
            World.Start();
            CleanUp();
        }

        // A tame of the prefab with the unique saddle, ridden.
        static Sadle Ride(string key, string prefab)
        {
            Character animal = Spawn(prefab, new Vector3(3f, 0f, 0f));
            GameHost.RunCommand("gc_einzigartig " + key);
            Assert.True(animal.GetComponent<Tameable>().UseItem(Me, Me.GetInventory().GetAllItems().Last()));
            Sadle sadle = animal.GetComponentInChildren<Sadle>();
            Assert.True(sadle.Interact(Me, false, false));
            World.Frames(40);
            return sadle;
        }

        [Fact]
        public void SparkSaddleSprintsThroughTheEpicLootAbility()
        {
            AbilityController controller = Me.gameObject.AddComponent<AbilityController>();
            Sadle sadle = Ride("sparksaddle", "Asksvin");
            Character asksvin = sadle.m_character;
            try
            {
                Assert.Contains("GC_SaddleSprint", controller.Abilities);
                Assert.IsAssignableFrom<Sprite>(EpicLoot.API.Assets["GC_SaddleSprintIcon"]);
                Assert.True(controller.TryActivateAbility("GC_SaddleSprint"));
                float speed = 1f;
                asksvin.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                Assert.Equal(2f, speed);
                Me.AttachStop();
                World.Frames();
                Assert.Empty(controller.Abilities);
            }
            finally { Object.Destroy(controller); Me.AttachStop(); CleanUp(asksvin); }
        }
    }
}
