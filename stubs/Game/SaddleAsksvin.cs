// Stand-in for the game's asksvin saddle: the item with a blank icon and the seat on the asksvin.
using UnityEngine;

internal static partial class VanillaPrefabs
{
    // Named to run after Uniques, which makes the asksvin.
    [More]
    static void UniquesSaddle()
    {
        Item("SaddleAsksvin", "$item_saddle_asksvin", 1, 20f);
        s_all.Find(p => p.name == "SaddleAsksvin").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
        GameObject asksvin = s_all.Find(p => p.name == "Asksvin");
        asksvin.GetComponent<Tameable>().m_saddleItem = s_all.Find(p => p.name == "SaddleAsksvin").GetComponent<ItemDrop>();
        new GameObject("saddle").transform.SetParent(asksvin.transform, false);
        asksvin.transform.Find("saddle").gameObject.AddComponent<Sadle>();
    }
}
