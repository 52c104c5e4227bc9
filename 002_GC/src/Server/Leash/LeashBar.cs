/*
 * Keeps a five-slot side inventory for leashes and the whistle that exists only for the local
 * player, stores it as a Base64 ZPackage in the player's custom data, and unlocks its slots by the
 * Care skill level. Of loads the inventory lazily and caches it with its owner; every change is
 * written back through the m_onChanged hook, and Forget drops the cache. Placement, drop checks
 * and equip lookups consult both the main inventory and this bar, treating the first eight columns
 * of the main inventory's top row as the hotbar. On death, BeforeGrave applies the world's
 * item-loss keys and marks the player, IntoGrave moves unequipped bar items into the tombstone
 * tagged with their column, and AfterMove puts them back when they are looted from a remembered
 * tombstone. Tick draws copies of the hotbar elements beside the hotkey bar while the inventory is
 * closed, and UpdateGrid shows a cloned, draggable grid in the same place while it is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static GC.Shared.Gc;

namespace GC.Server.Leash
{
    // Fünf zusätzliche Plätze für Leinen und den Pfiff neben dem Hotkeybalken, freigeschaltet ab
    // den Stufen 1/25/50/75/90. Sie werden in den Spielerdaten gespeichert und zeigen sich im
    // Inventar als eigenes Gitter.
    internal static class LeashBar
    {
        /// <summary>
        /// Column count of the bar inventory; Levels is indexed by column, so it needs one entry
        /// per slot.
        /// </summary>
        internal const int Slots = 5;
        /// <summary>
        /// Skill level needed for each column, ascending, so the count of reached entries is also
        /// the number of open columns: at level 60 the entries 1, 25 and 50 are reached, which
        /// opens columns 0 to 2.
        /// </summary>
        internal static readonly int[] Levels = { 1, 25, 50, 75, 90 };
        /// <summary>
        /// Bound in Init and read only once into offset by the Offset property.
        /// </summary>
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;

        /// <summary>
        /// Custom-data key holding the Base64 package of the bar; Save removes it while the bar is
        /// empty.
        /// </summary>
        private const string DataKey = "gc_leashbar";
        /// <summary>
        /// Also reused as the height of the key label in Binding.
        /// </summary>
        private const float Gap = 18f;             // Abstand zwischen Hotkeybalken und Leiste

        /// <summary>
        /// Cached together with owner; Of reloads when the player differs. InventoryWith,
        /// ContainsForEquip, DropRefusal and IsBar read this field directly, so they see only what
        /// Of last loaded.
        /// </summary>
        private static Inventory bar;
        private static Player owner;
        /// <summary>
        /// Working copy of the configured offset: dragging changes it live, and the config is only
        /// written when a drag ends or is reset.
        /// </summary>
        private static Vector2 offset;
        private static bool offsetRead;
        /// <summary>
        /// Maps a tombstone's container inventory to its TombStone so AfterMove can tell when items
        /// come out of a grave; the table holds its keys weakly, so entries go away with the
        /// inventory.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, TombStone> Graves = new ConditionalWeakTable<Inventory, TombStone>();
        /// <summary>
        /// Set by BeforeGrave and consumed and cleared by IntoGrave, which ties the two calls to
        /// the same death.
        /// </summary>
        private static Player pendingGrave;
        /// <summary>
        /// Item custom-data key holding the bar column an item had before it went into a grave, as
        /// an invariant-culture number.
        /// </summary>
        private const string GraveSlotKey = "gc_lb_slot";

        /// <summary>
        /// Must run before the offset is used: until OffsetX is bound, Offset returns zero without
        /// marking itself as read, so the stored values are still picked up once Init has run.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            OffsetX = Bind(config, "7 - Leash", "BarOffsetX", 0f,
                "Leinenleiste: so weit nach rechts verschoben (Einheiten der Oberfläche). Im Inventar am Rahmen der Leiste ziehen, Doppelklick setzt zurück.");
            OffsetY = Bind(config, "7 - Leash", "BarOffsetY", 0f,
                "Leinenleiste: so weit nach oben verschoben (Einheiten der Oberfläche).");
        }

        private static Vector2 Offset
        {
            get
            {
                // Reads the config only once; later changes live in offset and are pushed back by
                // SaveOffset.
                if (!offsetRead && OffsetX != null) { offsetRead = true; offset = new Vector2(OffsetX.Value, OffsetY.Value); }
                return offset;
            }
        }

        /// <summary>
        /// Dereferences both config entries, so Init has to have run.
        /// </summary>
        private static void SaveOffset()
        {
            OffsetX.Value = offset.x;
            OffsetY.Value = offset.y;
        }

        /// Die fünf extra Plätze eines Spielers — nur für den eigenen Spieler, der Rest hat sie nicht.
        internal static Inventory Of(Player player)
        {
            // Other players never get a bar; every caller treats null as "no bar".
            if (player == null || player != Player.m_localPlayer) return null;
            // Reloads for a different player object, or after Forget has cleared the cache.
            if (owner != player || bar == null)
            {
                owner = player;
                bar = Load(player);
            }
            return bar;
        }

        private static Inventory Load(Player player)
        {
            // One row of Slots cells, so every bar position is (column, 0).
            var inventory = new Inventory("GC_LeashBar", null, Slots, 1);
            if (player.m_customData.TryGetValue(DataKey, out var data) && data.Length > 0)
            {
                try
                {
                    inventory.Load(new ZPackage(Convert.FromBase64String(data)));
                    // Equip flags from the saved package are cleared, so a freshly loaded bar
                    // starts with nothing marked as equipped.
                    foreach (var item in inventory.GetAllItems()) item.m_equipped = false;
                }
                catch (Exception e)
                {
                    // The next Save either overwrites or removes DataKey, so the unreadable string
                    // is copied under its own key to keep it.
                    player.m_customData["gc_leashbar_kaputt"] = data;
                    Plugin.Log.LogWarning("Leinenleiste: gespeicherte Leinen nicht lesbar (" + e.Message + "), der alte Stand liegt unter gc_leashbar_kaputt.");
                }
            }
            // Each change is saved at once; the closure captures this player and inventory, so a
            // cached bar always writes to the player it was loaded for.
            inventory.m_onChanged += () => Save(player, inventory);
            return inventory;
        }

        internal static void Save(Player player, Inventory inventory)
        {
            // An empty bar removes the key instead of storing an empty package, so Load finds no
            // data and starts empty.
            if (inventory.NrOfItems() == 0)
            {
                player.m_customData.Remove(DataKey);
                return;
            }
            var pack = new ZPackage();
            inventory.Save(pack);
            player.m_customData[DataKey] = Convert.ToBase64String(pack.GetArray());
        }

        /// Wie viele der fünf Plätze bei den Fertigkeitsstufen 1, 25, 50, 75, 90 freigegeben sind.
        internal static int Unlocked(Player player)
        {
            // With the Care feature off, or with no skill configured, all five slots count as
            // open.
            if (!Care.Enabled.Value || Care.Skill == Skills.SkillType.None) return Slots;
            float level = player.GetSkillLevel(Care.Skill);
            int unlocked = 0;
            // Counts the thresholds reached; at level 24.9 only the entry 1 is reached, which
            // gives one open slot.
            foreach (var required in Levels) if (level >= required) unlocked++;
            return unlocked;
        }

        internal static bool Contains(Player player, ItemDrop.ItemData item)
        {
            var inventory = Of(player);
            // Goes through Of, so it is false for any player but the local one.
            return inventory != null && inventory.ContainsItem(item);
        }

        /// Was in die Leinenleiste passt — Leinen und der Pfiff.
        internal static bool Fits(ItemDrop.ItemData item)
        {
            return item != null && (Plugin.IsLeash(item, out _) || Whistles.IsWhistle(item, out _));
        }

        /// In der Leiste und auf einem freigeschalteten Platz.
        internal static bool Active(Player player, ItemDrop.ItemData item)
        {
            // Column check example: at skill 30, Unlocked returns 2, so an item at column 2 is in
            // the bar but not active.
            return Contains(player, item) && item.m_gridPos.x < Unlocked(player);
        }

        /// Welcher Platz passt für diese Ausrüstung: der Beutel, solange er sie hat, sonst die Leiste.
        internal static Inventory InventoryWith(Player player, ItemDrop.ItemData item)
        {
            // The main inventory is checked first; the bar returned is the cached one, and null
            // means the item is in neither.
            var main = player.GetInventory();
            if (main.ContainsItem(item)) return main;
            return Contains(player, item) ? bar : null;
        }

        /// Die Leine mit dieser ID in der Leiste.
        internal static ItemDrop.ItemData Find(Player player, string id)
        {
            // Looks only inside the bar and matches the item's gc_leash_id custom-data value
            // exactly.
            var inventory = Of(player);
            if (inventory == null) return null;
            foreach (var item in inventory.GetAllItems())
                if (item.m_customData != null && item.m_customData.TryGetValue("gc_leash_id", out var value) && value == id) return item;
            return null;
        }

        /// Alle Stücke aus Beutel und Leiste.
        internal static IEnumerable<ItemDrop.ItemData> OpenItems(Player player)
        {
            // Lazy iterator: main inventory items first, then the bar, which is loaded through Of
            // only when enumeration gets that far.
            foreach (var item in player.GetInventory().GetAllItems()) yield return item;
            var inventory = Of(player);
            if (inventory != null) foreach (var item in inventory.GetAllItems()) yield return item;
        }

        /// Eine Leine im Hotkeybalken, außer der ausgenommenen.
        internal static Link HotbarLink(Player player, ItemDrop.ItemData exclude)
        {
            // Picks the first active link held by this player whose item Links.InHotbar accepts
            // and which still sits in the main inventory; exclude lets a caller ignore the item it
            // is moving.
            var main = player.GetInventory();
            foreach (var link in Links.Active)
                if (link.Holder == player && link.Item != null && link.Item != exclude
                    && Links.InHotbar(link.Item) && main.ContainsItem(link.Item)) return link;
            return null;
        }

        /// Freie Plätze für eine Leine — die freien freigeschalteten der Leiste, dazu einer im
        /// Hotkeybalken, solange dort noch keine Leine steckt und ein Platz frei ist.
        internal static int FreePlaces(Player player)
        {
            // Example: three slots open with column 1 taken gives 2; one more is added if no leash
            // sits in the hotbar and Posts reports a free hotbar slot, giving 3.
            int free = 0;
            var inventory = Of(player);
            if (inventory != null)
                for (int unlocked = Unlocked(player), i = 0; i < unlocked; i++) if (inventory.GetItemAt(i, 0) == null) free++;
            if (HotbarLink(player, null) == null && Posts.FreeHotbarSlots(player.GetInventory()) > 0) free++;
            return free;
        }

        /// <summary>
        /// Tries the open bar columns from left to right first, then the main inventory's top row;
        /// returns false when neither takes the item.
        /// </summary>
        internal static bool Place(Player player, ItemDrop.ItemData item)
        {
            var inventory = Of(player);
            if (inventory != null)
                for (int unlocked = Unlocked(player), i = 0; i < unlocked; i++)
                    if (inventory.GetItemAt(i, 0) == null && inventory.AddItem(item, new Vector2i(i, 0))) return true;
            // The hotbar holds at most one leash, so a leash already there blocks the fallback.
            if (HotbarLink(player, null) != null) return false;
            var main = player.GetInventory();
            // Min keeps the scan inside main inventories narrower than eight columns.
            for (int i = 0; i < Math.Min(8, main.GetWidth()); i++)
                if (main.GetItemAt(i, 0) == null && main.AddItem(item, new Vector2i(i, 0))) return true;
            return false;
        }

        // === Bedienung ===

        /// Die Leine auf diesem Platz an- oder ablegen.
        internal static void Use(Player player, int x)
        {
            // x is the zero-based column; the messages show x + 1 to match the Alt+1 to Alt+5
            // labels.
            var inventory = Of(player);
            if (inventory == null) return;
            int unlocked = Unlocked(player);
            if (x >= unlocked)
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_locked", x + 1, Levels[x]));
                return;
            }
            var item = inventory.GetItemAt(x, 0);
            if (item == null) { player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_empty", x + 1)); return; }
            // An open, occupied slot toggles the item through the player's normal equip path.
            player.ToggleEquipped(item);
        }

        /// Ist diese Ausrüstung im Inventar — beim Beutel des Spielers zählt die Leiste mit.
        internal static bool ContainsForEquip(Inventory inventory, ItemDrop.ItemData item)
        {
            // && binds tighter than ||, so bar items count only when the inventory asked about is
            // the cached owner's main inventory; equip checks against that inventory then accept
            // items held in the bar.
            return inventory.ContainsItem(item) || owner != null && bar != null && inventory == owner.GetInventory() && bar.ContainsItem(item);
        }

        /// Einen Ablageplatz prüfen, bevor ein Stück fallen gelassen wird.
        internal static string DropRefusal(Inventory target, Inventory from, ItemDrop.ItemData item, Vector2i pos)
        {
            // Returns a localized refusal text, or null to allow the drop; it works only while the
            // cached owner is the local player.
            Player player = owner;
            if (player == null || bar == null || player != Player.m_localPlayer) return null;
            var occupant = target.GetItemAt(pos.x, pos.y);
            // Dropping an item back onto itself is always allowed.
            if (occupant == item) return null;
            // In die Leiste dürfen nur Leinen und der Pfiff, auf gesperrte Plätze keine Leine mit
            // Tier; und im Hotkeybalken steckt höchstens eine Leine.
            if (target == bar)
            {
                if (!Fits(item)) return GcLoc.Get("gclb_only_leash");
                // Only an item with a link is refused on a locked column, so an unused leash may
                // still sit there.
                if (pos.x >= Unlocked(player) && Links.ForItem(item) != null)
                    return GcLoc.Get("gclb_locked_animal", pos.x + 1, Levels[Mathf.Clamp(pos.x, 0, Slots - 1)]);
            }
            // In a swap out of the bar, the occupant moves into the bar and so must be a leash or
            // the whistle too.
            if (from == bar && target != bar && occupant != null && !Fits(occupant)) return GcLoc.Get("gclb_only_leash");
            // In a swap out of the bar, the occupant takes the item's old column; a linked
            // occupant is refused when that column is locked.
            if (from == bar && occupant != null && item.m_gridPos.x >= Unlocked(player) && Links.ForItem(occupant) != null)
                return GcLoc.Get("gclb_locked_animal", item.m_gridPos.x + 1, Levels[Mathf.Clamp(item.m_gridPos.x, 0, Slots - 1)]);
            var main = player.GetInventory();
            // A linked item may enter a hotbar cell only if no other hotbar leash exists, or if
            // that leash is the occupant being swapped out; HotbarLink ignores the moving item
            // itself.
            if (target == main && pos.y == 0 && pos.x < 8 && Links.ForItem(item) != null)
            {
                var link = HotbarLink(player, item);
                if (link != null && link.Item != occupant) return GcLoc.Get("gclb_hotbar_one");
            }
            // The same rule for a swap out of the hotbar, where the linked occupant takes the
            // item's old hotbar cell.
            if (from == main && item.m_gridPos.y == 0 && item.m_gridPos.x < 8 && occupant != null && Links.ForItem(occupant) != null)
            {
                var link = HotbarLink(player, item);
                if (link != null && link.Item != occupant) return GcLoc.Get("gclb_hotbar_one");
            }
            return null;
        }

        // === Totenkiste ===

        /// Vor dem Tod: die Weltregeln zum Löschen von Gegenständen gelten auch für die Leiste. Ist
        /// der Beutel leer, wandern die nicht ausgerüsteten Stücke der Leiste dorthin.
        internal static void BeforeGrave(Player player)
        {
            // With KeepInventory set nothing happens. DeathDeleteItems alone gives deleteAll, so
            // every non-quest item goes and equipped ones are unequipped first.
            // DeathDeleteUnequipped, or DeathKeepEquip together with DeathDeleteItems, removes
            // only unequipped items.
            var zone = ZoneSystem.instance;
            var inventory = Of(player);
            if (inventory == null || inventory.NrOfItems() == 0 || zone == null) return;
            if (zone.GetGlobalKey(GlobalKeys.KeepInventory)) return;
            bool keepEquipped = zone.GetGlobalKey(GlobalKeys.DeathKeepEquip);
            bool deleteUnequipped = zone.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped);
            bool deleteAll = !keepEquipped && !deleteUnequipped;
            // Iterates over a copy because items are removed from the inventory inside the loop.
            if (zone.GetGlobalKey(GlobalKeys.DeathDeleteItems) || deleteUnequipped)
                foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    if (!item.m_shared.m_questItem && (deleteAll || !item.m_equipped))
                    {
                        if (item.m_equipped) player.UnequipItem(item, false);
                        inventory.RemoveItem(item);
                    }
            var main = player.GetInventory();
            // Only when the main inventory is empty are bar items moved there, with equipped ones
            // unequipped first unless DeathKeepEquip is set; items the main inventory cannot take
            // stay in the bar.
            if (main.NrOfItems() == 0)
                foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (item.m_equipped && !keepEquipped) player.UnequipItem(item, false);
                    if (!item.m_equipped && main.AddItem(item)) inventory.RemoveItem(item);
                }
            // Marks this death for the following IntoGrave call.
            pendingGrave = player;
        }

        /// <summary>
        /// Shift-style move out of the bar into the open container, or into the main inventory if
        /// none is open; the item is unequipped and any queued equip is cancelled first.
        /// </summary>
        internal static void QuickMove(InventoryGui gui, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var inventory = Of(player);
            if (inventory == null || !inventory.ContainsItem(item)) return;
            player.RemoveEquipAction(item);
            player.UnequipItem(item);
            var target = gui.m_currentContainer != null ? gui.m_currentContainer.GetInventory() : player.GetInventory();
            // Without an empty slot the item stays in the bar, already unequipped.
            if (!target.HaveEmptySlot())
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_no_room"));
                return;
            }
            target.MoveItemToThis(inventory, item);
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
        }

        internal static bool IsBar(Inventory inventory)
        {
            // Compares against the cached bar only, so a bar not yet loaded by Of never matches.
            return inventory != null && inventory == bar;
        }

        /// Die nicht ausgerüsteten Stücke der Leiste kommen mit ins Grab und merken sich ihren Platz.
        internal static void IntoGrave(Inventory grave, Inventory original)
        {
            // Runs once per BeforeGrave, and only when the grave was filled from that player's
            // main inventory.
            var player = pendingGrave;
            pendingGrave = null;
            if (player == null || original != player.GetInventory()) return;
            // Clears old slot marks from items already in the grave, so only items taken from the
            // bar carry one.
            foreach (var item in grave.GetAllItems()) item.m_customData?.Remove(GraveSlotKey);
            var inventory = Of(player);
            if (inventory == null) return;
            foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                // Equipped and quest items stay in the bar.
                if (item.m_equipped || item.m_shared.m_questItem) continue;
                // Adds a row to the grave whenever it is full, so bar items are not left out for
                // lack of space.
                if (!grave.HaveEmptySlot()) grave.m_height++;
                (item.m_customData ?? (item.m_customData = new Dictionary<string, string>()))[GraveSlotKey]
                    = item.m_gridPos.x.ToString(CultureInfo.InvariantCulture);
                // When the grave refuses the item, the mark is removed again and the item stays in
                // the bar.
                if (grave.AddItem(item)) inventory.RemoveItem(item);
                else item.m_customData.Remove(GraveSlotKey);
            }
        }

        /// <summary>
        /// Drops a remembered grave column from an item; null items and null custom data are
        /// ignored.
        /// </summary>
        internal static void ForgetSlot(ItemDrop.ItemData item)
        {
            item?.m_customData?.Remove(GraveSlotKey);
        }

        internal static void RememberGrave(TombStone tomb)
        {
            // Removes before adding, since the table's Add throws on a key that is already
            // present.
            if (tomb.m_container != null) { var inv = tomb.m_container.GetInventory(); if (inv != null) { Graves.Remove(inv); Graves.Add(inv, tomb); } }
        }

        /// Aus einem Grab geholt: Stücke mit gemerktem Platz kehren beim Besitzer auf ihren Platz in
        /// der Leiste zurück, sonst verlieren sie nur die Markierung.
        internal static void AfterMove(Inventory target, Inventory from)
        {
            var player = Player.m_localPlayer;
            // Acts only when items came out of a remembered grave into the local player's main
            // inventory or bar.
            if (player == null || !Graves.TryGetValue(from, out var tomb) || tomb == null) return;
            var bar = Of(player);
            if (bar == null) return;
            var main = player.GetInventory();
            if (target != main && target != bar) return;
            bool mine = tomb.IsOwner();
            foreach (var item in new List<ItemDrop.ItemData>(target.GetAllItems()))
            {
                if (item.m_customData == null || !item.m_customData.TryGetValue(GraveSlotKey, out var was)) continue;
                item.m_customData.Remove(GraveSlotKey);
                // Marks are always removed; the slot is restored only for the grave's owner, only
                // into the main inventory and only for a column from 0 to 4, whether or not it is
                // unlocked.
                if (!mine || target != main || !int.TryParse(was, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) || x < 0 || x >= Slots) continue;
                var pos = item.m_gridPos;
                var occupant = bar.GetItemAt(x, 0);
                // Swap example: the item landed at (3,2) in the main inventory and bar column 1
                // holds the whistle; the whistle leaves the bar, the item leaves the main
                // inventory, the whistle goes to (3,2) and the item to column 1. If (3,2) refuses
                // the whistle, both go back where they were.
                if (occupant != null && !bar.RemoveItem(occupant)) continue;
                main.RemoveItem(item);
                if (occupant != null && !main.AddItem(occupant, pos)) { bar.AddItem(occupant, new Vector2i(x, 0)); main.AddItem(item, pos); }
                else bar.AddItem(item, new Vector2i(x, 0));
            }
        }

        // === Anzeige ===

        /// Einmal pro Bild: die Leiste neben dem Hotkeybalken, solange das Inventar geschlossen ist.
        internal static void Tick()
        {
            // Hidden with no player, a dead player, the plugin off, no bar, or no open slot on an
            // empty bar.
            var player = Player.m_localPlayer;
            bool on = player != null && !player.IsDead() && Plugin.On && Of(player) != null && (Unlocked(player) > 0 || Of(player).NrOfItems() > 0);
            if (!on)
            {
                if (hud != null) hud.gameObject.SetActive(false);
                return;
            }
            if (!EnsureHud()) return;
            bool inventoryOpen = InventoryGui.IsVisible();
            // Hidden while the inventory is open, where UpdateGrid shows the grid in the same
            // place.
            hud.gameObject.SetActive(!inventoryOpen);
            if (!inventoryOpen) UpdateHud(player);
        }

        /// <summary>
        /// Built once by EnsureHud and reused, together with hudSlots.
        /// </summary>
        private static RectTransform hud;
        private static HotkeyBar hudHotbar;
        /// <summary>
        /// Next time at which text and backgrounds are refreshed; UpdateHud moves it 0.25 seconds
        /// ahead.
        /// </summary>
        private static float hudNext;
        // Was ein Platz gerade anzeigt — Hintergrund und Text werden nur bei Änderung neu gesetzt.
        private sealed class HudOne
        {
            public GameObject go;
            public Image icon;
            public GuiBar bar;
            public TMP_Text amount;
            public GameObject equipped;
            public GameObject queued;
            public Image frame;
            /// <summary>
            /// Item last passed to EpicBackground; item, tame, locked and text below are the inputs
            /// of the label last set.
            /// </summary>
            public ItemDrop.ItemData background;
            public ItemDrop.ItemData item;
            public Tameable tame;
            public bool locked;
            public string text;
        }
        private static readonly List<HudOne> hudSlots = new List<HudOne>();

        private static HotkeyBar Hotkeys()
        {
            // Cached lookup of the hotkey bar; the true argument also finds it while it is
            // inactive.
            if (hudHotbar == null && Hud.instance != null)
                hudHotbar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            return hudHotbar;
        }

        private static Vector2 Position(HotkeyBar hotkeys)
        {
            // Example: with m_elementSpace 70, the bar starts 8 × 70 + 18 = 578 units right of the
            // hotkey bar, then moved by the user offset.
            return ((RectTransform)hotkeys.transform).anchoredPosition + new Vector2(8f * hotkeys.m_elementSpace + Gap, 0f) + Offset;
        }

        /// <summary>
        /// Builds the HUD once as a sibling of the hotkey bar with the same anchors and pivot, so
        /// the anchored position from Position lines up with it.
        /// </summary>
        private static bool EnsureHud()
        {
            if (hud != null) return true;
            var hotkeys = Hotkeys();
            if (hotkeys == null || hotkeys.m_elementPrefab == null) return false;
            var anchor = (RectTransform)hotkeys.transform;
            var go = new GameObject("GC_LeashBar", typeof(RectTransform));
            go.transform.SetParent(anchor.parent, false);
            hud = go.transform as RectTransform;
            hud.anchorMin = anchor.anchorMin;
            hud.anchorMax = anchor.anchorMax;
            hud.pivot = anchor.pivot;
            hud.sizeDelta = new Vector2(Slots * hotkeys.m_elementSpace, anchor.sizeDelta.y);
            hud.anchoredPosition = Position(hotkeys);
            hudSlots.Clear();
            for (int i = 0; i < Slots; i++)
            {
                // Each slot is a copy of the hotkey bar's own element prefab; its button listeners
                // are removed so clicks do nothing.
                var slot = UnityEngine.Object.Instantiate(hotkeys.m_elementPrefab, hud);
                slot.name = "GC_LeashSlot" + (i + 1);
                slot.transform.localPosition = new Vector3(i * hotkeys.m_elementSpace, 0f, 0f);
                var button = slot.GetComponent<Button>();
                if (button != null) button.onClick.RemoveAllListeners();
                var one = new HudOne
                {
                    go = slot,
                    icon = slot.transform.Find("icon").GetComponent<Image>(),
                    bar = slot.transform.Find("durability").GetComponent<GuiBar>(),
                    amount = slot.transform.Find("amount").GetComponent<TMP_Text>(),
                    equipped = slot.transform.Find("equiped").gameObject,
                    queued = slot.transform.Find("queued").gameObject,
                    frame = slot.transform.Find("bkg")?.GetComponent<Image>(),
                };
                // Labels the slots Alt+1 to Alt+5, matching the x + 1 shown by Use.
                Binding(slot.transform.Find("binding").GetComponent<TMP_Text>(), i + 1);
                slot.transform.Find("selected")?.gameObject.SetActive(false);
                hudSlots.Add(one);
            }
            return true;
        }

        private static void UpdateHud(Player player)
        {
            var hotkeys = Hotkeys();
            if (hud == null || hotkeys == null) return;
            var inventory = Of(player);
            if (inventory == null) return;
            // Repositioned every frame, so drag offsets and hotkey bar moves are followed at once.
            hud.anchoredPosition = Position(hotkeys);
            int unlocked = Unlocked(player);
            // now is true at most once every 0.25 seconds and drives the throttled refreshes
            // below.
            bool now = Time.time >= hudNext;
            if (now) hudNext = Time.time + 0.25f;
            for (int x = 0; x < hudSlots.Count; x++)
            {
                var one = hudSlots[x];
                bool locked = x >= unlocked;
                var item = inventory.GetItemAt(x, 0);
                if (one.frame != null)
                    one.frame.color = locked ? new Color(1, 1, 1, 0.35f) : Color.white;
                one.icon.gameObject.SetActive(item != null);
                // The background is applied again on each throttled tick, or at once when the item
                // in the slot changes.
                if (now || one.background != item)
                {
                    one.background = item;
                    EpicBackground.Apply(one.go, one.equipped, item);
                }
                // Hidden first and shown again only for an item with worn durability, so empty
                // slots never keep a bar.
                one.bar.gameObject.SetActive(false);
                one.equipped.SetActive(item != null && item.m_equipped);
                one.queued.SetActive(item != null && player.IsEquipActionQueued(item));
                Tameable tame = null;
                if (item != null)
                {
                    one.icon.sprite = item.GetIcon();
                    one.icon.color = locked ? new Color(0.5f, 0.5f, 0.5f, 0.8f) : Color.white;
                    bool durability = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                    one.bar.gameObject.SetActive(durability);
                    if (durability)
                    {
                        // A broken item shows a full bar that flashes between red and transparent
                        // as sin(10·time) changes sign.
                        if (item.m_durability <= 0f) { one.bar.SetValue(1f); one.bar.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0, 0, 0, 0)); }
                        else { one.bar.SetValue(item.GetDurabilityPercentage()); one.bar.ResetColor(); }
                    }
                    var link = Links.ForItem(item);
                    // The slot shows the name of the animal only when the item's link has a tame.
                    tame = link != null && link.Tame != null ? link.Tame : null;
                }
                // Der Text wird nur neu gesetzt, wenn sich Stück, Tier oder Sperre ändern, und
                // sonst höchstens alle Viertelsekunde.
                if (!now && one.text != null && one.item == item && one.tame == tame && one.locked == locked) continue;
                one.item = item;
                one.tame = tame;
                one.locked = locked;
                // Locked slots show the level they open at, open slots the shortened animal name,
                // or nothing.
                string text = locked
                    ? GcLoc.Get("gclb_from", Levels[x])
                    : tame != null ? Short(tame.GetHoverName()) : "";
                // Unchanged text is left alone, so the label is only touched when what it shows
                // changes.
                if (text == one.text) continue;
                one.text = text;
                // The label is hidden while the text is empty.
                one.amount.gameObject.SetActive(text.Length > 0);
                one.amount.text = text;
            }
        }

        /// <summary>
        /// Turns the copied label into a top-left, unwrapped "Alt+n" text whose font is capped at
        /// 15.
        /// </summary>
        private static void Binding(TMP_Text binding, int slot)
        {
            binding.enabled = true;
            binding.text = "Alt+" + slot;
            binding.textWrappingMode = TextWrappingModes.NoWrap;
            binding.overflowMode = TextOverflowModes.Overflow;
            binding.fontSize = Mathf.Min(binding.fontSize, 15f);
            binding.alignment = TextAlignmentOptions.TopLeft;
            var tr = binding.rectTransform;
            tr.pivot = new Vector2(0f, 1f);
            tr.anchoredPosition = new Vector2(4f, -2f);
            tr.sizeDelta = new Vector2(56f, Gap);
        }

        private static string Short(string name)
        {
            string text = Localization.instance != null ? Localization.instance.Localize(name) : name;
            // Names up to nine characters stay whole; longer ones keep eight characters plus an
            // ellipsis, so a ten-letter name becomes eight letters and "…".
            return text.Length <= 9 ? text : text.Substring(0, 8) + "…";
        }

        // === Gitter im Inventar ===
        private static InventoryGrid grid;
        /// <summary>
        /// Element count seen on the last update; set to -1 when the grid is created so the first
        /// update relabels every element.
        /// </summary>
        private static int gridElements;

        /// <summary>
        /// The cloned inventory grid, or null until the inventory has been opened with the bar
        /// visible.
        /// </summary>
        internal static InventoryGrid Grid
        {
            get { return grid; }
        }

        // Die Leiste als eigenes Gitter im geöffneten Inventar, an derselben Stelle wie im Spiel;
        // gesperrte Plätze werden abgeblendet.
        internal static void UpdateGrid(InventoryGui gui, Player player)
        {
            // Uses the same visibility rule as Tick: no bar, or no open slot on an empty bar,
            // hides the grid.
            var inventory = Plugin.On ? Of(player) : null;
            if (inventory == null || Unlocked(player) == 0 && inventory.NrOfItems() == 0)
            {
                if (grid != null) grid.gameObject.SetActive(false);
                return;
            }
            if (!EnsureGrid(gui)) return;
            grid.gameObject.SetActive(true);
            var hotkeys = Hotkeys();
            if (hotkeys != null)
                ((RectTransform)grid.transform).anchoredPosition = Position(hotkeys);
            // Fills the elements from the bar, passing the dragged item along so the grid draws it
            // the way the game's grids do.
            grid.UpdateInventory(inventory, player, gui.m_dragItem);
            int unlocked = Unlocked(player);
            var elements = grid.m_elements;
            // Labels are only rewritten when the element count changes, since new elements come
            // from the prefab with its own text.
            bool fresh = elements.Count != gridElements;
            gridElements = elements.Count;
            foreach (var element in elements)
            {
                int x = element.Position.x;
                if (fresh)
                {
                    var number = element.transform.Find("binding")?.GetComponent<TMP_Text>();
                    if (number != null) Binding(number, x + 1);
                }
                bool locked = x >= unlocked;
                if (element.m_button != null && element.m_button.image != null)
                    element.m_button.image.color = locked ? new Color(1, 1, 1, 0.35f) : Color.white;
                if (locked)
                {
                    element.m_icon.color = new Color(0.5f, 0.5f, 0.5f, 0.8f);
                    // The lock tooltip is only set on empty slots; an occupied locked slot keeps
                    // the item's tooltip.
                    if (!element.m_used)
                    {
                        element.m_tooltip.m_topic = GcLoc.Get("gclb_tooltip_topic");
                        element.m_tooltip.m_text = GcLoc.Get("gclb_tooltip_locked", Levels[Mathf.Clamp(x, 0, Slots - 1)]);
                    }
                }
            }
        }

        /// <summary>
        /// Clones the player grid into the inventory root, removes the copied element children and
        /// pins the clone top-left so it can take the HUD's anchored position.
        /// </summary>
        private static bool EnsureGrid(InventoryGui gui)
        {
            if (grid != null) return true;
            if (gui.m_playerGrid == null || gui.m_inventoryRoot == null) return false;
            var go = UnityEngine.Object.Instantiate(gui.m_playerGrid.gameObject, gui.m_inventoryRoot, false);
            go.name = "GC_LeashBarGrid";
            var g = go.GetComponent<InventoryGrid>();
            foreach (Transform child in g.m_gridRoot) UnityEngine.Object.Destroy(child.gameObject);
            var tr = (RectTransform)go.transform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(0f, 1f);
            tr.pivot = new Vector2(0f, 1f);
            tr.sizeDelta = new Vector2(Slots * g.m_elementSpace, 64f);
            var groupGo = new GameObject("GC_LeashBarGroup", typeof(RectTransform));
            groupGo.transform.SetParent(go.transform, false);
            var group = groupGo.AddComponent<UIGroupHandler>();
            // Gives the clone its own inactive UIGroupHandler with priority -1000 in place of the
            // one copied from the player grid.
            group.m_groupPriority = -1000;
            group.SetActive(false);
            g.m_uiGroup = group;
            // Selection and release go to InventoryGui's own handlers, so dragging to and from the
            // bar follows the game's drag-and-drop path.
            g.m_onSelected = (gg, item, pos, mod) => gui.OnSelectedItem(gg, item, pos, mod);
            g.m_onReleased = (gg, item, pos) => gui.OnReleasedItem(gg, item, pos);
            // Right-click toggles equipping, the same action as the Alt keys.
            g.m_onRightClick = (gg, item, pos) => { if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.ToggleEquipped(item); };
            // Hover and touch moves between grids are left as no-ops for this grid.
            g.m_onEnter = (gg, pos) => { };
            g.OnMoveToLowerInventoryGrid = pos => { };
            g.OnMoveToUpperInventoryGrid = pos => { };
            g.OnSetTouchSelection = gg => { };
            g.CanDropDragOntoItem = gui.CanDropDragOntoItem;
            PanelDrag.Frame(go.transform, 14f);
            var mover = go.AddComponent<PanelDrag>();
            // Reading Offset first loads the stored value, so the first drag starts from the saved
            // offset and not from zero.
            mover.Moved = delta => { _ = Offset; offset += delta; };
            mover.Done = SaveOffset;
            // offsetRead is set so that Offset does not load the old config values again after a
            // reset.
            mover.Reset = () => { offset = Vector2.zero; offsetRead = true; SaveOffset(); };
            grid = g;
            // Forces UpdateGrid to treat its first pass as fresh and label every element.
            gridElements = -1;
            return true;
        }

        /// Beim Wechsel des Charakters die geladene Leiste vergessen.
        internal static void Forget(Player player)
        {
            // Clears the cache for the cached owner or the local player, so the next Of loads from
            // the new character's data.
            if (owner == player || player == Player.m_localPlayer) { owner = null; bar = null; }
        }
    }
}
