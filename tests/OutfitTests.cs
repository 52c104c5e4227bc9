/*
 * Exercises the wardrobe piece, its outfit grid and its gear sets through the real inventory
 * screen. Give puts cloned items into a grid, Open builds a wardrobe one unit from the player and
 * uses it, and Click and Drag call InventoryGui the way a slot click would. Every object a test
 * instantiates goes into made. Dispose hides the screen, lets a frame pass, destroys those objects
 * and runs CleanUp again, so gear, bars, custom data, cached outfit and sets, the chosen tab and
 * the position left by one test do not reach the next. Outfits and sets switched off in a test are
 * turned back on in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GC.Server.Leash;
using GC.Server.Outfit;
using GC.Server.Supplies;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace GC.Tests
{
    // The wardrobe at the local player; each test starts with no gear, an empty outfit and empty sets.
    public class OutfitTests : IDisposable
    {
        /// <summary>
        /// Objects created by a test and destroyed in Dispose; components are kept as-is and
        /// resolved to their GameObject there.
        /// </summary>
        readonly List<Object> made = new List<Object>();

        public OutfitTests()
        {
            World.Start();
            CleanUp();
        }

        public void Dispose()
        {
            Gui.Hide();
            World.Frames();
            // Destroying a component's GameObject removes the whole wardrobe or chest, not only
            // the component that was stored.
            foreach (Object thing in made) Object.DestroyImmediate(thing is Component c ? c.gameObject : thing);
            CleanUp();
            Outfits.Enabled.Value = true;
            Sets.Enabled.Value = true;
        }

        static Player Me => Player.m_localPlayer;
        static InventoryGui Gui => InventoryGui.instance;
        static string Said => GameHost.LastMessage;

        static void CleanUp()
        {
            // The chest item is appended so that an equipped chest piece is unequipped too, and
            // ToList fixes the sequence before any unequipping starts.
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().Append(Me.m_chestItem).ToList()) Me.UnequipItem(item, false);
            Me.GetInventory().m_inventory.Clear();
            LeashBar.Of(Me)?.m_inventory.Clear();
            SupplyBar.Of(Me)?.m_inventory.Clear();
            Me.m_customData.Clear();
            // Dropping the cached outfit and sets makes the next access build them again from the
            // custom data cleared above.
            Outfits.Forget(Me);
            Sets.Forget(Me);
            LiveSet.Forget();
            // Tab -1 means no set tab is chosen. Tab(0) presses button 1, so -1 would be button 0.
            WardrobeWindow.Tab = -1;
            // The player starts at the origin, one unit from where Open places the wardrobe.
            Me.transform.position = Vector3.zero;
        }

        static ItemDrop.ItemData Give(string prefab, int x, int y, Inventory into = null)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            // Each call clones the prefab's item data, so every test item is its own object.
            // m_dropPrefab is set because later asserts read its name.
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            // The assert fails if the target cell is taken or outside the grid.
            Assert.True((into ?? Me.GetInventory()).AddItem(item, new Vector2i(x, y)));
            return item;
        }

        Wardrobe Open()
        {
            Wardrobe wardrobe = Object.Instantiate(ZNetScene.instance.GetPrefab(Wardrobes.PrefabName), new Vector3(1f, 0f, 0f), Quaternion.identity).GetComponent<Wardrobe>();
            made.Add(wardrobe);
            Me.Interact(wardrobe.gameObject, false, false);
            // Two frames let the interaction open the panel before the test looks at it.
            World.Frames(2);
            return wardrobe;
        }

        static InventoryGrid Box => Gui.m_containerGrid;
        static Inventory Outfit => Outfits.Of(Me);

        // A click on a slot, as the grid hands it to the inventory screen.
        static void Click(InventoryGrid grid, Vector2i pos, InventoryGrid.Modifier mod = InventoryGrid.Modifier.Select) =>
            Gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(pos.x, pos.y), pos, mod);

        static void Drag(InventoryGrid from, ItemDrop.ItemData item, InventoryGrid to, Vector2i pos)
        {
            // The first click picks the item up as the screen's drag item, and the second places
            // it at pos.
            Click(from, item.m_gridPos);
            Click(to, pos);
        }

        [Fact]
        public void WardrobeIsAChestWithoutStorageOnTheHammer()
        {
            Assert.IsType<Server.ModOutfit.Plugin>(Chainloader.PluginInfos["sollavex.gc.outfit"].Instance);
            GameObject prefab = ZNetScene.instance.GetPrefab(Wardrobes.PrefabName);
            // The piece has no Container of its own.
            Assert.Null(prefab.GetComponent<Container>());
            Assert.NotNull(prefab.GetComponent<Wardrobe>().LeftDoor.GetComponent<MeshFilter>().sharedMesh);
            // Jotunn's hammer table must list the wardrobe prefab itself.
            Assert.Contains(prefab, Jotunn.Managers.PieceManager.Instance.GetPieceTable("_HammerPieceTable").m_pieces);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
            Assert.Equal(new[] { "FineWood", "BronzeNails" }, piece.m_resources.Select(r => r.m_resItem.name));
            try
            {
                // Switching the outfit feature off disables the piece; it is switched back on
                // before checking that the piece follows.
                Outfits.Enabled.Value = false;
                Assert.False(piece.m_enabled);
            }
            finally { Outfits.Enabled.Value = true; }
            Assert.True(piece.m_enabled);
        }

        [Fact]
        public void UsingTheWardrobeOpensItsPanelAndDoorsUntilThePlayerLeaves()
        {
            Wardrobe wardrobe = Open();
            Assert.Contains("] Open", wardrobe.GetHoverText());
            Assert.Same(wardrobe, WardrobeWindow.Open);
            Assert.True(InventoryGui.IsVisible());
            // The container grid shows the player's outfit inventory while the wardrobe is open.
            Assert.Same(Outfit, Box.GetInventory());
            Assert.Equal("Outfit", Gui.m_containerName.text);
            World.Frames(30);
            // A door turned to -100 degrees reports eulerAngles.y as 260, hence the subtraction of
            // 360; the tolerance is one decimal.
            Assert.Equal(-100f, wardrobe.LeftDoor.localRotation.eulerAngles.y - 360f, 1);

            Gui.Hide();
            World.Frames(30);
            Assert.Null(WardrobeWindow.Open);
            Assert.Equal(Quaternion.identity, wardrobe.LeftDoor.localRotation);
            Open();
            GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Vector3.zero, Quaternion.identity);
            made.Add(chest);
            // Showing another container's screen ends the wardrobe session.
            Gui.Show(chest.GetComponent<Container>());
            Assert.Null(WardrobeWindow.Open);
            Open();
            // The wardrobe stands at x = 1, so the player at x = 6 is 5 units away, which closes
            // the panel and the screen.
            Me.transform.position = new Vector3(6f, 0f, 0f);
            World.Frames();
            Assert.Null(WardrobeWindow.Open);
            Assert.False(InventoryGui.IsVisible());
            Me.transform.position = Vector3.zero;
            Open();
            // Health is zero in the ZDO for one frame and restored right after, so the later steps
            // run with a living player.
            Me.m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
            World.Frames();
            Me.m_nview.GetZDO().Set(ZDOVars.s_health, Me.m_health);
            Assert.Null(WardrobeWindow.Open);

            GameObject ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), Vector3.zero, Quaternion.identity);
            made.Add(ward);
            ward.GetComponent<Piece>().SetCreator(999L);
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            Open();
            Assert.Null(WardrobeWindow.Open);
            Assert.Contains("$piece_noaccess", wardrobe.GetHoverText());
        }

        /// <summary>
        /// GetStableHashCode gives the prefab hash that m_currentChestItemHash is compared against.
        /// </summary>
        static int Hash(string prefab) => prefab.GetStableHashCode();
        static Vector2i ChestCell => Outfits.Pos(Outfits.Chest);

        [Fact]
        public void AnOutfitPieceIsWhatOthersSeeAndIsSavedWithTheCharacter()
        {
            ItemDrop.ItemData real = Give("ArmorLeatherChest", 0, 2);
            Me.EquipItem(real);
            // Before any outfit piece exists, others see the real leather chest.
            Assert.Equal(Hash("ArmorLeatherChest"), Me.m_visEquipment.m_currentChestItemHash);
            ItemDrop.ItemData look = Give("ArmorBronzeChest", 1, 2);
            Open();
            Drag(Gui.m_playerGrid, look, Box, ChestCell);
            Assert.Same(look, Outfit.GetItemAt(ChestCell.x, ChestCell.y));
            Assert.Equal(Hash("ArmorBronzeChest"), Me.m_visEquipment.m_currentChestItemHash);
            Assert.True(Me.m_customData.ContainsKey("gc_outfit"));

            // The save package holds a gc_outfit entry with the text "kaputt" and an empty 1x1
            // inventory.
            var saved = new ZPackage();
            saved.Write(1);
            saved.Write("gc_outfit");
            saved.Write("kaputt");
            new Inventory("Inventory", null, 1, 1).Save(saved);
            Me.Load(new ZPackage(saved.GetArray()));
            // On load, a value that is not an outfit is kept under gc_outfit_kaputt, and the
            // outfit comes up empty.
            Assert.Equal("kaputt", Me.m_customData["gc_outfit_kaputt"]);
            Assert.Equal(0, Outfit.NrOfItems());
        }

        [Fact]
        public void EmptySlotsShowTheSilhouetteOfAFittingPiece()
        {
            // Finds the grid element at pos and its GC_Ghost image; a missing child gives null,
            // and the next access fails the test.
            Image Ghost(Vector2i pos) => Box.m_elements.Single(e => e.Position.x == pos.x && e.Position.y == pos.y).transform.Find("GC_Ghost")?.GetComponent<Image>();
            Open();
            for (int slot = 0; slot < Outfits.Slots; slot++) Assert.True(Ghost(Outfits.Pos(slot)).enabled);
            // The staff slot's silhouette is the StaffFireball icon itself.
            Assert.Same(ObjectDB.instance.GetItemPrefab("StaffFireball").GetComponent<ItemDrop>().m_itemData.GetIcon(), Ghost(Outfits.Pos(Outfits.Staff)).sprite);
            ItemDrop.ItemData look = Give("ArmorBronzeChest", 1, 2);
            Drag(Gui.m_playerGrid, look, Box, ChestCell);
            World.Frames();
            Assert.False(Ghost(ChestCell).enabled);
            Drag(Box, look, Gui.m_playerGrid, new Vector2i(4, 3));
            World.Frames();
            Assert.True(Ghost(ChestCell).enabled);
            Tab(1);
            // The || skips the trinket column, so only the other gear slots of set 1 must show a
            // silhouette.
            for (int x = 0; x < Sets.GearSlots; x++) Assert.True(x == Sets.Trinket || Ghost(new Vector2i(x, 0)).enabled);
        }

        [Fact]
        public void HidingASlotDrawsItEmpty()
        {
            Me.EquipItem(Give("ArmorLeatherChest", 0, 2));
            ItemDrop.ItemData look = Give("ArmorBronzeChest", ChestCell.x, ChestCell.y, Outfit);
            Open();
            // Right-clicking an outfit piece hides its slot: others see no chest (hash 0), and the
            // hide entry records the slot.
            Gui.OnRightClickItem(Box, look, ChestCell);
            Assert.Equal(0, Me.m_visEquipment.m_currentChestItemHash);
            Assert.Equal("2", Me.m_customData["gc_outfit_hide"]);
            Assert.Equal("Chest is now hidden.", Said);
            // The button at index Outfits.Chest in the GC_OutfitTables row shows the slot again
            // and removes the hide entry.
            Box.m_gridRoot.Find("GC_OutfitTables").GetComponentsInChildren<Button>()[Outfits.Chest].onClick.Invoke();
            Assert.Equal(Hash("ArmorBronzeChest"), Me.m_visEquipment.m_currentChestItemHash);
            Assert.False(Me.m_customData.ContainsKey("gc_outfit_hide"));
            Assert.Equal("Chest is shown again.", Said);
        }

        [Fact]
        public void RefusedDropsSayWhyAndTheMoveClickSwaps()
        {
            ItemDrop.ItemData sword = Give("SwordBronze", 0, 0);
            Open();
            Drag(Gui.m_playerGrid, sword, Box, ChestCell);
            Assert.Equal("This doesn't fit the Chest slot.", Said);
            // The refused sword stays in the player's bag.
            Assert.Contains(sword, Me.GetInventory().GetAllItems());
            // Clears the drag item the refused drop left behind.
            Gui.SetupDragItem(null, null, 1);
            int said = GameHost.Messages.Count;
            // Calling the grid's DropItem directly is refused too, and says why once more.
            Assert.False(Box.DropItem(Me.GetInventory(), sword, 1, ChestCell));
            Assert.Equal(said + 1, GameHost.Messages.Count);

            ItemDrop.ItemData first = Give("ArmorLeatherChest", 2, 2), second = Give("ArmorBronzeChest", 3, 3);
            // A move-click sends a fitting piece into its outfit slot. A second fitting piece
            // swaps in and puts the first where the second was, (3,3).
            Click(Gui.m_playerGrid, first.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Same(first, Outfit.GetItemAt(ChestCell.x, ChestCell.y));
            Click(Gui.m_playerGrid, second.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Same(second, Outfit.GetItemAt(ChestCell.x, ChestCell.y));
            Assert.Same(first, Me.GetInventory().GetItemAt(3, 3));
            // A move-click on the outfit slot sends the piece back to the bag.
            Click(Box, ChestCell, InventoryGrid.Modifier.Move);
            Assert.Equal(0, Outfit.NrOfItems());
        }

        static Button[] Buttons(string root) => Box.m_gridRoot.Find(root).GetComponentsInChildren<Button>();

        static void Tab(int set)
        {
            // Set n is pressed through tab button n + 1; the frame lets the grid show the new set.
            Buttons("GC_WardrobeTabs")[set + 1].onClick.Invoke();
            World.Frames();
        }

        [Fact]
        public void WearingASetStoresTheWornGearInTheSetWornBefore()
        {
            ItemDrop.ItemData chest = Give("ArmorLeatherChest", 0, 2), sword = Give("SwordBronze", 0, 0);
            Me.EquipItem(chest);
            Me.EquipItem(sword);
            // The berries go in the supply bar and the leash in the leash bar, both bars the set
            // must carry along.
            ItemDrop.ItemData berries = Give("Raspberry", 0, 0, SupplyBar.Of(Me)), leash = Give("GC_Leash_DeerHide", 0, 0, LeashBar.Of(Me));
            Open();
            Tab(1);
            // Button 1 of GC_WardrobeSet puts on the shown set; button 0 renames it, as the naming
            // test uses.
            Buttons("GC_WardrobeSet")[1].onClick.Invoke();
            Assert.Equal("Now wearing Set 2. What you wore before is in Main set.", Said);
            Assert.Equal(1, Sets.Worn);
            Inventory first = Sets.Of(Me)[0];
            // Set layout: the chest piece at column Sets.Chest of row 0, bag items from row 1, the
            // supply bar at SupplyRow and the leash bar at LeashRow.
            Assert.Same(chest, first.GetItemAt(Sets.Chest, 0));
            Assert.Same(sword, first.GetItemAt(0, 1));
            Assert.Same(berries, first.GetItemAt(0, Sets.SupplyRow));
            Assert.Same(leash, first.GetItemAt(0, Sets.LeashRow));
            Assert.Null(Me.m_chestItem);
            Assert.Empty(Me.GetInventory().GetAllItems());
            Assert.True(Me.m_customData.ContainsKey("gc_sets"));

            Tab(0);
            // Putting on the main set again swaps back: each item returns to its bar or slot, and
            // the sword is equipped again.
            Buttons("GC_WardrobeSet")[1].onClick.Invoke();
            Assert.Equal(0, Sets.Worn);
            Assert.Same(chest, Me.m_chestItem);
            Assert.Same(sword, Me.GetInventory().GetItemAt(0, 0));
            Assert.True(Me.IsItemEquiped(sword));
            Assert.Same(berries, SupplyBar.Of(Me).GetItemAt(0, 0));
            Assert.Same(leash, LeashBar.Of(Me).GetItemAt(0, 0));
        }

        [Fact]
        public void TheWornSetShowsTheRealGearAndClicksActOnIt()
        {
            ItemDrop.ItemData chest = Give("ArmorLeatherChest", 0, 2), sword = Give("SwordBronze", 0, 0);
            Me.EquipItem(chest);
            Me.EquipItem(sword);
            Open();
            Tab(0);
            Inventory live = Box.GetInventory();
            // The worn set's grid is a live view built from the player's real gear.
            Assert.True(LiveSet.IsLive(live));
            Assert.Equal("ArmorLeatherChest", live.GetItemAt(Sets.Chest, 0).m_dropPrefab.name);
            Assert.Equal("SwordBronze", live.GetItemAt(0, 1).m_dropPrefab.name);
            Click(Box, new Vector2i(0, 1));
            // Clicking the live cell picks up the real sword object, not a copy.
            Assert.Same(sword, Gui.m_dragItem);
            Gui.SetupDragItem(null, null, 1);
            // A right-click on the live cell acts on the real item and unequips it.
            Gui.OnRightClickItem(Box, live.GetItemAt(0, 1), new Vector2i(0, 1));
            Assert.False(Me.IsItemEquiped(sword));
        }

        [Fact]
        public void SetItemsLeavingTheSetAreNoLongerEquipped()
        {
            Inventory set = Sets.Of(Me)[1];
            ItemDrop.ItemData sword = Give("SwordBronze", 0, 1, set), other = Give("SwordBronze", 1, 1, set);
            // Both swords are marked equipped directly, as if the set were worn.
            sword.m_equipped = other.m_equipped = true;
            Open();
            Tab(1);
            // A move inside the set keeps the mark; a move out of it clears the mark.
            Drag(Box, sword, Box, new Vector2i(2, 1));
            Assert.True(sword.m_equipped);
            Drag(Box, sword, Gui.m_playerGrid, new Vector2i(4, 3));
            Assert.Same(sword, Me.GetInventory().GetItemAt(4, 3));
            Assert.False(sword.m_equipped);
            // Dropping an item out of the set clears its mark as well.
            Me.DropItem(set, other, 1);
            Assert.False(other.m_equipped);
            Assert.Equal(0, set.NrOfItems());
        }

        [Fact]
        public void ThePanelIsDraggedByItsBorderAndResetByDoubleClick()
        {
            Open();
            var drag = Gui.m_container.GetComponent<PanelDrag>();
            // The press must hit GC_DragFrame, the panel's border; the delta of (30, -10) is the
            // move expected in the offsets.
            var press = new PointerEventData(null) { delta = new Vector2(30f, -10f), pointerPressRaycast = new RaycastResult { gameObject = Gui.m_container.Find("GC_DragFrame").gameObject } };
            drag.OnBeginDrag(press);
            drag.OnDrag(press);
            drag.OnEndDrag(press);
            try
            {
                Assert.Equal(30f, WardrobeWindow.OffsetX.Value, 3);
                Assert.Equal(-10f, WardrobeWindow.OffsetY.Value, 3);
                press.clickCount = 2;
                // A double click resets the offsets to zero.
                drag.OnPointerClick(press);
                Assert.Equal(0f, WardrobeWindow.OffsetX.Value);
            }
            finally { WardrobeWindow.OffsetX.Value = WardrobeWindow.OffsetY.Value = 0f; }
        }

        [Fact]
        public void SetsRefuseWithoutRoomOnlyEmptyWhileOffAndTakeNamesOf24Characters()
        {
            // 32 wood fill the whole 8 x 4 bag: i % 8 gives columns 0 to 7 and i / 8 gives rows 0
            // to 3.
            for (int i = 0; i < 32; i++) Give("Wood", i % 8, i / 8);
            ItemDrop.ItemData chest = Give("ArmorLeatherChest", Sets.Chest, 0, Sets.Of(Me)[1]);
            Open();
            Tab(1);
            Buttons("GC_WardrobeSet")[1].onClick.Invoke();
            // Set 2 holds one piece, so one free slot is missing, and the piece stays in the set.
            Assert.Equal("Not enough room to put on Set 2; free 1 more inventory slot(s).", Said);
            Assert.Same(chest, Sets.Of(Me)[1].GetItemAt(Sets.Chest, 0));

            Buttons("GC_WardrobeSet")[0].onClick.Invoke();
            // The name is 37 characters long.
            TextInput.instance.m_inputField.text = "Festtagsgewand des Jarls von Haithabu";
            TextInput.instance.OnEnter();
            // Only the first 24 characters are kept.
            Assert.Equal("Festtagsgewand des Jarls", Sets.Name(1));

            // Frees one slot at (0,1), so the set's chest piece has somewhere to go.
            Me.GetInventory().RemoveItem(Me.GetInventory().GetItemAt(0, 1));
            // With sets switched off, the wear button is disabled after a frame.
            Sets.Enabled.Value = false;
            World.Frames();
            Assert.False(Buttons("GC_WardrobeSet")[1].interactable);
            // Emptying a set still works while sets are off.
            Click(Box, new Vector2i(Sets.Chest, 0), InventoryGrid.Modifier.Move);
            Assert.Equal(0, Sets.Of(Me)[1].NrOfItems());
            // Putting something into a set is refused while sets are off.
            Drag(Gui.m_playerGrid, Me.GetInventory().GetItemAt(0, 1), Box, new Vector2i(Sets.Chest, 0));
            Assert.Equal("Gear sets are switched off; sets can only be emptied.", Said);
        }

        [Fact]
        public void SetsSavedInTheFirstFormatMoveTheirLeashRow()
        {
            // The first format had 6 rows of Sets.Width columns per set.
            var old = new Inventory("GC_SetOld", null, Sets.Width, 6);
            ItemDrop.ItemData leash = Give("GC_Leash_DeerHide", 2, 5, old);
            var saved = new ZPackage();
            // Version 1, then worn set index 2, then a name and an inventory blob for each set.
            saved.Write(1);
            saved.Write(2);
            for (int i = 0; i < Sets.Count; i++)
            {
                saved.Write("Satz " + i);
                var blob = new ZPackage();
                (i == 1 ? old : new Inventory("GC_SetOld", null, Sets.Width, 6)).Save(blob);
                saved.Write(blob);
            }
            // Sets are stored base64-encoded in the custom data.
            Me.m_customData["gc_sets"] = Convert.ToBase64String(saved.GetArray());
            // Reading the old data moves the leash from row 5 to LeashRow.
            Assert.Equal(leash.m_shared.m_name, Sets.Of(Me)[1].GetItemAt(2, Sets.LeashRow).m_shared.m_name);
            Assert.Equal(2, Sets.Worn);
            Assert.Equal("Satz 3", Sets.Name(3));
            // No gc_sets_kaputt entry means the old data was read without failure.
            Assert.False(Me.m_customData.ContainsKey("gc_sets_kaputt"));

            // Without the animal mod the old leash row has no room: the leash goes into the own bag
            // once, and the next load (nothing changed in between) doesn't add it again.
            Me.m_customData["gc_sets"] = Convert.ToBase64String(saved.GetArray());
            // Forget makes the next Of read the custom data again.
            Sets.Forget(Me);
            var tiere = GC.Server.ModTiere.Plugin.Module;
            // With the module set to null the leash row has no room; finally puts the module back.
            GC.Server.ModTiere.Plugin.Module = null;
            try
            {
                Assert.Null(Sets.Of(Me)[1].GetItemAt(2, Sets.LeashRow));
                Sets.Forget(Me);
                Sets.Of(Me);
            }
            finally { GC.Server.ModTiere.Plugin.Module = tiere; }
            // After two reads the bag holds exactly one leash.
            Assert.Equal(leash.m_shared.m_name, Assert.Single(Me.GetInventory().GetAllItems()).m_shared.m_name);
        }
    }
}
