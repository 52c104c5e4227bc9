// Stand-in for the game's riding and what the leash, whistle and saddle code reaches around it: the lox with its saddle and attacks, the boar's bite, fine wood and thunderstone, a creature's default items, the rider's steering and dismount, the HUD's hotbar.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

internal static partial class VanillaPrefabs
{
    // Named to run after Tiere: the boar made there gets its bite.
    [More]
    static void TiereReiten()
    {
        Item("FineWood", "$item_finewood", 50, 1f);
        Item("Thunderstone", "$item_thunderstone", 50, 1f);
        Item("SaddleLox", "$item_saddlelox", 1, 20f);
        s_all.Find(p => p.name == "Boar").GetComponent<Humanoid>().m_defaultItems = new[] { Attack("boar_base_attack") };
        GameObject lox = Animal("Lox", "$enemy_lox", 1000f, typeof(Tameable), typeof(Rigidbody));
        lox.GetComponent<Humanoid>().m_defaultItems = new[] { Attack("lox_bite"), Attack("lox_stomp") };
        lox.GetComponent<Tameable>().m_saddleItem = s_all.Find(p => p.name == "SaddleLox").GetComponent<ItemDrop>();
        var seat = new GameObject("saddle");
        seat.transform.SetParent(lox.transform, false);
        seat.AddComponent<Sadle>();
    }

    // A creature's attack: a weapon item aimed at enemies.
    static GameObject Attack(string name)
    {
        Item(name, name, 1, 0f);
        GameObject go = s_all[s_all.Count - 1];
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        return go;
    }
}

public partial class Humanoid
{
    // A creature starts with its default items (its attacks) in its inventory.
    public void Start()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
        }
    }
}

public partial class Player
{
    // Gets off what the player sits on; a saddle has no rider then.
    public void AttachStop()
    {
        if (m_doodadController is Sadle sadle && sadle.m_nview != null && sadle.m_nview.IsValid()) sadle.m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        m_attached = false;
        m_doodadController = null;
    }
}

public partial class Sadle
{
    // The rider's steering as the mount's owner gets it: the direction, and the speed unless it says no change.
    void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        m_controlDir = rideDir;
        if (rideSpeed != (int)Speed.NoChange) m_speed = (Speed)rideSpeed;
    }
}

public partial class Hud
{
    // The hotbar, as the game's HUD has it.
    public void Start()
    {
        if (GetComponentInChildren<HotkeyBar>(true) != null) return;
        var bar = new GameObject("HotKeyBar", typeof(RectTransform));
        bar.transform.SetParent(transform, false);
        bar.AddComponent<HotkeyBar>();
    }
}

public partial class HotkeyBar
{
    // The slot template with the parts the game's has: icon, durability bar, amount, equipped and queued marks, key
    // binding, selection and background.
    public void Awake()
    {
        if (m_elementPrefab != null) return;
        Transform templates = GameHost.Panel(transform, "Templates").transform;
        m_elementPrefab = new GameObject("ElementData", typeof(RectTransform));
        m_elementPrefab.transform.SetParent(templates, false);
        Part("icon").AddComponent<Image>();
        Part("durability").AddComponent<GuiBar>();
        Part("amount").AddComponent<TMPro.TextMeshProUGUI>();
        Part("binding").AddComponent<TMPro.TextMeshProUGUI>();
        Part("equiped");
        Part("queued");
        Part("selected");
        Part("bkg").AddComponent<Image>();
    }

    GameObject Part(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(m_elementPrefab.transform, false);
        return go;
    }
}
