/*
 * Harmony postfixes on SEMan that apply leash bond bonuses as percentages. A character found
 * through Bonds.TryGet gets its own speed and swim bonuses. Otherwise the local player gets the
 * holder totals from Bonds.Holder, is slowed while Links.Dragging, and has swim stamina and
 * stealth scaled down.
 */
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

[HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
internal static class BondSpeedPatch
{
	private static void Postfix(SEMan __instance, ref float speed)
	{
		Character character = __instance.m_character;
		if (character == null)
		{
			return;
		}
		if (Bonds.TryGet(character, out var bond))
		{
			if (bond.Speed > 0f)
			{
				// Percent values become multipliers, so Speed 25 turns a speed of 4 into 4 × 1.25
				// = 5; the swim bonus stacks on top when swimming.
				speed *= 1f + bond.Speed / 100f;
			}
			if (bond.Swim > 0f && character.IsSwimming())
			{
				speed *= 1f + bond.Swim / 100f;
			}
		}
		else if (character == Player.m_localPlayer)
		{
			if (Bonds.Holder.HolderSpeed > 0f)
			{
				speed *= 1f + Bonds.Holder.HolderSpeed / 100f;
			}
			if (Bonds.Holder.HolderSwim > 0f && character.IsSwimming())
			{
				speed *= 1f + Bonds.Holder.HolderSwim / 100f;
			}
			if (Links.Dragging)
			{
				speed *= Links.DragSpeedFactor;
			}
		}
	}
}

[HarmonyPatch(typeof(SEMan), "ModifySwimStaminaUsage")]
internal static class BondSwimStaminaPatch
{
	private static void Postfix(SEMan __instance, ref float staminaUse)
	{
		if (Bonds.Holder.HolderSwim > 0f && __instance.m_character == Player.m_localPlayer)
		{
			// HolderSwim 30 scales stamina use by 0.7; values of 100 or more clamp the factor to
			// 0, so swimming costs no stamina.
			staminaUse *= Mathf.Clamp01(1f - Bonds.Holder.HolderSwim / 100f);
		}
	}
}

[HarmonyPatch(typeof(SEMan), "ModifyStealth")]
internal static class BondStealthPatch
{
	private static void Postfix(SEMan __instance, ref float stealth)
	{
		if (Bonds.Holder.HolderStealth > 0f && __instance.m_character == Player.m_localPlayer)
		{
			stealth *= Mathf.Clamp01(1f - Bonds.Holder.HolderStealth / 100f);
		}
	}
}
