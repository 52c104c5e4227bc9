// Stand-in for the partner mod EpicLoot (randyknapp.mods.epicloot): its plug-in, which items can be magic, and the magic data an item carries.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic, Ancient }

    [BepInPlugin(Guid, "EpicLoot", "0.15.4")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class EpicLoot : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.epicloot";
        // Where an item keeps its magic, as JSON.
        internal const string MagicKey = Guid + "#EpicLoot.MagicItemComponent";

        static readonly HashSet<ItemDrop.ItemData.ItemType> Equipment = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility,
        };

        void Awake()
        {
            new Harmony(Guid).PatchAll(typeof(EpicLoot).Assembly);
            PrefabManager.OnVanillaPrefabsAvailable += AddDust;
        }

        // The enchanting dust, one kind a rarity: what a sacrificed magic item gives.
        static void AddDust()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddDust;
            foreach (ItemRarity rarity in System.Enum.GetValues(typeof(ItemRarity)))
                ItemManager.Instance.AddItem(new CustomItem("Dust" + rarity, "Resin", new ItemConfig { Name = "$mod_epicloot_dust_" + rarity.ToString().ToLowerInvariant() }));
        }

        // Equipment that doesn't stack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanBeMagicItem(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_maxStackSize == 1 && Equipment.Contains(item.m_shared.m_itemType);
        }
    }

    public class MagicItemEffect
    {
        public string EffectType { get; set; } = "";
        public float EffectValue { get; set; }
    }

    // An item's magic: rarity, legendary id and the rolled effects.
    public class MagicItem
    {
        public ItemRarity Rarity { get; set; }
        public string LegendaryID { get; set; } = "";
        public List<MagicItemEffect> Effects { get; set; } = new List<MagicItemEffect>();

        internal static MagicItem Of(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(EpicLoot.MagicKey, out string json) || string.IsNullOrEmpty(json)) return null;
            try { return JsonSerializer.Deserialize<MagicItem>(json); }
            catch (JsonException) { return null; }
        }

        internal void SaveTo(ItemDrop.ItemData item)
        {
            item.m_customData ??= new Dictionary<string, string>();
            item.m_customData[EpicLoot.MagicKey] = JsonSerializer.Serialize(this);
        }
    }
}
