/*
 * Runs ahead of other prefixes and cancels item use on illusions with a false result. It warns the
 * local player only for non-equipable items, and other animals go on to the game.
 */
using GC.Shared;
using HarmonyLib;
using System;
using UnityEngine;

namespace GC.Server.Leash
{
	//Items can't be used on an illusion.
	[HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
	internal static class UseItemPatch
	{
		[HarmonyPriority(Priority.First)]
		private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
		{
			if (__instance.m_character == null || !Illusions.IsIllusion(__instance.m_character))
				return true;

			if (user != null && user == Player.m_localPlayer && item != null && !item.IsEquipable())
				user.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_illusion_touch"));
			__result = false;
			return false;
		}
	}
}
