// Stand-in for the game's items as the animal code uses them: item data (durability, tooltips, equipping), drops on the ground, inventory slots, recipes, the crafting window, item stands, wearing pieces and pickables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ZNetView m_nview;
    public bool m_autoPickup = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null && ZNetScene.instance != null) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public void OnDestroy() => s_instances.Remove(this);

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || m_nview.IsValid();

    // The item's stack, quality and custom data live in the drop's ZDO.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, m_itemData.m_crafterName);
        zdo.Set(ZDOVars.s_dataCount, m_itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i++, pair.Value);
        }
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_stack) == 0) return;
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, m_itemData.m_crafterName);
        m_itemData.m_customData = new Dictionary<string, string>();
        int count = zdo.GetInt(ZDOVars.s_dataCount);
        for (int i = 0; i < count; i++) m_itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    // Makes a drop of the item in the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null) return null;
        ItemDrop drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        OnCreateNew(drop, true);
        return drop;
    }

    // Every new drop in the world passes here once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null) OnCreateNew(drop, false);
    }

    // The bool tells a drop made from an item someone had (true) from one the world made (false).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool dropped = false)
    {
        item.m_itemData.m_worldLevel = dropped ? item.m_itemData.m_worldLevel : Game.m_worldLevel;
    }

    // Takes one off the stack (eaten); the drop is gone with the last one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOne()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (m_itemData.m_stack <= 1)
        {
            m_nview.Destroy();
            return true;
        }
        m_itemData.m_stack--;
        Save();
        return true;
    }

    // Merges equal drops lying close together.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_nview == null || !m_nview.IsValid()) return;
        foreach (ItemDrop other in s_instances.ToList())
        {
            if (other == this || other == null || other.m_nview == null || !other.m_nview.IsValid()) continue;
            if (Vector3.Distance(other.transform.position, transform.position) > 4f || !other.m_itemData.IsSameType(m_itemData)) continue;
            if (m_itemData.m_stack + other.m_itemData.m_stack > m_itemData.m_shared.m_maxStackSize) continue;
            m_itemData.m_stack += other.m_itemData.m_stack;
            Save();
            other.m_nview.Destroy();
        }
    }

    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24,
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        public partial class SharedData
        {
            public ItemType m_itemType = ItemType.Misc;
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain = 1f;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_value;
            public float m_equipDuration = 1f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockAdrenaline;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public bool m_aiAttackRangeMin;
            public GameObject m_attackStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public AiTarget m_aiTargetType;
            public float m_movementModifier;
            public StatusEffect m_equipStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
        }

        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_pickedUp;
        public float m_lastAttackTime;
        public bool m_cheated;

        public bool IsEquipable() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Utility
            || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Chest
            || m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Shoulder;

        // What a saved inventory keeps beyond name, stack and quality: slot, wear, variant and maker.
        internal void SaveState(ZPackage pkg)
        {
            var state = new ZPackage();
            state.Write(m_gridPos.x);
            state.Write(m_gridPos.y);
            state.Write(m_durability);
            state.Write(m_variant);
            state.Write(m_crafterID);
            state.Write(m_crafterName);
            state.Write(m_worldLevel);
            pkg.Write(state.GetArray());
        }

        internal void LoadState(ZPackage state)
        {
            m_gridPos = new Vector2i(state.ReadInt(), state.ReadInt());
            m_durability = state.ReadSingle();
            m_variant = state.ReadInt();
            m_crafterID = state.ReadLong();
            m_crafterName = state.ReadString();
            m_worldLevel = state.ReadInt();
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetDurabilityPercentage() => GetMaxDurability() > 0f ? Mathf.Clamp01(m_durability / GetMaxDurability()) : 1f;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && (m_shared.m_maxQuality > 1 || m_quality == other.m_quality);

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        // The item's tooltip: description, then its stats line by line.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool useDynamicText = true)
        {
            var text = new System.Text.StringBuilder(item.m_shared.m_description);
            text.Append("\n");
            if (item.m_crafterID != 0L) text.Append("\n$item_crafter: <color=orange>" + item.m_crafterName + "</color>");
            text.Append("\n$item_weight: <color=orange>" + item.GetWeight(stackOverride).ToString("0.0") + "</color>");
            if (item.m_shared.m_maxQuality > 1 && !crafting) text.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                text.Append("\n$item_durability: <color=orange>" + Mathf.CeilToInt(crafting ? max : item.m_durability) + "/" + Mathf.CeilToInt(max) + "</color>");
            }
            if (item.IsWeapon() || item.m_shared.m_itemType == ItemType.Tool)
                text.Append("\n$item_backstab: <color=orange>" + item.m_shared.m_backstabBonus + "x</color>");
            return text.ToString();
        }
    }
}

// One attack of a weapon: its animation and costs.
[Serializable]
public partial class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_speedFactor = 0.2f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public Skills.SkillType m_skillType;
}

public partial class Inventory
{
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => GetEmptySlots() > 0 || FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel) != null;

    // Into that very slot, if free or holding the same kind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData present = GetItemAt(pos.x, pos.y);
        if (present != null)
        {
            if (!present.IsSameType(item) || present.m_stack + item.m_stack > present.m_shared.m_maxStackSize) return false;
            present.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    // A stack of that item with room left, or null.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item.Clone())) return false;
        fromInventory.RemoveItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        if (!AddItem(copy, new Vector2i(x, y))) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    // The worn (durability) items, for repairs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
    }

    // The dead player's items go into the grave, each in its slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        foreach (ItemDrop.ItemData item in original.m_inventory) m_inventory.Add(item);
        original.m_inventory.Clear();
        Changed();
        original.Changed();
    }
}

public partial class ObjectDB
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    // Fills the look-up by name hash from the item list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(e => e != null && e.NameHash() == nameHash);

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public partial class Recipe
{
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
    public int m_listSortWeight = 100;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

// The inventory and crafting window: the player's grid, an open container, the item being dragged, and crafting.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public RectTransform m_inventoryRoot;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public EffectList m_moveItemEffects = new EffectList();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !m_visible) return;
        UpdateInventory(player);
        UpdateContainer(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Player player)
    {
        if (m_playerGrid != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player, float dt)
    {
        if (m_containerGrid != null && m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    // Crafts the selected recipe, or upgrades the chosen item one quality level: the new item replaces the old.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        Inventory inventory = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            inventory.RemoveItem(m_craftUpgradeItem);
            inventory.AddItem(m_craftUpgradeItem.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.Clone() is ItemDrop.ItemData fresh ? Upgraded(fresh, quality, player) : null);
            return;
        }
        ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData.Clone();
        made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        made.m_stack = m_craftRecipe.m_amount;
        Upgraded(made, quality, player);
        inventory.AddItem(made);
    }

    static ItemDrop.ItemData Upgraded(ItemDrop.ItemData item, int quality, Player player)
    {
        item.m_quality = quality;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem == null && item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
        else if (m_dragItem != null)
        {
            grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            SetupDragItem(null, null, 0);
        }
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }

    public void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public bool CanDropDragOntoItem(ItemDrop.ItemData item) => m_dragItem != null && m_dragItem != item;
}

// A grid of inventory slots shown in the window.
public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Inventory m_inventory;
    public RectTransform m_gridRoot;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<Element> m_elements = new List<Element>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased;
    public Action<InventoryGrid, Vector2i> m_onEnter;
    public Action<Vector2i> OnMoveToUpperInventoryGrid;
    public Action<Vector2i> OnMoveToLowerInventoryGrid;
    public Action<InventoryGrid> OnSetTouchSelection;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    public UIGroupHandler m_uiGroup;

    // One slot as shown.
    public class Element : InventoryElement
    {
        public Vector2i m_pos;
        public Vector2i Position => m_pos;
        public UnityEngine.UI.Button m_button;
        public GameObject m_go;
        public UnityEngine.UI.Image m_icon;
        public UnityEngine.UI.Text m_amount;
        public UnityEngine.UI.Text m_quality;
        public UnityEngine.UI.Image m_equiped;
        public GuiBar m_durability;
        public bool m_used;
        public UITooltip m_tooltip;
    }

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// The tooltip a UI element shows on hover.
public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

// A bar drawn in the UI: a value between 0 and the maximum.
public partial class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_value = 1f;
    public float m_maxValue = 1f;
    public Color m_color = Color.white;

    public void SetValue(float value) => m_value = value;
    public void SetMaxValue(float value) => m_maxValue = value;
    public void SetColor(Color color) => m_color = color;
    public void ResetColor() => m_color = Color.white;
}

// The hotbar: the inventory's first row as shown on screen.
public partial class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
}

// A stand that shows an item hung on it.
public partial class ItemStand : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_visualItem;
    public ItemDrop m_visualItemDrop;
    public Transform m_attachOther;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(string itemName, int variant, int quality)
    {
        if (m_visualItem != null) Destroy(m_visualItem);
        m_visualItem = null;
        m_visualItemDrop = null;
        GameObject prefab = ObjectDB.instance != null && itemName.Length > 0 ? ObjectDB.instance.GetItemPrefab(itemName) : null;
        if (prefab == null) return;
        m_visualItem = new GameObject(itemName + "_visual");
        m_visualItem.transform.SetParent(m_attachOther != null ? m_attachOther : transform, false);
        m_visualItemDrop = prefab.GetComponent<ItemDrop>();
    }
}

// A building piece's wear: its health, damage taken, breaking.
public partial class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public float m_healthPercentage = 1f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public Action m_onDestroyed;
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public Action m_onDamaged;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public HitData.DamageModifiers m_damages;
    public bool m_ashDamageImmune;
    public float m_comfort;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealthPercentage() => m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    public bool Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_Damage", hit);
        return true;
    }

    // The owner applies the damage; at zero health the piece breaks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Remove();
    }

    public void Remove()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        m_nview.Destroy();
    }
}

// A plant or bush that can be picked for an item.
public partial class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_itemPrefab == null) return;
        GameObject go = Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        go.GetComponent<ItemDrop>().m_itemData.m_stack = m_amount + bonus;
        ItemDrop.OnCreateNew(go);
        m_nview.Destroy();
    }
}

// An item lying in the world to be picked (mushrooms, stones).
public partial class PickableItem : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_Pick", RPC_Pick);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        m_nview.InvokeRPC("RPC_Pick");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_itemPrefab == null) return;
        ItemDrop drop = ItemDrop.DropItem(m_itemPrefab.m_itemData, m_stack, transform.position, Quaternion.identity);
        m_nview.Destroy();
    }
}

public partial class TombStone
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

// A UI element of an inventory slot.
public partial class InventoryElement : MonoBehaviour { }

// A group of UI elements the pad can switch between.
public partial class UIGroupHandler : MonoBehaviour
{
    public bool m_active;
    public int m_groupPriority;

    public void SetActive(bool active) => m_active = active;
}
