/*
 * Exercises the supply bar, a second inventory tied to the local player, through the game's GUI,
 * save and load, bow ammo, eating, graves and chest fill and store. Each check looks at item state
 * or at the last message the game host showed. The constructor starts the shared world and empties
 * bar and backpack. Dispose destroys what a test recorded in made and restores the bar settings,
 * the mod configuration, foods, ammo and the death keys, so no test relies on an earlier one.
 * Helpers place cloned prefab items by slot index, build chests and call the bar grid's callbacks
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GC.Server.Supplies;
using UnityEngine;
using UnityEngine.UI;
using ValheimPlus.Configurations;
using Xunit;
using Object = UnityEngine.Object;

namespace GC.Tests
{
    // The supply bar of the local player; each test starts with an empty bar and backpack and puts back the settings.
    public class VorratsleisteTests : IDisposable
    {
        /// <summary>
        /// Chests and graves a test creates; Dispose destroys them so later tests don't find them
        /// in the scene.
        /// </summary>
        readonly List<Object> made = new List<Object>();

        public VorratsleisteTests()
        {
            // World.Start returns at once after its first call, so every test constructor can call
            // it.
            World.Start();
            Me.transform.position = Vector3.zero;
            Bar.RemoveAll();
            Me.GetInventory().RemoveAll();
        }

        public void Dispose()
        {
            Gui.Hide();
            // For a component the whole game object is destroyed, not only the Container or
            // TombStone script on it.
            foreach (Object thing in made) Object.DestroyImmediate(thing is Component c ? c.gameObject : thing);
            Bar.RemoveAll();
            Me.GetInventory().RemoveAll();
            // Eating and toggling ammo in the tests leave foods and a chosen ammo item on the
            // player, which later tests must not see.
            Me.m_foods.Clear();
            Me.m_ammoItem = null;
            SupplyBar.Enabled.Value = true;
            SupplyBar.SlotCount.Value = SupplyBar.DefaultSlots;
            SupplyBar.VisibleRows.Value = 2;
            Configuration.Current = new Configuration();
            // NoGrave and DeleteItems are world-wide keys; left set, they would change every later
            // CreateTombStone.
            foreach (string key in new[] { "DeleteItems", "NoGrave" }) ZoneSystem.instance.RemoveGlobalKey(key);
        }

        static Player Me => Player.m_localPlayer;
        static Inventory Bar => SupplyBar.Of(Me);
        static InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// The prefab's item data is cloned so the prefab stays unchanged, and SupplyBar.Pos turns
        /// the slot index into a grid position, also for chests and the backpack. The assert fails
        /// the test when the inventory refuses the item.
        /// </summary>
        static ItemDrop.ItemData Put(Inventory inventory, string prefab, int stack, int slot)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            Assert.True(inventory.AddItem(item, SupplyBar.Pos(slot)));
            return item;
        }

        Container Chest(float x, params (string prefab, int stack)[] items)
        {
            Container chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(x, 0, 0), Quaternion.identity).GetComponent<Container>();
            made.Add(chest);
            // Chest items go into slots 0, 1, 2 in the order given.
            for (int i = 0; i < items.Length; i++) Put(chest.GetInventory(), items[i].prefab, items[i].stack, i);
            return chest;
        }

        static void Open(Container chest)
        {
            Gui.Show(chest);
            // One frame lets the GUI lay out the bar before the test reads or clicks it.
            World.Frames(1);
        }

        /// <summary>
        /// Acts as a click on a bar cell: a null item means an empty cell, and the modifier picks a
        /// plain select or a move.
        /// </summary>
        static void Select(ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod = InventoryGrid.Modifier.Select) =>
            SupplyBar.Grid.m_onSelected(SupplyBar.Grid, item, pos, mod);

        /// <summary>
        /// Single throws unless exactly one button under the player panel has that name.
        /// </summary>
        static void Click(string button) => Gui.m_player.GetComponentsInChildren<Button>().Single(b => b.name == button).onClick.Invoke();

        /// <summary>
        /// Sums the stacks of every item of that prefab, so split stacks count together.
        /// </summary>
        static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void BarShowsUnderThePlayerGridAndIsSavedWithThePlayer()
        {
            Assert.IsType<Server.ModVorratsleiste.Plugin>(Chainloader.PluginInfos["sollavex.gc.vorratsleiste"].Instance);
            SupplyBar.SlotCount.Value = 12;
            SupplyBar.VisibleRows.Value = 1;
            // Slot 20 lies past the 12 allowed slots; the later GetItemAt(4, 2) shows it maps to
            // column 4, row 2.
            Put(Bar, "Raspberry", 5, 0);
            Put(Bar, "Raspberry", 3, 20);
            Container chest = Chest(2f);
            Gui.Show(chest);
            // Read before the frame runs, so the comparison below shows that the bar pushed the
            // chest panel down.
            float chestTop = Gui.m_container.position.y;
            World.Frames(1);
            Transform line = Gui.m_player.Find("GC_SupplyBar");
            Assert.True(line.gameObject.activeSelf);
            List<InventoryElement> cells = SupplyBar.Grid.m_elements;
            // Cells run through the occupied slot 20, giving 21; cell 11 is the last opaque one
            // and cell 12, the first past the slot count, is dimmed to 0.35.
            Assert.Equal(21, cells.Count(c => c.gameObject.activeSelf));
            Assert.Equal(1f, cells[11].m_button.image.color.a);
            Assert.Equal(0.35f, cells[12].m_button.image.color.a, 3);
            // One visible row with items on three rows makes the bar scroll vertically.
            Assert.True(line.GetComponentInChildren<ScrollRect>().vertical);
            Assert.True(Gui.m_container.position.y < chestTop);

            var saved = new ZPackage();
            Me.Save(saved);
            Assert.True(Me.m_customData.ContainsKey("gc_supplybar"));
            Bar.RemoveAll();
            // Emptying the bar also drops the custom data key, so the Load below can only restore
            // the bar from the saved package.
            Assert.False(Me.m_customData.ContainsKey("gc_supplybar"));
            Me.Load(new ZPackage(saved.GetArray()));
            Assert.Equal(3, Bar.GetItemAt(4, 2).m_stack);
        }

        [Fact]
        public void DropsAreRefusedByTheRulesAndTheMoveClickSendsBarItemsToTheChest()
        {
            Container chest = Chest(2f);
            Open(chest);
            ItemDrop.ItemData wood = Put(Me.GetInventory(), "Wood", 10, 0);
            // Starts dragging the wood from the backpack; the drop on an empty bar cell is then
            // refused because wood is no supply.
            Gui.OnSelectedItem(Gui.m_playerGrid, wood, wood.m_gridPos, InventoryGrid.Modifier.Select);
            Select(null, new Vector2i(1, 0));
            Assert.Equal("Only food, potions, mead and ammo go in the supply bar.", GameHost.LastMessage);
            // Clears the refused drag so the next pickup starts fresh.
            Gui.SetupDragItem(null, null, 1);
            ItemDrop.ItemData berries = Put(Me.GetInventory(), "Raspberry", 4, 1);
            Gui.OnSelectedItem(Gui.m_playerGrid, berries, berries.m_gridPos, InventoryGrid.Modifier.Select);
            // Position (0, 1) lies in a locked slot at the default slot count, so only taking out
            // is allowed there.
            Select(null, new Vector2i(0, 1));
            Assert.Equal("This slot is locked; items can only be taken out.", GameHost.LastMessage);
            SupplyBar.Enabled.Value = false;
            Select(null, new Vector2i(0, 0));
            Assert.Equal("The supply bar is switched off; items can only be taken out.", GameHost.LastMessage);
            SupplyBar.Enabled.Value = true;
            Select(null, new Vector2i(0, 0));
            // The very object is moved into the bar, not a copy.
            Assert.Same(berries, Bar.GetItemAt(0, 0));

            // Selecting a filled bar cell picks the item up as the drag item.
            Select(berries, berries.m_gridPos);
            World.Frames(1);
            Assert.Same(berries, Gui.m_dragItem);
            Gui.SetupDragItem(null, null, 1);
            // The move modifier sends all 4 berries to the open chest and leaves the bar empty.
            Select(berries, berries.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Equal(4, Count(chest.GetInventory(), "Raspberry"));
            Assert.Equal(0, Bar.NrOfItems());
        }

        [Fact]
        public void BarWeightCountsToTheBackpack()
        {
            float before = Me.GetInventory().GetTotalWeight();
            Put(Bar, "ArrowWood", 50, 3);
            // 50 arrows in the bar add 5 to the backpack's total weight.
            Assert.Equal(before + 5f, Me.GetInventory().GetTotalWeight(), 3);
        }

        [Fact]
        public void BowShootsArrowsFromTheBarWhenTheBackpackHasNone()
        {
            ItemDrop.ItemData bow = Put(Me.GetInventory(), "Bow", 1, 0);
            ItemDrop.ItemData arrows = Put(Bar, "ArrowWood", 20, 2);
            Assert.True(Attack.HaveAmmo(Me, bow));
            // Firing takes one arrow from the bar stack, 20 to 19, and makes that stack the
            // player's ammo item.
            Assert.True(new Attack { m_character = Me, m_weapon = bow }.UseAmmo(out ItemDrop.ItemData used));
            Assert.Same(arrows, used);
            Assert.Same(arrows, Me.GetAmmoItem());
            Assert.Equal(19, arrows.m_stack);
        }

        [Fact]
        public void RightClickEatsFromTheBarOrTogglesItsAmmo()
        {
            ItemDrop.ItemData berries = Put(Bar, "Raspberry", 5, 0);
            ItemDrop.ItemData arrows = Put(Bar, "ArrowWood", 20, 1);
            // A null container shows the inventory without any chest.
            Open(null);
            InventoryGrid grid = SupplyBar.Grid;
            // Right-clicking food eats one: 5 becomes 4 and the bar item shows up among the
            // player's foods.
            grid.m_onRightClick(grid, berries, berries.m_gridPos);
            Assert.Equal(4, berries.m_stack);
            Assert.Contains(Me.m_foods, food => food.m_item == berries);
            grid.m_onRightClick(grid, arrows, arrows.m_gridPos);
            Assert.Same(arrows, Me.GetAmmoItem());
            // A second right-click on the chosen ammo clears it again.
            grid.m_onRightClick(grid, arrows, arrows.m_gridPos);
            Assert.Null(Me.GetAmmoItem());
        }

        [Fact]
        public void BarItemsGoIntoTheGraveAndBackToTheirSlot()
        {
            Put(Me.GetInventory(), "Wood", 10, 0);
            Put(Bar, "Raspberry", 5, 5);
            Me.CreateTombStone();
            World.Frames(1);
            // Graves from other tests may still exist, so the one holding raspberries is picked.
            TombStone tomb = Object.FindObjectsOfType<TombStone>().Single(t => Count(t.m_container.GetInventory(), "Raspberry") > 0);
            made.Add(tomb);
            // The buried bar item carries its bar slot number in custom data.
            Assert.Equal("5", tomb.m_container.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Raspberry").m_customData["gc_sb_slot"]);
            Assert.Equal(0, Bar.NrOfItems());
            tomb.Interact(Me, false, false);
            ItemDrop.ItemData back = Bar.GetItemAt(5, 0);
            Assert.Equal(5, back.m_stack);
            // Coming back into slot 5, the item loses the slot marker.
            Assert.Empty(back.m_customData);
            Assert.Equal(10, Count(Me.GetInventory(), "Wood"));
        }

        [Fact]
        public void FillAsksTheChestsOwnerAndTopsUpThenStoreEmptiesTheBarIntoIt()
        {
            Configuration.Current.CraftFromChest.IsEnabled = true;
            Configuration.Current.AutoStack.IsEnabled = true;
            Container chest = Chest(3f, ("Raspberry", 10));
            // The chest belongs to another peer; the fill has to take ownership, as the assert
            // below checks.
            chest.m_nview.GetZDO().SetOwner(999L);
            ItemDrop.ItemData berries = Put(Bar, "Raspberry", 1, 0);
            Open(null);
            Click("GC_SupplyFill");
            World.Frames(2);
            Assert.True(chest.m_nview.IsOwner());
            // The bar stack of 1 rises to 10, taking 9 of the chest's 10 and leaving 1.
            Assert.Equal(10, berries.m_stack);
            Assert.Equal(1, Count(chest.GetInventory(), "Raspberry"));
            Assert.Equal("Took 9 item(s) from 1 chest(s).", GameHost.LastMessage);
            Click("GC_SupplyStore");
            World.Frames(2);
            Assert.Equal(0, Bar.NrOfItems());
            // Storing returns all 10 from the bar: 1 + 10 = 11 in the chest.
            Assert.Equal(11, Count(chest.GetInventory(), "Raspberry"));
            Assert.Equal("Stored 10 item(s) in 1 chest(s).", GameHost.LastMessage);
        }
        [Fact]
        public void DeathRulesKeepOrDeleteTheBarAndAnEmptyBackpackStillGetsAGrave()
        {
            // Graves left by earlier tests are excluded from the count below.
            var before = Object.FindObjectsOfType<TombStone>().ToList();
            Put(Bar, "Raspberry", 5, 0);
            ZoneSystem.instance.SetGlobalKey("NoGrave");
            // With NoGrave set the bar keeps its items.
            Me.CreateTombStone();
            Assert.Equal(1, Bar.NrOfItems());
            ZoneSystem.instance.RemoveGlobalKey("NoGrave");
            // Without it the bar is buried even though the backpack is empty.
            Me.CreateTombStone();
            Assert.Equal(0, Bar.NrOfItems());
            Put(Me.GetInventory(), "Wood", 1, 0);
            Put(Bar, "ArrowWood", 5, 1);
            // With DeleteItems the bar's arrows are deleted, not buried, while the backpack's wood
            // still goes into a grave.
            ZoneSystem.instance.SetGlobalKey("DeleteItems");
            Me.CreateTombStone();
            World.Frames(1);
            List<TombStone> graves = Object.FindObjectsOfType<TombStone>().Except(before).ToList();
            made.AddRange(graves);
            Assert.Equal(0, Bar.NrOfItems());
            List<ItemDrop.ItemData> buried = graves.SelectMany(t => t.m_container.GetInventory().GetAllItems()).ToList();
            // Only the raspberries from the earlier grave and the wood are expected; no arrows.
            Assert.Equal(new[] { "Raspberry", "Wood" }, buried.Select(i => i.m_dropPrefab.name).OrderBy(n => n));
            Assert.All(buried, i => Assert.Empty(i.m_customData));
        }

        [Fact]
        public void OnlyTheOpenChestFillsEmptyCellsKeepingOneAndAChestInUseRefuses()
        {
            Configuration.Current.CraftFromChest.IsEnabled = true;
            Container busy = Chest(3f, ("ArrowWood", 30));
            // The chest is marked in use and owned by another peer, so the fill skips it and
            // reports it as not answering.
            busy.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
            busy.m_nview.GetZDO().SetOwner(999L);
            Put(Bar, "ArrowWood", 10, 0);
            Container open = Chest(-3f, ("Raspberry", 4));
            Open(open);
            Click("GC_SupplyFill");
            World.Frames(2);
            // The arrow stack stays at 10 because only the busy chest held arrows.
            Assert.Equal(10, Bar.GetItemAt(0, 0).m_stack);
            // An empty cell takes 3 of the open chest's 4 raspberries, so one stays behind.
            Assert.Equal(3, Bar.GetItemAt(1, 0).m_stack);
            Assert.Equal(1, Count(open.GetInventory(), "Raspberry"));
            Assert.Equal("Took 3 item(s) from 1 chest(s). 1 chest(s) were in use or didn't answer.", GameHost.LastMessage);
        }

        [Fact]
        public void UnreadableSavedBarIsKeptAsideInsteadOfLost()
        {
            var pkg = new ZPackage();
            // Builds a package by hand: one custom data entry whose value can't be read as a bar,
            // then an empty 1×1 inventory.
            pkg.Write(1);
            pkg.Write("gc_supplybar");
            pkg.Write("kaputt");
            new Inventory("Inventory", null, 1, 1).Save(pkg);
            Me.Load(new ZPackage(pkg.GetArray()));
            Assert.Equal(0, Bar.NrOfItems());
            // The unreadable value is kept under the key with a suffix, and the bar loads empty.
            Assert.Equal("kaputt", Me.m_customData["gc_supplybar_kaputt"]);
            // Dispose doesn't remove this key, so the test removes it.
            Me.m_customData.Remove("gc_supplybar_kaputt");
        }
    }
}
