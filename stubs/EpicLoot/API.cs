// Stand-in for EpicLoot's API for other mods: what they register (requirements, effects, legendary items, loot, tooltip editors, equipment, abilities, assets) is kept and answered from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    public class LegendaryInfo
    {
        public class Guaranteed
        {
            public string Type = "";
            public ValueDef Values;
        }

        public string ID = "";
        public string Name = "";
        public string Description = "";
        public MagicItemEffectRequirements Requirements = new MagicItemEffectRequirements();
        public List<Guaranteed> GuaranteedMagicEffects = new List<Guaranteed>();
        public int GuaranteedEffectCount = -1;
        public float SelectionWeight = 1f;
        public bool IsSetItem;
        internal string Kind = "";
    }

    public static class API
    {
        internal static readonly Dictionary<string, Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool>> Requirements
            = new Dictionary<string, Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool>>();
        internal static readonly Dictionary<string, LegendaryInfo> Legendaries = new Dictionary<string, LegendaryInfo>();
        internal static readonly Dictionary<string, Func<ItemDrop.ItemData, string, string>> TooltipEditors = new Dictionary<string, Func<ItemDrop.ItemData, string, string>>();
        internal static readonly Dictionary<string, Func<Player, List<ItemDrop.ItemData>>> EquipmentProviders = new Dictionary<string, Func<Player, List<ItemDrop.ItemData>>>();
        internal static readonly Dictionary<string, Dictionary<string, Delegate>> ProxyAbilities = new Dictionary<string, Dictionary<string, Delegate>>();
        internal static readonly Dictionary<string, object> Assets = new Dictionary<string, object>();
        static readonly Dictionary<Player, List<MagicItemEffect>> PlayerEffects = new Dictionary<Player, List<MagicItemEffect>>();

        static readonly Dictionary<ItemRarity, Color> RarityColors = new Dictionary<ItemRarity, Color>
        {
            { ItemRarity.Magic, new Color(0f, 0.5f, 1f) }, { ItemRarity.Rare, new Color(1f, 0.85f, 0f) }, { ItemRarity.Epic, new Color(0.7f, 0.3f, 1f) },
            { ItemRarity.Legendary, new Color(0f, 1f, 0.6f) }, { ItemRarity.Mythic, new Color(1f, 0.45f, 0.1f) }, { ItemRarity.Ancient, new Color(1f, 0.2f, 0.3f) },
        };

        class Request
        {
            public class Wanted { public string EffectType = ""; }
            public string Prefab = "";
            public ItemRarity Rarity;
            public string LegendaryID = "";
            public List<Wanted> Effects = new List<Wanted>();
        }

        static T Parse<T>(string json) where T : class
        {
            try { return JsonSerializer.Deserialize<T>(json, MagicItemEffectDefinition.Json); }
            catch (Exception e) when (e is JsonException || e is ArgumentException) { Debug.LogWarning("EpicLoot: unreadable JSON: " + e.Message); return null; }
        }

        public static void RegisterMagicEffectRequirement(string name, Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> check)
        {
            Requirements[name] = check;
        }

        // The effect's type, or null when the JSON names none.
        public static string AddMagicEffect(string json)
        {
            MagicItemEffectDefinition definition = Parse<MagicItemEffectDefinition>(json);
            if (string.IsNullOrEmpty(definition?.Type)) return null;
            MagicItemEffectDefinitions.AllDefinitions[definition.Type] = definition;
            MagicEffectRarity.Stale();
            return definition.Type;
        }

        public static string AddLegendaryItem(string type, string json)
        {
            LegendaryInfo info = Parse<LegendaryInfo>(json);
            if (string.IsNullOrEmpty(info?.ID)) return null;
            info.Kind = type;
            Legendaries[info.ID] = info;
            return info.ID;
        }

        // The objects that got a table, or null when none did.
        public static string AddLootTables(string json)
        {
            List<LootTable> tables = Parse<List<LootTable>>(json);
            if (tables == null || tables.Count == 0) return null;
            foreach (LootTable table in tables)
            {
                if (!LootRoller.Tables.TryGetValue(table.Object, out List<LootTable> list)) LootRoller.Tables[table.Object] = list = new List<LootTable>();
                list.Add(table);
            }
            return string.Join(", ", tables.Select(t => t.Object).Distinct());
        }

        // The prefab as a magic item of the rarity with the named effects, valued by the legendary item or the effect's rarity.
        public static ItemDrop.ItemData CreateMagicItem(string json, out string error)
        {
            error = "";
            Request request = Parse<Request>(json);
            GameObject prefab = request != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(request.Prefab) : null;
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) { error = "unknown item " + request?.Prefab; return null; }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!EpicLoot.CanBeMagicItem(item)) { error = prefab.name + " can't be magic"; return null; }
            LegendaryInfo legendary = null;
            if (request.LegendaryID.Length > 0 && !Legendaries.TryGetValue(request.LegendaryID, out legendary)) { error = "unknown legendary item " + request.LegendaryID; return null; }
            var magic = new MagicItem { Rarity = request.Rarity, LegendaryID = request.LegendaryID };
            foreach (Request.Wanted wanted in request.Effects)
            {
                ValueDef values = legendary?.GuaranteedMagicEffects.FirstOrDefault(g => g.Type == wanted.EffectType)?.Values;
                if (values == null && MagicItemEffectDefinitions.AllDefinitions.TryGetValue(wanted.EffectType, out MagicItemEffectDefinition definition))
                    definition.ValuesPerRarity.TryGetValue(magic.Rarity, out values);
                if (values == null) { error = "unknown effect " + wanted.EffectType; return null; }
                magic.Effects.Add(new MagicItemEffect { EffectType = wanted.EffectType, EffectValue = values.Roll() });
            }
            magic.SaveTo(item);
            return item;
        }

        public static bool AddTooltipEditor(string id, Func<ItemDrop.ItemData, string, string> editor)
        {
            if (string.IsNullOrEmpty(id) || editor == null || TooltipEditors.ContainsKey(id)) return false;
            TooltipEditors[id] = editor;
            return true;
        }

        public static bool IsTooltipOverridden() => !string.IsNullOrEmpty(ItemTooltip.OverriddenBy);

        // The rarity's background under a slot's icon, shown for magic items only.
        public static void ApplyMagicItemBackground(GameObject root, GameObject equipped, ItemDrop.ItemData item, bool useSlotBackground)
        {
            Transform found = root.transform.Find("magicItem");
            MagicItem magic = MagicItem.Of(item);
            if (found == null)
            {
                if (magic == null) return;
                found = new GameObject("magicItem", typeof(RectTransform)).transform;
                found.SetParent(root.transform, false);
                found.gameObject.AddComponent<Image>();
            }
            found.gameObject.SetActive(magic != null);
            if (magic != null) found.GetComponent<Image>().color = RarityColors[magic.Rarity];
        }

        public static bool RegisterEquipmentProvider(string id, Func<Player, List<ItemDrop.ItemData>> provider)
        {
            if (string.IsNullOrEmpty(id) || provider == null) return false;
            EquipmentProviders[id] = provider;
            return true;
        }

        // The ability's id, or null without one.
        public static string RegisterProxyAbility(string json, Dictionary<string, Delegate> callbacks)
        {
            string id = Parse<Dictionary<string, JsonElement>>(json) is { } fields && fields.TryGetValue("ID", out JsonElement value) ? value.GetString() : null;
            if (string.IsNullOrEmpty(id)) return null;
            ProxyAbilities[id] = callbacks ?? new Dictionary<string, Delegate>();
            return id;
        }

        public static bool RegisterAsset(string name, object asset)
        {
            if (string.IsNullOrEmpty(name) || asset == null || Assets.ContainsKey(name)) return false;
            Assets[name] = asset;
            return true;
        }

        public static void InvalidatePlayerEffectCache(Player player)
        {
            if (player != null) PlayerEffects.Remove(player);
        }

        // The effects on what the player wears and what the providers lend, kept until invalidated.
        internal static List<MagicItemEffect> EffectsOf(Player player)
        {
            if (PlayerEffects.TryGetValue(player, out List<MagicItemEffect> effects)) return effects;
            IEnumerable<ItemDrop.ItemData> items = player.GetInventory().GetAllItems().Where(i => i.m_equipped)
                .Concat(EquipmentProviders.Values.SelectMany(p => p(player) ?? new List<ItemDrop.ItemData>()));
            effects = items.Select(MagicItem.Of).Where(m => m != null).SelectMany(m => m.Effects).ToList();
            PlayerEffects[player] = effects;
            return effects;
        }

        // A magic item gives dust of its rarity, one for each effect.
        public static string GetSacrificeProductsJson(ItemDrop.ItemData item)
        {
            MagicItem magic = MagicItem.Of(item);
            return magic == null ? "[]" : "[{\"Item\":\"Dust" + magic.Rarity + "\",\"Amount\":" + Math.Max(1, magic.Effects.Count) + "}]";
        }

        public static bool IsMagicItem(ItemDrop.ItemData item) => MagicItem.Of(item) != null;

        public static bool IsEpicLootItem(ItemDrop.ItemData item) => IsMagicItem(item) || (item?.m_shared?.m_name ?? "").StartsWith("$mod_epicloot", StringComparison.Ordinal);
    }
}

namespace EpicLoot.Abilities
{
    // A player's abilities: those of the effects on its equipment that have a registered ability.
    public class AbilityController : MonoBehaviour
    {
        public readonly List<string> Abilities = new List<string>();

        public void UpdatePlayerAbilities()
        {
            Abilities.Clear();
            Player player = GetComponent<Player>();
            if (player == null) return;
            foreach (MagicItemEffect effect in API.EffectsOf(player))
            {
                if (MagicItemEffectDefinitions.AllDefinitions.TryGetValue(effect.EffectType, out MagicItemEffectDefinition definition)
                    && !string.IsNullOrEmpty(definition.Ability) && API.ProxyAbilities.ContainsKey(definition.Ability) && !Abilities.Contains(definition.Ability))
                    Abilities.Add(definition.Ability);
            }
        }

        // The player uses one of its abilities: a custom one runs when its CanActivate allows.
        public bool TryActivateAbility(string id)
        {
            if (!Abilities.Contains(id) || !API.ProxyAbilities.TryGetValue(id, out Dictionary<string, Delegate> callbacks)) return false;
            if (callbacks.TryGetValue("CanActivate", out Delegate can) && !(bool)can.DynamicInvoke()) return false;
            if (callbacks.TryGetValue("ActivateCustomAction", out Delegate act)) act.DynamicInvoke();
            return true;
        }
    }
}
