/*
 * BepInEx entry point for the animal mod; Jotunn's network check requires every peer to have it
 * with matching major and minor version. Awake registers the mod with the core module, binds the
 * Care and Saddles config, applies GcMod's patches, initialises the leash plugin on the same
 * Harmony instance and then builds the settings menu from the bound entries. Update hands each
 * frame to the leash plugin through the module's Guard unless running headless.
 */
using System;
using BepInEx;
using GC.Server.Leash;
using Jotunn.Utils;
using GC.Shared;
using HarmonyLib;
using LeashPlugin = GC.Server.Leash.Plugin;

namespace GC.Server.ModTiere
{
    /// <summary>
    /// Tierleine: halten, folgen, reiten, pflegen, Entwicklung, Ritt-Kampf und Peitsche.
    /// </summary>
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake and null until then; Update relies on it being set.
        /// </summary>
        internal static GcModule Module;

        void Awake()
        {
            Module = GcKern.Register(this, Logger, GcMod.Info);
            // LeashAnchor gets the plugin's logger and module before any patch is applied.
            LeashAnchor.Log = Logger;
            LeashAnchor.Module = Module;
            Harmony harmony = new Harmony(GcMod.Guid);
            // Care and Saddles bind their config entries before the patches are applied; the menu
            // further down reads Care's entries, so these calls must come before it.
            Care.Init(Config);
            Saddles.Init(Config);
            GcMod.PatchAll(harmony);
            // Runs after GcMod.PatchAll and receives the same Harmony instance, so anything it
            // patches is also owned by the mod's Guid.
            LeashPlugin.Init(Config, harmony);
            // Called only after every Init above has bound its entries into Config.
            Module.TakeOverOldSettings();
            // The lambda reads the current values on every call, so toggling either setting later
            // changes IsOn without registering again.
            Module.IsOn = () => LeashPlugin.On || Care.Enabled.Value;
            // Each menu key is localised with the prefix gcsv_, so "leash_slip" looks up
            // "gcsv_leash_slip".
            var menu = Module.MenuGroup(key => GcLoc.Get("gcsv_" + key));
            menu.Main("leash", LeashPlugin.Enabled);
            menu.Sub("leash_slip", LeashPlugin.SlipDistance, 1, " m");
            menu.Sub("leash_interval", LeashPlugin.CheckInterval, 0.25, " s");
            menu.Sub("leash_durability", LeashPlugin.DurabilityStep, 5);
            menu.Sub("leash_portal", LeashPlugin.PortalTravel);
            menu.Sub("leash_chase", LeashPlugin.ChaseDistance, 1, " m");
            menu.Sub("leash_cmd_level", LeashPlugin.CommandMinLevel, 1);
            menu.Sub("leash_cmd_cooldown", LeashPlugin.CommandCooldown, 5, " s");
            menu.Sub("leash_loki", LeashPlugin.IllusionCooldown, 10, " s");
            menu.Sub("leash_whistles", LeashPlugin.WhistlesEnabled);
            menu.Main("care", Care.Enabled);
            menu.Sub("care_radius", Care.Radius, 5, " m");
            menu.Sub("care_feed", Care.FeedXp, 0.5);
            menu.Sub("care_feed_cd", Care.FeedCooldown, 10, " s");
            menu.Sub("care_pet", Care.PetXp, 0.5);
            menu.Sub("care_pet_cd", Care.PetCooldown, 60, " s");
            menu.Sub("care_tame", Care.TameXp, 2.5);
            menu.Sub("care_breed", Care.BreedXp, 2.5);
            menu.Sub("care_kill", Care.KillXp, 1);
            menu.Sub("care_delay", Care.FollowDelay, 0.5, " s");
            menu.Sub("care_delay_level", Care.FollowDelayLevel, 5);
            menu.Sub("care_xp", Care.AnimalXp);
            menu.Sub("care_xp_factor", Care.AnimalXpFactor, 0.1, " ×");
            menu.Sub("care_xp_kill", Care.AnimalKillXp, 1);
            menu.Main("ride", RideCombat.Enabled);
            menu.Sub("ride_stamina", RideCombat.LightStamina, 1);
            menu.Sub("ride_stamina_heavy", RideCombat.HeavyStamina, 1);
            menu.Sub("ride_bear_speed", RideCombat.AgileSpeed, 5, " %");
            menu.Sub("ride_bear_turn", RideCombat.AgileTurn, 0.5, " ×");
        }

        void Update()
        {
            if (Gc.IsHeadless) return;
            Module.Guard("Tierleinen", LeashPlugin.Update);
        }
    }
}
