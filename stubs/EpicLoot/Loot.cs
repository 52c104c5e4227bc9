// Stand-in for EpicLoot's loot: the tables per creature, the roll that drops magic items from them, the deny list, and the boss key a gated roll is made for.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLoot
{
    public class LootDrop
    {
        public string Item = "";
        public float Weight = 1f;
        // Weights of the rarities from Magic to Ancient; none makes a plain item.
        public float[] Rarity;
    }

    public class LeveledLootDef
    {
        public int Level;
        // Pairs of drop count and weight.
        public float[][] Drops;
        public List<LootDrop> Loot = new List<LootDrop>();
    }

    public class LootTable
    {
        public string Object = "";
        public List<LeveledLootDef> LeveledLoot = new List<LeveledLootDef>();
        public List<LootDrop> Loot = new List<LootDrop>();
    }

    public static class LootDenyList
    {
        internal static readonly HashSet<string> Denied = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDenied(string prefabName) => Denied.Contains(prefabName);
    }

    public static class LootRoller
    {
        internal static readonly Dictionary<string, List<LootTable>> Tables = new Dictionary<string, List<LootTable>>();

        public static List<LootTable> GetLootTable(string objectName)
        {
            return Tables.TryGetValue(objectName, out List<LootTable> tables) ? tables : new List<LootTable>();
        }

        // The table's loot for the level: a weighted count of weighted drops, magic where the drop has rarities; dropped at the point or handed back as prefabs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<GameObject> RollLootTableInternal(LootTable lootTable, int level, string objectName, Vector3 dropPoint, bool initializeObject)
        {
            var result = new List<GameObject>();
            LeveledLootDef leveled = lootTable.LeveledLoot.Where(l => l.Level <= level).OrderByDescending(l => l.Level).FirstOrDefault();
            List<LootDrop> loot = (leveled?.Loot ?? lootTable.Loot).Where(d => !LootDenyList.IsDenied(d.Item)).ToList();
            float[][] drops = leveled?.Drops ?? new[] { new[] { 1f, 1f } };
            int count = (int)drops[Pick(drops.Select(d => d[1]).ToList())][0];
            for (int i = 0; i < count && loot.Count > 0; i++)
            {
                LootDrop drop = loot[Pick(loot.Select(d => d.Weight).ToList())];
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(drop.Item) : null;
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                if (drop.Rarity != null && drop.Rarity.Length > 0 && EpicLoot.CanBeMagicItem(item)) MakeMagic(item, (ItemRarity)Pick(drop.Rarity.ToList()));
                result.Add(initializeObject ? ItemDrop.DropItem(item, 1, dropPoint, Quaternion.identity).gameObject : prefab);
            }
            return result;
        }

        // A legendary item of the rarity's kind whose requirements the item meets, chosen by weight; else one effect more
        // than the rarity's rank, each chosen by weight among those the item may take.
        static void MakeMagic(ItemDrop.ItemData item, ItemRarity rarity)
        {
            var magic = new MagicItem { Rarity = rarity };
            List<LegendaryInfo> legendaries = API.Legendaries.Values.Where(l => l.Kind == rarity.ToString() && l.Requirements.CheckRequirements(item, magic, out _)).ToList();
            if (legendaries.Count > 0)
            {
                LegendaryInfo legendary = legendaries[Pick(legendaries.Select(l => l.SelectionWeight).ToList())];
                magic.LegendaryID = legendary.ID;
                foreach (LegendaryInfo.Guaranteed effect in legendary.GuaranteedMagicEffects)
                    magic.Effects.Add(new MagicItemEffect { EffectType = effect.Type, EffectValue = effect.Values.Roll() });
                magic.SaveTo(item);
                return;
            }
            List<MagicItemEffectDefinition> open = MagicItemEffectDefinitions.AllDefinitions.Values
                .Where(d => MagicEffectRarity.CanRoll(d) && d.ValuesPerRarity.ContainsKey(rarity) && d.CheckRequirements(item, magic)).ToList();
            for (int n = 0; n <= (int)rarity && open.Count > 0; n++)
            {
                MagicItemEffectDefinition chosen = open[Pick(open.Select(d => d.SelectionWeight).ToList())];
                open.Remove(chosen);
                magic.Effects.Add(new MagicItemEffect { EffectType = chosen.Type, EffectValue = chosen.ValuesPerRarity[rarity].Roll() });
            }
            magic.SaveTo(item);
        }

        static int Pick(List<float> weights)
        {
            float roll = Random.Range(0f, weights.Sum());
            for (int i = 0; i < weights.Count; i++)
            {
                if (roll < weights[i]) return i;
                roll -= weights[i];
            }
            return weights.Count - 1;
        }
    }
}

namespace EpicLoot.GatedItemType
{
    public static class GatedItemTypeHelper
    {
        // The boss key a roll gated by world progress is made for, while it runs.
        public static string RollingDefeatKey;
    }
}
