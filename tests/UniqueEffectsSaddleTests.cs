/*
 * Tests unique saddle effects on a ridden tame: one air jump and a capped glide fall, the mount
 * turning toward the rider's look, trampling at a run, immunity to fire or poison, and a damage
 * bonus at low health. Ride makes the unique saddle with the gc_einzigartig cheat command, fits it
 * to a freshly spawned tame and mounts it. Press feeds rider controls, and Off dismounts and
 * removes the animal. Tests that check several saddles call Off before the next Ride, so only one
 * mount exists at a time.
 */
using System.Linq;
using GC.Server.Leash;
using UnityEngine;
using Xunit;
using static GC.Tests.TiereTests;
using Object = UnityEngine.Object;

namespace GC.Tests
{
    public class UniqueEffectsSaddleTests
    {
        public UniqueEffectsSaddleTests()
        {
            World.Start();
            CleanUp();
        }

        // A tame of the prefab with the unique saddle, ridden.
        internal static Sadle Ride(string key, string prefab = "Lox")
        {
            Character animal = Spawn(prefab, new Vector3(3f, 0f, 0f));
            World.Cheats(true);
            GameHost.RunCommand("gc_einzigartig " + key);
            Assert.True(animal.GetComponent<Tameable>().UseItem(Me, Me.GetInventory().GetAllItems().Last()));
            Sadle sadle = animal.GetComponentInChildren<Sadle>();
            Assert.True(sadle.Interact(Me, false, false));
            World.Frames(40);
            return sadle;
        }

        static void Press(bool attack = false, bool jump = false)
        {
            // Attack is the second flag and jump the eighth. Movement is zero and every other
            // control is off.
            Me.SetControls(Vector3.zero, attack, false, false, false, false, false, jump, false, false, false);
        }

        static void Off(Sadle sadle)
        {
            // The rider is detached before the mount is cleaned up.
            Me.AttachStop();
            CleanUp(sadle.m_character);
        }

        [Fact]
        public void SkyRideJumpsOnceInTheAirAndGlides()
        {
            Sadle sadle = Ride("allfather");
            Character lox = sadle.m_character;
            try
            {
                // The lox is marked as flying, so the jumps below are taken in the air.
                lox.m_flying = true;
                Press(jump: true);
                Assert.True(lox.m_pushForce.y > 0f);
                lox.m_pushForce = Vector3.zero;
                // With the push cleared, a second air jump adds nothing, so the saddle grants only
                // one jump in the air.
                Press(jump: true);
                Assert.Equal(Vector3.zero, lox.m_pushForce);
                Input.Press(KeyCode.Space);
                // While Space is held, a fall of -10 is capped at -2 after one frame.
                lox.m_body.linearVelocity = new Vector3(0f, -10f, 0f);
                World.Frames();
                Assert.Equal(-2f, lox.m_body.linearVelocity.y);
            }
            finally { Input.Release(KeyCode.Space); Off(sadle); }
        }

        [Fact]
        public void WarMountAttacksWhereTheRiderLooksAndTramplesAtAGallop()
        {
            Sadle sadle = Ride("hildisvini");
            Character lox = sadle.m_character;
            Character west = Spawn("Boar", lox.transform.position + new Vector3(-2.5f, 0f, 0f), tamed: false);
            Character east = null;
            try
            {
                float stamina = sadle.GetStamina();
                // The normalized look direction has an x of -0.894. A forward x below -0.99 means
                // the lox turned almost straight west, toward the west boar, rather than to the
                // bare look direction. The attack also costs no saddle stamina.
                Me.SetLookDir(new Vector3(-1f, 0f, 0.5f));
                Press(attack: true);
                Assert.True(lox.transform.forward.x < -0.99f);
                Assert.Equal(stamina, sadle.GetStamina());
                Off(sadle);
                sadle = Ride("svadilfari");
                lox = sadle.m_character;
                // The new mount faces +x, where the east boar is placed 1.5 units ahead.
                lox.transform.rotation = Quaternion.LookRotation(Vector3.right);
                east = Spawn("Boar", lox.transform.position + new Vector3(1.5f, 0f, 0f), tamed: false);
                // The east boar gets 1000 health, so a trample shows as a drop in health rather
                // than a kill.
                east.SetMaxHealth(1000f);
                east.SetHealth(1000f);
                float health = east.GetHealth();
                sadle.m_controlDir = Vector3.right;
                // At walking speed, ten frames leave the boar unhurt.
                sadle.m_speed = Sadle.Speed.Walk;
                World.Frames(10);
                Assert.Equal(health, east.GetHealth());
                sadle.m_speed = Sadle.Speed.Run;
                // The boar is placed back 1.5 ahead of the running mount each frame. The loop
                // stops at the first change in health or after 20 frames.
                for (int i = 0; i < 20 && east.GetHealth() == health; i++)
                {
                    east.transform.position = lox.transform.position + new Vector3(1.5f, 0f, 0f);
                    World.Frames();
                }
                Assert.True(east.GetHealth() < health);
                Assert.True(east.IsStaggering());
            }
            finally { Me.SetLookDir(Vector3.forward); CleanUp(west, east); Off(sadle); }
        }

        [Fact]
        public void FireproofDeathRideAndBerserk()
        {
            Sadle sadle = Ride("blodughofi");
            try
            {
                float health = Me.GetHealth();
                // The blodughofi saddle makes a 20-point fire hit cost the rider nothing.
                var hit = new HitData { m_damage = { m_fire = 20f } };
                Me.Damage(hit);
                Assert.Equal(health, Me.GetHealth());
                Off(sadle);
                sadle = Ride("deathsaddle", "Unbjorn");
                // Since the fire hit did nothing, health still holds the full value, and the
                // deathsaddle on an Unbjorn must also ignore 20 poison.
                hit = new HitData { m_damage = { m_poison = 20f } };
                Me.Damage(hit);
                Assert.Equal(health, Me.GetHealth());
                Off(sadle);
                sadle = Ride("berserksaddle", "Bjorn");
                Character bear = sadle.m_character;
                Me.SetLookDir(new Vector3(-1f, 0f, 0.5f));
                Press(attack: true);
                // The berserk bear turns exactly to the look direction: normalizing (-1, 0, 0.5)
                // gives an x of -1/√1.25, about -0.894. Its rigidbody rotation is kept in step
                // with the transform.
                Assert.Equal(-0.894f, bear.transform.forward.x, 3);
                Assert.Equal(bear.transform.rotation, bear.m_body.rotation);
                hit = new HitData { m_damage = { m_slash = 10f } };
                Me.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
                // At full health, the berserk effect leaves a 10-point slash unchanged.
                Assert.Equal(10f, hit.m_damage.m_slash);
                Me.SetHealth(Me.GetMaxHealth() * 0.4f);
                // The same hit, still 10, is modified again at 40 % health and rises to 13, a 30 %
                // bonus.
                Me.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
                Assert.Equal(13f, hit.m_damage.m_slash, 2);
            }
            finally { Me.SetHealth(Me.GetMaxHealth()); Me.SetLookDir(Vector3.forward); Off(sadle); }
        }
    }
}
