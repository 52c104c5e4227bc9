/*
 * Keeps one shared inventory that mirrors the player's equipped gear, hotbar, supply bar and leash
 * bar as rows of one grid sized by Sets. Of compares each real item and its stamp with the cached
 * arrays, and refills the mirror with clones only when something differs. RealAt maps a mirror
 * cell back to the real item. Click, Use and PutOn send UI actions to the real inventory or grid
 * that holds that item. Forget clears the cache so the next Of builds a new mirror.
 */
using GC.Shared;
using UnityEngine;

namespace GC.Server.Outfit;

// Ein Spiegel des aktuellen Satzes: angelegte Ausruestung, Schnellleiste, Vorratsleiste und Leine
// in einem Gitter. Klicks darauf gehen an das echte Inventar.
internal static class LiveSet
{
    private static Inventory mirror;
    private static ItemDrop.ItemData[] shown = new ItemDrop.ItemData[0];
    private static int[] stamps = new int[0];

    internal static bool IsLive(Inventory inventory) => inventory != null && inventory == mirror;

    // Baut den Spiegel nur neu, wenn sich ein Platz oder dessen Zustand geaendert hat.
    internal static Inventory Of(Player player)
    {
        var count = Sets.Width * Sets.Height;
        // A new mirror is built when none exists or its height differs from Sets.Height; the cache
        // arrays are resized with it.
        if (mirror == null || mirror.GetHeight() != Sets.Height) {
            mirror = new Inventory("GC_SetLive", null, Sets.Width, Sets.Height);
            shown = new ItemDrop.ItemData[count];
            stamps = new int[count];
            // An empty cell gets stamp 0, and -1 differs from it, so the first pass over a new
            // mirror always counts as changed and calls Changed.
            stamps[0] = -1;
        }

        var changed = false;
        for (var i = 0; i < count; i++) {
            // Cells run row by row; with a width of 8, i = 10 is cell (2, 1).
            var item = RealAt(player, i % Sets.Width, i / Sets.Width);
            var stamp = item == null ? 0 : Stamp(item);
            // A changed reference or a changed stamp triggers a refill, so a stack count change on
            // the same item is caught.
            changed |= shown[i] != item || stamps[i] != stamp;
            shown[i] = item;
            stamps[i] = stamp;
        }

        if (changed) {
            mirror.m_inventory.Clear();
            for (var i = 0; i < count; i++) {
                var item = shown[i];
                if (item == null) continue;
                var copy = item.Clone();
                // Each clone takes the mirror cell's position, not the position it has in its real
                // inventory.
                copy.m_gridPos = new Vector2i(i % Sets.Width, i / Sets.Width);
                mirror.m_inventory.Add(copy);
            }
            mirror.Changed(false, false);
        }

        return mirror;
    }

    /// <summary>
    /// For stack 3, durability 50, quality 2, variant 0, not equipped: 1 + 93 + 500*7 + 6 + 0 + 0 =
    /// 3600.
    /// </summary>
    private static int Stamp(ItemDrop.ItemData item) =>
        1 + item.m_stack * 31 + (int)(item.m_durability * 10f) * 7 + item.m_quality * 3 + item.m_variant * 5 + (item.m_equipped ? 1 : 0);

    // Das echte Stueck hinter einem Platz des Spiegels.
    internal static ItemDrop.ItemData RealAt(Player player, int x, int y)
    {
        if (Sets.IsSupplyRow(y)) {
            // Supply cells past SupplyLink.Slots stay empty; the row index is shifted by SupplyRow
            // to address the real bar.
            var supply = Sets.SupplyIndex(new Vector2i(x, y)) < SupplyLink.Slots ? SupplyLink.Bar(player) : null;
            return supply?.GetItemAt(x, y - Sets.SupplyRow);
        }

        switch (y) {
            case Sets.GearRow:
                return x switch {
                    Sets.Helmet => player.m_helmetItem,
                    Sets.Chest => player.m_chestItem,
                    Sets.Legs => player.m_legItem,
                    Sets.Cape => player.m_shoulderItem,
                    Sets.Belt => player.m_utilityItem,
                    Sets.Trinket => player.m_trinketItem,
                    Sets.RightHand => player.m_rightItem,
                    Sets.LeftHand => player.m_leftItem,
                    _ => null
                };
            case Sets.HotbarRow:
                var inventory = player.GetInventory();
                // The hotbar row shows row 0 of the player inventory; cells beyond its width are
                // empty.
                return x < inventory.GetWidth() ? inventory.GetItemAt(x, 0) : null;
            case Sets.LeashRow:
                var leash = x < LeashLink.Slots ? LeashLink.Bar(player) : null;
                return leash?.GetItemAt(x, 0);
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns the real grid and cell for a drop. The gear row has no target here, because Click
    /// sends it to PutOn.
    /// </summary>
    private static (InventoryGrid grid, Vector2i pos)? Target(InventoryGui gui, Vector2i pos)
    {
        if (pos.y == Sets.HotbarRow) return (gui.m_playerGrid, new Vector2i(pos.x, 0));
        if (Sets.IsSupplyRow(pos.y) && Sets.SupplyIndex(pos) < SupplyLink.Slots && SupplyLink.BarGrid is { } supply)
            return (supply, new Vector2i(pos.x, pos.y - Sets.SupplyRow));
        if (pos.y == Sets.LeashRow && pos.x < LeashLink.Slots && LeashLink.BarGrid is { } leash)
            return (leash, new Vector2i(pos.x, 0));
        return null;
    }

    /// <summary>
    /// Checks the player inventory first, then the supply bar, then the leash bar; it returns null
    /// when none holds the item.
    /// </summary>
    private static InventoryGrid HomeOf(InventoryGui gui, Player player, ItemDrop.ItemData item)
    {
        if (player.GetInventory().ContainsItem(item)) return gui.m_playerGrid;
        var supply = SupplyLink.Bar(player);
        if (supply != null && supply.ContainsItem(item)) return SupplyLink.BarGrid;
        var leash = LeashLink.Bar(player);
        return leash != null && leash.ContainsItem(item) ? LeashLink.BarGrid : null;
    }

    internal static void Click(InventoryGui gui, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        // While something is dragged, the click is a drop. Otherwise the click picks up the real
        // item.
        if (gui.m_dragGo != null) {
            if (gui.m_dragItem == null || gui.m_dragInventory == null) return;
            if (pos.y == Sets.GearRow) PutOn(gui, player, pos.x);
            else if (Target(gui, pos) is { } target && target.grid is { } grid)
                gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(target.pos.x, target.pos.y), target.pos, mod);
            return;
        }

        var item = RealAt(player, pos.x, pos.y);
        var home = item == null ? null : HomeOf(gui, player, item);
        // The item's own m_gridPos is used, because that is its cell in the home grid, not in the
        // mirror.
        if (home is { }) gui.OnSelectedItem(home, item, item.m_gridPos, mod);
    }

    internal static void Use(Vector2i pos)
    {
        var player = Player.m_localPlayer;
        var item = player == null ? null : RealAt(player, pos.x, pos.y);
        if (item == null) return;

        var supply = SupplyLink.Bar(player);
        if (supply != null && supply.ContainsItem(item)) {
            SupplyLink.Use(item);
            return;
        }

        // Items not in the player inventory are used from the leash bar; when that bar is null,
        // nothing happens.
        var inventory = player.GetInventory().ContainsItem(item) ? player.GetInventory() : LeashLink.Bar(player);
        if (inventory != null) player.UseItem(inventory, item, true);
    }

    // Ein gezogenes Stueck auf einen Ausruestungsplatz legen; fremde Stuecke kommen erst ins Inventar.
    private static void PutOn(InventoryGui gui, Player player, int slot)
    {
        var item = gui.m_dragItem;
        var gear = Sets.GearSlot(item, null);
        var hand = slot >= Sets.RightHand;
        // A slot at or after RightHand counts as a hand slot and accepts any item whose gear slot
        // is also at or after RightHand. Other slots need an exact match.
        if (gear < 0 || (hand ? gear < Sets.RightHand : gear != slot)) {
            player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcof_set_not_fit", Sets.SlotName(slot)));
            return;
        }

        var inventory = player.GetInventory();
        // Items dragged from any other inventory are first dropped into a free player slot. The
        // placed item is then read back from that slot and equipped.
        if (gui.m_dragInventory != inventory && !LeashLink.IsBar(gui.m_dragInventory)) {
            var free = inventory.FindEmptySlot(true);
            if (free.x < 0) {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcof_no_room"));
                return;
            }
            gui.OnSelectedItem(gui.m_playerGrid, null, free, InventoryGrid.Modifier.Select);
            var moved = inventory.GetItemAt(free.x, free.y);
            // If nothing arrived in the free slot, the drop stops here without equipping.
            if (moved == null) return;
            item = moved;
        } else {
            // Items from the player inventory or the leash bar stay where they are; only the drag
            // is cleared.
            gui.SetupDragItem(null, null, 1);
        }

        if (!player.IsItemEquiped(item)) player.EquipItem(item, true);
        gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
    }

    internal static void Forget()
    {
        // The next Of call sees a null mirror and builds a fresh one.
        mirror = null;
        shown = new ItemDrop.ItemData[0];
        stamps = new int[0];
    }
}
