// Stand-in for the game's own prefabs: plain objects, named as in the game, carrying just the components the code reads. Kept under an inactive root, so they never wake.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

internal static partial class VanillaPrefabs
{
    static GameObject s_root;
    static List<GameObject> s_all;

    internal static List<GameObject> All
    {
        get
        {
            if (s_all == null || s_root == null) Build();
            return s_all;
        }
    }

    static void Build()
    {
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);
        s_all = new List<GameObject>();

        Player player = Make("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        player.m_name = "Human";
        player.m_health = 25f;

        // The greydwarf here is a bare Character with no AI, whereas the game's greydwarf is a
        // Humanoid driven by a MonsterAI.
        Character greydwarf = Make("Greydwarf", typeof(ZNetView), typeof(Character)).GetComponent<Character>();
        greydwarf.m_name = "$enemy_greydwarf";
        greydwarf.m_faction = Character.Faction.ForestMonsters;
        greydwarf.m_health = 40f;
        Make("Greydwarf_ragdoll", typeof(ZNetView), typeof(Ragdoll));

        Box(Make("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone)), "$piece_tombstone", 8, 4);
        Box(Make("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(Container)), "$piece_chest_wood", 5, 2);
        Make("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea)).GetComponent<PrivateArea>().m_radius = 32f;
        Box(Child(Make("Cart", typeof(ZNetView), typeof(Piece), typeof(Vagon)), "Container"), "$tag_cart", 6, 3);
        Box(Child(Make("Karve", typeof(ZNetView), typeof(Piece), typeof(Ship)), "piece_chest"), "$tag_karve", 2, 2);
        Box(Make("incinerator", typeof(ZNetView), typeof(Piece), typeof(Incinerator), typeof(Container)), "$piece_incinerator", 1, 1);

        Item("Wood", "$item_wood", 50, 2f);
        Item("Stone", "$item_stone", 50, 2f);
        Item("Resin", "$item_resin", 50, 0.3f);
        Item("Coins", "$item_coins", 999, 0.1f);

        // More prefabs come from the other files of this partial class: every method marked [More], by name.
        foreach (MethodInfo more in typeof(VanillaPrefabs).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(m => m.IsDefined(typeof(MoreAttribute))).OrderBy(m => m.Name))
            more.Invoke(null, null);
    }

    [AttributeUsage(AttributeTargets.Method)]
    sealed class MoreAttribute : Attribute { }

    // A name is made once: asked again, the prefab gets only the components it lacks.
    static GameObject Make(string name, params Type[] components)
    {
        GameObject go = s_all.Find(p => p.name == name);
        if (go == null)
        {
            go = new GameObject(name);
            go.transform.SetParent(s_root.transform, false);
            s_all.Add(go);
        }
        foreach (Type type in components) if (go.GetComponent(type) == null) go.AddComponent(type);
        return go;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<Container>();
        return go;
    }

    static void Box(GameObject go, string name, int width, int height)
    {
        Container container = go.GetComponent<Container>();
        container.m_name = name;
        container.m_width = width;
        container.m_height = height;
    }

    // An item with a blank icon.
    static void Item(string name, string token, int maxStack, float weight)
    {
        GameObject go = Make(name, typeof(ZNetView), typeof(ItemDrop));
        ItemDrop.ItemData data = go.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        data.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
        data.m_shared.m_name = token;
        data.m_shared.m_maxStackSize = maxStack;
        data.m_shared.m_weight = weight;
    }
}
