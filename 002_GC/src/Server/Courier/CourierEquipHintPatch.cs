/*
 * When the local player equips a Valkyrie-tier whistle and the equip succeeds, with the courier
 * feature on, this shows the courier status in the top-left message area.
 */
using GC.Server.Leash;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Courier;

// its status text appears as soon as the whistle is in hand
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class CourierEquipHintPatch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        if (!__result || __instance != Player.m_localPlayer || !Transport.On || item == null) return;
        if (!Whistles.IsWhistle(item, out Leash.WhistleTier tier) || !tier.Valkyrie) return;
        if (Hud.instance == null) return;

        string line = Transport.TooltipStatus();
        // An empty status shows nothing.
        if (line.Length > 0) Gc.TopLeft(line);
    }
}
