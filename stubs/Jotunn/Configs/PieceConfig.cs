// Stand-in for Jotunn's PieceConfig: what a mod's piece is built with (its piece table, category, crafting station and costs).
using System;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        // The name of the tool's piece table, e.g. "_HammerPieceTable".
        public string PieceTable { get; set; } = string.Empty;
        // A name of the game's piece categories; empty keeps the piece's own.
        public string Category { get; set; } = string.Empty;
        // The prefab name of the station needed nearby; empty keeps the piece's own.
        public string CraftingStation { get; set; } = string.Empty;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }
}
