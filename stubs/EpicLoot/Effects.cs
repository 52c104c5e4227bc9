// Stand-in for EpicLoot's magic effects: their definitions with requirements and values per rarity, the registry of all of them, and the star rating by rarity of roll.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace EpicLoot
{
    public class ValueDef
    {
        public float MinValue, MaxValue, Increment;

        // A value between min and max in whole increments.
        internal float Roll()
        {
            if (Increment <= 0f || MaxValue <= MinValue) return MaxValue;
            int steps = (int)((MaxValue - MinValue) / Increment + 0.001f);
            return MinValue + UnityEngine.Random.Range(0, steps + 1) * Increment;
        }
    }

    public class MagicItemEffectRequirements
    {
        public List<string> ExternalRequirements = new List<string>();
        public List<string> AllowedRarities = new List<string>();
        public bool NoRoll;

        // Every named requirement must be registered and say yes; failed names the first that doesn't.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, out string failed, string magicEffectType = null)
        {
            failed = null;
            if (magicItem != null && AllowedRarities.Count > 0 && !AllowedRarities.Contains(magicItem.Rarity.ToString()))
            {
                failed = "AllowedRarities";
                return false;
            }
            foreach (string name in ExternalRequirements)
            {
                if (!API.Requirements.TryGetValue(name, out var check) || !check(itemData, magicItem, magicEffectType, true, false, false))
                {
                    failed = name;
                    return false;
                }
            }
            return true;
        }
    }

    public class MagicItemEffectDefinition
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        public string Type { get; set; } = "";
        public string DisplayText = "";
        public string Description = "";
        public MagicItemEffectRequirements Requirements = new MagicItemEffectRequirements();
        public Dictionary<ItemRarity, ValueDef> ValuesPerRarity = new Dictionary<ItemRarity, ValueDef>();
        public float SelectionWeight = 1f;
        public string Ability;

        // Whether this effect may go on the item.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem)
        {
            return EpicLoot.CanBeMagicItem(itemData) && Requirements.CheckRequirements(itemData, magicItem, out _, Type);
        }
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new Dictionary<string, MagicItemEffectDefinition>();
    }

    // Rarer effects get stars: the anchor is the median weight of the rollable effects, each distinct weight below it a rung.
    public static class MagicEffectRarity
    {
        static float _anchorWeight = float.NaN;
        static float[] _rungsBelowAnchor = new float[0];

        internal static void Stale() => _anchorWeight = float.NaN;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsureAnchor()
        {
            if (!float.IsNaN(_anchorWeight)) return;
            List<float> weights = MagicItemEffectDefinitions.AllDefinitions.Values.Where(CanRoll).Select(d => d.SelectionWeight).OrderBy(w => w).ToList();
            float anchor = weights.Count > 0 ? weights[weights.Count / 2] : 0f;
            _rungsBelowAnchor = weights.Where(w => w < anchor).Distinct().ToArray();
            _anchorWeight = anchor;
        }

        public static bool CanRoll(MagicItemEffectDefinition definition)
        {
            return definition != null && !definition.Requirements.NoRoll && definition.SelectionWeight > 0f;
        }

        // No star at or above the anchor, one for the highest rung and one more for each rung above the weight.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetTier(MagicItemEffectDefinition effectDef)
        {
            EnsureAnchor();
            return effectDef.SelectionWeight >= _anchorWeight ? 0 : 1 + _rungsBelowAnchor.Count(r => r > effectDef.SelectionWeight);
        }
    }
}
