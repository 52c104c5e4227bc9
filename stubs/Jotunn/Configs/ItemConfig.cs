// Stand-in for Jotunn's ItemConfig and CraftingStations: what a mod's item is named, weighs and stacks to, and the recipe it is crafted and repaired with.
using System;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        // The prefab names of the stations; empty for none.
        public string CraftingStation { get; set; } = string.Empty;
        public string RepairStation { get; set; } = string.Empty;
        public int MinStationLevel { get; set; } = 1;
        // Below zero keeps the base item's value.
        public float Weight { get; set; } = -1f;
        public int StackSize { get; set; } = -1;
        public Sprite[] Icons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    // The prefab names of the game's crafting stations.
    public static class CraftingStations
    {
        public static string Workbench => "piece_workbench";
        public static string Forge => "forge";
    }
}
