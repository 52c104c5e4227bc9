// Stand-in for Jotunn's CustomRecipe: the game's recipe of a mod's item, filled from the item's config once the world's stations and materials are there.
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        readonly CustomItem item;

        internal CustomRecipe(CustomItem item)
        {
            this.item = item;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + item.ItemPrefab.name;
            Recipe.m_item = item.ItemDrop;
        }

        public Recipe Recipe { get; }

        // Stations by prefab name from the scene, costs from the ObjectDB.
        internal void Resolve()
        {
            ItemConfig config = item.Config;
            Recipe.m_craftingStation = Station(config.CraftingStation);
            Recipe.m_repairStation = Station(config.RepairStation);
            Recipe.m_minStationLevel = config.MinStationLevel;
            var costs = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in config.Requirements)
            {
                Piece.Requirement cost = requirement?.GetRequirement();
                if (cost != null) costs.Add(cost);
                else Log.LogWarning("Recipe " + Recipe.name + ": no item " + requirement?.Item);
            }
            Recipe.m_resources = costs.ToArray();
        }

        static CraftingStation Station(string name)
        {
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }
    }
}
