/*
 * Postfixes the tameable hover text. Illusions get only their name and an illusion line, and other
 * animals get a level line from Care. While the plugin is on, everyone nearby also sees lines for
 * escaped, tied or leashed. For the local player on a tamed animal, a held item swaps the game's
 * pet prompt for a leash action. With nothing held and the animal free, LeashKey supplies the key
 * of the first usable leash. A rank line closes the text whenever any of these applied.
 */
using GC.Shared;
using HarmonyLib;
using System;
using UnityEngine;

namespace GC.Server.Leash
{
	[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
	internal static class HoverPatch
	{
		/// <summary>
		/// This is localized before use so it matches the game's own pet prompt inside the text,
		/// where a held item's action can replace it in place.
		/// </summary>
		private const string PetLine = "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";

		//The key of the first free leash, for the hint: an open one with its Alt+ key, otherwise
		//one on the hotbar by its number. Both are 1-indexed.
		private static string LeashKey(Player player)
		{
			// Zero means none found yet; otherwise it is the lowest 1-indexed column of an
			// unlinked leash with durability left. For example, free leashes at x 3 then x 1 give
			// 4, then 2.
			int nextOpen = 0;
			foreach (ItemDrop.ItemData item in LeashBar.OpenItems(player))
				if (nextOpen == 0 || item.m_gridPos.x + 1 < nextOpen)
					if (item.m_durability > 0 && Plugin.IsLeash(item, out _) && Links.ForItem(item) == null)
						nextOpen = item.m_gridPos.x + 1;
			if (nextOpen > 0)
				return "Alt+" + nextOpen;
			// When LeashBar.HotbarLink returns a link, the hint stays empty instead of searching
			// the hotbar.
			if (LeashBar.HotbarLink(player, null) != null)
				return "";

			int nextEquip = 0;
			foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
				if (Links.InHotbar(item))
					if (nextEquip == 0 || item.m_gridPos.x + 1 < nextEquip)
						if (item.m_durability > 0 && Plugin.IsLeash(item, out _) && Links.ForItem(item) == null)
							nextEquip = item.m_gridPos.x + 1;
			return nextEquip <= 0 ? "" : nextEquip.ToString();
		}

		private static void Postfix(Tameable __instance, ref string __result)
		{
			// Empty text means there is nothing to add to, and the ZDO reads below need a valid
			// net view.
			if (string.IsNullOrEmpty(__result) || __instance.m_nview == null || !__instance.m_nview.IsValid())
				return;

			Character animal = __instance.m_character;
			if (animal != null && Illusions.IsIllusion(animal))
			{
				__result = __instance.GetHoverName() + "\n" + GcLoc.Get("gcls_illusion_hover");
				return;
			}

			// The level line is added even when the plugin is off.
			__result = Care.WithLevel(__instance, __result);

			if (!Plugin.On)
				return;

			Player local = Player.m_localPlayer;
			ZDO zdo = __instance.m_nview.GetZDO();
			Player holder = Links.HolderOf(zdo);
			bool tied = Posts.IsTied(zdo);
			bool bonded = Links.ForTame(__instance) != null;

			//These describe the animal itself, so they show to everyone nearby.
			if (zdo.GetBool(Plugin.EscapedHash, false))
				__result += "\n" + GcLoc.Get("gcls_hover_escaped");
			if (tied)
				__result += "\n" + GcLoc.Get("gcls_hover_tied");
			else if (holder != null)
				__result += "\n" + GcLoc.Get("gcls_hover_leashed", holder.GetPlayerName());

			// Everything after this is only for the local player hovering a tamed animal.
			if (local == null || !__instance.IsTamed())
				return;

			ItemDrop.ItemData held = Control.Held(local);
			// This decides whether the rank line is shown; the leash hint can still turn it on.
			bool shown = held != null || bonded || tied || holder != null;

			if (held != null)
			{
				Link link = Links.ForItem(held);
				// Actions in order: release if bonded, untie if tied, nothing if someone else
				// holds it, busy (naming its tame) if this item already links the local player to
				// an animal, otherwise attach.
				string action = bonded ? GcLoc.Get("gcls_hover_release") : tied ? GcLoc.Get("gcls_hover_untie")
					: holder != null ? "" : link != null && link.Holder == local
					? GcLoc.Get("gcls_hover_busy", link.Tame != null ? link.Tame.GetHoverName() : "") : GcLoc.Get("gcls_hover_attach");
				action = action.Length == 0 ? "" : "\n" + Localization.instance.Localize(action);

				string marker = Localization.instance.Localize(PetLine);
				// Without the pet prompt in the text, the action is appended at the end instead.
				__result = __result.Contains(marker) ? __result.Replace(marker, action) : __result + action;

				// The status appears only when the held leash links the local player to this very
				// animal.
				if (bonded && link != null && link.Tame == __instance && link.Holder == local)
					__result += "\n" + Control.Status(local, link);
			}
			//Not leashed, not tied, and nothing held of our own: say how to take the leash up.
			else if (!bonded && !tied && holder == null)
			{
				string key = LeashKey(local);
				if (key.Length > 0)
				{
					__result += "\n" + GcLoc.Get("gcls_hover_take_leash", key);
					shown = true;
				}
			}

			if (shown && animal != null)
				__result += "\n" + GcLoc.Get("gcls_hover_rank",
					Ranks.Text(Ranks.Of(animal)));
		}
	}
}
