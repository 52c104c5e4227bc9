// Stand-in for the game's own build prefabs: the hammer with its piece table, crafting stations and the building materials.
using UnityEngine;

internal static partial class VanillaPrefabs
{
    [More]
    static void Building()
    {
        Station("piece_workbench", "$piece_workbench");
        Station("forge", "$piece_forge");
        Item("RoundLog", "$item_roundlog", 50, 2f);
        Item("Hammer", "$item_hammer", 1, 2f);
        var table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(s_root.transform, false);
        s_all.Find(p => p.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
    }

    static void Station(string name, string token)
    {
        GameObject go = Make(name, typeof(ZNetView), typeof(Piece), typeof(CraftingStation));
        go.GetComponent<Piece>().m_name = token;
        go.GetComponent<CraftingStation>().m_name = token;
    }
}
