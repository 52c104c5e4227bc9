using HarmonyLib;

namespace GC.Server.Outfit
{
    // Verlässt ein Gegenstand das Set, bleibt er nur ausgerüstet, wenn der Spieler ihn trägt.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] {
        typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class SetMoveOutPatch
    {
        // Runs after the move, so the item is read back from the target cell; moves inside one
        // inventory and moves into another set are skipped.
        private static void Postfix(Inventory __instance, Inventory fromInventory, int x, int y)
        {
            if (__instance != fromInventory && Sets.IsSet(fromInventory) && !Sets.IsSet(__instance))
            {
                var it = __instance.GetItemAt(x, y);
                // With no local player nothing can be worn, so the flag is always cleared; an item
                // the player still wears keeps it.
                if (it != null && (Player.m_localPlayer == null || !Player.m_localPlayer.IsItemEquiped(it)))
                    it.m_equipped = false;
            }
        }
    }

    // Merkt sich, ob innerhalb desselben Set-Gitters verschoben wird.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class SetMoveWithinPatch
    {
        private static void Prefix(InventoryGrid __instance, Inventory fromInventory)
        {
            // Null never counts as within; the flag only holds while this one drop is handled.
            SetLeavePatch.Within = fromInventory != null && fromInventory == __instance.GetInventory()
                && Sets.IsSet(fromInventory);
        }
        /// <summary>
        /// A finalizer runs even when the drop throws, so the flag cannot leak into the next move.
        /// </summary>
        private static void Finalizer()
        {
            SetLeavePatch.Within = false;
        }
    }

    // Fallen lassen wie Ablegen.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    internal static class SetDropPatch
    {
        private static void Prefix(Inventory inventory, ItemDrop.ItemData item)
        {
            // Cleared before the drop so the item leaves the set not marked as equipped.
            if (item != null && Sets.IsSet(inventory)) item.m_equipped = false;
        }
    }

    // Das Set des lokalen Spielers wird mit dem Charakter gespeichert ...
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    internal static class SetSavePatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the local player's set is written, and only if one exists; other players saved
            // on this machine are left alone.
            if (__instance == Player.m_localPlayer && Sets.Of(__instance) != null)
                Sets.Save(__instance);
        }
    }

    // ... und beim Laden des Charakters wird das Gedächtnis verworfen.
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class SetLoadPatch
    {
        private static void Postfix(Player __instance)
        {
            // Both caches are dropped after loading so nothing from the previous character carries
            // over.
            Sets.Forget(__instance);
            LiveSet.Forget();
        }
    }
}
