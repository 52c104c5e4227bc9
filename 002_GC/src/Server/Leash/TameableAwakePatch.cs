/*
 * After each Tameable wakes, passes it to Rope.Register and then Illusions.OnAwake.
 */
using HarmonyLib;

namespace GC.Server.Leash
{
	[HarmonyPatch(typeof(Tameable), "Awake")]
	internal static class TameableAwakePatch
	{
		private static void Postfix(Tameable __instance)
		{
			Rope.Register(__instance);
			Illusions.OnAwake(__instance);
		}
	}
}
