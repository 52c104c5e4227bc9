/*
 * While a wardrobe session is active, these patches on the inventory GUI let WardrobeWindow draw
 * inside the container dialog. They also route clicks, right clicks and drops on wardrobe grids to
 * LiveSet, Sets, Outfits and WardrobeWindow. A prefix that returns false skips the game's own
 * method, and one that returns true lets it run. Hiding the dialog, or showing it for a non-null
 * container, ends the session. A refused drop is cancelled, and the refusal text appears in the
 * center of the screen.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using GC.Shared;

namespace GC.Server.Outfit
{
    // Zeichnet das Kleiderschrank-Fenster in den Container-Dialog, solange die Sitzung läuft.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    internal static class WardrobeContainerPatch
    {
        /// <summary>
        /// Only the first exception is logged, so a failure that keeps repeating writes a single
        /// warning.
        /// </summary>
        private static bool reported;

        private static bool Prefix(InventoryGui __instance, Player player)
        {
            try
            {
                // The game's own update runs when there is no session or no player; otherwise
                // Draw's result decides whether it runs, and after an exception it always runs.
                return !WardrobeWindow.Active || player == null || WardrobeWindow.Draw(__instance, player);
            }
            catch (Exception e)
            {
                if (!reported) { reported = true; Outfits.Log.LogWarning("Kleiderschrank: Fenster: " + e); }
                return true;
            }
        }
    }

    // Dialog wird zugemacht: die Sitzung beenden.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class WardrobeHidePatch
    {
        private static void Postfix()
        {
            if (WardrobeWindow.Active) WardrobeWindow.End();
        }
    }

    // Ein anderer Container wird geöffnet: die Sitzung beenden.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class WardrobeShowPatch
    {
        private static void Prefix(Container container)
        {
            // Showing the dialog with a null container leaves the session running.
            if (container != null && WardrobeWindow.Active) WardrobeWindow.End();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class WardrobeSelectPatch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid,
            ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            // Cases are checked in order and the first match wins. A click on a live set grid goes
            // to LiveSet. While an item is dragged, Refusal decides, with null meaning allowed. A
            // Ctrl+click with an item on an outfit, set or player grid is a quick move. Everything
            // else runs the game's handling.
            if (!WardrobeWindow.Active || grid == null || grid.GetInventory() == null) return true;
            if (LiveSet.IsLive(grid.GetInventory()))
            {
                LiveSet.Click(__instance, pos, mod);
                return false;
            }
            if (__instance.m_dragGo != null)
            {
                if (__instance.m_dragItem == null || __instance.m_dragInventory == null) return true;
                string refusal = WardrobeWindow.Refusal(grid.GetInventory(), __instance.m_dragInventory,
                    __instance.m_dragItem, pos);
                if (refusal == null) return true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refusal);
                return false;
            }
            // Strg+Klick: Schnelleinräumen/Herausnehmen bei Outfit, Set und Spielerinventar
            if (mod == InventoryGrid.Modifier.Move && item != null &&
                (Outfits.IsOutfit(grid.GetInventory()) || Sets.IsSet(grid.GetInventory()) ||
                 grid == __instance.m_playerGrid))
            {
                WardrobeWindow.QuickMove(__instance, grid, item);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class WardrobeDropPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory,
            ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            // This patch does not check WardrobeWindow.Active; Refusal is asked for every drop
            // that has a target inventory, a source inventory and an item. Setting __result to
            // false reports the drop as failed to the caller.
            string refusal = __instance.GetInventory() != null && fromInventory != null && item != null
                ? WardrobeWindow.Refusal(__instance.GetInventory(), fromInventory, item, pos) : null;
            if (refusal == null) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refusal);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    internal static class WardrobeRightClickPatch
    {
        private static bool Prefix(InventoryGrid grid, Vector2i pos)
        {
            // A right click on a live set uses that slot, on a set grid it does nothing, and on an
            // outfit grid it toggles hiding at that slot; on any other grid the game handles it.
            if (!WardrobeWindow.Active || grid == null) return true;
            if (LiveSet.IsLive(grid.GetInventory()))
            {
                LiveSet.Use(pos);
                return false;
            }
            if (Sets.IsSet(grid.GetInventory())) return false;
            if (!Outfits.IsOutfit(grid.GetInventory())) return true;
            WardrobeWindow.ToggleHide(pos);
            return false;
        }
    }
}
