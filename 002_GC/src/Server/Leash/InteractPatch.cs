/*
 * Prefix on tameable interaction. It returns false to skip the game's handler whenever it settles
 * the press itself, setting __result for the caller.
 */
using GC.Shared;
using HarmonyLib;
using System;
using UnityEngine;

namespace GC.Server.Leash
{
	//Illusions and fainted animals refuse interaction. A held leash is used on the animal, and
	//a short press on a leashed or tied animal pets it; everything else is left to the game.
	[HarmonyPatch(typeof(Tameable), "Interact")]
	internal static class InteractPatch
	{
		private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
		{
			Character animal = __instance.m_character;
			if (animal != null && Illusions.IsIllusion(animal))
			{
				if (!hold && user != null && user == Player.m_localPlayer)
					user.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_illusion_touch"));
				__result = false;
				return false;
			}

			// Hold presses pass through, and AnyFainted is checked before the per-animal lookup.
			if (animal != null && !hold && Bonds.AnyFainted && animal.IsTamed() && Bonds.IsFainted(animal))
			{
				if (user != null && user == Player.m_localPlayer)
					user.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_is_fainted", __instance.GetHoverName()));
				__result = false;
				return false;
			}

			// With the info key held, a successful ShowInfo consumes the press; if it returns
			// false, the press falls through.
			if (!hold && user != null && user == Player.m_localPlayer && Care.InfoKeyHeld() && Care.ShowInfo((Player)user, __instance))
			{
				__result = false;
				return false;
			}

			// Holds, alt presses, other users and invalid views go to the game's own interaction.
			if (!Plugin.On || hold || alt || user == null || user != Player.m_localPlayer || __instance.m_nview == null || !__instance.m_nview.IsValid())
				return true;

			Player player = (Player)user;
			ItemDrop.ItemData held = Control.Held(player);

			// A leash in hand goes to Links.Use and counts as handled, whatever state the animal
			// is in.
			if (held != null && Plugin.IsLeash(held, out Tier tier))
			{
				Links.Use(player, __instance, held, tier);
				__result = true;
				return false;
			}

			ZDO zdo = __instance.m_nview.GetZDO();
			// Untamed animals, and tamed ones that are neither bonded, tied nor held, keep the
			// game's behaviour.
			if (!__instance.IsTamed() || Links.ForTame(__instance) == null && !Posts.IsTied(zdo) && Links.HolderOf(zdo) == null)
				return true;

			__result = Control.Pet(__instance, player);
			return false;
		}
	}
}
