/*
 * Harmony patches for leash and whistle use. The SetControls prefix turns attack into a go-to
 * order and block into an attack order, with the leash taking priority over the whistle, and it
 * swallows those inputs. Other patches keep both items visible on item stands, zero camera zoom
 * sensitivity while Control.WheelTaken is set and restore it afterwards, and show the equip hint.
 */
using System;
using GC.Shared;
using HarmonyLib;
using UnityEngine;
using static GC.Server.Leash.Plugin;

namespace GC.Server.Leash
{
    /// <summary>С верёвкой или свистком в руке ЛКМ — приказ идти к точке, блок — приказ атаковать; сами атаки и блок при этом гасятся.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class LeashControlPatch
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            // Applies only to the local player, and not while the doodad controller is a Sadle.
            if (__instance != Player.m_localPlayer || __instance.GetDoodadController() is Sadle) return;
            var held = Control.Held(__instance);
            var whistle = held == null ? Whistles.Held(__instance) : null;
            if (held == null && whistle == null) return;
            // Orders fire only when not attached, emoting or using a doodad, but blocking is
            // suppressed in every case.
            if (!__instance.IsAttached() && !__instance.InEmote() && __instance.GetDoodadController() == null)
            {
                if (attack)
                {
                    if (held != null) Control.Send(__instance, held);
                    else Whistles.Send(__instance, whistle);
                }
                if (block)
                {
                    if (held != null) Control.Sic(__instance, held);
                    else Whistles.Sic(__instance, whistle);
                }
                attack = false;
                attackHold = false;
                secondaryAttack = false;
                secondaryAttackHold = false;
            }
            block = false;
            blockHold = false;
            __instance.m_blocking = false;
        }
    }

    /// <summary>Верёвка и свисток на подставке остаются видимыми.</summary>
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
    internal static class LeashItemStandPatch
    {
        private static void Postfix(ItemStand __instance)
        {
            var go = __instance.m_visualItem;
            var item = __instance.m_visualItemDrop != null ? __instance.m_visualItemDrop.m_itemData : null;
            if (go != null && !go.activeSelf && item != null && (IsLeash(item, out _) || Whistles.IsWhistle(item, out _)))
                go.SetActive(true);
        }
    }

    /// <summary>Пока колесо занято длиной верёвки, зум камеры на этот кадр гасится.</summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
    internal static class LeashZoomPatch
    {
        [HarmonyPriority(800)]
        private static void Prefix(GameCamera __instance, out float __state)
        {
            // NaN marks that zoom was left untouched.
            __state = float.NaN;
            if (Control.WheelTaken)
            {
                __state = __instance.m_zoomSens;
                __instance.m_zoomSens = 0f;
            }
        }

        /// <summary>
        /// A finalizer restores zoom even if UpdateCamera throws, and only when the value is still
        /// zero, so a newer value is not overwritten.
        /// </summary>
        private static void Finalizer(GameCamera __instance, float __state)
        {
            if (!float.IsNaN(__state) && __instance.m_zoomSens == 0f) __instance.m_zoomSens = __state;
        }
    }

    /// <summary>Взяв верёвку в руку, игрок видит подсказку, не чаще раза в две минуты.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class LeashEquipHintPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only a successful equip of a leash by the local player, with a HUD present, triggers
            // the hint.
            if (__result && On && __instance == Player.m_localPlayer && item != null &&
                IsLeash(item, out _) && Hud.instance != null)
                Control.Hint((Player)__instance, item);
        }
    }
}
