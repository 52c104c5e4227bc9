// Stand-in for EpicLoot's shard stones: the effect a shard colour gives an item, and socketing a shard (an item named Shard<colour>) into a magic item.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EpicLoot.ShardStones
{
    public enum ShardColor { Red, Yellow, Cyan, Orange, Pink, Black, White, Green, Purple, Grey, DarkRed, DarkGreen, DarkBlue, DarkPurple, Golden, LightBlue, LightGreen, Peach }

    public class ShardEffectDefinition
    {
        public string EffectType = "";
        public Dictionary<ItemRarity, float> ValuesPerRarity = new Dictionary<ItemRarity, float>();
    }

    public static class Shards
    {
        internal static readonly Dictionary<ShardColor, ShardEffectDefinition> Definitions = new Dictionary<ShardColor, ShardEffectDefinition>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShardEffectDefinition GetShardEffect(ItemDrop.ItemData item, ShardColor color)
        {
            return Definitions.TryGetValue(color, out ShardEffectDefinition definition) ? definition : null;
        }
    }

    public static class ShardSocketManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanSocket(ItemDrop.ItemData equipment, ItemDrop.ItemData input)
        {
            return MagicItem.Of(equipment) != null && ColorOf(input) != null;
        }

        // The shard's effect on the item and its value at the item's rarity; resolved says both items were fit to ask.
        public static bool ResolveSocketedEffect(ItemDrop.ItemData equipment, ItemDrop.ItemData input, out ShardEffectDefinition effect, out float value, out bool resolved)
        {
            effect = null;
            value = 0f;
            MagicItem magic = MagicItem.Of(equipment);
            ShardColor? color = ColorOf(input);
            resolved = magic != null && color != null;
            if (!resolved) return false;
            effect = Shards.GetShardEffect(equipment, color.Value);
            if (effect != null) effect.ValuesPerRarity.TryGetValue(magic.Rarity, out value);
            return effect != null;
        }

        static ShardColor? ColorOf(ItemDrop.ItemData input)
        {
            string name = input?.m_dropPrefab != null ? input.m_dropPrefab.name : "";
            return name.StartsWith("Shard", StringComparison.Ordinal) && Enum.TryParse(name.Substring(5), out ShardColor color) ? color : null;
        }
    }
}
