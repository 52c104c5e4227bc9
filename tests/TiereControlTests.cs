/*
 * Exercises the leash, whistle, leash bar, saddle and ride-combat features in a simulated game
 * world through xUnit facts. Each test builds its scene from shared helpers (Me, Leashed, Spawn,
 * Said, CleanUp) and the local ones here, which aim the camera, feed control input, and create and
 * equip items. It then drives the world with Controls, World.Frames or Engine.Tick and checks chat
 * lines in Said, Link state and ZDO values. Tests that change settings, global keys, hooks,
 * hovering or input put them back in a finally block, so the next fact starts from the defaults.
 */
using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using GC.Server.Leash;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static GC.Tests.TiereTests;

namespace GC.Tests
{
    public class TiereControlTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so this runs before each test. It starts
        /// World and calls CleanUp so no test sees objects or state left by the one before.
        /// </summary>
        public TiereControlTests()
        {
            World.Start();
            CleanUp();
        }

        // The camera looks down on the point, the ground under it is terrain.
        static GameObject Aim(Vector3 at)
        {
            GameCamera cam = GameCamera.instance ?? new GameObject("Camera").AddComponent<GameCamera>();
            // The camera sits 5 up and 5 back from the target, so the forward vector set next
            // points 45 degrees down at it. For example, aiming at (12,0,0) puts the camera at
            // (12,5,-5).
            cam.transform.position = at + new Vector3(0f, 5f, -5f);
            cam.transform.forward = at - cam.transform.position;
            // The box is 1 high and centred at y = -0.5, so its top face lies at y = 0. A ray from
            // the camera then meets the ground right at the aimed point. The caller owns the
            // returned object and passes it to CleanUp.
            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            return ground;
        }

        /// <summary>
        /// Only attack, secondary, block and jump can be set here, and every other SetControls flag
        /// stays false. x becomes the sideways part of the move vector, which the riding test uses
        /// to steer.
        /// </summary>
        static void Controls(bool attack = false, bool block = false, bool secondary = false, bool jump = false, float x = 0f) =>
            Me.SetControls(new Vector3(x, 0f, 0f), attack, false, secondary, false, block, false, jump, false, false, false);

        /// <summary>
        /// The returned item is a Clone of the prefab's item data with m_dropPrefab set on it. It
        /// is used as a fresh item for inventories, the leash bar and the saddle.
        /// </summary>
        static ItemDrop.ItemData Item(string name)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            return item;
        }

        static void Hold(string name)
        {
            // The item goes into grid cell (7,0) of the main inventory before it is equipped,
            // because EquipItem is called on an item the player holds.
            ItemDrop.ItemData item = Item(name);
            Me.GetInventory().AddItem(item, new Vector2i(7, 0));
            Me.EquipItem(item);
        }

        static void Alt(int key)
        {
            // LeftAlt is held only around the UseHotbarItem call, so that call sees Alt plus the
            // number. The leash bar tests use this to reach leash slots instead of the normal
            // hotbar.
            Input.Press(KeyCode.LeftAlt);
            Me.UseHotbarItem(key);
            Input.Release(KeyCode.LeftAlt);
        }

        // A second boar, on a leash from the bar's first place taken up with Alt+1.
        static Character BarLeashed(Vector3 at)
        {
            Me.GetSkills().GetSkill(Care.Skill).m_level = 25f;
            LeashBar.Of(Me).AddItem(Item("GC_Leash_TrollHide"), new Vector2i(0, 0));
            Alt(1);
            Character boar = Spawn("Boar", at);
            // Zero walk and run speed keeps the boar at its spawn point, so later distance checks
            // and GoTo targets are measured from a fixed place.
            boar.m_speed = boar.m_runSpeed = 0f;
            // Interacting while the bar leash is in hand links this boar to that leash. Tests then
            // find its Link through Links.ForAnimal.
            boar.GetComponent<Tameable>().Interact(Me, false, false);
            return boar;
        }

        /// <summary>
        /// Instantiates the prefab directly rather than through Spawn. The result is only used as
        /// an attack target and a hover object.
        /// </summary>
        static Character Greydwarf(Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), at, Quaternion.identity).GetComponent<Character>();

        [Fact]
        public void LeashInHandHarmlessWithItsCoil()
        {
            // Checks every tier prefab: each must be a one-handed weapon with damage, block power
            // and attack stamina summing to zero, and must carry a LineRenderer under attach/coil.
            foreach (Tier tier in Plugin.Tiers)
            {
                ItemDrop leash = tier.Prefab;
                ItemDrop.ItemData.SharedData shared = leash.m_itemData.m_shared;
                Assert.Equal(ItemDrop.ItemData.ItemType.OneHandedWeapon, shared.m_itemType);
                Assert.Equal(0f, shared.m_damages.GetTotalDamage() + shared.m_blockPower + shared.m_attack.m_attackStamina);
                Assert.NotNull(leash.transform.Find("attach/coil").GetComponent<LineRenderer>());
            }
            // The item returned by Leash() must be the very object in the right hand.
            Assert.Same(Leash(), Me.GetRightItem());
            CleanUp();
        }

        [Fact]
        public void LeashSendsAndSetsOnWithinLimits()
        {
            Character boar = Leashed(new Vector3(2f, 0f, 0f));
            Character foe = Greydwarf(new Vector3(4f, 0f, 3f));
            GameObject ground = Aim(new Vector3(12f, 0f, 0f));
            Link link = Links.ForTame(boar.GetComponent<Tameable>());
            ZDO zdo = boar.m_nview.GetZDO();
            try
            {
                // The boar starts below the level gate, so the first send is refused. Writing 20
                // to Care.LevelHash on its ZDO then lets the same input succeed.
                Controls(attack: true);
                Assert.Contains("$enemy_boar obeys commands only from level 10.", Said);
                zdo.Set(Care.LevelHash, 20f);
                Controls(attack: true);
                Assert.Contains("$enemy_boar (Lvl 20) goes as far as the leash reaches (4 m).", Said);
                // The aimed point is 12 m out along x, but the send is cut back to the 4 m reach
                // named in the message, which gives GoTo (4,0,0).
                Assert.True(Vector3.Distance(new Vector3(4f, 0f, 0f), link.GoTo.Value) < 0.01f);
                // A time since last attack above 1 s shows the attack input was spent on the
                // command and no swing started.
                Assert.True(Me.GetTimeSinceLastAttack() > 1f);
                Me.m_hovering = foe.gameObject;
                // Block while hovering an enemy is the attack command. It is refused here because
                // the send just made started the boar's cooldown.
                Controls(block: true);
                Assert.Contains("$enemy_boar (Lvl 20) is not ready yet. Wait 54 s.", Said);
                // ReadyHash stores the ready time as DateTime ticks. Subtracting the current
                // network time must leave about 54 s, matching the wait in the message.
                Assert.Equal(54f, (float)(new System.DateTime(zdo.GetLong(Control.ReadyHash)) - ZNet.instance.GetTime()).TotalSeconds, 1);
                // Setting ReadyHash to 0 puts the ready time in the past, so the next command is
                // no longer held back.
                zdo.Set(Control.ReadyHash, 0L);
                // At (30,0,0) the foe is 28 m from the boar at (2,0,0), past the 20 m limit. Back
                // at (4,0,3) it is about 3.6 m away, which is accepted.
                foe.transform.position = new Vector3(30f, 0f, 0f);
                Controls(block: true);
                Assert.Contains("The target is too far from $enemy_boar (Lvl 20) (over 20 m).", Said);
                foe.transform.position = new Vector3(4f, 0f, 3f);
                Controls(block: true);
                Assert.Contains("$enemy_boar (Lvl 20) attacks $enemy_greydwarf!", Said);
                Assert.Same(foe, link.AttackTarget);
                // After 31 simulated seconds the attack order has lapsed and AttackTarget is null
                // again.
                Engine.Tick(31f);
                Assert.Null(link.AttackTarget);
            }
            finally
            {
                Me.m_hovering = null;
                CleanUp(boar, foe, ground.transform);
            }
        }

        [Fact]
        public void ShiftWheelSetsTheLengthNotTheZoom()
        {
            Character boar = Leashed(new Vector3(2f, 0f, 0f));
            GameCamera cam = GameCamera.instance ?? new GameObject("Camera").AddComponent<GameCamera>();
            float distance = cam.m_distance;
            // Sets the scroll delta and runs frames so the input is read the way a player's wheel
            // would be.
            void Wheel(float y)
            {
                Input.mouseScrollDelta = new Vector2(0f, y);
                World.Frames();
            }
            try
            {
                Input.Press(KeyCode.LeftShift);
                Wheel(-1f);
                // With Shift held, one notch down stores "1.5" as a string in the held leash's
                // custom data, and camera zoom stays as it was.
                Assert.Equal("1.5", Me.GetRightItem().m_customData["gc_leash_len"]);
                Assert.Contains("Leash length 1.5 m (pulls from ", Said);
                Assert.Equal(distance, cam.m_distance);
                Wheel(1f);
                // One notch back up removes the key instead of storing a value, so the default
                // length is kept as the key's absence.
                Assert.False(Me.GetRightItem().m_customData.ContainsKey("gc_leash_len"));
                Input.Release(KeyCode.LeftShift);
                // With Shift released, the same wheel input goes back to changing camera distance.
                Wheel(-1f);
                Assert.NotEqual(distance, cam.m_distance);
            }
            finally
            {
                // Shift, scroll delta and camera distance are reset here even when an assertion
                // fails, because they are shared by every later test.
                Input.Release(KeyCode.LeftShift);
                Input.mouseScrollDelta = Vector2.zero;
                cam.m_distance = distance;
                CleanUp(boar);
            }
        }

        [Fact]
        public void EquipHintStandIconAndTooltip()
        {
            Engine.Tick(121f);
            ItemDrop.ItemData leash = Leash();
            var stand = new GameObject("stand").AddComponent<ItemStand>();
            try
            {
                Assert.Contains("Leash in hand. Use it on a tame animal to lead it.", Said);
                // Re-equipping the leash must add no message, so the hint above is not repeated on
                // every equip.
                int said = GameHost.Messages.Count;
                Me.UnequipAllItems();
                Me.EquipItem(leash);
                Assert.Equal(said, GameHost.Messages.Count);
                // An item stand must be able to show the leash as its visual item.
                stand.SetVisualItem("GC_Leash_DeerHide", 0, 1);
                Assert.True(stand.m_visualItem.activeSelf);
                // The icon is tinted by tier. The test compares the red-to-blue ratio of one pixel
                // with tier 0's colour, to three places, rather than raw channel values.
                Color pixel = leash.GetIcon().texture.GetPixel(100, 55);
                Assert.Equal(Plugin.Tiers[0].Color.r / Plugin.Tiers[0].Color.b, pixel.r / pixel.b, 3);
                // With a custom length set, the tooltip must list the free and pulling distances,
                // the set length and the leashed-animal bonus.
                leash.m_customData["gc_leash_len"] = "1.5";
                string tip = leash.GetTooltip();
                foreach (string line in new[] { "Length: free up to 2 m, pulls from 5 m", "Set length: 1.5 m", "Leashed animal: +10 % health and damage" }) Assert.Contains(line, tip);
                // The backstab line is absent from the leash tooltip but still present on the
                // lox_bite tooltip. This shows the line is dropped only for the leash.
                Assert.DoesNotContain("$item_backstab", tip);
                Assert.Contains("$item_backstab", ObjectDB.instance.GetItemPrefab("lox_bite").GetComponent<ItemDrop>().m_itemData.GetTooltip());
            }
            finally { CleanUp(stand); }
        }

        [Fact]
        public void WhistleSendsAndSetsOnEveryLeashedAnimal()
        {
            Character first = Leashed(new Vector3(2f, 0f, 0f));
            Character second = BarLeashed(new Vector3(2f, 0f, 2f));
            Character foe = Greydwarf(new Vector3(4f, 0f, 3f));
            GameObject ground = Aim(new Vector3(10f, 0f, 0f));
            Link[] links = { Links.ForAnimal(first), Links.ForAnimal(second) };
            float Speed()
            {
                float speed = 1f;
                first.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                return speed;
            }
            try
            {
                // Both links are raised to level 20 so neither is refused by the level gate. After
                // that the whistle is equipped and 5.1 s pass, longer than its 5 s wait.
                foreach (Link link in links) link.View.GetZDO().Set(Care.LevelHash, 20f);
                Hold("GC_Whistle_FineWood");
                Engine.Tick(5.1f);
                float before = Speed();
                Controls(attack: true);
                Assert.Contains("Obeyed: 2 of 2. On their way!", Said);
                // The two animals get GoTo points more than 1 m apart, so they are not sent onto
                // the same spot.
                Assert.True(Vector3.Distance(links[0].GoTo.Value, links[1].GoTo.Value) > 1f);
                Assert.Equal(47.1f, Control.Remaining(links[0]), 1);
                // A second blow right away is refused by the whistle's own 5 s cooldown.
                Controls(attack: true);
                Assert.Contains("The whistle is ready in 5 s.", Said);
                World.Frames();
                // After a frame the whistle leaves a speed effect on the first animal, giving
                // 1.03125 times the earlier speed multiplier.
                Assert.Equal(before * 1.03125f, Speed(), 4);
                Object.Destroy(ground);
                // The first animal is moved to 8 m and the ground is removed. After 100 frames its
                // leash durability must be unchanged.
                first.transform.position = new Vector3(8f, 0f, 0f);
                float durability = links[0].Item.m_durability;
                World.Frames(100);
                Assert.Equal(durability, links[0].Item.m_durability);
                first.transform.position = new Vector3(2f, 0f, 0f);
                // Both ready times are cleared and the whistle's 5 s wait is passed again, so the
                // block command reaches both animals.
                foreach (Link link in links) link.View.GetZDO().Set(Control.ReadyHash, 0L);
                Me.m_hovering = foe.gameObject;
                Engine.Tick(5.1f);
                Controls(block: true);
                Assert.Contains("Obeyed: 2 of 2. Attacking $enemy_greydwarf!", Said);
                Assert.All(links, link => Assert.Same(foe, link.AttackTarget));
            }
            finally
            {
                Me.m_hovering = null;
                CleanUp(first, second, foe, ground.transform);
            }
        }

        [Fact]
        public void ValkyrieWhistleCourierLightningAndSoundRange()
        {
            // The first whistle tier is made at the workbench and the other three at the forge.
            Assert.Equal(new[] { "piece_workbench", "forge", "forge", "forge" }, Whistles.Tiers.Select(t => t.Item.Recipe.Recipe.m_craftingStation.name));
            Recipe recipe = Whistles.Tiers.Single(t => t.Valkyrie).Item.Recipe.Recipe;
            // Both courier hooks are saved here and restored in finally, because the test swaps
            // them for stubs.
            var courierOn = GcHooks.CourierOn;
            var courierWhistle = GcHooks.CourierWhistle;
            ZNetPeer other = GameHost.ConnectPeer("Other");
            var heard = new List<string>();
            // The other peer's RoutedRPC handler skips the two leading longs and records the
            // method name. This matches the layout written into `far` below.
            other.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => { pkg.ReadLong(); pkg.ReadLong(); heard.Add(pkg.ReadString()); });
            Character boar = Leashed(new Vector3(2f, 0f, 0f));
            GameObject ground = Aim(new Vector3(3f, 0f, 0f));
            Link link = Links.ForAnimal(boar);
            int Sounds() => Object.FindObjectsOfType<AudioSource>().Count(s => s.name == "GC_Whistle_Sound");
            try
            {
                link.View.GetZDO().Set(Care.LevelHash, 20f);
                // With the courier hook off, toggling WhistlesEnabled reapplies the recipes and
                // leaves the Valkyrie recipe disabled. With the courier on but the plugin off it
                // stays disabled, and only both together enable it.
                GcHooks.CourierOn = () => false;
                Plugin.WhistlesEnabled.Value = false;
                Plugin.WhistlesEnabled.Value = true;
                Assert.False(recipe.m_enabled);
                GcHooks.CourierOn = () => true;
                Plugin.Enabled.Value = false;
                Assert.False(recipe.m_enabled);
                Plugin.Enabled.Value = true;
                Assert.True(recipe.m_enabled);
                bool taken = false;
                // The stub flips `taken` and returns the new value. The first whistle returns
                // true, so the courier takes it and no GoTo is set. The second returns false, so
                // the send goes through and GoTo is set.
                GcHooks.CourierWhistle = (player, item) => taken = !taken;
                Hold("GC_Whistle_Valkyrie");
                Engine.Tick(5.1f);
                int sounds = Sounds();
                Controls(attack: true);
                Assert.True(taken);
                Assert.Null(link.GoTo);
                // Blowing the whistle routes a GC_Whistle call to the other peer and adds exactly
                // one local whistle sound.
                GameHost.DeliverMessages();
                Assert.Contains("GC_Whistle", heard);
                Assert.Equal(sounds + 1, Sounds());
                // A GC_Whistle call sent from the other peer with a position 500 m away must add
                // no sound here.
                var far = new ZPackage();
                far.Write(GameHost.LocalPeer(other).m_uid);
                far.Write(0L);
                far.Write("GC_Whistle");
                far.Write(RpcArgs.Pack("GC_Whistle", new object[] { new Vector3(500f, 0f, 0f), 9 }));
                other.m_rpc.Invoke("RoutedRPC", far);
                GameHost.DeliverMessages();
                Assert.Equal(sounds + 1, Sounds());
                Engine.Tick(5.1f);
                Controls(attack: true);
                Assert.NotNull(link.GoTo);
                World.Frames();
                // After the successful send, the boar's status effects change a 100-slash hit so
                // that lightning to slash is 5/95.
                var hit = new HitData { m_damage = { m_slash = 100f } };
                boar.GetSEMan().ModifyAttack(Skills.SkillType.None, ref hit);
                Assert.Equal(5f / 95f, hit.m_damage.m_lightning / hit.m_damage.m_slash, 4);
            }
            finally
            {
                GcHooks.CourierOn = courierOn;
                GcHooks.CourierWhistle = courierWhistle;
                Plugin.Enabled.Value = true;
                // ApplyRecipes rebuilds the recipe state from the restored settings, undoing the
                // recipe changes made under the stubbed hooks.
                Whistles.ApplyRecipes();
                GameHost.DisconnectPeer(other);
                CleanUp(boar, ground.transform);
            }
        }

        [Fact]
        public void LeashBarUnlocksKeysSavesShowsAndMoves()
        {
            ItemDrop.ItemData leash = Item("GC_Leash_DeerHide");
            // Bar column 1 is slot 2, the one reached with Alt+2.
            LeashBar.Of(Me).AddItem(leash, new Vector2i(1, 0));
            Me.GetSkills().GetSkill(Care.Skill).m_level = 1f;
            try
            {
                // At Animal Care 1 slot 2 is locked. At 25 it opens, and Alt+2 then toggles: the
                // first press equips the leash and the second empties the right hand.
                Alt(2);
                Assert.Contains("Leash slot 2 unlocks at Animal Care 25.", Said);
                Me.GetSkills().GetSkill(Care.Skill).m_level = 25f;
                Alt(2);
                Assert.Same(leash, Me.GetRightItem());
                Alt(2);
                Assert.Null(Me.GetRightItem());
                // With Care disabled, the reply for slot 5 speaks of an empty slot rather than a
                // level lock.
                Care.Enabled.Value = false;
                Alt(5);
                Assert.Contains("Leash slot 5 is empty.", Said);
                Care.Enabled.Value = true;
                // Saving writes the bar under the gc_leashbar key of the player's custom data.
                // Loading from those bytes must put the same leash back at column 1.
                var saved = new ZPackage();
                Me.Save(saved);
                Assert.True(Me.m_customData.ContainsKey("gc_leashbar"));
                Me.Load(new ZPackage(saved.GetArray()));
                Assert.Equal(leash.m_shared.m_name, LeashBar.Of(Me).GetItemAt(1, 0).m_shared.m_name);
                World.Frames();
                // The slot 2 element shows the Alt+2 binding and the leash icon, while the amount
                // text of empty slot 3 shows "Lvl 50".
                Transform slot = GameObject.Find("GC_LeashSlot2").transform;
                Assert.Equal("Alt+2", slot.Find("binding").GetComponent<TMPro.TMP_Text>().text);
                Assert.Same(leash.GetIcon(), slot.Find("icon").GetComponent<UnityEngine.UI.Image>().sprite);
                Assert.Equal("Lvl 50", GameObject.Find("GC_LeashSlot3").transform.Find("amount").GetComponent<TMPro.TMP_Text>().text);
                InventoryGui.instance.Show(null);
                World.Frames();
                PanelDrag drag = LeashBar.Grid.GetComponent<PanelDrag>();
                // Dragging the bar grid by (10,5) is stored in OffsetX and OffsetY. A double click
                // then resets the offset, and X goes back to 0.
                var pointer = new PointerEventData(EventSystem.current) { delta = new Vector2(10f, 5f) };
                drag.OnBeginDrag(pointer);
                drag.OnDrag(pointer);
                drag.OnEndDrag(pointer);
                Assert.Equal(new Vector2(10f, 5f), new Vector2(LeashBar.OffsetX.Value, LeashBar.OffsetY.Value));
                pointer.clickCount = 2;
                drag.OnPointerClick(pointer);
                Assert.Equal(0f, LeashBar.OffsetX.Value);
            }
            finally
            {
                Care.Enabled.Value = true;
                InventoryGui.instance.Hide();
                CleanUp();
            }
        }

        [Fact]
        public void LeashBarRulesInTheInventory()
        {
            Character first = Leashed(new Vector3(2f, 0f, 0f));
            Character second = BarLeashed(new Vector3(2f, 0f, 2f));
            Inventory bar = LeashBar.Of(Me), main = Me.GetInventory();
            ItemDrop.ItemData linked = bar.GetItemAt(0, 0), wood = Item("Wood"), whistle = Item("GC_Whistle_Iron");
            main.AddItem(wood, new Vector2i(2, 1));
            bar.AddItem(whistle, new Vector2i(1, 0));
            InventoryGui gui = InventoryGui.instance;
            try
            {
                gui.Show(null);
                World.Frames();
                // Slot 5, at column 4, is drawn grey and its tooltip names level 90.
                InventoryElement locked = LeashBar.Grid.m_elements.Single(e => e.Position.x == 4);
                Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0.8f), locked.m_icon.color);
                Assert.Equal("Unlocks at Animal Care level 90.", locked.m_tooltip.m_text);
                // The world log must not contain this line after the inventory is shown.
                Assert.DoesNotContain("Leinenleiste: Raster im Inventar", World.Log);
                void Drop(ItemDrop.ItemData item, Inventory from, InventoryGrid to, int x, int y)
                {
                    // Picks up one item from its source inventory and releases it on the target
                    // grid cell, the way a mouse drag does.
                    gui.SetupDragItem(item, from, 1);
                    gui.OnSelectedItem(to, null, new Vector2i(x, y), InventoryGrid.Modifier.Select);
                }
                // The bar accepts only leashes and whistles, so wood is refused.
                Drop(wood, main, LeashBar.Grid, 1, 0);
                Assert.Contains("Only leashes and whistles fit here.", Said);
                // The leash linked to the second boar may not go into the top row of the main
                // grid, which already holds the first boar's linked leash. It stays at bar (0,0)
                // and remains the dragged item after UpdateContainer.
                Drop(linked, bar, gui.m_playerGrid, 3, 0);
                Assert.Contains("Only one leash with an animal fits in the hotbar.", Said);
                Assert.Same(linked, bar.GetItemAt(0, 0));
                gui.UpdateContainer(Me);
                Assert.Same(linked, gui.m_dragItem);
                gui.SetupDragItem(null, null, 1);
                // Main's worn-items list also includes bar items, so a damaged bar leash shows up
                // there for repair.
                linked.m_durability = 5f;
                var worn = new List<ItemDrop.ItemData>();
                main.GetWornItems(worn);
                Assert.Contains(linked, worn);
                // A Move click on a bar item sends it into the main inventory and empties its bar
                // cell.
                gui.OnSelectedItem(LeashBar.Grid, whistle, new Vector2i(1, 0), InventoryGrid.Modifier.Move);
                Assert.Null(bar.GetItemAt(1, 0));
                Assert.Contains(main.GetAllItems(), i => i.m_shared.m_name == whistle.m_shared.m_name);
            }
            finally
            {
                gui.Hide();
                CleanUp(first, second);
            }
        }

        [Fact]
        public void LeashBarIntoTheGraveAndBack()
        {
            Me.GetSkills().GetSkill(Care.Skill).m_level = 25f;
            Inventory bar = LeashBar.Of(Me), main = Me.GetInventory();
            bar.AddItem(Item("GC_Leash_DeerHide"), new Vector2i(1, 0));
            bar.AddItem(Item("GC_Whistle_Iron"), new Vector2i(0, 0));
            main.AddItem(Item("Wood"), new Vector2i(4, 2));
            main.AddItem(Item("HelmetLeather"), new Vector2i(0, 1));
            main.AddItem(Item("ArmorLeatherChest"), new Vector2i(1, 1));
            // Equips everything from Helmet upward in the item-type order, which covers the helmet
            // and chest.
            void Wear() { foreach (ItemDrop.ItemData gear in main.GetAllItems().Where(i => i.m_shared.m_itemType >= ItemDrop.ItemData.ItemType.Helmet).ToList()) Me.EquipItem(gear); }
            var old = Object.FindObjectsOfType<TombStone>().ToList();
            // Picks the newest tombstone that did not exist before the test, so older graves are
            // ignored.
            Inventory Grave() => Object.FindObjectsOfType<TombStone>().Except(old).Last().m_container.GetInventory();
            try
            {
                Wear();
                Alt(2);
                // The leash at bar column 1 is equipped through Alt+2, so death has to handle an
                // equipped bar item.
                Assert.True(bar.GetItemAt(1, 0).m_equipped);
                Me.CreateTombStone();
                World.Frames();
                TombStone tomb = Object.FindObjectsOfType<TombStone>().Except(old).Single();
                // The grave must hold all five items: leash, whistle, wood, helmet and chest. Both
                // the bar and the equipped slots end up empty.
                Assert.Equal(5, Grave().NrOfItems());
                Assert.Equal(0, bar.NrOfItems());
                Assert.True(Me.m_helmetItem == null && Me.m_chestItem == null && Me.GetRightItem() == null);
                // While in the grave, the bar leash carries gc_lb_slot "1", its bar column. Taking
                // the grave puts each item back in its bar cell and removes the tag.
                Assert.Contains(Grave().GetAllItems(), i => i.m_customData.TryGetValue("gc_lb_slot", out string x) && x == "1");
                Assert.True(tomb.Interact(Me, false, false));
                Assert.StartsWith("$gc_leash_item", bar.GetItemAt(1, 0).m_shared.m_name);
                Assert.StartsWith("$gc_whistle_item", bar.GetItemAt(0, 0).m_shared.m_name);
                Assert.False(bar.GetItemAt(1, 0).m_customData.ContainsKey("gc_lb_slot"));
                // The returned items are unequipped, so Wear and Alt+2 equip them again before the
                // second death.
                Wear();
                Alt(2);
                // With DeathKeepEquip and DeathDeleteUnequipped set, the equipped leash stays in
                // the bar and the gear stays worn. No grave item carries the slot tag.
                ZoneSystem.instance.SetGlobalKey("DeathKeepEquip");
                ZoneSystem.instance.SetGlobalKey("DeathDeleteUnequipped");
                Me.CreateTombStone();
                World.Frames();
                Assert.Equal(1, bar.NrOfItems());
                Assert.True(Me.m_helmetItem != null && Me.m_chestItem != null);
                Assert.DoesNotContain(Grave().GetAllItems(), i => i.m_customData.ContainsKey("gc_lb_slot"));
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("DeathKeepEquip");
                ZoneSystem.instance.RemoveGlobalKey("DeathDeleteUnequipped");
                CleanUp(Object.FindObjectsOfType<TombStone>().Except(old).ToArray());
            }
        }

        [Fact]
        public void SaddleKeepsItsItemOnTheAnimal()
        {
            Character lox = Spawn("Lox", new Vector3(3f, 0f, 0f));
            Tameable tame = lox.GetComponent<Tameable>();
            ItemDrop.ItemData saddle = Item("SaddleLox");
            // Non-default quality, variant, durability, crafter fields and a custom-data entry are
            // set, so each of them must survive the round trip.
            saddle.m_quality = 3;
            saddle.m_variant = 1;
            saddle.m_durability = 42f;
            saddle.m_crafterID = 7L;
            saddle.m_crafterName = "Ragna";
            saddle.m_customData["rune"] = "x";
            Me.GetInventory().AddItem(saddle, new Vector2i(2, 2));
            try
            {
                Assert.True(tame.UseItem(Me, saddle));
                Assert.Equal(0, Me.GetInventory().NrOfItems());
                // Putting the saddle on removes it from the inventory and stores its data on the
                // animal's ZDO under Saddles.DataHash.
                Assert.NotEqual("", lox.m_nview.GetZDO().GetString(Saddles.DataHash));
                tame.SpawnSaddle(Vector3.zero);
                // The last matching ItemDrop instance is the saddle just spawned. Its fields must
                // match the ones set above, and the ZDO string is cleared afterwards.
                ItemDrop.ItemData back = ItemDrop.s_instances.Last(d => d != null && d.m_itemData.m_shared.m_name == "$item_saddlelox").m_itemData;
                Assert.Equal((3, 1, 42f, 7L, "Ragna", "x"), (back.m_quality, back.m_variant, back.m_durability, back.m_crafterID, back.m_crafterName, back.m_customData["rune"]));
                Assert.Equal("", lox.m_nview.GetZDO().GetString(Saddles.DataHash));
            }
            finally { CleanUp(lox); }
        }

        [Fact]
        public void RideCombatAttacksTurnsAndKeepsTheSeat()
        {
            Character lox = Spawn("Lox", new Vector3(3f, 0f, 0f));
            // One frame runs before the Sadle child is looked up.
            World.Frames();
            Sadle sadle = lox.GetComponentInChildren<Sadle>();
            string Weapon() => ((Humanoid)lox).GetCurrentWeapon().m_dropPrefab.name;
            try
            {
                // Mounting gives the rider's attack input to the lox. Attack uses lox_bite and
                // leaves 97 stamina, and a second press at once spends nothing.
                Assert.True(sadle.Interact(Me, false, false));
                Controls(attack: true);
                Assert.Equal(("lox_bite", 97f), (Weapon(), sadle.GetStamina()));
                Controls(attack: true);
                Assert.Equal(97f, sadle.GetStamina());
                // Block switches to lox_stomp and leaves stamina at 91. Secondary together with
                // jump changes neither value and keeps the rider seated.
                Controls(block: true);
                Assert.Equal(("lox_stomp", 91f), (Weapon(), sadle.GetStamina()));
                Controls(secondary: true, jump: true);
                Assert.Equal(("lox_stomp", 91f), (Weapon(), sadle.GetStamina()));
                Assert.Same(sadle, Me.GetDoodadController());
                // Sideways input alone sets Turn speed, with a control direction 45 degrees from
                // the lox's forward.
                Controls(x: 1f);
                Assert.Equal(Sadle.Speed.Turn, sadle.m_speed);
                Assert.Equal(45f, Vector3.Angle(lox.transform.forward, sadle.m_controlDir), 1);
                // Under the $enemy_bjorn name, the status effects give a 1.25 speed multiplier.
                lox.m_name = "$enemy_bjorn";
                float speed = 1f;
                lox.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                Assert.Equal(1.25f, speed, 3);
                // Moving right with UpdateRotation(10, 1) turns the lox 24 degrees from forward.
                lox.m_moveDir = Vector3.right;
                lox.UpdateRotation(10f, 1f);
                Assert.Equal(24f, Vector3.Angle(Vector3.forward, lox.transform.forward), 1);
                // With RideCombat disabled, jump alone dismounts the rider.
                RideCombat.Enabled.Value = false;
                Controls(jump: true);
                Assert.Null(Me.GetDoodadController());
            }
            finally
            {
                // RideCombat is turned back on and the rider detached, so a failed assertion
                // cannot leave the player mounted for later tests.
                RideCombat.Enabled.Value = true;
                Me.AttachStop();
                CleanUp(lox);
            }
        }
    }
}
