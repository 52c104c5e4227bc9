/*
 * Exercises the leash, whistle and saddle support built on the EpicLoot mod inside a running test
 * world. The constructor starts the world and resets the player before each test. The static
 * helpers then build items, write magic data into them, spawn a tame boar on a magic leash and
 * tear everything down again. Each test puts effect values on an item and checks the changed game
 * numbers. Most tests end in a finally block that restores any global keys, config values,
 * registered effects or inventories they changed, so later tests start from the same state.
 */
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
    /// <summary>
    /// The tests share one world and one local player. Each test must leave links, spawned objects,
    /// inventory and settings as it found them.
    /// </summary>
    public class EpicLootTests
    {
        public EpicLootTests()
        {
            // Starts the world before the first use of Me, and CleanUp runs before every test so
            // the player starts unequipped, with an empty inventory, at the origin and with no
            // leash links.
            World.Start();
            CleanUp();
        }

        static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Clones the prefab's item data so tests can change quality or custom data on their own
        /// copy. Setting m_dropPrefab ties the copy back to its prefab, as an item picked up in
        /// game would be.
        /// </summary>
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
            // The effect value is written with the invariant culture, so 2.5 becomes "2.5" and
            // never "2,5", which would break the JSON on a German system. The key and shape match
            // what the mod reads back as its magic item component.
            item.m_customData["randyknapp.mods.epicloot#EpicLoot.MagicItemComponent"] = "{\"Rarity\":2,\"Effects\":["
                + string.Join(",", effects.Select(e => "{\"EffectType\":\"" + e.Type + "\",\"EffectValue\":" + e.Value.ToString(CultureInfo.InvariantCulture) + "}")) + "]}";
            return item;
        }

        // A tame boar that stands still, on a magic deer-hide leash held in hand.
        static Character Leashed(params (string, float)[] effects)
        {
            // The boar spawns two units from the player at the origin. Its walk and run speeds are
            // set to zero so it stays within leash reach for the whole test.
            Character boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            boar.SetTamed(true);
            boar.m_speed = boar.m_runSpeed = 0f;
            ItemDrop.ItemData leash = Magic(Item("GC_Leash_DeerHide"), effects);
            // The leash goes into slot (0,0) and is equipped before the boar is used. One test
            // later reads it back from that slot.
            Me.GetInventory().AddItem(leash, new Vector2i(0, 0));
            Me.EquipItem(leash);
            // Interacting with the tame while holding the leash makes the link. The tests call
            // Interact a second time to release it and check that every bonus is removed.
            boar.GetComponent<Tameable>().Interact(Me, false, false);
            return boar;
        }

        /// <summary>
        /// Takes any number of components, and nulls are skipped, so a finally block can pass
        /// objects whether or not they were made. Links are detached first, while their objects
        /// still exist. ToList copies Links.Active because Detach changes it during the loop.
        /// </summary>
        static void CleanUp(params Component[] things)
        {
            foreach (Link link in Links.Active.ToList()) Links.Detach(link, null);
            foreach (Component thing in things) if (thing != null) Object.Destroy(thing.gameObject);
            Me.UnequipAllItems();
            Me.GetInventory().m_inventory.Clear();
            Me.transform.position = Vector3.zero;
            // Advances frames so the destroys and unequips take effect before the next step reads
            // the world.
            World.Frames();
        }

        static Character Foe(Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), at, Quaternion.identity).GetComponent<Character>();

        /// <summary>
        /// Finds the first leveled loot entry, across all of the creature's tables, that lists the
        /// item, and returns its drop weights. Each pair is a count and a weight: [[0,99],[1,1]]
        /// means nothing with weight 99 and one item with weight 1, so a drop comes once in 100
        /// rolls.
        /// </summary>
        static float[][] Drops(string creature, string item) =>
            LootRoller.GetLootTable(creature).SelectMany(t => t.LeveledLoot).First(l => l.Loot.Any(d => d.Item == item)).Drops;

        [Fact]
        public void LeashWhistleAndSaddleMagicIsRegistered()
        {
            Assert.IsType<EpicLoot.EpicLoot>(Chainloader.PluginInfos["randyknapp.mods.epicloot"].Instance);
            // The exact log line pins the number of registered effects, unique leashes, whistles
            // and saddles. Adding or removing any of them means changing this string.
            Assert.Contains("EpicLoot erkannt, 83 Leinen-Effekte, 27 einzigartige Leinen, 12 Pfeifen und 10 Sättel angelegt.", World.Log);
            ItemDrop.ItemData leash = Item("GC_Leash_DeerHide"), whistle = Item("GC_Whistle_Iron");
            // SaddleLox is a game item, not one of this mod's own, so this checks that the saddle
            // items were also made eligible for magic.
            Assert.True(EpicLoot.EpicLoot.CanBeMagicItem(leash) && EpicLoot.EpicLoot.CanBeMagicItem(whistle) && EpicLoot.EpicLoot.CanBeMagicItem(Item("SaddleLox")));
            var all = MagicItemEffectDefinitions.AllDefinitions;
            // Each effect is gated by an external requirement. The checks below show that a
            // leash-only effect is refused on a whistle, while a leash-or-whistle effect is
            // accepted.
            Assert.Equal(new[] { "GC_IsLeash" }, all["GC_LeashRange"].Requirements.ExternalRequirements);
            Assert.Equal(new[] { "GC_IsLeashOrWhistle" }, all["GC_LeashAnimalDamage"].Requirements.ExternalRequirements);
            Assert.Equal(new[] { "GC_IsValkyrieWhistle" }, all[LeashMagic.ValkyrieUnbreakable].Requirements.ExternalRequirements);
            Assert.Equal(new[] { "GC_IsSaddle" }, all["GC_SaddleJump"].Requirements.ExternalRequirements);
            Assert.True(all["GC_LeashRange"].CheckRequirements(leash, null));
            Assert.False(all["GC_LeashRange"].CheckRequirements(whistle, null));
            Assert.True(all["GC_LeashAnimalDamage"].CheckRequirements(whistle, null));
            Assert.False(all[LeashMagic.ValkyrieUnbreakable].CheckRequirements(whistle, null));
            // Leashes at 1 in 100 from mobs, elites, deer and seals; whistles and saddles at 1 in 200.
            Assert.Equal(new[] { new[] { 0f, 99f }, new[] { 1f, 1f } }, Drops("Tier0Mob", "GC_Leash_DeerHide"));
            Assert.Equal(99f, Drops("Tier9EliteMob", "GC_Leash_MooseHide")[0][1]);
            Assert.Equal(99f, Drops("Deer", "GC_Leash_DeerHide")[0][1]);
            Assert.Equal(99f, Drops("Seal", "GC_Leash_MooseHide")[0][1]);
            // Whistles and saddles use a weight of 199 for no drop, which gives 1 in 200.
            Assert.Equal(new[] { new[] { 0f, 199f }, new[] { 1f, 1f } }, Drops("Tier3Mob", "GC_Whistle_Iron"));
            Assert.Equal(199f, Drops("Tier0Mob", "GC_Whistle_FineWood")[0][1]);
            Assert.Equal(199f, Drops("Tier5Mob", "SaddleLox")[0][1]);
        }

        [Fact]
        public void LeashMagicBecomesTheAnimalsAndTheHoldersBond()
        {
            // The base fed duration is read from the prefab before any leash effect, as the
            // reference for the 1.5 factor and for the value restored after release.
            Tameable tame = ZNetScene.instance.GetPrefab("Boar").GetComponent<Tameable>();
            float fed = tame.m_fedDuration;
            // The holder starts at 10 health and the boar is set to 1 below, so any healing from
            // the bond shows as a rise.
            Me.SetHealth(10f);
            Character boar = Leashed(("GC_LeashAnimalFeed", 50f), ("GC_LeashFearless", 1f), ("GC_LeashYouth", 30f),
                ("GC_LeashBondRegen", 2f), ("GC_LeashTamer", 40f), ("GC_LeashGlow", 8f));
            tame = boar.GetComponent<Tameable>();
            MonsterAI ai = boar.GetComponent<MonsterAI>();
            try
            {
                // Fire fear is switched on first so that the Fearless effect is seen to clear it,
                // and later seen to come back when the link ends.
                ai.m_afraidOfFire = true;
                boar.SetHealth(1f);
                World.Frames(60);
                // AnimalFeed 50 gives a fed duration of base × 1.5.
                Assert.Equal(fed * 1.5f, tame.m_fedDuration, 3);
                Assert.False(ai.m_afraidOfFire);
                Assert.Equal(boar.GetMaxHealth(), boar.GetHealth());
                Assert.True(Me.GetHealth() > 10f);
                // The tamer value is stored on the holder's ZDO and the glow on the animal's, and
                // the glow also creates a child Light with range 8.
                Assert.Equal(40f, Me.m_nview.GetZDO().GetFloat(Bonds.TamerHash));
                Assert.Equal(8f, boar.m_nview.GetZDO().GetFloat(Bonds.LightHash));
                Assert.Equal(8f, boar.GetComponentInChildren<Light>().range);
                // A second Interact releases the boar. After the frames, every bonus must be gone:
                // base feed time, fear of fire back, and no light.
                tame.Interact(Me, false, false);
                World.Frames(60);
                Assert.Equal(fed, tame.m_fedDuration);
                Assert.True(ai.m_afraidOfFire);
                Assert.Null(boar.GetComponentInChildren<Light>());
            }
            finally
            {
                // The holder's health is restored as well, because the player is shared by all
                // tests and CleanUp does not touch health.
                Me.SetHealth(Me.GetMaxHealth());
                CleanUp(boar);
            }
        }

        [Fact]
        public void TheHolderSeesEnemiesOnTheMapAndOutlined()
        {
            Character boar = Leashed(("GC_LeashBondReveal", 20f), ("GC_LeashBondWatch", 30f));
            // With a reveal value of 20, the foe 10 units away is inside the radius and the one 40
            // units away is outside it, so only the first is pinned.
            Character foe = Foe(new Vector3(10f, 0f, 0f)), far = Foe(new Vector3(40f, 0f, 0f));
            // A renderer is added to the foe so the outline effect has a material whose colour can
            // be read.
            Renderer look = foe.gameObject.AddComponent<MeshRenderer>();
            look.sharedMaterials = new[] { new Material((Shader)null) };
            try
            {
                World.Frames(110);
                // Revealed enemies appear as RandomEvent pins at their exact position, and there
                // is exactly one for the near foe.
                Assert.Single(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.RandomEvent && p.m_pos == foe.transform.position);
                Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_pos == far.transform.position);
                Assert.NotEqual(Color.white, look.sharedMaterials[0].GetColor(ShaderProps._Color));
                boar.GetComponent<Tameable>().Interact(Me, false, false);
                World.Frames(110);
                // After release, no RandomEvent pins may remain and the outline colour is white
                // again.
                Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.RandomEvent);
                Assert.Equal(Color.white, look.sharedMaterials[0].GetColor(ShaderProps._Color));
            }
            finally { CleanUp(boar, foe, far); }
        }

        [Fact]
        public void ALethalHitFaintsARevivingTameInstead()
        {
            Character boar = Leashed(("GC_LeashRevive", 5f));
            Tameable tame = boar.GetComponent<Tameable>();
            // 100 slash is enough to be lethal for a boar, which is what triggers the revive path.
            var hit = new HitData { m_damage = { m_slash = 100f } };
            try
            {
                World.Frames();
                boar.Damage(hit);
                // Instead of dying, the boar is left at 1 health with a faint timestamp on its
                // ZDO. The link is dropped and AI stops targeting it.
                Assert.Equal(1f, boar.GetHealth());
                Assert.NotEqual(0L, boar.m_nview.GetZDO().GetLong(Bonds.FaintHash));
                Assert.Null(Links.ForTame(tame));
                Assert.True(boar.m_aiSkipTarget);
                // A second lethal hit while fainted still leaves it at 1 health.
                boar.Damage(hit);
                Assert.Equal(1f, boar.GetHealth());
                // Trying to leash a fainted animal is refused with a message instead of a link.
                tame.Interact(Me, false, false);
                Assert.Contains("$enemy_boar has fainted.", GameHost.LastMessage);
                // After 300 frames the faint has ended: full health, timestamp reset to 0,
                // targetable again.
                World.Frames(300);
                Assert.Equal(boar.GetMaxHealth(), boar.GetHealth());
                Assert.Equal(0L, boar.m_nview.GetZDO().GetLong(Bonds.FaintHash));
                Assert.False(boar.m_aiSkipTarget);
                Assert.Contains("$enemy_boar is back on its feet.", GameHost.LastMessage);
            }
            finally { CleanUp(boar); }
        }

        [Fact]
        public void TheBondStrengthensTheAnimalsAttacksAndDefence()
        {
            // The care aura (every 1 s) passes now, not in the frame below: its leash bonus stays out of the figures.
            Engine.Tick(1f);
            Character boar = Leashed(("GC_LeashAnimalDamage", 50f), ("GC_LeashFireBite", 10f), ("GC_LeashStaggerPower", 50f), ("GC_LeashAnimalAttackSpeed", 50f),
                ("GC_LeashAnimalHealth", 100f), ("GC_LeashAnimalResist", 50f), ("GC_LeashPoisonImmune", 1f), ("GC_LeashWhistleFireproof", 1f),
                ("GC_LeashAnimalThorns", 25f), ("GC_LeashLifeSteal", 10f));
            Character foe = Foe(new Vector3(4f, 0f, 0f));
            try
            {
                World.Frames();
                var attack = new HitData { m_damage = { m_slash = 40f } };
                // Traced through the modifiers: 40 slash + 50 % = 60; fire bite 10 % of 60 = 6;
                // stagger 50 % gives a multiplier of 1.5.
                boar.GetSEMan().ModifyAttack(Skills.SkillType.None, ref attack);
                Assert.Equal(60f, attack.m_damage.m_slash, 3);
                Assert.Equal(6f, attack.m_damage.m_fire, 3);
                Assert.Equal(1.5f, attack.m_staggerMultiplier, 3);
                Humanoid body = (Humanoid)boar;
                // A real weapon is given to the boar so StartAttack has an item whose attack
                // interval (3 s) and last attack time can be read. The asserted -1 reflects the
                // attack speed bonus.
                body.m_rightItem = Item("GC_Leash_DeerHide");
                body.m_rightItem.m_shared.m_aiAttackInterval = 3f;
                body.StartAttack(foe, false);
                Assert.Equal(-1f, body.m_rightItem.m_lastAttackTime, 3);
                // Half of the slash and frost, the frost halved again, no fire or poison: 4 + 2.5 taken; a quarter of 38 back.
                var bite = new HitData { m_damage = { m_slash = 8f, m_frost = 10f, m_fire = 10f, m_poison = 10f } };
                bite.SetAttacker(foe);
                boar.Damage(bite);
                // 38 raw damage arrives in the bite. After resistance, halving and immunity, 6.5
                // is taken, leaving 3.5. Thorns return 25 % of the 38, which is 9.5 to the foe.
                Assert.Equal(3.5f, boar.GetHealth(), 3);
                Assert.Equal(30.5f, foe.GetHealth(), 3);
                var strike = new HitData { m_damage = { m_slash = 20f } };
                strike.SetAttacker(boar);
                foe.Damage(strike);
                // Life steal of 10 % on a 20 slash strike heals the boar by 2, from 3.5 to 5.5.
                Assert.Equal(5.5f, boar.GetHealth(), 3);
            }
            finally { CleanUp(boar, foe); }
        }

        [Fact]
        public void TheHolderCarriesMoreMovesFasterAndTamesQuicker()
        {
            // The carry weight is read before the leash so that only the bond's addition is
            // measured.
            float carry = Me.GetMaxCarryWeight();
            Character boar = Leashed(("GC_LeashBondCarry", 100f), ("GC_LeashBondSpeed", 15f), ("GC_LeashSwim", 50f),
                ("GC_LeashBondStealth", 50f), ("GC_LeashTamer", 40f), ("GC_LeashDurability", 20f));
            Character wild = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(-3f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            try
            {
                World.Frames(60);
                // Carry 100 is scaled by the game's carry weight rate, not added raw.
                Assert.Equal(carry + 100f * Game.m_carryWeightRate, Me.GetMaxCarryWeight(), 3);
                // Each status-effect modifier is applied to a neutral value: speed 1 × 1.15, swim
                // stamina 10 × 0.5, stealth 1 × 0.5.
                float speed = 1f, stamina = 10f, stealth = 1f;
                Me.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                Me.GetSEMan().ModifySwimStaminaUsage(10f, ref stamina);
                Me.GetSEMan().ModifyStealth(1f, ref stealth);
                Assert.Equal(1.15f, speed, 3);
                Assert.Equal(5f, stamina, 3);
                Assert.Equal(0.5f, stealth, 3);
                ItemDrop.ItemData leash = Me.GetInventory().GetItemAt(0, 0);
                // Durability 20 adds flat to the leash's max durability.
                Assert.Equal(Item("GC_Leash_DeerHide").GetMaxDurability() + 20f, leash.GetMaxDurability(), 3);
                Tameable taming = wild.GetComponent<Tameable>();
                // Measures how much taming time a fixed 3-second decrease really removes, so the
                // tamer bonus shows as a ratio.
                float Taken()
                {
                    float before = taming.GetRemainingTime();
                    taming.DecreaseRemainingTime(3f);
                    return before - taming.GetRemainingTime();
                }
                // Taken first with the bond active. CleanUp then drops the link and the leash, and
                // the second measure runs without it. Tamer 40 means bonded is 1.4 times the
                // unbonded amount.
                float bonded = Taken();
                CleanUp();
                World.Frames(60);
                Assert.Equal(bonded / 1.4f, Taken(), 3);
            }
            finally { CleanUp(boar, wild); }
        }

        [Fact]
        public void OurEffectsStayOnOurItemsWithTheirShardsAndStars()
        {
            ItemDrop.ItemData leash = Item("GC_Leash_DeerHide"), sword = Item("Resin");
            // The whole m_shared object is replaced, not its fields, so the Resin prefab's shared
            // data is left as it was. The sword item then counts as a one-handed weapon.
            sword.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_testsword", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_maxStackSize = 1 };
            var all = MagicItemEffectDefinitions.AllDefinitions;
            // Registers a plain effect through the public API to show that other effects keep off
            // leashes, just as leash effects keep off weapons.
            Assert.Equal("TestSharpness", API.AddMagicEffect("{\"Type\":\"TestSharpness\",\"ValuesPerRarity\":{\"Magic\":{\"MinValue\":1,\"MaxValue\":2,\"Increment\":1}}}"));
            try
            {
                Assert.True(all["TestSharpness"].CheckRequirements(sword, null));
                Assert.False(all["TestSharpness"].CheckRequirements(leash, null));
                Assert.False(all["GC_LeashAnimalDamage"].CheckRequirements(sword, null));
                // A red shard on a leash maps to AnimalHealth, worth 30 at Epic, while a weapon
                // gets no leash shard effect at all.
                ShardEffectDefinition red = Shards.GetShardEffect(leash, ShardColor.Red);
                Assert.Equal("GC_LeashAnimalHealth", red.EffectType);
                Assert.Equal(30f, red.ValuesPerRarity[ItemRarity.Epic]);
                Assert.Null(Shards.GetShardEffect(sword, ShardColor.Red));
                // Effects have star tiers: Revive is tier 3, Steadfast 2, Range 0.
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
                // Without cheats, the command must create nothing.
                World.Cheats(false);
                GameHost.RunCommand("gc_einzigartig sleipnir");
                Assert.Empty(inventory.GetAllItems());
                World.Cheats(true);
                GameHost.RunCommand("gc_einzigartig");
                // The listing without arguments names each unique with its rarity and the leash it
                // sits on.
                Assert.Contains(Console.instance.m_output, l => l.StartsWith("GC_SleipnirsReins (Legendary, ") && l.EndsWith(" auf GC_Leash_TrollHide"));
                // A short name and a quality are accepted. The made item carries quality 3, the
                // unique's legendary ID, and the effects it grants, such as holder speed 15.
                GameHost.RunCommand("gc_einzigartig sleipnir 3");
                ItemDrop.ItemData reins = inventory.GetAllItems().Single();
                Assert.Equal(3, reins.m_quality);
                Assert.Contains("\"LegendaryID\":\"GC_SleipnirsReins\"", LeashMagic.JsonOf(reins));
                Assert.Equal(15f, LeashMagic.Read(reins).HolderSpeed);
                // Resin is added until AddItem fails, so the inventory is full and the next unique
                // is dropped in front of the player.
                while (inventory.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 50)) { }
                GameHost.RunCommand("gc_einzigartig GC_Gleipnir");
                Assert.Contains("gc_einzigartig: Inventar voll, GC_Gleipnir liegt vor dir.", Console.instance.m_output);
                // The dropped Gleipnir is found by its custom data and destroyed, so no stray
                // world item is left behind.
                Object.Destroy(Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_customData.Values.Any(v => v.Contains("GC_Gleipnir"))).gameObject);
                GameHost.RunCommand("gc_einzigartig freki");
                // An unknown name is refused with a message.
                Assert.Contains(Console.instance.m_output, l => l.StartsWith("gc_einzigartig: „freki“ gibt es nicht."));
            }
            finally { inventory.m_inventory.Clear(); }
        }

        [Fact]
        public void BossScalingTakesAtLeastTenPercentWithEpicLoot()
        {
            // The config value is saved and restored in finally, because the setting is global.
            bool automatic = BossScaling.Automatic.Value;
            BossScaling.Automatic.Value = true;
            Character foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(-30f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            try
            {
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                // Ticks after setting the global key, and again after removing it, so the scaling
                // reads the new key state before the hit and after cleanup.
                Engine.Tick(3f);
                var hit = new HitData { m_damage = { m_slash = 11f } };
                hit.SetAttacker(Me);
                foe.Damage(hit);
                // The 11 slash hit from the player leaves the foe at exactly 30, which pins how
                // much the scaling removes.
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
            // The incinerator is placed far from the other tests' objects so dust drops found by
            // name come only from it.
            Vector3 at = new Vector3(0f, 0f, 600f);
            Incinerator incinerator = Object.Instantiate(ZNetScene.instance.GetPrefab("incinerator"), at, Quaternion.identity).GetComponent<Incinerator>();
            Inventory buffer = incinerator.m_container.GetInventory();
            // Burns one magic leash and counts the Epic dust it gives back, both dropped on the
            // ground and left in the incinerator's container. The drops are destroyed so the next
            // call counts afresh.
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
                // Min and max are both 50 %, so the return is fixed, not random, while one coil
                // stands next to the incinerator.
                Coils.EpicMin.Value = 50f;
                Coils.EpicMax.Value = 50f;
                Object.Instantiate(ZNetScene.instance.GetPrefab(Coils.PrefabNames[0]), at + Vector3.right, Quaternion.identity);
                // Half of three dust, rounded down.
                Assert.Equal(1, Burn(new[] { ("GC_LeashRange", 2f), ("GC_LeashPull", 20f), ("GC_LeashGentle", 20f) }));
                Coils.EpicMin.Value = 0f;
                Coils.EpicMax.Value = 100f;
                // Two more coils are placed one unit apart, making a chain of three with the
                // first.
                Object.Instantiate(ZNetScene.instance.GetPrefab(Coils.PrefabNames[1]), at + 2f * Vector3.right, Quaternion.identity);
                Object.Instantiate(ZNetScene.instance.GetPrefab(Coils.PrefabNames[2]), at + 3f * Vector3.right, Quaternion.identity);
                // The whole chain lifts the lower bound to the upper one.
                Assert.Equal(2, Burn(new[] { ("GC_LeashRange", 2f), ("GC_LeashPull", 20f) }));
            }
            finally
            {
                // The coil settings are global config values, so they are restored.
                Coils.EpicMin.Value = min;
                Coils.EpicMax.Value = max;
            }
        }

        [Fact]
        public void LeashLinesGoThroughTheTooltipEditorAndBarSlotsShowTheRarity()
        {
            ItemDrop.ItemData leash = Magic(Item("GC_Leash_DeerHide"), ("GC_LeashRange", 2f));
            // The length line the leash's own tooltip patch produces for tier 0 and quality 1.
            string length = LeashTooltipPatch.Lines(leash, GC.Server.Leash.Plugin.Tiers[0], 1)[0];
            try
            {
                string tip = leash.GetTooltip();
                // The tooltip must hold that line exactly once, so the magic tooltip neither drops
                // nor repeats it, and the effect line shows its value.
                Assert.Single(tip.Split('\n'), l => l == length);
                Assert.Contains("\n$gc_me_range 2", tip);
                // With the loot mod's tooltip disabled, the leash line must still appear exactly
                // once.
                ItemTooltip.Disabled = true;
                Assert.Single(leash.GetTooltip().Split('\n'), l => l == length);
                // A magic leash in the first leash bar slot turns on the slot's magicItem
                // background. A plain leash in the same slot turns it off again.
                LeashBar.Of(Me).AddItem(leash, new Vector2i(0, 0));
                World.Frames();
                Transform background = GameObject.Find("GC_LeashSlot1").transform.Find("magicItem");
                Assert.True(background.gameObject.activeSelf);
                LeashBar.Of(Me).m_inventory.Clear();
                LeashBar.Of(Me).AddItem(Item("GC_Leash_DeerHide"), new Vector2i(0, 0));
                World.Frames();
                Assert.False(background.gameObject.activeSelf);
            }
            finally
            {
                ItemTooltip.Disabled = false;
                LeashBar.Of(Me).m_inventory.Clear();
            }
        }

        [Fact]
        public void AMagicSaddleGivesItsMountMoreStaminaThatLastsLonger()
        {
            Character lox = Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            lox.SetTamed(true);
            Sadle sadle = lox.GetComponentInChildren<Sadle>();
            // Max stamina and regen are read from the tamed lox before the saddle, as the base for
            // the factors below.
            float max = sadle.GetMaxStamina(), regen = sadle.m_staminaRegen;
            // The two StaminaSave entries add up to 95 %, which is held at 90 %.
            ItemDrop.ItemData saddle = Magic(Item("SaddleLox"), ("GC_SaddleStamina", 50f), ("GC_SaddleStaminaSave", 60f), ("GC_SaddleStaminaSave", 35f), ("GC_SaddleStaminaRegen", 100f));
            Me.GetInventory().AddItem(saddle, new Vector2i(2, 2));
            try
            {
                // Using the saddle on the tame lox fits it, and stamina 50 gives a max of base ×
                // 1.5.
                Assert.True(lox.GetComponent<Tameable>().UseItem(Me, saddle));
                Assert.Equal(max * 1.5f, sadle.GetMaxStamina(), 3);
                // 95 % saved is held at 90: a tenth of the drain stays.
                sadle.UseStamina(100f);
                // Only a tenth of the 100 drain is taken, so stamina drops by 10.
                Assert.Equal(max * 1.5f - 10f, sadle.GetStamina(), 3);
                sadle.UpdateStamina(0.25f);
                // Regen 100 doubles the gain: twice the base regen over 0.25 s. m_staminaRegen
                // itself stays at its base value.
                Assert.Equal(max * 1.5f - 10f + 2f * regen * 0.25f, sadle.GetStamina(), 3);
                Assert.Equal(regen, sadle.m_staminaRegen);
            }
            finally { CleanUp(lox); }
        }

        [Fact]
        public void SaddleUniquesPassTheEffectLockOnceTheirBossIsDown()
        {
            // Only the fourth rarity weight is non-zero, so every roll takes that rarity.
            var table = new LootTable { Object = "Test", Loot = { new LootDrop { Item = "SaddleLox", Rarity = new[] { 0f, 0f, 0f, 1f, 0f, 0f } } } };
            // With the dragon's key set, the roll must pick the saddle unique tied to that boss.
            // The key is removed in finally.
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            try
            {
                GameObject drop = LootRoller.RollLootTableInternal(table, 1, "Test", new Vector3(0f, 0f, -300f), true).Single();
                Assert.Contains("\"LegendaryID\":\"GC_GranisSaddle\"", LeashMagic.JsonOf(drop.GetComponent<ItemDrop>().m_itemData));
                // The rolled drop is destroyed so it stays out of later tests.
                Object.Destroy(drop);
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_dragon"); }
        }
    }
}
