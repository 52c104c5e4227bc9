/*
 * Keeps a leash's custom data across an upgrade at the crafting station. The prefix records the
 * upgrade item, its grid position and a copy of its data. Once that item is gone, the postfix
 * finds the item at the same position with the same drop prefab. It then adds only the keys that
 * item lacks.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace GC.Server.Leash
{
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
	internal static class LeashUpgradeKeepDataPatch
	{
		private static void Prefix(InventoryGui __instance, Player player, out State __state)
		{
			// The inactive default makes the postfix do nothing for items that aren't leashes
			// carrying data.
			__state = default;

			ItemDrop.ItemData item = __instance.m_craftUpgradeItem;
			if (item == null || player == null || item.m_customData == null || item.m_customData.Count == 0
				|| !Plugin.IsLeash(item, out _) || !player.GetInventory().ContainsItem(item))
				return;

			__state.Active = true;
			__state.Position = item.m_gridPos;
			__state.Old = item;
			__state.Data = new Dictionary<string, string>(item.m_customData);
		}

		private static void Postfix(Player player, State __state)
		{
			if (!__state.Active || __state.Data == null || __state.Old == null || player == null)
				return;

			Inventory inventory = player.GetInventory();
			// If the old item is still there, nothing replaced it.
			if (inventory.ContainsItem(__state.Old))
				return;

			ItemDrop.ItemData upgraded = inventory.GetItemAt(__state.Position.x, __state.Position.y);
			if (upgraded == null || ReferenceEquals(upgraded, __state.Old) || upgraded.m_dropPrefab != __state.Old.m_dropPrefab)
				return;

			foreach (KeyValuePair<string, string> pair in __state.Data)
				if (!upgraded.m_customData.ContainsKey(pair.Key))
					upgraded.m_customData[pair.Key] = pair.Value;
		}

		private struct State
		{
			public bool Active;
			public Vector2i Position;
			public ItemDrop.ItemData Old;
			public Dictionary<string, string> Data;
		}
	}
}
