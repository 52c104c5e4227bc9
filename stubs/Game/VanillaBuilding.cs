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

        // Poles of 1 m and 2 m around their middle, with a box collider and snap points at both ends.
        Pole("wood_pole", 1f);
        Pole("wood_pole2", 2f);
        // A stake wall 2 m wide and 4 m high, snapping at its four corners; a gate 2 m by 2 m, snapping at its foot.
        Model(Make("stake_wall", typeof(ZNetView), typeof(Piece), typeof(WearNTear)), new Vector3(2f, 4f, 0.5f), new Color(0.55f, 0.4f, 0.25f), 1f, 0f, 4f);
        Model(Make("wood_gate", typeof(ZNetView), typeof(Piece), typeof(WearNTear)), new Vector3(2f, 2f, 0.2f), new Color(0.6f, 0.45f, 0.3f), 1f, 0f);
    }

    static void Pole(string name, float height)
    {
        GameObject pole = Make(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(LODGroup), typeof(BoxCollider));
        pole.GetComponent<BoxCollider>().size = new Vector3(0.2f, height, 0.2f);
        Model(pole, new Vector3(0.2f, height, 0.2f), new Color(0.6f, 0.45f, 0.3f), 0f, -height / 2f, height / 2f);
        pole.transform.Find("New").localPosition = new Vector3(0f, -height / 2f, 0f);
    }

    // A model "New" (mesh with its foot at 0, one coloured material) and snap points at x = ±halfWidth on the given heights.
    static void Model(GameObject go, Vector3 size, Color color, float halfWidth, params float[] snapHeights)
    {
        var model = new GameObject("New");
        model.transform.SetParent(go.transform, false);
        var mesh = new Mesh { name = go.name, bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        var material = new Material(Shader.Find("Custom/Piece")) { name = go.name };
        material.color = color;
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        foreach (float y in snapHeights)
            foreach (float x in halfWidth > 0f ? new[] { -halfWidth, halfWidth } : new[] { 0f })
            {
                var snap = new GameObject("_snappoint") { tag = "snappoint" };
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = new Vector3(x, y, 0f);
            }
    }

    static void Station(string name, string token)
    {
        GameObject go = Make(name, typeof(ZNetView), typeof(Piece), typeof(CraftingStation));
        go.GetComponent<Piece>().m_name = token;
        go.GetComponent<CraftingStation>().m_name = token;
    }
}
