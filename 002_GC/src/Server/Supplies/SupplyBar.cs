/*
 * Keeps a separate 64-slot supply inventory for the local player that accepts only consumables and
 * ammunition, stores it in the player's custom data and adds its weight to the backpack's. Of
 * loads it lazily and caches it in owner and bar, and Forget clears that cache so the next Of
 * reloads it. On death, BeforeGrave applies the world's death keys and sets pendingGrave, which
 * IntoGrave then consumes to move the remaining items into the tombstone, each tagged with its
 * slot number. AfterMove reads that tag to put looted items back into their old slots. The
 * interface half clones the player grid into a scrollable panel under the inventory: UpdateGrid
 * builds it once through EnsureGrid, then runs Place, ShiftContainer and UpdateButtons in that
 * order, and Hide undoes the panel growth and the container shift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using GC.Shared;

namespace GC.Server.Supplies
{
    /// <summary>
    /// Plätze unter dem Inventar nur für Vorräte (Essen, Tränke, Mets, Munition), zählt zum
    /// Gewicht, kommt beim Tod mit ins Grab.
    /// </summary>
    internal static class SupplyBar
    {
        /// <summary>
        /// Index and Pos use this column count to convert between a grid position and a linear slot
        /// number, so slot 10 is (2,1).
        /// </summary>
        internal const int Width = 8;
        internal const int Rows = 8;
        /// <summary>
        /// The stored inventory is built at this full size whatever Slots says, so lowering that
        /// setting never drops items; they only become locked.
        /// </summary>
        internal const int MaxSlots = 64;
        internal const int DefaultSlots = 8;

        /// <summary>
        /// Custom-data key that holds the bar as base64; Save removes it when the bar is empty.
        /// </summary>
        const string DataKey = "gc_supplybar";

        /// <summary>
        /// These entries stay null until Init has run, and On, Count and Place read them without a
        /// check.
        /// </summary>
        internal static ConfigEntry<bool> Enabled = null;
        internal static ConfigEntry<int> SlotCount = null;
        internal static ConfigEntry<bool> KeepOne = null;
        internal static ConfigEntry<int> VisibleRows = null;
        internal static ManualLogSource Log = null;

        const float Gap = 6f;
        /// <summary>
        /// Width of the title column in grid element spaces; with an element space of 70 the label
        /// column is 91 units wide.
        /// </summary>
        const float LabelSlots = 1.3f;
        /// <summary>
        /// MaxScale and MinScale bound the scale at which the bar's cloned grid is drawn, as a
        /// fraction of the player grid's size.
        /// </summary>
        const float MaxScale = 0.85f;
        const float MinScale = 0.35f;
        /// <summary>
        /// Local height of the fill and store buttons; Place also reserves it below the visible
        /// rows.
        /// </summary>
        const float ButtonHeight = 30f;

        // Welteinstellungen zum Tod, nach ihrer Nummer im Spiel.
        const GlobalKeys KeepEquippedKey = (GlobalKeys)19;
        const GlobalKeys DeleteItemsKey = (GlobalKeys)20;
        const GlobalKeys DeleteUnequippedKey = (GlobalKeys)21;
        const GlobalKeys NoGraveKey = (GlobalKeys)23;

        /// <summary>
        /// Cache of the loaded bar for one player; IsBar, DropRefusal, AmmoScope and
        /// IsPlayerInventory compare against these fields directly, so they see no bar until Of has
        /// run.
        /// </summary>
        static Player owner;
        static Inventory bar;
        /// <summary>
        /// Maps a tombstone's container inventory to the tombstone without keeping either alive;
        /// AfterMove looks moves up here to tell whether they came out of a grave.
        /// </summary>
        static readonly ConditionalWeakTable<Inventory, TombStone> Graves = new ConditionalWeakTable<Inventory, TombStone>();
        /// <summary>
        /// Set by BeforeGrave and cleared by the next IntoGrave, which carries the dying player
        /// from one step to the other.
        /// </summary>
        static Player pendingGrave;

        /// <summary>
        /// Both the config switch and the module permission must be on. When off, DropRefusal
        /// rejects items coming into the bar, but taking items out still works.
        /// </summary>
        internal static bool On => Enabled.Value && ModVorratsleiste.Plugin.Module.Allowed;

        /// <summary>
        /// Must run before any other member reads the config entries or Log.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            Log = log;
            Enabled = Gc.BindSynced(config, "1 - Supply bar", "Enabled", true, "Ole, 03.11.2026: Plätze unter dem Inventar nur für Vorräte (Essen, Tränke, Mets, Munition), zählt zum Gewicht, kommt beim Tod mit ins Grab. Aus: nimmt nichts mehr an, Vorhandenes lässt sich herausnehmen.");
            SlotCount = Gc.BindSynced(config, "1 - Supply bar", "Slots", DefaultSlots, "Ole, 03./04.11.2026: so viele Vorratsplätze hat jeder Spieler, im Rucksack und in den Sätzen am Kleiderschrank gleichermaßen (1–64, Standard 8; je acht eine Reihe). Weniger: was in den übrigen Plätzen liegt, lässt sich nur noch herausnehmen.", new AcceptableValueRange<int>(1, MaxSlots));
            KeepOne = Gc.BindSynced(config, "1 - Supply bar", "KeepOneInChest", true, "Ole, 05.11.2026: Auffüllen nimmt von jeder Sorte höchstens alles bis auf ein Stück aus jeder Kiste (auch der offenen), damit die Kiste weiter weiß, was in sie gehört (Sortieren, Einlagern).");
            // Unlike the three entries above, this one uses Gc.Bind rather than Gc.BindSynced;
            // Place can still show fewer rows when the screen runs out of room.
            VisibleRows = Gc.Bind(config, "2 - Supply bar - Interface", "VisibleRows", 2, "Ole, 07.11.2026: So viele Reihen der Vorratsleiste zeigt das Inventar auf einmal, die übrigen per Scrollbalken oder Mausrad. Passt eine offene Kiste sonst nicht auf den Bildschirm, werden es weniger (mindestens eine). Nur für diesen Spieler.", new AcceptableValueRange<int>(1, Rows));
        }

        /// <summary>
        /// Row-major slot number: (3,2) gives 2 * 8 + 3 = 19.
        /// </summary>
        internal static int Index(Vector2i pos)
        {
            return pos.y * Width + pos.x;
        }

        /// <summary>
        /// Inverse of Index: 19 gives (19 % 8, 19 / 8) = (3,2).
        /// </summary>
        internal static Vector2i Pos(int index)
        {
            return new Vector2i(index % Width, index / Width);
        }

        /// <summary>
        /// Returns the bar only for the local player; it reloads from custom data when the player
        /// differs from the cached owner or after Forget cleared the cache.
        /// </summary>
        internal static Inventory Of(Player player)
        {
            // Any other player gets null, and every caller in this class treats null as having no
            // bar.
            if (player == null || player != Player.m_localPlayer)
            {
                return null;
            }
            if (owner != player || bar == null)
            {
                owner = player;
                bar = Load(player);
            }
            return bar;
        }

        static Inventory Load(Player player)
        {
            // Always an 8-by-8 grid of all 64 slots, independent of the Slots setting.
            Inventory bar = new Inventory("GC_SupplyBar", null, MaxSlots / 8, Width);
            // A missing or empty entry leaves the bar empty.
            if (player.m_customData.TryGetValue(DataKey, out string saved) && saved.Length > 0)
            {
                try
                {
                    bar.Load(new ZPackage(Convert.FromBase64String(saved)));
                    // Ausgerüstet gilt nur im laufenden Spiel — nach dem Laden nicht beim
                    // Equipment des Spielers auftauchen lassen.
                    foreach (var item in bar.GetAllItems())
                    {
                        item.m_equipped = false;
                    }
                }
                catch (Exception e)
                {
                    // The unreadable string is copied to a separate key first, because the next
                    // Save overwrites or removes DataKey and would otherwise lose it.
                    player.m_customData["gc_supplybar_kaputt"] = saved;
                    Log.LogWarning("Vorratsleiste: gespeicherter Stand nicht lesbar (" + e.Message + "), er liegt unter gc_supplybar_kaputt.");
                }
            }
            // Every change to the bar writes it back at once; the handler captures this player and
            // this inventory.
            bar.m_onChanged += delegate ()
            {
                Save(player, bar);
            };
            return bar;
        }

        /// <summary>
        /// Serialises the inventory into a ZPackage and stores it base64 encoded; an empty
        /// inventory removes the key instead, so no stale copy is left.
        /// </summary>
        internal static void Save(Player player, Inventory inventory)
        {
            if (inventory.NrOfItems() == 0)
            {
                player.m_customData.Remove(DataKey);
                return;
            }
            ZPackage package = new ZPackage();
            inventory.Save(package);
            player.m_customData[DataKey] = Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// Clears the cache when the given player is the cached owner or the local player, so the
        /// next Of loads fresh from custom data.
        /// </summary>
        internal static void Forget(Player player)
        {
            if (owner == player || player == Player.m_localPlayer)
            {
                owner = null;
                bar = null;
            }
        }

        /// <summary>
        /// Reference comparison with the cached bar; it is false for every inventory until Of has
        /// loaded one.
        /// </summary>
        internal static bool IsBar(Inventory inventory)
        {
            return inventory != null && inventory == bar;
        }

        /// <summary>
        /// Accepts consumables, ammo and non-equipable ammo; null items, items without shared data
        /// and quest items are refused.
        /// </summary>
        internal static bool Fits(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_shared.m_questItem)
            {
                return false;
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Ammo:
                    return true;
            }
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>null, wenn die Platzierung angenommen wird, sonst der Grund der Ablehnung.</summary>
        internal static string DropRefusal(Inventory target, Inventory from, ItemDrop.ItemData item, Vector2i pos)
        {
            // Moves that neither start nor end in the bar are not judged here.
            if (bar == null || (target != bar && from != bar))
            {
                return null;
            }
            ItemDrop.ItemData here = target.GetItemAt(pos.x, pos.y);
            // Dropping an item back onto its own slot is always allowed.
            if (here == item)
            {
                return null;
            }
            // Coming into the bar from elsewhere, the checks run in this order: bar off, slot
            // beyond Count, wrong kind. With Slots at 8, a drop at (0,1) has index 8 and is
            // refused as locked.
            if (target == bar && target != from)
            {
                if (!On)
                {
                    return GcLoc.Get("gcvl_off");
                }
                if (Index(pos) >= Count)
                {
                    return GcLoc.Get("gcvl_locked");
                }
                if (!Fits(item))
                {
                    return GcLoc.Get("gcvl_only");
                }
            }
            // Inside the bar, a locked slot is refused only if the item would move there, so items
            // already sitting in locked slots after a lower setting can stay put.
            if (target == bar && target == from && Index(pos) >= Count && pos != item.m_gridPos)
            {
                return GcLoc.Get("gcvl_locked");
            }
            // Dropping a bar item onto an occupied slot elsewhere would swap that item into the
            // bar, so it has to fit the bar's rules too.
            if (from == bar && target != bar && here != null && !Fits(here))
            {
                return GcLoc.Get("gcvl_only");
            }
            return null;
        }

        /// <summary>Schiebt einen Gegenstand aus der Leiste in die offene Kiste oder, ohne Kiste,
        /// in den Rucksack.</summary>
        internal static void QuickMove(InventoryGui gui, ItemDrop.ItemData item)
        {
            // Works only if the item is really in the local player's bar.
            Player player = Player.m_localPlayer;
            if (player == null || !(Of(player) is Inventory bar) || !bar.ContainsItem(item))
            {
                return;
            }
            // The item is unequipped before it leaves, so ammunition moved out of the bar does not
            // stay equipped.
            player.RemoveEquipAction(item);
            player.UnequipItem(item);
            // Goes to the open container if there is one, otherwise to the backpack.
            Inventory target = gui.m_currentContainer != null ? gui.m_currentContainer.GetInventory() : player.GetInventory();
            // Needs a free slot in the target; otherwise the player gets a message and the item
            // stays in the bar.
            if (!target.HaveEmptySlot())
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcvl_no_room"));
                return;
            }
            target.MoveItemToThis(bar, item);
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
        }

        /// <summary>Benutzen aus der Leiste: Munition wird an- oder abgelegt, alles andere
        /// gegessen oder getrunken.</summary>
        internal static void Use(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (item == null || player == null || !(Of(player) is Inventory bar) || !bar.ContainsItem(item))
            {
                return;
            }
            // Ammo is toggled rather than used, with Depth raised around the call so
            // AmmoScope.Active reports the player inventory as active meanwhile; the finally block
            // keeps the count balanced even if ToggleEquipped throws.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            {
                AmmoScope.Depth++;
                try
                {
                    player.ToggleEquipped(item);
                }
                finally
                {
                    AmmoScope.Depth--;
                }
                return;
            }
            // The bar is passed as the source inventory, so whatever is eaten or drunk is taken
            // from the bar.
            player.UseItem(bar, item, true);
        }

        /// <summary>
        /// Returns the bar's total weight only when asked about the local player's own backpack and
        /// 0 otherwise, so the weight is counted once, on that inventory.
        /// </summary>
        internal static float ExtraWeight(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            if (player != null && inventory == player.m_inventory && Of(player) is Inventory bar)
            {
                return bar.GetTotalWeight();
            }
            return 0f;
        }

        /// <summary>Wendet die Todesregeln der Welt auf die Leiste an; ist der Rucksack leer,
        /// wandert die Leiste hinein, damit überhaupt ein Grab entsteht.</summary>
        internal static void BeforeGrave(Player player)
        {
            ZoneSystem zones = ZoneSystem.instance;
            Inventory bar = Of(player);
            // Nothing to do when there is no bar, the bar is empty, there is no zone system or the
            // world disables graves; pendingGrave is then left unset.
            if (bar == null || bar.NrOfItems() == 0 || zones == null || zones.GetGlobalKey(NoGraveKey))
            {
                return;
            }
            bool keepEquipped = zones.GetGlobalKey(KeepEquippedKey);
            bool deleteUnequipped = zones.GetGlobalKey(DeleteUnequippedKey);
            // everything is true only when neither KeepEquippedKey nor DeleteUnequippedKey is set;
            // it decides whether equipped items are deleted as well.
            bool everything = !keepEquipped && !deleteUnequipped;
            // Example: with DeleteUnequippedKey set and KeepEquippedKey not, everything is false,
            // so only unequipped items are removed and equipped ammo stays. With only
            // DeleteItemsKey set, everything is true and equipped items are unequipped and removed
            // too.
            if (zones.GetGlobalKey(DeleteItemsKey) || deleteUnequipped)
            {
                // Iterates over a copy because RemoveItem changes the bar's item list.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bar.GetAllItems()))
                {
                    if (everything || !item.m_equipped)
                    {
                        if (item.m_equipped)
                        {
                            player.UnequipItem(item, false);
                        }
                        bar.RemoveItem(item);
                    }
                }
            }
            Inventory inventory = player.GetInventory();
            // With an empty backpack the unequipped bar items are moved into it so that a grave
            // gets made; equipped items are unequipped first unless KeepEquippedKey is set, and
            // items the backpack cannot take stay in the bar.
            if (inventory.NrOfItems() == 0)
            {
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bar.GetAllItems()))
                {
                    if (item.m_equipped && !keepEquipped)
                    {
                        player.UnequipItem(item, false);
                    }
                    if (!item.m_equipped && inventory.AddItem(item))
                    {
                        bar.RemoveItem(item);
                    }
                }
            }
            // Only reached when the bar held items and the world allows graves; IntoGrave reads it
            // next.
            pendingGrave = player;
        }

        /// <summary>Legt die Leiste mit ins Grab; jeder Gegenstand merkt sich seinen Platz.
        /// Reicht das Grab nicht, bekommt es eine Reihe mehr.</summary>
        internal static void IntoGrave(Inventory grave, Inventory original)
        {
            // pendingGrave is consumed exactly once; if the grave was not filled from this
            // player's backpack, nothing is added.
            Player player = pendingGrave;
            pendingGrave = null;
            if (player == null || original != player.GetInventory())
            {
                return;
            }
            // Tags already on items in the grave are cleared first, so only the bar items added
            // below carry a slot number.
            foreach (ItemDrop.ItemData item in grave.GetAllItems())
            {
                item.m_customData?.Remove(GraveSlotKey);
            }
            if (!(Of(player) is Inventory bar))
            {
                return;
            }
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bar.GetAllItems()))
            {
                // Equipped items and quest items stay in the bar.
                if (item.m_equipped || item.m_shared.m_questItem)
                {
                    continue;
                }
                // When the grave is full it gets one more row, which adds as many slots as the
                // grave is wide, so every remaining item has a place.
                if (!grave.HaveEmptySlot())
                {
                    grave.m_height++;
                }
                (item.m_customData ?? (item.m_customData = new Dictionary<string, string>()))[GraveSlotKey] = Index(item.m_gridPos).ToString(CultureInfo.InvariantCulture);
                // Before this call each item was tagged with its slot as invariant-culture text,
                // for example (3,2) as "19"; if AddItem fails the tag is removed again and the
                // item stays in the bar.
                if (grave.AddItem(item))
                {
                    bar.RemoveItem(item);
                }
                else
                {
                    item.m_customData.Remove(GraveSlotKey);
                }
            }
        }

        // Im Grab bleibt die Nummer des Platzes stehen — beim Herausnehmen kommt der
        // Gegenstand auf denselben wieder, nicht dorthin, wo Platz ist.
        const string GraveSlotKey = "gc_sb_slot";

        /// <summary>
        /// Tolerates a null item or missing custom data.
        /// </summary>
        internal static void ForgetSlot(ItemDrop.ItemData item)
        {
            item?.m_customData?.Remove(GraveSlotKey);
        }

        /// <summary>
        /// Remove comes before Add because ConditionalWeakTable.Add throws when the key is already
        /// present, so registering the same grave twice just replaces the entry.
        /// </summary>
        internal static void RememberGrave(TombStone tomb)
        {
            if (tomb.m_container != null && tomb.m_container.GetInventory() is Inventory inventory)
            {
                Graves.Remove(inventory);
                Graves.Add(inventory, tomb);
            }
        }

        /// <summary>Was aus einem Grab in den Rucksack kommt und eine Platznummer trägt, rückt
        /// zurück an seinen Platz in der Leiste — nur beim eigenen Grab; sonst wird die Nummer
        /// nur gelöscht.</summary>
        internal static void AfterMove(Inventory target, Inventory from)
        {
            Player player = Player.m_localPlayer;
            // Acts only on moves out of a remembered grave, and only when the local player has a
            // bar.
            if (player == null || !Graves.TryGetValue(from, out TombStone tomb) || tomb == null || !(Of(player) is Inventory bar))
            {
                return;
            }
            Inventory inventory = player.GetInventory();
            // Only moves into the backpack or the bar are handled.
            if (target != inventory && target != bar)
            {
                return;
            }
            bool mine = tomb.IsOwner();
            // Scans every item in the target, not just the one moved, over a copy because items
            // are removed and re-added below.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(target.GetAllItems()))
            {
                if (item.m_customData == null || !item.m_customData.TryGetValue(GraveSlotKey, out string code))
                {
                    continue;
                }
                // The tag is dropped from every tagged item, but the slot is restored only for the
                // player's own grave, only into the backpack, and only for a number from 0 to 63.
                item.m_customData.Remove(GraveSlotKey);
                if (!mine || target != inventory || !int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot) || slot < 0 || slot >= MaxSlots)
                {
                    continue;
                }
                Vector2i oldPos = item.m_gridPos;
                Vector2i slotPos = Pos(slot);
                // If the remembered slot is occupied, the two items swap: the occupant goes to the
                // item's old backpack position and the item goes into its bar slot.
                ItemDrop.ItemData there = bar.GetItemAt(slotPos.x, slotPos.y);
                if (there != null && !bar.RemoveItem(there))
                {
                    continue;
                }
                inventory.RemoveItem(item);
                // If the occupant does not fit into the backpack at that position, both items go
                // back where they were.
                if (there != null && !inventory.AddItem(there, oldPos))
                {
                    bar.AddItem(there, slotPos);
                    inventory.AddItem(item, oldPos);
                }
                else
                {
                    bar.AddItem(item, slotPos);
                }
            }
        }

        /// <summary>
        /// Null until EnsureGrid has built the panel.
        /// </summary>
        internal static InventoryGrid Grid => grid;

        /// <summary>Die eingestellte Zahl der Plätze, zwischen 1 und 64.</summary>
        internal static int Count => Mathf.Clamp(SlotCount.Value, 1, MaxSlots);

        /// <summary>
        /// Shows at least Count slots, and more where items lie beyond it: with Count 8 and an item
        /// at index 13, 14 slots are shown.
        /// </summary>
        internal static int Shown(Inventory inventory)
        {
            int shown = Count;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                shown = Math.Max(shown, Index(item.m_gridPos) + 1);
            }
            return Math.Min(shown, MaxSlots);
        }

        /// <summary>
        /// Panel pieces, all created once by EnsureGrid and reused on every later call.
        /// </summary>
        static InventoryGrid grid;
        static RectTransform line;
        static RectTransform viewport;
        static RectTransform content;
        static ScrollRect scroll;
        static Scrollbar scrollbar;
        static TMPro.TMP_Text label;
        static Button fillButton;
        static Button storeButton;
        static UITooltip fillTip;
        static UITooltip storeTip;
        /// <summary>
        /// UpdateButtons refreshes the tooltip texts only after this time has passed, at most every
        /// two seconds.
        /// </summary>
        static float tipsUntil;
        /// <summary>
        /// Fallback scrollbar width, replaced by the template's width when that is larger than 1.
        /// </summary>
        static float barWidth = 10f;
        /// <summary>
        /// Set while Place has changed the panel's offsets, so Hide knows to restore them.
        /// </summary>
        static bool panelGrown;
        /// <summary>
        /// The two ...Min fields hold the panel offsets before growth; the two ...Set fields hold
        /// the values Place last wrote, so a change made by someone else can be noticed.
        /// </summary>
        static Vector2 playerOffsetMin;
        static Vector2 playerGridOffsetMin;
        static Vector2 playerOffsetSet;
        static Vector2 playerGridOffsetSet;

        /// <summary>Zählt, ob gerade Munition aus der Leiste an- oder abgelegt wird.</summary>
        internal static class AmmoScope
        {
            /// <summary>
            /// Nesting count; Use and Enter raise it and Leave lowers it.
            /// </summary>
            internal static int Depth;

            /// <summary>
            /// Counts only for the local player while the bar is on and loaded, and returns whether
            /// it counted; the caller must pass that result to Leave.
            /// </summary>
            internal static bool Enter(Character character)
            {
                if (character == null || character != Player.m_localPlayer || !On || Of(Player.m_localPlayer) == null)
                {
                    return false;
                }
                Depth++;
                return true;
            }

            internal static void Leave(bool entered)
            {
                if (entered)
                {
                    // Never drops below zero.
                    Depth = Math.Max(0, Depth - 1);
                }
            }

            /// <summary>
            /// True only while a toggle is in progress and the inventory is the bar owner's
            /// backpack.
            /// </summary>
            internal static bool Active(Inventory inventory)
            {
                return Depth > 0 && IsPlayerInventory(inventory);
            }

            internal static bool InBar(ItemDrop.ItemData item)
            {
                // Checks the bar's item list directly, without loading the bar.
                return item != null && bar != null && bar.m_inventory.Contains(item);
            }
        }

        /// <summary>
        /// Compares with the cached owner's backpack, so it is false before Of has loaded a bar.
        /// </summary>
        static bool IsPlayerInventory(Inventory inventory)
        {
            return owner != null && bar != null && inventory == owner.m_inventory;
        }

        internal static void UpdateGrid(InventoryGui gui, Player player)
        {
            Inventory inventory = Of(player);
            // The bar stays visible while switched off as long as it still holds items, so they
            // can be taken out.
            if (inventory == null || (!On && inventory.NrOfItems() == 0))
            {
                Hide(gui);
                return;
            }
            // When the player grid is not there yet, nothing is drawn on this call.
            if (!EnsureGrid(gui))
            {
                return;
            }
            line.gameObject.SetActive(true);
            grid.UpdateInventory(inventory, player, gui.m_dragItem);
            int shown = Shown(inventory);
            // Slots beyond Shown are hidden; locked ones are drawn at alpha 0.35, and empty ones
            // get a tooltip saying whether the bar is off, the slot is locked, or how to use it.
            foreach (InventoryElement element in grid.m_elements)
            {
                int index = Index(element.Position);
                bool active = index < shown;
                if (element.gameObject.activeSelf != active)
                {
                    element.gameObject.SetActive(active);
                }
                // Die Tastenbelegung der Schnellleiste gehört nicht zu diesen Feldern.
                TMPro.TMP_Text binding = element.transform.Find("binding")?.GetComponent<TMPro.TMP_Text>();
                if (binding != null && binding.enabled)
                {
                    binding.enabled = false;
                }
                bool locked = !On || index >= Count;
                if (element.m_button != null && element.m_button.image != null)
                {
                    element.m_button.image.color = locked ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
                }
                if (!element.m_used)
                {
                    element.m_tooltip.m_topic = GcLoc.Get("gcvl_title");
                    element.m_tooltip.m_text = GcLoc.Get(!On ? "gcvl_off" : (locked ? "gcvl_locked" : "gcvl_help"));
                }
            }
            // Place runs before ShiftContainer because it changes the panel offsets that
            // ShiftContainer measures the container against.
            Place(gui, shown);
            ShiftContainer(gui);
            UpdateButtons(inventory);
        }

        /// <summary>Legt die Leiste unter die Felder des Spielerinventars, skaliert sie auf die
        /// verfügbare Breite und zeigt so viele Reihen, wie unter dem Inventar Platz haben;
        /// reicht das Panel nicht bis unter die Leiste, wächst es nach unten.</summary>
        static void Place(InventoryGui gui, int shown)
        {
            RectTransform player = gui.m_player;
            RectTransform playerGrid = (RectTransform)gui.m_playerGrid.transform;
            // Die Ausgangswerte neu merken, außer sie stammen noch vom eigenen letzten Wachstum.
            if (!panelGrown || player.offsetMin != playerOffsetSet)
            {
                playerOffsetMin = player.offsetMin;
            }
            if (!panelGrown || playerGrid.offsetMin != playerGridOffsetSet)
            {
                playerGridOffsetMin = playerGrid.offsetMin;
            }
            panelGrown = true;
            // The panel is set back to its base offsets before measuring, so growth from earlier
            // calls does not add up.
            player.offsetMin = playerOffsetMin;
            playerGrid.offsetMin = playerGridOffsetMin;
            Vector3[] corners = new Vector3[4];
            float left = float.MaxValue;
            float right = float.MinValue;
            float top = float.MaxValue;
            // Finds the active player grid elements' left, right and lowest bottom edges in world
            // space; corners[0] is bottom-left and corners[2] is top-right, and top ends up
            // holding the lowest bottom edge.
            foreach (InventoryElement element in gui.m_playerGrid.m_elements)
            {
                if (!element.gameObject.activeInHierarchy)
                {
                    continue;
                }
                ((RectTransform)element.transform).GetWorldCorners(corners);
                left = Mathf.Min(left, corners[0].x);
                right = Mathf.Max(right, corners[2].x);
                top = Mathf.Min(top, corners[0].y);
            }
            // With no active elements there is nothing to align to; only the current offsets are
            // recorded.
            if (left == float.MaxValue)
            {
                playerOffsetSet = player.offsetMin;
                playerGridOffsetSet = playerGrid.offsetMin;
                return;
            }
            RectTransform line = SupplyBar.line;
            // World units per local unit of the bar; the floor avoids division by zero.
            float scale = Mathf.Max(0.0001f, line.lossyScale.x);
            float elementSpace = grid.m_elementSpace;
            float spacing = elementSpace * scale;
            float titleWidth = LabelSlots * spacing;
            int cols = Math.Min(shown, Width);
            // Rounds up to whole rows: 14 shown slots give 2 rows across min(14, 8) = 8 columns.
            int rowsTotal = (shown + Width - 1) / Width;
            float barTop = top - Gap * scale;
            float barSpace = (rowsTotal > 1 && scrollbar != null) ? (barWidth + Gap) * scale : 0f;
            // Fits the columns into the width left after label and scrollbar. Example: 560 world
            // units wide, spacing 70 and label 91 with no scrollbar give (560 - 91) / (8 * 70) =
            // 0.84, inside 0.35 to 0.85.
            float scaleFit = Mathf.Clamp(Mathf.Min(MaxScale, (right - left - titleWidth - barSpace) / (cols * spacing)), MinScale, MaxScale);
            float row = elementSpace * scaleFit;
            // So viele Reihen zeigen, wie eingestellt und unter dem Inventar noch Platz ist,
            // der Rest per Scrollbalken.
            int visibleRows = Math.Min(rowsTotal, Mathf.Clamp(VisibleRows.Value, 1, Rows));
            float? limit = ScreenBottom(player);
            if (limit.HasValue)
            {
                // Keeps a scaled 48 units plus the open container's height free above the screen
                // bottom; each row needs row * scale world units.
                float below = 48f * scale + ContainerHeight(gui);
                int fits = Mathf.FloorToInt((barTop - below - limit.Value) / (row * scale));
                // At least one row is shown, even if none fit.
                visibleRows = Math.Max(1, Math.Min(visibleRows, fits));
            }
            bool scrolling = rowsTotal > visibleRows;
            float height = visibleRows * row;
            float width = cols * row;
            float total = height + Gap + ButtonHeight;
            line.position = new Vector3(left, barTop, line.position.z);
            // Sizes are written in local units, so the world width is divided back by scale.
            line.sizeDelta = new Vector2((right - left) / scale, total);
            RectTransform title = label.rectTransform;
            title.anchoredPosition = Vector2.zero;
            title.sizeDelta = new Vector2(LabelSlots * elementSpace - Gap, row);
            float pad = LabelSlots * elementSpace;
            viewport.anchoredPosition = new Vector2(pad, 0);
            viewport.sizeDelta = new Vector2(width, height);
            content.sizeDelta = new Vector2(width, rowsTotal * row);
            RectTransform gridRect = (RectTransform)grid.transform;
            gridRect.localScale = new Vector3(scaleFit, scaleFit, 1f);
            gridRect.anchoredPosition = Vector2.zero;
            scroll.vertical = scrolling;
            scroll.scrollSensitivity = row;
            // Without scrolling the content is reset to the top, so no row stays scrolled out of
            // view.
            if (!scrolling && content.anchoredPosition != Vector2.zero)
            {
                content.anchoredPosition = Vector2.zero;
            }
            if (scrollbar != null)
            {
                if (scrollbar.gameObject.activeSelf != scrolling)
                {
                    scrollbar.gameObject.SetActive(scrolling);
                }
                RectTransform scrollbarRect = (RectTransform)scrollbar.transform;
                // The scrollbar sits right of the viewport, half a gap away.
                scrollbarRect.anchoredPosition = new Vector2(pad + width + Gap / 2, 0);
                scrollbarRect.sizeDelta = new Vector2(barWidth, height);
            }
            float buttonX = LabelSlots * elementSpace;
            // The two buttons share the width to the right of the label column, with one gap
            // between them.
            float buttonWidth = ((right - left) / scale - buttonX - Gap) / 2;
            PlaceButton(fillButton, buttonX, -(height + Gap), buttonWidth);
            PlaceButton(storeButton, buttonX + buttonWidth + Gap, -(height + Gap), buttonWidth);
            player.GetWorldCorners(corners);
            // How far the panel's bottom edge lies above the bar's bottom plus a scaled 12-unit
            // margin; a positive value grows the panel downward by that much, converted into its
            // parent's units.
            float overflow = corners[0].y - (barTop - total * scale - 12f * scale);
            if (overflow > 0)
            {
                float playerParentScale = Mathf.Max(0.0001f, player.parent != null ? player.parent.lossyScale.y : 1f);
                player.offsetMin = playerOffsetMin - new Vector2(0, overflow / playerParentScale);
                // A vertically stretched grid would grow along with the panel, so its bottom
                // offset is raised by the same amount to keep its size.
                if (!Mathf.Approximately(playerGrid.anchorMin.y, playerGrid.anchorMax.y))
                {
                    float gridParentScale = Mathf.Max(0.0001f, playerGrid.parent != null ? playerGrid.parent.lossyScale.y : 1f);
                    playerGrid.offsetMin = playerGridOffsetMin + new Vector2(0, overflow / gridParentScale);
                }
            }
            // Recorded so the next Place can tell whether these values are still its own.
            playerOffsetSet = player.offsetMin;
            playerGridOffsetSet = playerGrid.offsetMin;
        }

        /// <summary>
        /// Places a button in the bar's local space with a minimum width of 40; without a button it
        /// does nothing.
        /// </summary>
        static void PlaceButton(Button button, float x, float y, float width)
        {
            if (button == null)
            {
                return;
            }
            RectTransform rect = (RectTransform)button.transform;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(Mathf.Max(40f, width), ButtonHeight);
        }

        /// <summary>Die Unterkante des Bildschirms mit etwas Abstand, in denselben Einheiten wie
        /// die Feldkanten.</summary>
        static float? ScreenBottom(RectTransform panel)
        {
            // Returns null when the panel has no canvas; otherwise the bottom of the root canvas
            // plus one scaled gap.
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            if (canvas == null || !(canvas.rootCanvas.transform is RectTransform root))
            {
                return null;
            }
            Vector3[] corners = new Vector3[4];
            root.GetWorldCorners(corners);
            return corners[0].y + Gap * panel.lossyScale.y;
        }

        /// <summary>
        /// Zero when no container is open or its panel is inactive; otherwise its world height plus
        /// one scaled gap.
        /// </summary>
        static float ContainerHeight(InventoryGui gui)
        {
            RectTransform container = gui.m_container;
            if (gui.m_currentContainer == null || container == null || !container.gameObject.activeInHierarchy)
            {
                return 0f;
            }
            Vector3[] corners = new Vector3[4];
            container.GetWorldCorners(corners);
            return corners[1].y - corners[0].y + Gap * container.lossyScale.y;
        }

        /// <summary>
        /// The container's position before the first shift, which every run starts from and
        /// RestoreContainer returns to.
        /// </summary>
        static Vector2 containerPos;
        static bool containerShifted;

        // Die offene Kiste rückt mit, die Umrahmung und alles nebenan bleibt.
        // Vor jedem Lauf von der ungeschobenen Stelle aus — sonst schwimmt sie,
        // wenn das Maß nach dem Schieben ein anderes ist.
        static void ShiftContainer(InventoryGui gui)
        {
            // With no open container the earlier position is restored and nothing is shifted.
            RectTransform container = gui.m_container;
            if (gui.m_currentContainer == null || !container.gameObject.activeInHierarchy)
            {
                RestoreContainer(gui);
                return;
            }
            if (!containerShifted)
            {
                containerShifted = true;
                containerPos = container.anchoredPosition;
            }
            container.anchoredPosition = containerPos;
            Vector3[] corners = new Vector3[4];
            container.GetWorldCorners(corners);
            Vector3[] playerCorners = new Vector3[4];
            gui.m_player.GetWorldCorners(playerCorners);
            // Pushes the container down until its top is one gap below the player panel's bottom,
            // but not beyond the screen bottom.
            float shift = Mathf.Max(0f, corners[1].y - (playerCorners[0].y - Gap * gui.m_player.lossyScale.y));
            float? limit = ScreenBottom(container);
            if (limit.HasValue)
            {
                shift = Mathf.Min(shift, corners[0].y - limit.Value);
            }
            if (!Mathf.Approximately(shift, 0f))
            {
                container.position -= new Vector3(0, shift);
            }
        }

        /// <summary>
        /// Puts the container back only if it was shifted.
        /// </summary>
        static void RestoreContainer(InventoryGui gui)
        {
            if (containerShifted)
            {
                containerShifted = false;
                gui.m_container.anchoredPosition = containerPos;
            }
        }

        /// <summary>
        /// Deactivates the bar, then restores the container and the panel offsets; with a null gui
        /// only the bar is deactivated.
        /// </summary>
        internal static void Hide(InventoryGui gui)
        {
            if (line != null)
            {
                line.gameObject.SetActive(false);
            }
            if (gui == null)
            {
                return;
            }
            RestoreContainer(gui);
            if (panelGrown)
            {
                panelGrown = false;
                gui.m_player.offsetMin = playerOffsetMin;
                ((RectTransform)gui.m_playerGrid.transform).offsetMin = playerGridOffsetMin;
            }
        }

        /// <summary>Baut die Leiste einmalig unter dem Spielerinventar auf: Beschriftung, ein
        /// scrollbarer Ausschnitt mit einer Kopie des Spielergitters und die beiden Knöpfe.</summary>
        static bool EnsureGrid(InventoryGui gui)
        {
            // Returns true once everything is built; false when the player grid or panel is
            // missing, in which case nothing is created.
            if (grid != null && line != null)
            {
                return true;
            }
            if (gui.m_playerGrid == null || gui.m_player == null)
            {
                return false;
            }
            // Every piece below is anchored and pivoted at the top-left, so Place can position
            // them by offsets from the bar's top-left corner.
            GameObject holder = new GameObject("GC_SupplyBar", typeof(RectTransform));
            holder.transform.SetParent(gui.m_player, false);
            line = (RectTransform)holder.transform;
            line.anchorMin = line.anchorMax = new Vector2(0f, 1f);
            line.pivot = new Vector2(0f, 1f);
            GameObject titleRoot = new GameObject("GC_SupplyBarTitle", typeof(RectTransform));
            titleRoot.transform.SetParent(line, false);
            TMPro.TextMeshProUGUI title = titleRoot.AddComponent<TMPro.TextMeshProUGUI>();
            TMPro.TMP_Text source = gui.m_containerName;
            title.font = source.font;
            title.fontSharedMaterial = source.fontSharedMaterial;
            title.color = source.color;
            title.enableAutoSizing = true;
            title.fontSizeMax = 22f;
            title.fontSizeMin = 12f;
            title.alignment = TMPro.TextAlignmentOptions.Left;
            title.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            title.raycastTarget = false;
            // Ein Doppelpunkt ans Ende, damit der Titel neben den Feldern wie eine Beschriftung steht.
            title.text = GcLoc.Get("gcvl_title") + ":";
            RectTransform titleRect = title.rectTransform;
            titleRect.anchorMin = titleRect.anchorMax = new Vector2(0f, 1f);
            titleRect.pivot = new Vector2(0f, 1f);
            label = title;
            GameObject viewRoot = new GameObject("GC_SupplyBarView", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            viewRoot.transform.SetParent(line, false);
            viewport = (RectTransform)viewRoot.transform;
            viewport.anchorMin = viewport.anchorMax = new Vector2(0f, 1f);
            viewport.pivot = new Vector2(0f, 1f);
            viewRoot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            GameObject contentRoot = new GameObject("GC_SupplyBarContent", typeof(RectTransform));
            contentRoot.transform.SetParent(viewport, false);
            content = (RectTransform)contentRoot.transform;
            content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 1f);
            scroll = viewRoot.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement without inertia stops scrolling at the first and last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            Scrollbar barTemplate = gui.m_containerGrid != null ? gui.m_containerGrid.m_scrollbar : null;
            // Der Balken der Kiste dient als Vorlage; seine eigenen Verknüpfungen werden abgeschaltet.
            if (barTemplate != null)
            {
                GameObject scrollRoot = UnityEngine.Object.Instantiate(barTemplate.gameObject, line, false);
                scrollRoot.name = "GC_SupplyBarScrollbar";
                scrollbar = scrollRoot.GetComponent<Scrollbar>();
                // The clone copies the template's listeners too, so its persistent ones are
                // switched off and its runtime ones removed; otherwise moving this bar would also
                // act on the container's grid.
                for (int i = 0; i < scrollbar.onValueChanged.GetPersistentEventCount(); i++)
                {
                    scrollbar.onValueChanged.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
                }
                scrollbar.onValueChanged.RemoveAllListeners();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                float width = ((RectTransform)barTemplate.transform).rect.width;
                barWidth = width > 1 ? width : 10f;
                RectTransform scrollbarRect = (RectTransform)scrollRoot.transform;
                scrollbarRect.anchorMin = scrollbarRect.anchorMax = new Vector2(0f, 1f);
                scrollbarRect.pivot = new Vector2(0f, 1f);
                scroll.verticalScrollbar = scrollbar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }
            // Copy of the player grid whose own scroll views are disabled and whose cloned
            // elements are destroyed, so UpdateInventory creates elements for the bar.
            GameObject gridRoot = UnityEngine.Object.Instantiate(gui.m_playerGrid.gameObject, content, false);
            gridRoot.name = "GC_SupplyBarGrid";
            foreach (ScrollRect template in gridRoot.GetComponentsInChildren<ScrollRect>(true))
            {
                template.enabled = false;
            }
            InventoryGrid inventoryGrid = gridRoot.GetComponent<InventoryGrid>();
            foreach (Transform child in inventoryGrid.m_gridRoot)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            RectTransform rect = (RectTransform)gridRoot.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Sized for the full 8-by-8 grid; the viewport shows only part of it.
            rect.sizeDelta = new Vector2(Width * inventoryGrid.m_elementSpace, Rows * inventoryGrid.m_elementSpace);
            GameObject groupRoot = new GameObject("GC_SupplyBarGroup", typeof(RectTransform));
            groupRoot.transform.SetParent(gridRoot.transform, false);
            // The grid gets its own inactive UI group with a low priority instead of the player
            // grid's cloned one.
            UIGroupHandler group = groupRoot.AddComponent<UIGroupHandler>();
            group.m_groupPriority = -1000;
            group.SetActive(false);
            inventoryGrid.m_uiGroup = group;
            // Select and release go through the game's own inventory handlers, so dragging in and
            // out works as with other grids; right click calls Use, and the navigation callbacks
            // do nothing.
            inventoryGrid.m_onSelected = (g, item, pos, mod) => gui.OnSelectedItem(g, item, pos, mod);
            inventoryGrid.m_onReleased = (g, item, pos) => gui.OnReleasedItem(g, item, pos);
            inventoryGrid.m_onRightClick = (g, item, pos) => Use(item);
            inventoryGrid.m_onEnter = (g, pos) => { };
            inventoryGrid.OnMoveToLowerInventoryGrid = (pos) => { };
            inventoryGrid.OnMoveToUpperInventoryGrid = (pos) => { };
            inventoryGrid.OnSetTouchSelection = (g) => { };
            inventoryGrid.CanDropDragOntoItem = gui.CanDropDragOntoItem;
            SupplyBar.grid = inventoryGrid;
            // Buttons are made only if there is a take-all button to clone.
            if (gui.m_takeAllButton != null)
            {
                UITooltip template = gui.m_playerGrid.m_elementPrefab != null ? gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
                fillButton = MakeButton(gui, "GC_SupplyFill", "gcvl_fill", true, template, out fillTip);
                storeButton = MakeButton(gui, "GC_SupplyStore", "gcvl_store", false, template, out storeTip);
            }
            return true;
        }

        /// <summary>
        /// Clicking starts SupplyChests with fill true for the fill button and false for the store
        /// button; the tooltip is added only when the element tooltip template has a prefab.
        /// </summary>
        static Button MakeButton(InventoryGui gui, string name, string key, bool fill, UITooltip template, out UITooltip tooltip)
        {
            Button button = GcUi.CloneButton(gui.m_takeAllButton, line, name, GcLoc.Get(key), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(120f, ButtonHeight), delegate ()
            {
                SupplyChests.Start(fill);
            });
            tooltip = null;
            // Der Tooltip-Rahmen des Spiels, wie bei den Feldern des Inventars.
            if (template != null && template.m_tooltipPrefab != null)
            {
                tooltip = button.GetComponent<UITooltip>();
                if (tooltip == null)
                {
                    tooltip = button.gameObject.AddComponent<UITooltip>();
                }
                tooltip.m_tooltipPrefab = template.m_tooltipPrefab;
                tooltip.m_topic = GcLoc.Get(key + "_topic");
            }
            return button;
        }

        static void UpdateButtons(Inventory inventory)
        {
            // Filling needs the bar on; storing works even while it is off, as long as the bar
            // holds items; neither works while SupplyChests is busy.
            bool importOn = On && !SupplyChests.Busy;
            bool exportOn = !SupplyChests.Busy && inventory.NrOfItems() > 0;
            if (fillButton != null && fillButton.interactable != importOn)
            {
                fillButton.interactable = importOn;
            }
            if (storeButton != null && storeButton.interactable != exportOn)
            {
                storeButton.interactable = exportOn;
            }
            // Tooltip texts are rebuilt at most every two seconds of unscaled time.
            if (Time.unscaledTime < tipsUntil)
            {
                return;
            }
            tipsUntil = Time.unscaledTime + 2f;
            if (fillTip != null)
            {
                fillTip.m_text = GcLoc.Get("gcvl_fill_help", SupplyChests.Reach(true));
            }
            if (storeTip != null)
            {
                storeTip.m_text = GcLoc.Get("gcvl_store_help", SupplyChests.Reach(false));
            }
        }
    }
}
