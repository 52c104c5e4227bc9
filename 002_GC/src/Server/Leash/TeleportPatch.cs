using HarmonyLib;

namespace GC.Server.Leash
{
	//While the local player teleports, Links.UpdateTravel carries her leashed animals along.
	[HarmonyPatch(typeof(Player), "UpdateTeleport")]
	internal static class TeleportPatch
	{
		private static void Postfix(Player __instance)
		{
			// Runs every teleport update of the local player, but only while some leash is active.
			if (Links.Active.Count > 0 && __instance == Player.m_localPlayer)
				Links.UpdateTravel(__instance);
		}
	}
}
