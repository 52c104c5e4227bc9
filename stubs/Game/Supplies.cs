// Stand-in for the game's inventory screen and what a supply bar touches: InventoryGui and InventoryGrid with their slots, grid positions, weight, equipment and ammo, eating, saving the player, graves, and stack requests to a container's owner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// A slot in an inventory grid.
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Ammo, AmmoNonEquipable, TwoHandedWeapon, TwoHandedWeaponLeft, Shield, Helmet, Chest, Legs, Shoulder, Utility, Trinket }

        public Vector2i m_gridPos;
        public bool m_equipped;

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name;
    }

    public partial class ItemData
    {
        public partial class SharedData
        {
            public ItemData.ItemType m_itemType = ItemData.ItemType.Material;
            public bool m_questItem;
            // Ammo: its kind; a bow or crossbow: the kind it shoots.
            public string m_ammoType = "";
        }
    }
}

public partial class Inventory
{
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => FindEmptySlot(true).x >= 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // The first free slot row by row, from the top or from the bottom row up; (-1, -1) when full.
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    // The first ammo of that kind (of that prefab, when one is named).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) => m_inventory.FirstOrDefault(i =>
        (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
        && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName)));

    // The item itself into a free slot, or onto a stack of its kind that has room for all of it.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (!SameKind(there, item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    // The whole stack to wherever it fits here; what does not fit stays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData moving = item.Clone();
        if (AddItem(moving)) fromInventory.RemoveItem(item);
        else
        {
            item.m_stack = moving.m_stack;
            fromInventory.Changed();
        }
    }

    // That many onto the slot: the item itself into a free slot when all of it moves, else a part onto the slot or
    // onto the stack of its kind there, as far as it has room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height || (there != null && !SameKind(there, item))) return false;
        if (there == null && amount == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            if (there == null)
            {
                there = item.Clone();
                there.m_stack = 0;
                there.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(there);
            }
            int moved = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            there.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        if (fromInventory != this) Changed();
        return true;
    }

    // A dead player's grave takes everything not equipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        foreach (ItemDrop.ItemData item in original.m_inventory.Where(i => !i.m_equipped).ToList())
            MoveItemToThis(original, item);
    }
}

public partial class Humanoid
{
    public ItemDrop.ItemData m_ammoItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    // Only what the inventory holds is put on; ammo takes the ammo place, anything else the right hand, where a
    // tool's piece table puts the player in build mode.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
        {
            if (m_ammoItem != null) UnequipItem(m_ammoItem, false);
            m_ammoItem = item;
        }
        else if (!EquipGear(item))
        {
            if (m_rightItem != null) UnequipItem(m_rightItem, false);
            m_rightItem = item;
            if (this is Player player)
            {
                player.m_buildPieces = item.m_shared.m_buildPieces;
                player.UpdateAvailablePiecesList();
            }
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_rightItem == item)
        {
            m_rightItem = null;
            if (this is Player player)
            {
                player.m_buildPieces = null;
                player.UpdateAvailablePiecesList();
            }
        }
        UnequipGear(item);
        item.m_equipped = false;
    }

    public void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }

    // Equipping takes no time here, so no equip of the item waits to be called off.
    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    // Eats a consumable; puts anything else on or takes it off.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) ToggleEquipped(item);
        else if (this is Player player && player.EatFood(item)) inventory.RemoveOneItem(item);
    }

    // An item on the ground goes into the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        Object.Destroy(go);
        return true;
    }
}

public partial class Player
{
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();

    public partial class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
    }

    // One food of a kind at a time.
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (m_foods.Any(f => f.m_name == item.m_shared.m_name))
        {
            Message(MessageHud.MessageType.Center, "$msg_nomore");
            return false;
        }
        m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item });
        return true;
    }

    // The character's data: its custom data, then its inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_inventory.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
    }

    // On death the grave takes the inventory, worn items unequipped first unless DeathKeepEquip is set; with nothing in it
    // no grave is made.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        if (!ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip)) UnequipAllItems();
        GameObject prefab = ZNetScene.instance.GetPrefab("Player_tombstone");
        TombStone tomb = Object.Instantiate(prefab, transform.position, transform.rotation).GetComponent<TombStone>();
        tomb.m_container.GetInventory().MoveInventoryToGrave(m_inventory);
        tomb.Setup(GetPlayerName(), GetPlayerID());
    }
}

public partial class TombStone
{
    // The grave stands in the world from its first frame on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

// Stacking into a container asks its owner first; the requester becomes the owner.
public partial class Container
{
    public void StackAll()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RequestStack", PlayerID(Player.m_localPlayer));
    }

    public void RPC_RequestStack(long uid, long playerID)
    {
        bool granted = !InUse();
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "StackResponse", granted);
    }

    // Granted: the local player's unequipped items of kinds the container holds go into it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => !i.m_equipped && m_inventory.GetAllItems().Any(i.IsSameType)).ToList())
            m_inventory.MoveItemToThis(player.GetInventory(), item);
    }
}

// One attack of a weapon; a bow's or crossbow's shot takes ammo of its kind from the inventory.
public partial class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    static bool Fits(Humanoid character, ItemDrop.ItemData ammo, ItemDrop.ItemData weapon) =>
        ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) =>
        string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || Fits(character, character.GetAmmoItem(), weapon) || FindAmmo(character, weapon) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon) =>
        character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);

    // Puts on ammo for the weapon unless fitting ammo is on already.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (Fits(character, character.GetAmmoItem(), weapon)) return true;
        ItemDrop.ItemData ammo = FindAmmo(character, weapon);
        return ammo != null && character.EquipItem(ammo);
    }

    // One piece for the shot: of the ammo put on, else of the first found (which is put on when it can be).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = m_character.GetAmmoItem();
        if (!Fits(m_character, ammoItem, m_weapon))
        {
            ammoItem = FindAmmo(m_character, m_weapon);
            if (ammoItem == null) return false;
            if (ammoItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) m_character.EquipItem(ammoItem);
        }
        return m_character.GetInventory().RemoveItem(ammoItem, 1);
    }
}

public partial class EffectList
{
    // Makes each effect at the place; returns what was made.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_prefab != null).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent)).ToArray();
}

// A slot on screen: its button, amount, tooltip, and whether an item lies there.
public partial class InventoryElement : MonoBehaviour
{
    public Button m_button;
    public UITooltip m_tooltip;
    public TMPro.TMP_Text m_amount;
    public bool m_used;
    public Vector2i Position { get; set; }
}

public partial class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
}

// A part of a screen that can take the pad's focus; the active one with the highest priority has it.
public partial class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;
    public bool m_active = true;

    public void SetActive(bool active) => m_active = active;
}

// The slots of one inventory, a copy of m_elementPrefab for each cell, m_elementSpace apart.
public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 70f;
    [NonSerialized] public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid, Vector2i> m_onEnter;
    public Action<Vector2i> OnMoveToLowerInventoryGrid;
    public Action<Vector2i> OnMoveToUpperInventoryGrid;
    public Action<InventoryGrid> OnSetTouchSelection;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    // Lays out a slot a cell when the size changes, then shows what lies in each.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (m_elements.Count != inventory.GetWidth() * inventory.GetHeight())
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    InventoryElement element = Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>();
                    element.Position = new Vector2i(x, y);
                    ((RectTransform)element.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_used = item != null;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            if (item == null) continue;
            element.m_tooltip.m_topic = item.m_shared.m_name;
            element.m_tooltip.m_text = "";
        }
    }

    // The dragged amount lands on the slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

// The inventory screen: the player's panel and grid above, the open container's window below. Shown while visible;
// each frame it shows the container's and the player's items.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    public TMPro.TMP_Text m_containerName;
    public Button m_takeAllButton;
    public EffectList m_moveItemEffects = new EffectList();
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    bool m_visible;

    public void Awake()
    {
        instance = this;
        if (m_player == null) Build();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    // Opens the inventory, with the container's window when one is given.
    public void Show(Container container)
    {
        m_visible = true;
        m_animator.SetBool("visible", true);
        m_currentContainer = container;
        m_player.gameObject.SetActive(true);
        m_container.gameObject.SetActive(container != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_animator.SetBool("visible", false);
        SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        UpdateContainer(player);
        UpdateInventory(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Player player) => m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);

    // The open container's items; a drag from an inventory no longer shown is let go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        Inventory open = m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        if (m_dragInventory != null && m_dragInventory != player.GetInventory() && m_dragInventory != open) SetupDragItem(null, null, 1);
        if (open == null) return;
        m_containerName.text = m_currentContainer.m_name;
        m_containerGrid.UpdateInventory(open, null, m_dragItem);
    }

    // A click on a slot: drops what is dragged there; else moves the item to the other window (Move) or picks it up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (m_dragGo != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null || player == null) return;
        if (mod != InventoryGrid.Modifier.Move)
        {
            SetupDragItem(item, grid.GetInventory(), item.m_stack);
            return;
        }
        Inventory other = grid.GetInventory() != player.GetInventory() ? player.GetInventory() : m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        if (other != null) other.MoveItemToThis(grid.GetInventory(), item);
    }

    // Letting go of a drag over another slot drops it there.
    public void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragGo != null && item != m_dragItem) OnSelectedItem(grid, item, pos, InventoryGrid.Modifier.Select);
    }

    // The dragged stack may land on an empty slot, on itself or on a stack of its kind.
    public bool CanDropDragOntoItem(ItemDrop.ItemData item) => m_dragItem == null || item == null || item.IsSameType(m_dragItem);

    // Picks up an item to drag; null lets go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("DragItem", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
    }

    public void OnTakeAll()
    {
        if (m_currentContainer != null && Player.m_localPlayer != null) m_currentContainer.TakeAll(Player.m_localPlayer);
    }

    // The parts as the game's prefab has them: the slot template, the player's panel with its 8 x 4 grid, the
    // container's window with its grid, scrollbar, name and take-all button. Both hidden until shown.
    void Build()
    {
        m_inventoryRoot = (RectTransform)transform;
        Transform templates = GameHost.Panel(transform, "Templates").transform;
        GameObject slot = Part(templates, "Element", new Vector2(64f, 64f), Vector2.zero);
        InventoryElement element = slot.AddComponent<InventoryElement>();
        element.m_button = slot.AddComponent<Button>();
        element.m_button.image = slot.AddComponent<Image>();
        element.m_tooltip = slot.AddComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = Part(templates, "Tooltip", new Vector2(200f, 80f), Vector2.zero);
        element.m_icon = Part(slot.transform, "icon", new Vector2(56f, 56f), Vector2.zero).AddComponent<Image>();
        element.m_amount = Part(slot.transform, "amount", new Vector2(60f, 20f), new Vector2(0f, -20f)).AddComponent<TMPro.TextMeshProUGUI>();
        Part(slot.transform, "binding", new Vector2(20f, 20f), new Vector2(-22f, 22f)).AddComponent<TMPro.TextMeshProUGUI>();
        m_player = (RectTransform)Part(transform, "Player", new Vector2(600f, 340f), new Vector2(0f, 200f)).transform;
        m_playerGrid = Grid(m_player, "PlayerGrid", slot);
        m_container = (RectTransform)Part(transform, "Container", new Vector2(600f, 250f), new Vector2(0f, -150f)).transform;
        m_containerGrid = Grid(m_container, "ContainerGrid", slot);
        m_containerGrid.m_scrollbar = Part(m_containerGrid.transform, "Scrollbar", new Vector2(10f, 240f), new Vector2(290f, 0f)).AddComponent<Scrollbar>();
        m_containerName = Part(m_container, "Name", new Vector2(300f, 30f), new Vector2(0f, 110f)).AddComponent<TMPro.TextMeshProUGUI>();
        GameObject takeAll = Part(m_container, "TakeAll", new Vector2(120f, 30f), new Vector2(0f, -110f));
        m_takeAllButton = takeAll.AddComponent<Button>();
        m_takeAllButton.image = takeAll.AddComponent<Image>();
        m_takeAllButton.onClick.AddPersistentListener("OnTakeAll", (UnityEngine.Events.UnityAction)OnTakeAll);
        GameObject label = Part(takeAll.transform, "Text", new Vector2(120f, 30f), Vector2.zero);
        label.AddComponent<Text>().text = "$inventory_takeall";
        label.AddComponent<Localize>();
        BuildSideParts();
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    static InventoryGrid Grid(Transform panel, string name, GameObject slot)
    {
        InventoryGrid grid = Part(panel, name, new Vector2(560f, 280f), Vector2.zero).AddComponent<InventoryGrid>();
        grid.m_elementPrefab = slot;
        grid.m_gridRoot = (RectTransform)Part(grid.transform, "Root", new Vector2(560f, 280f), new Vector2(-245f, 105f)).transform;
        return grid;
    }

    static GameObject Part(Transform parent, string name, Vector2 size, Vector2 pos)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = size;
        rect.anchoredPosition = pos;
        return go;
    }
}

internal static partial class VanillaPrefabs
{
    // Food, arrows and the bow that shoots them.
    [More]
    static void Supplies()
    {
        Item("Raspberry", "$item_raspberries", 50, 0.1f);
        Item("ArrowWood", "$item_arrow_wood", 100, 0.1f);
        Item("Bow", "$item_bow", 1, 1f);
        Shared("Raspberry").m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        Shared("ArrowWood").m_itemType = ItemDrop.ItemData.ItemType.Ammo;
        Shared("ArrowWood").m_ammoType = "$ammo_arrows";
        Shared("Bow").m_itemType = ItemDrop.ItemData.ItemType.Bow;
        Shared("Bow").m_ammoType = "$ammo_arrows";
    }

    static ItemDrop.ItemData.SharedData Shared(string name) => s_all.Find(p => p.name == name).GetComponent<ItemDrop>().m_itemData.m_shared;
}
