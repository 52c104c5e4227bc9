// Stand-in for the game's asksvin saddle: the item with a blank icon and the seat on the asksvin.
using UnityEngine;

internal static partial class VanillaPrefabs
{
    // Named to run after Uniques, which makes the asksvin.
    [More]
    static void UniquesSaddle()
    {
        Item("SaddleAsksvin", "$item_saddle_asksvin", 1, 20f);
        GameObject asksvin = s_all.Find(p => p.name == "Asksvin");
        asksvin.GetComponent<Tameable>().m_saddleItem = s_all.Find(p => p.name == "SaddleAsksvin").GetComponent<ItemDrop>();
        new GameObject("saddle").transform.SetParent(asksvin.transform, false);
        asksvin.transform.Find("saddle").gameObject.AddComponent<Sadle>();
    }
}
