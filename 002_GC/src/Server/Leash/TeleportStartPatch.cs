using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
	//When the local player starts a teleport, leashed animals start travelling with her.
	[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
	internal static class TeleportStartPatch
	{
		private static void Postfix(Player __instance, bool __result)
		{
			// Only a teleport that actually started takes leashed animals along.
			if (__result && __instance == Player.m_localPlayer && Links.Active.Count > 0)
				Links.BeginTravel(__instance);
		}
	}
}
