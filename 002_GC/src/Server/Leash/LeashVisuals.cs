/*
 * Adds whistle details to item tooltips and removes the backstab row from leash and whistle
 * tooltips, through two postfixes on ItemDrop.ItemData.GetTooltip. The first one appends localized
 * lines built from the whistle's tier: pause reduction, speed buff and cooldown, Valkyrie extras
 * with an optional courier line, and a magic line when the item carries an animal bond. The second
 * one runs at the lowest priority. It splits the finished tooltip into rows, strips markup tags
 * from each row, and drops any row that begins with the raw backstab token or with its localized
 * label followed by a colon.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace GC.Server.Leash;

[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class WhistleTooltipPatch
{
    // The whistle abilities, stated plainly in the tooltip.
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (item == null || !Whistles.IsWhistle(item, out WhistleTier t)) { return; }
        // Reduction is a fraction, so it is shown as a percentage: 0.25 becomes 25.
        __result += "\n" + GcLoc.Get("gcwh_tooltip_pause", Rounded(t.Reduction * 100f));
        __result += "\n" + GcLoc.Get("gcwh_tooltip_buff", Rounded(t.Speed), Rounded(Whistles.BuffSeconds));
        // The cooldown line shows the same BuffSeconds value as the buff duration.
        __result += "\n" + GcLoc.Get("gcwh_tooltip_cooldown", Rounded(Whistles.BuffSeconds));
        if (t.Valkyrie)
        {
            // ExtraNormal is negated for display, so -10 is shown as 10.
            __result += "\n" + GcLoc.Get("gcwh_tooltip_valkyrie", Rounded(t.ExtraLightning), Rounded(-t.ExtraNormal));
            // The courier hook is optional. A null hook or an empty string adds no line.
            string load = GcHooks.CourierTooltip?.Invoke() ?? "";
            if (load.Length > 0) { __result += "\n" + load; }
        }
        if (Bonds.Of(item).AnimalAny)
        {
            __result += "\n" + GcLoc.Get("gcwh_tooltip_magic", Rounded(Whistles.BuffSeconds));
        }
    }

    /// <summary>
    /// Rounds half up: 2.5 gives 3, 2.4 gives 2, and -2.5 gives -2.
    /// </summary>
    private static int Rounded(float value) => (int)Math.Floor(value + 0.5f);
}

// No 'backstab' line: the leash is not a weapon, and the whistle is not meant to be one either.
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class NoBackstabLinePatch
{
    // Runs last, so the line is removed whoever added it.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (item == null || string.IsNullOrEmpty(__result)
            || (!Plugin.IsLeash(item, out _) && !Whistles.IsWhistle(item, out _))) { return; }
        string line = Localization.instance != null ? Localization.instance.Localize("$item_backstab") : "";
        List<string> kept = new();
        foreach (string row in __result.Split('\n'))
        {
            // Colour tags and leading spaces would otherwise hide the label at the start of the
            // row.
            string plain = Tags.Replace(row, "").TrimStart();
            if (plain.StartsWith("$item_backstab")) { continue; }
            // A localized label that starts with '[' is never used for matching. Otherwise, a row
            // reading "label:" is dropped.
            if (line.Length > 0 && !line.StartsWith("[") && plain.StartsWith(line + ":")) { continue; }
            kept.Add(row);
        }
        __result = string.Join("\n", kept);
    }

    private static readonly System.Text.RegularExpressions.Regex Tags = new("<[^>]+>");
}
