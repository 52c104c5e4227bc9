// Stand-in for the game's items as the animal code uses them: item data (durability, tooltips, equipping), drops on the ground, stack search and worn items, recipes, crafting and upgrading, item stands, wearing pieces and pickables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    // Every drop in the world is listed; one made from a saved ZDO takes its item back from it.
    partial void Awoken()
    {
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
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        public partial class SharedData
        {
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain = 1f;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public bool m_teleportable = true;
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
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_perfectBlockAdrenaline;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public GameObject m_attackStatusEffect;
            public Attack m_secondaryAttack = new Attack();
            public AiTarget m_aiTargetType;
        }

        public float m_durability = 100f;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public float m_lastAttackTime;
        public bool m_cheated;

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Utility
            || m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Legs
            || m_shared.m_itemType == ItemType.Shoulder || m_shared.m_itemType == ItemType.Trinket || m_shared.m_itemType == ItemType.Ammo;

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
            if (item.IsWeapon())
                text.Append("\n$item_backstab: <color=orange>" + item.m_shared.m_backstabBonus + "x</color>");
            return text.ToString();
        }
    }
}

// One attack of a weapon: its animation and costs.
public partial class Attack
{
    public Skills.SkillType m_skillType;
}

public partial class Inventory
{
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => GetEmptySlots() > 0 || FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel) != null;

    // A stack of that item with room left, or null.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    // The worn (durability) items, for repairs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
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
}

public partial class Recipe
{
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

// The crafting part of the inventory window: the chosen recipe and the item to upgrade.
public partial class InventoryGui
{
    public RectTransform m_inventoryRoot;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    // Crafts the chosen recipe, or upgrades the chosen item one quality level: the new item replaces the old.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData.Clone();
        made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        made.m_stack = m_craftRecipe.m_amount;
        made.m_quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        made.m_durability = made.GetMaxDurability();
        made.m_crafterID = player.GetPlayerID();
        made.m_crafterName = player.GetPlayerName();
        if (m_craftUpgradeItem != null)
        {
            Vector2i slot = m_craftUpgradeItem.m_gridPos;
            inventory.RemoveItem(m_craftUpgradeItem);
            inventory.AddItem(made, slot);
            return;
        }
        inventory.AddItem(made);
    }
}

public partial class UITooltip
{
    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

// A bar drawn in the UI: a value between 0 and the maximum.
public partial class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public Color m_color = Color.white;

    public void SetValue(float value) => m_value = value;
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

// A stand that shows an item hung on it: a copy of the item's attach part, as active as the item has it.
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
        Transform attach = prefab.transform.Find("attach");
        Transform parent = m_attachOther != null ? m_attachOther : transform;
        m_visualItem = attach != null ? Instantiate(attach.gameObject, parent, false) : new GameObject(itemName + "_visual");
        m_visualItem.transform.SetParent(parent, false);
        m_visualItemDrop = prefab.GetComponent<ItemDrop>();
    }
}

// A building piece's wear: its health, damage taken, breaking.
public partial class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_healthPercentage = 1f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public Action m_onDestroyed;
    public GameObject m_wet, m_snow, m_snowWorn, m_snowBroken;
    public Action m_onDamaged;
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

public partial class InventoryElement
{
    public UnityEngine.UI.Image m_icon;
}
