using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot.ShardStones;
using GC.Kern.Progression;
using GC.Mods.Blitzspule;
using GC.Server.Leash;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GC.Tests
{
    public class EpicLootTests
    {
        public EpicLootTests() { World.Start(); }

        static Player Me => Player.m_localPlayer;

        static ItemDrop.ItemData Item(string prefab)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            return item;
        }

        // The item made magic as the loot mod keeps it: rarity Epic and the effects with their values.
        static ItemDrop.ItemData Magic(ItemDrop.ItemData item, params (string Type, float Value)[] effects)
        {
            item.m_customData["randyknapp.mods.epicloot#EpicLoot.MagicItemComponent"] = "{\"Rarity\":2,\"Effects\":["
                + string.Join(",", effects.Select(e => "{\"EffectType\":\"" + e.Type + "\",\"EffectValue\":" + e.Value.ToString(CultureInfo.InvariantCulture) + "}")) + "]}";
            return item;
        }

        static float[][] Drops(string creature, string item) =>
            LootRoller.GetLootTable(creature).SelectMany(t => t.LeveledLoot).First(l => l.Loot.Any(d => d.Item == item)).Drops;

        [Fact]
        public void LeashWhistleAndSaddleMagicIsRegistered()
        {
            Assert.IsType<EpicLoot.EpicLoot>(Chainloader.PluginInfos["randyknapp.mods.epicloot"].Instance);
            Assert.Contains("EpicLoot erkannt, 83 Leinen-Effekte, 27 einzigartige Leinen, 12 Pfeifen und 10 Sättel angelegt.", World.Log);
            ItemDrop.ItemData leash = Item("GC_Leash_DeerHide"), whistle = Item("GC_Whistle_Iron");
            Assert.True(EpicLoot.EpicLoot.CanBeMagicItem(leash) && EpicLoot.EpicLoot.CanBeMagicItem(whistle));
            var all = MagicItemEffectDefinitions.AllDefinitions;
            Assert.Equal(new[] { "GC_IsLeash" }, all["GC_LeashRange"].Requirements.ExternalRequirements);
            Assert.Equal(new[] { "GC_IsLeashOrWhistle" }, all["GC_LeashAnimalDamage"].Requirements.ExternalRequirements);
            Assert.Equal(new[] { "GC_IsValkyrieWhistle" }, all[LeashMagic.ValkyrieUnbreakable].Requirements.ExternalRequirements);
            Assert.Equal(new[] { "GC_IsSaddle" }, all["GC_SaddleJump"].Requirements.ExternalRequirements);
            Assert.True(all["GC_LeashRange"].CheckRequirements(leash, null));
            Assert.False(all["GC_LeashRange"].CheckRequirements(whistle, null));
            Assert.True(all["GC_LeashAnimalDamage"].CheckRequirements(whistle, null));
            Assert.False(all[LeashMagic.ValkyrieUnbreakable].CheckRequirements(whistle, null));
            // Leashes at 1 in 100 from mobs, elites, deer and seals; whistles at 1 in 200.
            Assert.Equal(new[] { new[] { 0f, 99f }, new[] { 1f, 1f } }, Drops("Tier0Mob", "GC_Leash_DeerHide"));
            Assert.Equal(99f, Drops("Tier9EliteMob", "GC_Leash_MooseHide")[0][1]);
            Assert.Equal(99f, Drops("Deer", "GC_Leash_DeerHide")[0][1]);
            Assert.Equal(99f, Drops("Seal", "GC_Leash_MooseHide")[0][1]);
            Assert.Equal(new[] { new[] { 0f, 199f }, new[] { 1f, 1f } }, Drops("Tier3Mob", "GC_Whistle_Iron"));
            Assert.Equal(199f, Drops("Tier9Mob", "GC_Whistle_Flametal")[0][1]);
        }

        [Fact]
        public void OurEffectsStayOnOurItemsWithTheirShardsAndStars()
        {
            ItemDrop.ItemData leash = Item("GC_Leash_DeerHide"), sword = Item("Resin");
            sword.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_testsword", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_maxStackSize = 1 };
            var all = MagicItemEffectDefinitions.AllDefinitions;
            Assert.Equal("TestSharpness", API.AddMagicEffect("{\"Type\":\"TestSharpness\",\"ValuesPerRarity\":{\"Magic\":{\"MinValue\":1,\"MaxValue\":2,\"Increment\":1}}}"));
            try
            {
                Assert.True(all["TestSharpness"].CheckRequirements(sword, null));
                Assert.False(all["TestSharpness"].CheckRequirements(leash, null));
                Assert.False(all["GC_LeashAnimalDamage"].CheckRequirements(sword, null));
                ShardEffectDefinition red = Shards.GetShardEffect(leash, ShardColor.Red);
                Assert.Equal("GC_LeashAnimalHealth", red.EffectType);
                Assert.Equal(30f, red.ValuesPerRarity[ItemRarity.Epic]);
                Assert.Null(Shards.GetShardEffect(sword, ShardColor.Red));
                Assert.Equal(3, MagicEffectRarity.GetTier(all["GC_LeashRevive"]));
                Assert.Equal(2, MagicEffectRarity.GetTier(all["GC_LeashSteadfast"]));
                Assert.Equal(0, MagicEffectRarity.GetTier(all["GC_LeashRange"]));
            }
            finally { all.Remove("TestSharpness"); }
        }

        [Fact]
        public void UniquePiecesAreListedAndMade()
        {
            Inventory inventory = Me.GetInventory();
            try
            {
                GameHost.RunCommand("gc_einzigartig");
                Assert.Contains(Console.instance.m_output, l => l.StartsWith("GC_SleipnirsReins (Legendary, ") && l.EndsWith(" auf GC_Leash_TrollHide"));
                GameHost.RunCommand("gc_einzigartig sleipnir 3");
                ItemDrop.ItemData reins = inventory.GetAllItems().Single();
                Assert.Equal(3, reins.m_quality);
                Assert.Contains("\"LegendaryID\":\"GC_SleipnirsReins\"", LeashMagic.JsonOf(reins));
                Assert.Equal(15f, LeashMagic.Read(reins).HolderSpeed);
                while (inventory.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 50)) { }
                GameHost.RunCommand("gc_einzigartig GC_Gleipnir");
                Assert.Contains("gc_einzigartig: Inventar voll, GC_Gleipnir liegt vor dir.", Console.instance.m_output);
                Object.Destroy(Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_customData.Values.Any(v => v.Contains("GC_Gleipnir"))).gameObject);
                GameHost.RunCommand("gc_einzigartig freki");
                Assert.Contains(Console.instance.m_output, l => l.StartsWith("gc_einzigartig: „freki“ gibt es nicht."));
            }
            finally { inventory.m_inventory.Clear(); }
        }

        [Fact]
        public void BossScalingTakesAtLeastTenPercentWithEpicLoot()
        {
            bool automatic = BossScaling.Automatic.Value;
            BossScaling.Automatic.Value = true;
            Character foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(-30f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            try
            {
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                Engine.Tick(3f);
                var hit = new HitData { m_damage = { m_slash = 11f } };
                hit.SetAttacker(Me);
                foe.Damage(hit);
                Assert.Equal(30f, foe.GetHealth(), 3);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                Engine.Tick(3f);
                BossScaling.Automatic.Value = automatic;
                Object.Destroy(foe.gameObject);
            }
        }

        [Fact]
        public void BurntMagicItemsGiveBackTheirSacrificeProducts()
        {
            float min = Coils.EpicMin.Value, max = Coils.EpicMax.Value;
            Vector3 at = new Vector3(0f, 0f, 600f);
            Incinerator incinerator = Object.Instantiate(ZNetScene.instance.GetPrefab("incinerator"), at, Quaternion.identity).GetComponent<Incinerator>();
            Inventory buffer = incinerator.m_container.GetInventory();
            int Burn((string, float)[] effects)
            {
                buffer.RemoveAll();
                buffer.AddItem(Magic(Item("GC_Leash_DeerHide"), effects));
                incinerator.OnIncinerate(Me);
                World.Frames(60);
                ItemDrop[] dust = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "DustEpic(Clone)").ToArray();
                foreach (ItemDrop drop in dust) Object.Destroy(drop.gameObject);
                return dust.Sum(d => d.m_itemData.m_stack) + buffer.CountItems("$mod_epicloot_dust_epic");
            }
            try
            {
                Coils.EpicMin.Value = 50f;
                Coils.EpicMax.Value = 50f;
                Object.Instantiate(ZNetScene.instance.GetPrefab(Coils.PrefabNames[0]), at + Vector3.right, Quaternion.identity);
                // Half of three dust, rounded down.
                Assert.Equal(1, Burn(new[] { ("GC_LeashRange", 2f), ("GC_LeashPull", 20f), ("GC_LeashGentle", 20f) }));
                Coils.EpicMin.Value = 0f;
                Coils.EpicMax.Value = 100f;
                Object.Instantiate(ZNetScene.instance.GetPrefab(Coils.PrefabNames[1]), at + 2f * Vector3.right, Quaternion.identity);
                Object.Instantiate(ZNetScene.instance.GetPrefab(Coils.PrefabNames[2]), at + 3f * Vector3.right, Quaternion.identity);
                // The whole chain lifts the lower bound to the upper one.
                Assert.Equal(2, Burn(new[] { ("GC_LeashRange", 2f), ("GC_LeashPull", 20f) }));
            }
            finally
            {
                Coils.EpicMin.Value = min;
                Coils.EpicMax.Value = max;
            }
        }

        [Fact]
        public void LeashLinesGoThroughTheTooltipEditorOnce()
        {
            ItemDrop.ItemData leash = Magic(Item("GC_Leash_DeerHide"), ("GC_LeashRange", 2f));
            string length = LeashTooltipPatch.Lines(leash, GC.Server.Leash.Plugin.Tiers[0], 1)[0];
            try
            {
                string tip = leash.GetTooltip();
                Assert.Single(tip.Split('\n'), l => l == length);
                Assert.Contains("\n$gc_me_range 2", tip);
                ItemTooltip.Disabled = true;
                Assert.Single(leash.GetTooltip().Split('\n'), l => l == length);
            }
            finally { ItemTooltip.Disabled = false; }
        }
    }
}
