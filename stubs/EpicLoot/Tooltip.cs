// Stand-in for EpicLoot's item tooltip: a model of the tooltip that registered editors may change, its magic effects and extra lines put under the game's text.
using System.Text;
using System.Text.Json.Nodes;
using HarmonyLib;

namespace EpicLoot
{
    public static class ItemTooltip
    {
        public static bool Disabled;
        // The mod that draws the tooltips instead, if any.
        public static string OverriddenBy = "";

        internal static string Extend(ItemDrop.ItemData item, int quality, string text)
        {
            if (Disabled || item?.m_shared == null) return text;
            string json = new JsonObject { ["Item"] = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name, ["Quality"] = quality, ["Extra"] = new JsonArray() }.ToJsonString();
            foreach (var editor in API.TooltipEditors.Values) json = editor(item, json) ?? json;
            var lines = new StringBuilder(text);
            MagicItem magic = MagicItem.Of(item);
            if (magic != null)
            {
                foreach (MagicItemEffect effect in magic.Effects)
                {
                    MagicItemEffectDefinitions.AllDefinitions.TryGetValue(effect.EffectType, out MagicItemEffectDefinition definition);
                    lines.Append('\n').Append(definition?.DisplayText ?? effect.EffectType).Append(' ').Append(effect.EffectValue)
                        .Append(definition != null ? new string('*', MagicEffectRarity.GetTier(definition)) : "");
                }
            }
            foreach (JsonNode extra in JsonNode.Parse(json)?["Extra"]?.AsArray() ?? new JsonArray()) lines.Append('\n').Append((string)extra?["Text"]);
            return lines.ToString();
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    static class TooltipPatch
    {
        static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            __result = ItemTooltip.Extend(item, qualityLevel, __result);
        }
    }
}
