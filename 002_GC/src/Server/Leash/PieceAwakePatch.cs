/*
 * After each piece wakes, hands it to Posts.AttachTo, except on a headless instance.
 */
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using System;
using TMPro;
using UnityEngine;

namespace GC.Server.Leash
{
	[HarmonyPatch(typeof(Piece), "Awake")]
	internal static class PieceAwakePatch
	{
		private static void Postfix(Piece __instance)
		{
			if (!Gc.IsHeadless)
				Posts.AttachTo(__instance);
		}
	}
}
