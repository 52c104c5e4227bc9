using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

/// Humanoid.EquipItem prüft mit Inventory.ContainsItem, ob der Gegenstand im Inventar liegt. Die
/// Prüfung geht stattdessen an LeashBar.ContainsForEquip, damit Leinen aus der Leiste in die Hand
/// genommen werden können.
[HarmonyPatch(typeof(Humanoid), "EquipItem")]
internal static class LeashBarEquipPatch
{
    /// <summary>
    /// The first ContainsItem call is swapped for a static call with the same stack shape, so the
    /// item argument and the inventory it was called on both stay on the stack for
    /// ContainsForEquip. Labels and exception blocks move to the new instruction so branches into
    /// the old call still land.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo contains = AccessTools.Method(typeof(Inventory), nameof(Inventory.ContainsItem));
        MethodInfo ours = AccessTools.Method(typeof(LeashBar), nameof(LeashBar.ContainsForEquip));
        bool replaced = false;
        foreach (CodeInstruction instruction in instructions)
        {
            if (!replaced && instruction.Calls(contains))
            {
                replaced = true;
                yield return new CodeInstruction(OpCodes.Call, ours) { labels = instruction.labels, blocks = instruction.blocks };
                continue;
            }
            yield return instruction;
        }

        // The warning is logged after the whole method has been enumerated, so it fires once per
        // patch application.
        if (!replaced) Plugin.Log.LogWarning("Leinenleiste: Prüfung in Humanoid.EquipItem nicht gefunden, Leinen aus der Leiste lassen sich nicht in die Hand nehmen.");
    }
}

/// Bei gehaltener Info-Taste nehmen die Hotbar-Tasten 1 bis 5 die Leine aus dem passenden Platz
/// der Leinenleiste, statt die Hotbar zu benutzen.
[HarmonyPatch(typeof(Player), "UseHotbarItem")]
internal static class LeashBarKeyPatch
{
    private static bool Prefix(Player __instance, int index)
    {
        // Only hotbar keys 1 to 5 with the info key held are taken over, and only for the local
        // player. Every other case runs the normal hotbar.
        if (!Plugin.On || __instance != Player.m_localPlayer || index < 1 || index > LeashBar.Slots || !Care.InfoKeyHeld())
            return true;

        // Keys are counted from 1, bar slots from 0.
        LeashBar.Use(__instance, index - 1);
        return false;
    }
}

/// Sichert beim Speichern die Leinenleiste des lokalen Spielers.
[HarmonyPatch(typeof(Player), "Save")]
internal static class LeashBarSavePatch
{
    /// <summary>
    /// This runs before the game saves, so the bar's contents are written in the same save as the
    /// player.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        Inventory bar = LeashBar.Of(__instance);
        if (bar != null) LeashBar.Save(__instance, bar);
    }
}

[HarmonyPatch(typeof(Player), "Load")]
internal static class LeashBarLoadPatch
{
    /// <summary>
    /// After a load, the cached bar is forgotten so it is rebuilt from the loaded player data
    /// rather than kept from before.
    /// </summary>
    private static void Postfix(Player __instance) => LeashBar.Forget(__instance);
}

/// Bevor das Inventar in die Grabstätte zieht, wird die Leiste vorbereitet.
[HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
internal static class LeashBarGravePatch
{
    private static void Prefix(Player __instance)
    {
        // Only the local player's bar is prepared. Graves of other players are left as they are.
        if (__instance == Player.m_localPlayer) LeashBar.BeforeGrave(__instance);
    }
}

/// Nach dem Umzug des Inventars in die Grabstätte kommt auch die Leiste hinein (siehe LeashBar.IntoGrave).
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
internal static class LeashBarGraveFillPatch
{
    private static void Postfix(Inventory __instance, Inventory original) => LeashBar.IntoGrave(__instance, original);
}

/// Die Grabstätte wird beim Start gemerkt.
[HarmonyPatch(typeof(TombStone), "Start")]
internal static class LeashBarGraveKnownPatch
{
    private static void Postfix(TombStone __instance) => LeashBar.RememberGrave(__instance);
}

/// <summary>
/// Taking everything out of a container ends up in AfterMove with the target and the source
/// inventory.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class LeashBarGraveTakeAllPatch
{
    private static void Postfix(Inventory __instance, Inventory fromInventory) => LeashBar.AfterMove(__instance, fromInventory);
}

/// <summary>
/// Both MoveItemToThis overloads are patched, the plain move and the one with a position, so each
/// way of moving an item out of a grave reaches AfterMove.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
internal static class LeashBarGraveMovePatch
{
    private static void Postfix(Inventory __instance, Inventory fromInventory) => LeashBar.AfterMove(__instance, fromInventory);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
internal static class LeashBarGraveDragPatch
{
    private static void Postfix(Inventory __instance, Inventory fromInventory) => LeashBar.AfterMove(__instance, fromInventory);
}

/// Ein Gegenstand, der direkt vom Boden aufgenommen wird, verliert seinen gemerkten Platz in der Leiste.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
internal static class LeashBarGravePickupPatch
{
    private static void Prefix(GameObject go)
    {
        // Picked-up objects without an ItemDrop are ignored.
        if (go != null && go.TryGetComponent(out ItemDrop item)) LeashBar.ForgetSlot(item.m_itemData);
    }
}

/// Ablegen eines gezogenen Gegenstands: LeashBar.DropRefusal kann es verweigern. Ein Klick mit
/// Verschiebe-Modifikator in der Leinenleiste verschiebt die Leine über LeashBar.QuickMove.
[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class LeashBarSelectPatch
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        // Without a grid or an inventory, the game handles the click itself.
        if (grid == null || grid.GetInventory() == null) return true;

        if (__instance.m_dragGo != null)
        {
            // With a drag under way but no item or source inventory, there is nothing to check, so
            // the game decides.
            if (__instance.m_dragItem == null || __instance.m_dragInventory == null) return true;
            string refusal = LeashBar.DropRefusal(grid.GetInventory(), __instance.m_dragInventory, __instance.m_dragItem, pos);
            // A null refusal means the drop is allowed. Any text is shown as the reason and the
            // drop is cancelled.
            if (refusal == null) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refusal);
            return false;
        }

        // Only the move modifier inside the bar itself is redirected. Plain clicks in the bar keep
        // their normal behaviour.
        if (mod == InventoryGrid.Modifier.Move && item != null && LeashBar.IsBar(grid.GetInventory()))
        {
            LeashBar.QuickMove(__instance, item);
            return false;
        }
        return true;
    }
}

/// Merkt, ob InventoryGui gerade den Behälter aktualisiert.
[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
internal static class LeashBarContainerPatch
{
    internal static bool Inside;

    private static void Prefix() => Inside = true;

    /// <summary>
    /// The Finalizer also runs when UpdateContainer throws, so Inside never stays true after an
    /// exception.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception)
    {
        Inside = false;
        return __exception;
    }
}

/// Während der Behälter aktualisiert wird, bleibt ein Zug aus der Leinenleiste bestehen, statt
/// geleert zu werden.
[HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
internal static class LeashBarDragPatch
{
    /// <summary>
    /// Skipping is only done when clearing a drag (null item) from the bar during UpdateContainer.
    /// Any other SetupDragItem call runs normally.
    /// </summary>
    private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
        => !LeashBarContainerPatch.Inside || item != null || !LeashBar.IsBar(__instance.m_dragInventory);
}

/// Abgenutzte Gegenstände der Leinenleiste gelten beim Reparieren als getragen.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetWornItems))]
internal static class LeashBarRepairPatch
{
    private static void Postfix(Inventory __instance, List<ItemDrop.ItemData> worn)
    {
        Player player = Player.m_localPlayer;
        // Only the local player's own inventory gets the bar items added, so containers and other
        // players' inventories are not affected.
        if (player == null || __instance != player.GetInventory()) return;
        Inventory bar = LeashBar.Of(player);
        if (bar == null) return;

        foreach (ItemDrop.ItemData item in bar.GetAllItems())
        {
            // Only items that wear out and are below full durability are added, the same rule the
            // game uses for worn items.
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
        }
    }
}

/// Ablegen in ein Raster: LeashBar.DropRefusal kann es mit einer Meldung verweigern.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
internal static class LeashBarDropPatch
{
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
        string refusal = __instance.GetInventory() != null && fromInventory != null && item != null
            ? LeashBar.DropRefusal(__instance.GetInventory(), fromInventory, item, pos)
            : null;
        if (refusal == null) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refusal);
        // The skipped DropItem reports false, so the caller treats the drop as failed.
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
internal static class LeashBarGridPatch
{
    private static bool reported;

    /// <summary>
    /// The try keeps an exception in the bar grid from breaking the game's inventory update each
    /// frame.
    /// </summary>
    private static void Postfix(InventoryGui __instance, Player player)
    {
        // Läuft bei jeder Aktualisierung des Inventars; ein Fehler wird nur einmal gemeldet.
        try
        {
            LeashBar.UpdateGrid(__instance, player);
        }
        catch (System.Exception exc)
        {
            if (reported) return;
            reported = true;
            Plugin.Log.LogWarning($"Leinenleiste: Raster im Inventar: {exc}");
        }
    }
}

/// EpicLoot-Seltenheitshintergrund auf einen Slot legen, wenn es die Mod gibt.
internal static class EpicBackground
{
    private static System.Reflection.MethodInfo apply;
    private static bool resolved;

    internal static void Apply(GameObject slotRoot, GameObject overlay, ItemDrop.ItemData item)
    {
        // The lookup is done only once. If EpicLoot or the method is missing, apply stays null and
        // every later call returns straight away.
        if (!resolved)
        {
            resolved = true;
            System.Type api = AccessTools.TypeByName("EpicLoot.API");
            apply = api != null ? AccessTools.Method(api, "ApplyMagicItemBackground",
                new[] { typeof(GameObject), typeof(GameObject), typeof(ItemDrop.ItemData), typeof(bool) }) : null;
        }
        if (apply == null || slotRoot == null || overlay == null) return;
        try { apply.Invoke(null, new object[] { slotRoot, overlay, item, false }); }
        catch (System.Exception exc) { apply = null; Plugin.Log.LogWarning($"Leinenleiste: EpicLoot-Hintergrund nicht gesetzt: {exc.Message}"); }
    }
}
