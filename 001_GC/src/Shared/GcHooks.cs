using System;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Shared
{
    // Wie sich eine Tierart zähmen lässt.
    public enum GcTaming
    {
        Normal,
        OneHit,
        Impossible,
    }

    // Gemeinsame Haken, über die sich die GC-Mods gegenseitig aufrufen.
    public static class GcHooks
    {
        /// <summary>
        /// The hooks are set by other GC mods and are null while the providing mod is absent.
        /// </summary>
        public static Func<bool> DungeonMapLargeOpen;

        public static Func<bool> PortalGuardActive;

        public static Action<TeleportWorld, string> PortalRename;

        public static Func<int, float> SpeciesMaxLevel;
        public static Func<float> SpeciesEffectCap;

        public static Func<Character, Character, bool> SpeciesEnemyForOrder;

        public static Func<Character, GcTaming> SpeciesTaming;

        public static Func<bool> CourierOn;
        public static Func<Player, ItemDrop.ItemData, bool> CourierWhistle;
        public static Func<string> CourierTooltip;

        public static Func<Procreation, float?> MateLevel;

        // Verschachtelungstiefe von CountUsable.
        public static int RedCraft;

        // Die Aufrufe fangen Ausnahmen der anderen Mod ab; ohne Haken gilt false bzw. null.
        public static bool IsDungeonMapLargeOpen() { try { return DungeonMapLargeOpen != null && DungeonMapLargeOpen(); } catch { return false; } }
        public static bool IsPortalGuardActive() { try { return PortalGuardActive != null && PortalGuardActive(); } catch { return false; } }
        public static bool IsCourierOn() { try { return CourierOn != null && CourierOn(); } catch { return false; } }
        public static float? GetMateLevel(Procreation parent) { try { return MateLevel != null ? MateLevel(parent) : null; } catch { return null; } }

        /// <summary>
        /// Lowers the depth by one but never below 0, even when Leave is called more often than the
        /// counter was raised.
        /// </summary>
        public static void Leave(ref int depth)
        {
            depth = Math.Max(0, depth - 1);
        }

        // Zählt Gegenstände im Inventar; RedCraft zeigt dabei an, dass gerade gezählt wird.
        public static int CountUsable(Inventory inventory, string name)
        {
            // The counter is raised before the count and always lowered in finally, even when
            // CountItems throws.
            RedCraft++;
            try { return inventory.CountItems(name, -1, true); }
            finally { Leave(ref RedCraft); }
        }
    }
}
