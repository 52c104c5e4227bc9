/*
 * Fills supply bar slots from, or stores the bar's items into, the open chest and the nearby
 * chests found through ValheimPlus's GetNearbyChests. That method is looked up by reflection,
 * together with the CraftFromChest and AutoStack settings. Start asks every candidate chest not
 * owned here by calling StackAll. A coroutine, Run, then waits for the answers that
 * SupplyChestReplyPatch routes through Reply, and moves items only in chests that are now owned
 * locally. The static fields hold the state of one sweep at a time, and the sweep counter lets a
 * newer Start retire an older coroutine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Supplies
{
    /// <summary>
    /// Auffüllen und Einlagern aus allen Kisten in Reichweite. ValheimPlus
    /// bestimmt Suche, Reichweite und Wappenregel. Vor dem Bewegen wird jede
    /// fremde Kiste angefragt; eine antwortlose Kiste kostet die ganze
    /// Wartezeit. In Kisten aus der Umgebung wird nur eingelagert, was sie
    /// schon enthalten.
    /// </summary>
    internal static class SupplyChests
    {
        /// <summary>
        /// Found once by Resolve. It stays null without ValheimPlus or without a matching
        /// GetNearbyChests, and then Rules returns false and a sweep uses only the open chest.
        /// </summary>
        private static MethodInfo nearby;
        private static PropertyInfo configCurrent;
        /// <summary>
        /// Set before the lookup, so a failed lookup is not retried and its warning is logged only
        /// once.
        /// </summary>
        private static bool resolved;
        /// <summary>
        /// Marks a sweep in progress. Busy also requires runningUntil, so the flag expires even if
        /// Run never reaches its end.
        /// </summary>
        private static bool running;
        private static float runningUntil;
        /// <summary>
        /// Incremented by each Start. A Run whose id no longer matches leaves running and the items
        /// alone.
        /// </summary>
        private static int sweep;
        /// <summary>
        /// Replies that arrive after this time pass through to the game's own handler.
        /// </summary>
        private static float askedUntil;
        /// <summary>
        /// Counts the chests that declined, timed out, threw while being asked, or granted without
        /// becoming owned. Report shows this number.
        /// </summary>
        private static int refused;
        /// <summary>
        /// Holds the chests that were asked and have not answered yet. Run waits while this set is
        /// non-empty.
        /// </summary>
        private static readonly HashSet<Container> Pending = new HashSet<Container>();
        /// <summary>
        /// Holds the chests that answered yes and are waiting to become owned here.
        /// </summary>
        private static readonly HashSet<Container> Granted = new HashSet<Container>();
        /// <summary>
        /// Holds every chest asked in this sweep until its first reply. It outlives Pending up to
        /// askedUntil, so late replies are still swallowed.
        /// </summary>
        private static readonly HashSet<Container> Asked = new HashSet<Container>();

        internal static bool Busy => running && Time.time < runningUntil;

        /// <summary>
        /// Looks for a public static GetNearbyChests with at least three parameters whose first
        /// parameter takes a GameObject. Candidates later fills those parameters by position.
        /// </summary>
        private static void Resolve()
        {
            if (resolved) return;
            resolved = true;
            if (!Gc.VPlusLoaded) return;
            var inventoryAssistant = AccessTools.TypeByName("ValheimPlus.InventoryAssistant");
            nearby = inventoryAssistant?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "GetNearbyChests" && m.GetParameters().Length >= 3
                                     && m.GetParameters()[0].ParameterType == typeof(GameObject));
            configCurrent = AccessTools.Property(
                AccessTools.TypeByName("ValheimPlus.Configurations.Configuration"), "Current");
            if (nearby == null || configCurrent == null)
                SupplyBar.Log.LogWarning("Vorratsleiste: Kistensuche von ValheimPlus nicht gefunden, " +
                                         "Auffüllen und Einlagern nutzen nur die offene Kiste.");
        }

        /// <summary>
        /// Returns the named settings object from Configuration.Current. It returns null when
        /// ValheimPlus is absent, when either property is missing, or when reading throws.
        /// </summary>
        private static object Section(string name)
        {
            Resolve();
            try
            {
                var current = configCurrent?.GetValue(null);
                return current == null ? null : AccessTools.Property(current.GetType(), name)?.GetValue(current);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the property's value only if it is a T; a missing property or a value of another
        /// type yields fallback. section must not be null, which the callers check first.
        /// </summary>
        private static T Read<T>(object section, string name, T fallback)
        {
            return AccessTools.Property(section.GetType(), name)?.GetValue(section) is T value
                ? value
                : fallback;
        }

        /// <summary>
        /// The defaults are set first, so the out values can be used even when the method returns
        /// false: filling uses range 20 with vehicles, storing uses range 10 without them, and the
        /// ward check is on. The result is the section's IsEnabled. A missing section, a missing
        /// chest search or a throw gives false.
        /// </summary>
        internal static bool Rules(bool fill, out float range, out bool checkWard, out bool vehicles)
        {
            range = fill ? 20f : 10f;
            checkWard = true;
            vehicles = fill;
            var section = Section(fill ? "CraftFromChest" : "AutoStack");
            if (section == null || nearby == null) return false;
            try
            {
                // The configured range is clamped to 1..50, so 80 becomes 50 and 0 becomes 1. The
                // ward flag is inverted because the setting is read as an ignore flag.
                range = Mathf.Clamp(Read(section, fill ? "range" : "autoStackAllRange", range), 1f, 50f);
                checkWard = !Read(section, fill ? "ignorePrivateAreaCheck"
                    : "autoStackAllIgnorePrivateAreaCheck", false);
                return Read(section, "IsEnabled", false);
            }
            catch { return false; }
        }

        /// <summary>
        /// Gives the reply wait in seconds from AutoStack's replyTimeout, clamped to 0.25..5. It
        /// falls back to 1 when the section is absent or unreadable.
        /// </summary>
        private static float Timeout()
        {
            var section = Section("AutoStack");
            try { return section != null
                ? Mathf.Clamp(Read(section, "replyTimeout", 1f), 0.25f, 5f)
                : 1f; }
            catch { return 1f; }
        }

        /// <summary>
        /// Shows the range with no decimals, so 12.6 reads as "13", or shows the off text when
        /// Rules returns false.
        /// </summary>
        internal static string Reach(bool fill)
        {
            return Rules(fill, out var range, out _, out _)
                ? GcLoc.Get(fill ? "gcvl_reach_fill" : "gcvl_reach_store", range.ToString("0"))
                : GcLoc.Get(fill ? "gcvl_reach_fill_off" : "gcvl_reach_store_off");
        }

        internal static void Start(bool fill)
        {
            var player = Player.m_localPlayer;
            // No new sweep can start while one is running or before the previous one has expired.
            if (Busy || player == null || player.IsDead()) return;
            var inventory = SupplyBar.Of(player);
            // Storing works even while the bar is off; only filling needs SupplyBar.On.
            if (inventory == null || (fill && !SupplyBar.On)) return;
            var gui = InventoryGui.instance;
            // Clears any item being dragged before the inventories change.
            if (gui != null && gui.m_dragGo != null) gui.SetupDragItem(null, null, 1);
            var open = OpenChest(gui);
            var chests = new List<Container>();
            // When the ValheimPlus rules are missing or disabled, chests stays empty and only the
            // open chest takes part.
            if (Rules(fill, out var range, out var checkWard, out var vehicles))
                chests = Candidates(player, inventory, open, fill, range, checkWard, vehicles);
            // Bumping sweep and clearing the sets starts a fresh sweep. An older Run sees the new
            // id and quits without touching this state.
            sweep++;
            running = true;
            refused = 0;
            Pending.Clear();
            Granted.Clear();
            Asked.Clear();
            var timeout = Timeout();
            // With the default timeout of 1, Busy lasts at most 3 seconds and replies are caught
            // for 8 seconds. At the maximum of 5, these become 11 and 20 seconds. runningUntil
            // covers both waits in Run plus some slack.
            runningUntil = Time.time + 2f * timeout + 1f;
            askedUntil = Time.time + 3f * timeout + 5f;
            // Erst fragen, dann warten: alle Kisten werden zugleich angefragt.
            foreach (var chest in chests)
            {
                // A chest already owned here needs no answer. It stays in chests and Run uses it
                // directly.
                if (Owned(chest)) continue;
                Pending.Add(chest);
                Asked.Add(chest);
                // If the request throws, the chest's bookkeeping is undone and the chest counts as
                // refused, so Run does not wait on it.
                try { chest.StackAll(); }
                catch (Exception error)
                {
                    Pending.Remove(chest);
                    Asked.Remove(chest);
                    refused++;
                    SupplyBar.Log.LogWarning($"Vorratsleiste: Kiste {chest.name} nicht angefragt: {error.Message}");
                }
            }
            // The coroutine runs on the player, so it ends if the player's GameObject is
            // destroyed, and Busy then expires at runningUntil.
            player.StartCoroutine(Run(sweep, player, fill, open, chests, timeout));
        }

        private static System.Collections.IEnumerator Run(int id, Player player, bool fill, Container open,
            List<Container> chests, float timeout)
        {
            // The first wait lasts up to timeout for all answers and checks once per frame.
            var until = Time.time + timeout;
            while (Pending.Count > 0 && Time.time < until) yield return null;
            // Chests still pending count as refused. Because Pending is cleared, a later Reply for
            // such a chest is swallowed without being counted.
            refused += Pending.Count;
            Pending.Clear();
            // Zugesagte Kisten abwarten, bis sie hier in Besitz sind.
            until = Time.time + timeout;
            while (Time.time < until && Granted.Any(chest => !Owned(chest))) yield return null;
            // A newer sweep has taken over, so this run leaves that sweep's state untouched.
            if (id != sweep) yield break;
            running = false;
            if (player == null || player != Player.m_localPlayer || player.IsDead()) yield break;
            var inventory = SupplyBar.Of(player);
            if (inventory == null) yield break;
            // Uses only the chests owned at this moment, including those that were owned from the
            // start.
            var list = chests.Where(chest => chest != null && Owned(chest)).ToList();
            // A chest that said yes but is still not owned after the second wait counts as
            // refused.
            refused += Granted.Count(chest => !Owned(chest));
            Granted.Clear();
            // The open chest is dropped if ownership was lost or the linked view check now fails.
            if (open != null && (!Owned(open) || !Gc.LinkedViewHealthy())) open = null;
            try
            {
                if (fill) Fill(player, inventory, open, list);
                else Store(player, inventory, open, list);
            }
            catch (Exception error)
            {
                SupplyBar.Log.LogWarning($"Vorratsleiste: {(fill ? "Auffüllen" : "Einlagern")} " +
                                         $"abgebrochen: {error}");
            }
        }

        /// <summary>Die Antwort eines Besitzers zählen; <c>false</c> lässt das Original laufen.</summary>
        internal static bool Reply(Container chest, bool granted)
        {
            // Returns false for a chest not asked in this sweep, or after askedUntil, so the
            // original handler runs. Asked.Remove succeeds only once, so each chest is counted at
            // most once.
            if (Time.time > askedUntil || !Asked.Remove(chest)) return false;
            if (Pending.Remove(chest))
            {
                if (granted) Granted.Add(chest);
                else refused++;
            }
            return true;
        }

        private static bool Owned(Container chest)
            => chest != null && chest.m_nview != null && chest.m_nview.IsValid() && chest.m_nview.IsOwner();

        private static Container OpenChest(InventoryGui gui)
        {
            // Uses the open chest only if it is owned here and the linked view check passes.
            var open = gui != null && gui.IsContainerOpen() ? gui.m_currentContainer : null;
            return open != null && Owned(open) && Gc.LinkedViewHealthy() ? open : null;
        }

        /// <summary>
        /// Die Kisten in Reichweite, die etwas beitragen: zum Auffüllen nur,
        /// was von einer gesuchten Sorte etwas hergeben kann, zum Einlagern nur,
        /// was eine Sorte enthält, die hier liegt.
        /// </summary>
        private static List<Container> Candidates(Player player, Inventory bar, Container open,
            bool fill, float range, bool checkWard, bool vehicles)
        {
            List<Container> found;
            try
            {
                var parameters = nearby.GetParameters();
                var arguments = new object[parameters.Length];
                // Arguments follow parameter order: the player's GameObject, range, ward check and
                // vehicles. Any further parameter takes its default, or null if it has none.
                for (var index = 0; index < parameters.Length; index++)
                    arguments[index] = index == 0 ? (object)player.gameObject
                        : index == 1 ? range
                        : index == 2 ? checkWard
                        : index == 3 ? vehicles
                        : parameters[index].HasDefaultValue ? parameters[index].DefaultValue : null;
                // A result of another type, or null, becomes an empty list.
                found = nearby.Invoke(null, arguments) as List<Container> ?? new List<Container>();
            }
            catch (Exception error)
            {
                SupplyBar.Log.LogWarning($"Vorratsleiste: Kistensuche von ValheimPlus fehlgeschlagen: {error.Message}");
                return new List<Container>();
            }
            var wanted = new List<ItemDrop.ItemData>();
            foreach (var slot in bar.GetAllItems())
            {
                var locked = Gc.IsLocked(slot);
                // Filling wants bar slots inside the supply range that accept more and are below
                // their max stack, for example arrows at 80 of 100. Storing wants every unlocked
                // item.
                if (fill
                    ? SupplyBar.Index(slot.m_gridPos) < SupplyBar.Count && TakesNew(slot)
                      && slot.m_stack < slot.m_shared.m_maxStackSize
                    : !locked)
                    wanted.Add(slot);
            }
            var result = new List<Container>();
            // With nothing wanted, no chest is returned, so no chest is asked.
            if (wanted.Count == 0) return result;
            foreach (var chest in found)
            {
                // The open chest is skipped because Fill and Store handle it on their own;
                // duplicates are skipped too.
                if (chest == null || chest == open || result.Contains(chest)) continue;
                if (chest.m_nview == null || !chest.m_nview.IsValid()) continue;
                // A chest that throws while loading is left out.
                try { chest.Load(); } catch { continue; }
                var chestInventory = chest.GetInventory();
                if (chestInventory == null) continue;
                // When filling, a chest counts only if it has an unlocked item matching a wanted
                // slot and can spare some. When storing, it counts if it already holds an item
                // with the same name.
                var useful = fill
                    ? chestInventory.GetAllItems().Any(item => !Gc.IsLocked(item)
                        && wanted.Any(have => have.IsSameType(item))
                        && Spare(chestInventory, item.m_shared.m_name) > 0)
                    : wanted.Any(item => chestInventory.GetAllItems().Any(stack =>
                        stack.m_shared.m_name == item.m_shared.m_name));
                if (useful) result.Add(chest);
            }
            return result;
        }

        /// <summary>Wie viel die Kiste von einer Sorte zum Auffüllen hergeben kann.</summary>
        private static int Spare(Inventory chest, string name)
        {
            // Example: unlocked stacks of 5 and 3 with KeepOne on give 7. If a locked stack of the
            // same item is also present, the result is 8, because the locked stack's own amount is
            // never counted.
            var count = 0;
            var locked = false;
            foreach (var item in chest.GetAllItems())
            {
                if (item.m_shared.m_name != name) continue;
                if (Gc.IsLocked(item)) locked = true;
                else count += item.m_stack;
            }
            // Ohne gesperrten Stapel der Sorte bleibt auf Wunsch ein Stück liegen.
            return SupplyBar.KeepOne.Value && !locked ? Math.Max(0, count - 1) : count;
        }

        /// <summary>
        /// A slot takes new items only if the item is stackable and not hard-locked.
        /// </summary>
        private static bool TakesNew(ItemDrop.ItemData stack)
            => !Gc.IsHardLocked(stack) && stack.m_shared.m_maxStackSize > 1;

        /// <summary>Der Gesamtbestand eines Inventars.</summary>
        private static int Amount(Inventory inventory)
            => inventory.GetAllItems().Sum(item => item.m_stack);

        private static void Fill(Player player, Inventory bar, Container open, List<Container> chests)
        {
            // The moved count is the difference in the bar's total before and after, so it counts
            // pieces, not stacks.
            var before = Amount(bar);
            var chestInventories = new List<(Container chest, Inventory inventory)>();
            // The open chest is listed first, so it is drained before the nearby chests.
            if (open != null) chestInventories.Add((open, open.GetInventory()));
            foreach (var chest in chests)
            {
                chest.Load();
                chestInventories.Add((chest, chest.GetInventory()));
            }
            var used = new HashSet<Container>();
            // Iterates over copies, because MoveItemToThis changes the inventories during the
            // loop.
            foreach (var slot in new List<ItemDrop.ItemData>(bar.GetAllItems()))
            {
                if (SupplyBar.Index(slot.m_gridPos) >= SupplyBar.Count || !TakesNew(slot)) continue;
                foreach (var (chest, inventory) in chestInventories)
                {
                    foreach (var stack in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    {
                        // Room is recomputed after every move, and the loop stops once the slot is
                        // full.
                        var room = slot.m_shared.m_maxStackSize - slot.m_stack;
                        if (room <= 0) break;
                        // Example: with a slot at 30 of 50, a stack of 40 and a spare of 39, the
                        // move is 20. Spare is recomputed for each stack, so KeepOne still leaves
                        // one piece behind.
                        var move = Math.Min(Math.Min(room, stack.m_stack), Spare(inventory, stack.m_shared.m_name));
                        if (Gc.IsLocked(stack) || !slot.IsSameType(stack) || move <= 0) continue;
                        bar.MoveItemToThis(inventory, stack, move, slot.m_gridPos.x, slot.m_gridPos.y);
                        used.Add(chest);
                    }
                }
            }
            // Leere Plätze der Leiste füllt nur die offene Kiste.
            if (open != null)
            {
                var openInventory = open.GetInventory();
                // Empty bar positions are filled from the open chest only, with any item that fits
                // and can be spared.
                for (var index = 0; index < SupplyBar.Count; index++)
                {
                    var spot = SupplyBar.Pos(index);
                    if (bar.GetItemAt(spot.x, spot.y) != null) continue;
                    var source = openInventory.GetAllItems().FirstOrDefault(i
                        => SupplyBar.Fits(i) && !Gc.IsLocked(i) && Spare(openInventory, i.m_shared.m_name) > 0);
                    // If no item fits, no later empty position can be filled either, because the
                    // search is the same for every position.
                    if (source == null) break;
                    bar.MoveItemToThis(openInventory, source,
                        Math.Min(source.m_stack, Spare(openInventory, source.m_shared.m_name)),
                        spot.x, spot.y);
                    used.Add(open);
                }
            }
            Report(player, Amount(bar) - before, used, "gcvl_filled");
        }

        private static void Store(Player player, Inventory bar, Container open, List<Container> chests)
        {
            var before = Amount(bar);
            var used = new HashSet<Container>();
            foreach (var chest in chests) chest.Load();
            // Erst angebrochene Stapel auffüllen, dann freie Fächer belegen.
            foreach (var item in new List<ItemDrop.ItemData>(bar.GetAllItems()))
            {
                if (Gc.IsLocked(item)) continue;
                // An equipped item is unequipped first so that it can leave the bar.
                if (item.m_equipped)
                {
                    player.RemoveEquipAction(item);
                    player.UnequipItem(item, false);
                }
                // Per item, the order is: partial stacks in the open chest, then partial stacks
                // and free slots in the nearby chests that hold the same item, and last a free
                // slot in the open chest.
                if (open != null) TopUp(open, open.GetInventory(), bar, item, used);
                foreach (var chest in chests)
                {
                    var inventory = chest.GetInventory();
                    // Stops once the whole item has left the bar.
                    if (!bar.ContainsItem(item)) break;
                    if (!inventory.GetAllItems().Any(stack => stack.m_shared.m_name == item.m_shared.m_name)) continue;
                    TopUp(chest, inventory, bar, item, used);
                    IntoFree(chest, inventory, bar, item, used);
                }
                if (open != null) IntoFree(open, open.GetInventory(), bar, item, used);
            }
            Report(player, before - Amount(bar), used, "gcvl_stored");
        }

        /// <summary>Füllt angebrochene Stapel der Sorte der Kiste auf.</summary>
        private static void TopUp(Container chest, Inventory to, Inventory bar,
            ItemDrop.ItemData item, HashSet<Container> used)
        {
            // Stops when the item has left the bar or is empty. Only stackable, same-type stacks
            // with room receive items.
            foreach (var slot in new List<ItemDrop.ItemData>(to.GetAllItems()))
            {
                if (!bar.ContainsItem(item) || item.m_stack <= 0) break;
                var room = slot.m_shared.m_maxStackSize - slot.m_stack;
                if (room <= 0 || !TakesNew(slot) || !slot.IsSameType(item)) continue;
                to.MoveItemToThis(bar, item, Math.Min(room, item.m_stack), slot.m_gridPos.x, slot.m_gridPos.y);
                used.Add(chest);
            }
        }

        /// <summary>Was noch übrig ist, kommt in ein freies Fach.</summary>
        private static void IntoFree(Container chest, Inventory to, Inventory bar,
            ItemDrop.ItemData item, HashSet<Container> used)
        {
            if (!bar.ContainsItem(item) || item.m_stack <= 0) return;
            // FindEmptySlot returns a negative x when the chest is full. In that case the rest of
            // the item stays in the bar.
            var free = to.FindEmptySlot(false);
            if (free.x < 0) return;
            to.MoveItemToThis(bar, item, item.m_stack, free.x, free.y);
            used.Add(chest);
        }

        private static void Report(Player player, int moved, HashSet<Container> used, string key)
        {
            // Shows the number of pieces moved and the number of chests used. If nothing moved, it
            // shows the nothing text, and any refused chests are added at the end.
            var text = moved > 0 ? GcLoc.Get(key, moved.ToString(), used.Count.ToString()) : GcLoc.Get("gcvl_nothing");
            if (refused > 0) text += " " + GcLoc.Get("gcvl_refused", refused.ToString());
            player.Message(MessageHud.MessageType.Center, text);
            if (moved > 0)
                InventoryGui.instance?.m_moveItemEffects.Create(player.transform.position, Quaternion.identity);
        }
    }

    /// <summary>
    /// Fängt die Antworten auf die eigenen Stapelanfragen ab; alle anderen
    /// Antworten laufen wie gewohnt.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
    internal static class SupplyChestReplyPatch
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of others. Returning false skips the original
        /// response handler for chests this sweep asked.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Container __instance, bool granted)
            => !SupplyChests.Reply(__instance, granted);
    }
}
