// Stand-in for Jotunn's PieceManager: the mods' pieces, registered as prefabs and put into the named piece table of the game's tool, with station and costs looked up once the world is there.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        static PieceManager instance;
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static PieceManager Instance => instance ??= new PieceManager();

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        // Pieces added before the world start go into their tables once the prefabs are registered.
        PieceManager() => PrefabManager.OnPrefabsRegistered += () => Pieces.ForEach(Register);

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid())
            {
                Log.LogWarning("Not adding piece " + customPiece + ": no Piece component or no piece table");
                return false;
            }
            if (Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Log.LogWarning("Piece " + customPiece + " was already added");
                return false;
            }
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
            if (ZNetScene.instance != null && ObjectDB.instance != null) Register(customPiece);
            return true;
        }

        // The tables are found on the tools in the ObjectDB.
        static PieceTable GetPieceTable(string name) => ObjectDB.instance == null ? null : ObjectDB.instance.m_items
            .Select(item => item != null ? item.GetComponent<ItemDrop>() : null)
            .Select(drop => drop != null ? drop.m_itemData.m_shared.m_buildPieces : null)
            .FirstOrDefault(table => table != null && table.name == name);

        // Into its table, once: the config's station, category and costs go onto the piece.
        static void Register(CustomPiece custom)
        {
            PieceTable table = GetPieceTable(custom.Config.PieceTable);
            if (table == null)
            {
                Log.LogError("Piece " + custom + ": no piece table " + custom.Config.PieceTable);
                return;
            }
            if (table.m_pieces.Contains(custom.PiecePrefab)) return;
            PieceConfig config = custom.Config;
            Piece piece = custom.Piece;
            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                GameObject station = ZNetScene.instance.GetPrefab(config.CraftingStation);
                piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                if (piece.m_craftingStation == null) Log.LogWarning("Piece " + custom + ": no crafting station " + config.CraftingStation);
            }
            if (!string.IsNullOrEmpty(config.Category))
            {
                if (Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) piece.m_category = category;
                else Log.LogWarning("Piece " + custom + ": no category " + config.Category);
            }
            var costs = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in config.Requirements ?? Array.Empty<RequirementConfig>())
            {
                Piece.Requirement cost = requirement?.GetRequirement();
                if (cost != null) costs.Add(cost);
                else Log.LogWarning("Piece " + custom + ": no item " + requirement?.Item);
            }
            piece.m_resources = costs.ToArray();
            table.m_pieces.Add(custom.PiecePrefab);
        }
    }
}
