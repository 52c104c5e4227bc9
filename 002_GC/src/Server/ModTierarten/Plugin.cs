/*
 * Registers this plugin as a GC module that needs the animal module. It binds the species,
 * young-fighter and bear-saddle settings to Config and pulls the matching entries over from the
 * old config file. It then points the core's hook delegates at the species logic and applies the
 * Harmony patch classes one at a time, so one failing class does not stop the rest. Finally it
 * builds the settings menu and adds translations. Each frame, Update runs the species tick through
 * the module's Guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GC.Shared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace GC.Server.ModTierarten
{
    [BepInPlugin("sollavex.gc.tierarten", "GC_Tierarten", "1.11.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.tiere", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    // Stufe 5 (Tier-Addon): setzt die Tierwelt (sollavex.gc.tiere)
    // voraus und traegt deren alte sollavex.gc_server.cfg-Einstellungen
    // einmalig in die GC-Datei mit.
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stays null until Awake assigns it, so nothing may read it before the plugin has woken.
        /// </summary>
        internal static GcModule Module = null!;

        private void Awake()
        {
            // ServerMod gets the same module instance and logger that GcKern.Register returned, so
            // code reaching the module through ServerMod and through Plugin.Module shares one
            // object.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            ServerMod.Log = Logger;
            ServerMod.Module = Module;
            Harmony harmony = new Harmony("sollavex.gc.tierarten");
            // The Init calls bind their settings to Config first, so TakeOverOldSettings below
            // finds the entries it fills from sollavex.gc_server.cfg.
            Leash.Species.Init(Config);
            Leash.YoungFighters.Init(Config);
            Leash.BearSaddles.Init(Config);
            Module.TakeOverOldSettings();
            // A lambda, so each call reads Leash.Plugin.On and Care.Enabled afresh, and later
            // config changes switch the module on or off without setting this again.
            Module.IsOn = () => Leash.Plugin.On || Leash.Care.Enabled.Value;
            AddLocalization();
            // Der Kern kennt nur seine Bruecken, gefuellt wird sie hier: die
            // Stufe der Tierart, das Sterne-Limit, die Gegnerwahl, das
            // Zaehmen und die Nahrung.
            GcHooks.SpeciesMaxLevel = prefab => Leash.Species.MaxLevel(prefab);
            GcHooks.SpeciesEffectCap = () => Leash.Species.EffectCap.Value;
            GcHooks.SpeciesEnemyForOrder = Leash.Species.EnemyForOrder;
            // Unbjorn is always Impossible. Any other optional kind is Impossible while its
            // species is disabled, and OneHit once enabled. Every non-optional kind is Normal. For
            // example, an optional kind whose Enabled check is true yields OneHit.
            GcHooks.SpeciesTaming = delegate(Character animal)
            {
                Leash.Species.Kind kind = Leash.Species.Of(animal);
                if (kind == Leash.Species.Unbjorn ||
                    (kind.Optional && !Leash.Species.Enabled(kind)))
                {
                    return GcTaming.Impossible;
                }
                return kind.Optional ? GcTaming.OneHit : GcTaming.Normal;
            };
            // FoodTaming is assigned as a method group, so it is called directly whenever food
            // taming is looked up.
            Leash.SpeciesLink.FoodTamingOf = Leash.Species.FoodTaming;
            // Runs after every hook and FoodTamingOf has been assigned. Classes that fail are only
            // logged and recorded, so Awake continues to the menu setup.
            GcMod.PatchAll(harmony);
            // Each label key gets the prefix "gcsv_" before lookup, so "species_cap" is shown with
            // the text for "gcsv_species_cap". The young-damage Sub entry follows the young-fight
            // toggle it is chained after.
            GcMenuGroup tierarten = Module.MenuGroup(key => GcLoc.Get("gcsv_" + key))
                .Main("species_cap", Leash.Species.EffectCap, step: 10)
                .Main("species_star1", Leash.Species.StarChance1, step: 0.1, unit: " %")
                .Main("species_star2", Leash.Species.StarChance2, step: 0.1, unit: " %")
                .Main("species_star3", Leash.Species.StarChance3, step: 0.5, unit: " %")
                .Main("species_star4", Leash.Species.StarChance4, step: 0.1, unit: " %")
                .Main("species_star5", Leash.Species.StarChance5, step: 0.05, unit: " %")
                .Main("species_star_skill", Leash.Species.SkillFactor, step: 0.5, unit: " ×")
                .Main("species_wild_stars", Leash.Species.WildChance, step: 0.1, unit: " %")
                .Main("species_unbjorn_death", Leash.Species.TransformDeath, step: 5, unit: " %")
                .Main("species_young_fight", Leash.YoungFighters.Enabled)
                .Sub("species_young_damage", Leash.YoungFighters.DamagePercent, step: 5, unit: " %");
            // Adds one entry set per species from Leash.Species.All. The lowercased Key builds the
            // names, so a Key "Abc" gives "species_tame_abc" and "species_max_abc". Kinds with a
            // Tameable setting show it as the main entry with the level limit beneath it. Kinds
            // without one show only the level limit.
            foreach (Leash.Species.Kind kind in Leash.Species.All)
            {
                string id = kind.Key.ToLowerInvariant();
                if (kind.Tameable is not null)
                {
                    tierarten.Main("species_tame_" + id, kind.Tameable)
                        .Sub("species_max_" + id, kind.MaxLevel, step: 10);
                }
                else
                {
                    tierarten.Main("species_max_" + id, kind.MaxLevel, step: 10);
                }
            }
        }

        /// <summary>
        /// Registers every language text that GcLoc returns for six fixed keys plus each species
        /// child name. Child names are used without their leading '$' characters, and kinds whose
        /// Child is null add nothing. Each pair's Key is passed as the language and its Value as
        /// the translation.
        /// </summary>
        private static void AddLocalization()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            IEnumerable<string> childNames = from kind in Leash.Species.All
                                             where kind.Child is not null
                                             select kind.Child!.Name.TrimStart('$');
            IEnumerable<string> texts = new[]
            {
                "gc_saddle_bjorn", "gc_saddle_bjorn_desc", "gc_saddle_unbjorn",
                "gc_saddle_unbjorn_desc", "gc_bjorn_cub", "gc_ride",
            }.Concat(childNames);
            foreach (string text in texts)
            {
                foreach (KeyValuePair<string, string> line in GcLoc.AllLanguages(text))
                {
                    localization.AddTranslation(line.Key, text, line.Value);
                }
            }
        }

        private void Update()
        {
            // Runs once per frame. Leash.Species.Tick is handed to Module.Guard under the label
            // "Tierarten" rather than being called directly.
            Module.Guard("Tierarten", Leash.Species.Tick);
        }
    }

    /// <summary>
    /// These constants repeat the plugin's BepInPlugin GUID, name and version, so both places must
    /// change together.
    /// </summary>
    internal static class GcMod
    {
        public const string Id = "tierarten";
        public const string Guid = "sollavex.gc.tierarten";
        public const string Name = "GC_Tierarten";
        public const string Version = "1.11.0";
        public const int Stufe = 5;

        /// <summary>
        /// Expression-bodied, so every read builds a new GcModInfo. Braucht names "tiere", matching
        /// the hard dependency on sollavex.gc.tiere, and Ausgleich takes the same value as Stufe.
        /// </summary>
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id,
            Guid = Guid,
            Name = Name,
            Version = Version,
            Stufe = Stufe,
            Seite = GcSeite.Alle,
            Braucht = new[] { "tiere" },
            Partner = System.Array.Empty<string>(),
            Fremd = System.Array.Empty<string>(),
            AlteConfig = "sollavex.gc_server.cfg",
            Ausgleich = Stufe,
        };

        /// <summary>
        /// PatchAll applies these classes in exactly this order. A patch class missing from this
        /// array is never applied.
        /// </summary>
        public static readonly Type[] PatchTypes =
        {
            typeof(GC.Server.Leash.BearSaddleHoverPatch),
            typeof(GC.Server.Leash.BearSaddleInteractPatch),
            typeof(GC.Server.Leash.SpeciesBearAtePatch),
            typeof(GC.Server.Leash.SpeciesCalmAwakePatch),
            typeof(GC.Server.Leash.SpeciesCalmPatch),
            typeof(GC.Server.Leash.SpeciesConsumePatch),
            typeof(GC.Server.Leash.SpeciesCubRagdollPatch),
            typeof(GC.Server.Leash.SpeciesEnemyPatch),
            typeof(GC.Server.Leash.SpeciesFoodTamingPatch),
            typeof(GC.Server.Leash.SpeciesGameStartPatch),
            typeof(GC.Server.Leash.SpeciesGrazePatch),
            typeof(GC.Server.Leash.SpeciesHostilePatch),
            typeof(GC.Server.Leash.SpeciesHoverPatch),
            typeof(GC.Server.Leash.SpeciesLootDeathPatch),
            typeof(GC.Server.Leash.SpeciesLootDropPatch),
            typeof(GC.Server.Leash.SpeciesLootPatch),
            typeof(GC.Server.Leash.SpeciesLootSavePatch),
            typeof(GC.Server.Leash.SpeciesLootSpawnPatch),
            typeof(GC.Server.Leash.SpeciesMatePatch),
            typeof(GC.Server.Leash.SpeciesProcreatePatch),
            typeof(GC.Server.Leash.SpeciesTamingPatch),
            typeof(GC.Server.Leash.SpeciesWildCreatureSpawnerPatch),
            typeof(GC.Server.Leash.SpeciesWildLevelPatch),
            typeof(GC.Server.Leash.SpeciesWildSpawnAreaPatch),
            typeof(GC.Server.Leash.SpeciesWildSpawnSystemPatch),
            typeof(GC.Server.Leash.SpeciesWildTriggerSpawnerPatch),
            typeof(GC.Server.Leash.SpeciesYoungRagdollPatch),
            typeof(GC.Server.Leash.StarBossBarPatch),
            typeof(GC.Server.Leash.StarBossBarScopePatch),
            typeof(GC.Server.Leash.StarCapPatch),
            typeof(GC.Server.Leash.StarColorsCorpsePatch),
            typeof(GC.Server.Leash.StarColorsPatch),
            typeof(GC.Server.Leash.StarHudPatch),
            typeof(GC.Server.Leash.StarLooksScenePatch),
            typeof(GC.Server.Leash.YoungCommandPatch),
            typeof(GC.Server.Leash.YoungDamagePatch),
            typeof(GC.Server.Leash.YoungHungerPatch),
            typeof(GC.Server.Leash.YoungTargetPatch),
        };

        // Fehlt eine Funktion der Welt, laufen die anderen Patches trotzdem
        // weiter.
        public static readonly List<string> FailedPatches = new List<string>();

        /// <summary>
        /// Each class gets its own try, so an exception from one class only skips that class. Its
        /// short name goes into FailedPatches, and its full name and the exception go to an error
        /// log source named after the mod.
        /// </summary>
        public static void PatchAll(Harmony harmony)
        {
            foreach (Type type in PatchTypes)
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception error)
                {
                    FailedPatches.Add(type.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name).LogError(
                        $"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {error}");
                }
            }
        }
    }
}
