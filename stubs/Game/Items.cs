// Stand-in for the game's items: ObjectDB (item prefabs, recipes), ItemDrop with its item data, Recipe and Inventory (stacks in slots, saved to a package).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // The vanilla items are there from the start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in VanillaPrefabs.All)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || m_items.Contains(prefab)) continue;
            drop.m_itemData.m_dropPrefab = prefab;
            m_items.Add(prefab);
        }
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) =>
        m_itemByHash.TryGetValue(hash, out GameObject item) ? item : m_items.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        // Kept in memory and in saved inventories; the engine does not serialize a dictionary, so a copy of a prefab starts empty.
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A copy with its own custom data; the shared data stays shared.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
        }
    }
}

// Items in a grid of width times height slots, one stack a slot.
public partial class Inventory
{
    readonly string m_name;
    readonly int m_width;
    public int m_height;
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    // The number of items of that name (quality -1: any quality).
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    // Tops up stacks of the same item first, then takes free slots; false if not all of it fits (what fit stays in).
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left == 0) break;
            if (!SameKind(stack, item)) continue;
            int add = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (add <= 0) continue;
            stack.m_stack += add;
            left -= add;
        }
        while (left > 0 && GetEmptySlots() > 0)
        {
            // An item that fits whole into a free slot goes in itself, as in the game.
            ItemDrop.ItemData copy = left == item.m_stack && left <= Math.Max(1, item.m_shared.m_maxStackSize) ? item : item.Clone();
            copy.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            copy.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        bool all = left == 0;
        if (left != item.m_stack) Changed();
        item.m_stack = left > 0 ? left : item.m_stack;
        return all;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Moves over everything from the other inventory that fits here.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            ItemDrop.ItemData moving = item.Clone();
            if (AddItem(moving)) fromInventory.m_inventory.Remove(item);
            else item.m_stack = moving.m_stack;
        }
        fromInventory.Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1); // the format version, then the count
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            item.SaveState(pkg);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // Items whose prefab the ObjectDB does not know are left out.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            var state = new ZPackage(pkg.ReadByteArray());
            var custom = new Dictionary<string, string>();
            int customCount = pkg.ReadInt();
            for (int j = 0; j < customCount; j++) custom[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Debug.LogWarning("Inventory " + m_name + ": unknown item " + prefabName);
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_gridPos = pos;
            item.LoadState(state);
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }

    static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
        && a.m_customData.Count == b.m_customData.Count && !a.m_customData.Except(b.m_customData).Any();

    void Changed() => m_onChanged?.Invoke();
}
