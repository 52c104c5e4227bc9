/*
 * Fills in the tooltip of a Valkyrie-tier whistle with the courier description from Transport,
 * after the game has built the tooltip text.
 */
using GC.Server.Leash;
using GC.Shared;
using HarmonyLib;

namespace GC.Server.Courier;

// swaps the token in the item's own text, or appends the description
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class CourierDescriptionPatch
{
    private const string Token = "$gc_whistle_valkyrie_desc";

    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (item == null || __result == null) return;
        if (!Whistles.IsWhistle(item, out Leash.WhistleTier tier) || !tier.Valkyrie) return;

        string text = Transport.Description();
        // If the item text carries the token, the description replaces it in place; otherwise it
        // is appended on a new line.
        __result = __result.Contains(Token)
            ? __result.Replace(Token, text)
            : __result + "\n" + text;
    }
}
