// Stand-in for Jotunn's CustomPiece: a mod's piece prefab with the config that puts it into a tool's piece table.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            FixReference = fixReference;
            Config = pieceConfig ?? new PieceConfig();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        // Asks for references to vanilla assets to be resolved; the stand-in's prefabs already hold real references.
        public bool FixReference { get; set; }
        internal PieceConfig Config { get; }

        public bool IsValid() => PiecePrefab != null && Piece != null && !string.IsNullOrEmpty(Config.PieceTable);

        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : "(no piece)";
    }
}
