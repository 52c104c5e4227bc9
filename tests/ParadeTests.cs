/*
 * Exercises deflecting: a projectile that meets a perfect block is sent back toward its shooter.
 * Raise sets up the left-hand shield and block timer, Shoot and Arrow produce a real or a
 * constructed hit, and Rebounds collects the projectiles now owned by the local player. Clean
 * destroys those rebounds, the spawned objects and the shield state, so each test leaves the world
 * as it found it. The tests cover a plain rebound, routing of projectile info to the owner of a
 * hit player, and the config lists that decide which projectiles may go back.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GC.Server.Deflect;
using GC.Shared;
using UnityEngine;
using Xunit;

namespace GC.Tests
{
    public class ParadeTests
    {
        public ParadeTests() { World.Start(); }

        static Player Me => Player.m_localPlayer;

        static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        // A shield raised in time (0.1 s) or late, facing +z; the time is moved on past the last rebound.
        static void Raise(float timer)
        {
            World.Frames(10);
            Me.transform.rotation = Quaternion.identity;
            Me.m_leftItem = new ItemDrop.ItemData();
            Me.m_leftItem.m_shared.m_blockPower = 20f;
            Me.m_leftItem.m_shared.m_timedBlockBonus = 2f;
            Me.m_blockTimer = timer;
        }

        /// <summary>
        /// Spawns a vanilla bow arrow with 20 pierce, moving along -z at 30 units per second, so a
        /// shot from positive z heads for the player near the origin; callers trigger the hit
        /// themselves through OnHit.
        /// </summary>
        static Projectile Shoot(Character owner, Vector3 from)
        {
            Projectile shot = Spawn("bow_projectile", from).GetComponent<Projectile>();
            var hit = new HitData { m_skill = Skills.SkillType.Bows };
            hit.m_damage.m_pierce = 20f;
            shot.Setup(owner, new Vector3(0f, 0f, -30f), 0f, hit, null, null);
            return shot;
        }

        /// <summary>
        /// A hit as if struck from the front: direction back, point one unit up, 20 pierce,
        /// attacker set; with ranged false it is a melee hit, which must never produce a rebound.
        /// </summary>
        static HitData Arrow(Skills.SkillType skill, Character attacker, bool ranged = true)
        {
            var hit = new HitData { m_ranged = ranged, m_dir = Vector3.back, m_point = Vector3.up, m_skill = skill };
            hit.m_damage.m_pierce = 20f;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// A projectile counts as a rebound when its owner is the local player; every check in
        /// these tests counts rebounds this way.
        /// </summary>
        static Projectile[] Rebounds() => Object.FindObjectsOfType<Projectile>().Where(p => p.m_owner == Me).ToArray();

        static void Clean(params GameObject[] objects)
        {
            // DestroyImmediate, not Destroy, so the objects are gone before the next
            // FindObjectsOfType count rather than at the end of the frame.
            foreach (GameObject go in objects.Concat(Rebounds().Select(p => p.gameObject))) Object.DestroyImmediate(go);
            Me.m_leftItem = null;
            Me.m_blockTimer = -1f;
        }

        [Fact]
        public void PerfectBlockSendsTheProjectileBackAtTheAttacker()
        {
            GameObject attacker = Spawn("Greydwarf", new Vector3(0f, 0f, 10f));
            BoxCollider body = Me.gameObject.AddComponent<BoxCollider>();
            try
            {
                // DamageFactor 2 doubles the 20 pierce of the shot to the 40 checked on the
                // rebound below.
                Plugin.DamageFactor.Value = 2f;
                // A block timer of 0.5 is a late block: the arrow hits the shield, but nothing
                // comes back.
                Raise(0.5f);
                Shoot(attacker.GetComponent<Character>(), new Vector3(0f, 1f, 5f)).OnHit(body, Vector3.up, false, Vector3.back);
                Assert.Empty(Rebounds());
                Raise(0.1f);
                // A perfect block against a melee hit (ranged false, no skill) also sends nothing
                // back.
                Me.Damage(Arrow(Skills.SkillType.None, attacker.GetComponent<Character>(), false));
                Assert.Empty(Rebounds());
                // A perfect block against a real arrow returns exactly one projectile of the same
                // prefab. It carries 40 pierce, and its velocity now points along +z toward the
                // attacker at z = 10.
                Shoot(attacker.GetComponent<Character>(), new Vector3(0f, 1f, 5f)).OnHit(body, Vector3.up, false, Vector3.back);
                Projectile back = Assert.Single(Rebounds());
                Assert.Equal("bow_projectile(Clone)", back.name);
                Assert.Equal(40f, back.m_damage.m_pierce);
                Assert.True(back.m_vel.z > 0f);
                Assert.Equal("Deflected!", GameHost.LastMessage);
            }
            finally
            {
                Plugin.DamageFactor.Value = 1f;
                Object.DestroyImmediate(body);
                Clean(attacker);
            }
        }

        [Fact]
        public void ProjectileInfoGoesToTheOwnerOfTheHitPlayer()
        {
            // The victim's ZDO is given to this second peer, so the projectile info must travel to
            // that peer over the routed RPC instead of being used here.
            ZNetPeer other = GameHost.ConnectPeer("Other");
            long otherUid = GameHost.LocalPeer(other).m_uid;
            ZPackage sent = null;
            other.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => sent = pkg);
            GameObject victim = Spawn("Player", new Vector3(50f, 0f, 0f));
            GameObject attacker = Spawn("Greydwarf", new Vector3(0f, 0f, 10f));
            try
            {
                victim.GetComponent<ZNetView>().GetZDO().SetOwner(otherUid);
                Shoot(attacker.GetComponent<Character>(), new Vector3(50f, 1f, 5f)).OnHit(victim.AddComponent<BoxCollider>(), Vector3.up, false, Vector3.back);
                GameHost.DeliverMessages();
                Assert.NotNull(sent);
                // Layout, as the relay below writes it: sender uid, target uid, method name, then
                // the payload package; the sender is skipped.
                sent.ReadLong();
                Assert.Equal(otherUid, sent.ReadLong());
                Assert.Equal("GC_Deflect_Info", sent.ReadString());

                // This process as the owner: the info comes in, and the next perfect block without a projectile at hand uses it.
                var relay = new ZPackage();
                // The relay names the other peer as sender and this process as target, so the info
                // arrives here as if sent by the owner.
                relay.Write(otherUid);
                relay.Write(ZNet.GetUID());
                relay.Write("GC_Deflect_Info");
                relay.Write(sent.ReadPackage());
                other.m_rpc.Invoke("RoutedRPC", relay);
                GameHost.DeliverMessages();
                Raise(0.1f);
                // BlockAttack is called with no projectile object at hand, so the single rebound
                // must be built from the info received above.
                Me.BlockAttack(Arrow(Skills.SkillType.Bows, attacker.GetComponent<Character>()), attacker.GetComponent<Character>());
                Assert.Equal("bow_projectile(Clone)", Assert.Single(Rebounds()).name);
            }
            finally
            {
                GameHost.DisconnectPeer(other);
                Clean(victim, attacker);
            }
        }

        [Fact]
        public void FilterDecidesWhichProjectilesGoBack()
        {
            // A bare Humanoid archer; Back sets its current attack before each block, so the
            // projectile prefab to send back comes from m_attackProjectile.
            var archer = new GameObject("gc_test_archer", typeof(ZNetView), typeof(Humanoid)).GetComponent<Humanoid>();
            var holder = new GameObject("gc_test_bolts");
            // With the holder inactive, the bolts parented under it stay inactive and serve only
            // as prefabs for the attack.
            holder.SetActive(false);
            // The fire bolt deals 10 fire damage and the stone bolt 10 blunt, so the arrow switch
            // and the two name lists can be seen acting on each separately.
            GameObject fire = Bolt(holder, "gc_test_fire", 10f, 0f), stone = Bolt(holder, "gc_test_stone", 0f, 10f);
            bool Back(GameObject bolt, Skills.SkillType skill)
            {
                Raise(0.1f);
                int before = Rebounds().Length;
                archer.m_currentAttack = new Attack { m_attackProjectile = bolt, m_projectileVel = 30f };
                Me.BlockAttack(Arrow(skill, archer), archer);
                // True when this block added at least one rebound.
                return Rebounds().Length > before;
            }
            try
            {
                // Sequence: a fire bolt with the Bows skill goes back; listed in NeverList it does
                // not; with skill None it stays refused even when also in ExtraAllowed, so
                // NeverList wins. Once NeverList is cleared, ExtraAllowed alone lets the non-bow
                // shot back. With DeflectArrows off, a Bows shot is refused, while a blunt stone
                // with no skill still returns.
                Assert.True(Back(fire, Skills.SkillType.Bows));
                Plugin.NeverList.Value = "gc_test_fire";
                Assert.False(Back(fire, Skills.SkillType.Bows));
                Plugin.ExtraAllowed.Value = "gc_test_fire";
                Assert.False(Back(fire, Skills.SkillType.None));
                Plugin.NeverList.Value = "";
                Assert.True(Back(fire, Skills.SkillType.None));
                Plugin.ExtraAllowed.Value = "";
                Plugin.DeflectArrows.Value = false;
                Assert.False(Back(fire, Skills.SkillType.Bows));
                Assert.True(Back(stone, Skills.SkillType.None));

                // An entry under the deflect mod's own GUID in the Chainloader makes a standalone
                // copy count as installed. Deflecting then stays off, and LogBlocked writes the
                // line checked below.
                Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(Plugin.Guid, Plugin.ModName, Plugin.Version) };
                Assert.False(Back(stone, Skills.SkillType.None));
                KernPlugin.Menu.LogBlocked();
                Assert.Contains("Alte Einzelmod GC_Deflect ist noch installiert. Die Funktion 'deflect' bleibt aus", World.Log);
            }
            finally
            {
                // These lists, the switch and the Chainloader dictionary are shared statics, so
                // they are reset here for the other tests.
                Chainloader.PluginInfos.Remove(Plugin.Guid);
                Plugin.NeverList.Value = Plugin.ExtraAllowed.Value = "";
                Plugin.DeflectArrows.Value = true;
                Clean(archer.gameObject, holder);
            }
        }

        /// <summary>
        /// A bare Projectile parented under the inactive holder, with only fire and blunt damage
        /// set.
        /// </summary>
        static GameObject Bolt(GameObject holder, string name, float fire, float blunt)
        {
            var bolt = new GameObject(name, typeof(Projectile));
            bolt.transform.SetParent(holder.transform, false);
            bolt.GetComponent<Projectile>().m_damage.m_fire = fire;
            bolt.GetComponent<Projectile>().m_damage.m_blunt = blunt;
            return bolt;
        }
    }
}
