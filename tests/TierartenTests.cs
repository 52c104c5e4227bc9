/*
 * Tests the animal species feature: per-species settings and menu rows, and taming of extra kinds
 * on their own food. It also covers pale cloned young that grow into adults, extra stars at birth
 * and on wild spawns, and a bear turning into an Unbjorn after rotten meat. Further tests check
 * peace between tame and wild animals of a kind, multiplied level loot, fighting young, bear
 * saddles and the star display. Each test starts and ends with Done, which detaches every leash,
 * destroys the objects made and resets the bear switch and the player's ride, items, skills, care
 * skill value and position. Spawn, Drop, Item and Leash build the animals, ground items, inventory
 * items and leash links the tests act on.
 */
using System.Collections.Generic;
using System.Linq;
using GC.Server.Leash;
using UnityEngine;
using Xunit;

namespace GC.Tests
{
    public class TierartenTests
    {
        public TierartenTests()
        {
            World.Start();
            // Running Done first gives every test the same starting state, whatever ran before it.
            Done();
        }

        static Player Me => Player.m_localPlayer;
        static string Said => GameHost.LastMessage;

        static Character Spawn(string prefab, Vector3 at, bool tamed = true)
        {
            Character animal = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
            // SetTamed is also called with false, so tamed: false explicitly marks an animal as
            // wild.
            animal.SetTamed(tamed);
            return animal;
        }

        // An item of the prefab lying on the ground.
        static ItemDrop Drop(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<ItemDrop>();

        static ItemDrop.ItemData Item(string prefab)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            // The prefab's item data is cloned so the inventory copy does not share the prefab's
            // instance, and m_dropPrefab is set from the prefab it came from.
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            // Each item goes into column = current item count on row 0, so successive items land
            // in free slots while the row has room.
            Me.GetInventory().AddItem(item, new Vector2i(Me.GetInventory().GetAllItems().Count, 0));
            return item;
        }

        // The animal on a deer hide leash held by the player; with hold false the leash is put away after.
        static void Leash(Character animal, bool hold = true)
        {
            ItemDrop.ItemData leash = Item("GC_Leash_DeerHide");
            // The leash is equipped before interacting, because interacting with a leash in hand
            // is what links the animal.
            Me.EquipItem(leash);
            animal.GetComponent<Tameable>().Interact(Me, false, false);
            if (!hold) Me.UnequipAllItems();
        }

        // Leashes off, the given objects gone, the player and the bear switch as at the start.
        static void Done(params Component[] made)
        {
            // Loops over a copy, so detaching can change Links.Active without breaking the loop.
            foreach (Link link in Links.Active.ToList()) Links.Detach(link, null);
            foreach (Component c in made) if (c != null) Object.Destroy(c.gameObject);
            Species.Bear.Tameable.Value = false;
            // Clearing the attachment and the doodad controller directly undoes a ride started by
            // a saddle test.
            if (Me.IsAttached()) Me.m_attached = false;
            Me.m_doodadController = null;
            Me.UnequipAllItems();
            Me.GetInventory().m_inventory.Clear();
            Me.GetSkills().m_levels.Clear();
            // The care skill value kept on the player's ZDO is reset alongside the vanilla skills.
            Me.m_nview.GetZDO().Set(Care.SkillHash, 0f);
            Me.transform.position = Vector3.zero;
            World.Frames();
        }

        [Fact]
        public void SpeciesSettingsAndMenuRows()
        {
            // The species settings and the young-fighter settings share one section. By default
            // deer are not tameable and lox cap at level 300.
            Assert.Equal("14 - Animal Species", Species.WildChance.Definition.Section);
            Assert.Equal("14 - Animal Species", YoungFighters.DamagePercent.Definition.Section);
            Assert.False(Species.Deer.Tameable.Value);
            Assert.Equal(300, Species.Lox.MaxLevel.Value);
            Ui.Open();
            try
            {
                // A kind's row is labelled with its display name: Bjorn as Bear, Unbjorn as
                // Unbjørn, Other as Other animals, and every other kind by its key, each followed
                // by max level.
                var shown = new System.Collections.Generic.Dictionary<string, string> { ["Bjorn"] = "Bear", ["Unbjorn"] = "Unbjørn", ["Other"] = "Other animals" };
                foreach (Species.Kind kind in Species.All)
                    Ui.Row((shown.TryGetValue(kind.Key, out string name) ? name : kind.Key) + " max level");
                foreach (string row in new[] { "Tameable bears", "Tameable seals", "Five-star chance", "Young animal damage", "Rotten meat death" })
                    Ui.Row(row);
            }
            finally { Ui.Close(); }
        }

        [Fact]
        public void ExtraKindsTameOnTheirFood()
        {
            Character bear = Spawn("Bjorn", new Vector3(30f, 0f, 0f), tamed: false);
            Character unbjorn = Spawn("Unbjorn", new Vector3(-30f, 0f, 0f), tamed: false);
            Character hare = Spawn("Hare", new Vector3(0f, 0f, 30f), tamed: false);
            Character neck = Spawn("Neck", new Vector3(0f, 0f, -30f), tamed: false);
            Tameable bearTame = bear.GetComponent<Tameable>(), unTame = unbjorn.GetComponent<Tameable>(), hareTame = hare.GetComponent<Tameable>();
            ItemDrop carrot = null, fish = null;
            try
            {
                // Honey counts as bear food; raspberries do not.
                Assert.Contains(Species.Bear.AllFood, f => f.name == "Honey");
                Assert.DoesNotContain(Species.Bear.AllFood, f => f.name == "Raspberry");
                // With bear taming off there is no hover text, and eating honey only sets the
                // timer to 1800. After the switch the next update counts it down to 1794, so the
                // countdown runs only while the switch is on.
                Assert.Equal("", bearTame.GetHoverText());
                Assert.Equal("", hareTame.GetHoverText());
                bearTame.OnConsumedItem(Drop("Honey", bear.transform.position));
                bearTame.TamingUpdate();
                Assert.Equal(1800f, bearTame.GetRemainingTime());
                Species.Bear.Tameable.Value = true;
                Species.Hare.Tameable.Value = true;
                Assert.NotEqual("", bearTame.GetHoverText());
                bearTame.TamingUpdate();
                Assert.Equal(1794f, bearTame.GetRemainingTime());
                // Lox meat sets the Unbjorn's timer to 1800, but an update leaves it there and no
                // hover text appears.
                unTame.OnConsumedItem(Drop("LoxMeat", unbjorn.transform.position));
                unTame.TamingUpdate();
                Assert.Equal(1800f, unTame.GetRemainingTime());
                Assert.Equal("", unTame.GetHoverText());

                // The hare walks to its carrot, eats, and tames at half speed in its own steps.
                carrot = Drop("Carrot", hare.transform.position + new Vector3(3f, 0f, 0f));
                // 150 frames are enough for the hare to walk to the carrot three units away and
                // eat it, which destroys the carrot.
                World.Frames(150);
                Assert.True(carrot == null);
                Assert.False(hareTame.IsHungry());
                // From 100 seconds left, one update leaves 98.5; set to 1, the next update
                // finishes taming.
                hare.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 100f);
                hareTame.TamingUpdate();
                Assert.Equal(98.5f, hareTame.GetRemainingTime());
                hare.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 1f);
                hareTame.TamingUpdate();
                Assert.True(hare.IsTamed());

                // A skittish neck stops fleeing while its food lies near.
                MonsterAI ai = (MonsterAI)neck.GetBaseAI();
                // Zero speed keeps the neck five units from the fish, within the distance the food
                // check covers.
                neck.m_speed = neck.m_runSpeed = 0f;
                Species.Neck.Tameable.Value = true;
                fish = Drop("FishRaw", neck.transform.position + new Vector3(5f, 0f, 0f));
                // After 110 frames with the fish nearby, m_fleeIfNotAlerted is cleared; 110 frames
                // after the fish is destroyed, it is set again.
                World.Frames(110);
                Assert.False(ai.m_fleeIfNotAlerted);
                Object.Destroy(fish.gameObject);
                World.Frames(110);
                Assert.True(ai.m_fleeIfNotAlerted);
            }
            finally
            {
                Species.Hare.Tameable.Value = Species.Neck.Tameable.Value = false;
                Done(bear, unbjorn, hare, neck, carrot, fish);
            }
        }

        [Fact]
        public void NewYoungAreClonedPaleAndGrow()
        {
            // For each of these kinds, the young prefab must grow into the first adult prefab,
            // carry the kind's child scale and name, be the adult's offspring, and have material
            // saturation -1/3, compared to three places.
            foreach (Species.Kind kind in new[] { Species.Neck, Species.Deer, Species.Hare, Species.Seal })
            {
                GameObject young = ZNetScene.instance.GetPrefab(kind.Child.Prefab), adult = ZNetScene.instance.GetPrefab(kind.Prefabs[0]);
                Assert.Equal(adult, young.GetComponent<Growup>().m_grownPrefab);
                Assert.Equal(kind.Child.Scale, young.transform.localScale.x);
                Assert.Equal(kind.Child.Name, young.GetComponent<Character>().m_name);
                Assert.Equal(young, adult.GetComponent<Procreation>().m_offspring);
                Assert.Equal(-1f / 3f, young.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.GetFloat("_Saturation"), 3);
            }
            GameObject cub = ZNetScene.instance.GetPrefab(Species.CubPrefab);
            Assert.Equal(cub, ZNetScene.instance.GetPrefab("Bjorn").GetComponent<Procreation>().m_offspring);
            // The bear cub is Bjorn's offspring with 400/3 health; Unbjorn has no Procreation at
            // all, so it never breeds.
            Assert.Equal(400f / 3f, cub.GetComponent<Character>().m_health, 2);
            Assert.Null(ZNetScene.instance.GetPrefab("Unbjorn").GetComponent<Procreation>());

            Character doe = Spawn("Deer", new Vector3(40f, 0f, 0f)), buck = Spawn("Deer", new Vector3(41f, 0f, 0f));
            Character fawn = Spawn("GC_Deer_Fawn", new Vector3(40f, 0f, 5f));
            Ragdoll ragdoll = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf_ragdoll")).GetComponent<Ragdoll>();
            Procreation procreation = doe.GetComponent<Procreation>();
            try
            {
                // Consuming null marks both deer as fed. Procreate does nothing while deer taming
                // is off, and makes the doe pregnant once it is on.
                doe.GetComponent<Tameable>().OnConsumedItem(null);
                buck.GetComponent<Tameable>().OnConsumedItem(null);
                procreation.Procreate();
                Assert.False(procreation.IsPregnant());
                Species.Deer.Tameable.Value = true;
                procreation.Procreate();
                Assert.True(procreation.IsPregnant());
                // A fawn's ragdoll is scaled to 0.5, and the same scale is stored on the ragdoll's
                // ZDO.
                fawn.OnRagdollCreated(ragdoll);
                Assert.Equal(0.5f, ragdoll.transform.localScale.x);
                Assert.Equal(0.5f, ragdoll.m_nview.GetZDO().GetFloat(GC.Shared.GcKeys.RagdollScaleHash));
            }
            finally
            {
                Species.Deer.Tameable.Value = false;
                Done(doe, buck, fawn, ragdoll);
            }
        }

        [Fact]
        public void StarsAtBirthAreToldToTheBreeder()
        {
            Character mother = Spawn("Boar", new Vector3(50f, 0f, 0f)), father = Spawn("Boar", new Vector3(51f, 0f, 0f));
            Procreation procreation = mother.GetComponent<Procreation>();
            // A zero pregnancy duration lets the second Procreate give birth right after the first
            // one starts the pregnancy, with a frame in between.
            procreation.m_pregnancyDuration = 0f;
            // The mother records the local player's session as feeder, with skill 100; the birth
            // message goes to that feeder.
            mother.m_nview.GetZDO().Set(Care.FeederHash, Links.Session(Me));
            mother.m_nview.GetZDO().Set(Care.FeederSkillHash, 100f);
            mother.GetComponent<Tameable>().OnConsumedItem(null);
            father.GetComponent<Tameable>().OnConsumedItem(null);
            var before = Object.FindObjectsOfType<Character>().ToList();
            Character piglet = null;
            try
            {
                // A 100 percent first-star chance makes the piglet level 2, that is one star.
                Species.StarChance1.Value = 100f;
                procreation.Procreate();
                World.Frames();
                procreation.Procreate();
                // The piglet is the single Character that was not there before the births.
                piglet = Object.FindObjectsOfType<Character>().Single(c => !before.Contains(c));
                Assert.Equal(2, piglet.GetLevel());
                Assert.Contains(GameHost.Messages, m => m.Text.Contains("was born with a star!"));
                // The species-tell RPC turns a known key and a name into a message: gcs_star_egg3
                // with Ei gives the three-star egg text. The unknown key after it adds no new
                // message, so the last message is still the egg text.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "GC_SpeciesTell", "gcs_star_egg3", "Ei");
                Assert.Contains("A Ei with three stars was laid!", Said);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "GC_SpeciesTell", "gcls_other", "Ei");
                Assert.Contains("A Ei with three stars was laid!", Said);
            }
            finally
            {
                Species.StarChance1.Value = 1f;
                Done(mother, father, piglet);
            }
        }

        [Fact]
        public void WildTwoStarSpawnsMayGetMoreStars()
        {
            Character tame = Spawn("Boar", new Vector3(60f, 0f, 0f)), wild = null;
            var before = Object.FindObjectsOfType<Character>().ToList();
            try
            {
                // With a 100 percent wild chance, a Greydwarf spawned at level 3 ends at level 4
                // to 6. A tame boar set to level 3 stays at 3, and a boar spawned at level 2 keeps
                // level 2.
                Species.WildChance.Value = 100f;
                SpawnSystem.Spawn(new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"), m_minLevel = 3, m_maxLevel = 3 }, new Vector3(60f, 0f, 5f), false);
                wild = Object.FindObjectsOfType<Character>().Single(c => !before.Contains(c));
                Assert.InRange(wild.GetLevel(), 4, 6);
                tame.SetLevel(3);
                Assert.Equal(3, tame.GetLevel());
                SpawnSystem.Spawn(new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Boar"), m_minLevel = 2, m_maxLevel = 2 }, new Vector3(60f, 0f, 5f), false);
                Assert.Equal(2, Object.FindObjectsOfType<Character>().Single(c => !before.Contains(c) && c != wild).GetLevel());
            }
            finally
            {
                Species.WildChance.Value = 1f;
                // Also removes every Character spawned during the test, found as those missing
                // from the earlier list.
                Done(Object.FindObjectsOfType<Character>().Where(c => !before.Contains(c)).Append(tame).ToArray());
            }
        }

        [Fact]
        public void BearOnRottenMeatTurnsIntoAnUnbjornOrDies()
        {
            Species.Bear.Tameable.Value = true;
            Character bear = Spawn("Bjorn", new Vector3(3f, 0f, 0f)), other = Spawn("Bjorn", new Vector3(-3f, 0f, 0f));
            ZDO zdo = bear.m_nview.GetZDO();
            Character unbjorn = null;
            var before = Object.FindObjectsOfType<Character>().ToList();
            try
            {
                // Level 3, care level 20, experience 7, a saddle, the name Brumm and a leash are
                // set so the transformation can be checked to carry each of them over.
                bear.SetLevel(3);
                zdo.Set(Care.LevelHash, 20f);
                zdo.Set(AnimalExperience.XpHash, 7f);
                zdo.Set(ZDOVars.s_haveSaddleHash, true);
                bear.GetComponent<Tameable>().SetText("Brumm");
                Leash(bear);
                bear.GetComponent<Tameable>().OnConsumedItem(Drop("RottenMeat", bear.transform.position));
                // Rotten meat schedules the change 1800 seconds ahead in ZNet time ticks; the
                // range allows up to one second (10,000,000 ticks) between scheduling and this
                // check.
                long due = ZNet.instance.GetTime().AddSeconds(1800).Ticks;
                Assert.InRange(zdo.GetLong(Species.TransformHash), due - 10000000L, due);
                // Tick 1 makes the change overdue, and a death chance of 0 makes the bear survive
                // as an Unbjorn on the next 5-second engine tick.
                zdo.Set(Species.TransformHash, 1L);
                Species.TransformDeath.Value = 0f;
                Engine.Tick(5f);
                World.Frames();
                // The bear object is destroyed, so its Unity reference compares equal to null
                // after the frame.
                Assert.True(bear == null);
                unbjorn = Object.FindObjectsOfType<Character>().Single(c => c.m_name == Species.UnbjornName);
                ZDO now = unbjorn.m_nview.GetZDO();
                Assert.Equal(3, unbjorn.GetLevel());
                Assert.True(unbjorn.IsTamed());
                Assert.Equal(20f, now.GetFloat(Care.LevelHash));
                Assert.Equal(7f, now.GetFloat(AnimalExperience.XpHash));
                Assert.Equal("Brumm", unbjorn.GetHoverName());
                Assert.NotNull(Links.ForAnimal(unbjorn));
                // The bear saddle ends up as an item on the ground, not on the Unbjorn.
                Assert.Contains(ItemDrop.s_instances, d => d != null && Utils.GetPrefabName(d.gameObject) == "GC_SaddleBjorn");
                Assert.Contains("Brumm ate rotten meat and turned into an Unbjørn!", Said);

                // With a death chance of 100 the second bear dies instead, so exactly one Unbjorn
                // still exists.
                Species.TransformDeath.Value = 100f;
                other.m_nview.GetZDO().Set(Species.TransformHash, 1L);
                Engine.Tick(5f);
                World.Frames();
                Assert.True(other == null);
                Assert.Single(Object.FindObjectsOfType<Character>(), c => c.m_name == Species.UnbjornName);
                Assert.Contains("did not survive the rotten meat.", Said);
            }
            finally
            {
                // Puts the death chance back to 75 for the other tests.
                Species.TransformDeath.Value = 75f;
                foreach (ItemDrop drop in ItemDrop.s_instances.ToList()) if (drop != null) Object.Destroy(drop.gameObject);
                Done(bear, other, unbjorn);
            }
        }

        [Fact]
        public void TameAndWildOfAKindKeepPeaceUnlessProvoked()
        {
            Character tame = Spawn("Boar", new Vector3(70f, 0f, 0f)), wild = Spawn("Boar", new Vector3(72f, 0f, 0f), tamed: false);
            Character unbjorn = Spawn("Unbjorn", new Vector3(70f, 0f, 5f)), wildUnbjorn = Spawn("Unbjorn", new Vector3(72f, 0f, 5f), tamed: false);
            Character bear = Spawn("Bjorn", new Vector3(70f, 0f, 10f)), wildBear = Spawn("Bjorn", new Vector3(72f, 0f, 10f), tamed: false);
            foreach (Character c in new[] { tame, wild, unbjorn, wildUnbjorn, bear, wildBear }) c.m_speed = c.m_runSpeed = 0f;
            try
            {
                // Tame and wild boars are not enemies, nor are tame and wild bears; tame and wild
                // Unbjorns stay enemies.
                Assert.False(BaseAI.IsEnemy(tame, wild));
                Assert.False(BaseAI.IsEnemy(bear, wildBear));
                Assert.True(BaseAI.IsEnemy(unbjorn, wildUnbjorn));
                var hit = new HitData { m_damage = { m_slash = 1f } };
                // A hit from the wild boar makes the pair enemies; 31 seconds of engine time
                // later, the provocation has passed.
                hit.SetAttacker(wild);
                tame.Damage(hit);
                Assert.True(BaseAI.IsEnemy(tame, wild));
                Engine.Tick(31f);
                Assert.False(BaseAI.IsEnemy(tame, wild));
                Me.transform.position = tame.transform.position;
                Leash(tame);
                // Giving the leash link the wild boar as attack target makes the wild boar treat
                // the tame one as an enemy again.
                Links.ForAnimal(tame).AttackTarget = wild;
                Assert.True(BaseAI.IsEnemy(wild, tame));
            }
            finally { Done(tame, wild, unbjorn, wildUnbjorn, bear, wildBear); }
        }

        [Fact]
        public void LevelLootIsMultipliedAndDroppedInStacks()
        {
            Character boar = Spawn("Boar", new Vector3(80f, 0f, 0f));
            // Care level 100 raises the amounts of entries that have no level multiplier.
            boar.m_nview.GetZDO().Set(Care.LevelHash, 100f);
            CharacterDrop drop = boar.GetComponent<CharacterDrop>();
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("RawMeat"), m_amountMin = 40, m_amountMax = 40, m_levelMultiplier = false });
            World.Frames();
            try
            {
                // Forty rolls of a fixed 40-meat entry: some stay at 40, some reach 80 or more,
                // and none goes over Species.MaxLootPerEntry.
                List<int> counts = Enumerable.Range(0, 40).Select(_ => drop.GenerateDropList()[0].Value).ToList();
                Assert.Contains(40, counts);
                Assert.Contains(counts, n => n >= 80);
                Assert.True(counts.Max() <= Species.MaxLootPerEntry);
                bool stacked = false;
                // The drops are random, so up to 30 deaths are tried. Each death spills either
                // single meat items or, once stacked, exactly two piles, one of them 50.
                for (int i = 0; i < 30 && !stacked; i++)
                {
                    drop.OnDeath();
                    List<ItemDrop> meat = ItemDrop.s_instances.Where(d => d != null && Utils.GetPrefabName(d.gameObject) == "RawMeat").ToList();
                    stacked = meat.Any(d => d.m_itemData.m_stack == 50);
                    Assert.True(stacked ? meat.Count == 2 : meat.All(d => d.m_itemData.m_stack == 1));
                    meat.ForEach(d => Object.DestroyImmediate(d.gameObject));
                }
                Assert.True(stacked);
            }
            finally { Done(boar); }
        }

        [Fact]
        public void TameYoungFightWithAShareOfTheDamage()
        {
            // The start log must name the young kinds that fight, bear cub included.
            Assert.Contains("Jungtiere kämpfen mit (Boar_piggy, Wolf_cub, Lox_Calf, Asksvin_hatchling, Moose_calf, dazu das Bärenjunge)", World.Log);
            Character calf = Spawn("Lox_Calf", new Vector3(90f, 0f, 0f));
            Character foe = Spawn("Greydwarf", new Vector3(93f, 0f, 0f), tamed: false);
            MonsterAI ai = Assert.IsType<MonsterAI>(calf.GetBaseAI());
            try
            {
                // The calf gets the adult lox's default items, its attacks.
                Assert.Equal(ZNetScene.instance.GetPrefab("Lox").GetComponent<Humanoid>().m_defaultItems, ((Humanoid)calf).m_defaultItems);
                ai.m_updateTargetTimer = 0f;
                ai.UpdateTarget((Humanoid)calf, 0.1f, out _, out _);
                // A tame calf targets the Greydwarf three units away, and its 40-slash hit leaves
                // the foe at 30 health.
                Assert.Equal(foe, ai.m_targetCreature);
                var hit = new HitData { m_damage = { m_slash = 40f } };
                hit.SetAttacker(calf);
                foe.Damage(hit);
                Assert.Equal(30f, foe.GetHealth());
                // With the feature off the calf finds no target; a calf that is no longer tame
                // gets m_aiCannotTargetOthers and no target either.
                YoungFighters.Enabled.Value = false;
                ai.m_updateTargetTimer = 0f;
                ai.UpdateTarget((Humanoid)calf, 0.1f, out _, out _);
                Assert.Null(ai.m_targetCreature);
                YoungFighters.Enabled.Value = true;
                calf.SetTamed(false);
                ai.UpdateTarget((Humanoid)calf, 0.1f, out _, out _);
                Assert.True(calf.m_aiCannotTargetOthers);
                Assert.Null(ai.m_targetCreature);
            }
            finally
            {
                YoungFighters.Enabled.Value = true;
                Done(calf, foe);
            }
        }

        [Fact]
        public void BearSaddlesAreMadeAtTheForgeAndRidden()
        {
            ItemDrop item = ObjectDB.instance.GetItemPrefab("GC_SaddleBjorn").GetComponent<ItemDrop>();
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == item);
            // The bear saddle is made at the forge, and its recipe stays disabled until bear
            // taming is switched on; the saddle hangs from the Spine_02 bone.
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.False(recipe.m_enabled);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("GC_SaddleUnbjorn"));
            Assert.Equal("Spine_02", ZNetScene.instance.GetPrefab("Bjorn").GetComponent<Tameable>().m_saddle.transform.parent.name);
            Species.Bear.Tameable.Value = true;
            Assert.True(recipe.m_enabled);
            Character bear = Spawn("Bjorn", new Vector3(2f, 0f, 0f));
            Tameable tame = bear.GetComponent<Tameable>();
            try
            {
                // Using the saddle on the bear succeeds; the hover text then offers Ride, and
                // interacting attaches the player with the saddle as controller.
                Assert.True(tame.UseItem(Me, Item("GC_SaddleBjorn")));
                Assert.Contains("[<color=yellow><b>$KEY_Use</b></color>] Ride", tame.GetHoverText());
                Assert.True(tame.Interact(Me, false, false));
                Assert.True(Me.IsAttached());
                Assert.Equal(tame.m_saddle, Me.GetDoodadController());
            }
            finally { Done(bear); }
        }

        [Fact]
        public void StarsAreCappedShownAndColoured()
        {
            // An EnemyHud given two template huds from Hud, named Base and Boss, so the template
            // in use can be read from the gui name.
            var hud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
            hud.m_baseHud = Hud("Base");
            hud.m_baseHudBoss = Hud("Boss");
            Character four = Spawn("Lox", new Vector3(3f, 0f, 0f), tamed: false), seven = Spawn("Lox", new Vector3(-3f, 0f, 0f), tamed: false);
            try
            {
                four.SetLevel(5);
                // Level 20 is capped at 16.
                seven.SetLevel(20);
                Assert.Equal(16, seven.GetLevel());
                seven.SetLevel(8);
                // Level 5 uses the base hud and shows an active four-star row, GC_Stars4; level 8
                // uses the boss hud and shows ★7 after the name.
                World.Frames();
                Assert.StartsWith("Base", hud.m_huds[four].m_gui.name);
                Assert.StartsWith("Boss", hud.m_huds[seven].m_gui.name);
                Transform row = hud.m_huds[four].m_gui.transform.Find("GC_Stars4");
                Assert.True(row.gameObject.activeSelf);
                Assert.Equal(4, row.childCount);
                Assert.Contains("$enemy_lox ★7", hud.m_huds[seven].m_name.text);

                LevelEffects looks = seven.GetComponentInChildren<LevelEffects>();
                // For level 8 the effects hold 7 level setups, the scale is 1.75 × 1.2, hue is
                // 0.25 and saturation 0.45. These colour values are also written to the main
                // renderer's material.
                looks.SetupLevelVisualization(8);
                Assert.Equal(7, looks.m_levelSetups.Count);
                Assert.Equal(1.75f * 1.2f, looks.transform.localScale.x, 3);
                looks.GetColorChanges(out float hue, out float saturation, out float value);
                Assert.Equal(0.25f, hue, 3);
                Assert.Equal(0.45f, saturation, 3);
                Material live = looks.m_mainRender.sharedMaterials[0];
                Assert.Equal((hue, saturation, value), (live.GetFloat("_Hue"), live.GetFloat("_Saturation"), live.GetFloat("_Value")));
                // The wolf's first level setup has scale 1.0525; the log counts 9 creatures that
                // now show three to five stars.
                Assert.Equal(1.0525f, ZNetScene.instance.GetPrefab("Wolf").GetComponentInChildren<LevelEffects>(true).m_levelSetups[0].m_scale, 4);
                Assert.Contains("Tierarten: 9 weitere Kreaturen zeigen jetzt auch drei bis fünf Sterne.", World.Log);
            }
            finally
            {
                Object.Destroy(hud.gameObject);
                Done(four, seven);
            }
        }

        // A health bar with the name and the rows of one and two stars.
        static GameObject Hud(string name)
        {
            var gui = new GameObject(name);
            new GameObject("Name").AddComponent<UnityEngine.UI.Text>().transform.SetParent(gui.transform, false);
            foreach (int stars in new[] { 1, 2 })
            {
                // Rows are named level_2 for one star and level_3 for two, with stars spaced 10
                // units apart.
                var level = new GameObject("level_" + (stars + 1), typeof(RectTransform));
                level.transform.SetParent(gui.transform, false);
                for (int i = 0; i < stars; i++)
                {
                    var star = new GameObject("star", typeof(RectTransform));
                    star.AddComponent<UnityEngine.UI.Image>();
                    star.transform.SetParent(level.transform, false);
                    ((RectTransform)star.transform).anchoredPosition = new Vector2(10f * i, 0f);
                }
            }
            return gui;
        }

        [Fact]
        public void OnePressOnASaddledLeashedBearOnlyMounts()
        {
            Species.Bear.Tameable.Value = true;
            Character bear = Spawn("Bjorn", new Vector3(2f, 0f, 0f));
            Tameable tame = bear.GetComponent<Tameable>();
            try
            {
                // The bear is saddled, then leashed with the leash put away; 60 frames let the
                // link settle.
                tame.UseItem(Me, Item("GC_SaddleBjorn"));
                Leash(bear, hold: false);
                World.Frames(60);
                // Only messages after this count are checked: the press must mount without also
                // showing $hud_tamelove.
                int said = GameHost.Messages.Count;
                Assert.True(tame.Interact(Me, false, false));
                Assert.True(Me.IsAttached());
                Assert.DoesNotContain(GameHost.Messages.Skip(said), m => m.Text.Contains("$hud_tamelove"));
            }
            finally { Done(bear); }
        }
    }
}
