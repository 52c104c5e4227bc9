// Stand-in for the game's parts the wardrobe and outfit reach: the worn gear places, the look others see, the chest's art and sounds, the inventory screen's right click and its texts.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class Humanoid
{
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_hiddenRightItem;

    // Armour and the left hand take their own place; false for what goes into the right hand.
    bool EquipGear(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    // Takes the item from whichever place holds it, then shows the gear anew.
    void UnequipGear(ItemDrop.ItemData item)
    {
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_leftItem == item) m_leftItem = null;
        SetupEquipment();
    }

    bool WearsGear(ItemDrop.ItemData item) => m_helmetItem == item || m_chestItem == item || m_legItem == item
        || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item;

    void SetupEquipment()
    {
        // Only a Player's look is refreshed in this stub; the game's SetupEquipment also updates
        // the status effects that worn gear gives.
        if (this is Player player && m_visEquipment != null) player.SetupVisEquipment(m_visEquipment, false);
    }
}

public partial class Player
{
    // What others see: the prefab of each worn piece, 0 for an empty place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(Hash(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 0);
            visEq.SetRightItem(Hash(m_rightItem), m_rightItem?.m_quality ?? 0);
            visEq.SetLeftBackItem(Hash(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0, m_hiddenLeftItem?.m_quality ?? 0);
            visEq.SetRightBackItem(Hash(m_hiddenRightItem), m_hiddenRightItem?.m_quality ?? 0);
        }
        // Only the gear places are set in this stub; the game's version also sets beard, hair,
        // skin and hair colour here.
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 0);
        visEq.SetUtilityItem(Hash(m_utilityItem));
    }

    static int Hash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
}

public partial class VisEquipment
{
    public int m_currentLeftItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentUtilityItemHash;

    /// <summary>
    /// In this stub each setter only stores the hash and ignores variant and quality; the game's
    /// VisEquipment also keeps the variant and writes the values to the object's network data, so
    /// other players see the gear.
    /// </summary>
    public void SetLeftItem(int hash, int variant, int quality) => m_currentLeftItemHash = hash;
    public void SetRightItem(int hash, int quality) => m_currentRightItemHash = hash;
    public void SetLeftBackItem(int hash, int variant, int quality) => m_currentLeftBackItemHash = hash;
    public void SetRightBackItem(int hash, int quality) => m_currentRightBackItemHash = hash;
    public void SetChestItem(int hash) => m_currentChestItemHash = hash;
    public void SetLegItem(int hash) => m_currentLegItemHash = hash;
    public void SetHelmetItem(int hash) => m_currentHelmetItemHash = hash;
    public void SetShoulderItem(int hash, int variant, int quality) => m_currentShoulderItemHash = hash;
    public void SetUtilityItem(int hash) => m_currentUtilityItemHash = hash;
}

public partial class Inventory
{
    public void Changed(bool a, bool b) => Changed();
}

public partial class ZPackage
{
    public ushort ReadUShort() => m_reader.ReadUInt16();
}

public partial class Container
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
}

// The screen's root and animator, the texts beside the grids and the second button of the container window.
public partial class InventoryGui
{
    public Animator m_animator;
    public Button m_stackAllButton;
    public TMPro.TMP_Text m_containerWeight;
    public TMPro.TMP_Text m_armor;
    public TMPro.TMP_Text m_weight;

    // Right click on a slot: uses the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    void BuildSideParts()
    {
        if (m_inventoryRoot == null) m_inventoryRoot = (RectTransform)transform;
        m_animator = gameObject.AddComponent<Animator>();
        m_stackAllButton = Part(m_container, "StackAll", new Vector2(120f, 30f), new Vector2(130f, -110f)).AddComponent<Button>();
        m_containerWeight = Part(m_container, "Weight", new Vector2(100f, 30f), new Vector2(250f, 110f)).AddComponent<TMPro.TextMeshProUGUI>();
        m_armor = Part(m_player, "Armor", new Vector2(80f, 30f), new Vector2(260f, -150f)).AddComponent<TMPro.TextMeshProUGUI>();
        m_weight = Part(m_player, "Weight", new Vector2(80f, 30f), new Vector2(260f, -120f)).AddComponent<TMPro.TextMeshProUGUI>();
    }
}

internal static partial class VanillaPrefabs
{
    // The wood chest's look, the wardrobe's costs, and pieces of armour and weapons to wear.
    [More]
    static void Outfit()
    {
        var look = new GameObject("woodchest");
        look.transform.SetParent(s_all.Find(p => p.name == "piece_chest_wood").transform, false);
        look.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "woodchest" };
        s_all.Find(p => p.name == "Player").AddComponent<VisEquipment>();
        Item("FineWood", "$item_finewood", 50, 2f);
        Item("BronzeNails", "$item_bronzenails", 100, 0.5f);
        Gear("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet);
        Gear("ArmorLeatherChest", "$item_chest_leather", ItemDrop.ItemData.ItemType.Chest);
        Gear("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest);
        Gear("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield);
        Gear("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        // The rest of the pieces whose icons the wardrobe shows in empty slots: their kind and skill decide the slot.
        Gear("ArmorLeatherLegs", "$item_armorleatherlegs", ItemDrop.ItemData.ItemType.Legs);
        Gear("CapeDeerHide", "$item_capedeerhide", ItemDrop.ItemData.ItemType.Shoulder);
        Gear("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.Utility);
        var one = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        var two = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        foreach ((string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill) in new[]
        {
            ("AxeBronze", one, Skills.SkillType.Axes), ("Club", one, Skills.SkillType.Clubs), ("KnifeFlint", one, Skills.SkillType.Knives),
            ("SpearFlint", one, Skills.SkillType.Spears), ("AtgeirBronze", two, Skills.SkillType.Polearms), ("THSwordKrom", two, Skills.SkillType.Swords),
            ("Battleaxe", two, Skills.SkillType.Axes), ("SledgeStagbreaker", two, Skills.SkillType.Clubs),
            ("CrossbowArbalest", two, Skills.SkillType.Crossbows), ("StaffFireball", two, Skills.SkillType.ElementalMagic),
        })
        {
            Gear(name, "$item_" + name.ToLowerInvariant(), type);
            Shared(name).m_skillType = skill;
        }
    }

    static void Gear(string name, string token, ItemDrop.ItemData.ItemType type)
    {
        Item(name, token, 1, 3f);
        Shared(name).m_itemType = type;
    }
}
