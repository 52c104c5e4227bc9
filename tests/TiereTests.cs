/*
 * Exercises the leash, post, animal-care and animal-experience features inside a running game
 * world, one scenario per test. Each test spawns its own animals, leashes or posts and drives them
 * through interactions, frame steps and direct writes to animal state, then asserts on messages,
 * stored values, links and AI state. The helpers above the tests share state through the local
 * player: Leash puts an item in the player's inventory, Leashed builds on Spawn and Leash, and
 * CleanUp resets everything they touched. The constructor and every finally block call CleanUp, so
 * each test begins and ends with no links, an empty inventory, no care skill and the player at the
 * origin.
 */
using System.Linq;
using BepInEx.Bootstrap;
using GC.Server.Leash;
using UnityEngine;
using Xunit;

namespace GC.Tests
{
    public class TiereTests
    {
        /// <summary>
        /// Starts the world once and resets the player, so a test never inherits links or items
        /// left behind by an earlier one.
        /// </summary>
        public TiereTests()
        {
            World.Start();
            CleanUp();
        }

        internal static Player Me => Player.m_localPlayer;

        // A creature of the prefab near the player, tamed or wild.
        internal static Character Spawn(string prefab, Vector3 at, bool tamed = true)
        {
            // The prefab is placed without a parent at the given point, and its Character
            // component is returned so callers can reach its AI, its net view and its Tameable.
            Character animal = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
            animal.SetTamed(tamed);
            return animal;
        }

        // A leash of the tier into the player's slot, held in hand.
        internal static ItemDrop.ItemData Leash(string material = "DeerHide", int x = 0, int y = 0, bool hold = true)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("GC_Leash_" + material);
            // A clone is used so that the per-item fields the tests change, such as durability and
            // grid position, belong to this item alone and not to the prefab's item data.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            // Tying the clone to the leash prefab lets later checks find the item by its prefab
            // name, for example the dropped DeerHide leash after a post is destroyed.
            item.m_dropPrefab = prefab;
            // Column x and row y place the item. The default (0, 0) is in the hotbar row, which
            // later tests treat as the allowed spot for a working leash.
            Me.GetInventory().AddItem(item, new Vector2i(x, y));
            if (hold) Me.EquipItem(item);
            return item;
        }

        // Leashes off, animals and items gone, the player back at the start.
        internal static void CleanUp(params Component[] animals)
        {
            // A copy of the active links is walked because detaching a link can change the
            // collection that is being enumerated.
            foreach (Link link in Links.Active.ToList()) Links.Detach(link, null);
            // Null entries are skipped, so callers may pass animals that were never created, such
            // as a grown boar when a test failed early.
            foreach (Component animal in animals) if (animal != null) Object.Destroy(animal.gameObject);
            Me.UnequipAllItems();
            // The main inventory and the leash bar are both emptied, since several tests move
            // leashes from one into the other.
            Me.GetInventory().m_inventory.Clear();
            LeashBar.Of(Me)?.m_inventory.Clear();
            Me.GetSkills().m_skillData.Clear();
            Me.GetSkills().m_levels.Clear();
            // Resets the care skill level published on the player's ZDO along with the local skill
            // data, so aura and routing tests read zero until they set a level themselves.
            Me.m_nview.GetZDO().Set(Care.SkillHash, 0f);
            Me.m_customData.Clear();
            Me.transform.position = Vector3.zero;
            // Unity runs Object.Destroy at the end of a frame, so one frame is stepped before the
            // next test spawns anything.
            World.Frames();
        }

        internal static string Said => GameHost.LastMessage;

        [Fact]
        public void LeashItemsWithRecipesByTier()
        {
            // Both plugins have to be loaded under their own GUIDs before the leash items and
            // recipes can exist.
            Assert.IsType<GC.Server.ModTiere.Plugin>(Chainloader.PluginInfos["sollavex.gc.tiere"].Instance);
            Assert.IsType<GC.Server.ModTierarten.Plugin>(Chainloader.PluginInfos["sollavex.gc.tierarten"].Instance);
            foreach (Tier tier in Plugin.Tiers)
            {
                ItemDrop leash = ObjectDB.instance.GetItemPrefab(tier.PrefabName).GetComponent<ItemDrop>();
                // Single fails the test if a leash has no recipe or more than one recipe.
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == leash);
                Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
                Assert.Equal(tier.Station, recipe.m_minStationLevel);
                // A tier with a bar needs two resources and a tier without one needs one. The next
                // check ties that bar to rank 3 and higher.
                Assert.Equal(tier.Bar.Length > 0 ? 2 : 1, recipe.m_resources.Length);
                Assert.Equal(tier.Rank >= 3, recipe.m_resources.Any(r => r.m_resItem.name == tier.Bar));
                Assert.Equal(4, leash.m_itemData.m_shared.m_maxQuality);
                // Maximum durability is the tier's factor times the default step of 30, rounded to
                // a whole number.
                Assert.Equal(Mathf.RoundToInt(tier.Durability * 30), (int)leash.m_itemData.m_shared.m_maxDurability);
            }
            // The first tier's recipe is kept so it can be checked again after the config has been
            // restored.
            Recipe first = Plugin.Tiers[0].Item.Recipe.Recipe;
            try
            {
                Plugin.Enabled.Value = false;
                Assert.False(first.m_enabled);
                // The step is raised to 40 and tier 0 is expected at 40. Under the
                // factor-times-step rule above, that means the first tier's factor is 1.
                Plugin.DurabilityStep.Value = 40;
                Assert.Equal(40f, Plugin.Tiers[0].Prefab.m_itemData.m_shared.m_maxDurability);
            }
            finally
            {
                // Config entries keep their values across tests, so the switch and the step go
                // back to their defaults even when an assertion fails.
                Plugin.Enabled.Value = true;
                Plugin.DurabilityStep.Value = 30;
            }
            Assert.True(first.m_enabled);
        }

        [Fact]
        public void ELeashesATameAndTakesTheLeashOff()
        {
            Character boar = Spawn("Boar", new Vector3(2f, 0f, 0f)), wolf = Spawn("Wolf", new Vector3(-2f, 0f, 0f)), hen = Spawn("Hen", new Vector3(0f, 0f, 2f));
            Tameable tame = boar.GetComponent<Tameable>();
            try
            {
                Leash();
                // Interacting while the DeerHide leash is equipped puts the boar on the leash. The
                // message reports the leash load, which is 1 for a boar.
                Assert.True(tame.Interact(Me, false, false));
                Assert.Contains("$enemy_boar is on the leash (leash load 1).", Said);
                ZDO zdo = boar.m_nview.GetZDO();
                // The animal's ZDO stores the holder's session id together with the leash tier,
                // which is 2 for DeerHide. Other checks read these fields to decide whether the
                // animal is leashed, and by whom.
                Assert.Equal(Links.Session(Me), zdo.GetLong(Plugin.HolderHash));
                Assert.Equal(2, zdo.GetInt(Plugin.TierHash));
                // While the boar is leashed, its AI follows the player's game object.
                Assert.Equal(Me.gameObject, boar.GetBaseAI().GetFollowTarget());
                // A second interaction with the same tame takes the leash off. The holder field
                // goes back to 0 and the link is dropped.
                Assert.True(tame.Interact(Me, false, false));
                Assert.Contains("$enemy_boar is off the leash.", Said);
                Assert.Equal(0L, zdo.GetLong(Plugin.HolderHash));
                Assert.Null(Links.ForTame(tame));
                // A wolf and a hen go through the same leash-on and leash-off toggle, which shows
                // the leash works for more than one species.
                foreach ((Character other, string name) in new[] { (wolf, "$enemy_wolf"), (hen, "$enemy_hen") })
                {
                    Assert.True(other.GetComponent<Tameable>().Interact(Me, false, false));
                    Assert.StartsWith(name + " is on the leash", Said);
                    Assert.True(other.GetComponent<Tameable>().Interact(Me, false, false));
                }
            }
            finally { CleanUp(boar, wolf, hen); }
        }

        [Fact]
        public void LeashRefusals()
        {
            Character boar = Spawn("Boar", new Vector3(2f, 0f, 0f), tamed: false);
            Character other = Spawn("Boar", new Vector3(-2f, 0f, 0f));
            Tameable tame = boar.GetComponent<Tameable>();
            ZDO zdo = boar.m_nview.GetZDO();
            try
            {
                ItemDrop.ItemData leash = Leash();
                // The local helper interacts once and then requires both the expected refusal text
                // and the absence of any link, so a refusal never leaves a half-made link behind.
                void Refused(string key)
                {
                    tame.Interact(Me, false, false);
                    Assert.Contains(key, Said);
                    Assert.Null(Links.ForTame(tame));
                }
                Refused("Only tame animals can be leashed.");
                boar.SetTamed(true);
                // Setting the same id as the holder and as a player's ZDO uid near the origin
                // makes the boar count as held by someone else.
                zdo.Set(Plugin.HolderHash, 4242L);
                Me.transform.position = Vector3.zero;
                Player stranger = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(5f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
                stranger.m_nview.GetZDO().m_uid = new ZDOID(4242L, 1u);
                Refused("$enemy_boar is on someone else's leash.");
                Object.Destroy(stranger.gameObject);
                // Each refusal's condition is cleared before the next one is set up, so every step
                // tests one cause on its own.
                zdo.Set(Plugin.HolderHash, 0L);
                zdo.Set(Bonds.FaintHash, 1L);
                Refused("$enemy_boar has fainted.");
                zdo.Set(Bonds.FaintHash, 0L);
                // A durability of 0 marks the leash as broken, and it is set back to 10 right
                // afterwards.
                leash.m_durability = 0f;
                Refused("This leash is broken. Repair it first.");
                leash.m_durability = 10f;
                // Row 1 is outside the hotbar row and the leash bar, so using the leash from there
                // is refused.
                leash.m_gridPos = new Vector2i(0, 1);
                Refused("Put the leash in your hotbar or leash bar first.");
                // Column 1 of row 0 is still in the hotbar, so this refusal case is set up for the
                // next step.
                leash.m_gridPos = new Vector2i(1, 0);
                Me.UnequipAllItems();
                // A TrollHide leash held in hand takes the other boar. The first leash is then
                // equipped again and is refused for this boar, because only one hotbar leash may
                // hold an animal.
                Leash("TrollHide", 0, 0);
                other.GetComponent<Tameable>().Interact(Me, false, false);
                Me.EquipItem(leash);
                Refused("Only one hotbar leash can hold an animal, and $enemy_boar is already on one.");
            }
            finally { CleanUp(boar, other); }
        }

        // A leashed boar that stands still where it is put.
        internal static Character Leashed(Vector3 at, string material = "DeerHide")
        {
            Character boar = Spawn("Boar", at);
            // With walk and run speed set to 0, the boar stays where it was put, so distances in
            // the tests depend only on positions set by hand.
            boar.m_speed = boar.m_runSpeed = 0f;
            Leash(material);
            boar.GetComponent<Tameable>().Interact(Me, false, false);
            return boar;
        }

        [Fact]
        public void LeashTickWritesLengthsWearsAndSnaps()
        {
            Character boar = Leashed(new Vector3(2f, 0f, 0f));
            try
            {
                // One tick writes the leash's minimum and maximum length and its bonus to the
                // animal's ZDO. DeerHide gives 2, 5 and 0.1.
                World.Frames();
                ZDO zdo = boar.m_nview.GetZDO();
                Assert.Equal(2f, zdo.GetFloat(Plugin.MinLengthHash));
                Assert.Equal(5f, zdo.GetFloat(Plugin.MaxLengthHash));
                Assert.Equal(0.1f, zdo.GetFloat(Plugin.BonusHash), 3);
                ItemDrop.ItemData leash = Me.GetRightItem();
                // At 1.5 durability and 8 m away, past the 5 m maximum, the leash wears 0.9 over
                // 110 frames and reaches 0.6. Fifty more frames wear it to 0, and it snaps.
                leash.m_durability = 1.5f;
                boar.transform.position = new Vector3(8f, 0f, 0f);
                World.Frames(110);
                Assert.Equal(0.6f, leash.m_durability, 3);
                World.Frames(50);
                Assert.Equal(0f, leash.m_durability);
                Assert.Contains("The leash snapped! $enemy_boar is free.", Said);
                // After a snap the animal is flagged as escaped, stops following and loses its
                // link.
                Assert.True(zdo.GetBool(Plugin.EscapedHash));
                Assert.Null(boar.GetBaseAI().GetFollowTarget());
                Assert.Empty(Links.Active);
            }
            finally { CleanUp(boar); }
        }

        [Fact]
        public void LeashComesOffWhenLost()
        {
            Character boar = null;
            // Each case leashes a new boar, triggers one cause of loss, steps a frame and expects
            // no link left. It checks the message only when one is given, then cleans up.
            void Lost(string key, System.Action cause)
            {
                boar = Leashed(new Vector3(2f, 0f, 0f));
                cause();
                World.Frames();
                Assert.Empty(Links.Active);
                if (key != null) Assert.Contains(key, Said);
                CleanUp(boar);
            }
            try
            {
                // At 30 m the boar is too far away and the leash slips.
                Lost("$enemy_boar got too far away and the leash slipped from your hand.", () => boar.transform.position = new Vector3(30f, 0f, 0f));
                // Another holder id written to the ZDO hands the animal to someone else.
                Lost("$enemy_boar is now on someone else's leash.", () => boar.m_nview.GetZDO().Set(Plugin.HolderHash, 77L));
                // Moving the held leash to (2, 2) takes it out of the hotbar, and the animal is
                // freed.
                Lost("The leash left your hotbar. $enemy_boar is free.", () => Me.GetRightItem().m_gridPos = new Vector2i(2, 2));
                // Turning the plugin off takes every leash off. It is turned back on before the
                // next case, because that case needs leashing to work.
                Lost("$enemy_boar is off the leash.", () => Plugin.Enabled.Value = false);
                Plugin.Enabled.Value = true;
                // A killing blow removes the link, and no message is checked for it.
                Lost(null, () => boar.ApplyDamage(new HitData { m_damage = { m_blunt = 1000f } }, false, false));
            }
            finally
            {
                Plugin.Enabled.Value = true;
                CleanUp(boar);
            }
        }

        [Fact]
        public void LeashedAnimalsComeThroughPortals()
        {
            Character boar = Leashed(new Vector3(2f, 0f, 0f));
            try
            {
                // After the player teleports, the leashed boar arrives 1.5 m along z from the
                // player's new spot. Its ZDO position agrees with its transform, and the link
                // survives the trip.
                Assert.True(Me.TeleportTo(new Vector3(100f, 0f, 0f), Quaternion.identity, true));
                World.Frames(110);
                Assert.Equal(new Vector3(100f, 0f, 0f), Me.transform.position);
                Assert.True(Vector3.Distance(new Vector3(100f, 0f, 1.5f), boar.transform.position) < 0.01f);
                Assert.Equal(boar.transform.position, boar.m_nview.GetZDO().GetPosition());
                Assert.Single(Links.Active);
            }
            finally { CleanUp(boar); }
        }

        [Fact]
        public void LeashLoadBySpecies()
        {
            // The startup log lists every tame species with its leash load.
            Assert.Contains("zähmbare Tiere und ihre Leinenlast: Wolf_cub 1, Wolf 1.5, Hen 0.5, Boar 1, Boar_piggy 0.5", World.Log);
            GameObject boar = ZNetScene.instance.GetPrefab("Boar");
            Assert.Equal(1f, Ranks.Of(boar));
            // Components added to an inactive object do not run Awake. This lets a bare Character
            // with a chosen health act as a stand-alone rank probe.
            GameObject Beast(string name, float health = 10f)
            {
                var go = new GameObject(name);
                go.SetActive(false);
                go.AddComponent<Character>().m_health = health;
                return go;
            }
            // A wildcard pattern set through the API gives matching names a load of 2.5, which the
            // API reports as rank 2.
            LeashApi.SetAnimalLoad("ApiBeast*", 2.5f);
            Assert.Equal(2.5f, LeashApi.GetAnimalLoad(Beast("ApiBeast_big")));
            Assert.Equal(2, LeashApi.GetAnimalRank(Beast("ApiBeast_big")));
            // A rank provider applies only to names it recognises. It returns 0 for every other
            // name.
            LeashApi.AddRankProvider(go => go.name == "RankBeast" ? 3 : 0);
            Assert.Equal(3f, Ranks.Of(Beast("RankBeast")));
            // An animal with no fixed load gets an estimated rank, here from 800 health, a 1 m
            // radius and a mass of 40. The estimate comes out at 3 and is written to the log.
            GameObject heavy = Beast("HeavyBeast", 800f);
            heavy.AddComponent<CapsuleCollider>().radius = 1f;
            heavy.AddComponent<Rigidbody>().mass = 40f;
            Assert.Equal(3f, Ranks.Of(heavy));
            Assert.Contains("HeavyBeast hat keine feste Leinenlast, geschätzt 3", World.Log);
            try
            {
                // Config rules take precedence over both the built-in boar load and the API
                // wildcard. Clearing them in finally brings back the boar's load of 1.
                Plugin.AnimalRules.Value = "Boar=4.5, ApiBeast*=6";
                Assert.Equal(4.5f, Ranks.Of(boar));
                Assert.Equal(6f, Ranks.Of(Beast("ApiBeast_big")));
            }
            finally { Plugin.AnimalRules.Value = ""; }
            Assert.Equal(1f, Ranks.Of(boar));
        }

        // A wooden pole standing at the point.
        static LeashPost Pole(Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab("wood_pole"), at, Quaternion.identity).GetComponent<LeashPost>();

        [Fact]
        public void LeashTiedToAPostAndTakenBack()
        {
            LeashPost post = Pole(new Vector3(3f, 0f, 0f));
            Character boar = Leashed(new Vector3(2f, 0f, 0f));
            Tameable tame = boar.GetComponent<Tameable>();
            ZDO zdo = boar.m_nview.GetZDO();
            try
            {
                Assert.NotNull(post);
                // Using a post while holding a leashed animal ties it there. The animal's holder
                // is cleared, the leash item leaves the inventory, and one knot is created at the
                // post.
                Assert.True(post.Interact(Me, false, false));
                Assert.Contains("Tied up: $enemy_boar", Said);
                Assert.Equal(1, zdo.GetInt(Plugin.TiedHash));
                Assert.Equal(0L, zdo.GetLong(Plugin.HolderHash));
                Assert.Empty(Me.GetInventory().GetAllItems());
                LeashKnot knot = Assert.Single(Posts.KnotsAt(post));
                World.Frames();
                // Once tied, the boar is pulled toward the post's position raised by 1.1 m.
                Assert.Equal(new Vector3(3f, 1.1f, 0f), Posts.Pulling[boar]);
                knot.GetComponent<WearNTear>().Damage(new HitData { m_damage = { m_slash = 20f } });
                // A 20 slash hit leaves the knot at 25 health. Untying turns that health back into
                // the leash item's durability, so the same 25 shows up on the returned leash.
                Assert.Equal(25f, knot.Health);
                // A second use of the post unties the animal. The leash goes back to slot (0, 0),
                // the link is made again, and the knot is removed.
                Assert.True(post.Interact(Me, false, false));
                World.Frames();
                Assert.Contains("$enemy_boar is untied and back on your leash.", Said);
                Assert.Equal(0, zdo.GetInt(Plugin.TiedHash));
                Assert.Equal(25f, Me.GetInventory().GetItemAt(0, 0).m_durability);
                Assert.NotNull(Links.ForTame(tame));
                Assert.Empty(Posts.KnotsAt(post));
            }
            finally { CleanUp(boar, post); }
        }

        [Fact]
        public void KnotsLostOrSeveralAtAPost()
        {
            LeashPost post = Pole(new Vector3(3f, 0f, 0f));
            LeashPost other = Pole(new Vector3(-3f, 0f, 0f));
            Character lost = Leashed(new Vector3(2f, 0f, 0f));
            Character first = null, second = null;
            try
            {
                post.Interact(Me, false, false);
                // Once the post is destroyed and enough frames have passed, the animal is untied,
                // freed, and its leash is dropped as a world item.
                Object.Destroy(post.gameObject);
                World.Frames(400);
                Assert.Contains("The post is gone. The leash dropped and $enemy_boar is free.", Said);
                Assert.Equal(0, lost.m_nview.GetZDO().GetInt(Plugin.TiedHash));
                Assert.Contains(ItemDrop.s_instances, d => d != null && d.m_itemData.m_dropPrefab.name == "GC_Leash_DeerHide");
                first = Leashed(new Vector3(-2f, 0f, 0f));
                other.Interact(Me, false, false);
                // A second leashed boar, on a TrollHide leash, is tied to the same post, so the
                // post holds two knots.
                second = Leashed(new Vector3(-2f, 0f, 1f), "TrollHide");
                other.Interact(Me, false, false);
                Assert.Equal(2, Posts.KnotsAt(other).Count);
                // With a care level of 30, using a post that has several knots opens a menu
                // instead of taking one knot back.
                Me.GetSkills().GetSkill(Care.Skill).m_level = 30f;
                Assert.True(other.Interact(Me, false, false));
                Assert.True(LeashMenu.IsOpen);
                GameObject menu = GameObject.Find("GC_LeashMenu");
                // The button is found by its label. Pressing "Take all" moves both leashes into
                // the leash bar, removes every knot and closes the menu.
                menu.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text == "Take all").onClick.Invoke();
                World.Frames(2);
                Assert.Empty(Posts.KnotsAt(other));
                Assert.Equal(2, LeashBar.Of(Me).NrOfItems());
                Assert.False(LeashMenu.IsOpen);
            }
            finally
            {
                LeashMenu.Close();
                // Dropped leashes from the lost-post case are removed here, because CleanUp only
                // destroys the components it is handed.
                foreach (ItemDrop drop in ItemDrop.s_instances.ToList()) if (drop != null) Object.Destroy(drop.gameObject);
                CleanUp(lost, first, second, other);
            }
        }

        [Fact]
        public void RopeDrawnAndStaleHolderCleared()
        {
            Character boar = Leashed(new Vector3(3f, 0f, 0f));
            Tameable tame = boar.GetComponent<Tameable>();
            try
            {
                World.Frames();
                LineRenderer line = boar.GetComponentInChildren<LineRenderer>();
                Assert.True(line.enabled);
                // The rope has 24 points. It starts at the player's hand height, 1.1 m above the
                // origin, and ends at the boar's x of 3.
                Assert.Equal(24, line.positionCount);
                Assert.Equal(new Vector3(0f, 1.1f, 0f), line.GetPosition(0));
                Assert.Equal(3f, line.GetPosition(23).x, 3);
                // The link is forgotten without clearing the ZDO. On the next tick the stale
                // holder id is reset to 0 and the rope is hidden.
                Links.Forget(Links.ForTame(tame));
                World.Frames();
                Assert.Equal(0L, boar.m_nview.GetZDO().GetLong(Plugin.HolderHash));
                Assert.False(line.enabled);
            }
            finally { CleanUp(boar); }
        }

        [Fact]
        public void LeashedAnimalsTargetFollowEatAndObey()
        {
            Character boar = Leashed(new Vector3(4.8f, 0f, 0f));
            Character foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(8f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            MonsterAI ai = (MonsterAI)boar.GetBaseAI();
            Tameable tame = boar.GetComponent<Tameable>();
            Link link = Links.ForTame(tame);
            try
            {
                World.Frames();
                // Placed at 4.8, beyond the 2 m minimum length, the leashed boar moves toward the
                // player, so its movement direction has a negative x.
                Assert.True(boar.GetMoveDir().x < 0f);
                // An attack target set on the link is passed to the AI. Clearing it, with the foe
                // moved 40 m away, leaves the boar without a target.
                link.AttackTarget = foe;
                World.Frames();
                Assert.Equal(foe, ai.m_targetCreature);
                link.AttackTarget = null;
                foe.transform.position = new Vector3(40f, 0f, 0f);
                World.Frames();
                Assert.Null(ai.m_targetCreature);
                link.GoTo = new Vector3(10f, 0f, 0f);
                // While the boar has a go-to command, it does not eat.
                Assert.False(ai.UpdateConsumeItem((Humanoid)boar, 0.02f));
                link.ClearCommands();
                Links.Detach(link, null);
                // An escaped animal that is no longer leashed refuses commands and does not
                // follow.
                boar.m_nview.GetZDO().Set(Plugin.EscapedHash, true);
                tame.Command(Me);
                Assert.Contains("$enemy_boar broke free and will not obey until leashed again.", Said);
                Assert.Null(ai.GetFollowTarget());
            }
            finally { CleanUp(boar, foe); }
        }

        [Fact]
        public void TetherPullsBackButNotOverADrop()
        {
            Character boar = Leashed(new Vector3(6f, 0f, 0f));
            GameObject ground = null;
            // The helper places the boar, starts from zero velocity and returns the pull force
            // added by AddPushbackForce.
            Vector3 Pull(Vector3 at)
            {
                boar.transform.position = at;
                Vector3 velocity = Vector3.zero;
                boar.AddPushbackForce(ref velocity);
                return velocity;
            }
            try
            {
                // With no ground below, the pull is zero, so the tether never drags the animal
                // toward a drop.
                Assert.Equal(Vector3.zero, Pull(new Vector3(6f, 0f, 0f)));
                ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
                ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
                ground.transform.position = new Vector3(0f, -0.5f, 0f);
                World.Frames(10);
                // Over terrain, the boar at 6 m, past the 5 m maximum, is pulled back with an x of
                // -4.5. At 3 m, inside the length, there is no pull.
                Assert.Equal(-4.5f, Pull(new Vector3(6f, 0f, 0f)).x, 3);
                Assert.Equal(Vector3.zero, Pull(new Vector3(3f, 0f, 0f)));
            }
            finally
            {
                Object.Destroy(ground);
                CleanUp(boar);
            }
        }

        [Fact]
        public void HoverLinesAndPettingLeashedTames()
        {
            Character boar = Spawn("Boar", new Vector3(2f, 0f, 0f));
            Tameable tame = boar.GetComponent<Tameable>();
            ZDO zdo = boar.m_nview.GetZDO();
            try
            {
                zdo.Set(Care.LevelHash, 12f);
                zdo.Set(Plugin.EscapedHash, true);
                // The leash is in the inventory but not in hand, so the hover text asks the player
                // to take it in hand. It also shows the escaped flag, care level 12 and the leash
                // load.
                Leash(hold: false);
                string hover = tame.GetHoverText();
                Assert.StartsWith("$enemy_boar (Lvl 12)\n", hover);
                Assert.Contains("Broke free", hover);
                Assert.Contains("Press Alt+1 to take a leash in hand", hover);
                Assert.Contains("Leash load: 1", hover);
                Me.EquipItem(Me.GetInventory().GetItemAt(0, 0));
                Assert.Contains("[<color=yellow><b>$KEY_Use</b></color>] Leash", tame.GetHoverText());
                tame.Interact(Me, false, false);
                hover = tame.GetHoverText();
                Assert.Contains("On Stand-in's leash", hover);
                Assert.Contains("[<color=yellow><b>$KEY_Use</b></color>] Take off the leash", hover);
                Assert.Contains("Ready for a command (then 57 s pause)", hover);
                // Once 51 frames have passed with empty hands, interacting pets the boar instead
                // of toggling the leash, and the link stays.
                Me.UnequipAllItems();
                World.Frames(51);
                Assert.True(tame.Interact(Me, false, false));
                Assert.Contains(GameHost.Messages, m => m.Text.EndsWith("(Lvl 12) $hud_tamelove"));
                Assert.NotNull(Links.ForTame(tame));
            }
            finally { CleanUp(boar); }
        }

        /// <summary>
        /// Level times 1000 plus the accumulator gives one number that grows with every gain,
        /// whether the gain stays within a level or crosses into the next.
        /// </summary>
        static float CareXp()
        {
            Skills.Skill skill = Me.GetSkills().GetSkill(Care.Skill);
            return skill.m_level * 1000f + skill.m_accumulator;
        }

        // A greydwarf killed by the animal.
        static void KilledBy(Character animal)
        {
            // The foe is created at the animal's position and takes a 100 slash hit credited to
            // the animal, which counts as a kill by that animal.
            Character foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), animal.transform.position, Quaternion.identity).GetComponent<Character>();
            var hit = new HitData { m_damage = { m_slash = 100f } };
            hit.SetAttacker(animal);
            foe.ApplyDamage(hit, false, false);
        }

        [Fact]
        public void CareSkillFromFeedingPettingTamingAndKills()
        {
            Assert.Equal("8 - Animal Care", Care.Enabled.Definition.Section);
            Character boar = Spawn("Boar", new Vector3(0f, 0f, 1f));
            Character wild = Spawn("Boar", new Vector3(0f, 0f, -2f), tamed: false);
            Character held = Leashed(new Vector3(2f, 0f, 0f));
            ZNetPeer peer = GameHost.ConnectPeer("Friend");
            var routed = new System.Collections.Generic.List<string>();
            // The peer's handler skips two longs and records the string that follows in each
            // routed package. This shows which RPC names reach the other client.
            peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => { pkg.ReadLong(); pkg.ReadLong(); routed.Add(pkg.ReadString()); });
            try
            {
                GameObject berries = ObjectDB.instance.GetItemPrefab("Raspberry");
                ItemDrop.ItemData food = berries.GetComponent<ItemDrop>().m_itemData.Clone();
                food.m_dropPrefab = berries;
                Me.GetInventory().AddItem(food);
                // The dropped berries are eaten by the tame boar, which gives the player care
                // experience for feeding.
                Me.DropItem(Me.GetInventory(), Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab == berries), 1);
                Assert.True(((MonsterAI)boar.GetBaseAI()).UpdateConsumeItem((Humanoid)boar, 11f));
                float fed = CareXp();
                Assert.True(fed > 0f);
                Me.UnequipAllItems();
                World.Frames(51);
                boar.GetComponent<Tameable>().Interact(Me, false, false);
                float petted = CareXp();
                Assert.True(petted > fed);
                // Petting stores a key in the player's custom data. A second pet 51 frames later
                // gives no more experience.
                Assert.Contains("gc_care_pet", Me.m_customData.Keys);
                World.Frames(51);
                boar.GetComponent<Tameable>().Interact(Me, false, false);
                Assert.Equal(petted, CareXp());
                // Taming a wild animal gives care experience, and so does a kill by an animal on
                // the player's leash.
                wild.GetComponent<Tameable>().Tame();
                float tamed = CareXp();
                Assert.True(tamed > petted);
                KilledBy(held);
                Assert.True(CareXp() > tamed);
                // When the holder is a remote peer, the boar's kill is routed to that peer as a
                // care-experience RPC instead of being counted locally.
                boar.m_nview.GetZDO().Set(Plugin.HolderHash, GameHost.LocalPeer(peer).m_uid);
                KilledBy(boar);
                GameHost.DeliverMessages();
                Assert.Contains("GC_CareXP", routed);
            }
            finally
            {
                GameHost.DisconnectPeer(peer);
                CleanUp(boar, wild, held);
            }
        }

        [Fact]
        public void CareAuraStrengthensTamesNearTheCarer()
        {
            Character boar = Spawn("Boar", new Vector3(3f, 0f, 0f));
            Character wild = Spawn("Boar", new Vector3(-3f, 0f, 0f), tamed: false);
            boar.m_speed = boar.m_runSpeed = 0f;
            try
            {
                Me.GetSkills().GetSkill(Care.Skill).m_level = 50f;
                boar.m_nview.GetZDO().Set(Care.LevelHash, 20f);
                // The care bonus level is the bonus share times (10 plus half the skill of 50).
                // Health rises by twice that level as a percent of the base 10, damage by the
                // level, and speed by half of it.
                float level = Care.BonusShare * (10f + 0.5f * 50f), max = 10f * (1f + 2f * level / 100f);
                // Publishing (every 2 s), then the aura (every 1 s): up to 3 s, by their clocks.
                World.Until(() => Mathf.Abs(boar.GetMaxHealth() - max) < 0.001f, 160);
                Assert.Equal(50f, Me.m_nview.GetZDO().GetFloat(Care.SkillHash));
                Assert.Equal(max, boar.GetMaxHealth(), 3);
                var hit = new HitData { m_damage = { m_slash = 10f } };
                boar.GetSEMan().ModifyAttack(Skills.SkillType.None, ref hit);
                Assert.Equal(10f * (1f + level / 100f), hit.m_damage.m_slash, 3);
                float speed = 1f;
                boar.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                Assert.Equal(1f + 0.5f * level / 100f, speed, 3);
                boar.SetHealth(5f);
                // The aura heals. From 5 health, the boar passes 7 within 110 frames.
                World.Until(() => boar.GetHealth() > 7f, 110);
                Assert.True(boar.GetHealth() > 7f);
                // The carer is nearby when the wild boar's taming countdown is cut by 3 s, and its
                // remaining time is checked.
                wild.GetComponent<Tameable>().DecreaseRemainingTime(3f);
                Assert.Equal(1794f, wild.GetComponent<Tameable>().GetRemainingTime(), 3);
            }
            finally { CleanUp(boar, wild); }
        }

        // Two tamed, fed animals of a kind side by side, with care levels; the first was fed by the player at care 100.
        static Procreation Pair(string prefab, Vector3 at, float mother, float father)
        {
            Character a = Spawn(prefab, at), b = Spawn(prefab, at + Vector3.right);
            a.m_nview.GetZDO().Set(Care.LevelHash, mother);
            b.m_nview.GetZDO().Set(Care.LevelHash, father);
            // The first parent records the player as its feeder at care 100. OnConsumedItem marks
            // both parents as fed, and a pregnancy duration of 0 lets the birth happen on the next
            // call.
            a.m_nview.GetZDO().Set(Care.FeederHash, Links.Session(Me));
            a.m_nview.GetZDO().Set(Care.FeederSkillHash, 100f);
            a.GetComponent<Tameable>().OnConsumedItem(null);
            b.GetComponent<Tameable>().OnConsumedItem(null);
            Procreation procreation = a.GetComponent<Procreation>();
            procreation.m_pregnancyDuration = 0f;
            return procreation;
        }

        // Pregnant, then born a frame later.
        static T Born<T>(Procreation parent) where T : Component
        {
            // The first Procreate makes the parent pregnant. After one frame the second call gives
            // birth, and the newborn is the only T that was not in the snapshot taken before it.
            parent.Procreate();
            Assert.True(parent.IsPregnant());
            World.Frames();
            var before = Object.FindObjectsOfType<T>().ToList();
            parent.Procreate();
            return Object.FindObjectsOfType<T>().Single(t => !before.Contains(t));
        }

        [Fact]
        public void YoungAndEggsInheritTheCareLevel()
        {
            Procreation boars = Pair("Boar", new Vector3(20f, 0f, 0f), 40f, 20f);
            Procreation hens = Pair("Hen", new Vector3(-20f, 0f, 0f), 30f, 30f);
            var made = new System.Collections.Generic.List<Component> { boars, hens };
            try
            {
                float xp = CareXp();
                Tameable piglet = Born<Tameable>(boars);
                made.Add(piglet);
                // The parents are at 40 and 20 with a feeder at 100. The piglet's level must land
                // between 22.5 and 65, and the birth also raises the player's care experience.
                Assert.InRange(Care.AnimalLevelExact(piglet), 22.5f, 65f);
                Assert.Contains("(Lvl ", piglet.GetHoverName());
                Assert.True(CareXp() > xp);
                ItemDrop egg = Born<ItemDrop>(hens);
                made.Add(egg);
                float level = Care.EggLevel(egg.m_itemData);
                Assert.InRange(level, 22.5f, 55f);
                // The egg carries its level in custom data and shows it in the tooltip. Eggs with
                // different levels do not stack together.
                Assert.Contains("Level " + Mathf.FloorToInt(level), ItemDrop.ItemData.GetTooltip(egg.m_itemData, 1, false, 0f));
                ItemDrop.ItemData other = egg.m_itemData.Clone();
                other.m_customData[Care.LevelKey] = "3";
                Assert.False(other.IsSameType(egg.m_itemData));
                EggGrow grow = egg.GetComponent<EggGrow>();
                grow.m_growTime = 0f;
                // With grow time 0, the first update is followed by one frame and a second update
                // that hatches the chick. The level is then checked through chick and adult, and
                // it stays the same at each step.
                grow.GrowUpdate();
                World.Frames();
                var before = Object.FindObjectsOfType<Growup>().ToList();
                grow.GrowUpdate();
                Growup chick = Object.FindObjectsOfType<Growup>().Single(g => !before.Contains(g));
                made.Add(chick);
                Assert.Equal(level, chick.m_nview.GetZDO().GetFloat(Care.LevelHash));
                chick.m_growTime = 0f;
                var hensBefore = Object.FindObjectsOfType<Procreation>().ToList();
                World.Frames();
                chick.GrowUpdate();
                Procreation grown = Object.FindObjectsOfType<Procreation>().Single(h => !hensBefore.Contains(h));
                made.Add(grown);
                Assert.Equal(level, grown.m_nview.GetZDO().GetFloat(Care.LevelHash));
            }
            finally
            {
                // The parents at ±20 m and the grown hen are gathered by distance, because not
                // every object the test created was tracked along the way.
                foreach (Procreation p in Object.FindObjectsOfType<Procreation>()) if (Vector3.Distance(p.transform.position, Vector3.zero) > 15f) made.Add(p);
                CleanUp(made.ToArray());
            }
        }

        [Fact]
        public void TamesGainExperienceFromHitsAndKills()
        {
            Character boar = Spawn("Boar", new Vector3(0f, 0f, 30f));
            Character foe = Spawn("Greydwarf", new Vector3(0f, 0f, 31f), tamed: false);
            ZDO zdo = boar.m_nview.GetZDO();
            ZNetPeer peer = GameHost.ConnectPeer("Friend");
            var routed = new System.Collections.Generic.List<string>();
            peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => { pkg.ReadLong(); pkg.ReadLong(); routed.Add(pkg.ReadString()); });
            void Hit()
            {
                var hit = new HitData { m_damage = { m_slash = 1f } };
                hit.SetAttacker(boar);
                // One hit by the boar, followed by RaiseSkill, brings its level from 0 to 1 and
                // sets the level-up time. A kill adds one more level.
                foe.Damage(hit);
                boar.RaiseSkill(Skills.SkillType.Unarmed);
            }
            try
            {
                Hit();
                Assert.Equal(1f, zdo.GetFloat(Care.LevelHash));
                Assert.NotEqual(0L, zdo.GetLong(AnimalExperience.LevelUpHash));
                KilledBy(boar);
                Assert.Equal(2f, zdo.GetFloat(Care.LevelHash));
                float max = SpeciesLink.MaxLevel(boar);
                // At the species maximum, a kill leaves the level where it is and resets the
                // stored experience to 0.
                zdo.Set(Care.LevelHash, max);
                KilledBy(boar);
                Assert.Equal(max, zdo.GetFloat(Care.LevelHash));
                Assert.Equal(0f, zdo.GetFloat(AnimalExperience.XpHash));
                // When a remote peer owns the boar's ZDO, the hit's experience is sent to that
                // peer as an RPC. Ownership is given back to the local session in finally.
                zdo.SetOwner(GameHost.LocalPeer(peer).m_uid);
                Hit();
                GameHost.DeliverMessages();
                Assert.Contains("GC_AnimalXP", routed);
            }
            finally
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                GameHost.DisconnectPeer(peer);
                CleanUp(boar, foe);
            }
        }

        [Fact]
        public void CareInfoHintAndSkillText()
        {
            Character boar = Spawn("Boar", new Vector3(2f, 0f, 0f));
            Tameable tame = boar.GetComponent<Tameable>();
            try
            {
                Me.GetSkills().GetSkill(Care.Skill).m_level = 40f;
                World.Frames(110);
                Assert.EndsWith("[<color=yellow><b>Alt + $KEY_Use</b></color>] Care info", tame.GetHoverText());
                // Holding Alt turns the interaction into a care-info message and returns false. At
                // care 40 the message shows +17 % health, +8 % damage and +4 % speed.
                Input.Press(KeyCode.LeftAlt);
                Assert.False(tame.Interact(Me, false, false));
                Assert.StartsWith("$enemy_boar · cared for by Stand-in (Animal Care 40)\nHealth: +0 % own, +17 % care\nDamage: +0 % own, +8 % care\nSpeed: +0 % own, +4 % care\nHealing: 0 HP/s own, 2 HP/s care\nExperience: 0 / 1", Said);
                var dialog = new GameObject("SkillsDialog").AddComponent<SkillsDialog>();
                dialog.Setup(Me);
                // The skill description shows the same care bonuses once the skills dialog has
                // been set up.
                Assert.Contains("Now: +17 % health, +8 % damage, +4 % speed", Localization.instance.Localize("$gcs_skill_care_desc"));
                Object.Destroy(dialog.gameObject);
            }
            finally
            {
                Input.Release(KeyCode.LeftAlt);
                CleanUp(boar);
            }
        }

        [Fact]
        public void CountdownsAboveAnimalsNearby()
        {
            Character wild = Spawn("Boar", new Vector3(5f, 0f, 0f), tamed: false);
            Character mother = Spawn("Boar", new Vector3(-5f, 0f, 0f));
            Character piglet = Spawn("Boar_piggy", new Vector3(0f, 0f, 5f));
            Character far = Spawn("Boar", new Vector3(0f, 0f, 40f));
            try
            {
                wild.GetComponent<Tameable>().OnConsumedItem(null);
                // After feeding, 900 s are taken off the wild boar's taming time, and the
                // countdown text is expected to show 50 %.
                wild.GetComponent<Tameable>().DecreaseRemainingTime(900f);
                mother.GetComponent<Procreation>().MakePregnant();
                // The level-up time is set to now. The boar at 40 m shows no text, and once it is
                // moved to 10 m, "Level 0!" appears.
                far.m_nview.GetZDO().Set(AnimalExperience.LevelUpHash, ZNet.instance.GetTime().Ticks);
                World.Frames(30);
                // Reads the chat text floating above an animal, or returns null when there is
                // none.
                string Shown(Character c) => Chat.instance.FindNpcText(c.gameObject)?.m_text;
                Assert.StartsWith("Tame in ", Shown(wild));
                Assert.EndsWith("· 50%", Shown(wild));
                Assert.StartsWith("Birth in ", Shown(mother));
                Assert.StartsWith("Grown in ", Shown(piglet));
                Assert.Null(Shown(far));
                far.transform.position = new Vector3(0f, 0f, 10f);
                World.Frames(30);
                Assert.Equal("Level 0!", Shown(far));
            }
            finally { CleanUp(wild, mother, piglet, far); }
        }

        [Fact]
        public void TierstufeSetsTheLevelOfTheAimedTame()
        {
            Character boar = Spawn("Boar", new Vector3(2f, 0f, 0f));
            try
            {
                Me.m_hovering = boar.gameObject;
                // With cheats off, the command is refused and the level stays 0. With cheats on,
                // it sets 12.5, and a value of 999 is capped at the species maximum.
                World.Cheats(false);
                GameHost.RunCommand("gc_tierstufe 12.5");
                Assert.Equal("gc_tierstufe is a cheat: type devcommands first", Console.instance.m_output.Last());
                Assert.Equal(0f, boar.m_nview.GetZDO().GetFloat(Care.LevelHash));
                World.Cheats(true);
                GameHost.RunCommand("gc_tierstufe 12.5");
                Assert.Equal(12.5f, boar.m_nview.GetZDO().GetFloat(Care.LevelHash));
                GameHost.RunCommand("gc_tierstufe 999");
                Assert.Equal(SpeciesLink.MaxLevel(boar), boar.m_nview.GetZDO().GetFloat(Care.LevelHash));
                Assert.Contains("hat jetzt Zucht-Stufe", Console.instance.m_output.Last());
            }
            finally
            {
                Me.m_hovering = null;
                CleanUp(boar);
            }
        }

        [Fact]
        public void YoungAreLeashedFollowAndStayLeashedWhenGrown()
        {
            // The startup log lists the young species that can be leashed and petted.
            Assert.Contains("Jungtiere lassen sich anleinen und streicheln: Boar_piggy, Chicken", World.Log);
            Character piglet = Spawn("Boar_piggy", new Vector3(2f, 0f, 0f));
            // A hand-built young animal with AnimalAI stays inactive until all its components are
            // added. This shows leashing does not depend on a prefab.
            var go = new GameObject("Fawn");
            go.SetActive(false);
            go.transform.position = new Vector3(-6f, 0f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<Character>();
            go.AddComponent<AnimalAI>();
            go.AddComponent<Growup>();
            go.AddComponent<Tameable>();
            go.SetActive(true);
            Character fawn = go.GetComponent<Character>();
            fawn.SetTamed(true);
            Character grown = null;
            try
            {
                Leash();
                fawn.GetComponent<Tameable>().Interact(Me, false, false);
                World.Frames();
                // The fawn starts at -6, so a positive x in its movement direction shows the leash
                // pulling it toward the player.
                Assert.True(fawn.GetMoveDir().x > 0f);
                fawn.GetComponent<Tameable>().Interact(Me, false, false);
                piglet.GetComponent<Tameable>().Interact(Me, false, false);
                Assert.NotNull(Links.ForAnimal(piglet));
                Growup growup = piglet.GetComponent<Growup>();
                growup.m_growTime = 0f;
                growup.GrowUpdate();
                // Growing up swaps the piglet for an adult boar. The one active link now holds the
                // adult, and a message confirms it.
                grown = Links.Active.Single().Animal;
                Assert.Equal("Boar(Clone)", grown.name);
                Assert.Contains("$enemy_boar has grown up and stays on your leash.", Said);
            }
            finally { CleanUp(piglet, fawn, grown); }
        }

        [Fact]
        public void OldLeashNamesLoadAndUpgradesKeepTheirData()
        {
            GameObject deer = ObjectDB.instance.GetItemPrefab("GC_Leash_DeerHide");
            // Retired leash names resolve to the current prefabs, both by stable hash in ObjectDB
            // and by name in ZNetScene.
            Assert.Same(deer, ObjectDB.instance.m_itemByHash["GC_Leash_LeatherScraps".GetStableHashCode()]);
            Assert.Same(ObjectDB.instance.GetItemPrefab("GC_Leash_TrollHide"), ZNetScene.instance.GetPrefab("GC_Leash_BjornHide"));
            try
            {
                ItemDrop.ItemData leash = Leash(hold: false);
                leash.m_customData["gc_leash_len"] = "1.5";
                InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == deer.GetComponent<ItemDrop>());
                InventoryGui.instance.m_craftUpgradeItem = leash;
                // The upgrade raises the leash's quality to 2 and keeps its stored leash length in
                // custom data.
                InventoryGui.instance.DoCrafting(Me);
                ItemDrop.ItemData upgraded = Me.GetInventory().GetItemAt(0, 0);
                Assert.Equal(2, upgraded.m_quality);
                Assert.Equal("1.5", upgraded.m_customData["gc_leash_len"]);
                // An inventory saved under the retired name loads as the current leash.
                upgraded.m_dropPrefab = new GameObject("GC_Leash_BjornHide");
                var saved = new ZPackage();
                Me.GetInventory().Save(saved);
                Object.Destroy(upgraded.m_dropPrefab);
                Me.GetInventory().Load(new ZPackage(saved.GetArray()));
                Assert.Equal("GC_Leash_TrollHide", Me.GetInventory().GetItemAt(0, 0).m_dropPrefab.name);
            }
            finally
            {
                // The crafting selection is cleared, so a later test cannot craft against the
                // leftover recipe or upgrade item.
                InventoryGui.instance.m_craftRecipe = null;
                InventoryGui.instance.m_craftUpgradeItem = null;
                CleanUp();
            }
        }
    }
}
