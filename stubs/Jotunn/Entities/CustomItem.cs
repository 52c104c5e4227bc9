// Stand-in for Jotunn's CustomItem: a mod's item prefab, cloned from a base item and dressed by its config, with the recipe it is crafted with.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // A clone of the base item's prefab under the new name; name, description, weight, stack size and icons from the config.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            Config = itemConfig ?? new ItemConfig();
            if (ItemDrop == null) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Config.Name)) shared.m_name = Config.Name;
            if (!string.IsNullOrEmpty(Config.Description)) shared.m_description = Config.Description;
            if (Config.Weight >= 0f) shared.m_weight = Config.Weight;
            if (Config.StackSize > 0) shared.m_maxStackSize = Config.StackSize;
            if (Config.Icons != null && Config.Icons.Length > 0) shared.m_icons = Config.Icons;
            if (Config.Requirements != null && Config.Requirements.Length > 0) Recipe = new CustomRecipe(this);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
        internal ItemConfig Config { get; }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no item)";
    }
}
