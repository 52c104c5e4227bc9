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
        // Eight columns per row; the row count follows the current set height.
        var count = 8 * Sets.Height;
        if (mirror == null || mirror.GetHeight() != Sets.Height) {
            mirror = new Inventory("GC_SetLive", null, 8, Sets.Height);
            shown = new ItemDrop.ItemData[count];
            stamps = new int[count];
            // A stamp that no item produces forces a full rebuild after the mirror is recreated.
            stamps[0] = -1;
        }

        var changed = false;
        for (var i = 0; i < count; i++) {
            var item = RealAt(player, i % 8, i / 8);
            var stamp = item == null ? 0 : Stamp(item);
            // A change is seen both when the item object differs and when its stamp differs.
            changed |= shown[i] != item || stamps[i] != stamp;
            shown[i] = item;
            stamps[i] = stamp;
        }

        if (changed) {
            mirror.m_inventory.Clear();
            for (var i = 0; i < count; i++) {
                var item = shown[i];
                if (item == null) continue;
                // The mirror holds clones at their mirror positions; the real items keep their own
                // places.
                var copy = item.Clone();
                copy.m_gridPos = new Vector2i(i % 8, i / 8);
                mirror.m_inventory.Add(copy);
            }
            // The mirror's change event only fires when something differed.
            mirror.Changed(false, false);
        }

        return mirror;
    }

    private static int Stamp(ItemDrop.ItemData item) =>
        1 + item.m_stack * 31 + (int)(item.m_durability * 10f) * 7 + item.m_quality * 3 + item.m_variant * 5 + (item.m_equipped ? 1 : 0);

    // Das echte Stueck hinter einem Platz des Spiegels.
    internal static ItemDrop.ItemData RealAt(Player player, int x, int y)
    {
        if (Sets.IsSupplyRow(y)) {
            // Supply rows map to the supply bar two rows higher, e.g. mirror row 3 is bar row 1.
            var supply = Sets.SupplyIndex(new Vector2i(x, y)) < SupplyLink.Slots ? SupplyLink.Bar(player) : null;
            return supply?.GetItemAt(x, y - 2);
        }

        switch (y) {
            case 0:
                return x switch {
                    0 => player.m_helmetItem,
                    1 => player.m_chestItem,
                    2 => player.m_legItem,
                    3 => player.m_shoulderItem,
                    4 => player.m_utilityItem,
                    5 => player.m_trinketItem,
                    6 => player.m_rightItem,
                    7 => player.m_leftItem,
                    _ => null
                };
            case 1:
                var inventory = player.GetInventory();
                // Row 1 mirrors the first inventory row, the hotbar.
                return x < inventory.GetWidth() ? inventory.GetItemAt(x, 0) : null;
            case 10:
                var leash = x < LeashLink.Slots ? LeashLink.Bar(player) : null;
                return leash?.GetItemAt(x, 0);
            default:
                return null;
        }
    }

    private static (InventoryGrid grid, Vector2i pos)? Target(InventoryGui gui, Vector2i pos)
    {
        if (pos.y == 1) return (gui.m_playerGrid, new Vector2i(pos.x, 0));
        if (Sets.IsSupplyRow(pos.y) && Sets.SupplyIndex(pos) < SupplyLink.Slots && SupplyLink.BarGrid is { } supply)
            return (supply, new Vector2i(pos.x, pos.y - 2));
        if (pos.y == 10 && pos.x < LeashLink.Slots && LeashLink.BarGrid is { } leash)
            return (leash, new Vector2i(pos.x, 0));
        return null;
    }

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

        if (gui.m_dragGo != null) {
            if (gui.m_dragItem == null || gui.m_dragInventory == null) return;
            // Row 0 has no grid behind it, so a drop there equips instead.
            if (pos.y == 0) PutOn(gui, player, pos.x);
            else if (Target(gui, pos) is { } target && target.grid is { } grid)
                gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(target.pos.x, target.pos.y), target.pos, mod);
            return;
        }

        var item = RealAt(player, pos.x, pos.y);
        var home = item == null ? null : HomeOf(gui, player, item);
        // Clicks on items with no home in any known inventory, such as worn gear kept elsewhere,
        // do nothing.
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

        // Supply items use their own handling; everything else uses the player or leash inventory.
        var inventory = player.GetInventory().ContainsItem(item) ? player.GetInventory() : LeashLink.Bar(player);
        if (inventory != null) player.UseItem(inventory, item, true);
    }

    // Ein gezogenes Stueck auf einen Ausruestungsplatz legen; fremde Stuecke kommen erst ins Inventar.
    private static void PutOn(InventoryGui gui, Player player, int slot)
    {
        var item = gui.m_dragItem;
        var gear = Sets.GearSlot(item, null);
        var hand = slot >= 6;
        // Slots 6 and 7 take any hand item with gear index 6 or more; other slots need the exact
        // gear index.
        if (gear < 0 || (hand ? gear < 6 : gear != slot)) {
            player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcof_set_not_fit", Sets.SlotName(slot)));
            return;
        }

        var inventory = player.GetInventory();
        if (gui.m_dragInventory != inventory && !LeashLink.IsBar(gui.m_dragInventory)) {
            // Items from foreign containers are first moved into the player's inventory, which
            // needs a free place.
            var free = inventory.FindEmptySlot(true);
            if (free.x < 0) {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcof_no_room"));
                return;
            }
            gui.OnSelectedItem(gui.m_playerGrid, null, free, InventoryGrid.Modifier.Select);
            var moved = inventory.GetItemAt(free.x, free.y);
            if (moved == null) return;
            item = moved;
        } else {
            // Own-inventory or leash items are equipped where they lie, so the drag is just
            // released.
            gui.SetupDragItem(null, null, 1);
        }

        if (!player.IsItemEquiped(item)) player.EquipItem(item, true);
        gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
    }

    internal static void Forget()
    {
        // Dropping the mirror makes the next Of rebuild it from scratch.
        mirror = null;
        shown = new ItemDrop.ItemData[0];
        stamps = new int[0];
    }
}
