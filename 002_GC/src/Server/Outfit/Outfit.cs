/*
 * Keeps a cosmetic outfit for the local player: an 18-field inventory, 6 by 3, whose pieces
 * replace the visuals of the gear that is really equipped. The outfit and a bitmask of hidden
 * fields live as strings in the player's custom data. Of loads them lazily and caches them, and
 * they are written back on every change and before the player is saved. A postfix on
 * SetupVisEquipment swaps each equipped item's visual for the outfit piece in that item's field,
 * or for nothing when the field is hidden. After the player loads, the cache is dropped so the
 * next access reads the new data.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;

namespace GC.Server.Outfit
{
    static class Outfits
    {
        // Die Tafel ist vorgegeben, 6 mal 3. Oben Helm, Brust, Hose, Umhang, Schild, Gürtel,
        // darunter zwei Zeilen für die Waffen.
        public const int Width = 6, Height = 3, Slots = 18, ArmorSlots = 6;
        /// <summary>
        /// Slot numbers are field indices read row by row, so Pos gives x = slot % 6 and y = slot /
        /// 6. Chest (1) sits at (1,0) and Axe2H (13) at (1,2).
        /// </summary>
        public const int Helmet = 0, Chest = 1, Legs = 2, Cape = 3, Shield = 4, Belt = 5;
        public const int Sword = 6, Axe = 7, Club = 8, Knife = 9, Spear = 10, Polearm = 11;
        public const int Sword2H = 12, Axe2H = 13, Club2H = 14, Bow = 15, Crossbow = 16, Staff = 17;

        const string DataKey = "gc_outfit";
        const string HideKey = "gc_outfit_hide";
        /// <summary>
        /// The raw outfit string is copied here whenever loading loses pieces or fails, so the data
        /// is not lost when the next Save overwrites DataKey.
        /// </summary>
        const string BrokenKey = "gc_outfit_kaputt";

        internal static ConfigEntry<bool> Enabled;
        internal static ManualLogSource Log;

        /// <summary>
        /// One cache for one player at a time, because Of serves only the local player. Load and
        /// Forget overwrite the hidden mask along with it.
        /// </summary>
        static Player owner;
        static Inventory outfit;
        /// <summary>
        /// One bit per slot; bit n set means slot n shows nothing.
        /// </summary>
        static int hidden;

        /// <summary>
        /// Both the config switch and the module permission must be on before the look patch does
        /// anything.
        /// </summary>
        internal static bool On => Enabled.Value && ModOutfit.Plugin.Module.Allowed;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            Log = log;
            Enabled = Gc.BindSynced(config, "1 - Outfit", "Enabled", true,
                "Kleiderschrank und Outfits (vom Server vorgegeben). Aus: alle sehen die echte Ausrüstung, der Schrank lässt sich nicht bauen, Teile lassen sich am Schrank nur herausnehmen.");
            // Turning the switch on or off applies at once: wardrobes are updated and the local
            // player's visuals are rebuilt.
            Enabled.SettingChanged += (_, _) =>
            {
                Wardrobes.ApplyEnabled();
                Refresh(Player.m_localPlayer);
            };
        }

        internal static Vector2i Pos(int slot) => new Vector2i(slot % Width, slot / Width);

        /// <summary>
        /// This is the inverse of Pos. It returns -1 outside the grid instead of wrapping, so (6,0)
        /// is -1 and not slot 6.
        /// </summary>
        internal static int SlotAt(Vector2i pos) =>
            pos.x >= 0 && pos.x < Width && pos.y >= 0 && pos.y < Height ? pos.y * Width + pos.x : -1;

        internal static bool IsArmor(int slot) => slot >= 0 && slot < ArmorSlots;

        internal static Inventory Of(Player player)
        {
            // Other players never get an outfit, so every patch below leaves them untouched.
            if (player == null || player != Player.m_localPlayer) return null;
            // Reloads when the player changed or when Forget cleared the cache.
            if (owner != player || outfit == null)
            {
                owner = player;
                outfit = Load(player);
            }
            return outfit;
        }

        internal static bool IsOutfit(Inventory inventory) => inventory != null && inventory == outfit;

        static Inventory Load(Player player)
        {
            Inventory inventory = new Inventory("GC_Outfit", null, Width, Height);
            // A missing or non-numeric mask gives 0, so nothing is hidden.
            hidden = player.m_customData.TryGetValue(HideKey, out string mask) && int.TryParse(mask, out int bits) ? bits : 0;

            if (player.m_customData.TryGetValue(DataKey, out string data) && data.Length > 0)
            {
                try
                {
                    ZPackage package = new ZPackage(Convert.FromBase64String(data));
                    // The stored count is read before Load so it can be compared with what
                    // actually came back.
                    int saved = SavedCount(data);
                    inventory.Load(package);
                    // Clears the equipped flags on outfit pieces; they are only looks, never worn.
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems()) item.m_equipped = false;

                    // Fewer pieces than stored means some could not be restored. For example, 5
                    // stored and 4 loaded logs one unknown piece.
                    if (inventory.NrOfItems() < saved)
                    {
                        player.m_customData[BrokenKey] = data;
                        Log.LogWarning($"Outfit: {saved - inventory.NrOfItems()} Teil(e) unbekannt, der alte Stand liegt unter {BrokenKey}.");
                    }
                }
                catch (Exception e)
                {
                    // Any failure while decoding or loading keeps the raw string under BrokenKey,
                    // and the inventory is still returned and hooked.
                    player.m_customData[BrokenKey] = data;
                    Log.LogWarning($"Outfit: gespeichertes Outfit nicht lesbar ({e.Message}), der alte Stand liegt unter gc_outfit_kaputt.");
                }
            }

            // Every change to the outfit is saved and redrawn right away.
            inventory.m_onChanged += () =>
            {
                Save(player, inventory);
                Refresh(player);
            };
            return inventory;
        }

        // Wie viele Teile in den Daten stehen, damit Unbekanntes nicht leise verschwindet wenn
        // einmal ein Mod unter den Teilen entfernt wird.
        static int SavedCount(string data)
        {
            try
            {
                // Parses the data a second time: it skips the leading int and takes the next value
                // as the stored piece count. Any error gives 0, so the comparison in Load never
                // fires.
                ZPackage package = new ZPackage(Convert.FromBase64String(data));
                package.ReadInt();
                return package.ReadUShort();
            }
            catch { return 0; }
        }

        internal static void Save(Player player, Inventory inventory)
        {
            // An empty outfit removes the key instead of storing an empty inventory.
            if (inventory.NrOfItems() == 0) player.m_customData.Remove(DataKey);
            else
            {
                ZPackage package = new ZPackage();
                inventory.Save(package);
                player.m_customData[DataKey] = Convert.ToBase64String(package.GetArray());
            }
            // The mask is written with the invariant culture so that int.TryParse in Load reads it
            // back.
            if (hidden == 0) player.m_customData.Remove(HideKey);
            else player.m_customData[HideKey] = hidden.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static void Forget(Player player)
        {
            // Matching either the cached owner or the local player clears the whole cache, mask
            // included.
            if (owner == player || player == Player.m_localPlayer)
            {
                owner = null;
                outfit = null;
                hidden = 0;
            }
        }

        /// <summary>
        /// With hidden = 4 (bit 2), Legs is hidden and every other slot shows.
        /// </summary>
        internal static bool IsHidden(int slot) => slot >= 0 && slot < Slots && (hidden & (1 << slot)) != 0;

        internal static void ToggleHidden(Player player, int slot)
        {
            if (slot < 0 || slot >= Slots) return;
            Inventory inventory = Of(player);
            if (inventory == null) return;
            // XOR flips only this slot, so toggling twice restores it. The mask is not part of the
            // inventory and fires no m_onChanged, so it is saved and redrawn here.
            hidden ^= 1 << slot;
            Save(player, inventory);
            Refresh(player);
        }

        // Welches Tafelfeld ein Stück belegt, -1 für Sachen ohne Tafelplatz.
        internal static int SlotOf(ItemDrop.ItemData item)
        {
            // Items without a drop prefab get no field, since Hash needs the prefab name.
            if (item?.m_shared == null || item.m_dropPrefab == null) return -1;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return Chest;
                case ItemDrop.ItemData.ItemType.Legs: return Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return Cape;
                case ItemDrop.ItemData.ItemType.Shield: return Shield;
                case ItemDrop.ItemData.ItemType.Utility: return Belt;
                // Every other type goes to WeaponSlot, which returns -1 for anything that is not a
                // weapon.
                default: return WeaponSlot(item);
            }
        }

        internal static int WeaponSlot(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (type != ItemDrop.ItemData.ItemType.Bow && type != ItemDrop.ItemData.ItemType.OneHandedWeapon && type != ItemDrop.ItemData.ItemType.TwoHandedWeapon && type != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                return -1;
            // TwoHandedWeaponLeft counts as two-handed. Knives, spears, polearms, bows, crossbows
            // and magic take one field whatever the hand count.
            bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            switch (item.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords: return twoHanded ? Sword2H : Sword;
                case Skills.SkillType.Axes: return twoHanded ? Axe2H : Axe;
                case Skills.SkillType.Clubs: return twoHanded ? Club2H : Club;
                case Skills.SkillType.Knives: return Knife;
                case Skills.SkillType.Spears: return Spear;
                case Skills.SkillType.Polearms: return Polearm;
                case Skills.SkillType.Bows: return Bow;
                case Skills.SkillType.Crossbows: return Crossbow;
                // Both magic skills share the Staff field.
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return Staff;
                default: return -1;
            }
        }

        // Passt der Gegenstand auf seine Tafel, die sechs obersten Felder sind für die Rüstung.
        internal static bool Fits(int slot, ItemDrop.ItemData item)
        {
            // Quest items never fit anywhere.
            if (item == null || slot < 0 || slot >= Slots || item.m_shared.m_questItem) return false;
            int dropSlot = SlotOf(item);
            // Armor fields take only their own type, but any weapon fits any weapon field. A knife
            // (slot 9) fits field 15, and LookFor then shows it in place of an equipped bow.
            return IsArmor(slot) ? dropSlot == slot : dropSlot >= ArmorSlots;
        }

        // Was andere an dieser Stelle sehen: nur Stücke die wirklich auf dem Platz liegen
        // und nicht weggeblendet sind.
        internal static ItemDrop.ItemData LookFor(Inventory inventory, ItemDrop.ItemData real, out bool hide)
        {
            hide = false;
            // The field is chosen by the equipped item, not by the outfit piece lying there.
            int slot = SlotOf(real);
            if (slot < 0) return null;
            // A hidden field reports hide = true with no item, so the caller clears that visual.
            if (IsHidden(slot)) { hide = true; return null; }
            Vector2i pos = Pos(slot);
            ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
            // An empty field returns null with hide false, so the real look stays.
            return item?.m_dropPrefab != null ? item : null;
        }

        internal static void Refresh(Player player)
        {
            // SetupVisEquipment then runs the look postfix, which reapplies the outfit.
            if (player != null && player == Player.m_localPlayer && player.m_visEquipment != null)
                player.SetupVisEquipment(player.m_visEquipment, false);
        }

        /// <summary>
        /// Stable hash of the drop prefab name. The look patch passes 0 instead for a hidden field.
        /// </summary>
        internal static int Hash(ItemDrop.ItemData item) => item.m_dropPrefab.name.GetStableHashCode();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetupVisEquipment))]
    static class OutfitLookPatch
    {
        static void Postfix(Player __instance, VisEquipment visEq, bool isRagdoll)
        {
            // Runs after the game has set the real visuals and overwrites only the slots that have
            // an outfit piece or are hidden.
            if (visEq == null || __instance != Player.m_localPlayer || !Outfits.On || Outfits.Of(__instance) is not { } outfit) return;

            ItemDrop.ItemData look;
            // Hand and back items are skipped for ragdolls; armor is swapped in both cases.
            if (!isRagdoll)
            {
                // The visual changes only when a piece was found or the field is hidden. Hidden
                // sends 0 for the hash, variant and quality.
                if (__instance.m_leftItem != null && ((look = Outfits.LookFor(outfit, __instance.m_leftItem, out bool hide)) != null | hide))
                    visEq.SetLeftItem(hide ? 0 : Outfits.Hash(look), hide ? 0 : look.m_variant, hide ? 0 : look.m_quality);
                if (__instance.m_rightItem != null && ((look = Outfits.LookFor(outfit, __instance.m_rightItem, out hide)) != null | hide))
                    visEq.SetRightItem(hide ? 0 : Outfits.Hash(look), hide ? 0 : look.m_quality);
                if (__instance.m_hiddenLeftItem != null && ((look = Outfits.LookFor(outfit, __instance.m_hiddenLeftItem, out hide)) != null | hide))
                    visEq.SetLeftBackItem(hide ? 0 : Outfits.Hash(look), hide ? 0 : look.m_variant, hide ? 0 : look.m_quality);
                if (__instance.m_hiddenRightItem != null && ((look = Outfits.LookFor(outfit, __instance.m_hiddenRightItem, out hide)) != null | hide))
                    visEq.SetRightBackItem(hide ? 0 : Outfits.Hash(look), hide ? 0 : look.m_quality);
            }
            if (__instance.m_chestItem != null && ((look = Outfits.LookFor(outfit, __instance.m_chestItem, out bool hideChest)) != null | hideChest))
                visEq.SetChestItem(hideChest ? 0 : Outfits.Hash(look));
            if (__instance.m_legItem != null && ((look = Outfits.LookFor(outfit, __instance.m_legItem, out bool hideLegs)) != null | hideLegs))
                visEq.SetLegItem(hideLegs ? 0 : Outfits.Hash(look));
            if (__instance.m_helmetItem != null && ((look = Outfits.LookFor(outfit, __instance.m_helmetItem, out bool hideHelmet)) != null | hideHelmet))
                visEq.SetHelmetItem(hideHelmet ? 0 : Outfits.Hash(look));
            if (__instance.m_shoulderItem != null && ((look = Outfits.LookFor(outfit, __instance.m_shoulderItem, out bool hideCape)) != null | hideCape))
                visEq.SetShoulderItem(hideCape ? 0 : Outfits.Hash(look), hideCape ? 0 : look.m_variant, hideCape ? 0 : look.m_quality);
            if (__instance.m_utilityItem != null && ((look = Outfits.LookFor(outfit, __instance.m_utilityItem, out bool hideBelt)) != null | hideBelt))
                visEq.SetUtilityItem(hideBelt ? 0 : Outfits.Hash(look));
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    static class OutfitSavePatch
    {
        static void Prefix(Player __instance)
        {
            // Writes the outfit into custom data before the game saves the player, so the file
            // holds the current state.
            if (__instance == Player.m_localPlayer && Outfits.Of(__instance) is { } outfit)
                Outfits.Save(__instance, outfit);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    static class OutfitLoadPatch
    {
        static void Postfix(Player __instance)
        {
            // After Forget, Refresh runs the look postfix, whose call to Of reloads the outfit
            // from the freshly loaded custom data.
            Outfits.Forget(__instance);
            if (__instance == Player.m_localPlayer) Outfits.Refresh(__instance);
        }
    }
}
