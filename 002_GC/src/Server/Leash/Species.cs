/*
 * Holds the per-species rules for tame animals: level caps, optional tameability with extra foods,
 * cloned young prefabs and breeding, star rolls at birth and for wild spawns, the bear-to-Unbjorn
 * transformation, peace between tame and wild animals of one kind, and loot scaled by care level.
 * Init must run first; it binds the synced settings, maps every listed prefab hash to its Kind and
 * defers prefab edits to SetupPrefabs, which fills the food name sets later read by grazing,
 * calming and feeding. The remaining internal methods are entry points for outside callers.
 * Network state (mate level, hostility, orders, transform time) lives in ZDO keys, so only the
 * owning instance writes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GC.Shared;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GC.Server.Leash
{
    /// <summary>
    /// Tierarten: Höchststufen, zusätzliche zähmbare Tiere mit ihrem Futter,
    /// Junge, Sterne bei Geburt und in der Welt, Verwandlung des Bären,
    /// Feindschaftsregeln zwischen zahmen und wilden Tieren und Beute nach Stufe.
    /// </summary>
    internal static class Species
    {
        private const string Section = "14 - Animal Species";

        internal const string CubPrefab = "GC_Bjorn_Cub";
        internal const string CubName = "$gc_bjorn_cub";
        internal const string BearName = "$enemy_bjorn";
        internal const string UnbjornName = "$enemy_unbjorn";
        internal const string RottenMeat = "RottenMeat";
        /// <summary>
        /// Scale of the bear cub relative to the adult Bjorn; it is also preset in YoungScale under
        /// the cub's display name.
        /// </summary>
        internal const float CubScale = 0.33333334f;
        /// <summary>
        /// Added to the "_Saturation" material value of every young built by CreateYoung, not only
        /// the bear cub, so young look paler than adults.
        /// </summary>
        internal const float CubSaturation = -0.33333334f;
        internal const float CubGrowTime = 6000f;
        /// <summary>
        /// Delay after a bear eats rotten meat before Tick transforms it: 1800 s, added to network
        /// time in OnAte and stored as ticks.
        /// </summary>
        internal const double TransformSeconds = 1800d;
        /// <summary>
        /// Care levels per extra loot factor in LevelLoot: level 100 gives a top factor of 1 + 100
        /// / 50 = 3.
        /// </summary>
        internal const float LootStep = 50f;

        /// <summary>
        /// For each Kind, Prefabs lists the adult first and any young after it; Init maps every
        /// entry to the Kind, so adults and young share one MaxLevel. Kinds without DefaultMax use
        /// the class default of 150.
        /// </summary>
        internal static readonly Kind Wolf = new Kind { Key = "Wolf", Prefabs = new[] { "Wolf", "Wolf_cub" }, DefaultMax = 200 };
        internal static readonly Kind Lox = new Kind { Key = "Lox", Prefabs = new[] { "Lox", "Lox_Calf" }, DefaultMax = 300 };
        internal static readonly Kind Boar = new Kind { Key = "Boar", Prefabs = new[] { "Boar", "Boar_piggy" } };
        internal static readonly Kind Hen = new Kind { Key = "Hen", Prefabs = new[] { "Hen", "Chicken" } };
        internal static readonly Kind Asksvin = new Kind { Key = "Asksvin", Prefabs = new[] { "Asksvin", "Asksvin_hatchling" } };
        internal static readonly Kind Moose = new Kind { Key = "Moose", Prefabs = new[] { "Moose", "Moose_calf" } };

        /// <summary>
        /// Shared by Bear and Unbjorn. RottenMeat is in the list so a tame bear will eat it, which
        /// OnAte turns into the transformation timer.
        /// </summary>
        private static readonly string[] BearFoods =
        {
            "Honey", "RawMeat", "DeerMeat", "WolfMeat", "LoxMeat", "NeckTail", "ChickenMeat", "HareMeat", "MooseMeat",
            "SerpentMeat", "BoneMawSerpentMeat", "BugMeat", "VoltureMeat", "AsksvinMeat", "BjornMeat", RottenMeat
        };

        /// <summary>
        /// Optional, so tameability is a setting that defaults to off. OwnFoodOnly makes
        /// SetupPrefabs replace the vanilla consume list with BearFoods instead of merging them.
        /// The cub prefab is listed so the cub maps to this Kind, but SetupPrefabs skips it because
        /// it is only cloned later in that method.
        /// </summary>
        internal static readonly Kind Bear = new Kind
        {
            Key = "Bjorn",
            Prefabs = new[] { "Bjorn", CubPrefab },
            DefaultMax = 200,
            Optional = true,
            Foods = BearFoods,
            OwnFoodOnly = true
        };

        /// <summary>
        /// Not Optional, so it gets no setting of its own; Enabled ties it to the Bear toggle.
        /// </summary>
        internal static readonly Kind Unbjorn = new Kind
        {
            Key = "Unbjorn",
            Prefabs = new[] { "Unbjorn" },
            DefaultMax = 300,
            Foods = BearFoods,
            OwnFoodOnly = true
        };

        /// <summary>
        /// Fields of the Offspring not set here keep the class defaults (scale 0.5, grow time 3000,
        /// four creatures, four love points).
        /// </summary>
        internal static readonly Kind Neck = new Kind
        {
            Key = "Neck",
            Prefabs = new[] { "Neck", "GC_Neck_Young" },
            Optional = true,
            Foods = new[] { "FishRaw" },
            Child = new Offspring { Prefab = "GC_Neck_Young", Name = "$gc_neck_young", SpawnOffset = 1f }
        };

        internal static readonly Kind Deer = new Kind
        {
            Key = "Deer",
            Prefabs = new[] { "Deer", "GC_Deer_Fawn" },
            Optional = true,
            Foods = new[] { "Raspberry", "Blueberries", "Mushroom" },
            Child = new Offspring { Prefab = "GC_Deer_Fawn", Name = "$gc_deer_fawn" }
        };

        /// <summary>
        /// Hares breed faster than the other added young: 1500 s to grow, three love points and up
        /// to six creatures nearby.
        /// </summary>
        internal static readonly Kind Hare = new Kind
        {
            Key = "Hare",
            Prefabs = new[] { "Hare", "GC_Hare_Kit" },
            Optional = true,
            Foods = new[] { "Carrot", "MushroomJotunPuffs" },
            Child = new Offspring { Prefab = "GC_Hare_Kit", Name = "$gc_hare_kit", GrowTime = 1500f, MaxCreatures = 6, LovePoints = 3, SpawnOffset = 0.8f }
        };

        internal static readonly Kind Seal = new Kind
        {
            Key = "Seal",
            Prefabs = new[] { "Seal", "GC_Seal_Pup" },
            Optional = true,
            Foods = new[] { "FishRaw" },
            Child = new Offspring { Prefab = "GC_Seal_Pup", Name = "$gc_seal_pup" }
        };

        /// <summary>
        /// Fallback for every prefab not in ByHash. It has no prefabs or foods and only gets a
        /// MaxLevel setting.
        /// </summary>
        internal static readonly Kind Other = new Kind { Key = "Other" };

        /// <summary>
        /// Init walks this array to bind settings. Other must stay in it, because MaxLevel reads
        /// Kind.MaxLevel.Value and that entry is null until bound.
        /// </summary>
        internal static readonly Kind[] All = { Wolf, Lox, Boar, Hen, Asksvin, Moose, Bear, Unbjorn, Neck, Deer, Hare, Seal, Other };

        internal static ConfigEntry<float> EffectCap;
        internal static ConfigEntry<float> StarChance1;
        internal static ConfigEntry<float> StarChance2;
        internal static ConfigEntry<float> StarChance3;
        internal static ConfigEntry<float> StarChance4;
        internal static ConfigEntry<float> StarChance5;
        internal static ConfigEntry<float> WildChance;
        internal static ConfigEntry<float> SkillFactor;
        /// <summary>
        /// All of these are bound in Init and are null before it runs.
        /// </summary>
        internal static ConfigEntry<float> TransformDeath;

        /// <summary>
        /// Highest star count; a level is stars + 1, so five stars is level 6.
        /// </summary>
        internal const int MaxStars = 5;
        /// <summary>
        /// Multiplier per parent that is one star short of the rolled star count. Two such parents
        /// give 0.2236068² ≈ 0.05, so with StarChance3 at 5 % a two-star pair rolls three stars at
        /// 0.25 %.
        /// </summary>
        private const float ShareOneBelow = 0.2236068f;
        /// <summary>
        /// Multiplier per parent two stars short; a parent further below contributes zero.
        /// </summary>
        private const float ShareTwoBelow = 0.02f;
        /// <summary>
        /// Chance for each further star once WildLevel has upgraded a two-star spawn to three
        /// stars.
        /// </summary>
        private const float WildStep = 0.1f;

        /// <summary>
        /// ZDO key on the breeding parent holding the best partner level; RememberMate writes it
        /// and MateLevel reads it.
        /// </summary>
        private static readonly int MateLevelHash = StringExtensionMethods.GetStableHashCode("gc_mate_level");
        /// <summary>
        /// Prefab hash to Kind, filled in Init; Of falls back to Other for missing hashes.
        /// </summary>
        private static readonly Dictionary<int, Kind> ByHash = new Dictionary<int, Kind>();
        /// <summary>
        /// Display name to body scale for young. The bear cub is preset; CreateYoung adds every
        /// other young it builds.
        /// </summary>
        internal static readonly Dictionary<string, float> YoungScale = new Dictionary<string, float> { [CubName] = CubScale };
        private static readonly int BearHash = StringExtensionMethods.GetStableHashCode("Bjorn");
        /// <summary>
        /// ZDO key on a bear holding the network-time ticks at which it transforms; 0 means nothing
        /// is pending.
        /// </summary>
        internal static readonly int TransformHash = StringExtensionMethods.GetStableHashCode("gc_unbjorn_at");

        private const string TellRpc = "GC_SpeciesTell";

        /// <summary>
        /// Fallback display names; SetupPrefabs replaces them with the real item names when those
        /// prefabs exist. OnAte compares eaten items against these.
        /// </summary>
        private static string rottenMeatName = "$item_meat_rotten";
        private static string honeyName = "$item_honey";
        private static string loxMeatName = "$item_loxmeat";
        private static string carrotName = "$item_carrot";
        /// <summary>
        /// Taken from the Lox consume effects in SetupPrefabs and played when a grazing animal
        /// eats; stays null if Lox is missing.
        /// </summary>
        private static EffectList eatEffects;

        /// <summary>
        /// Taming multipliers that OnAte stores on the animal; FoodTaming clamps whatever is stored
        /// to 0.5..2.
        /// </summary>
        internal const float HoneyTaming = 2f;
        internal const float LoxMeatTaming = 1.5f;
        internal const float CarrotTaming = 0.5f;

        /// <summary>
        /// Time.time before which Tick does nothing; Tick moves it 5 s ahead on each run.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// True only inside EnemyForOrder, so EnemyRules keeps a hostile result instead of applying
        /// same-kind peace.
        /// </summary>
        private static bool bypassPeace;

        /// <summary>
        /// ZDO key on a wild attacker holding the ticks until which it counts as hostile to tame
        /// animals; MarkHostile sets it 30 s ahead.
        /// </summary>
        private static readonly int HostileHash = StringExtensionMethods.GetStableHashCode("gc_species_hostile_until");
        private const double HostileSeconds = 30d;
        private const float DefendRange = 20f;
        private const float SkillCurve = 3.5f;

        /// <summary>
        /// Grazing state per passive animal AI. Tick drops entries whose AI has been destroyed.
        /// </summary>
        private static readonly Dictionary<AnimalAI, Graze> Grazing = new Dictionary<AnimalAI, Graze>();
        /// <summary>
        /// Layer mask for the "item" layer, resolved on first use in FindFood or FoodNear.
        /// </summary>
        private static int itemMask;

        /// <summary>
        /// Original flee and fire flags of optional monster species. The weak table lets an entry
        /// vanish with its AI without explicit removal.
        /// </summary>
        internal static readonly ConditionalWeakTable<MonsterAI, Calm> Calming = new ConditionalWeakTable<MonsterAI, Calm>();
        private const float CalmRange = 10f;

        /// <summary>
        /// ZDO key pair for the ZDOID a leashed tame animal was ordered to attack, so its peace
        /// check gives the same answer on every peer.
        /// </summary>
        private static readonly KeyValuePair<int, int> OrderHash = ZDO.GetHashZDOID("gc_species_order_target");

        internal const int MaxLootPerEntry = 100;

        /// <summary>
        /// Binds the section's synced settings, then one MaxLevel per Kind and one Tameable toggle
        /// per Optional Kind, and fills ByHash. Prefab edits wait for the vanilla-prefabs event. It
        /// also tells LeashMagic that every species key except the bear's is enabled, and the
        /// bear's only when its toggle is on.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            EffectCap = Gc.BindSynced<float>(config, Section, "EffectCap", 150f,
                "Höchste wirksame Stufe für die Boni: halbe eigene Stufe + Tierpflege des Pflegers zusammen (Kira: Grenze A, wie bisher 150). Darüber bringt der Pfleger nichts mehr.",
                new AcceptableValueRange<float>(10f, 1000f));
            StarChance1 = Gc.BindSynced<float>(config, Section, "StarChance1", 1f,
                "Prozent-Chance, dass ein Junges (oder Ei), das ohne Stern wäre, einen Stern bekommt (Kira: 1 %).",
                new AcceptableValueRange<float>(0f, 100f));
            StarChance2 = Gc.BindSynced<float>(config, Section, "StarChance2", 0.5f,
                "Prozent-Chance, dass ein Junges (oder Ei) mit einem Stern zwei bekommt (Kira: 0,5 %).",
                new AcceptableValueRange<float>(0f, 100f));
            StarChance3 = Gc.BindSynced<float>(config, Section, "StarChance3", 5f,
                "Kira, 03.11.2026: Prozent-Chance auf ein Junges mit drei Sternen, wenn beide Eltern drei Sterne haben (5 %). Je Elternteil mit einem Stern weniger mal 0,22 (★★ + ★★: 0,25 %), mit zwei weniger mal 0,02.",
                new AcceptableValueRange<float>(0f, 100f));
            StarChance4 = Gc.BindSynced<float>(config, Section, "StarChance4", 1f,
                "Prozent-Chance auf ein Junges mit vier Sternen, wenn beide Eltern vier Sterne haben (★★★ + ★★★: 0,05 %).",
                new AcceptableValueRange<float>(0f, 100f));
            StarChance5 = Gc.BindSynced<float>(config, Section, "StarChance5", 0.2f,
                "Prozent-Chance auf ein Junges mit fünf Sternen, wenn beide Eltern fünf Sterne haben (★★★★ + ★★★★: 0,01 %).",
                new AcceptableValueRange<float>(0f, 100f));
            SkillFactor = Gc.BindSynced<float>(config, Section, "StarSkillFactor", 10f,
                "Kira, 03.11.2026: Die Tierpflege des Züchters vervielfacht alle Stern-Chancen der Zucht bis zu diesem Faktor bei Stufe 100 (Kira: 10-fach); dazwischen erst langsam, gegen 100 steil (Stufe 50: 1,8-fach, 75: 4,3-fach).",
                new AcceptableValueRange<float>(1f, 100f));
            TransformDeath = Gc.BindSynced<float>(config, Section, "UnbjornDeathChance", 75f,
                "Kira, 03.11.2026: Prozent-Chance, dass ein Bär am verdorbenen Fleisch stirbt, statt sich in einen Aasbären zu verwandeln (75 %). Er stirbt wie im Kampf und lässt seine Beute fallen.",
                new AcceptableValueRange<float>(0f, 100f));
            WildChance = Gc.BindSynced<float>(config, Section, "WildStarChance", 1f,
                "Kira, 03.11.2026: Prozent-Chance, dass ein Tier oder Gegner, der in der Welt mit zwei Sternen erscheint, drei hat; davon jeder zehnte vier, davon jeder zehnte fünf. Bosse nie.",
                new AcceptableValueRange<float>(0f, 100f));

            foreach (Kind kind in All)
            {
                // Other has no prefabs, so its setting description names the remaining tame
                // animals in general.
                string described = kind == Other ? "alle anderen zahmen Tiere (auch aus anderen Mods)" : string.Join(", ", kind.Prefabs);
                kind.MaxLevel = Gc.BindSynced<int>(config, Section, "MaxLevel" + kind.Key, kind.DefaultMax,
                    "Höchststufe (Zucht und Erfahrung): " + described + ".",
                    new AcceptableValueRange<int>(1, 1000));
                if (kind.Optional)
                {
                    string extra = kind == Bear ? " Dazu: Bärenjunge, Verwandlung in einen Unbjørn mit verrottetem Fleisch, Sättel für Bär und Unbjørn." : "";
                    // The description joins kind.Foods; every Optional Kind above has a food list.
                    kind.Tameable = Gc.BindSynced<bool>(config, Section, "Tameable" + kind.Key, false,
                        "Kira: " + kind.Prefabs[0] + " lässt sich zähmen (Futter: " + string.Join(", ", kind.Foods) + ") und anleinen." + extra,
                        null);
                }
                foreach (string prefab in kind.Prefabs)
                {
                    // Each prefab name appears in exactly one Kind, so no mapping overwrites
                    // another.
                    ByHash[StringExtensionMethods.GetStableHashCode(prefab)] = kind;
                }
            }

            PrefabManager.OnVanillaPrefabsAvailable += SetupPrefabs;
            LeashMagic.SpeciesEnabled = species => species != Bear.Key || Bear.Tameable != null && Bear.Tameable.Value;
        }

        /// <summary>
        /// Unknown hashes, including animals from other mods, resolve to Other, never to null.
        /// </summary>
        internal static Kind Of(int prefabHash)
        {
            Kind kind;
            if (!ByHash.TryGetValue(prefabHash, out kind))
            {
                return Other;
            }
            return kind;
        }

        /// <summary>
        /// A null character, a missing or invalid view, or an absent ZDO all give Other.
        /// </summary>
        internal static Kind Of(Character character)
        {
            ZNetView nview = character != null ? character.m_nview : null;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null)
            {
                return Other;
            }
            return Of(zdo.GetPrefab());
        }

        /// <summary>
        /// Floors the cap at 1, which the setting's own range already ensures. Init must have run,
        /// otherwise MaxLevel is null.
        /// </summary>
        internal static float MaxLevel(int prefabHash)
        {
            return Mathf.Max(1, Of(prefabHash).MaxLevel.Value);
        }

        internal static float MaxLevel(Character character)
        {
            return Mathf.Max(1, Of(character).MaxLevel.Value);
        }

        /// <summary>
        /// Unbjorn follows the Bear toggle. Kinds without a toggle (not Optional) always count as
        /// enabled.
        /// </summary>
        internal static bool Enabled(Kind kind)
        {
            if (kind == Unbjorn)
            {
                return Bear.Tameable != null && Bear.Tameable.Value;
            }
            return kind.Tameable == null || kind.Tameable.Value;
        }

        /// <summary>
        /// Players and tame animals are never wild. Dvergr count only while aggravated. The Players
        /// and PlayerSpawned factions and training dummies are excluded; every other faction counts
        /// as wild.
        /// </summary>
        private static bool IsWild(Character character)
        {
            if (character.IsPlayer() || character.IsTamed())
            {
                return false;
            }
            Character.Faction faction = character.GetFaction();
            if (faction == Character.Faction.Dverger)
            {
                BaseAI ai = character.GetBaseAI();
                return ai != null && ai.IsAggravated();
            }
            switch (faction)
            {
                case Character.Faction.Players:
                case Character.Faction.PlayerSpawned:
                    return false;
            }
            return faction != Character.Faction.TrainingDummy;
        }

        /// <summary>
        /// Runs once when vanilla prefabs exist: it unsubscribes first, then edits prefabs. Any
        /// exception is logged as a warning and skips the remaining steps, so a failure partway can
        /// leave some kinds without foods, young or breeding.
        /// </summary>
        private static void SetupPrefabs()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= SetupPrefabs;
            try
            {
                GameObject wolf = PrefabManager.Instance.GetPrefab("Wolf");
                // The wolf's Tameable supplies the effects and taming speed values copied onto
                // newly tameable prefabs; without a wolf they keep their defaults.
                Tameable template = wolf != null ? wolf.GetComponent<Tameable>() : null;
                Humanoid lox = PrefabManager.Instance.GetPrefab("Lox")?.GetComponent<Humanoid>();
                eatEffects = lox != null ? lox.m_consumeItemEffects : null;

                rottenMeatName = ItemName(RottenMeat, rottenMeatName);
                honeyName = ItemName("Honey", honeyName);
                loxMeatName = ItemName("LoxMeat", loxMeatName);
                carrotName = ItemName("Carrot", carrotName);

                // Only the kinds with their own food lists. Each food that exists adds its display
                // name to FoodNames (used by grazing and calming), the item to AllFood, and the
                // name to Care's food list. Missing foods are only logged.
                foreach (Kind kind in new[] { Bear, Unbjorn, Neck, Deer, Hare, Seal })
                {
                    foreach (string food in kind.Foods)
                    {
                        ItemDrop item = PrefabManager.Instance.GetPrefab(food)?.GetComponent<ItemDrop>();
                        if (item == null)
                        {
                            ServerMod.Log.LogInfo("Tierarten: Futter " + food + " gibt es im Spiel nicht.");
                        }
                        else
                        {
                            kind.FoodNames.Add(item.m_itemData.m_shared.m_name);
                            kind.AllFood.Add(item);
                            Care.AddFood(item.m_itemData.m_shared.m_name);
                        }
                    }

                    foreach (string prefabName in kind.Prefabs)
                    {
                        // Young prefabs are cloned further down, so they cannot be looked up yet
                        // and get no Tameable of their own.
                        if (prefabName == CubPrefab || prefabName == kind.Child?.Prefab)
                        {
                            continue;
                        }
                        GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
                        if (prefab == null)
                        {
                            ServerMod.Log.LogInfo("Tierarten: " + prefabName + " gibt es im Spiel nicht.");
                            continue;
                        }
                        AddTameable(prefab, template);
                        MonsterAI monster = prefab.GetComponent<MonsterAI>();
                        if (monster != null && kind.Optional)
                        {
                            // Optional species search for food at least CalmRange (10 m) away,
                            // matching the radius CalmUpdate uses.
                            monster.m_consumeSearchRange = Mathf.Max(monster.m_consumeSearchRange, CalmRange);
                        }
                        if (monster != null && kind.AllFood.Count > 0)
                        {
                            // Keeps a copy of the prefab's vanilla consume list. The merged list
                            // is either only this Kind's foods (OwnFoodOnly) or the vanilla list
                            // plus new foods, with duplicates skipped.
                            kind.VanillaFood = new List<ItemDrop>(monster.m_consumeItems ?? new List<ItemDrop>());
                            List<ItemDrop> merged = kind.OwnFoodOnly ? new List<ItemDrop>() : new List<ItemDrop>(kind.VanillaFood);
                            foreach (ItemDrop item in kind.AllFood)
                            {
                                if (!merged.Contains(item))
                                {
                                    merged.Add(item);
                                }
                            }
                            kind.AllFood = merged;
                        }
                        if (monster != null && kind.Optional)
                        {
                            ServerMod.Log.LogInfo(string.Format(
                                "Tierarten: {0} frisst {1} (Suche {2} m alle {3} s, frisst ab {4} m; sieht {5} m, Alarm {6} m, flieht ohne Alarm {7}, Feuer {8}/{9}, Fraktion {10}).",
                                prefabName,
                                string.Join(", ", kind.AllFood.ConvertAll(food => food.name)),
                                monster.m_consumeSearchRange,
                                monster.m_consumeSearchInterval,
                                monster.m_consumeRange,
                                monster.m_viewRange,
                                monster.m_alertRange,
                                monster.m_fleeIfNotAlerted,
                                monster.m_afraidOfFire,
                                monster.m_avoidFire,
                                prefab.GetComponent<Character>()?.m_faction));
                        }
                    }
                }

                GameObject bjorn = PrefabManager.Instance.GetPrefab("Bjorn");
                if (bjorn != null)
                {
                    GameObject cub = CreateYoung(bjorn, CubPrefab, CubName, CubScale, CubGrowTime);
                    // The cast to object compares the reference itself rather than through Unity's
                    // overloaded null check.
                    if ((object)cub != null)
                    {
                        // The bear cub gets its own breeding values: up to four creatures, four
                        // love points, a 2 m spawn offset, and birth and love effects from the
                        // Lox.
                        AddProcreation(bjorn, cub, new Offspring { Prefab = CubPrefab, MaxCreatures = 4, LovePoints = 4, SpawnOffset = 2f, EffectsFrom = "Lox" });
                    }
                }

                // youngCount is only used in the log line below.
                int youngCount = 0;
                foreach (Kind kind in new[] { Neck, Deer, Hare, Seal })
                {
                    GameObject adult = kind.Child != null ? PrefabManager.Instance.GetPrefab(kind.Prefabs[0]) : null;
                    if (adult == null)
                    {
                        continue;
                    }
                    GameObject young = CreateYoung(adult, kind.Child.Prefab, kind.Child.Name, kind.Child.Scale, kind.Child.GrowTime);
                    if ((object)young != null)
                    {
                        AddProcreation(adult, young, kind.Child);
                        youngCount++;
                    }
                }

                GameObject unbjorn = PrefabManager.Instance.GetPrefab("Unbjorn");
                // Removes any Procreation from the Unbjorn prefab, so Unbjorns never breed.
                foreach (Procreation procreation in unbjorn != null ? unbjorn.GetComponents<Procreation>() : Array.Empty<Procreation>())
                {
                    Object.DestroyImmediate(procreation);
                }

                // StarLooks.Apply's count only feeds the log line.
                int adjusted = StarLooks.Apply();
                ServerMod.Log.LogInfo(string.Format(
                    "Tierarten: Nixe, Hirsch, Hase, Robbe und Bär vorbereitet (zähmbar nur, wenn im Menü an), Bärenjunges und {0} weitere Junge angelegt, Sterne bei {1} Tieren angeglichen.",
                    youngCount, adjusted));
            }
            catch (Exception ex)
            {
                ServerMod.Log.LogWarning(string.Format("Tierarten: Vorbereitung fehlgeschlagen: {0}", ex));
            }
        }

        /// <summary>
        /// Returns the item's display name, or the fallback if the prefab or its ItemDrop is
        /// missing.
        /// </summary>
        private static string ItemName(string prefab, string fallback)
        {
            ItemDrop item = PrefabManager.Instance.GetPrefab(prefab)?.GetComponent<ItemDrop>();
            if (item == null)
            {
                return fallback;
            }
            return item.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Reuses an existing Tameable or adds one, then always sets 600 s fed time, 1800 s taming
        /// time and no follow commands, overwriting any vanilla values. Effects and taming speed
        /// come from the template only when it exists.
        /// </summary>
        private static void AddTameable(GameObject prefab, Tameable template)
        {
            Tameable tame = prefab.GetComponent<Tameable>() ?? prefab.AddComponent<Tameable>();
            tame.m_fedDuration = 600f;
            tame.m_tamingTime = 1800f;
            tame.m_commandable = false;
            if (template != null)
            {
                tame.m_tamedEffect = template.m_tamedEffect;
                tame.m_sootheEffect = template.m_sootheEffect;
                tame.m_petEffect = template.m_petEffect;
                tame.m_tamingSpeedMultiplierRange = template.m_tamingSpeedMultiplierRange;
                tame.m_tamingBoostMultiplier = template.m_tamingBoostMultiplier;
            }
        }

        /// <summary>
        /// Clones the adult under a new prefab name. Returns null and logs a warning if cloning
        /// fails, in which case the adult gets no breeding.
        /// </summary>
        private static GameObject CreateYoung(GameObject adultPrefab, string prefabName, string displayName, float scale, float growTime)
        {
            GameObject young = PrefabManager.Instance.CreateClonedPrefab(prefabName, adultPrefab.name);
            if (young == null)
            {
                ServerMod.Log.LogWarning("Tierarten: " + prefabName + " nicht angelegt, " + adultPrefab.name + " bekommt keine Jungen.");
                return null;
            }

            // Removes breeding, loot drops and any inherited Growup from the clone, so young never
            // breed, drop the adult's loot or grow into the wrong prefab; a fresh Growup is added
            // below.
            foreach (Type type in new[] { typeof(Procreation), typeof(CharacterDrop), typeof(Growup) })
            {
                foreach (Component component in young.GetComponents(type))
                {
                    Object.DestroyImmediate(component);
                }
            }

            young.transform.localScale = adultPrefab.transform.localScale * scale;
            Character youngCharacter = young.GetComponent<Character>();
            Character adultCharacter = adultPrefab.GetComponent<Character>();
            if (youngCharacter != null)
            {
                youngCharacter.m_name = displayName;
                // Health scales with size: a 200 HP adult at scale 0.5 gives a 100 HP young.
                youngCharacter.m_health = (adultCharacter != null ? adultCharacter.m_health : youngCharacter.m_health) * scale;
            }
            YoungScale[displayName] = scale;

            Growup growup = young.AddComponent<Growup>();
            growup.m_growTime = growTime;
            growup.m_grownPrefab = adultPrefab;
            // The grown adult keeps the young's tame state.
            growup.m_inheritTame = true;

            foreach (Renderer renderer in young.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null && materials[i].HasProperty("_Saturation"))
                    {
                        // Changed materials are copied so the adult's shared materials stay
                        // untouched; each renderer is reassigned only if at least one of its
                        // materials changed.
                        Material material = new Material(materials[i]);
                        material.name = materials[i].name + "_gc_cub";
                        material.SetFloat("_Saturation", material.GetFloat("_Saturation") + CubSaturation);
                        materials[i] = material;
                        changed = true;
                    }
                }
                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(young, true));
            return young;
        }

        /// <summary>
        /// Leaves an adult that already has a Procreation unchanged, keeping its vanilla breeding.
        /// Otherwise it checks every 30 s with a 33 % pregnancy chance, a 120 s pregnancy, partners
        /// within 8 m and a population count within 20 m. Birth and love effects come from
        /// spec.EffectsFrom when that prefab has a Procreation.
        /// </summary>
        private static void AddProcreation(GameObject adult, GameObject young, Offspring spec)
        {
            if (adult.GetComponent<Procreation>() != null)
            {
                return;
            }
            Procreation effects = PrefabManager.Instance.GetPrefab(spec.EffectsFrom)?.GetComponent<Procreation>();
            Procreation procreation = adult.AddComponent<Procreation>();
            procreation.m_offspring = young;
            procreation.m_updateInterval = 30f;
            procreation.m_pregnancyChance = 0.33f;
            procreation.m_pregnancyDuration = 120f;
            procreation.m_requiredLovePoints = spec.LovePoints;
            procreation.m_maxCreatures = spec.MaxCreatures;
            procreation.m_totalCheckRange = 20f;
            procreation.m_partnerCheckRange = 8f;
            procreation.m_spawnOffset = spec.SpawnOffset;
            if (effects != null)
            {
                procreation.m_birthEffects = effects.m_birthEffects;
                procreation.m_loveEffects = effects.m_loveEffects;
            }
        }

        /// <summary>
        /// Rerolls the level of a finished birth on the instance that owns the newborn or egg.
        /// Young are handled first; the egg branch runs only when there is no owned young. The
        /// result never drops below the parent's minimum offspring level. The boost is the
        /// breeder's skill boost times the care-level boost.
        /// </summary>
        internal static void Mutate(Care.Spawning birth)
        {
            if (birth == null || !birth.Done)
            {
                return;
            }
            Procreation parent = birth.Parent;

            if (birth.Born != null && birth.Born.m_nview != null && birth.Born.m_nview.IsValid() && birth.Born.m_nview.IsOwner())
            {
                Character born = birth.Born;
                // Without a parent character, the newborn's current level stands in for the
                // mother's.
                int motherLevel = parent != null && parent.m_character != null ? parent.m_character.GetLevel() : born.GetLevel();
                float careLevel = born.m_nview.GetZDO().GetFloat(Care.LevelHash, 0f);
                int level = Math.Max(parent != null ? parent.m_minOffspringLevel : 1,
                    BirthLevel(motherLevel, MateLevel(parent, motherLevel), SkillBoost(parent) * LevelBoost(careLevel)));
                if (level != born.GetLevel())
                {
                    born.SetLevel(level);
                    born.SetHealth(born.GetMaxHealth());
                }
                // Announces births above min(mother stars, 2). A one-star mother's two-star young
                // is announced, and so is any three-star or better young. A three-star mother's
                // three-star young is also announced, because her threshold is capped at 2.
                if (level - 1 > Math.Min(motherLevel - 1, 2))
                {
                    Tell(birth.Breeder, born.transform.position, "gcs_star_born" + (level - 1).ToString(), born.GetHoverName());
                }
                return;
            }

            ItemDrop egg = birth.Egg;
            if (egg != null && egg.m_nview != null && egg.m_nview.IsValid() && egg.m_nview.IsOwner())
            {
                // For eggs the item quality is the level; it also stands in for the mother when
                // there is no parent character.
                int quality = egg.m_itemData.m_quality;
                int motherLevel = parent != null && parent.m_character != null ? parent.m_character.GetLevel() : quality;
                string text;
                float parsed;
                // The care level comes from the egg's custom data, parsed with the invariant
                // culture; a missing or unreadable value gives 0.
                float careLevel = egg.m_itemData.m_customData.TryGetValue("gc_care_level", out text)
                    && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0f;
                int level = Math.Max(parent != null ? parent.m_minOffspringLevel : 1,
                    BirthLevel(motherLevel, MateLevel(parent, motherLevel), SkillBoost(parent) * LevelBoost(careLevel)));
                if (level != quality)
                {
                    egg.SetQuality(level);
                    egg.Save();
                }
                if (level - 1 > Math.Min(motherLevel - 1, 2))
                {
                    Tell(birth.Breeder, egg.transform.position, "gcs_star_egg" + (level - 1).ToString(),
                        Localization.instance.Localize(egg.m_itemData.m_shared.m_name));
                }
            }
        }

        /// <summary>
        /// Returns a level (stars + 1). It first tries 5, then 4, then 3 stars, each at Keep ×
        /// Share(mother) × Share(mate) × boost percent. For two two-star parents with default
        /// settings, three stars has 5 × 0.2236 × 0.2236 = 0.25 % and four stars has 1 × 0.02 ×
        /// 0.02 = 0.0004 %. If every roll fails, only the mother's stars count, capped at 2.
        /// </summary>
        internal static int BirthLevel(int motherLevel, int mateLevel, float boost = 1f)
        {
            int motherStars = motherLevel - 1;
            int mateStars = mateLevel - 1;
            for (int stars = MaxStars; stars >= 3; stars--)
            {
                float chance = Keep(stars) * Share(motherStars, stars) * Share(mateStars, stars) * boost;
                if (chance > 0f && Random.value * 100f < chance)
                {
                    return stars + 1;
                }
            }
            // A zero-star mother can still give one star (StarChance1) and a one-star mother two
            // stars (StarChance2). Otherwise the young matches her stars up to two, so a four-star
            // mother whose high rolls fail gives a two-star young.
            int baseStars = Mathf.Clamp(motherStars, 0, 2);
            float roll = Random.value * 100f;
            if (baseStars == 0 && roll < StarChance1.Value * boost)
            {
                return 2;
            }
            if (baseStars == 1 && roll < StarChance2.Value * boost)
            {
                return 3;
            }
            return baseStars + 1;
        }

        /// <summary>
        /// 1 + (factor − 1) × (skill / 100)^3.5, with skill clamped to 0..100 and 1 when there is
        /// no parent. With a factor of 10: skill 50 gives about 1.8, skill 75 about 4.3, skill 100
        /// gives 10.
        /// </summary>
        private static float SkillBoost(Procreation parent)
        {
            float skill = parent != null ? Mathf.Clamp(Care.BreederSkillOf(parent), 0f, 100f) : 0f;
            return 1f + (SkillFactor.Value - 1f) * Mathf.Pow(skill / 100f, SkillCurve);
        }

        /// <summary>
        /// 1 + L / 300 + L² / 15000, with negative levels treated as 0: level 0 gives 1, level 150
        /// gives 1 + 0.5 + 1.5 = 3.
        /// </summary>
        internal static float LevelBoost(float level)
        {
            float clamped = Mathf.Max(0f, level);
            return 1f + clamped / 300f + clamped * clamped / 15000f;
        }

        /// <summary>
        /// BirthLevel only passes 3, 4 or 5, so the default branch serves five stars.
        /// </summary>
        private static float Keep(int stars)
        {
            switch (stars)
            {
                case 3:
                    return StarChance3.Value;
                case 4:
                    return StarChance4.Value;
                default:
                    return StarChance5.Value;
            }
        }

        /// <summary>
        /// A parent at or above the target counts fully, one star below gives 0.2236, two below
        /// gives 0.02, and further below gives zero, which rules the roll out.
        /// </summary>
        private static float Share(int parentStars, int stars)
        {
            if (parentStars >= stars)
            {
                return 1f;
            }
            if (parentStars == stars - 1)
            {
                return ShareOneBelow;
            }
            if (parentStars == stars - 2)
            {
                return ShareTwoBelow;
            }
            return 0f;
        }

        /// <summary>
        /// Uses the mate level stored by RememberMate, or the given fallback (the mother's level)
        /// when none is stored.
        /// </summary>
        private static int MateLevel(Procreation parent, int fallback)
        {
            ZNetView nview = parent != null ? parent.m_nview : null;
            int level = nview != null && nview.IsValid() ? nview.GetZDO().GetInt(MateLevelHash, 0) : 0;
            if (level <= 0)
            {
                return fallback;
            }
            return level;
        }

        /// <summary>
        /// Owner-only. Finds the highest level among living characters of the partner prefab (the
        /// separate partner prefab if set, otherwise the parent's own) within partner range. It
        /// stores that on the parent's ZDO for Mutate, or the parent's own level when no partner is
        /// found.
        /// </summary>
        internal static void RememberMate(Procreation parent)
        {
            ZNetView nview = parent.m_nview;
            Character self = parent.m_character;
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || self == null)
            {
                return;
            }
            GameObject partnerPrefab = parent.m_seperatePartner != null ? parent.m_seperatePartner : parent.m_myPrefab;
            string partnerName = partnerPrefab != null ? partnerPrefab.name : Utils.GetPrefabName(self.gameObject);
            Vector3 position = parent.transform.position;
            int best = 0;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == self || other.IsDead() || Utils.GetPrefabName(other.gameObject) != partnerName
                    || Vector3.Distance(other.transform.position, position) > parent.m_partnerCheckRange)
                {
                    continue;
                }
                best = Math.Max(best, other.GetLevel());
            }
            nview.GetZDO().Set(MateLevelHash, best > 0 ? best : self.GetLevel());
        }

        /// <summary>
        /// Only two-star spawns (level 3) of non-boss, non-player characters can upgrade. At
        /// WildChance percent they become three stars, and each further star follows at 10 %, up to
        /// five. With 1 %: three stars 1 %, four stars 0.1 %, five stars 0.01 %.
        /// </summary>
        internal static int WildLevel(Character character, int level)
        {
            if (level != 3 || character.IsBoss() || character.IsPlayer() || Random.value * 100f >= WildChance.Value)
            {
                return level;
            }
            int result = 4;
            while (result < 6 && Random.value < WildStep)
            {
                result++;
            }
            return result;
        }

        internal static void RegisterRpcs()
        {
            // Does nothing when no routed RPC instance exists yet.
            ZRoutedRpc.instance?.Register<string, string>(TellRpc, RPC_Tell);
        }

        /// <summary>
        /// A session of 0 means no known breeder, so the message goes to the closest player within
        /// 30 m, or to nobody. The local player is messaged directly; any other session gets a
        /// routed RPC.
        /// </summary>
        private static void Tell(long session, Vector3 position, string key, string name)
        {
            Player local = Player.m_localPlayer;
            if (session == 0L)
            {
                Player closest = Player.GetClosestPlayer(position, 30f);
                if (closest == null)
                {
                    return;
                }
                session = Links.Session(closest);
            }
            if (local != null && Links.Session(local) == session)
            {
                local.Message(MessageHud.MessageType.Center, GcLoc.Get(key, new object[] { name }));
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(session, TellRpc, new object[] { key, name });
        }

        /// <summary>
        /// Ignores any key without the "gcs_" prefix, so this RPC can only show this class's
        /// messages.
        /// </summary>
        private static void RPC_Tell(long sender, string key, string name)
        {
            if (key.StartsWith("gcs_", StringComparison.Ordinal))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, GcLoc.Get(key, new object[] { name }));
            }
        }

        /// <summary>
        /// Lets passive (AnimalAI) optional species eat dropped food themselves. It runs only for
        /// enabled kinds with foods, an unalerted AI, and a Tameable that is hungry. A new target
        /// is searched at most every 2 s. The animal walks to within 1.2 m and eats one item from
        /// the stack, which feeds the Tameable and plays the Lox eating effects. The target is
        /// cleared afterwards whether or not anything was removed.
        /// </summary>
        internal static void GrazeUpdate(AnimalAI ai, float dt)
        {
            Character character = ai.m_character;
            if (character == null)
            {
                return;
            }
            Kind kind = Of(character);
            if (!kind.Optional || !Enabled(kind) || kind.FoodNames.Count == 0 || ai.IsAlerted())
            {
                return;
            }
            Tameable tame = character.GetComponent<Tameable>();
            if (tame == null || !tame.IsHungry())
            {
                return;
            }
            Graze graze;
            if (!Grazing.TryGetValue(ai, out graze))
            {
                Grazing[ai] = graze = new Graze();
            }
            float now = Time.time;
            if (graze.Target == null && now >= graze.NextSearch)
            {
                graze.NextSearch = now + 2f;
                graze.Target = FindFood(ai, kind);
            }
            ItemDrop target = graze.Target;
            if (target == null)
            {
                return;
            }
            // The item was picked up or destroyed; drop the target and search again on a later
            // call.
            if (target.m_nview == null || !target.m_nview.IsValid())
            {
                graze.Target = null;
                return;
            }
            if (ai.MoveTo(dt, target.transform.position, 1.2f, false))
            {
                ai.LookAt(target.transform.position);
                if (target.RemoveOne())
                {
                    tame.OnConsumedItem(target);
                    eatEffects?.Create(character.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                }
                graze.Target = null;
            }
        }

        /// <summary>
        /// Picks the nearest valid food item within 10 m on the item layer, ignoring triggers.
        /// Returns null if there is none or the AI has no path to it.
        /// </summary>
        private static ItemDrop FindFood(AnimalAI ai, Kind kind)
        {
            if (itemMask == 0)
            {
                itemMask = LayerMask.GetMask("item");
            }
            ItemDrop best = null;
            float bestDistance = float.MaxValue;
            foreach (Collider collider in Physics.OverlapSphere(ai.transform.position, CalmRange, itemMask, QueryTriggerInteraction.Ignore))
            {
                ItemDrop item = collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (item == null || item.m_nview == null || !item.m_nview.IsValid() || !kind.FoodNames.Contains(item.m_itemData.m_shared.m_name))
                {
                    continue;
                }
                float distance = Vector3.Distance(item.transform.position, ai.transform.position);
                if (distance < bestDistance)
                {
                    best = item;
                    bestDistance = distance;
                }
            }
            if (best == null || !ai.HavePath(best.transform.position))
            {
                return null;
            }
            return best;
        }

        /// <summary>
        /// Records the original flee and fire flags once per AI, and only for optional species that
        /// flee or fear fire; other monsters get no entry, so CalmUpdate has nothing to act on for
        /// them.
        /// </summary>
        internal static void RegisterCalm(MonsterAI ai)
        {
            ZDO zdo = ai.m_nview != null && ai.m_nview.IsValid() ? ai.m_nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            if (ai.m_fleeIfNotAlerted || ai.m_afraidOfFire)
            {
                Calm existing;
                if (Of(zdo.GetPrefab()).Optional && !Calming.TryGetValue(ai, out existing))
                {
                    Calming.Add(ai, new Calm { Flee = ai.m_fleeIfNotAlerted, Fire = ai.m_afraidOfFire });
                }
            }
        }

        /// <summary>
        /// Runs every 2 s per AI. An animal is calm if it is tame, already has a consume target, or
        /// is an enabled, hungry (or Tameable-less) kind with its food nearby. While calm it stops
        /// fleeing and fearing fire; otherwise the stored original flags return. When it turns
        /// calm, the consume search timer is set to its interval.
        /// </summary>
        internal static void CalmUpdate(MonsterAI ai, Calm calm)
        {
            float now = Time.time;
            if (now < calm.Next)
            {
                return;
            }
            calm.Next = now + 2f;
            Character character = ai.m_character;
            bool calmed = false;
            if (character != null)
            {
                Kind kind = Of(character);
                Tameable tame = ai.m_tamable;
                bool hungry = tame == null || tame.IsHungry();
                calmed = character.IsTamed() || ai.m_consumeTarget != null
                    || (Enabled(kind) && kind.FoodNames.Count > 0 && hungry
                        && FoodNear(ai, kind, Mathf.Max(ai.m_consumeSearchRange, CalmRange)));
            }
            // wasCalm comes from the flee flag alone, so for an AI whose original Flee is false it
            // is always false, and the timer is set on every calm check.
            bool wasCalm = calm.Flee && !ai.m_fleeIfNotAlerted;
            ai.m_fleeIfNotAlerted = calm.Flee && !calmed;
            ai.m_afraidOfFire = calm.Fire && !calmed;
            if (calmed && !wasCalm)
            {
                ai.m_consumeSearchTimer = ai.m_consumeSearchInterval;
            }
        }

        /// <summary>
        /// Like FindFood, but stops at the first matching item and checks neither network validity
        /// nor path.
        /// </summary>
        private static bool FoodNear(BaseAI ai, Kind kind, float range)
        {
            if (itemMask == 0)
            {
                itemMask = LayerMask.GetMask("item");
            }
            foreach (Collider collider in Physics.OverlapSphere(ai.transform.position, range, itemMask, QueryTriggerInteraction.Ignore))
            {
                ItemDrop item = collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (item != null && kind.FoodNames.Contains(item.m_itemData.m_shared.m_name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Owner-only taming for a fed, unalerted animal. Each call takes 3 s off the remaining
        /// taming time and plays the soothe effect. Once nothing remains, it tames the animal,
        /// plays the tamed effect, counts the stat, messages the nearest player within 30 m and
        /// grants taming experience to the caretaker Care finds within 30 m.
        /// </summary>
        internal static void AnimalTamingUpdate(Tameable tame, Character character)
        {
            ZNetView nview = tame.m_nview;
            BaseAI ai = character.GetBaseAI();
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || tame.IsHungry() || ai == null || ai.IsAlerted())
            {
                return;
            }
            tame.DecreaseRemainingTime(3f);
            if (tame.GetRemainingTime() > 0f)
            {
                tame.m_sootheEffect.Create(character.transform.position, character.transform.rotation, null, 1f, -1, default(ZDOID));
                return;
            }
            character.SetTamed(true);
            tame.m_tamedEffect.Create(character.transform.position, character.transform.rotation, null, 1f, -1, default(ZDOID));
            Game.instance.IncrementPlayerStat(PlayerStatType.CreatureTamed, 1f);
            Player.GetClosestPlayer(character.transform.position, 30f)?.Message(MessageHud.MessageType.Center, character.m_name + " $hud_tamedone");
            Care.Grant(Care.CaretakerOf(character, nview.GetZDO(), 30f), Care.TameXp.Value);
        }

        /// <summary>
        /// Owner-only. Stores the taming multiplier of the last food eaten: honey 2, lox meat 1.5,
        /// carrots 0.5 (only for hares), anything else 1. It writes only when the value changes.
        /// </summary>
        internal static void OnAte(Tameable tame, ItemDrop item)
        {
            Character character = tame.m_character;
            ZNetView nview = tame.m_nview;
            if (item == null || character == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            string itemName = item.m_itemData.m_shared.m_name;
            ZDO zdo = nview.GetZDO();
            float taming = itemName == honeyName ? HoneyTaming
                : itemName == loxMeatName ? LoxMeatTaming
                : itemName == carrotName && Of(zdo.GetPrefab()) == Hare ? CarrotTaming
                : 1f;
            if (!Mathf.Approximately(zdo.GetFloat(Care.TameFoodHash, 1f), taming))
            {
                zdo.Set(Care.TameFoodHash, taming);
            }
            if (!Enabled(Bear) || ZNet.instance == null || zdo.GetPrefab() != BearHash || itemName != rottenMeatName)
            {
                return;
            }
            // A pending transformation is not pushed back by more rotten meat; the first meal sets
            // the due time.
            if (zdo.GetLong(TransformHash, 0L) == 0L)
            {
                zdo.Set(TransformHash, ZNet.instance.GetTime().AddSeconds(TransformSeconds).Ticks);
            }
        }

        /// <summary>
        /// Returns the stored multiplier clamped to 0.5..2, or 1 without a ZDO or stored value.
        /// </summary>
        internal static float FoodTaming(Tameable tame)
        {
            ZNetView nview = tame.m_nview;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null)
            {
                return 1f;
            }
            return Mathf.Clamp(zdo.GetFloat(Care.TameFoodHash, 1f), 0.5f, 2f);
        }

        /// <summary>
        /// Throttled to once per 5 s. It first drops grazing entries whose AI was destroyed, then,
        /// if bears are enabled, transforms each owned, living bear whose due time has passed.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.time;
            if (now < nextTick || ZNet.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            nextTick = now + 5f;

            if (Grazing.Count > 0)
            {
                List<AnimalAI> stale = new List<AnimalAI>();
                foreach (KeyValuePair<AnimalAI, Graze> entry in Grazing)
                {
                    if (entry.Key == null)
                    {
                        stale.Add(entry.Key);
                    }
                }
                foreach (AnimalAI ai in stale)
                {
                    Grazing.Remove(ai);
                }
            }

            if (!Enabled(Bear))
            {
                return;
            }
            long ticks = ZNet.instance.GetTime().Ticks;
            // Iterates a copy because Transform spawns and destroys characters during the loop.
            foreach (Character character in new List<Character>(Character.GetAllCharacters()))
            {
                ZNetView nview = character != null ? character.m_nview : null;
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || character.IsDead())
                {
                    continue;
                }
                ZDO zdo = nview.GetZDO();
                if (zdo.GetPrefab() != BearHash)
                {
                    continue;
                }
                long due = zdo.GetLong(TransformHash, 0L);
                if (due != 0L && ticks >= due)
                {
                    Transform(character);
                }
            }
        }

        /// <summary>
        /// Clears the due time first, so a bear is handled only once even if the Unbjorn prefab is
        /// missing. At TransformDeath percent the bear dies instead. Otherwise an Unbjorn is
        /// spawned in its place with its level, tame state, care level, experience, young state,
        /// feeder and leash link, and any saddle is dropped. Nearby players are told either way.
        /// </summary>
        private static void Transform(Character bear)
        {
            GameObject unbjornPrefab = ZNetScene.instance.GetPrefab("Unbjorn");
            ZDO bearZdo = bear.m_nview.GetZDO();
            bearZdo.Set(TransformHash, 0L);
            if (unbjornPrefab == null)
            {
                return;
            }
            Vector3 position = bear.transform.position;

            if (Random.value * 100f < TransformDeath.Value)
            {
                string deadName = bear.GetHoverName();
                foreach (long session in SessionsNear(position, 40f))
                {
                    Tell(session, position, "gcs_unbjorn_died", deadName);
                }
                HitData hit = new HitData { m_point = position };
                // Ten times max health plus 1000 is enough to kill the bear through normal damage,
                // so it dies as if in combat and drops its loot.
                hit.m_damage.m_damage = bear.GetMaxHealth() * 10f + 1000f;
                bear.Damage(hit);
                ServerMod.Log.LogInfo("Tierarten: " + deadName + " hat das verdorbene Fleisch nicht überlebt.");
                return;
            }

            Character unbjorn = Object.Instantiate(unbjornPrefab, position, bear.transform.rotation).GetComponent<Character>();
            if (unbjorn == null || unbjorn.m_nview == null || !unbjorn.m_nview.IsValid())
            {
                return;
            }
            bool tamed = bear.IsTamed();
            unbjorn.SetLevel(bear.GetLevel());
            if (tamed)
            {
                unbjorn.SetTamed(true);
            }
            ZDO unbjornZdo = unbjorn.m_nview.GetZDO();
            unbjornZdo.Set(Care.LevelHash, bearZdo.GetFloat(Care.LevelHash, 0f));
            unbjornZdo.Set(AnimalExperience.XpHash, bearZdo.GetFloat(AnimalExperience.XpHash, 0f));
            Young.CopyState(bear, unbjorn);
            Care.CopyFeederId(bearZdo, unbjornZdo);
            Young.Relink(bear, unbjorn, "gcls_transformed");

            if (bearZdo.GetBool(ZDOVars.s_haveSaddleHash, false))
            {
                GameObject saddle = ZNetScene.instance.GetPrefab("GC_SaddleBjorn");
                if (saddle != null)
                {
                    string data = bearZdo.GetString(Saddles.DataHash, "");
                    // Saddles.Dropping is set only around the instantiate, so the spawned saddle
                    // sees the bear's saddle data. The finally block resets it even if
                    // instantiation throws.
                    Saddles.Dropping = data.Length > 0 ? data : null;
                    try
                    {
                        Object.Instantiate(saddle, position + Vector3.up * 1.5f, Quaternion.identity);
                    }
                    finally
                    {
                        Saddles.Dropping = null;
                    }
                }
            }

            // Visual effects are spawned only on instances that are not headless.
            if (!Gc.IsHeadless)
            {
                foreach (string effectName in new[] { "fx_unbjorn_hit", "vfx_spawn_large" })
                {
                    GameObject effect = ZNetScene.instance.GetPrefab(effectName);
                    if (effect != null)
                    {
                        Object.Instantiate(effect, position, Quaternion.identity);
                    }
                }
            }

            string name = bear.GetHoverName();
            foreach (long session in SessionsNear(position, 40f))
            {
                Tell(session, position, "gcs_unbjorn", name);
            }
            ZNetScene.instance.Destroy(bear.gameObject);
            ServerMod.Log.LogInfo(string.Format("Tierarten: {0} hat sich in einen Unbjørn verwandelt (zahm: {1}).", name, tamed));
        }

        /// <summary>
        /// A headless server has no Player objects, so it uses each peer's reference position and
        /// character user id; otherwise it uses the loaded players and Links sessions. Both use a
        /// strict distance below range.
        /// </summary>
        private static List<long> SessionsNear(Vector3 position, float range)
        {
            List<long> sessions = new List<long>();
            if (Gc.IsHeadless && ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer != null && !peer.m_characterID.IsNone() && Vector3.Distance(peer.m_refPos, position) < range)
                    {
                        sessions.Add(peer.m_characterID.UserID);
                    }
                }
                return sessions;
            }
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && Vector3.Distance(player.transform.position, position) < range)
                {
                    sessions.Add(Links.Session(player));
                }
            }
            return sessions;
        }

        /// <summary>
        /// Sets bypassPeace only for this call, so if EnemyRules runs inside it the same-kind peace
        /// is skipped. The finally block resets the flag even on exceptions.
        /// </summary>
        internal static bool EnemyForOrder(Character animal, Character target)
        {
            bypassPeace = true;
            try
            {
                return BaseAI.IsEnemy(animal, target);
            }
            finally
            {
                bypassPeace = false;
            }
        }

        /// <summary>
        /// Adjusts an enemy decision already in result. A tame Unbjorn is made an enemy of anything
        /// wild and is never calmed. Otherwise it only clears hostility between one tame and one
        /// wild non-player of the same kind. That hostility stays when the tame animal's leash
        /// attack target, its stored order, or recent aggression by the wild one within 20 m says
        /// otherwise.
        /// </summary>
        internal static void EnemyRules(Character a, Character b, ref bool result)
        {
            if (a == null || b == null || a == b)
            {
                return;
            }
            if (a.m_name == UnbjornName && a.IsTamed())
            {
                if (IsWild(b))
                {
                    result = true;
                }
                return;
            }
            if (b.m_name == UnbjornName && b.IsTamed())
            {
                if (IsWild(a))
                {
                    result = true;
                }
                return;
            }
            if (!result || bypassPeace || a.IsTamed() == b.IsTamed() || a.IsPlayer() || b.IsPlayer())
            {
                return;
            }
            Character tamed = a.IsTamed() ? a : b;
            Character wild = a.IsTamed() ? b : a;
            if (!SameKind(tamed, wild))
            {
                return;
            }
            Link link = Links.ForAnimal(tamed);
            if (link != null)
            {
                // Writes the leashed animal's current attack target to its ZDO, so Ordered gives
                // the same answer on peers without the leash link.
                ShareOrder(tamed, link.AttackTarget);
            }
            if (link != null && link.AttackTarget == wild || Ordered(tamed, wild) || Hostile(wild, tamed))
            {
                return;
            }
            result = false;
        }

        /// <summary>
        /// Owner-only; writes only on change, and a null target stores ZDOID.None, which clears the
        /// order.
        /// </summary>
        private static void ShareOrder(Character tamed, Character target)
        {
            ZNetView nview = tamed.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            ZDOID targetId = target != null ? target.GetZDOID() : ZDOID.None;
            ZDO zdo = nview.GetZDO();
            if (zdo.GetZDOID(OrderHash) != targetId)
            {
                zdo.Set(OrderHash, targetId);
            }
        }

        /// <summary>
        /// False when the view is invalid or the wild one has no ZDOID, which also avoids matching
        /// a cleared order.
        /// </summary>
        private static bool Ordered(Character tamed, Character wild)
        {
            ZNetView nview = tamed.m_nview;
            if (nview != null && nview.IsValid() && !wild.GetZDOID().IsNone())
            {
                return nview.GetZDO().GetZDOID(OrderHash) == wild.GetZDOID();
            }
            return false;
        }

        /// <summary>
        /// Two unknown kinds count as the same kind only when their display name tokens match, so
        /// animals from other mods are kept apart by name.
        /// </summary>
        private static bool SameKind(Character x, Character y)
        {
            Kind kindX = Of(x);
            Kind kindY = Of(y);
            if (kindX == Other && kindY == Other)
            {
                return x.m_name == y.m_name;
            }
            return kindX == kindY;
        }

        /// <summary>
        /// True while the hostile mark is in the future and the wild one is within 20 m of the tame
        /// animal.
        /// </summary>
        private static bool Hostile(Character wild, Character tamed)
        {
            ZNetView nview = wild.m_nview;
            if (nview == null || !nview.IsValid() || ZNet.instance == null)
            {
                return false;
            }
            return nview.GetZDO().GetLong(HostileHash, 0L) > ZNet.instance.GetTime().Ticks
                && Vector3.Distance(wild.transform.position, tamed.transform.position) <= DefendRange;
        }

        /// <summary>
        /// Marks a wild, non-player attacker owned here as hostile for 30 s after it hits a player
        /// or a tame animal. The mark is rewritten only when it extends by more than 10,000,000
        /// ticks (one second), which keeps repeated hits from writing the ZDO every frame.
        /// </summary>
        internal static void MarkHostile(Character victim, HitData hit)
        {
            if (victim == null || hit == null || ZNet.instance == null || !victim.IsPlayer() && !victim.IsTamed())
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            ZNetView nview = attacker != null ? attacker.m_nview : null;
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed() || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            long until = ZNet.instance.GetTime().AddSeconds(HostileSeconds).Ticks;
            if (until - zdo.GetLong(HostileHash, 0L) > 10000000L)
            {
                zdo.Set(HostileHash, until);
            }
        }

        /// <summary>
        /// Clears LootStacks.Boosted first, so it is true only after a boost below. Animals with a
        /// care level above 0 have a 50 % chance to multiply every loot entry by a random factor
        /// from min(2, maxFactor) to maxFactor. Level 100 gives 2..3, while level 25 gives exactly
        /// 1.5.
        /// </summary>
        internal static void LevelLoot(CharacterDrop drop, List<KeyValuePair<GameObject, int>> loot)
        {
            LootStacks.Boosted = false;
            Character character = drop.m_character;
            ZNetView nview = character != null ? character.m_nview : null;
            if (loot == null || loot.Count == 0 || nview == null || !nview.IsValid())
            {
                return;
            }
            float level = nview.GetZDO().GetFloat(Care.LevelHash, 0f);
            if (level <= 0f || Random.value >= 0.5f)
            {
                return;
            }
            float maxFactor = 1f + level / LootStep;
            float factor = Random.Range(Mathf.Min(2f, maxFactor), maxFactor);
            for (int i = 0; i < loot.Count; i++)
            {
                float scaled = loot[i].Value * factor;
                int amount = Mathf.FloorToInt(scaled);
                // The fractional part is rolled: 3 items × 2.4 = 7.2 gives 7, or 8 with a 20 %
                // chance.
                if (Random.value < scaled - amount)
                {
                    amount++;
                }
                int original = loot[i].Value;
                // Loot never shrinks and never exceeds 100 per entry, unless the entry was already
                // above 100.
                loot[i] = new KeyValuePair<GameObject, int>(loot[i].Key, Mathf.Clamp(amount, original, Mathf.Max(original, MaxLootPerEntry)));
            }
            LootStacks.Boosted = true;
        }

        /// <summary>
        /// Per-species settings and food data. MaxLevel and Tameable are bound in Init. FoodNames,
        /// AllFood and VanillaFood are filled in SetupPrefabs.
        /// </summary>
        internal sealed class Kind
        {
            public bool Optional;
            public bool OwnFoodOnly;
            public ConfigEntry<int> MaxLevel;
            public ConfigEntry<bool> Tameable;
            public Offspring Child;
            public string Key = "";
            public string[] Prefabs = Array.Empty<string>();
            public int DefaultMax = 150;
            public string[] Foods = Array.Empty<string>();
            public readonly HashSet<string> FoodNames = new HashSet<string>();
            public List<ItemDrop> VanillaFood = new List<ItemDrop>();
            public List<ItemDrop> AllFood = new List<ItemDrop>();
        }

        /// <summary>
        /// Breeding and growth values for a cloned young; the defaults apply unless a Kind
        /// overrides them.
        /// </summary>
        internal sealed class Offspring
        {
            public string Prefab = "";
            public string Name = "";
            public float Scale = 0.5f;
            public float GrowTime = 3000f;
            public int MaxCreatures = 4;
            public int LovePoints = 4;
            public float SpawnOffset = 1.5f;
            public string EffectsFrom = "Boar";
        }

        /// <summary>
        /// Current food target and the Time.time of the next allowed search for one grazing animal.
        /// </summary>
        private sealed class Graze
        {
            public ItemDrop Target;
            public float NextSearch;
        }

        /// <summary>
        /// The monster's original flee and fire-fear flags, and the Time.time of its next calm
        /// check.
        /// </summary>
        internal sealed class Calm
        {
            internal bool Flee;
            internal bool Fire;
            internal float Next;
        }
    }
}
