/*
 * Harmony patches that hook a supply bar into the game's inventory screen, carry weight, player
 * saving, ammo use and tombstones, passing the real work to SupplyBar. UI patches either veto a
 * drop or shift-move by skipping the original, or refresh and hide the bar. Shared state includes
 * the Inside flag, which the container-update patch sets and the drag patch reads. The ammo and
 * equip patches wrap a game call in AmmoScope Enter and Leave; while that scope is active, the
 * inventory lookup and removal patches fall back to the local player's bar. Grave handling runs in
 * game order: BeforeGrave before the tombstone exists, IntoGrave once it is filled, RememberGrave
 * on Start, then AfterMove and ForgetSlot as items leave it.
 */
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Supplies;

// Raster anlegen, sobald das Inventar aufgebaut wird.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateInventory))]
internal static class SupplyBarGridPatch
{
    /// <summary>
    /// Set after the first caught exception and never cleared, so only one warning is logged per
    /// session instead of one on every inventory refresh.
    /// </summary>
    private static bool reported;

    private static void Postfix(InventoryGui __instance, Player player)
    {
        // The catch keeps a failure in the bar's grid from escaping into the game's own inventory
        // update.
        try
        {
            SupplyBar.UpdateGrid(__instance, player);
        }
        catch (System.Exception ex)
        {
            if (!reported)
            {
                reported = true;
                SupplyBar.Log.LogWarning(string.Format("Vorratsleiste: Raster im Inventar: {0}", ex));
            }
        }
    }
}

// Beim Schließen des Inventars wird die Leiste ausgeblendet.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class SupplyBarHidePatch
{
    private static void Postfix(InventoryGui __instance)
    {
        SupplyBar.Hide(__instance);
    }
}

// Ein gezogenes Stück darf nur abgelegt werden, wo die Leiste es erlaubt;
// Shift-Klick in der Leiste verschiebt das Stück direkt.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class SupplyBarSelectPatch
{
    /// <summary>
    /// Returning false skips the game's OnSelectedItem. While a drag is active, this refuses drops
    /// the bar forbids. Otherwise a Move-modifier click on an item in the bar inventory is handled
    /// by QuickMove instead.
    /// </summary>
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        // With no grid or no inventory behind it, the bar has nothing to check, so the game
        // handles the click.
        if (grid == null || grid.GetInventory() is null)
        {
            return true;
        }

        // Beim Verschieben übernimmt der Drop mit Behälter- und Slot-Wahl.
        if (__instance.m_dragGo != null)
        {
            // A drag object without an item or source inventory is left to the game, since
            // DropRefusal needs both.
            if (__instance.m_dragItem is null || __instance.m_dragInventory is null)
            {
                return true;
            }

            // A null result means the drop is allowed. Any other string is the message shown to
            // the player, and the click is then swallowed.
            string refusalDrag = SupplyBar.DropRefusal(grid.GetInventory(), __instance.m_dragInventory, __instance.m_dragItem, pos);
            if (refusalDrag is null)
            {
                return true;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refusalDrag);
            return false;
        }

        // Only a Move-modifier click on an actual item inside the bar is taken over; every other
        // click runs as normal.
        if (mod != InventoryGrid.Modifier.Move || item is null || !SupplyBar.IsBar(grid.GetInventory()))
        {
            return true;
        }

        SupplyBar.QuickMove(__instance, item);
        return false;
    }
}

// Auch das direkte Ablegen im Raster wird geprüft.
[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class SupplyBarDropPatch
{
    /// <summary>
    /// DropItem is patched by name string. A refusal sets __result to false so the caller sees a
    /// failed drop, and returning false skips the original.
    /// </summary>
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
        // DropRefusal is only asked when target inventory, source inventory and item are all
        // present; otherwise refusal stays null and the drop proceeds.
        string refusal = __instance.GetInventory() is not null && fromInventory is not null && item is not null
            ? SupplyBar.DropRefusal(__instance.GetInventory(), fromInventory, item, pos)
            : null;
        if (refusal is null)
        {
            return true;
        }

        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refusal);
        __result = false;
        return false;
    }
}

// Merkt sich, ob gerade die Behälteransicht aktualisiert wird.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
internal static class SupplyBarContainerPatch
{
    /// <summary>
    /// True only between this Prefix and Finalizer. SupplyBarDragPatch reads it to tell a container
    /// refresh apart from other drag changes.
    /// </summary>
    internal static bool Inside;

    private static void Prefix()
    {
        Inside = true;
    }

    /// <summary>
    /// The Finalizer runs even if UpdateContainer throws, so Inside is always reset. Returning
    /// __exception unchanged keeps the game's own error behaviour.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception)
    {
        Inside = false;
        return __exception;
    }
}

// Während der Behälteraktualisierung wird ein Ziehen aus der Leiste nicht abgebrochen.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
internal static class SupplyBarDragPatch
{
    private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
    {
        // The call is skipped only when all three hold: a container refresh is running, the item
        // is null, and the current drag comes from the bar. Example: a refresh that would clear a
        // drag started in the bar returns false, so the drag survives.
        return !SupplyBarContainerPatch.Inside || item is not null || !SupplyBar.IsBar(__instance.m_dragInventory);
    }
}

// Die Vorräte zählen zur Traglast.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
internal static class SupplyBarWeightPatch
{
    private static void Postfix(Inventory __instance, ref float __result)
    {
        // Adds the bar's weight to the total, so whatever uses GetTotalWeight also counts the
        // supplies.
        __result += SupplyBar.ExtraWeight(__instance);
    }
}

// Beim Speichern des eigenen Spielers werden die Vorräte mitgesichert.
[HarmonyPatch(typeof(Player), nameof(Player.Save))]
internal static class SupplyBarSavePatch
{
    private static void Prefix(Player __instance)
    {
        // Only the local player's save stores the bar. The `is { }` pattern binds the bar only
        // when Of returns non-null.
        if (__instance == Player.m_localPlayer && SupplyBar.Of(__instance) is { } inventory)
        {
            SupplyBar.Save(__instance, inventory);
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Load))]
internal static class SupplyBarLoadPatch
{
    /// <summary>
    /// As a Postfix this runs after Load completes, for any player, since there is no local-player
    /// check.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        SupplyBar.Forget(__instance);
    }
}

// Fehlt Munition im Rucksack, wird auch in den Vorräten gesucht.
[HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo))]
internal static class SupplyAmmoHavePatch
{
    /// <summary>
    /// The out __state carries Enter's result to this call's Finalizer, pairing each Leave with its
    /// own Enter even when the original throws.
    /// </summary>
    private static void Prefix(Humanoid character, out bool __state)
    {
        __state = SupplyBar.AmmoScope.Enter(character);
    }

    private static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        SupplyBar.AmmoScope.Leave(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.FindAmmo))]
internal static class SupplyAmmoFindPatch
{
    private static void Prefix(Humanoid character, out bool __state)
    {
        // Same Enter and Leave pairing as HaveAmmo, so FindAmmo's lookups also see the bar.
        __state = SupplyBar.AmmoScope.Enter(character);
    }

    private static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        SupplyBar.AmmoScope.Leave(__state);
        return __exception;
    }
}

// Die Suche ruft EquipAmmoItem, erst das rüstet die neue Munition an.
[HarmonyPatch(typeof(Attack), nameof(Attack.EquipAmmoItem))]
internal static class SupplyAmmoEquipPatch
{
    private static void Prefix(Humanoid character, out bool __state)
    {
        __state = SupplyBar.AmmoScope.Enter(character);
    }

    private static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        SupplyBar.AmmoScope.Leave(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
internal static class SupplyAmmoUsePatch
{
    private static void Prefix(Attack __instance, out bool __state)
    {
        // UseAmmo gets no character argument, so the scope is entered for the attack's
        // m_character.
        __state = SupplyBar.AmmoScope.Enter(__instance.m_character);
    }

    private static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        SupplyBar.AmmoScope.Leave(__state);
        return __exception;
    }
}

// Wird ein Stück aus der Leiste ausgerüstet, gelten die Vorräte als Teil des Inventars.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class SupplyEquipPatch
{
    private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
    {
        // Because of short-circuit evaluation, Enter is only called for items in the bar;
        // otherwise __state is false and that is what Leave receives.
        __state = SupplyBar.AmmoScope.InBar(item) && SupplyBar.AmmoScope.Enter(__instance);
    }

    private static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        SupplyBar.AmmoScope.Leave(__state);
        return __exception;
    }
}

// Innerhalb dieses Rahmens gelten Stücke der Leiste als im Rucksack enthalten.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem))]
internal static class SupplyContainsPatch
{
    private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Only turns a false result into true, inside an active scope and for bar items. A true
        // answer from the inventory itself is never changed.
        if (!__result && SupplyBar.AmmoScope.Active(__instance) && SupplyBar.AmmoScope.InBar(item))
        {
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
internal static class SupplyGetAmmoPatch
{
    private static void Postfix(Inventory __instance, System.String ammoName, System.String matchPrefabName, ref ItemDrop.ItemData __result)
    {
        // When the backpack has no matching ammo in an active scope, the local player's bar is
        // searched with the same names.
        if (__result is null && SupplyBar.AmmoScope.Active(__instance) && SupplyBar.Of(Player.m_localPlayer) is { } inventory)
        {
            __result = inventory.GetAmmoItem(ammoName, matchPrefabName);
        }
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(ItemDrop.ItemData), typeof(System.Int32))]
internal static class SupplyRemovePatch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, System.Int32 amount, ref System.Boolean __result)
    {
        // The original runs unless the scope is active, the item is missing from this inventory's
        // own list, and it is a bar item. Only then is it removed from the local player's bar.
        if (!SupplyBar.AmmoScope.Active(__instance) || __instance.m_inventory.Contains(item) || !SupplyBar.AmmoScope.InBar(item))
        {
            return true;
        }

        __result = SupplyBar.Of(Player.m_localPlayer).RemoveItem(item, amount);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem))]
internal static class SupplyRemoveOnePatch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref System.Boolean __result)
    {
        // Same rule as the amount overload, but for removing a single item.
        if (!SupplyBar.AmmoScope.Active(__instance) || __instance.m_inventory.Contains(item) || !SupplyBar.AmmoScope.InBar(item))
        {
            return true;
        }

        __result = SupplyBar.Of(Player.m_localPlayer).RemoveOneItem(item);
        return false;
    }
}

// Bevor Valheim den Grabstein füllt.
[HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
internal static class SupplyBarGravePatch
{
    private static void Prefix(Player __instance)
    {
        // Runs before the tombstone is created, and only for the local player.
        if (__instance == Player.m_localPlayer)
        {
            SupplyBar.BeforeGrave(__instance);
        }
    }
}

// Der fertige Grabstein-Inhalt kommt ins Gedächtnis.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
internal static class SupplyBarGraveFillPatch
{
    private static void Postfix(Inventory __instance, Inventory original)
    {
        // Gets both the filled grave inventory and the inventory it was filled from.
        SupplyBar.IntoGrave(__instance, original);
    }
}

// Jeder gestartete Grabstein wird gemerkt.
[HarmonyPatch(typeof(TombStone), nameof(TombStone.Start))]
internal static class SupplyBarGraveKnownPatch
{
    private static void Postfix(TombStone __instance)
    {
        // Every TombStone that starts is passed on, with no check on who it belongs to.
        SupplyBar.RememberGrave(__instance);
    }
}

// Nach dem Umlagern aller Stücke wird die Leiste nachgeführt.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class SupplyBarGraveTakeAllPatch
{
    private static void Postfix(Inventory __instance, Inventory fromInventory)
    {
        // This and the two MoveItemToThis overloads below all call AfterMove with the destination
        // and source, so each way of moving items updates the bar.
        SupplyBar.AfterMove(__instance, fromInventory);
    }
}

// Dasselbe für das Umlagern eines einzelnen Stücks.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
internal static class SupplyBarGraveMovePatch
{
    private static void Postfix(Inventory __instance, Inventory fromInventory)
    {
        SupplyBar.AfterMove(__instance, fromInventory);
    }
}

// Dasselbe für das Umlagern an eine bestimmte Stelle.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
internal static class SupplyBarGraveDragPatch
{
    private static void Postfix(Inventory __instance, Inventory fromInventory)
    {
        SupplyBar.AfterMove(__instance, fromInventory);
    }
}

// Beim Aufheben vergisst die Leiste den gemerkten Platz des Stücks.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
internal static class SupplyBarGravePickupPatch
{
    private static void Prefix(GameObject go)
    {
        // The prefix runs before Pickup handles the item. Null objects and objects without an
        // ItemDrop are ignored.
        if (go != null && go.TryGetComponent(out ItemDrop drop))
        {
            SupplyBar.ForgetSlot(drop.m_itemData);
        }
    }
}
