/*
 * Harmony patches that hook the game's creature AI, taming, breeding, ragdoll, loot and spawner
 * methods and hand each decision to the Species helpers, mostly by swapping a list, skipping the
 * original or adjusting a result. Loot stacking runs through shared static flags:
 * CharacterDrop.OnDeath opens a window in which Boosted may be raised, SaveLootList records a
 * raised flag on the ragdoll's ZDO, and SpawnLoot reads it back. DropItems can then split drops
 * into full stacks either at death or when the ragdoll later spills its loot. Spawner entry points
 * bump a depth counter so SetLevel can tell wild spawns from other level changes. Each flag and
 * counter is reset in a finalizer, so an exception in the patched method cannot leave it set.
 */
using System;
using System.Collections.Generic;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    internal static class LootStacks
    {
        /// <summary>
        /// ZDO key marking a ragdoll whose saved loot should drop as full stacks; written after
        /// SaveLootList and read before SpawnLoot.
        /// </summary>
        internal static readonly int StackHash = "gc_loot_stacks".GetStableHashCode();
        /// <summary>
        /// These flags are static and shared by every creature, so they only describe the call in
        /// progress.
        /// </summary>
        internal static bool Boosted, InDeath, Spawning;
        /// <summary>
        /// Stacking applies during a death whose drops were boosted, or while a ragdoll flagged at
        /// save time spills its loot.
        /// </summary>
        internal static bool Active => InDeath && Boosted || Spawning;

        /// <summary>
        /// Spawns each entry as instances holding up to one full stack each. For example, 120 of an
        /// item with max stack 50 gives stacks of 50, 50 and 20 as count falls 120, 70, 20, -30.
        /// </summary>
        internal static void Drop(
            List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos,
            float dropArea, bool cheated)
        {
            foreach (var drop in drops)
            {
                if (drop.Key == null) continue;

                var itemDrop = drop.Key.GetComponent<ItemDrop>();
                // Prefabs without ItemDrop, or with a max stack below 1, count as one per
                // instance, which keeps the loop advancing.
                int maxStack = itemDrop != null
                    ? Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize) : 1;
                int count = drop.Value;

                // A count of zero or less spawns nothing for that entry.
                while (count > 0)
                {
                    var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
                    // Scatters each stack within a sphere of radius dropArea around the center.
                    var position = centerPos + UnityEngine.Random.insideUnitSphere * dropArea;
                    var instance = UnityEngine.Object.Instantiate(drop.Key, position, rotation);

                    var instanceDrop = instance.GetComponent<ItemDrop>();
                    if (instanceDrop != null)
                    {
                        // Stamps world level, cheated flag and stack size, then Save stores them
                        // on the new instance.
                        instanceDrop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                        instanceDrop.m_itemData.m_cheated = cheated;
                        instanceDrop.m_itemData.m_stack = Mathf.Min(count, maxStack);
                        instanceDrop.Save();
                    }

                    var body = instance.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        var force = UnityEngine.Random.insideUnitSphere;
                        // Flips any downward component so the loot is pushed upward rather than
                        // into the ground.
                        if (force.y < 0f) force.y = -force.y;
                        body.AddForce(force * 5f, ForceMode.VelocityChange);
                    }

                    count -= maxStack;
                }
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateConsumeItem))]
    internal static class SpeciesConsumePatch
    {
        private static void Prefix(MonsterAI __instance)
        {
            var character = __instance.m_character;
            var kind = Species.Of(character);
            // Species with no food list keep whatever the AI already has.
            if (kind.AllFood.Count == 0) return;

            // Enabled species and any tamed creature get the full list; otherwise only the vanilla
            // foods.
            var list = Species.Enabled(kind) || character != null && character.IsTamed()
                ? kind.AllFood : kind.VanillaFood;

            // Assigns only when the reference differs, since this runs on every consume update.
            if (!ReferenceEquals(__instance.m_consumeItems, list)) __instance.m_consumeItems = list;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate))]
    internal static class SpeciesTamingPatch
    {
        /// <summary>
        /// Returning false skips vanilla TamingUpdate; tamed or missing characters always take the
        /// vanilla path.
        /// </summary>
        private static bool Prefix(Tameable __instance)
        {
            var character = __instance.m_character;
            if (character == null || character.IsTamed()) return true;

            var kind = Species.Of(character);
            // An untamed Unbjorn never makes taming progress.
            if (kind == Species.Unbjorn) return false;
            if (!kind.Optional) return true;
            // Optional species that are disabled make no taming progress.
            if (!Species.Enabled(kind)) return false;

            // Creatures with a MonsterAI use vanilla taming; those without one are driven by
            // AnimalTamingUpdate instead.
            if (__instance.m_monsterAI != null) return true;

            Species.AnimalTamingUpdate(__instance, character);
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    internal static class SpeciesHoverPatch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            var character = __instance.m_character;
            if (character == null || character.IsTamed()) return;

            var kind = Species.Of(character);
            // An empty hover text hides the taming prompt for creatures that cannot be tamed here.
            if (kind == Species.Unbjorn || kind.Optional && !Species.Enabled(kind)) __result = "";
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.Awake))]
    internal static class SpeciesCalmAwakePatch
    {
        private static void Postfix(MonsterAI __instance) => Species.RegisterCalm(__instance);
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class SpeciesCalmPatch
    {
        private static void Prefix(MonsterAI __instance)
        {
            // Only MonsterAIs registered at Awake get the calm update before their AI tick.
            if (Species.Calming.TryGetValue(__instance, out var calm)) Species.CalmUpdate(__instance, calm);
        }
    }

    [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
    internal static class SpeciesGrazePatch
    {
        private static void Postfix(AnimalAI __instance, float dt, bool __result)
        {
            // Grazing runs only when the vanilla UpdateAI returned true.
            if (__result) Species.GrazeUpdate(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
    internal static class SpeciesProcreatePatch
    {
        private static bool Prefix(Procreation __instance)
        {
            var character = __instance.m_character;
            if (character == null) return true;

            var kind = Species.Of(character);
            // Blocks breeding for Unbjorn and for disabled optional species.
            return kind != Species.Unbjorn && (!kind.Optional || Species.Enabled(kind));
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original, so this follows every
        /// Procreate call.
        /// </summary>
        private static void Postfix() => Species.Mutate(Care.Birth);
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
    internal static class SpeciesBearAtePatch
    {
        private static void Postfix(Tameable __instance, ItemDrop item) => Species.OnAte(__instance, item);
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
    internal static class SpeciesFoodTamingPatch
    {
        private static void Prefix(Tameable __instance, ref float time)
        {
            // Only untamed creatures (or ones with no character) get their remaining taming time
            // scaled.
            if (__instance.m_character == null || !__instance.m_character.IsTamed())
                time *= Species.FoodTaming(__instance);
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy),
        new[] { typeof(Character), typeof(Character) })]
    internal static class SpeciesEnemyPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
            => Species.EnemyRules(a, b, ref __result);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class SpeciesHostilePatch
    {
        private static void Prefix(Character __instance, HitData hit)
            => Species.MarkHostile(__instance, hit);
    }

    internal static class SpeciesYoungRagdoll
    {
        internal static void Shrink(Character character, Ragdoll ragdoll)
        {
            // Acts only on ragdolls of names listed in YoungScale.
            if (ragdoll == null || !Species.YoungScale.TryGetValue(character.m_name, out float scale))
                return;

            var transform = ragdoll.transform;
            // A ragdoll more than 10% larger than its character is taken as unscaled; for example,
            // with a character at 0.5 a ragdoll at 1.0 exceeds 0.55 and is multiplied by scale.
            if (transform.localScale.x > character.transform.localScale.x * 1.1f)
                transform.localScale *= scale;

            var rootView = ragdoll.GetComponent<ZNetView>();
            // The final x scale is stored even when no shrink was needed.
            if (rootView != null && rootView.IsValid())
                rootView.GetZDO().Set(GcKeys.RagdollScaleHash, transform.localScale.x);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated))]
    internal static class SpeciesCubRagdollPatch
    {
        private static void Postfix(Humanoid __instance, Ragdoll ragdoll) => SpeciesYoungRagdoll.Shrink(__instance, ragdoll);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnRagdollCreated))]
    internal static class SpeciesYoungRagdollPatch
    {
        private static void Postfix(Character __instance, Ragdoll ragdoll)
        {
            // Humanoids are left to the Humanoid patch so each ragdoll is shrunk by only one of
            // them.
            if (!(__instance is Humanoid)) SpeciesYoungRagdoll.Shrink(__instance, ragdoll);
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class SpeciesLootPatch
    {
        /// <summary>
        /// LevelLoot receives the generated drop list and may change it.
        /// </summary>
        private static void Postfix(
            CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            => Species.LevelLoot(__instance, __result);
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    internal static class SpeciesLootDeathPatch
    {
        /// <summary>
        /// Opens the death window with Boosted cleared so a previous creature's value cannot carry
        /// over.
        /// </summary>
        private static void Prefix() { LootStacks.InDeath = true; LootStacks.Boosted = false; }
        /// <summary>
        /// The finalizer closes the window even if OnDeath throws.
        /// </summary>
        private static void Finalizer() { LootStacks.InDeath = false; LootStacks.Boosted = false; }
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SaveLootList))]
    internal static class SpeciesLootSavePatch
    {
        /// <summary>
        /// Clears Boosted so only a value raised during this save flags the ragdoll.
        /// </summary>
        private static void Prefix() => LootStacks.Boosted = false;

        private static void Postfix(Ragdoll __instance)
        {
            var view = __instance.m_nview;
            // Records the boost on the ragdoll so stacking survives until its loot is spawned.
            if (LootStacks.Boosted && view != null && view.IsValid())
                view.GetZDO().Set(LootStacks.StackHash, true);
        }

        private static void Finalizer() => LootStacks.Boosted = false;
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot))]
    internal static class SpeciesLootSpawnPatch
    {
        private static void Prefix(Ragdoll __instance)
        {
            var view = __instance.m_nview;
            // Spawning follows the ZDO flag for the duration of SpawnLoot; an invalid view means
            // no stacking.
            LootStacks.Spawning = view != null && view.IsValid()
                && view.GetZDO().GetBool(LootStacks.StackHash, false);
        }

        private static void Finalizer() => LootStacks.Spawning = false;
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
    internal static class SpeciesLootDropPatch
    {
        private static bool Prefix(
            List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos,
            float dropArea, bool cheated, bool __runOriginal)
        {
            // A false __runOriginal means an earlier prefix already skipped DropItems, so this one
            // stays out of it.
            if (!__runOriginal || !LootStacks.Active || drops == null) return true;
            LootStacks.Drop(drops, centerPos, dropArea, cheated);
            // Returning false skips vanilla DropItems, which would drop the same entries again.
            return false;
        }
    }

    [HarmonyPatch(typeof(Procreation), nameof(Procreation.MakePregnant))]
    internal static class SpeciesMatePatch
    {
        private static void Postfix(Procreation __instance) => Species.RememberMate(__instance);
    }

    internal static class SpeciesWildSpawn
    {
        /// <summary>
        /// Nesting depth of spawner calls; above zero, SetLevel is treated as a wild spawn.
        /// </summary>
        internal static int Depth;

        /// <summary>
        /// Clamped at zero so an unbalanced Leave cannot push the counter negative.
        /// </summary>
        internal static void Leave() => Depth = Math.Max(0, Depth - 1);
    }

    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
    internal static class SpeciesWildSpawnSystemPatch
    {
        private static void Prefix() => SpeciesWildSpawn.Depth++;
        /// <summary>
        /// Returning __exception unchanged rethrows it, while the depth is still restored.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            SpeciesWildSpawn.Leave();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    internal static class SpeciesWildCreatureSpawnerPatch
    {
        private static void Prefix() => SpeciesWildSpawn.Depth++;
        private static Exception Finalizer(Exception __exception)
        {
            SpeciesWildSpawn.Leave();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
    internal static class SpeciesWildSpawnAreaPatch
    {
        private static void Prefix() => SpeciesWildSpawn.Depth++;
        private static Exception Finalizer(Exception __exception)
        {
            SpeciesWildSpawn.Leave();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(TriggerSpawner), nameof(TriggerSpawner.Spawn))]
    internal static class SpeciesWildTriggerSpawnerPatch
    {
        private static void Prefix() => SpeciesWildSpawn.Depth++;
        private static Exception Finalizer(Exception __exception)
        {
            SpeciesWildSpawn.Leave();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
    internal static class SpeciesWildLevelPatch
    {
        private static void Prefix(Character __instance, ref int level)
        {
            // Only levels set while a spawner call is in progress go through WildLevel.
            if (SpeciesWildSpawn.Depth > 0 && __instance != null)
                level = Species.WildLevel(__instance, level);
        }
    }

}
