// Stand-in for the game's building: the pieces' build data (name, icon, costs, station, category), piece tables on the tools, crafting stations, and wear.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        Furniture,
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    // Off: not offered for building, what is built stays.
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    // One cost: the item, how many, and whether tearing the piece down gives it back.
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

// The pieces a tool builds (the hammer's, the cultivator's ...), found through the tool's item data.
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// A workbench, forge and the like: pieces that name it need it nearby.
public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            // The tool's piece table; null for items that build nothing.
            public PieceTable m_buildPieces;
        }
    }
}

public partial class PieceTable
{
    // What the build menu offers: the pieces that are enabled.
    public List<Piece> m_availablePieces = new List<Piece>();

    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled) m_availablePieces.Add(piece);
        }
    }
}

public partial class Player
{
    // The piece table of the tool in hand; the host or a test sets it.
    public PieceTable m_buildPieces;

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable();
    }
}

