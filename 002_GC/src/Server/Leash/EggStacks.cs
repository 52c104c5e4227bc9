/*
 * Keeps eggs of different care levels apart in inventories and on the ground. The two AddItem
 * patches record the egg being added, FindFreeStackItem rejects a stack of another level and looks
 * for one that matches, and IsSameType reports eggs of different levels as different. Ground
 * auto-stacking is skipped for eggs while care is enabled, and tooltips show the egg level.
 */
using System.Collections.Generic;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

// Eier mit verschiedener Stufe stapeln nicht: Stapel-Suche und Typvergleich prüfen die Ei-Stufe.
internal static class EggStacks
{
    /// <summary>
    /// Caches by prefab name whether that prefab carries an EggGrow component, so the component
    /// lookup happens once per name.
    /// </summary>
    private static readonly Dictionary<string, bool> EggByPrefab = new();

    internal static ItemDrop.ItemData Adding;

    internal static bool IsEgg(ItemDrop.ItemData item)
    {
        var prefab = item?.m_dropPrefab;
        if (prefab == null)
        {
            return false;
        }
        if (!EggByPrefab.TryGetValue(prefab.name, out var egg))
        {
            egg = prefab.GetComponent<EggGrow>() != null;
            EggByPrefab[prefab.name] = egg;
        }
        return egg;
    }

    /// <summary>
    /// Only eggs are compared; a level difference of 0.01 or less still counts as the same, and a
    /// null on either side never mismatches.
    /// </summary>
    internal static bool Mismatch(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a is not null && b is not null && IsEgg(a) && Mathf.Abs(Care.EggLevel(a) - Care.EggLevel(b)) > 0.01f;
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
internal static class EggAddPatch
{
    private static void Prefix(ItemDrop.ItemData item) => EggStacks.Adding = EggStacks.IsEgg(item) ? item : null;

    /// <summary>
    /// The Finalizer clears Adding even if AddItem throws, so later stack searches are not filtered
    /// by a stale egg.
    /// </summary>
    private static void Finalizer() => EggStacks.Adding = null;
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
internal static class EggAddAtPatch
{
    private static void Prefix(ItemDrop.ItemData item) => EggStacks.Adding = EggStacks.IsEgg(item) ? item : null;

    private static void Finalizer() => EggStacks.Adding = null;
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
internal static class EggFreeStackPatch
{
    // Liefert die Suche einen stufenfremden Stapel, stattdessen den ersten freien mit passender Stufe nehmen.
    private static void Postfix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
    {
        var adding = EggStacks.Adding;
        // Only a result with the wrong level is replaced; a null result or a matching stack is
        // kept.
        if (adding is null || __result is null || !EggStacks.Mismatch(adding, __result))
        {
            return;
        }
        __result = null;
        foreach (var item in __instance.m_inventory)
        {
            // Repeats the name, quality, free space and world-level criteria and adds the level
            // check; if nothing matches, the result stays null and the egg is not merged into an
            // existing stack.
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize &&
                item.m_worldLevel == worldLevel && !EggStacks.Mismatch(adding, item))
            {
                __result = item;
                return;
            }
        }
    }
}

// Stufenfremde Eier gelten nicht als dieselbe Sorte.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsSameType))]
internal static class EggSameTypePatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
    {
        if (__result && EggStacks.Mismatch(__instance, other))
        {
            __result = false;
        }
    }
}

// Eier stapeln sich auf dem Boden nicht automatisch.
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems))]
internal static class EggAutoStackPatch
{
    /// <summary>
    /// Returning false skips the original method, so eggs never merge on the ground while care is
    /// enabled.
    /// </summary>
    private static bool Prefix(ItemDrop __instance) => !Care.Enabled.Value || !EggStacks.IsEgg(__instance.m_itemData);
}

// Tooltip zeigt die Ei-Stufe ab 1.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class EggTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        var level = item is not null && EggStacks.IsEgg(item) ? Care.EggLevel(item) : 0f;
        if (level >= 1f)
        {
            // The level is floored, so 2.9 reads as 2, and eggs below level 1 show no line.
            __result += "\n" + GcLoc.Get("gcs_egg_level", Mathf.FloorToInt(level));
        }
    }
}
