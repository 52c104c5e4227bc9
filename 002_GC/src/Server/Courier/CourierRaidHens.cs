/*
 * Builds a fighting chicken prefab and a raid event that spawns it. The prefab is a clone of the
 * vanilla hen, turned into a Humanoid that carries the boar's default items and boar AI settings.
 * Harmony patches register the event and make these hens hostile only to players. Another patch
 * replaces their attack with Peck. Init must subscribe before Jotunn raises
 * OnVanillaPrefabsAvailable, and AddEvent only adds the event once prefab has been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Courier
{
    // Hühner-Raid: eine Henne als kampffähiges Monster mit dem Angriff des Wildschweins,
    // dazu ein eigenes Ereignis, das nur der Karren startet.
    internal static class RaidHens
    {
        /// <summary>
        /// Its stable hash, stored in every spawned instance's ZDO, is what Is compares against.
        /// </summary>
        internal const string Prefab    = "GC_RaidHen";
        /// <summary>
        /// Raids asks for this event by name and also keeps it out of its random choice.
        /// </summary>
        internal const string EventName  = "gc_hen_raid";

        /// <summary>
        /// Stays null until CreatePrefab succeeds; AddEvent does nothing while it is null.
        /// </summary>
        private static GameObject prefab;

        internal static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreatePrefab;
        }

        private static void CreatePrefab()
        {
            // Unsubscribing first means a later firing of the event does not try to clone a second
            // prefab under the same name.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefab;
            try
            {
                var boar = PrefabManager.Instance.GetPrefab("Boar");
                var hen  = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Hen");
                if (hen == null || boar == null)
                {
                    CourierAnchor.Log.LogWarning("Kampfhühner: Henne oder Wildschwein fehlt, der Hühner-Raid entfällt.");
                    return;
                }

                // Der Raid ist ein kurzes Ereignis, keine Zucht: ohne Zähmen, Vermehrung,
                // Wachstum und eigene Beute.
                foreach (var unwanted in new[] { typeof(Tameable), typeof(Procreation), typeof(CharacterDrop), typeof(Growup), typeof(EggGrow) })
                {
                    // GetComponents with a type also returns components of derived types, and
                    // every match is removed.
                    foreach (var component in hen.GetComponents(unwanted))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }

                var counterpart = boar.GetComponent<Character>();
                var wild        = boar.GetComponent<Humanoid>();
                var boarAi      = boar.GetComponent<MonsterAI>();
                var humanoid    = MakeHumanoid(hen);
                var henAi       = hen.GetComponent<MonsterAI>();
                // On failure the half-built clone is destroyed, and prefab stays null so no event
                // is added.
                if (humanoid == null || henAi == null || wild == null || boarAi == null)
                {
                    CourierAnchor.Log.LogWarning("Kampfhühner: Henne lässt sich nicht kampffähig machen, der Hühner-Raid entfällt.");
                    UnityEngine.Object.DestroyImmediate(hen);
                    return;
                }

                humanoid.m_name    = "$gc_raidhen";
                // Faction comes from the boar, or falls back to ForestMonsters, and health is the
                // larger of the two values. If the hen had 5 and the boar 10, the raid hen would
                // get 10.
                humanoid.m_faction = counterpart != null ? counterpart.m_faction : Character.Faction.ForestMonsters;
                humanoid.m_health  = counterpart != null ? Mathf.Max(humanoid.m_health, counterpart.m_health) : humanoid.m_health;
                // Angriff des Wildschweins, keine zufällige Ausrüstung.
                humanoid.m_defaultItems   = wild.m_defaultItems;
                // Empty random gear arrays leave the boar's default items as the only weapons the
                // hen is given.
                humanoid.m_randomWeapon   = Array.Empty<GameObject>();
                humanoid.m_randomArmor    = Array.Empty<GameObject>();
                humanoid.m_randomShield   = Array.Empty<GameObject>();
                humanoid.m_randomSets     = Array.Empty<Humanoid.ItemSet>();
                humanoid.m_tolerateWater  = true;

                henAi.m_enableHuntPlayer  = true;
                // Spieler jagen, keine Bauten angreifen.
                henAi.m_attackPlayerObjects = false;
                // Ranges take the boar's value but never less than the floor; a boar view range of
                // 20 becomes 30.
                henAi.m_viewRange   = Mathf.Max(boarAi.m_viewRange, 30f);
                henAi.m_hearRange   = Mathf.Max(boarAi.m_hearRange, 30f);
                henAi.m_alertRange  = Mathf.Max(boarAi.m_alertRange, 20f);
                // A low-health threshold of 0 never triggers, and together with the next flags the
                // hen neither flees nor avoids fire.
                henAi.m_fleeIfLowHealth          = 0f;
                henAi.m_fleeIfNotAlerted         = false;
                henAi.m_fleeIfHurtWhenTargetCantBeReached = false;
                henAi.m_avoidFire                = false;
                henAi.m_afraidOfFire             = false;
                // An empty list means the hen is never drawn to eat items on the ground.
                henAi.m_consumeItems             = new List<ItemDrop>();
                // Circling, interception, chase distance and attack interval are all taken from
                // the boar so the hen pursues like one.
                henAi.m_circleTargetInterval     = boarAi.m_circleTargetInterval;
                henAi.m_circleTargetDuration     = boarAi.m_circleTargetDuration;
                henAi.m_circleTargetDistance     = boarAi.m_circleTargetDistance;
                henAi.m_interceptTimeMin         = boarAi.m_interceptTimeMin;
                henAi.m_interceptTimeMax         = boarAi.m_interceptTimeMax;
                henAi.m_maxChaseDistance         = boarAi.m_maxChaseDistance;
                henAi.m_minAttackInterval        = boarAi.m_minAttackInterval;

                // The prefab is stored only after registration, so AddEvent never sees an
                // unregistered prefab.
                PrefabManager.Instance.AddPrefab(new CustomPrefab(hen, false));
                prefab = hen;
                CourierAnchor.Log.LogInfo($"Kampfhühner: {Prefab} angelegt (Leben {humanoid.m_health:0}, Angriff des Wildschweins).");
            }
            catch (Exception error)
            {
                // Any exception leaves prefab null, which later skips adding the raid event.
                CourierAnchor.Log.LogWarning("Kampfhühner: nicht angelegt: " + error);
            }
        }

        // Ist die Henne schon ein Humanoid, bleibt sie es. Sonst werden die Felder des
        // Character in einen neuen Humanoid kopiert und der alte Character entfernt.
        private static Humanoid MakeHumanoid(GameObject hen)
        {
            var character = hen.GetComponent<Character>();
            if (character == null) return null;
            if (character is Humanoid own) return own;

            var humanoid = hen.AddComponent<Humanoid>();
            // The loop walks from Character up its base types and stops before MonoBehaviour, so
            // Unity's own component fields are not copied. DeclaredOnly copies each level's fields
            // once, private ones included. Fields declared in Humanoid itself keep their defaults,
            // and CreatePrefab sets the ones it needs afterwards.
            for (var type = typeof(Character); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(humanoid, field.GetValue(character));
                }
            }
            // Removing the old component leaves the new Humanoid as the only Character on the
            // object.
            UnityEngine.Object.DestroyImmediate(character);
            return humanoid;
        }

        // Trägt das Ereignis einmal ein; es ist nicht zufällig und startet nur über den Karren.
        internal static void AddEvent(RandEventSystem events)
        {
            // An event of the same name already in the list is not added again, so repeated Awake
            // calls on the list do not duplicate it.
            if (prefab == null || events.m_events.Any(e => e != null && e.m_name == EventName)) return;

            // With m_random false the event never comes up in the game's random roll. Setting
            // every bit of the biome mask lets it match any biome. It lasts 120 seconds over a 96
            // m range.
            var raid = new RandomEvent
            {
                m_name                  = EventName,
                m_enabled               = true,
                m_random                = false,
                m_duration              = 120f,
                m_nearBaseOnly          = false,
                m_pauseIfNoPlayerInArea = true,
                m_eventRange            = 96f,
                m_spawnerDelay          = 2f,
                m_biome                 = (Heightmap.Biome)int.MaxValue,
                m_startMessage          = "$gc_henraid_start",
                m_endMessage            = "$gc_henraid_end",
                m_forceMusic            = "gc_music_battle",
                m_forceEnvironment      = "",
            };
            // Up to 10 hens are alive at once, spawning in groups of 3 to 6 every 3 seconds. They
            // appear 8 to 25 m from the spawn point at levels 1 to 3, at any time of day, in or
            // out of bases.
            raid.m_spawn.Add(new SpawnSystem.SpawnData
            {
                m_name                  = "GC_RaidHens",
                m_enabled               = true,
                m_prefab                = prefab,
                m_biome                 = (Heightmap.Biome)int.MaxValue,
                m_biomeArea             = Heightmap.BiomeArea.Everything,
                m_maxSpawned            = 10,
                m_spawnInterval         = 3f,
                m_spawnChance           = 100f,
                m_spawnDistance         = 4f,
                m_spawnRadiusMin        = 8f,
                m_spawnRadiusMax        = 25f,
                m_groupSizeMin          = 3,
                m_groupSizeMax          = 6,
                m_groupRadius           = 4f,
                m_spawnAtDay            = true,
                m_spawnAtNight          = true,
                m_minAltitude           = 0f,
                m_maxAltitude           = 1000f,
                m_maxTilt               = 45f,
                m_inForest              = true,
                m_outsideForest         = true,
                m_canSpawnCloseToPlayer = true,
                m_insidePlayerBase      = true,
                m_huntPlayer            = true,
                m_groundOffset          = 0.5f,
                m_minLevel              = 1,
                m_maxLevel              = 3,
            });
            events.m_events.Add(raid);
        }

        /// <summary>
        /// A null character, view or ZDO counts as not a raid hen; otherwise the ZDO's prefab hash
        /// decides.
        /// </summary>
        internal static bool Is(Character character)
        {
            var nview = character != null ? character.m_nview : null;
            var zdo   = nview != null ? nview.GetZDO() : null;
            return zdo != null && zdo.GetPrefab() == PrefabHash;
        }

        // Der Angriff einer Raid-Henne: Treffer mit der Waffe und ein Sprung auf den Spieler zu.
        internal static bool Peck(Humanoid hen, Character target)
        {
            var weapon = hen.GetCurrentWeapon();
            var ai     = hen.GetBaseAI() as MonsterAI;
            // The explicit target wins; otherwise the AI's current target is used. Any non-player,
            // dead victim or dead hen makes the attack fail.
            var victim = target != null ? target : ai != null ? ai.m_targetCreature : null;
            if (weapon == null || victim == null || !victim.IsPlayer() || victim.IsDead() || hen.IsDead()) return false;

            // Reach is the weapon's AI range plus both radii plus 0.4, compared against full 3D
            // distance. A range of 1.5 with radii 0.5 and 0.3 gives 2.7 m.
            var range  = weapon.m_shared.m_aiAttackRange + victim.GetRadius() + hen.GetRadius() + 0.4f;
            var toward = victim.transform.position - hen.transform.position;
            if (toward.magnitude > range) return false;

            // Attack time and combat timers are reset as a normal attack would reset them, so
            // interval checks see that an attack happened.
            weapon.m_lastAttackTime = Time.time;
            hen.m_timeSinceLastAttack = 0f;
            hen.m_lastCombatTimer = 0f;

            var hit = new HitData();
            hit.m_damage = weapon.GetDamage();
            // Damage grows by half per level above 1, so level 1 gives ×1 and level 3 gives 1 + 2
            // × 0.5 = ×2.
            hit.m_damage.Modify(1f + Mathf.Max(0, hen.GetLevel() - 1) * 0.5f);
            hit.m_point             = victim.GetCenterPoint();
            hit.m_dir               = toward.normalized;
            hit.m_pushForce         = weapon.m_shared.m_attackForce;
            hit.m_backstabBonus     = weapon.m_shared.m_backstabBonus;
            hit.m_toolTier          = (short)weapon.m_shared.m_toolTier;
            hit.m_staggerMultiplier = 1f;
            hit.m_blockable         = weapon.m_shared.m_blockable;
            hit.m_dodgeable         = weapon.m_shared.m_dodgeable;
            hit.m_skill             = weapon.m_shared.m_skillType;
            hit.m_skillLevel        = hen.GetSkillLevel(weapon.m_shared.m_skillType);
            hit.m_itemLevel         = (short)weapon.m_quality;
            // A chance of 1 or more always applies the status effect, otherwise a random roll
            // decides; a hash of 0 means no effect.
            hit.m_statusEffectHash  = weapon.m_shared.m_attackStatusEffect != null
                && (weapon.m_shared.m_attackStatusEffectChance >= 1f || UnityEngine.Random.value < weapon.m_shared.m_attackStatusEffectChance)
                ? weapon.m_shared.m_attackStatusEffect.NameHash() : 0;
            hit.m_hitType           = HitData.HitType.EnemyHit;
            // Setting the attacker lets Character.Damage patches, such as the guard damage patch,
            // see who dealt the hit.
            hit.SetAttacker(hen);
            victim.Damage(hit);

            var body = hen.m_body;
            // VelocityChange adds 3.2 up and 2.2 toward the target regardless of mass, giving the
            // hop.
            if (body != null) body.AddForce(Vector3.up * 3.2f + toward.normalized * 2.2f, ForceMode.VelocityChange);

            // Gackern höchstens alle anderthalb Sekunden je Henne.
            var handle = hen.GetInstanceID();
            // Keyed by Unity instance ID; a hen that clucked less than 1.5 seconds ago stays
            // silent.
            if (!LastCluck.TryGetValue(handle, out var last) || Time.time - last > 1.5f)
            {
                LastCluck[handle] = Time.time;
                Show.Local(UnityEngine.Random.value < 0.5f ? "sfx_chicken_idle_wingflap" : "sfx_chicken_hurt", hen.transform.position, Quaternion.identity, 1f, null, 20f);
            }
            // Clearing past 200 entries bounds the map, and at worst lets a hen cluck early once.
            if (LastCluck.Count > 200) LastCluck.Clear();
            return true;
        }

        private static readonly Dictionary<int, float> LastCluck = new();
        /// <summary>
        /// Computed once with the same stable hash the game uses for prefab names in ZDOs.
        /// </summary>
        private static readonly int PrefabHash = Prefab.GetStableHashCode();
    }

    [HarmonyPatch(typeof(RandEventSystem), "Awake")]
    internal static class RaidHenEventPatch
    {
        /// <summary>
        /// Exceptions are caught and logged so the original Awake is not disturbed.
        /// </summary>
        private static void Postfix(RandEventSystem __instance)
        {
            try { RaidHens.AddEvent(__instance); }
            catch (Exception error) { CourierAnchor.Log.LogWarning("Kampfhühner: Raid nicht eingetragen: " + error.Message); }
        }
    }

    // Raid-Hühner sind nur Spielern feind, und nur Spieler ihnen.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    internal static class RaidHenEnemyPatch
    {
        // Only narrows a true result, never turns false into true. A hen is an enemy only of
        // players, and two hens are not enemies.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!__result || a == null || b == null) return;
            if (RaidHens.Is(a)) { __result = b.IsPlayer(); return; }
            if (RaidHens.Is(b)) { __result = a.IsPlayer(); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class RaidHenAttackPatch
    {
        /// <summary>
        /// High priority lets this prefix run early. Returning false skips the original
        /// StartAttack, and __result carries Peck's outcome.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Humanoid __instance, Character target, ref bool __result)
        {
            // Characters that are not raid hens go through the original attack unchanged.
            if (!RaidHens.Is(__instance)) return true;
            try { __result = RaidHens.Peck(__instance, target); }
            catch (Exception error) { __result = false; CourierAnchor.Log.LogWarning("Kampfhühner: Angriff: " + error.Message); }
            return false;
        }
    }
}
