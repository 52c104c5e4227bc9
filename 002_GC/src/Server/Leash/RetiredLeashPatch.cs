using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GC.Server.Leash
{
	//Retired prefab names resolve to their replacements, both as items in ObjectDB and as
	//prefabs in ZNetScene, so objects saved under an old name still load.
	[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
	internal static class RetiredLeashPatch
	{
		private static void Postfix(ObjectDB __instance)
		{
			foreach (KeyValuePair<string, string> pair in Plugin.RetiredPrefabs)
			{
				int oldHash = pair.Key.GetStableHashCode();
				// An old name already registered is left alone, and a missing replacement adds
				// nothing.
				if (!__instance.m_itemByHash.ContainsKey(oldHash)
					&& __instance.m_itemByHash.TryGetValue(pair.Value.GetStableHashCode(), out GameObject item))
					__instance.m_itemByHash[oldHash] = item;
			}
		}
	}

	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), typeof(int))]
	internal static class RetiredLeashScenePatch
	{
		private static Dictionary<int, int> retired;

		private static void Postfix(ZNetScene __instance, int hash, ref GameObject __result)
		{
			// Only lookups the game could not resolve are redirected.
			if (__result != null)
				return;
			// The hash map is built on first miss and kept; later changes to the retired list are
			// not seen.
			if (retired == null)
				retired = Plugin.RetiredPrefabs.ToDictionary(
					pair => pair.Key.GetStableHashCode(), pair => pair.Value.GetStableHashCode());
			if (retired.TryGetValue(hash, out int target) && __instance.m_namedPrefabs.TryGetValue(target, out GameObject prefab))
				__result = prefab;
		}
	}
}
