/*
 * Tests unique leashes, whistles and saddles that the gc_einzigartig command makes. Leash effects
 * calm or redirect wild animals, heal and add experience on kills, split or cheat damage to the
 * holder, fetch, forage and speed up pregnancy. Whistle blows command, buff, net, stagger,
 * protect, revive and burn, and Loki's leash spawns illusions. Unique equips the new item, Leashed
 * tames an animal onto it, and Hit builds a slash hit tagged with its attacker. Blow readies every
 * active link and presses block at a hovered foe; the bridge tests use it too. Tests that cover
 * several uniques clean up each tame before leashing the next.
 */
using System.Linq;
using GC.Server.Leash;
using UnityEngine;
using Xunit;
using static GC.Tests.TiereTests;
using Object = UnityEngine.Object;

namespace GC.Tests
{
    public class UniqueEffectsTests
    {
        public UniqueEffectsTests()
        {
            World.Start();
            CleanUp();
        }

        // The unique piece made by gc_einzigartig, held in hand.
        static ItemDrop.ItemData Unique(string key)
        {
            // Cheats are turned on so the command runs. The newest item is taken from the end of
            // the inventory and equipped.
            World.Cheats(true);
            GameHost.RunCommand("gc_einzigartig " + key);
            ItemDrop.ItemData item = Me.GetInventory().GetAllItems().Last();
            Me.EquipItem(item);
            return item;
        }

        // A tame of the prefab on the held unique leash.
        static Character Leashed(string prefab, string key, Vector3 at)
        {
            Unique(key);
            Character animal = Spawn(prefab, at);
            // Interacting with the tame while holding the leash must create a link. One frame then
            // passes before the animal is returned.
            Assert.True(animal.GetComponent<Tameable>().Interact(Me, false, false));
            Assert.NotNull(Links.ForAnimal(animal));
            World.Frames();
            return animal;
        }

        static HitData Hit(Character attacker, float damage)
        {
            var hit = new HitData { m_damage = { m_slash = damage } };
            // The attacker is set so that effects keyed on who struck see the tame or the player
            // as the source.
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void PackPeaceLeavesWildWolvesCalmUntilHit()
        {
            Character tame = Leashed("Wolf", "geri", new Vector3(2f, 0f, 0f));
            Character wild = Spawn("Wolf", new Vector3(10f, 0f, 0f), tamed: false);
            try
            {
                World.Frames(2);
                // The geri leash keeps a wild wolf friendly to both the holder and the tame, until
                // a single 1-point hit from the holder makes it hostile.
                Assert.False(BaseAI.IsEnemy(wild, Me));
                Assert.False(BaseAI.IsEnemy(wild, tame));
                wild.Damage(Hit(Me, 1f));
                Assert.True(BaseAI.IsEnemy(wild, Me));
            }
            finally { CleanUp(tame, wild); }
        }

        [Fact]
        public void WisdomAndReapHealHolderAndAnimalOnAKill()
        {
            Character tame = Leashed("Wolf", "hel", new Vector3(2f, 0f, 0f));
            Character foe = Spawn("Boar", new Vector3(4f, 0f, 0f), tamed: false);
            try
            {
                World.Frames(2);
                // The hel leash writes a reap value of 10 onto the tame's ZDO.
                Assert.Equal(10f, tame.m_nview.GetZDO().GetFloat(LeashUniqueEffects.ReapHash));
                Me.SetHealth(10f);
                tame.SetHealth(1f);
                foe.Damage(Hit(tame, 1000f));
                // When the tame kills the foe, the holder goes from 10 to 10 plus 10 % of max
                // health, and the tame gains at least 20 % of its max.
                Assert.Equal(10f + Me.GetMaxHealth() * 0.1f, Me.GetHealth(), 2);
                Assert.True(tame.GetHealth() >= 1f + tame.GetMaxHealth() * 0.2f);
            }
            finally { Me.SetHealth(Me.GetMaxHealth()); CleanUp(tame, foe); }
            // Wisdom 100 doubles the animal's experience for the kill.
            float killXp = Care.AnimalKillXp.Value;
            // The kill experience is set to 0.2, so the doubled gain expected below is 0.4 times
            // the animal factor and the skill gain rate.
            Care.AnimalKillXp.Value = 0.2f;
            tame = Leashed("Boar", "mimir", new Vector3(2f, 0f, 0f));
            foe = Spawn("Boar", new Vector3(4f, 0f, 0f), tamed: false);
            try
            {
                World.Frames(2);
                foe.Damage(Hit(tame, 1000f));
                Assert.Equal(0.4f * Care.AnimalXpFactor.Value * Game.m_skillGainRate, tame.m_nview.GetZDO().GetFloat(AnimalExperience.XpHash), 3);
            }
            finally { Care.AnimalKillXp.Value = killXp; CleanUp(tame, foe); }
        }

        [Fact]
        public void SpeciesUniquesFireWalkerForageBearGuardAndAntlers()
        {
            Character asksvin = Leashed("Asksvin", "nidhogg", new Vector3(2f, 0f, 0f));
            try
            {
                World.Frames();
                // The nidhogg leash lets the asksvin stand in fire. The check after CleanUp shows
                // that the flag is cleared again when the link goes.
                Assert.True(asksvin.m_tolerateFire);
            }
            finally { CleanUp(asksvin); }
            Assert.False(asksvin.m_tolerateFire);

            Character boar = Leashed("Boar", "saehrimnir", new Vector3(2f, 0f, 0f));
            try
            {
                // ForageTime is set to 299.99, so a single frame of the holder moving right must
                // leave exactly one mushroom, raspberry or dandelion drop in the scene. Single
                // fails on none or on several.
                Links.ForAnimal(boar).ForageTime = 299.99f;
                Me.SetMoveDir(Vector3.right);
                World.Frames();
                ItemDrop find = Object.FindObjectsOfType<ItemDrop>().Single(d => new[] { "Mushroom(Clone)", "Raspberry(Clone)", "Dandelion(Clone)" }.Contains(d.name));
                Object.Destroy(find.gameObject);
            }
            finally { Me.SetMoveDir(Vector3.zero); CleanUp(boar); }

            Character bear = Leashed("Bjorn", "bjarki", new Vector3(2f, 0f, 0f));
            Character foe = Spawn("Boar", new Vector3(5f, 0f, 0f), tamed: false);
            try
            {
                var ai = (MonsterAI)foe.GetBaseAI();
                // The foe is aimed at the holder, and after one frame the bjarki bear has drawn it
                // onto itself.
                ai.m_targetCreature = Me;
                World.Frames();
                Assert.Equal(bear, ai.m_targetCreature);
            }
            finally { CleanUp(bear, foe); }

            Character moose = Leashed("Moose", "eikthyrnir", new Vector3(2f, 0f, 0f));
            Character wild = Spawn("Lox", new Vector3(5f, 0f, 0f), tamed: false);
            try
            {
                // Forty hits are built before the frame and all land on the wild lox. At least one
                // must carry a stagger multiplier of 100 and at least one a smaller one.
                HitData[] hits = Enumerable.Range(0, 40).Select(_ => Hit(moose, 1f)).ToArray();
                World.Frames();
                foreach (HitData hit in hits) wild.Damage(hit);
                Assert.Contains(hits, h => h.m_staggerMultiplier == 100f);
                Assert.Contains(hits, h => h.m_staggerMultiplier < 100f);
            }
            finally { CleanUp(moose, wild); }
        }

        [Fact]
        public void GuardFateFetchAndFertility()
        {
            Character boar = Leashed("Boar", "tyr", new Vector3(2f, 0f, 0f));
            Character foe = Spawn("Boar", new Vector3(4f, 0f, 0f), tamed: false);
            try
            {
                World.Frames();
                float health = Me.GetHealth(), animal = boar.GetHealth();
                Me.Damage(Hit(foe, 20f));
                // The tyr leash turns a 20-point hit on the holder into a 15-point loss, and the
                // boar takes damage instead.
                Assert.Equal(health - 15f, Me.GetHealth(), 2);
                Assert.True(boar.GetHealth() < animal);
            }
            finally { Me.SetHealth(Me.GetMaxHealth()); CleanUp(boar, foe); }

            boar = Leashed("Boar", "norns", new Vector3(2f, 0f, 0f));
            try
            {
                // A 100-point hit at 5 health leaves the holder at 5 and stores the gc_leash_fate
                // key. After one frame, the boar has fainted in the holder's place.
                Me.SetHealth(5f);
                Me.Damage(Hit(boar, 100f));
                Assert.Equal(5f, Me.GetHealth());
                Assert.True(Me.m_customData.ContainsKey("gc_leash_fate"));
                World.Frames();
                Assert.True(Bonds.IsFainted(boar));
            }
            finally { Me.SetHealth(Me.GetMaxHealth()); CleanUp(boar); }

            boar = Leashed("Boar", "ratatoskr", new Vector3(2f, 0f, 0f));
            // A 200 by 200 box on the terrain layer, with its top at y 0, lies under the test
            // area.
            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            try
            {
                // The boar is moved 60 units away and must be back within 20 units of the holder
                // after three frames.
                boar.transform.position = new Vector3(60f, 0f, 0f);
                World.Frames(3);
                Assert.True(Vector3.Distance(boar.transform.position, Me.transform.position) < 20f);
            }
            finally { Object.Destroy(ground); CleanUp(boar); }

            boar = Leashed("Boar", "draupnir", new Vector3(2f, 0f, 0f));
            try
            {
                Procreation procreation = boar.GetComponent<Procreation>();
                ZDO zdo = boar.m_nview.GetZDO();
                World.Frames();
                long now = ZNet.instance.GetTime().Ticks;
                // Pregnancy is started at the current network time. Procreate then moves the
                // stored start back, so the elapsed time equals half of m_pregnancyDuration, to
                // one decimal place.
                zdo.Set(ZDOVars.s_pregnant, now);
                procreation.Procreate();
                Assert.Equal(procreation.m_pregnancyDuration / 2f, (float)new System.TimeSpan(now - zdo.GetLong(ZDOVars.s_pregnant)).TotalSeconds, 1);
            }
            finally { CleanUp(boar); }
        }

        // The unique whistle in hand, blown at the hovered foe (the block button), its animals ready.
        internal static ItemDrop.ItemData Blow(string key, Character foe)
        {
            ItemDrop.ItemData whistle = Unique(key);
            // Every active link is set ready and at care level 20 before the blow.
            foreach (Link link in Links.Active) { link.View.GetZDO().Set(Control.ReadyHash, 0L); link.View.GetZDO().Set(Care.LevelHash, 20f); }
            Me.m_hovering = foe.gameObject;
            // The engine is advanced 5.1 seconds before the block button is pressed.
            Engine.Tick(5.1f);
            // The block flag, the sixth control, is pressed and then released, giving one blow.
            Me.SetControls(Vector3.zero, false, false, false, false, true, false, false, false, false, false);
            Me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return whistle;
        }

        [Fact]
        public void WhistleUniquesAndBlasts()
        {
            Leash();
            Character boar = Spawn("Boar", new Vector3(2f, 0f, 0f));
            Assert.True(boar.GetComponent<Tameable>().Interact(Me, false, false));
            Character foe = Spawn("Lox", new Vector3(5f, 0f, 0f), tamed: false);
            try
            {
                // Huldra sends the single linked boar at the Lox, and the Lox then targets the
                // boar.
                Blow("huldra", foe);
                Assert.Contains("Obeyed: 1 of 1. Attacking $enemy_lox!", Said);
                Assert.Same(boar, ((MonsterAI)foe.GetBaseAI()).m_targetCreature);
                Blow("eir", foe);
                Assert.True(Me.GetSEMan().HaveStatusEffect(WhistleUniqueEffects.SongHash));
                Assert.True(boar.GetSEMan().HaveStatusEffect(WhistleUniqueEffects.SongHash));
                Blow("ran", foe);
                Assert.True(foe.GetSEMan().HaveStatusEffect(WhistleUniqueEffects.NetHash));
                // After ginnungagap the foe staggers, and a 5-point hit from it leaves the boar's
                // health unchanged.
                Blow("ginnungagap", foe);
                Assert.True(foe.IsStaggering());
                float health = boar.GetHealth();
                boar.Damage(Hit(foe, 5f));
                Assert.Equal(health, boar.GetHealth());
                // The boar is marked fainted at 1 health. Hermod clears the faint and heals the
                // boar past 20 % of its max.
                boar.m_nview.GetZDO().Set(Bonds.FaintHash, 1L);
                boar.SetHealth(1f);
                Blow("hermod", foe);
                Assert.False(Bonds.IsFainted(boar));
                Assert.True(boar.GetHealth() > 1f + boar.GetMaxHealth() * 0.2f);
                health = foe.GetHealth();
                Blow("surt", foe);
                // Surt must take at least 80 health from the foe.
                Assert.True(foe.GetHealth() <= health - 80f);
            }
            finally { Me.m_hovering = null; CleanUp(boar, foe); }
        }

        [Fact]
        public void LokisIllusionsFollowAndACopysDeathCoolsTheLeash()
        {
            ItemDrop.ItemData leash = Unique("loki");
            Character boar = Spawn("Boar", new Vector3(2f, 0f, 0f));
            Assert.True(boar.GetComponent<Tameable>().Interact(Me, false, false));
            try
            {
                World.Frames(60);
                Character[] copies = Object.FindObjectsOfType<Character>().Where(c => c.name == "Boar(GC_Illusion)").ToArray();
                // After 60 frames, the number of illusion copies equals the Illusions count stored
                // in the leash's magic.
                int count = LeashMagic.Read(leash).Illusions;
                Assert.Equal(count, copies.Length);
                Assert.All(copies, c => Assert.Null(c.GetComponent<Procreation>()));
                Assert.All(copies, c => Assert.Same(Me.gameObject, c.GetBaseAI().GetFollowTarget()));
                Assert.All(copies, c => Assert.True(Illusions.IsIllusion(c.m_nview.GetZDO())));
                // Copies keep the leash's 25 % evade: of ten blows, one lands.
                for (int i = 0; i < 10; i++) copies[0].Damage(Hit(Me, 1000f));
                World.Frames(60);
                // Once a copy dies, the leash gets the cooldown key and one fewer copy remains.
                Assert.True(leash.m_customData.ContainsKey(Illusions.CooldownKey));
                Assert.Equal(count - 1, Object.FindObjectsOfType<Character>().Count(c => c.name == "Boar(GC_Illusion)"));
                // Detaching the boar's link removes every remaining copy within 60 frames.
                Links.Detach(Links.ForAnimal(boar), null);
                World.Frames(60);
                Assert.DoesNotContain(Object.FindObjectsOfType<Character>(), c => c.name == "Boar(GC_Illusion)");
            }
            finally { CleanUp(boar); }
        }

        [Fact]
        public void SaddleUniquesHerdPeaceFreeRunAndJump()
        {
            Character wild = Spawn("Lox", new Vector3(-8f, 0f, 0f), tamed: false);
            Sadle sadle = UniqueEffectsSaddleTests.Ride("herdsaddle");
            try
            {
                // While the herdsaddle is ridden, a wild lox is not hostile to the rider. After
                // dismounting and destroying the mount, it is hostile again within 40 frames.
                Assert.False(BaseAI.IsEnemy(wild, Me));
                Me.AttachStop();
                Object.Destroy(sadle.m_character.gameObject);
                World.Frames(40);
                Assert.True(BaseAI.IsEnemy(wild, Me));
                Object.Destroy(wild.gameObject);
                sadle = UniqueEffectsSaddleTests.Ride("gullfaxi");
                float stamina = sadle.GetStamina();
                // The gullfaxi saddle makes a 30-point stamina use cost nothing.
                sadle.UseStamina(30f);
                Assert.Equal(stamina, sadle.GetStamina());
                Me.AttachStop();
                Object.Destroy(sadle.m_character.gameObject);
                sadle = UniqueEffectsSaddleTests.Ride("grani");
                float fall = 40f;
                // With grani, a 40-point fall deals no damage to the rider.
                Me.GetSEMan().ModifyFallDamage(40f, ref fall);
                Assert.Equal(0f, fall);
            }
            finally { Me.AttachStop(); CleanUp(wild, sadle.m_character); }
        }
    }
}
