/*
 * Connects leashes, whistles and saddles to EpicLoot through reflection and Harmony patches, and
 * turns stored enchantment JSON back into bond stats. Init runs first. It makes our non-stacking
 * items enchantable, limits them to effects whose type starts with GC_Leash or GC_Saddle, and
 * hooks shard sockets and rarity stars. Register then adds requirement callbacks, effects and
 * unique items through EpicLoot.API. RegisterLoot has to run later, once prefabs exist, and sends
 * a single JSON loot document. During play, Read and ReadJson parse an item's EpicLoot data into
 * BondStats, with Available and the Active flags recording which parts got connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    // Magische Leinen, Pfeifen und Sättel über EpicLoot: eigene Effekte, Unikate
    // mit Boss-Bindung, Beutetabellen, Splitter-Sockel und Seltenheits-Sterne.
    // Ohne EpicLoot bleibt alles beim alten.
    internal static class LeashMagic
    {
        /// <summary>
        /// Used both to find the plugin in the BepInEx chainloader and as the prefix of the custom
        /// data key below.
        /// </summary>
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";

        /// <summary>
        /// Key of EpicLoot's magic item data in an item's m_customData. Read and JsonOf look it up
        /// there and treat a missing or empty value as no enchantment.
        /// </summary>
        private const string MagicKey = EpicLootGuid + "#EpicLoot.MagicItemComponent";
        /// <summary>
        /// Register hands these requirement names to EpicLoot, each with a callback, and the effect
        /// and unique JSON cite them in ExternalRequirements. RequirementsLockPostfix uses the
        /// leash name as a prefix. That prefix also covers the boss and kin names, and the shared
        /// whistle name as well, because "GC_IsLeashOrWhistle" begins with "GC_IsLeash".
        /// </summary>
        private const string Requirement = "GC_IsLeash";
        private const string WhistleRequirement = "GC_IsLeashOrWhistle";
        private const string ValkyrieRequirement = "GC_IsValkyrieWhistle";
        /// <summary>
        /// Type of the Valkyrie-only unbreakable effect. Its Rollable entry binds it to the
        /// Valkyrie requirement, and OwnStars gives it three stars.
        /// </summary>
        internal const string ValkyrieUnbreakable = "GC_LeashValkyrieUnbreakable";
        /// <summary>
        /// Also a prefix: SaddleBossRequirement builds every boss-bound saddle name from it, and
        /// RequirementsLockPostfix accepts any name starting with it for saddles.
        /// </summary>
        private const string SaddleRequirement = "GC_IsSaddle";
        // Effekte, die auf Pfeifen, aber nicht auf Sätteln erlaubt sind.
        private static readonly HashSet<string> NotOnSaddles = new HashSet<string>
        {
            "GC_LeashGlow",
            "GC_LeashAnimalAttackSpeed",
        };
        private const string WhistleUniqueRequirement = "GC_IsWhistle";
        // Würfelbare Effekte, die auch Pfeifen und Sättel tragen dürfen.
        private static readonly HashSet<string> WhistleEffects = new HashSet<string>
        {
            "damage", "attackspeed", "health", "speed", "resist", "thorns",
            "fire", "frost", "lightning", "poison", "spirit", "lifesteal",
            "evade", "deter", "staggerpower", "berserk", "steadfast", "glow",
        };

        /// <summary>
        /// The EpicLoot.API type found by Init. Call and CreateUnique search its public static
        /// methods by name.
        /// </summary>
        private static Type api;
        /// <summary>
        /// Set to true once Init has found the API and run its patching steps without throwing. It
        /// is set before Register runs, so an exception in Register is logged but leaves it true.
        /// RegisterLoot, JsonOf and CreateUnique check it.
        /// </summary>
        internal static bool Available { get; private set; }

        /// <summary>
        /// Local description of one magic effect, turned into JSON by EffectJson. Row r of Values
        /// holds the min and max for one rarity, in the order Magic, Rare, Epic, Legendary, Mythic,
        /// Ancient, which is the order EffectJson and MakeShardDefinition read them in.
        /// </summary>
        private sealed class Effect
        {
            public string Type = "";
            public string Key = "";
            public float[,] Values = new float[6, 2];
            /// <summary>
            /// Step of the rolled value. When it is 0, EffectJson marks the effect as not
            /// runifiable, and MakeShardDefinition takes the max instead of rounding the midpoint.
            /// </summary>
            public float Increment = 1f;
            /// <summary>
            /// Written as SelectionWeight. It stays 1 unless Rare or an inline initializer lowers
            /// it.
            /// </summary>
            public float Weight = 1f;
            /// <summary>
            /// Null leaves AllowedRarities out of the JSON, so every rarity may roll the effect.
            /// </summary>
            public string[] Rarities;
            /// <summary>
            /// Fixed effects. They are written with NoRoll, are never augmentable or runifiable,
            /// and never get the shared whistle requirement unless RequirementName sets it.
            /// </summary>
            public bool NoRoll;
            /// <summary>
            /// When set, this replaces the requirement EffectJson would otherwise choose from
            /// NoRoll and the key.
            /// </summary>
            public string RequirementName;
        }

        /// <summary>
        /// Builds a rollable effect from twelve numbers, a min and a max for each of the six
        /// rarities in turn. Fewer than twelve throws IndexOutOfRangeException. Example: "range"
        /// gets 1 to 2 at Magic and 8 to 20 at Ancient.
        /// </summary>
        private static Effect Roll(string type, string key, float increment, params float[] minMax)
        {
            // Weight stays at its default of 1, and Rarities stays null, so all rarities are open.
            var e = new Effect { Type = type, Key = key, Increment = increment };
            for (int r = 0; r < 6; r++)
            {
                e.Values[r, 0] = minMax[r * 2];
                e.Values[r, 1] = minMax[r * 2 + 1];
            }
            return e;
        }

        /// <summary>
        /// A roll with a lowered selection weight and an optional rarity whitelist. Fire bite, for
        /// instance, gets weight 0.5 against the 1 of plain rolls, and lifesteal is limited to
        /// FromRare.
        /// </summary>
        private static Effect Rare(string type, string key, float increment, float weight, string[] rarities, params float[] minMax)
        {
            Effect e = Roll(type, key, increment, minMax);
            e.Weight = weight;
            e.Rarities = rarities;
            return e;
        }

        /// <summary>
        /// Fixed effect: the same value for every rarity, no increment, no roll. The unique tables
        /// list these types as guaranteed effects.
        /// </summary>
        private static Effect Special(string type, string key, float value)
        {
            var e = new Effect { Type = type, Key = key, Increment = 0f, NoRoll = true };
            for (int r = 0; r < 6; r++)
            {
                e.Values[r, 0] = value;
                e.Values[r, 1] = value;
            }
            return e;
        }

        /// <summary>
        /// Binds the roll to GC_IsSaddle, so only items that saddleHere accepts can carry it.
        /// </summary>
        private static Effect Saddle(string type, string key, float increment, params float[] minMax)
        {
            Effect e = Roll(type, key, increment, minMax);
            e.RequirementName = SaddleRequirement;
            return e;
        }

        /// <summary>
        /// A fixed effect under the shared whistle requirement. whistleHere grants that requirement
        /// to every item Ours accepts, leashes included.
        /// </summary>
        private static Effect WhistleSpecial(string type, string key, float value)
        {
            Effect e = Special(type, key, value);
            e.RequirementName = WhistleRequirement;
            return e;
        }

        /// <summary>
        /// Table with min equal to max for every rarity. Glow uses it, for example, so it is 8 at
        /// every rarity.
        /// </summary>
        private static float[,] Fixed(float value)
        {
            var values = new float[6, 2];
            for (int r = 0; r < 6; r++)
            {
                values[r, 0] = value;
                values[r, 1] = value;
            }
            return values;
        }

        /// <summary>
        /// Table of ones, used for on/off effects such as unbreakable and steadfast. Apply reacts
        /// to their type rather than to the value.
        /// </summary>
        private static float[,] Ones()
        {
            var values = new float[6, 2];
            for (int r = 0; r < 6; r++)
            {
                values[r, 0] = 1f;
                values[r, 1] = 1f;
            }
            return values;
        }

        /// <summary>
        /// Example: "defeated_eikthyr" gives "GC_IsLeash_defeated_eikthyr". Register attaches a
        /// rank and boss check to it.
        /// </summary>
        private static string BossRequirement(string boss)
        {
            return "GC_IsLeash_" + boss;
        }

        /// <summary>
        /// Example: "defeated_fader" gives "GC_IsWhistle_defeated_fader". Its callback checks the
        /// whistle level and the boss.
        /// </summary>
        private static string WhistleBossRequirement(string boss)
        {
            return "GC_IsWhistle_" + boss;
        }

        /// <summary>
        /// True when the world holds the global key, or when the key matches, ignoring case, the
        /// one EpicLoot is rolling for at that moment. Without a ZoneSystem instance, only the
        /// second check can succeed.
        /// </summary>
        internal static bool BossDefeated(string key)
        {
            return (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key))
                   || string.Equals(key, RollingDefeatKey(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cached reflection result. The resolved flag is set even when nothing is found, so the
        /// lookup runs only once.
        /// </summary>
        private static FieldInfo rollingDefeatKey;
        private static bool rollingDefeatKeyResolved;

        // Der Boss-Schlüssel, für den EpicLoot gerade würfelt; einmal per Reflexion gesucht.
        private static string RollingDefeatKey()
        {
            // The flag is raised before the lookup, so a failed search is not repeated on later
            // calls.
            if (!rollingDefeatKeyResolved)
            {
                rollingDefeatKeyResolved = true;
                // The helper type is only searched for when EpicLoot is loaded.
                Type helper = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(EpicLootGuid)
                    ? AccessTools.TypeByName("EpicLoot.GatedItemType.GatedItemTypeHelper")
                    : null;
                rollingDefeatKey = helper != null ? AccessTools.Field(helper, "RollingDefeatKey") : null;
            }
            // The static field is read on every call because its value changes while EpicLoot
            // rolls. A missing field or a non-string value gives null.
            return rollingDefeatKey?.GetValue(null) as string;
        }

        /// <summary>
        /// Picks the six-slot Rarity list for a loot table. NoLegendaryLoot tables get zeros in the
        /// last three slots. MythicLoot tables are the only ones with a non-zero fifth slot. All
        /// others get one point in the fourth slot.
        /// </summary>
        internal static string LootRarity(string table)
        {
            return NoLegendaryLoot.Contains(table) ? "[70,22,8,0,0,0]" : MythicLoot.Contains(table) ? "[70,22,6,1,1,0]" : "[70,22,7,1,0,0]";
        }

        // Alle Lokalisierungs-Schlüssel der Effekte und Unikate.
        internal static IEnumerable<string> LocalizationKeys()
        {
            // Yields the name and description key for each effect and unique, matching the $gc_me_
            // and $gc_leg_ tokens that EffectJson and UniqueJson write. For example, key "range"
            // gives gc_me_range and gc_me_range_desc.
            foreach (Effect e in Rollable)
            {
                yield return "gc_me_" + e.Key;
                yield return "gc_me_" + e.Key + "_desc";
            }
            foreach (Effect e in Specials)
            {
                yield return "gc_me_" + e.Key;
                yield return "gc_me_" + e.Key + "_desc";
            }
            foreach ((string, string, string, (string, float, float)[]) u in Uniques)
            {
                // Item3 of each unique tuple is its localisation key, not its ID.
                string key = u.Item3;
                yield return "gc_leg_" + key;
                yield return "gc_leg_" + key + "_desc";
            }
            foreach ((string, string, string, string, (string, float, float)[]) u in WhistleUniques)
            {
                string key = u.Item3;
                yield return "gc_leg_" + key;
                yield return "gc_leg_" + key + "_desc";
            }
            foreach (string key in UniqueLocalizationKeys())
            {
                yield return key;
            }
        }

        /// <summary>
        /// Bit set of the hooks that have been patched so far. TryPatch adds a flag on success, and
        /// PatchFlare adds Flare itself.
        /// </summary>
        internal static Hooks Active { get; private set; }

        /// <summary>
        /// Flags may be combined. Flare is only set once both rarity-star patches are in place.
        /// </summary>
        [Flags]
        internal enum Hooks
        {
            None = 0,
            Magic = 1,
            EffectLock = 2,
            RequirementLock = 4,
            Shards = 8,
            Sockets = 16,
            Flare = 32,
        }

        /// <summary>
        /// True only when every bit of hook is active. Has(Hooks.Magic | Hooks.Shards) needs both,
        /// and Has(Hooks.None) is always true.
        /// </summary>
        internal static bool Has(Hooks hook)
        {
            return (Active & hook) == hook;
        }

        internal static void Init(Harmony harmony)
        {
            PluginInfo info;
            // Without EpicLoot, Init returns before any patch, so Available stays false and Active
            // stays None.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out info)) return;
            // The version is used only in log messages; "?" stands in when the metadata is
            // missing.
            string version = info?.Metadata?.Version?.ToString() ?? "?";
            try
            {
                // Both the API type and CanBeMagicItem(ItemData) are needed. If either is missing,
                // nothing is patched or registered.
                api = AccessTools.TypeByName("EpicLoot.API");
                Type epicLootType = AccessTools.TypeByName("EpicLoot.EpicLoot");
                MethodInfo canBeMagic = epicLootType != null
                    ? AccessTools.Method(epicLootType, "CanBeMagicItem", new[] { typeof(ItemDrop.ItemData) }) : null;
                if (api == null || canBeMagic == null)
                {
                    Plugin.Log.LogWarning("Tierleinen: EpicLoot " + version + " gefunden, aber die Schnittstelle fehlt. Leinen bleiben ohne Verzauberung.");
                    return;
                }
                // PatchFlare runs before LockWeaponEffects, so the definitionType property it
                // resolves is already there for the locks to reuse.
                TryPatch(harmony, canBeMagic, Hooks.Magic, postfix: nameof(CanBeMagicPostfix));
                PatchShards(harmony);
                PatchFlare(harmony);
                LockWeaponEffects(harmony);
                // Available is raised before Register, because Register's calls go through Call,
                // which uses api.
                Available = true;
                Register();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Tierleinen: EpicLoot-Anbindung nicht vollständig: " + e.GetBaseException().Message);
            }
            // absent is the full hook set minus the active bits. The log line names what is active
            // and what is missing.
            Hooks absent = (Hooks.Magic | Hooks.EffectLock | Hooks.RequirementLock | Hooks.Shards | Hooks.Sockets | Hooks.Flare) & ~Active;
            Plugin.Log.LogInfo("Tierleinen: EpicLoot " + version + ", Haken aktiv: " + Active
                + (absent == Hooks.None ? "" : "; fehlen: " + absent) + ".");
        }

        // Ein fehlgeschlagener Haken lässt die übrigen unberührt.
        private static bool TryPatch(Harmony harmony, MethodBase original, Hooks hook,
            string prefix = null, string postfix = null)
        {
            // A method that reflection could not find returns false without touching Active. The
            // caller's flag simply stays unset.
            if (original == null) return false;
            try
            {
                // Prefix and postfix are looked up by method name on LeashMagic. A null name
                // leaves that side unpatched.
                harmony.Patch(original,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(LeashMagic), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(LeashMagic), postfix));
                // With Hooks.None this adds nothing, which lets PatchFlare decide on its own flag.
                Active |= hook;
                return true;
            }
            catch (Exception e)
            {
                // The failure is logged with the hook and the target method, and the other hooks
                // stay untouched.
                Plugin.Log.LogWarning("Tierleinen: EpicLoot-Haken " + hook + " ("
                    + original.DeclaringType?.Name + "." + original.Name + ") nicht angebunden: " + e.GetBaseException().Message);
                return false;
            }
        }

        // Leinen, Pfeifen und Sättel tragen nur eigene Effekte; fremde Items keine eigenen.
        private static FieldInfo externalRequirements;

        /// <summary>
        /// Finds the two CheckRequirements methods by shape, not by exact signature. For
        /// definitions: public instance, returns bool, first parameter named itemData. For
        /// requirements: more than two parameters, first named itemData, third an out parameter. If
        /// several methods match, the last one in the list wins.
        /// </summary>
        private static void LockWeaponEffects(Harmony harmony)
        {
            MethodInfo definitionCheck = null, requirementCheck = null;
            try
            {
                Type definitions = AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinition");
                Type requirements = AccessTools.TypeByName("EpicLoot.MagicItemEffectRequirements");
                if (definitions != null)
                {
                    // Keeps the property from PatchFlare if it was already resolved there.
                    if (definitionType == null)
                    {
                        definitionType = AccessTools.Property(definitions, "Type");
                    }
                    foreach (MethodInfo m in definitions.GetMethods(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (m.Name == "CheckRequirements" && m.ReturnType == typeof(bool) && m.GetParameters().Length != 0
                            && m.GetParameters()[0].Name == "itemData")
                        {
                            definitionCheck = m;
                        }
                    }
                }
                if (requirements != null)
                {
                    // The list field that RequirementsLockPostfix reads on each requirement
                    // object.
                    externalRequirements = AccessTools.Field(requirements, "ExternalRequirements");
                    foreach (MethodInfo m in requirements.GetMethods(BindingFlags.Instance | BindingFlags.Public))
                    {
                        ParameterInfo[] ps = m.GetParameters();
                        if (m.Name == "CheckRequirements" && m.ReturnType == typeof(bool) && ps.Length > 2
                            && ps[0].Name == "itemData" && ps[2].IsOut)
                        {
                            requirementCheck = m;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Tierleinen: EpicLoot-Sperre für Waffen-Effekte nicht gefunden: " + e.GetBaseException().Message);
            }
            // Because of short-circuit evaluation, TryPatch is only called when the needed member
            // was found; otherwise the flag stays unset and no patch is tried.
            bool defOk = definitionType != null && TryPatch(harmony, definitionCheck, Hooks.EffectLock, postfix: nameof(DefinitionLockPostfix));
            bool reqOk = externalRequirements != null && TryPatch(harmony, requirementCheck, Hooks.RequirementLock, postfix: nameof(RequirementsLockPostfix));
            // A warning is logged when either lock is missing, since then foreign effects may
            // reach our items.
            if (!(defOk && reqOk))
            {
                Plugin.Log.LogWarning("Tierleinen: EpicLoot-Sperre für Waffen-Effekte nicht vollständig; Leinen könnten Waffen-Verzauberungen bekommen.");
            }
        }

        /// <summary>
        /// Type property of EpicLoot's effect definition. DefinitionLockPostfix, IsOwnEffect and
        /// GetTierPrefix read it, and PatchFlare or LockWeaponEffects set it.
        /// </summary>
        private static PropertyInfo definitionType;

        /// <summary>
        /// This postfix only ever turns a true result into false, and only for our items. A
        /// definition whose type is foreign, such as a weapon effect, is refused. A null type
        /// leaves the result unchanged.
        /// </summary>
        private static void DefinitionLockPostfix(object __instance, ItemDrop.ItemData itemData, ref bool __result)
        {
            if (!__result || itemData == null || !Ours(itemData)) return;
            string type = definitionType?.GetValue(__instance) as string;
            if (type != null && !type.StartsWith("GC_Leash", StringComparison.Ordinal) && !type.StartsWith("GC_Saddle", StringComparison.Ordinal)) __result = false;
        }

        /// <summary>
        /// This postfix only narrows true results, and foreign items are left alone. For our items
        /// the result stays true only when the requirement list contains a name accepted for that
        /// item kind. A null list, or a list with no accepted name, gives false.
        /// </summary>
        private static void RequirementsLockPostfix(object __instance, ItemDrop.ItemData itemData, ref bool __result)
        {
            if (!__result || itemData == null) return;
            // Whistles are tested first, so an item that counts as both whistle and saddle is
            // handled as a whistle.
            bool isWhistle = Whistles.IsWhistle(itemData, out WhistleTier _);
            bool isSaddle = !isWhistle && Saddles.IsSaddle(itemData);
            // The leash test comes last and is skipped when the item is already a whistle or a
            // saddle.
            if (!isWhistle && !isSaddle && !Plugin.IsLeash(itemData, out Tier _)) return;
            var req = externalRequirements?.GetValue(__instance) as List<string>;
            if (req != null)
            {
                foreach (string r in req)
                {
                    // Null entries in the list are skipped rather than compared.
                    if (r == null) continue;
                    // A whistle accepts the shared whistle requirement, the Valkyrie one and the
                    // boss-bound whistle ones; a saddle the shared whistle one and every one
                    // starting with GC_IsSaddle, which includes the boss-bound saddle ones; a
                    // leash every requirement starting with GC_IsLeash, which includes boss and
                    // kin requirements.
                    bool ourReq = isWhistle ? (r == WhistleRequirement || r == ValkyrieRequirement || r.StartsWith("GC_IsWhistle_", StringComparison.Ordinal))
                        : isSaddle ? (r == WhistleRequirement || r.StartsWith(SaddleRequirement, StringComparison.Ordinal))
                        : r.StartsWith(Requirement, StringComparison.Ordinal);
                    // The first accepted name ends the check and keeps the result true.
                    if (ourReq) return;
                }
            }
            // Reached only when no listed requirement fits this item kind.
            __result = false;
        }

        // Eigene, nicht stapelbare Items gelten für EpicLoot als verzauberbar.
        private static void CanBeMagicPostfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Leaves true results alone. It only widens false ones for items with a shared part
            // and a maximum stack size of exactly 1.
            if (__result || item?.m_shared == null || item.m_shared.m_maxStackSize != 1) return;
            // Of those items, only leashes, whistles and saddles are made enchantable.
            if (!Ours(item)) return;
            __result = true;
        }

        /// <summary>
        /// True for any leash, whistle or saddle as decided by Plugin, Whistles and Saddles. The
        /// tier outputs are discarded.
        /// </summary>
        private static bool Ours(ItemDrop.ItemData item)
        {
            Tier tier;
            WhistleTier whistle;
            return Plugin.IsLeash(item, out tier) || Whistles.IsWhistle(item, out whistle) || Saddles.IsSaddle(item);
        }

        /// <summary>
        /// Uses the first public static API method with the given name and the same number of
        /// arguments, so overloads of equal length cannot be told apart. A missing method is logged
        /// and gives null. Exceptions thrown by the invoked method reach the caller. Register's
        /// tallies count any non-null return as added.
        /// </summary>
        private static object Call(string method, params object[] args)
        {
            MethodInfo target = null;
            foreach (MethodInfo m in api.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                if (m.Name == method && m.GetParameters().Length == args.Length) { target = m; break; }
            }
            if (target == null)
            {
                Plugin.Log.LogWarning("Tierleinen: EpicLoot.API." + method + " fehlt.");
                return null;
            }
            return target.Invoke(null, args);
        }

        private static void Register()
        {
            // EpicLoot calls each requirement callback with the item, an object, the effect type
            // and three flags. These callbacks read only the item and the effect type. This one
            // admits leashes only.
            Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> bindableHere = (item, mi, eType, lootRoll, augRoll, runeRoll) =>
                item != null && Plugin.IsLeash(item, out Tier _);
            Call("RegisterMagicEffectRequirement", Requirement, bindableHere);

            // Admits any of our items, but refuses NotOnSaddles types on saddles. A null effect
            // type passes. Example: GC_LeashGlow is allowed on a whistle but refused on a saddle.
            Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> whistleHere = (item, mi, eType, lootRoll, augRoll, runeRoll) =>
                item != null && Ours(item) && (eType == null || !NotOnSaddles.Contains(eType) || !Saddles.IsSaddle(item));
            Call("RegisterMagicEffectRequirement", WhistleRequirement, whistleHere);

            // Only whistles whose tier has the Valkyrie flag qualify.
            Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> valkyrieHere = (item, mi, eType, lootRoll, augRoll, runeRoll) =>
                item != null && Whistles.IsWhistle(item, out WhistleTier wt) && wt.Valkyrie;
            Call("RegisterMagicEffectRequirement", ValkyrieRequirement, valkyrieHere);

            // Any saddle qualifies, with no boss or prefab check.
            Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> saddleHere = (item, mi, eType, lootRoll, augRoll, runeRoll) =>
                item != null && Saddles.IsSaddle(item);
            Call("RegisterMagicEffectRequirement", SaddleRequirement, saddleHere);

            // Two uniques share each boss, so the HashSet registers each boss name once. Bosses
            // missing from LeashRankAfter need rank 2. Example: defeated_dragon needs a leash of
            // rank 3 or higher, plus the dragon key.
            foreach (string boss in new HashSet<string>(BossFor.Values))
            {
                int rank = LeashRankAfter.TryGetValue(boss, out int r) ? r : 2;
                // Each iteration captures its own rank and boss, so every callback checks its own
                // threshold.
                Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> bossHere =
                    (item, mi, eType, lootRoll, augRoll, runeRoll) =>
                        item != null && Plugin.IsLeash(item, out Tier t) && t.Rank >= rank && BossDefeated(boss);
                Call("RegisterMagicEffectRequirement", BossRequirement(boss), bossHere);
            }

            // Same pattern for whistles, with a level threshold. Example: defeated_fader needs
            // whistle level 4 and the fader key.
            foreach (string boss in WhistleLevelAfter.Keys)
            {
                int level = WhistleLevelAfter[boss];
                Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> bossHere =
                    (item, mi, eType, lootRoll, augRoll, runeRoll) =>
                        item != null && Whistles.IsWhistle(item, out WhistleTier w) && w.Level >= level && BossDefeated(boss);
                Call("RegisterMagicEffectRequirement", WhistleBossRequirement(boss), bossHere);
            }

            // Every rollable and special effect goes to AddMagicEffect as one JSON string.
            int effects = 0;
            foreach (var e in Rollable) effects += Call("AddMagicEffect", EffectJson(e)) == null ? 0 : 1;
            foreach (var e in Specials) effects += Call("AddMagicEffect", EffectJson(e)) == null ? 0 : 1;

            int uniques = 0;
            foreach ((string id, string kind, string key, (string, float, float)[] list) in Uniques)
            {
                // A unique without a BossFor entry would fall back to the plain leash requirement.
                // Every entry in Uniques has one, so each of them is boss-bound.
                string req = BossFor.TryGetValue(id, out string boss) ? BossRequirement(boss) : Requirement;
                uniques += Call("AddLegendaryItem", kind, UniqueJson(id, key, req, list)) == null ? 0 : 1;
            }

            int whistles = 0;
            foreach ((string id, string kind, string key, string boss, (string, float, float)[] list) in WhistleUniques)
            {
                // Whistle uniques pass their effect count as GuaranteedEffectCount. Leash uniques
                // keep the default of -1.
                whistles += Call("AddLegendaryItem", kind, UniqueJson(id, key, WhistleBossRequirement(boss), list, list.Length)) == null ? 0 : 1;
            }

            // Adds the further uniques, specials and kin requirements to the same tallies and
            // returns the saddle count.
            RegisterUniques(ref effects, ref uniques, ref whistles, out int saddles);

            Plugin.Log.LogInfo("Tierleinen: EpicLoot erkannt, " + effects
                + " Leinen-Effekte, " + uniques + " einzigartige Leinen, " + whistles + " Pfeifen und " + saddles + " Sättel angelegt.");
        }

        /// <summary>
        /// Raised before any work, so a failed attempt is not retried on a later call.
        /// </summary>
        private static bool lootRegistered;

        // Einmal, spät genug: bis dahin sind alle Prefabs registriert.
        internal static void RegisterLoot()
        {
            // Skipped when Init did not connect EpicLoot, or when loot was already sent.
            if (!Available || lootRegistered) return;
            lootRegistered = true;
            try
            {
                string json = LootJson();
                // A length above 2 means the array is more than "[]". An empty document is not
                // sent at all.
                bool added = json.Length > 2 && Call("AddLootTables", json) != null;
                Plugin.Log.LogInfo(added
                    ? "Tierleinen: EpicLoot-Beute angelegt (Leinen 1 %, Pfeifen und Sättel 0,5 % je Kreatur)."
                    : "Tierleinen: keine EpicLoot-Beute angelegt.");
            }
            catch (Exception e)
            {
                // Only the top-level message is logged here. The flag stays raised.
                Plugin.Log.LogWarning("Tierleinen: EpicLoot-Beute nicht angelegt: " + e.Message);
            }
        }

        /// <summary>
        /// Invariant culture, at most three decimals, no group separators. Example: 0.05 gives
        /// "0.05" and 12.3456 gives "12.346", whatever the locale.
        /// </summary>
        private static string Num(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the effect JSON by hand. Type and Key are written without escaping, so they must
        /// not contain quotes or backslashes.
        /// </summary>
        private static string EffectJson(Effect e)
        {
            // Rarity names in the same order as the rows of Effect.Values.
            string[] rar = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"Type\":\"").Append(e.Type).Append("\",");
            sb.Append("\"DisplayText\":\"$gc_me_").Append(e.Key).Append("\",");
            sb.Append("\"Description\":\"$gc_me_").Append(e.Key).Append("_desc\",");
            // Requirement choice: RequirementName if set; otherwise the shared whistle name for a
            // rollable effect whose key is in WhistleEffects; otherwise the leash name. Example:
            // "damage" gets GC_IsLeashOrWhistle, "range" gets GC_IsLeash, and a NoRoll "swim" gets
            // GC_IsLeash.
            bool onWhistle = !e.NoRoll && WhistleEffects.Contains(e.Key);
            sb.Append("\"Requirements\":{\"ExternalRequirements\":[\"")
                .Append(e.RequirementName ?? (onWhistle ? WhistleRequirement : Requirement)).Append("\"]");
            // NoRoll is written only when true, and AllowedRarities only when a list is set.
            if (e.NoRoll) sb.Append(",\"NoRoll\":true");
            if (e.Rarities != null)
            {
                sb.Append(",\"AllowedRarities\":[");
                for (int i = 0; i < e.Rarities.Length; i++) sb.Append(i > 0 ? "," : "").Append('"').Append(e.Rarities[i]).Append('"');
                sb.Append(']');
            }
            sb.Append("},\"ValuesPerRarity\":{");
            // One object per rarity with its min, max and the shared increment.
            for (int r = 0; r < 6; r++)
            {
                sb.Append(r > 0 ? "," : "").Append('"').Append(rar[r]).Append("\":{\"MinValue\":")
                    .Append(Num(e.Values[r, 0])).Append(",\"MaxValue\":").Append(Num(e.Values[r, 1]))
                    .Append(",\"Increment\":").Append(Num(e.Increment)).Append('}');
            }
            // SelectionWeight closes ValuesPerRarity and starts the top-level flags.
            sb.Append("},\"SelectionWeight\":").Append(Num(e.Weight));
            bool rollable = !e.NoRoll;
            // Only rolled effects can be augmented. Runification also needs a positive increment,
            // so unbreakable, steadfast and glow are written as not runifiable.
            sb.Append(",\"CanBeAugmented\":").Append(rollable ? "true" : "false");
            sb.Append(",\"CanBeDisenchanted\":true");
            sb.Append(",\"CanBeRunified\":").Append(rollable && e.Increment > 0f ? "true" : "false");
            sb.Append(",\"Comment\":\"GC_Server Tierleinen\"}");
            return sb.ToString();
        }

        /// <summary>
        /// Legendary item JSON with one fixed requirement and the listed guaranteed effects.
        /// effectCount -1 is written as-is when the caller gives no count.
        /// </summary>
        private static string UniqueJson(string id, string key, string requirement,
            (string, float, float)[] list, int effectCount = -1)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"ID\":\"").Append(id).Append("\",");
            sb.Append("\"Name\":\"$gc_leg_").Append(key).Append("\",");
            sb.Append("\"Description\":\"$gc_leg_").Append(key).Append("_desc\",");
            sb.Append("\"Requirements\":{\"ExternalRequirements\":[\"").Append(requirement).Append("\"]},");
            sb.Append("\"GuaranteedMagicEffects\":[");
            for (int i = 0; i < list.Length; i++)
            {
                // The increment comes from the span. Min equal to max gives 0. GC_LeashRange, or a
                // span below 10, gives 1; otherwise 5. Examples: speed 60..100 gets 5, range 4..8
                // gets 1, regen 5..8 gets 1, frost 25..25 gets 0.
                float inc = list[i].Item3 > list[i].Item2 ? (list[i].Item1 == "GC_LeashRange" || list[i].Item3 - list[i].Item2 < 10f ? 1f : 5f) : 0f;
                sb.Append(i > 0 ? "," : "").Append("{\"Type\":\"").Append(list[i].Item1)
                    .Append("\",\"Values\":{\"MinValue\":").Append(Num(list[i].Item2))
                    .Append(",\"MaxValue\":").Append(Num(list[i].Item3)).Append(",\"Increment\":").Append(Num(inc)).Append("}}");
            }
            // No set membership, and every unique gets selection weight 1.
            sb.Append("],\"GuaranteedEffectCount\":").Append(effectCount)
                .Append(",\"SelectionWeight\":1,\"IsSetItem\":false}");
            return sb.ToString();
        }

        /// <summary>
        /// Appends three kinds of loot tables into one array: leash tables per creature, whistle
        /// tables, and saddle tables. tableCount decides the commas and is passed on by ref to
        /// AppendSaddleLoot.
        /// </summary>
        private static string LootJson()
        {
            // Works on a copy, so adding OwnTables entries never changes the static Loot array.
            var tables = new List<(string, string[])>(Loot);
            // Kreaturen ohne eigene EpicLoot-Tabelle bekommen eine.
            foreach ((string creature, string path) in OwnTables)
            {
                if (!HasEpicLootTable(creature)) tables.Add((creature, new[] { path }));
            }

            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            int tableCount = 0;

            foreach ((string creature, string[] names) in tables)
            {
                var known = new List<string>();
                // Prefabs that Exists does not know are dropped, and a creature with none left
                // gets no table, so no empty Loot arrays are written.
                foreach (string name in names) if (Exists(name)) known.Add(name);
                if (known.Count == 0) continue;

                // Drops pairs a drop count with a weight. 99 against 1 gives one drop in 100
                // kills, the 1 % the log message names.
                sb.Append(tableCount++ > 0 ? "," : "").Append("{\"Object\":\"").Append(creature)
                    .Append("\",\"LeveledLoot\":[{\"Level\":1,\"Drops\":[[0,99],[1,1]],\"Loot\":[");
                string rarity = LootRarity(creature);
                for (int i = 0; i < known.Count; i++)
                {
                    // Each known prefab has weight 1, so Tier2Mob splits its chance evenly between
                    // the deer and troll leashes.
                    sb.Append(i > 0 ? "," : "").Append("{\"Item\":\"").Append(known[i])
                        .Append("\",\"Weight\":1,\"Rarity\":").Append(rarity).Append('}');
                }
                // Star scaling is zeroed, so starred creatures neither drop more nor roll rarer.
                sb.Append("]}],\"StarScaling\":{\"DropChance\":0,\"BonusDrops\":0,\"RarityShift\":0}}");
            }

            // Pfeifen: je 0,5 % Aussicht am Tier derselben Stufe.
            foreach ((string whistle, string[] creatures) in WhistleLoot)
            {
                // A missing whistle prefab skips all its creatures. Each creature gets its own
                // table object, so one creature can appear in several tables; Tier3Mob, for
                // example, shows up in leash, whistle and saddle tables.
                if (!Exists(whistle)) continue;
                foreach (string creature in creatures)
                {
                    // 199 against 1 gives one drop in 200, the 0.5 % in the log message.
                    sb.Append(tableCount++ > 0 ? "," : "").Append("{\"Object\":\"").Append(creature)
                        .Append("\",\"LeveledLoot\":[{\"Level\":1,\"Drops\":[[0,199],[1,1]],\"Loot\":[{\"Item\":\"")
                        .Append(whistle).Append("\",\"Weight\":1,\"Rarity\":").Append(LootRarity(creature)).Append("}]}],")
                        .Append("\"StarScaling\":{\"DropChance\":0,\"BonusDrops\":0,\"RarityShift\":0}}");
                }
            }

            // Saddle tables follow, sharing the same comma counter.
            AppendSaddleLoot(sb, ref tableCount);
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Only an empty collection from GetLootTable counts as "no table". A missing method, a
        /// null or non-collection result, or an exception all count as having one, so no own table
        /// is added in those cases. The method is looked up again on each call.
        /// </summary>
        private static bool HasEpicLootTable(string creature)
        {
            try
            {
                MethodInfo method = AccessTools.Method(AccessTools.TypeByName("EpicLoot.LootRoller"), "GetLootTable", new[] { typeof(string) });
                return method == null || !(method.Invoke(null, new object[] { creature }) is System.Collections.ICollection existing && existing.Count == 0);
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static bool Exists(string prefabName)
        {
            foreach (Tier tier in Plugin.Tiers)
            {
                // Leash tiers, then whistle tiers are searched; the first tier with the name
                // decides, and a tier without a prefab counts as missing.
                if (tier.PrefabName == prefabName) return tier.Prefab != null;
            }
            // Whistle tiers are checked only after no leash tier claimed the name. An unknown name
            // gives false.
            foreach (WhistleTier whistle in Whistles.Tiers) if (whistle.PrefabName == prefabName) return whistle.Prefab != null;
            return false;
        }

        /// <summary>
        /// Creature loot table name mapped to the leash prefabs it can drop. Names that Exists
        /// rejects are filtered out in LootJson.
        /// </summary>
        private static readonly (string, string[])[] Loot =
        {
            ("Tier0Mob", new[] { "GC_Leash_DeerHide" }),
            ("Tier1Mob", new[] { "GC_Leash_DeerHide" }),
            ("Tier2Mob", new[] { "GC_Leash_DeerHide", "GC_Leash_TrollHide" }),
            ("Tier3Mob", new[] { "GC_Leash_TrollHide" }),
            ("Tier4Mob", new[] { "GC_Leash_WolfPelt" }),
            ("Tier5Mob", new[] { "GC_Leash_LoxPelt" }),
            ("Tier6Mob", new[] { "GC_Leash_ScaleHide" }),
            ("Tier7Mob", new[] { "GC_Leash_AskHide" }),
            ("Tier8Mob", new[] { "GC_Leash_AskHide", "GC_Leash_MooseHide" }),
            ("Tier9Mob", new[] { "GC_Leash_MooseHide" }),
            ("Tier3EliteMob", new[] { "GC_Leash_TrollHide" }),
            ("Tier4EliteMob", new[] { "GC_Leash_TrollHide" }),
            ("Tier5EliteMob", new[] { "GC_Leash_WolfPelt" }),
            ("Tier6EliteMob", new[] { "GC_Leash_LoxPelt" }),
            ("Tier7EliteMob", new[] { "GC_Leash_ScaleHide" }),
            ("Tier8EliteMob", new[] { "GC_Leash_AskHide" }),
            ("Tier9EliteMob", new[] { "GC_Leash_MooseHide" }),
        };

        /// <summary>
        /// Creatures that get a leash table only when HasEpicLootTable reports them as having none.
        /// </summary>
        private static readonly (string, string)[] OwnTables =
        {
            ("Deer", "GC_Leash_DeerHide"),
            ("Seal", "GC_Leash_MooseHide"),
        };

        /// <summary>
        /// Tables whose Rarity list keeps the last three slots at zero. Saddle loot uses this set
        /// too.
        /// </summary>
        private static readonly HashSet<string> NoLegendaryLoot = new HashSet<string>
        {
            "Tier0Mob", "Tier1Mob", "Tier2Mob", "Tier3EliteMob", "Deer",
        };

        /// <summary>
        /// Tables that LootRarity gives a non-zero fifth slot.
        /// </summary>
        private static readonly HashSet<string> MythicLoot = new HashSet<string>
        {
            "Tier7Mob", "Tier8Mob", "Tier8EliteMob", "Tier9Mob", "Tier9EliteMob", "Seal",
        };

        /// <summary>
        /// Each whistle paired with the creatures that may drop it.
        /// </summary>
        private static readonly (string, string[])[] WhistleLoot =
        {
            ("GC_Whistle_FineWood", new[] { "Tier0Mob", "Tier1Mob", "Tier2Mob", "Tier3EliteMob" }),
            ("GC_Whistle_Iron", new[] { "Tier3Mob", "Tier4EliteMob", "Tier4Mob", "Tier5EliteMob" }),
            ("GC_Whistle_Valkyrie", new[] { "Tier5Mob", "Tier6EliteMob", "Tier6Mob", "Tier7EliteMob" }),
            ("GC_Whistle_Flametal", new[] { "Tier7Mob", "Tier8Mob", "Tier8EliteMob", "Tier9Mob", "Tier9EliteMob" }),
        };

        /// <summary>
        /// Example: ("defeated_dragon", "Wolf") gives "GC_IsLeash_defeated_dragon_Wolf". It starts
        /// with GC_IsLeash, so the requirement lock accepts it on leashes.
        /// </summary>
        private static string KinRequirement(string boss, string species)
        {
            return BossRequirement(boss) + "_" + species;
        }

        private static string SaddleBossRequirement(string boss, string saddle)
        {
            // The saddle suffix is added only when a saddle prefab is named. Examples:
            // ("defeated_dragon", "") gives "GC_IsSaddle_defeated_dragon", and
            // ("defeated_goblinking", "SaddleLox") gives
            // "GC_IsSaddle_defeated_goblinking_SaddleLox".
            return "GC_IsSaddle_" + boss + (saddle.Length > 0 ? "_" + saddle : "");
        }

        // Splitterfarbe -> eigener Effekt.
        private static readonly Dictionary<string, string> ShardEffects = new Dictionary<string, string>
        {
            { "Red", "GC_LeashAnimalHealth" }, { "Yellow", "GC_LeashAnimalSpeed" },
            { "Cyan", "GC_LeashAnimalRegen" }, { "Orange", "GC_LeashFireBite" },
            { "Pink", "GC_LeashEvade" }, { "Black", "GC_LeashAnimalDamage" },
            { "White", "GC_LeashAnimalResist" }, { "Green", "GC_LeashAnimalAttackSpeed" },
            { "Purple", "GC_LeashLifeSteal" }, { "Grey", "GC_LeashAnimalFeed" },
            { "DarkRed", "GC_LeashBerserk" }, { "DarkGreen", "GC_LeashPoisonBite" },
            { "DarkBlue", "GC_LeashFrostBite" }, { "DarkPurple", "GC_LeashAnimalThorns" },
            { "Golden", "GC_LeashStaggerPower" }, { "LightBlue", "GC_LeashThunder" },
            { "LightGreen", "GC_LeashDeter" }, { "Peach", "GC_LeashBondCarry" },
        };

        // Constructed once, handed back unchanged each time.
        private static readonly Dictionary<string, object> ShardDefinitions = new Dictionary<string, object>();
        /// <summary>
        /// Shard definition type and the rarity enum, both resolved in PatchShards.
        /// MakeShardDefinition returns null while either is missing.
        /// </summary>
        private static Type shardEffectType;
        private static Type rarityType;
        /// <summary>
        /// May stay null. CanSocketPostfix then leaves EpicLoot's answer alone.
        /// </summary>
        private static MethodInfo resolveSocketed;
        /// <summary>
        /// Fields resolved in PatchFlare and used by Anchors and AnchorsStale.
        /// </summary>
        private static FieldInfo anchorField;
        private static FieldInfo rungsField;
        private static FieldInfo allDefinitions;
        private static FieldInfo selectionWeight;
        /// <summary>
        /// EpicLoot's CanRoll, which Anchors uses to keep only effects that can be rolled.
        /// </summary>
        private static MethodInfo canRoll;
        /// <summary>
        /// Set once the first flare failure has been logged, so repeated failures stay quiet.
        /// </summary>
        private static bool flareReported;

        /// <summary>
        /// Both hooks need GetShardEffect, CanSocket, the shard definition type and the rarity
        /// enum. If any is missing, this logs at info level and connects neither hook.
        /// </summary>
        private static void PatchShards(Harmony harmony)
        {
            try
            {
                Type shards = AccessTools.TypeByName("EpicLoot.ShardStones.Shards");
                Type manager = AccessTools.TypeByName("EpicLoot.ShardStones.ShardSocketManager");
                shardEffectType = AccessTools.TypeByName("EpicLoot.ShardStones.ShardEffectDefinition");
                rarityType = AccessTools.TypeByName("EpicLoot.ItemRarity");
                MethodInfo get = shards != null ? AccessTools.Method(shards, "GetShardEffect") : null;
                MethodInfo can = manager != null ? AccessTools.Method(manager, "CanSocket") : null;
                resolveSocketed = manager != null ? AccessTools.Method(manager, "ResolveSocketedEffect") : null;
                if (get == null || can == null || shardEffectType == null || rarityType == null)
                {
                    Plugin.Log.LogInfo("Tierleinen: EpicLoot ohne Splitter-Sockel (ältere Fassung), eigene Items bekommen keine Splitter-Effekte.");
                    return;
                }
                // Each hook is patched separately, so one can succeed without the other.
                TryPatch(harmony, get, Hooks.Shards, postfix: nameof(ShardEffectPostfix));
                TryPatch(harmony, can, Hooks.Sockets, postfix: nameof(CanSocketPostfix));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Tierleinen: Splitter für eigene Items nicht angebunden: " + e.Message);
            }
        }

        /// <summary>
        /// For our items the postfix replaces EpicLoot's result entirely. The colour value is
        /// turned into text with ToString, which for an enum gives its name, such as "Red".
        /// </summary>
        private static void ShardEffectPostfix(ItemDrop.ItemData item, object color, ref object __result)
        {
            if (item == null || !Ours(item)) return;
            string key = color.ToString();
            // Definitions are built once per colour and cached. A null from an unmapped colour is
            // cached as well, so our items then get a null shard effect for that colour.
            if (!ShardDefinitions.TryGetValue(key, out object def))
            {
                def = MakeShardDefinition(key);
                ShardDefinitions[key] = def;
            }
            __result = def;
        }

        // Jede Rarität nimmt den mittleren Wert, auf volle Inkremente gerundet.
        private static object MakeShardDefinition(string color)
        {
            // Null when the colour has no mapping or the reflected types are missing.
            if (!ShardEffects.TryGetValue(color, out string type) || shardEffectType == null || rarityType == null) return null;
            Effect effect = null;
            // Searched in Rollable only. Every target in ShardEffects has an entry there.
            foreach (Effect e in Rollable) if (e.Type == type) effect = e;
            if (effect == null) return null;
            // New instance from the parameterless constructor, with its EffectType field set by
            // reflection.
            object sd = Activator.CreateInstance(shardEffectType);
            AccessTools.Field(shardEffectType, "EffectType").SetValue(sd, type);
            // ValuesPerRarity is filled through the non-generic IDictionary, keyed by the rarity
            // enum value.
            var perRarity = AccessTools.Field(shardEffectType, "ValuesPerRarity").GetValue(sd) as System.Collections.IDictionary;
            if (perRarity != null)
            {
                string[] rar = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
                for (int r = 0; r < rar.Length; r++)
                {
                    // Rarity names missing from EpicLoot's enum are skipped.
                    if (!Enum.IsDefined(rarityType, rar[r])) continue;
                    // Example, animal health, increment 5: Rare 10..25 has midpoint 17.5, and
                    // 17.5/5 = 3.5 rounds to even 4, giving 20; Legendary 35..60 has 9.5, which
                    // rounds to 10, giving 50. With increment 0 the max is taken.
                    float value = effect.Increment > 0f
                        ? (float)Math.Round((effect.Values[r, 0] + effect.Values[r, 1]) * 0.5f / effect.Increment) * effect.Increment
                        : effect.Values[r, 1];
                    perRarity[Enum.Parse(rarityType, rar[r])] = value;
                }
            }
            return sd;
        }

        private static void CanSocketPostfix(ItemDrop.ItemData equipment, ItemDrop.ItemData input, ref bool __result)
        {
            // Only narrows true results for our equipment, and only when ResolveSocketedEffect was
            // found.
            if (!__result || equipment == null || input == null || !Ours(equipment) || resolveSocketed == null) return;
            // Five arguments, so the call can write back into slots 2 to 4. Those slots start out
            // null.
            object[] args = { equipment, input, null, null, null };
            // Socketing is refused when the call returns a bool, the fifth slot comes back true,
            // and the third slot stays null.
            bool ok = resolveSocketed.Invoke(null, args) is bool && (bool)args[4];
            if (ok && args[2] == null) __result = false;
        }

        // Seltenheits-Sterne: eigene Effekte bekommen feste Sterne und zählen
        // nicht zur Gewichtung der fremden Effekte.
        private static void PatchFlare(Harmony harmony)
        {
            // Locals for the two methods that get prefixes. The other members go to fields used
            // later.
            MethodInfo ensureAnchor, getTier;
            try
            {
                Type rarity = AccessTools.TypeByName("EpicLoot.MagicEffectRarity");
                // Without the rarity type this returns quietly, and EpicLoot's own star logic runs
                // unchanged.
                if (rarity == null) return;
                Type definition = AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinition");
                Type definitions = AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinitions");
                ensureAnchor = AccessTools.Method(rarity, "EnsureAnchor");
                // The GetTier overload that takes one effect definition.
                getTier = definition != null ? AccessTools.Method(rarity, "GetTier", new[] { definition }) : null;
                canRoll = AccessTools.Method(rarity, "CanRoll");
                anchorField = AccessTools.Field(rarity, "_anchorWeight");
                rungsField = AccessTools.Field(rarity, "_rungsBelowAnchor");
                allDefinitions = definitions != null ? AccessTools.Field(definitions, "AllDefinitions") : null;
                selectionWeight = definition != null ? AccessTools.Field(definition, "SelectionWeight") : null;
                // Resolves the same Type property LockWeaponEffects would look up, so that one can
                // reuse it.
                definitionType = definition != null ? AccessTools.Property(definition, "Type") : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Tierleinen: EpicLoots Seltenheits-Sterne nicht gefunden (" + e.GetBaseException().Message + "); sie zählen die Leinen-Effekte mit.");
                return;
            }
            // All eight members are needed. A partial set leaves star handling entirely to
            // EpicLoot.
            if (ensureAnchor == null || getTier == null || canRoll == null || anchorField == null || rungsField == null
                || allDefinitions == null || selectionWeight == null || definitionType == null)
            {
                Plugin.Log.LogWarning("Tierleinen: EpicLoots Seltenheits-Sterne nicht gefunden; sie zählen die Leinen-Effekte mit.");
                return;
            }
            // Hooks.None keeps TryPatch from setting a flag; Flare is set only when both prefixes
            // are in place.
            bool anchorOk = TryPatch(harmony, ensureAnchor, Hooks.None, prefix: nameof(EnsureAnchorPrefix));
            bool tierOk = TryPatch(harmony, getTier, Hooks.None, prefix: nameof(GetTierPrefix));
            if (anchorOk && tierOk) Active |= Hooks.Flare;
        }

        /// <summary>
        /// Any type starting with "GC_" counts as own, whether leash, whistle or saddle.
        /// </summary>
        private static bool IsOwnEffect(object definition)
        {
            return definitionType.GetValue(definition) is string t && t.StartsWith("GC_", StringComparison.Ordinal);
        }

        // Anker und Sprossen nur aus den würfelbaren fremden Effekten.
        private static void Anchors()
        {
            // Collects the weights of foreign effects that EpicLoot may roll, so our effects never
            // shift the anchor or the rungs.
            var weights = new List<float>();
            if (allDefinitions.GetValue(null) is System.Collections.IDictionary definitions)
            {
                foreach (object d in definitions.Values)
                {
                    // Skips null entries, own effects, effects CanRoll refuses, and non-float or
                    // non-positive weights.
                    if (d == null || IsOwnEffect(d)
                        || !(canRoll.Invoke(null, new[] { d }) is bool rolls && rolls) || !(selectionWeight.GetValue(d) is float weight) || weight <= 0f) continue;
                    weights.Add(weight);
                }
            }
            (float anchor, float[] rungs) = Anchor(weights);
            // Rungs are written before the anchor, so if that first write throws, the anchor stays
            // NaN and is recomputed on the next call.
            rungsField.SetValue(null, rungs);
            anchorField.SetValue(null, anchor);
        }

        // Der Anker ist der Median; die Sprossen sind die verschiedenen Gewichte darunter.
        private static (float, float[]) Anchor(List<float> weights)
        {
            // Sorts in place. Example: weights 1, 0.5, 2, 1 sort to 0.5, 1, 1, 2; index 4/2 = 2
            // gives median 1 and rungs [0.5].
            weights.Sort();
            // For an even count this takes the upper middle element. An empty list gives anchor 0
            // and no rungs.
            float median = weights.Count > 0 ? weights[weights.Count / 2] : 0f;
            var rungs = new List<float>();
            // The list is sorted, so comparing with the last added rung is enough to keep the
            // rungs distinct and ascending.
            foreach (float w in weights) if (w < median && (rungs.Count == 0 || rungs[rungs.Count - 1] != w)) rungs.Add(w);
            return (median, rungs.ToArray());
        }

        private static bool AnchorsStale()
        {
            // A NaN anchor marks values that have not been computed yet. A non-float field value
            // never counts as stale.
            return anchorField.GetValue(null) is float anchor && float.IsNaN(anchor);
        }

        /// <summary>
        /// Returning false skips EpicLoot's own EnsureAnchor on every call, stale or not, so the
        /// anchor and rungs always come from Anchors.
        /// </summary>
        private static bool EnsureAnchorPrefix()
        {
            try
            {
                if (AnchorsStale()) Anchors();
                return false;
            }
            catch (Exception e)
            {
                ReportFlare(e);
                // On an exception, EpicLoot's own calculation runs instead. ReportFlare logs this
                // once.
                return true;
            }
        }

        private static bool GetTierPrefix(object effectDef, ref int __result)
        {
            // Foreign or null definitions go through EpicLoot's GetTier unchanged.
            if (effectDef == null || !IsOwnEffect(effectDef)) return true;
            // Own effects get their star count from OwnStars, or 0 when absent. Example:
            // GC_LeashRevive gets 3 and GC_LeashRange gets 0. The original is skipped.
            __result = definitionType.GetValue(effectDef) is string type && OwnStars.TryGetValue(type, out int stars) ? stars : 0;
            return false;
        }

        private static void ReportFlare(Exception e)
        {
            if (flareReported) return;
            flareReported = true;
            // Logs the base exception's message once per session.
            Plugin.Log.LogWarning("Tierleinen: Seltenheits-Sterne mit EpicLoots eigener Rechnung: " + e.GetBaseException().Message);
        }

        // Die gespeicherte EpicLoot-JSON eines Items, falls vorhanden.
        internal static string JsonOf(ItemDrop.ItemData item)
        {
            // Null unless EpicLoot is connected and the item holds non-empty magic data. The item
            // itself must not be null.
            return Available && item.m_customData != null && item.m_customData.TryGetValue(MagicKey, out string json) && !string.IsNullOrEmpty(json)
                ? json : null;
        }

        /// <summary>
        /// Fixed star counts for own effects in GetTierPrefix. Types that are not listed get 0.
        /// </summary>
        private static readonly Dictionary<string, int> OwnStars = new Dictionary<string, int>
        {
            { "GC_LeashFireBite", 1 }, { "GC_LeashFrostBite", 1 }, { "GC_LeashThunder", 1 },
            { "GC_LeashPoisonBite", 1 }, { "GC_LeashSpiritBite", 1 }, { "GC_LeashLifeSteal", 1 },
            { "GC_LeashEvade", 1 }, { "GC_LeashDeter", 1 }, { "GC_LeashBerserk", 1 },
            { "GC_LeashGlow", 1 }, { "GC_LeashSteadfast", 2 }, { "GC_LeashRevive", 3 },
            { "GC_LeashUnbreakable", 3 }, { ValkyrieUnbreakable, 3 },
        };

        /// <summary>
        /// Keyed by string identity. An entry lives as long as its JSON string, so reading the same
        /// stored string again skips parsing.
        /// </summary>
        private static readonly ConditionalWeakTable<string, BondStats> ByReference
            = new ConditionalWeakTable<string, BondStats>();
        /// <summary>
        /// The delegate is kept in a field so GetValue does not get a new one on every read.
        /// </summary>
        private static readonly ConditionalWeakTable<string, BondStats>.CreateValueCallback ReadCallback = ReadText;

        /// <summary>
        /// Same cached parse for a JSON string the caller already has. Unlike JsonOf, this does not
        /// check Available.
        /// </summary>
        internal static BondStats ReadJson(string json)
        {
            return ByReference.GetValue(json, ReadCallback);
        }

        internal static BondStats Read(ItemDrop.ItemData item)
        {
            // A missing or empty entry gives BondStats.None without parsing.
            return item.m_customData != null && item.m_customData.TryGetValue(MagicKey, out string json) && !string.IsNullOrEmpty(json)
                ? ByReference.GetValue(json, ReadCallback) : BondStats.None;
        }

        /// <summary>
        /// Second cache, keyed by text content, so an equal JSON string held in a different
        /// instance is still not parsed twice.
        /// </summary>
        private static readonly Dictionary<string, BondStats> Cache = new Dictionary<string, BondStats>();
        /// <summary>
        /// Matches a brace pair with no nested braces that contains "EffectType", so each flat
        /// effect object is found separately.
        /// </summary>
        private static readonly Regex EffectObject = new Regex("\\{[^{}]*\"EffectType\"[^{}]*\\}", RegexOptions.Compiled);
        private static readonly Regex EffectType = new Regex("\"EffectType\"\\s*:\\s*\"(?<v>[^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// Captures an optionally negative number with an optional exponent. Example:
        /// "EffectValue": 2.5e1 gives "2.5e1", which parses to 25.
        /// </summary>
        private static readonly Regex EffectValue = new Regex("\"EffectValue\"\\s*:\\s*(?<v>-?[0-9.]+(?:[eE][-+]?[0-9]+)?)", RegexOptions.Compiled);

        private static BondStats ReadText(string json)
        {
            // A text hit returns the shared instance, so different string instances with the same
            // text get the same BondStats object.
            if (Cache.TryGetValue(json, out BondStats cached)) return cached;
            var stats = new BondStats();
            // Example: {"EffectType":"GC_LeashRange","EffectValue":5} adds 5 to Range. An object
            // without a value, or with an unparsable one, is skipped.
            foreach (Match m in EffectObject.Matches(json))
            {
                Match type = EffectType.Match(m.Value);
                Match value = EffectValue.Match(m.Value);
                if (type.Success && value.Success
                    && float.TryParse(value.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                {
                    Apply(stats, type.Groups["v"].Value, v);
                }
            }
            // The cache is cleared wholesale once it holds more than 512 entries, so it never
            // exceeds 513.
            if (Cache.Count > 512) Cache.Clear();
            Cache[json] = stats;
            return stats;
        }

        private static void Apply(BondStats stats, string type, float v)
        {
            // Additive effects sum, so two range effects of 3 and 5 give 8. The rest apply the
            // caps, maxima or minima noted below.
            switch (type)
            {
                case "GC_LeashRange": stats.Range += v; break;
                case "GC_LeashDurability": stats.Durability += v; break;
                case "GC_LeashUnbreakable": stats.Unbreakable = true; break;
                case "GC_LeashLoadReduction": stats.LoadReduction += (int)Math.Round(v); break;
                case "GC_LeashGentle": stats.Gentle += v; break;
                case "GC_LeashPull": stats.Pull += v; break;
                case "GC_LeashTamer": stats.Tamer += v; break;
                // Capped at 100. Example: 70 plus 50 gives 100.
                case "GC_LeashObedience": stats.Obedience = Math.Min(100f, stats.Obedience + v); break;
                case "GC_LeashAnimalDamage": stats.Damage += v; break;
                case "GC_LeashAnimalAttackSpeed": stats.AttackSpeed += v; break;
                case "GC_LeashAnimalHealth": stats.Health += v; break;
                case "GC_LeashAnimalSpeed": stats.Speed += v; break;
                case "GC_LeashAnimalRegen": stats.Regen += v; break;
                case "GC_LeashAnimalResist": stats.Resist += v; break;
                case "GC_LeashAnimalThorns": stats.Thorns += v; break;
                case "GC_LeashAnimalFeed": stats.Feed += v; break;
                case "GC_LeashFrostBite": stats.Frost += v; break;
                case "GC_LeashThunder": stats.Lightning += v; break;
                case "GC_LeashBerserk": stats.Berserk += v; break;
                // The brightest glow wins instead of summing.
                case "GC_LeashGlow": stats.Light = Math.Max(stats.Light, v); break;
                // The first value is taken, then the smallest positive one is kept. Example: 60
                // then 30 gives 30.
                case "GC_LeashRevive": stats.Revive = stats.Revive > 0f ? Math.Min(stats.Revive, v) : v; break;
                case "GC_LeashBondCarry": stats.HolderCarry += v; break;
                case "GC_LeashBondSpeed": stats.HolderSpeed += v; break;
                case "GC_LeashBondRegen": stats.HolderRegen += v; break;
                case "GC_LeashBondReveal": stats.HolderReveal = Math.Max(stats.HolderReveal, v); break;
                case "GC_LeashFireBite": stats.Fire += v; break;
                case "GC_LeashLifeSteal": stats.LifeSteal += v; break;
                case "GC_LeashDeter": stats.Deter += v; break;
                case "GC_LeashStaggerPower": stats.StaggerPower += v; break;
                case "GC_LeashSpiritBite": stats.Spirit += v; break;
                case "GC_LeashPoisonBite": stats.Poison += v; break;
                case "GC_LeashPoisonImmune": stats.PoisonImmune = true; break;
                case "GC_LeashSteadfast": stats.Steadfast = true; break;
                case "GC_LeashFearless": stats.Fearless = true; break;
                case "GC_LeashEvade": stats.Evade += v; break;
                case "GC_LeashSwim": stats.Swim += v; break;
                case "GC_LeashYouth": stats.Youth = stats.Youth > 0f ? Math.Min(stats.Youth, v) : v; break;
                // Rounded, the larger count kept, and capped at 2. Example: 1.6 rounds to 2.
                case "GC_LeashIllusions": stats.Illusions = Math.Min(2, Math.Max(stats.Illusions, (int)Math.Round(v))); break;
                case "GC_LeashBondHunt": stats.HolderHunt += v; break;
                case "GC_LeashBondWatch": stats.HolderWatch = Math.Max(stats.HolderWatch, v); break;
                case "GC_LeashBondStealth": stats.HolderStealth = Math.Max(stats.HolderStealth, v); break;
                case "GC_SaddleStamina": stats.MountStamina += v; break;
                case "GC_SaddleStaminaRegen": stats.MountStaminaRegen += v; break;
                // Capped at 90, so 50 plus 45 gives 90.
                case "GC_SaddleStaminaSave": stats.MountStaminaSave = Math.Min(90f, stats.MountStaminaSave + v); break;
                case "GC_LeashWhistleFireproof": stats.Fireproof = true; break;
                case "GC_LeashWhistleBlaze": stats.Blaze += v; break;
                case "GC_LeashWhistleHall": stats.Hall = Math.Max(stats.Hall, v); break;
                case "GC_LeashWhistleRally": stats.Rally += v; break;
                // Types not handled here go to ApplyUnique. Types it does not know either leave
                // the stats unchanged.
                default: ApplyUnique(stats, type, v); break;
            }
        }

        /// <summary>
        /// Rarity whitelists for effects that must not roll below Rare or below Epic.
        /// </summary>
        private static readonly string[] FromRare = { "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
        private static readonly string[] FromEpic = { "Epic", "Legendary", "Mythic", "Ancient" };

        /// <summary>
        /// Rollable effects. In each Roll, Rare or Saddle call, the twelve trailing numbers are
        /// min/max pairs for Magic through Ancient. Unbreakable rolls only at Mythic or Ancient
        /// with weight 0.05. The Valkyrie variant is NoRoll and bound to Valkyrie whistles.
        /// Revive's values fall as rarity rises, from 120 at Magic to 15..45 at Ancient, and Apply
        /// keeps the smallest.
        /// </summary>
        private static readonly Effect[] Rollable = new[]
        {
            Roll("GC_LeashRange", "range", 1f,            1f, 2f,  1f, 3f,  2f, 5f,  3f, 8f,   5f, 10f,  8f, 20f),
            Roll("GC_LeashDurability", "durability", 5f,  5f, 15f, 10f, 25f, 20f, 40f, 30f, 60f, 50f, 80f, 70f, 100f),
            Roll("GC_LeashAnimalDamage", "damage", 5f,    5f, 15f, 10f, 25f, 20f, 40f, 35f, 60f, 50f, 80f, 70f, 100f),
            Roll("GC_LeashAnimalAttackSpeed", "attackspeed", 5f, 5f, 15f, 10f, 25f, 20f, 40f, 35f, 60f, 50f, 80f, 70f, 100f),
            Roll("GC_LeashAnimalHealth", "health", 5f,    5f, 15f, 10f, 25f, 20f, 40f, 35f, 60f, 50f, 80f, 70f, 100f),
            Roll("GC_LeashAnimalSpeed", "speed", 5f,      5f, 15f, 10f, 25f, 20f, 40f, 35f, 60f, 50f, 80f, 70f, 100f),
            Roll("GC_LeashAnimalRegen", "regen", 1f,      1f, 1f,  1f, 2f,  2f, 3f,  3f, 4f,   4f, 6f,   6f, 8f),
            Roll("GC_LeashAnimalResist", "resist", 5f,    5f, 10f, 10f, 20f, 15f, 30f, 25f, 40f, 35f, 50f, 45f, 60f),
            Roll("GC_LeashAnimalThorns", "thorns", 5f,    5f, 10f, 10f, 20f, 15f, 30f, 25f, 40f, 35f, 50f, 50f, 75f),
            Roll("GC_LeashAnimalFeed", "feed", 5f,        10f, 20f, 15f, 30f, 25f, 50f, 40f, 75f, 60f, 100f, 100f, 150f),
            Roll("GC_LeashLoadReduction", "load", 1f,     1f, 1f,  1f, 1f,  1f, 2f,  2f, 3f,   2f, 4f,   3f, 5f),
            Roll("GC_LeashGentle", "gentle", 5f,          10f, 20f, 15f, 30f, 25f, 40f, 35f, 55f, 50f, 70f, 60f, 90f),
            Roll("GC_LeashPull", "pull", 5f,              10f, 25f, 20f, 40f, 30f, 60f, 50f, 80f, 70f, 100f, 90f, 150f),
            Roll("GC_LeashTamer", "tamer", 5f,            10f, 20f, 15f, 30f, 25f, 50f, 40f, 75f, 60f, 100f, 100f, 150f),
            Roll("GC_LeashObedience", "obedience", 5f,    5f, 15f, 10f, 25f, 20f, 40f, 35f, 60f, 50f, 80f, 70f, 100f),
            new Effect { Type = "GC_LeashUnbreakable", Key = "unbreakable", Increment = 0f, Weight = 0.05f, Rarities = new[] { "Mythic", "Ancient" }, Values = Ones() },
            new Effect { Type = ValkyrieUnbreakable, Key = "valkyrie_unbreakable", Increment = 0f, Weight = 0.03f, RequirementName = ValkyrieRequirement, Values = Ones(), NoRoll = true },
            new Effect { Type = "GC_LeashRevive", Key = "revive", Increment = 5f, Weight = 0.1f, Rarities = new[] { "Legendary", "Mythic", "Ancient" },
                Values = new[,] { { 120f, 120f }, { 120f, 120f }, { 120f, 120f }, { 90f, 120f }, { 45f, 90f }, { 15f, 45f } } },
            Rare("GC_LeashFireBite", "fire", 1f,          0.5f, null,        2f, 4f, 3f, 6f, 4f, 8f, 5f, 10f, 6f, 12f, 10f, 15f),
            Rare("GC_LeashFrostBite", "frost", 1f,        0.5f, null,        2f, 4f, 3f, 6f, 4f, 8f, 5f, 10f, 6f, 12f, 10f, 15f),
            Rare("GC_LeashThunder", "lightning", 1f,      0.5f, null,        2f, 4f, 3f, 6f, 4f, 8f, 5f, 10f, 6f, 12f, 10f, 15f),
            Rare("GC_LeashPoisonBite", "poison", 1f,      0.5f, null,        2f, 4f, 3f, 6f, 4f, 8f, 5f, 10f, 6f, 12f, 10f, 15f),
            Rare("GC_LeashSpiritBite", "spirit", 1f,      0.5f, null,        2f, 4f, 3f, 6f, 4f, 8f, 5f, 10f, 6f, 12f, 10f, 15f),
            Rare("GC_LeashLifeSteal", "lifesteal", 0.5f,  0.5f, FromRare,    1f, 1f, 1.5f, 3f, 2.5f, 5f, 4.5f, 7f, 6.5f, 10f, 8f, 12f),
            Rare("GC_LeashEvade", "evade", 1f,            0.5f, null,        2f, 4f, 3f, 6f, 4f, 8f, 5f, 10f, 6f, 12f, 10f, 15f),
            Rare("GC_LeashDeter", "deter", 1f,            0.5f, null,        1f, 2f, 2f, 4f, 3f, 6f, 4f, 8f, 5f, 10f, 8f, 12f),
            Rare("GC_LeashStaggerPower", "staggerpower", 1f, 1f, null,       2f, 6f, 3f, 9f, 4f, 12f, 5f, 15f, 12f, 18f, 15f, 25f),
            Rare("GC_LeashBerserk", "berserk", 1f,        0.5f, null,        4f, 9f, 7f, 12f, 9f, 15f, 12f, 18f, 15f, 21f, 20f, 30f),
            new Effect { Type = "GC_LeashSteadfast", Key = "steadfast", Increment = 0f, Weight = 0.3f, Rarities = FromEpic, Values = Ones() },
            new Effect { Type = "GC_LeashGlow", Key = "glow", Increment = 0f, Weight = 0.5f, Values = Fixed(8f) },
            Rare("GC_LeashBondCarry", "bondcarry", 5f,    1f,   null,        25f, 50f, 40f, 75f, 70f, 100f, 90f, 125f, 120f, 150f, 150f, 200f),
            Rare("GC_LeashBondReveal", "bondreveal", 1f,  1f,   null,        10f, 15f, 15f, 20f, 20f, 25f, 25f, 30f, 30f, 35f, 35f, 40f),
            Saddle("GC_SaddleStamina", "saddlestamina", 5f,      10f, 20f, 15f, 30f, 25f, 45f, 40f, 60f, 55f, 80f, 75f, 100f),
            Saddle("GC_SaddleStaminaRegen", "saddleregen", 5f,   10f, 20f, 15f, 30f, 25f, 45f, 40f, 60f, 55f, 80f, 75f, 100f),
            Saddle("GC_SaddleStaminaSave", "saddlesave", 5f,     5f, 10f, 10f, 15f, 15f, 25f, 20f, 35f, 30f, 45f, 40f, 50f),
        };

        /// <summary>
        /// Fixed-value effects that are not rolled. The four whistle entries carry the shared
        /// whistle requirement, and the rest get the leash requirement through EffectJson's NoRoll
        /// rule.
        /// </summary>
        private static readonly Effect[] Specials = new[]
        {
            Special("GC_LeashBondSpeed", "bondspeed", 15f),
            Special("GC_LeashBondRegen", "bondregen", 2f),
            Special("GC_LeashPoisonImmune", "poisonimmune", 1f),
            Special("GC_LeashFearless", "fearless", 1f),
            Special("GC_LeashSwim", "swim", 50f),
            Special("GC_LeashYouth", "youth", 30f),
            Special("GC_LeashIllusions", "illusions", 2f),
            Special("GC_LeashBondHunt", "bondhunt", 15f),
            Special("GC_LeashBondWatch", "bondwatch", 30f),
            Special("GC_LeashBondStealth", "bondstealth", 50f),
            WhistleSpecial("GC_LeashWhistleFireproof", "whistle_fireproof", 1f),
            WhistleSpecial("GC_LeashWhistleBlaze", "whistle_blaze", 80f),
            WhistleSpecial("GC_LeashWhistleHall", "whistle_hall", 12f),
            WhistleSpecial("GC_LeashWhistleRally", "whistle_rally", 20f),
        };

        /// <summary>
        /// (id, kind, key, effects) for each leash unique. Each effect is (type, min, max), and
        /// UniqueJson derives its increment from that range.
        /// </summary>
        private static readonly (string, string, string, (string, float, float)[])[] Uniques =
        {
            ("GC_SleipnirsReins", "Legendary", "sleipnir", new[] { ("GC_LeashAnimalSpeed", 60f, 100f), ("GC_LeashRange", 4f, 8f), ("GC_LeashBondSpeed", 15f, 15f) }),
            ("GC_FreyjasHarness", "Legendary", "freyja", new[] { ("GC_LeashAnimalAttackSpeed", 40f, 80f), ("GC_LeashDurability", 40f, 60f), ("GC_LeashBondCarry", 100f, 100f) }),
            ("GC_TanngrisnirsRope", "Legendary", "tanngrisnir", new[] { ("GC_LeashAnimalDamage", 50f, 80f), ("GC_LeashAnimalHealth", 50f, 80f), ("GC_LeashRevive", 30f, 60f) }),
            ("GC_SkadisHuntingLeash", "Legendary", "skadi", new[] { ("GC_LeashAnimalDamage", 40f, 70f), ("GC_LeashRange", 3f, 6f), ("GC_LeashFrostBite", 25f, 25f) }),
            ("GC_HuginnAndMuninn", "Legendary", "huginn", new[] { ("GC_LeashRange", 5f, 10f), ("GC_LeashDurability", 40f, 60f), ("GC_LeashBondReveal", 40f, 40f) }),
            ("GC_Gleipnir", "Mythic", "gleipnir", new[] { ("GC_LeashUnbreakable", 1f, 1f), ("GC_LeashRange", 15f, 20f), ("GC_LeashAnimalDamage", 80f, 100f), ("GC_LeashAnimalHealth", 80f, 100f), ("GC_LeashBerserk", 100f, 100f) }),
            ("GC_Gullinbursti", "Mythic", "gullinbursti", new[] { ("GC_LeashAnimalSpeed", 80f, 100f), ("GC_LeashAnimalRegen", 5f, 8f), ("GC_LeashGlow", 12f, 12f), ("GC_LeashBondRegen", 2f, 2f), ("GC_LeashThunder", 25f, 25f) }),
            ("GC_HeimdallsWatch", "Legendary", "heimdall", new[] { ("GC_LeashBondWatch", 30f, 30f), ("GC_LeashRange", 4f, 8f), ("GC_LeashAnimalHealth", 40f, 70f) }),
            ("GC_GarmsChain", "Legendary", "garm", new[] { ("GC_LeashSpiritBite", 30f, 30f), ("GC_LeashFearless", 1f, 1f), ("GC_LeashAnimalDamage", 40f, 70f) }),
            ("GC_UllrsStrap", "Legendary", "ullr", new[] { ("GC_LeashBondHunt", 15f, 15f), ("GC_LeashAnimalAttackSpeed", 30f, 60f), ("GC_LeashRange", 3f, 6f) }),
            ("GC_NjordsRope", "Legendary", "njord", new[] { ("GC_LeashSwim", 50f, 50f), ("GC_LeashAnimalSpeed", 40f, 70f), ("GC_LeashDurability", 40f, 60f) }),
            ("GC_IdunsApple", "Legendary", "idun", new[] { ("GC_LeashYouth", 30f, 30f), ("GC_LeashAnimalRegen", 3f, 4f), ("GC_LeashBondRegen", 1f, 1f) }),
            ("GC_LokisMirage", "Mythic", "loki", new[] { ("GC_LeashIllusions", 1f, 2f), ("GC_LeashEvade", 25f, 25f), ("GC_LeashBondStealth", 50f, 50f), ("GC_LeashAnimalSpeed", 50f, 80f), ("GC_LeashRange", 5f, 10f) }),
            ("GC_JormungandsRing", "Mythic", "jormungand", new[] { ("GC_LeashPoisonBite", 40f, 40f), ("GC_LeashPoisonImmune", 1f, 1f), ("GC_LeashRange", 10f, 15f), ("GC_LeashAnimalHealth", 80f, 100f), ("GC_LeashAnimalThorns", 40f, 60f) }),
            ("GC_YggdrasilsRoot", "Mythic", "yggdrasil", new[] { ("GC_LeashSteadfast", 1f, 1f), ("GC_LeashRevive", 15f, 15f), ("GC_LeashAnimalRegen", 5f, 8f), ("GC_LeashBondRegen", 2f, 2f), ("GC_LeashAnimalHealth", 60f, 90f) }),
        };

        /// <summary>
        /// Unique ID mapped to the boss global key that its requirement waits for. Two uniques
        /// share each boss key except defeated_frozenking_p3, which binds only Gleipnir.
        /// </summary>
        private static readonly Dictionary<string, string> BossFor = new Dictionary<string, string>
        {
            { "GC_SleipnirsReins", "defeated_eikthyr" }, { "GC_HuginnAndMuninn", "defeated_eikthyr" },
            { "GC_NjordsRope", "defeated_gdking" }, { "GC_FreyjasHarness", "defeated_gdking" },
            { "GC_GarmsChain", "defeated_bonemass" }, { "GC_IdunsApple", "defeated_bonemass" },
            { "GC_SkadisHuntingLeash", "defeated_dragon" }, { "GC_UllrsStrap", "defeated_dragon" },
            { "GC_TanngrisnirsRope", "defeated_goblinking" }, { "GC_HeimdallsWatch", "defeated_goblinking" },
            { "GC_Gullinbursti", "defeated_queen" }, { "GC_YggdrasilsRoot", "defeated_queen" },
            { "GC_JormungandsRing", "defeated_fader" }, { "GC_LokisMirage", "defeated_fader" },
            { "GC_Gleipnir", "defeated_frozenking_p3" },
        };

        /// <summary>
        /// Minimum leash rank for each boss requirement. Bosses that are not listed need rank 2.
        /// AllUniques also uses this to choose the leash prefab.
        /// </summary>
        private static readonly Dictionary<string, int> LeashRankAfter = new Dictionary<string, int>
        {
            { "defeated_eikthyr", 2 }, { "defeated_gdking", 2 }, { "defeated_bonemass", 2 }, { "defeated_dragon", 3 },
            { "defeated_goblinking", 4 }, { "defeated_queen", 5 }, { "defeated_fader", 6 }, { "defeated_frozenking_p3", 7 },
        };

        /// <summary>
        /// (id, kind, key, boss, effects) for each whistle unique, bound through
        /// WhistleBossRequirement.
        /// </summary>
        private static readonly (string, string, string, string, (string, float, float)[])[] WhistleUniques =
        {
            ("GC_BragisLay", "Legendary", "bragi", "defeated_bonemass", new[] { ("GC_LeashAnimalAttackSpeed", 13f, 20f), ("GC_LeashAnimalHealth", 10f, 17f), ("GC_LeashLifeSteal", 3f, 3f) }),
            ("GC_SkollsHuntingCall", "Legendary", "skoll", "defeated_dragon", new[] { ("GC_LeashAnimalDamage", 13f, 23f), ("GC_LeashFrostBite", 8f, 8f), ("GC_LeashStaggerPower", 5f, 5f) }),
            ("GC_HatisHowl", "Legendary", "hati", "defeated_goblinking", new[] { ("GC_LeashAnimalSpeed", 17f, 27f), ("GC_LeashBerserk", 17f, 17f), ("GC_LeashDeter", 3f, 3f) }),
            ("GC_BrynhildsCall", "Legendary", "brynhild", "defeated_goblinking", new[] { ("GC_LeashThunder", 7f, 7f), ("GC_LeashAnimalHealth", 13f, 20f), ("GC_LeashSteadfast", 1f, 1f) }),
            ("GC_SurtsBlaze", "Mythic", "surt", "defeated_fader", new[] { ("GC_LeashWhistleFireproof", 1f, 1f), ("GC_LeashWhistleBlaze", 80f, 80f) }),
            ("GC_Gjallarhorn", "Mythic", "gjallarhorn", "defeated_frozenking_p3", new[] { ("GC_LeashWhistleHall", 12f, 12f), ("GC_LeashWhistleRally", 20f, 20f) }),
        };

        /// <summary>
        /// Minimum whistle level for each boss, used both by the whistle boss callbacks and by
        /// WhistlePrefab in AllUniques.
        /// </summary>
        private static readonly Dictionary<string, int> WhistleLevelAfter = new Dictionary<string, int>
        {
            { "defeated_bonemass", 2 }, { "defeated_dragon", 2 }, { "defeated_goblinking", 3 },
            { "defeated_queen", 3 }, { "defeated_fader", 4 }, { "defeated_frozenking_p3", 4 },
        };

        /// <summary>
        /// Built lazily on the first LeashSpecies call with a valid view, from the stable hashes of
        /// the SpeciesByPrefab keys.
        /// </summary>
        private static Dictionary<int, string> leashSpeciesByHash;
        /// <summary>
        /// Optional filter for kin uniques. While it is null, every species counts as enabled.
        /// </summary>
        internal static Func<string, bool> SpeciesEnabled;

        /// <summary>
        /// Prefab name mapped to species. Young and variant prefabs map to the adult species, so
        /// Wolf_cub gives "Wolf" and Unbjorn gives "Bjorn".
        /// </summary>
        private static readonly Dictionary<string, string> SpeciesByPrefab = new Dictionary<string, string>
        {
            { "Wolf", "Wolf" }, { "Wolf_cub", "Wolf" },
            { "Boar", "Boar" }, { "Boar_piggy", "Boar" },
            { "Lox", "Lox" }, { "Lox_Calf", "Lox" },
            { "Asksvin", "Asksvin" }, { "Asksvin_hatchling", "Asksvin" },
            { "Moose", "Moose" }, { "Moose_calf", "Moose" },
            { "Bjorn", "Bjorn" }, { "GC_Bjorn_Cub", "Bjorn" }, { "Unbjorn", "Bjorn" },
        };

        // Die Tierart einer Kreatur, über den Prefab-Hash ihres ZDO.
        internal static string LeashSpecies(Character animal)
        {
            // A null creature has no species and gives an empty string.
            if (animal == null) return "";
            ZNetView view = animal.m_nview;
            // Without a valid network view, the prefab name of the game object is used instead of
            // the ZDO hash.
            if (view == null || !view.IsValid()) return SpeciesOf(animal);
            if (leashSpeciesByHash == null)
            {
                leashSpeciesByHash = new Dictionary<int, string>();
                foreach (KeyValuePair<string, string> pair in SpeciesByPrefab)
                {
                    leashSpeciesByHash[pair.Key.GetStableHashCode()] = pair.Value;
                }
            }
            // An unknown prefab hash gives an empty string rather than null.
            return leashSpeciesByHash.TryGetValue(view.GetZDO().GetPrefab(), out string species) ? species : "";
        }

        internal static string SpeciesOf(Character animal)
        {
            // Looks up the prefab name of the creature's game object. Unknown names give an empty
            // string.
            return SpeciesByPrefab.TryGetValue(Ranks.PrefabName(animal.gameObject), out string species) ? species : "";
        }

        private static Effect LeashSpecial(string type, string key, float value)
        {
            // Leaves RequirementName unset, so EffectJson's NoRoll rule binds the effect to
            // GC_IsLeash.
            return Special(type, key, value);
        }

        private static Effect SaddleSpecial(string type, string key, float value)
        {
            // Fixed-value effect bound to GC_IsSaddle, so only saddles can carry it.
            Effect effect = Special(type, key, value);
            effect.RequirementName = SaddleRequirement;
            return effect;
        }

        /// <summary>
        /// Fixed effects used only by MoreUniques, MoreWhistleUniques and SaddleUniques.
        /// RegisterUniques adds them through AddMagicEffect.
        /// </summary>
        private static readonly Effect[] UniqueSpecials = new[]
        {
            LeashSpecial("GC_LeashFertility", "fertility", 25f),
            LeashSpecial("GC_LeashFetch", "fetch", 1f),
            LeashSpecial("GC_LeashGuard", "guard", 25f),
            LeashSpecial("GC_LeashWisdom", "wisdom", 100f),
            LeashSpecial("GC_LeashReap", "reap", 10f),
            LeashSpecial("GC_LeashFate", "fate", 1f),
            LeashSpecial("GC_LeashKinWolf", "kin_wolf", 50f),
            LeashSpecial("GC_LeashKinBoar", "kin_boar", 50f),
            LeashSpecial("GC_LeashKinLox", "kin_lox", 50f),
            LeashSpecial("GC_LeashKinAsksvin", "kin_asksvin", 50f),
            LeashSpecial("GC_LeashKinMoose", "kin_moose", 50f),
            LeashSpecial("GC_LeashKinBear", "kin_bear", 60f),
            LeashSpecial("GC_LeashPackPeace", "packpeace", 1f),
            LeashSpecial("GC_LeashForage", "forage", 300f),
            LeashSpecial("GC_LeashCarrier", "carrier", 200f),
            LeashSpecial("GC_LeashFireWalker", "firewalker", 1f),
            LeashSpecial("GC_LeashAntlers", "antlers", 30f),
            LeashSpecial("GC_LeashBearGuard", "bearguard", 10f),
            WhistleSpecial("GC_LeashWhistleLure", "whistle_lure", 15f),
            WhistleSpecial("GC_LeashWhistleSong", "whistle_song", 15f),
            WhistleSpecial("GC_LeashWhistleNet", "whistle_net", 60f),
            WhistleSpecial("GC_LeashWhistlePack", "whistle_pack", 8f),
            WhistleSpecial("GC_LeashWhistleWake", "whistle_wake", 1f),
            WhistleSpecial("GC_LeashWhistleVoid", "whistle_void", 6f),
            SaddleSpecial("GC_SaddleJump", "saddle_jump", 1f),
            SaddleSpecial("GC_SaddleFreeRun", "saddle_freerun", 25f),
            SaddleSpecial("GC_SaddleFireproof", "saddle_fireproof", 1f),
            SaddleSpecial("GC_SaddleWarMount", "saddle_warmount", 1f),
            SaddleSpecial("GC_SaddleTrample", "saddle_trample", 60f),
            SaddleSpecial("GC_SaddleSkyRide", "saddle_skyride", 1f),
            SaddleSpecial("GC_SaddleHerdPeace", "saddle_herd", 1f),
            SaddleSpecial("GC_SaddleSprint", "saddle_sprint", 3f),
            SaddleSpecial("GC_SaddleBerserk", "saddle_berserk", 30f),
            SaddleSpecial("GC_SaddleDeathRide", "saddle_deathride", 50f),
        };

        // (id, kind, key, boss, species, effects); eine leere Art bindet nur an den Boss.
        private static readonly (string, string, string, string, string, (string, float, float)[])[] MoreUniques =
        {
            ("GC_DraupnirsChain", "Legendary", "draupnir", "defeated_queen", "", new[] { ("GC_LeashFertility", 25f, 25f), ("GC_LeashAnimalHealth", 40f, 70f), ("GC_LeashAnimalRegen", 3f, 4f) }),
            ("GC_RatatoskrsBand", "Legendary", "ratatoskr", "defeated_fader", "", new[] { ("GC_LeashFetch", 1f, 1f), ("GC_LeashAnimalSpeed", 50f, 80f), ("GC_LeashRange", 4f, 8f) }),
            ("GC_TyrsPledge", "Legendary", "tyr", "defeated_frozenking_p3", "", new[] { ("GC_LeashGuard", 25f, 25f), ("GC_LeashAnimalHealth", 50f, 80f), ("GC_LeashAnimalResist", 30f, 40f) }),
            ("GC_MimirsWell", "Mythic", "mimir", "defeated_queen", "", new[] { ("GC_LeashWisdom", 100f, 100f), ("GC_LeashAnimalHealth", 60f, 90f), ("GC_LeashAnimalDamage", 50f, 80f), ("GC_LeashBondReveal", 35f, 35f), ("GC_LeashRange", 8f, 12f) }),
            ("GC_HelsChain", "Mythic", "hel", "defeated_frozenking_p3", "", new[] { ("GC_LeashReap", 10f, 10f), ("GC_LeashSpiritBite", 12f, 12f), ("GC_LeashAnimalDamage", 60f, 90f), ("GC_LeashLifeSteal", 8f, 8f), ("GC_LeashFearless", 1f, 1f) }),
            ("GC_NornsThread", "Ancient", "norns", "defeated_frozenking_p3", "", new[] { ("GC_LeashFate", 1f, 1f), ("GC_LeashUnbreakable", 1f, 1f), ("GC_LeashRange", 19f, 25f), ("GC_LeashRevive", 12f, 12f), ("GC_LeashEvade", 31f, 31f), ("GC_LeashObedience", 100f, 100f) }),
            ("GC_GeriAndFreki", "Legendary", "geri", "defeated_dragon", "Wolf", new[] { ("GC_LeashKinWolf", 40f, 60f), ("GC_LeashPackPeace", 1f, 1f), ("GC_LeashAnimalAttackSpeed", 30f, 50f) }),
            ("GC_SaehrimnirsRope", "Legendary", "saehrimnir", "defeated_bonemass", "Boar", new[] { ("GC_LeashKinBoar", 40f, 60f), ("GC_LeashForage", 300f, 300f), ("GC_LeashAnimalRegen", 2f, 3f) }),
            ("GC_AudhumlasTether", "Legendary", "audhumla", "defeated_goblinking", "Lox", new[] { ("GC_LeashKinLox", 40f, 60f), ("GC_LeashCarrier", 200f, 200f), ("GC_LeashAnimalHealth", 30f, 50f) }),
            ("GC_NidhoggsReins", "Legendary", "nidhogg", "defeated_fader", "Asksvin", new[] { ("GC_LeashKinAsksvin", 40f, 60f), ("GC_LeashFireWalker", 1f, 1f), ("GC_LeashFireBite", 8f, 10f) }),
            ("GC_EikthyrnirsAntlers", "Legendary", "eikthyrnir", "defeated_frozenking_p3", "Moose", new[] { ("GC_LeashKinMoose", 40f, 60f), ("GC_LeashAntlers", 30f, 30f), ("GC_LeashStaggerPower", 15f, 20f) }),
            ("GC_BjarkisFetter", "Legendary", "bjarki", "defeated_bonemass", "Bjorn", new[] { ("GC_LeashKinBear", 50f, 80f), ("GC_LeashBearGuard", 10f, 10f), ("GC_LeashAnimalHealth", 30f, 50f) }),
        };

        /// <summary>
        /// (id, kind, key, boss, effects) for the further whistle uniques, registered like
        /// WhistleUniques.
        /// </summary>
        private static readonly (string, string, string, string, (string, float, float)[])[] MoreWhistleUniques =
        {
            ("GC_HuldrasLure", "Legendary", "huldra", "defeated_queen", new[] { ("GC_LeashWhistleLure", 15f, 15f), ("GC_LeashAnimalHealth", 13f, 20f), ("GC_LeashDeter", 3f, 3f) }),
            ("GC_EirsSong", "Legendary", "eir", "defeated_fader", new[] { ("GC_LeashWhistleSong", 15f, 15f), ("GC_LeashLifeSteal", 3f, 3f) }),
            ("GC_RansNet", "Legendary", "ran", "defeated_frozenking_p3", new[] { ("GC_LeashWhistleNet", 60f, 60f), ("GC_LeashFrostBite", 8f, 8f) }),
            ("GC_FenrirsHowl", "Mythic", "fenrir", "defeated_fader", new[] { ("GC_LeashWhistlePack", 8f, 8f) }),
            ("GC_HermodsCall", "Mythic", "hermod", "defeated_frozenking_p3", new[] { ("GC_LeashWhistleWake", 1f, 1f), ("GC_LeashWhistleRally", 25f, 25f) }),
            ("GC_GinnungagapsEcho", "Ancient", "ginnungagap", "defeated_frozenking_p3", new[] { ("GC_LeashWhistleVoid", 6f, 6f), ("GC_LeashWhistleHall", 15f, 15f) }),
        };

        // (id, kind, key, boss, saddle prefab, effects); ein leerer Sattel gilt für jeden Sattel.
        private static readonly (string, string, string, string, string, (string, float, float)[])[] SaddleUniques =
        {
            ("GC_GranisSaddle", "Legendary", "grani", "defeated_dragon", "", new[] { ("GC_SaddleJump", 1f, 1f), ("GC_SaddleStamina", 40f, 60f) }),
            ("GC_GullfaxisSaddle", "Legendary", "gullfaxi", "defeated_goblinking", "", new[] { ("GC_SaddleFreeRun", 25f, 25f), ("GC_SaddleStaminaRegen", 40f, 60f) }),
            ("GC_BlodughofisSaddle", "Legendary", "blodughofi", "defeated_fader", "", new[] { ("GC_SaddleFireproof", 1f, 1f), ("GC_SaddleStaminaSave", 20f, 35f) }),
            ("GC_HildisvinisSaddle", "Mythic", "hildisvini", "defeated_queen", "", new[] { ("GC_SaddleWarMount", 1f, 1f), ("GC_SaddleStamina", 55f, 80f), ("GC_LeashAnimalHealth", 50f, 80f) }),
            ("GC_SvadilfarisSaddle", "Mythic", "svadilfari", "defeated_fader", "", new[] { ("GC_SaddleTrample", 60f, 60f), ("GC_LeashSteadfast", 1f, 1f), ("GC_SaddleStaminaSave", 30f, 45f) }),
            ("GC_AllfathersSaddle", "Ancient", "allfather", "defeated_frozenking_p3", "", new[] { ("GC_SaddleSkyRide", 1f, 1f), ("GC_LeashAnimalSpeed", 30f, 30f), ("GC_SaddleStamina", 75f, 100f) }),
            ("GC_HerdSaddle", "Legendary", "herdsaddle", "defeated_goblinking", "SaddleLox", new[] { ("GC_SaddleHerdPeace", 1f, 1f), ("GC_SaddleStamina", 40f, 60f) }),
            ("GC_SparkSaddle", "Legendary", "sparksaddle", "defeated_fader", "SaddleAsksvin", new[] { ("GC_SaddleSprint", 3f, 3f), ("GC_SaddleStaminaRegen", 40f, 60f) }),
            ("GC_BerserkerSaddle", "Legendary", "berserksaddle", "defeated_bonemass", "GC_SaddleBjorn", new[] { ("GC_SaddleBerserk", 30f, 30f), ("GC_LeashAnimalHealth", 30f, 50f) }),
            ("GC_DeathRideSaddle", "Legendary", "deathsaddle", "defeated_goblinking", "GC_SaddleUnbjorn", new[] { ("GC_SaddleDeathRide", 50f, 50f), ("GC_SaddleStaminaSave", 20f, 35f) }),
        };

        /// <summary>
        /// Saddle prefab mapped to creatures that drop it at 1 in 200, written by AppendSaddleLoot.
        /// </summary>
        private static readonly (string, string[])[] SaddleLoot =
        {
            ("SaddleLox", new[] { "Tier5Mob", "Tier6EliteMob" }),
            ("SaddleAsksvin", new[] { "Tier7Mob", "Tier8EliteMob" }),
            ("GC_SaddleBjorn", new[] { "Tier3Mob", "Tier3EliteMob" }),
            ("GC_SaddleUnbjorn", new[] { "Tier5Mob", "Tier6EliteMob" }),
        };

        private static void RegisterUniques(ref int effects, ref int uniques, ref int whistles, out int saddles)
        {
            // Art-gebundene Unikate verlangen Leine, Boss und eine freigeschaltete Tierart.
            foreach ((string id, string kind, string key, string boss, string species, (string, float, float)[] list) in MoreUniques)
            {
                // Only uniques bound to a species need an extra kin requirement. The others reuse
                // the boss requirement from Register.
                if (species.Length > 0)
                {
                    // Same rank rule as the boss requirements: unlisted bosses need rank 2.
                    int rank = LeashRankAfter.TryGetValue(boss, out int r) ? r : 2;
                    string needed = species;
                    // Kin callback: a leash of sufficient rank, the boss key, and the species
                    // enabled when SpeciesEnabled is set.
                    Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> withKin =
                        (item, mi, eType, lootRoll, augRoll, runeRoll) =>
                            item != null && Plugin.IsLeash(item, out Tier gt) && gt.Rank >= rank && BossDefeated(boss) && (SpeciesEnabled == null || SpeciesEnabled(needed));
                    Call("RegisterMagicEffectRequirement", KinRequirement(boss, species), withKin);
                }
            }

            foreach ((string id, string kind, string key, string boss, string saddle, (string, float, float)[] list) in SaddleUniques)
            {
                // Copies that each callback captures for its own entry.
                string bossKey = boss;
                string saddleName = saddle;
                // An empty saddle name accepts any saddle. Otherwise the item's drop prefab name
                // must match exactly; GC_HerdSaddle, for example, needs SaddleLox.
                Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> withBoss =
                    (item, mi, eType, lootRoll, augRoll, runeRoll) =>
                        item != null && Saddles.IsSaddle(item) && BossDefeated(bossKey)
                        && (saddleName.Length == 0 || (item.m_dropPrefab != null && item.m_dropPrefab.name == saddleName));
                Call("RegisterMagicEffectRequirement", SaddleBossRequirement(boss, saddle), withBoss);
            }

            // Adds the unique-only specials to the effect tally that Register started.
            foreach (Effect e in UniqueSpecials)
            {
                effects += Call("AddMagicEffect", EffectJson(e)) == null ? 0 : 1;
            }

            foreach ((string id, string kind, string key, string boss, string species, (string, float, float)[] list) in MoreUniques)
            {
                // Kin-bound uniques cite their kin name, and the others cite the boss name
                // Register already added.
                string req = species.Length > 0 ? KinRequirement(boss, species) : BossRequirement(boss);
                uniques += Call("AddLegendaryItem", kind, UniqueJson(id, key, req, list)) == null ? 0 : 1;
            }

            foreach ((string id, string kind, string key, string boss, (string, float, float)[] list) in MoreWhistleUniques)
            {
                // Like the first whistle uniques, these pass their effect count as
                // GuaranteedEffectCount.
                whistles += Call("AddLegendaryItem", kind, UniqueJson(id, key, WhistleBossRequirement(boss), list, list.Length)) == null ? 0 : 1;
            }

            int saddleUniques = 0;
            foreach ((string id, string kind, string key, string boss, string saddle, (string, float, float)[] list) in SaddleUniques)
            {
                // Saddle uniques keep the default count of -1 and are tallied separately.
                saddleUniques += Call("AddLegendaryItem", kind, UniqueJson(id, key, SaddleBossRequirement(boss, saddle), list)) == null ? 0 : 1;
            }
            saddles = saddleUniques;
        }

        private static bool ApplyUnique(BondStats stats, string type, float v)
        {
            // Returns whether the type was known. Apply ignores the result, so unknown types
            // change nothing.
            switch (type)
            {
                case "GC_LeashFertility": stats.Fertility = Math.Max(stats.Fertility, v); break;
                case "GC_LeashFetch": stats.Fetch = true; break;
                // Summed and capped at 75.
                case "GC_LeashGuard": stats.Guard = Math.Min(75f, stats.Guard + v); break;
                case "GC_LeashWisdom": stats.Wisdom += v; break;
                case "GC_LeashReap": stats.Reap += v; break;
                case "GC_LeashFate": stats.Fate = true; break;
                // Values from kin effects sum into one bonus, while the species comes from the
                // last kin effect read.
                case "GC_LeashKinWolf": stats.KinSpecies = "Wolf"; stats.KinBonus += v; break;
                case "GC_LeashKinBoar": stats.KinSpecies = "Boar"; stats.KinBonus += v; break;
                case "GC_LeashKinLox": stats.KinSpecies = "Lox"; stats.KinBonus += v; break;
                case "GC_LeashKinAsksvin": stats.KinSpecies = "Asksvin"; stats.KinBonus += v; break;
                case "GC_LeashKinMoose": stats.KinSpecies = "Moose"; stats.KinBonus += v; break;
                case "GC_LeashKinBear": stats.KinSpecies = "Bjorn"; stats.KinBonus += v; break;
                case "GC_LeashPackPeace": stats.PackPeace = true; break;
                // Smallest positive value wins, as for revive and youth.
                case "GC_LeashForage": stats.Forage = stats.Forage > 0f ? Math.Min(stats.Forage, v) : v; break;
                case "GC_LeashCarrier": stats.Carrier += v; break;
                case "GC_LeashFireWalker": stats.FireWalker = true; break;
                case "GC_LeashAntlers": stats.Antlers = Math.Min(75f, stats.Antlers + v); break;
                case "GC_LeashBearGuard": stats.BearGuard = Math.Max(stats.BearGuard, v); break;
                case "GC_LeashWhistleLure": stats.Lure = Math.Max(stats.Lure, v); break;
                case "GC_LeashWhistleSong": stats.Song += v; break;
                // Largest value, capped at 90.
                case "GC_LeashWhistleNet": stats.Net = Math.Min(90f, Math.Max(stats.Net, v)); break;
                case "GC_LeashWhistlePack": stats.Pack += v; break;
                case "GC_LeashWhistleWake": stats.Wake = true; break;
                case "GC_LeashWhistleVoid": stats.Void = Math.Max(stats.Void, v); break;
                case "GC_SaddleJump": stats.MountJump = true; break;
                case "GC_SaddleFreeRun": stats.MountFreeRun = Math.Max(stats.MountFreeRun, v); break;
                case "GC_SaddleFireproof": stats.MountFireproof = true; break;
                case "GC_SaddleWarMount": stats.MountAttack = true; break;
                case "GC_SaddleTrample": stats.MountTrample += v; break;
                // Sky ride also turns on jumping.
                case "GC_SaddleSkyRide": stats.MountSkyRide = true; stats.MountJump = true; break;
                case "GC_SaddleHerdPeace": stats.MountHerdPeace = true; break;
                case "GC_SaddleSprint": stats.MountSprint = Math.Max(stats.MountSprint, v); break;
                case "GC_SaddleBerserk": stats.MountBerserk += v; break;
                case "GC_SaddleDeathRide": stats.MountDeathRide = Math.Min(90f, stats.MountDeathRide + v); break;
                default: return false;
            }
            return true;
        }

        private static System.Collections.Generic.IEnumerable<string> UniqueLocalizationKeys()
        {
            // Keys for the unique-only specials and the further uniques, yielded at the end of
            // LocalizationKeys.
            foreach (Effect e in UniqueSpecials)
            {
                yield return "gc_me_" + e.Key;
                yield return "gc_me_" + e.Key + "_desc";
            }
            foreach ((string, string, string, string, string, (string, float, float)[]) u in MoreUniques)
            {
                string key = u.Item3;
                yield return "gc_leg_" + key;
                yield return "gc_leg_" + key + "_desc";
            }
            foreach ((string, string, string, string, (string, float, float)[]) u in MoreWhistleUniques)
            {
                // Item3 is the localisation key for whistle and saddle uniques too.
                yield return "gc_leg_" + u.Item3;
                yield return "gc_leg_" + u.Item3 + "_desc";
            }
            foreach ((string, string, string, string, string, (string, float, float)[]) u in SaddleUniques)
            {
                yield return "gc_leg_" + u.Item3;
                yield return "gc_leg_" + u.Item3 + "_desc";
            }
        }

        /// <summary>
        /// Writes one table object per creature for each saddle, with Drops 199 against 1 and star
        /// scaling off, and advances the shared comma counter.
        /// </summary>
        private static void AppendSaddleLoot(System.Text.StringBuilder sb, ref int tables)
        {
            foreach ((string prefab, string[] creatures) in SaddleLoot)
            {
                // Looks saddles up through Jotunn's PrefabManager rather than Exists, since Exists
                // only knows leash and whistle tiers.
                if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab) == null) continue;
                foreach (string creature in creatures)
                {
                    // Saddle loot never uses the mythic slot: only NoLegendaryLoot creatures
                    // differ from the default list.
                    string rarity = NoLegendaryLoot.Contains(creature) ? "[70,22,8,0,0,0]" : "[70,22,7,1,0,0]";
                    sb.Append(tables++ > 0 ? "," : "").Append("{\"Object\":\"").Append(creature)
                        .Append("\",\"LeveledLoot\":[{\"Level\":1,\"Drops\":[[0,199],[1,1]],\"Loot\":[{\"Item\":\"")
                        .Append(prefab).Append("\",\"Weight\":1,\"Rarity\":").Append(rarity).Append("}]}],")
                        .Append("\"StarScaling\":{\"DropChance\":0,\"BonusDrops\":0,\"RarityShift\":0}}");
                }
            }
        }

        // Alle Unikate mit dem Prefab, auf dem sie erzeugt werden.
        internal static IEnumerable<UniqueInfo> AllUniques()
        {
            // Yields every unique with the prefab it is created on. Leash uniques use the leash
            // tier matching their boss rank.
            foreach ((string id, string kind, string key, (string, float, float)[] list) in Uniques)
            {
                // Rank comes from the boss's LeashRankAfter entry, or 2 when either lookup fails.
                int rank = BossFor.TryGetValue(id, out string boss) && LeashRankAfter.TryGetValue(boss, out int r) ? r : 2;
                yield return new UniqueInfo { Id = id, Kind = kind, Key = key, Prefab = LeashPrefab(rank), Effects = list };
            }
            foreach ((string id, string kind, string key, string boss, string species, (string, float, float)[] list) in MoreUniques)
            {
                yield return new UniqueInfo { Id = id, Kind = kind, Key = key, Prefab = LeashPrefab(LeashRankAfter.TryGetValue(boss, out int r) ? r : 2), Effects = list };
            }
            foreach ((string id, string kind, string key, string boss, (string, float, float)[] list) in WhistleUniques.Concat(MoreWhistleUniques))
            {
                // Whistle uniques of both tables use the whistle tier for their boss level, or
                // level 2 when the boss is not listed.
                yield return new UniqueInfo { Id = id, Kind = kind, Key = key, Prefab = WhistlePrefab(WhistleLevelAfter.TryGetValue(boss, out int wl) ? wl : 2), Effects = list };
            }
            foreach ((string id, string kind, string key, string boss, string saddle, (string, float, float)[] list) in SaddleUniques)
            {
                // Saddle uniques without a named prefab are created on SaddleLox.
                yield return new UniqueInfo { Id = id, Kind = kind, Key = key, Prefab = saddle.Length > 0 ? saddle : "SaddleLox", Effects = list };
            }
        }

        private static string LeashPrefab(int rank)
        {
            // First tier with the rank, or else the last tier. Tiers must not be empty.
            return (Plugin.Tiers.FirstOrDefault(t => t.Rank == rank) ?? Plugin.Tiers[Plugin.Tiers.Length - 1]).PrefabName;
        }

        private static string WhistlePrefab(int level)
        {
            // Same fallback for whistles: no tier at that level means the last whistle tier.
            return (Whistles.Tiers.FirstOrDefault(t => t.Level == level) ?? Whistles.Tiers[Whistles.Tiers.Length - 1]).PrefabName;
        }

        // Das Unikat, fertig gewürfelt.
        internal static ItemDrop.ItemData CreateUnique(UniqueInfo unique, int quality, out string error)
        {
            error = "";
            // Needs a connected EpicLoot and a public static CreateMagicItem on the API. Otherwise
            // an error text is returned with a null item.
            MethodInfo method = Available && api != null ? api.GetMethod("CreateMagicItem", BindingFlags.Static | BindingFlags.Public) : null;
            if (method == null)
            {
                error = "EpicLoot 0.15.4 oder neuer fehlt (EpicLoot.API.CreateMagicItem).";
                return null;
            }
            // Index into the rarity order Magic through Ancient. Legendary, and any unknown kind,
            // maps to 3, Mythic to 4, Ancient to 5.
            int rarity = unique.Kind switch
            {
                "Ancient" => 5,
                "Mythic" => 4,
                _ => 3,
            };
            var sb = new System.Text.StringBuilder();
            // The request lists only effect types, so EpicLoot rolls the values itself from the
            // registered unique.
            sb.Append("{\"Prefab\":\"").Append(unique.Prefab).Append("\",\"Rarity\":").Append(rarity)
              .Append(",\"LegendaryID\":\"").Append(unique.Id).Append("\",\"Effects\":[");
            for (int i = 0; i < unique.Effects.Length; i++)
            {
                sb.Append(i > 0 ? "," : "").Append("{\"EffectType\":\"").Append(unique.Effects[i].Item1).Append("\"}");
            }
            sb.Append("]}");
            // The second argument is the error slot. Its content after the call becomes the error
            // text.
            object[] args = new object[] { sb.ToString(), "" };
            ItemDrop.ItemData item = method.Invoke(null, args) as ItemDrop.ItemData;
            if (item == null)
            {
                // A null item with no message gives a generic error text.
                error = args[1] as string ?? "unbekannter Fehler";
                return null;
            }
            // Quality is clamped to between 1 and the item's maximum, which counts as at least 1.
            // Example: 0 gives 1, and 5 with a maximum of 4 gives 4.
            item.m_quality = Mathf.Clamp(quality, 1, Math.Max(1, item.m_shared.m_maxQuality));
            // Durability is set after quality, so it matches the clamped quality's maximum.
            item.m_durability = item.GetMaxDurability();
            return item;
        }

        /// <summary>
        /// Data for one unique as yielded by AllUniques and consumed by CreateUnique. Effects
        /// defaults to an empty array so CreateUnique's loop never meets null.
        /// </summary>
        internal sealed class UniqueInfo
        {
            public string Id = "";
            public string Kind = "";
            public string Key = "";
            public string Prefab = "";
            public (string, float, float)[] Effects = Array.Empty<(string, float, float)>();
        }
    }
}
