  using System;
  using System.Collections.Generic;
  using BepInEx.Configuration;
  using HarmonyLib;
  using GC.Shared;
  using UnityEngine;
  namespace GC.Server.Outfit
  {
    // --------------------------------- ANGELEGTE SÄTZE -----------------------------
    // Vier Sätze am Kleiderschrank, je mit Ausrüstung, Schnellleiste, Vorräten und
    // Leinenleiste. Ein Klick legt einen Satz an; was der Charakter bis dahin trug,
    // wandert in den bisherigen Satz, der dafür leer sein muss.
    internal static class Sets
    {
      internal static ConfigEntry<bool> Enabled = null;
      internal const int Count = 4;
      internal const int Width = 8;
      // Die Zeilen, in denen ein Satz im Schrankfeld steht: die Reihe der
      // Ausrüstung, die Reihe der Schnellleiste und darunter die Vorräte.
      internal const int GearRow = 0;
      internal const int HotbarRow = 1;
      internal const int SupplyRow = 2;
      internal const int SupplyRows = 8;
      internal const int LeashRow = 10;
      // Die acht Slots der Ausrüstungszeile. Die Schildhand zählt darin.
      internal const int GearSlots = 8;
      internal const int Helmet = 0;
      internal const int Chest = 1;
      internal const int Legs = 2;
      internal const int Cape = 3;
      internal const int Belt = 4;
      internal const int Trinket = 5;
      internal const int RightHand = 6;
      internal const int LeftHand = 7;
      private const string DataKey = "gc_sets"; // Charakter: Zeile mit Version, Namen
                                                 // und einer gepackten Tafel je Satz
      private const string BrokenKey = "gc_sets_kaputt"; // lag ein unlesbarer Stand
      private const int Version = 3;
      internal const int PlayerRows = 1;
      private static Player owner = null;
      private static Inventory[] stored = null;
      private static int worn = 0; // welcher Satz am Charakter steckt, 0..3
      private static string[] names = new string[Count];
      private static bool upgraded = false; // der letzte Load hat einen älteren Stand umgelegt
      // Die Leinenzeile gibt es nur, wenn die Leine da ist.
      internal static int Height
      {
        // With the leash present the grid is 2 + 8 + 1 = 11 rows, so LeashRow (10) is the last
        // row; without it the grid has only 10 rows.
        get { return LeashLink.Present ? SupplyRow + SupplyRows + PlayerRows : SupplyRow + SupplyRows; }
      }
      // Die Zeilen der Vorräte
      internal static bool IsSupplyRow(int y) { return y >= SupplyRow && y < SupplyRow + SupplyRows; }
      // der Platz in der Vorratsleiste
      internal static int SupplyIndex(Vector2i pos) { return (pos.y - SupplyRow) * Width + pos.x; }
      internal static int Kind(int y)
      {
        // Returns 0 for gear, 1 for hotbar, 2 for any supply row and 3 for everything else, which
        // is the leash row.
        return y == GearRow ? 0 : y == HotbarRow ? 1 : IsSupplyRow(y) ? 2 : 3;
      }
      internal static bool On
      {
        get { return Enabled.Value && ModOutfit.Plugin.Module.Allowed; }
      }
      // Oben im Kleiderschrank stehen vier Ausrüstungs-Sätze, mit einem Klick
      // angelegt statt Stück für Stück gewechselt.
      internal static void Init(ConfigFile config)
      {
        Enabled = Gc.BindSynced(config, "1 - Outfit", "SetsEnabled", true,
            "Ole, 02.11.2026: vier Ausrüstungs-Sätze am Kleiderschrank (Rüstung, "
          + "Schnellleiste, Vorräte und Leinenleiste), mit einem Klick angelegt. Aus: Sätze lassen sich nur noch leeren.");
      }
      // Die Truhen, auf der gerade gearbeitet wird; lädt beim ersten Öffnen und
      // gehört danach dem Charakter.  Eine fremde Truhe gibt es nicht.
      internal static Inventory[] Of(Player player)
      {
        // Sets exist only for the local player; any other player gets null, and callers treat null
        // as "no sets".
        if (player == null || player != Player.m_localPlayer) return null;
        // The cache is rebuilt when the player object changes, so switching characters loads that
        // character's data instead of reusing the previous one.
        if (owner != player || stored == null)
        {
          owner = player;
          stored = Load(player);
          if (upgraded) Save(player);
        }
        return stored;
      }
      // Welcher Satz "an" ist
      internal static int Worn { get { return worn; } }
      internal static string Name(int set)
      {
        return set >= 0 && set < Count && !string.IsNullOrEmpty(names[set]) ? names[set] : set == 0 ? GcLoc.Get("gcof_set_first") : GcLoc.Get("gcof_set_default", (set + 1).ToString());
      }
      // Welcher der Sätze diese Truhe ist; fremde Truhen stehen mit -1 draußen.
      internal static int IndexOf(Inventory inventory)
      {
        if (inventory == null || stored == null) return -1;
        return Array.IndexOf(stored, inventory);
      }
      internal static bool IsSet(Inventory inventory) { return IndexOf(inventory) >= 0; }
      // Die vier Truhen lesen – je Satz Name und Inhalt. Ein älterer Stand wird
      // umgelegt; was keinen Platz findet, kommt in den eigenen Sack.
      private static Inventory[] Load(Player player)
      {
        var stacks = new Inventory[Count];
        for (int i = 0; i < Count; i++) stacks[i] = new Inventory("GC_Set" + i, null, Width, Height);
        // Names and the worn index are reset before reading, so a failed or absent entry never
        // keeps values from the previously loaded character.
        names = new string[Count]; // bleiben sie liegen, erbt eine andere Figur den Namen
        worn = 0;
        upgraded = false;
        string raw;
        if (player.m_customData.TryGetValue(DataKey, out raw) && raw.Length > 0)
        {
          try
          {
            var reader = new ZPackage(Convert.FromBase64String(raw));
            int version = reader.ReadInt();
            // The stored index is clamped to 0..3, so a corrupt or out-of-range value still names
            // a real set instead of indexing past the array.
            worn = Math.Max(0, Math.Min(Count - 1, reader.ReadInt()));
            int lost = 0, carried = 0;
            for (int i = 0; i < Count && version >= 1; i++)
            {
              names[i] = reader.ReadString();
              var blob = reader.ReadPackage();
              int items = CountIn(blob);
              if (version < Version)
              {
                // ein älterer Stand: die Leinenzeile lag weiter oben
                int oldLeash = version == 1 ? 5 : 3;
                upgraded = true;
                var old = new Inventory("GC_SetOld", null, Width, oldLeash + 1);
                old.Load(new ZPackage(blob.GetArray()));
                // CountIn reads the item count from the package header, so the difference to what
                // Load kept is the number of entries that did not survive reading.
                lost += items - old.NrOfItems(); // was unlesbar in der Truhe steckte
                carried += FromOlder(old, stacks[i], player, oldLeash);
              }
              else
              {
                stacks[i].Load(new ZPackage(blob.GetArray()));
                lost += items - stacks[i].NrOfItems(); // unbekannte Umbauten fielen heraus
              }
            }
            if (lost > 0 || carried > 0)
            {
              // The unreadable or partly moved raw text is kept under BrokenKey so nothing is
              // silently discarded; the next Save overwrites DataKey with the new layout.
              player.m_customData[BrokenKey] = raw;
              Outfits.Log.LogWarning("Sätze: " + lost + " Teil(e) unbekannt, " + carried
                  + " ohne Platz; der alte Stand liegt unter " + BrokenKey + ".");
            }
          }
          catch (Exception e)
          {
            player.m_customData[BrokenKey] = raw;
            Outfits.Log.LogWarning("Sätze: gespeicherter Stand nicht lesbar ("
                + e.Message + "), er liegt unter gc_sets_kaputt.");
          }
        }
        // Every change to any set saves all four at once; Save ignores calls for a player other
        // than the current owner.
        foreach (var stack in stacks) stack.m_onChanged += delegate { Sets.Save(player); };
        return stacks;
      }
      // Einen älteren Stand in den neuen legen: die alte Leinenzeile wird zur
      // neuen; was keinen Platz findet, geht links in die Vorräte oder in den
      // eigenen Sack.
      private static int FromOlder(Inventory old, Inventory set, Player player, int oldLeash)
      {
        int lost = 0;
        foreach (var item in new List<ItemDrop.ItemData>(old.GetAllItems()))
        {
          var pos = item.m_gridPos;
          int row = pos.y == oldLeash ? LeashRow : pos.y;
          // An item keeps its old cell when that cell exists and is empty; otherwise a supply item
          // falls back to the first free cell of the first supply row, and anything else goes to
          // the player's own inventory.
          Vector2i? free = row < set.GetHeight() && set.GetItemAt(pos.x, row) == null
              ? new Vector2i(pos.x, row) : IsSupplyRow(row) ? FreeInRow(set, SupplyRow) : null;
          if (free.HasValue) { item.m_gridPos = free.Value; set.m_inventory.Add(item); continue; }
          // Items sent to the player's inventory are not marked equipped, since they are not worn
          // there.
          item.m_equipped = false;
          // The return value counts items that fit neither the set nor the player's inventory;
          // Load reports them as "without room".
          if (!player.GetInventory().AddItem(item)) { lost++; }
        }
        return lost;
      }
      private static Vector2i? FreeInRow(Inventory inventory, int y)
      {
        for (int x = 0; x < inventory.GetWidth(); x++)
          if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
      }
      private static int CountIn(ZPackage items)
      {
        try
        {
          var peek = new ZPackage(items.GetArray());
          peek.ReadInt(); // Version
          return peek.ReadUShort();
        }
        catch (Exception) { return 0; }
      }
      internal static void Save(Player player)
      {
        if (stored == null || owner != player) return;
        // With set 0 worn, no items and no names there is nothing to remember, and the key is
        // removed instead of saving an empty record.
        bool nothing = worn == 0;
        foreach (var stack in stored) nothing &= stack.NrOfItems() == 0;
        foreach (var name in names) nothing &= string.IsNullOrEmpty(name);
        if (nothing) { player.m_customData.Remove(DataKey); return; } // nichts zu merken: der Eintrag geht weg
        var writer = new ZPackage();
        writer.Write(Version); // Version
        writer.Write(worn);
        for (int i = 0; i < Count; i++)
        {
          writer.Write(names[i] ?? "");
          var blob = new ZPackage();
          stored[i].Save(blob);
          writer.Write(blob);
        }
        player.m_customData[DataKey] = Convert.ToBase64String(writer.GetArray());
      }
      // Vergisst den geladenen Stand
      internal static void Forget(Player player)
      {
        if (owner != player && player != Player.m_localPlayer) return;
        owner = null; stored = null; names = new string[Count]; worn = 0;
      }
      // Namen auf 24 Zeichen kürzen und speichern
      internal static void Rename(Player player, int set, string name)
      {
        if (set < 0 || set >= Count || Of(player) == null) return;
        name = name.Trim();
        // Input is trimmed first, then cut to 24 characters; an empty result makes Name fall back
        // to the localized default.
        names[set] = name.Length > 24 ? name.Substring(0, 24) : name;
        Save(player);
      }
      // --- Ausrüstung ----------------------------------------------------------
      // In welchen Ausrüstungs-Slot gehört, was hier liegt? -1, wenn nirgends:
      // Munition und was sich nicht anlegen lässt.  Was der Charakter links
      // trägt, sowie Schild und Bogen gehen in den linken, sonst in den rechten Slot.
      internal static int GearSlot(ItemDrop.ItemData item, Player player = null)
      {
        if (item == null || item.m_shared == null) return -1;
        switch (item.m_shared.m_itemType)
        {
          case ItemDrop.ItemData.ItemType.Helmet: return Sets.Helmet;
          case ItemDrop.ItemData.ItemType.Chest: return Sets.Chest;
          case ItemDrop.ItemData.ItemType.Legs: return Sets.Legs;
          case ItemDrop.ItemData.ItemType.Shoulder: return Sets.Cape;
          case ItemDrop.ItemData.ItemType.Utility: return Sets.Belt;
          case ItemDrop.ItemData.ItemType.Trinket: return Sets.Trinket;
          case ItemDrop.ItemData.ItemType.Ammo:
          case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return -1;
        }
        if (!item.IsEquipable()) return -1;
        // Whatever the player holds in the left hand counts as left-hand gear even if its type
        // alone would map it to the right hand.
        if (player != null && player.m_leftItem == item) return Sets.LeftHand;
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ? Sets.LeftHand : Sets.RightHand;
      }
      // Die Vorräte: Verbrauchsgüter und Munition.
      internal static bool IsSupply(ItemDrop.ItemData item)
      {
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.Consumable || t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
      }
      // Passt, was hier liegt, in diese Zeile des Satzes?  Die Ausrüstungszeile
      // prüft Refuse selbst.
      internal static bool Allows(ItemDrop.ItemData item, int row)
      {
        // Row 0 is rejected here because the gear row is checked by Refuse slot by slot.
        if (row <= 0 || row >= Height) return false;
        if (row == LeashRow) return LeashLink.Fits(item);
        if (IsSupplyRow(row)) return SupplyLink.Loaded && IsSupply(item);
        // The hotbar accepts supplies and anything mapping to a hand slot; other rows accept
        // supplies only.
        return IsSupply(item) || row == HotbarRow && GearSlot(item) >= Sets.RightHand;
      }
      // Gleiche Zeile, oder beide in den Vorräten
      internal static bool SameArea(int rowA, int rowB)
      {
        return rowA == rowB || (IsSupplyRow(rowA) && IsSupplyRow(rowB));
      }
      // Darf das Stück den Charakter verlassen? Portalfähig, kein Questgegenstand
      // und kein Tier an der Leine.
      private static bool MayLeave(ItemDrop.ItemData item)
      {
        return item.m_shared.m_teleportable && !item.m_shared.m_questItem && !LeashLink.HoldsAnimal(item);
      }
      // Warum das Stück nicht an diese Stelle des Satzes darf; null, wenn es passt.
      internal static string Refuse(int set, ItemDrop.ItemData item, Vector2i pos)
      {
        // The worn set stays empty by rule, because its contents are on the character; dropping
        // into it is always refused.
        if (set == worn) return GcLoc.Get("gcof_set_worn_drop", Name(set)); // was am Charakter liegt, ist nicht im Satz, der an ihm steckt
        if (!On) return GcLoc.Get("gcof_sets_off");
        if (item.m_shared.m_questItem || !item.m_shared.m_teleportable)
          return GcLoc.Get("gcof_set_no_portal");
        if (LeashLink.HoldsAnimal(item))
          return GcLoc.Get("gcof_set_leash_animal");
        if (!IsSupply(item) && GearSlot(item) < 0)
          return GcLoc.Get("gcof_set_no_material");
        if (IsSupplyRow(pos.y) && SupplyIndex(pos) >= SupplyLink.Slots)
          return GcLoc.Get("gcof_set_supplies_locked");
        if (pos.y == LeashRow)
        {
          if (pos.x >= LeashLink.Slots || !Allows(item, pos.y)) return GcLoc.Get("gcof_set_leash_no");
        }
        else if (pos.y == GearRow)
        {
          // jedes Stück in seinen Slot; die beiden Hände nehmen jede Waffe
          int slot = GearSlot(item);
          // The two hand slots accept any hand item; the other gear slots accept only an item
          // whose slot equals the column.
          if (pos.x == Sets.RightHand || pos.x == Sets.LeftHand
              ? slot < 0 || slot < Sets.RightHand
              : slot < 0 || slot != pos.x) return GcLoc.Get("gcof_set_not_fit", SlotName(pos.x));
        }
        else if (!Allows(item, pos.y)) return GcLoc.Get(pos.y == HotbarRow ? "gcof_set_hotbar_no" : "gcof_set_supplies_no");
        return null;
      }
      internal static string SlotName(int slot)
      {
        return GcLoc.Get("gcof_set_slot_" + slot);
      }
      // Satz k anlegen: was der Charakter trägt und in der Schnellleiste hat, geht
      // in den bisherigen Satz, der dafür leer sein muss; der neue Satz kommt an
      // den Charakter.
      internal static string Wear(Player player, int k)
      {
        var gear = Of(player);
        if (gear == null || k < 0 || k >= Count) return "";
        if (!On) return GcLoc.Get("gcof_sets_off");
        if (k == worn) return GcLoc.Get("gcof_set_already", Name(k));
        var own = player.GetInventory();
        var from = gear[worn];
        var target = gear[k];
        // The currently worn set must be empty, since it receives everything the character carries
        // now; otherwise the swap is refused before anything moves.
        if (from.NrOfItems() > 0) return GcLoc.Get("gcof_set_worn_full", Name(worn)); // erst leeren
        // Die Seitenleisten: Vorräte und Leinenleiste.
        var sides = new[]
        { new SideBar(SupplyRow, SupplyRows, SupplyLink.Slots, SupplyLink.Bar(player), IsSupply),
            new SideBar(LeashRow, 1, LeashLink.Slots, LeashLink.Bar(player), LeashLink.Fits) };
        // rows is at most 1: only the first row of the player's inventory counts as hotbar, and at
        // most 8 columns of it.
        int across = Math.Min(own.GetWidth(), Width), rows = Math.Min(own.GetHeight(), 1);
        var own_worn = new List<ItemDrop.ItemData>();   // Schnellleiste, kommt in den alten Satz
        var own_carry = new List<ItemDrop.ItemData>();  // bleibt in der Schnellleiste
        var own_gear = new List<ValueTuple<ItemDrop.ItemData, int>>(); // angelegt, kommt in die Ausrüstungszeile
        var used = new bool[Width];
        int freed = 0;
        foreach (var housed in own.GetAllItems())
        {
          var pos = housed.m_gridPos;
          // Hotbar row y maps to set row y + 1, so hotbar row 0 corresponds to HotbarRow.
          bool fits = pos.y < rows && pos.x < across && MayLeave(housed) && Allows(housed, pos.y + 1);
          if (fits) { own_worn.Add(housed); continue; }
          int slot = housed.m_equipped && MayLeave(housed) ? GearSlot(housed, player) : -1;
          // Each gear slot is filled once; a second equipped item for the same slot stays in the
          // inventory.
          if (slot >= 0 && !used[slot])
          {
            used[slot] = true;
            own_gear.Add(new ValueTuple<ItemDrop.ItemData, int>(housed, slot));
            // An equipped item outside the hotbar frees its inventory cell when moved, which
            // counts as extra room.
            if (pos.y >= rows || pos.x >= across) freed++; // sein Platz im Sack wird frei
          }
          else if (pos.y < rows && pos.x < across) { own_carry.Add(housed); }
        }
        foreach (var on in sides) if (on.Bar != null)
          foreach (var housed in on.Bar.GetAllItems())
          {
            int index = on.BarIndex(housed.m_gridPos);
            if (index < 0 || index >= on.Slots) continue;
            if (MayLeave(housed) && on.Fits(housed)) on.Leave.Add(housed);
            else on.Stays[index] = true; // dieser Platz bleibt belegt
          }
        var free = new bool[across, rows]; // die Plätze, die der Satz will
        List<ItemDrop.ItemData> carried = new List<ItemDrop.ItemData>(), coming = new List<ItemDrop.ItemData>();
        var leftover = new List<ItemDrop.ItemData>(); // kommt irgendwo in den Sack
        foreach (var coming_item in target.GetAllItems())
        {
          var pos = coming_item.m_gridPos;
          if (pos.y == GearRow) { coming.Add(coming_item); continue; }
          var side = Array.Find(sides, delegate (SideBar on) { return on.Holds(pos.y); });
          if (side != null)
          {
            int index = side.SetIndex(pos);
            (side.Bar != null && index < side.Slots && !side.Stays[index]
                ? side.Incoming : leftover).Add(coming_item);
          }
          else if (pos.y - 1 < rows && pos.x < across) { free[pos.x, pos.y - 1] = true; carried.Add(coming_item); }
          else leftover.Add(coming_item);
        }
        // Platz zählen, bevor umgesteckt wird – ein Fehlschlag rückt nichts weg
        int room = freed;
        for (int inrow = rows; inrow < own.GetHeight(); inrow++)
          for (int x = 0; x < own.GetWidth(); x++)
            if (own.GetItemAt(x, inrow) == null) room++;
        int need = coming.Count + leftover.Count;
        var busy = new bool[across, rows];
        foreach (var kept in own_carry)
        {
          busy[kept.m_gridPos.x, kept.m_gridPos.y] = true;
          // A kept hotbar item sitting on a cell the new set wants must itself move down, so it
          // needs one more free cell.
          if (free[kept.m_gridPos.x, kept.m_gridPos.y]) need++;
        }
        for (int inrow = 0; inrow < rows; inrow++)
          for (int x = 0; x < across; x++)
            if (!free[x, inrow] && !busy[x, inrow]) room++;
        if (need > room) return GcLoc.Get("gcof_set_no_room", Name(k), (need - room).ToString());
        // Erst weg, was am Charakter saß
        foreach (var worn_item in own_worn)
        {
          bool was = player.IsItemEquiped(worn_item);
          var raus = new Vector2i(worn_item.m_gridPos.x, worn_item.m_gridPos.y + 1);
          TakeOff(player, worn_item);
          own.RemoveItem(worn_item);
          // The equipped flag is restored after TakeOff so the set remembers which items were
          // worn.
          worn_item.m_equipped = was;
          Put(from, worn_item, raus, own);
        }
        foreach (var entry in own_gear)
        {
          var wear = entry.Item1; int slot = entry.Item2;
          TakeOff(player, wear); own.RemoveItem(wear);
          wear.m_equipped = true;
          Put(from, wear, new Vector2i(slot, GearRow), own);
        }
        foreach (var on in sides) foreach (var leave in on.Leave)
          {
            bool was = player.IsItemEquiped(leave);
            var raus = new Vector2i(leave.m_gridPos.x, on.Row + leave.m_gridPos.y);
            TakeOff(player, leave); on.Bar.RemoveItem(leave);
            leave.m_equipped = was;
            Put(from, leave, raus, on.Bar);
          }
        // Räumen, was in der Schnellleiste dem neuen Satz im Weg liegt
        foreach (var kept in own_carry)
          if (free[kept.m_gridPos.x, kept.m_gridPos.y])
          {
            var below = FreeBelow(own, rows);
            if (!below.HasValue) continue;
            bool was = player.IsItemEquiped(kept);
            own.RemoveItem(kept);
            Put(own, kept, below.Value, own);
            kept.m_equipped = was;
          }
        // Die Schnellleiste des neuen Satzes
        var worn_now = new List<ItemDrop.ItemData>();
        foreach (var take in carried)
        {
          bool was = take.m_equipped;
          var to = new Vector2i(take.m_gridPos.x, take.m_gridPos.y - 1);
          target.RemoveItem(take);
          // The flag is cleared before moving and the item is equipped again at the end only if it
          // was worn and its move succeeded.
          take.m_equipped = false;
          if (Put(own, take, to, target) && was) worn_now.Add(take);
        }
        // Die Seitenleisten des neuen Satzes
        foreach (var on in sides)
          foreach (var take in on.Incoming)
          {
            bool was = take.m_equipped;
            var to = new Vector2i(take.m_gridPos.x, take.m_gridPos.y - on.Row);
            target.RemoveItem(take);
            take.m_equipped = false;
            if (Put(on.Bar, take, to, target) && was) worn_now.Add(take);
          }
        // Die Ausrüstung des neuen Satzes kommt in den Sack und wird angelegt
        foreach (var want in coming)
        {
          target.RemoveItem(want);
          want.m_equipped = false;
          var at = FreeBelow(own, rows);
          var spot = at.HasValue ? at : FreeAnywhere(own);
          if (spot.HasValue && Put(own, want, spot.Value, target))
            worn_now.Add(want);
        }
        // Der Rest kommt in den Sack
        foreach (var want in leftover)
        {
          bool was = want.m_equipped;
          target.RemoveItem(want);
          want.m_equipped = false;
          var at = FreeBelow(own, rows);
          var spot = at.HasValue ? at : FreeAnywhere(own);
          if (spot.HasValue && Put(own, want, spot.Value, target) && was)
            worn_now.Add(want);
        }
        // Equipping happens last, after all moves, so no item is equipped while it is still inside
        // a set.
        foreach (var item in worn_now) player.EquipItem(item, false);
        int was_worn = worn;
        // The worn index changes only after all moves, and Save then records it together with the
        // new contents.
        worn = k;
        Save(player);
        Outfits.Refresh(player);
        return GcLoc.Get("gcof_set_worn_now", Name(k), Name(was_worn));
      }
      private static void TakeOff(Player player, ItemDrop.ItemData item)
      {
        if (!player.IsItemEquiped(item)) return;
        // The pending equip action is removed first so the game does not re-equip the item after
        // it is removed.
        player.RemoveEquipAction(item);
        player.UnequipItem(item, false);
      }
      // Das Stück an seinen Platz legen; ist er belegt, irgendwohin, sonst zurück.
      private static bool Put(Inventory into, ItemDrop.ItemData item, Vector2i at, Inventory back)
      {
        if (at.x >= 0 && at.y >= 0 && at.x < into.GetWidth() && at.y < into.GetHeight()
            && into.GetItemAt(at.x, at.y) == null)
        {
          item.m_gridPos = at;
          into.m_inventory.Add(item);
          into.Changed(false, false);
          return true;
        }
        // If the requested cell is taken or out of range, any free cell in the target is used;
        // failing that the item goes back to its source inventory.
        if (into.AddItem(item)) return true;
        back.AddItem(item); // nie aus Versehen verlorengehen
        Outfits.Log.LogWarning("Sätze: " + item.m_shared.m_name + " fand keinen Platz und blieb, wo es war.");
        return false;
      }
      // Der erste freie Platz unterhalb der Schnellleiste
      private static Vector2i? FreeBelow(Inventory inventory, int rows)
      {
        for (int inrow = rows; inrow < inventory.GetHeight(); inrow++)
          for (int x = 0; x < inventory.GetWidth(); x++)
            if (inventory.GetItemAt(x, inrow) == null) return new Vector2i(x, inrow);
        return null;
      }
      // Irgendein freier Platz
      private static Vector2i? FreeAnywhere(Inventory inventory)
      {
        var vom = inventory.FindEmptySlot(false);
        // FindEmptySlot signals "full" with a negative x, which becomes null here.
        return vom.x < 0 ? new Vector2i?() : vom;
      }
      // Eine Seitenleiste des Charakters und die Zeilen, die ihr im Satz entsprechen.
      private sealed class SideBar
      {
        internal readonly int Row, Rows, Slots;
        internal readonly Inventory Bar;
        internal readonly Func<ItemDrop.ItemData, bool> Fits;
        internal readonly List<ItemDrop.ItemData> Leave = new List<ItemDrop.ItemData>(), Incoming = new List<ItemDrop.ItemData>();
        internal readonly bool[] Stays;
        internal SideBar(int row, int rows, int slots, Inventory bar, Func<ItemDrop.ItemData, bool> fits)
        {
          // Slots is capped at rows times 8, so a bar reporting more slots than the set rows can
          // hold never indexes past Stays.
          Row = row; Rows = rows; Slots = Math.Min(slots, rows * Width); Bar = bar; Fits = fits;
          Stays = new bool[Slots];
        }
        internal bool Holds(int setRow) { return setRow >= Row && setRow < Row + Rows; }
        internal int BarIndex(Vector2i pos)
        {
          // Positions outside the bar's rows or beyond 8 columns give -1, and the caller skips
          // those items.
          return pos.y < 0 || pos.y >= Rows || pos.x < 0 || pos.x >= 8 ? -1 : pos.y * 8 + pos.x;
        }
        internal int SetIndex(Vector2i pos) { return (pos.y - Row) * Width + pos.x; }
      }
    }
  }
