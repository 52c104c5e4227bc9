  using System;
  using HarmonyLib;
  using GC.Shared;
  using UnityEngine;
  namespace GC.Server.Outfit
  {
    // Was aus einem Satz genommen wird, gilt dort nicht mehr als angelegt.
    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData) })]
    internal static class SetLeavePatch
    {
      // While Within is true, items taken from a set keep their equipped flag.
      internal static bool Within = false;
      // Items taken out of a set are marked unequipped, because only the set stores them as worn.
      private static void Prefix(Inventory __instance, ItemDrop.ItemData item) { if (item != null && !Within && Sets.IsSet(__instance)) item.m_equipped = false; }
    }
  }
