/*
 * Wraps the supply bar module behind one gate. Loaded requires the module to exist and be allowed,
 * and On also needs SupplyBar.Enabled non-null and SupplyBar.On true. Bar and BarGrid return null
 * and Slots returns 8 when off, while Shown and Use forward with no check.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using GC.Server.Supplies;
using GC.Shared;
using System;
using UnityEngine;

namespace GC.Server.Outfit
{
    // Verbindung zur Vorratsleiste, sofern deren Modul geladen und erlaubt ist.
    internal static class SupplyLink
    {
        internal static bool Loaded => ModVorratsleiste.Plugin.Module != null
            && ModVorratsleiste.Plugin.Module.Allowed;
        internal static bool On => Loaded && SupplyBar.Enabled != null && SupplyBar.On;

        /// <summary>
        /// Falls back to 8 slots when the module is not loaded.
        /// </summary>
        internal static int Slots => Loaded ? SupplyBar.Count : 8;
        internal static int Shown(Inventory bar)
        {
            return SupplyBar.Shown(bar);
        }

        internal static Inventory Bar(Player player) => On ? SupplyBar.Of(player) : null;
        internal static bool IsBar(Inventory inventory) => Loaded && SupplyBar.IsBar(inventory);
        internal static InventoryGrid BarGrid => On ? SupplyBar.Grid : null;

        internal static void Use(ItemDrop.ItemData item) => SupplyBar.Use(item);
    }
}
