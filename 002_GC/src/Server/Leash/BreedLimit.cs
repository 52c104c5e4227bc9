/*
 * Scales the game's breeding check for tamed animals. Before Procreation counts, Apply counts
 * nearby animals of the same kind and their offspring, with leashed or tied ones at a reduced
 * weight, and compares that count with the scaled limit. The result goes into m_maxCreatures as an
 * all-or-nothing value, so the game's own check passes or fails; the patch around Procreate puts
 * the original value back afterwards. Hens use their own three settings. LogLimits lists the
 * resulting limits per breeding prefab.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using GC.Shared;
using UnityEngine;

namespace GC.Server.Leash;

// A creature held on a leash or tied to a post counts only for the configured share,
// every other one counts fully.
internal static class BreedLimit
{
    /// <summary>
    /// Hashed once; OnLeash reads these keys from each animal's ZDO.
    /// </summary>
    private static readonly int LeashHolderHash = "gc_leash_holder".GetStableHashCode();
    private static readonly int LeashTiedHash = "gc_leash_tied".GetStableHashCode();

    // matched by name against the loaded creature prefab, not by class
    private const string ChickenPrefab = "Hen";

    /// <summary>
    /// Synced settings bound by Init; the other methods read them, so Init must run first.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> LimitFactor;
    internal static ConfigEntry<float> RadiusFactor;
    internal static ConfigEntry<float> LeashedCount;
    internal static ConfigEntry<float> ChickenLimitFactor;
    internal static ConfigEntry<float> ChickenRadiusFactor;
    internal static ConfigEntry<float> ChickenLeashedCount;

    internal static void Init(ConfigFile Config)
    {
        Enabled = Gc.BindSynced(Config, "9 - Breeding", "Enabled", true,
            "Eigene Zuchtgrenze: Valheim lässt Tiere nur Junge bekommen, solange im Umkreis " +
            "nicht zu viele ihrer Art stehen (z. B. 4 Wölfe in 10 m; Junge und wilde Tiere zählen mit). " +
            "Aus: wie Valheim.");
        LimitFactor = Gc.BindSynced(Config, "9 - Breeding", "LimitFactor", 1.5f,
            "Faktor auf Valheims Grenze je Tierart (1,5: aus 4 Wölfen werden 6). Nicht für Hühner.",
            new AcceptableValueRange<float>(0.5f, 5.0f));
        RadiusFactor = Gc.BindSynced(Config, "9 - Breeding", "RadiusFactor", 1.0f,
            "Faktor auf Valheims Umkreis, in dem gezählt wird (1 = wie Valheim, z. B. 10 m bei Wölfen). Nicht für Hühner.",
            new AcceptableValueRange<float>(0.25f, 3.0f));
        LeashedCount = Gc.BindSynced(Config, "9 - Breeding", "LeashedCount", 0.5f,
            "So viel zählt ein Tier an einer Leine oder an einem Pfosten (0,5 = halb, 1 = voll wie Valheim). Nicht für Hühner.",
            new AcceptableValueRange<float>(0.0f, 1.0f));
        ChickenLimitFactor = Gc.BindSynced(Config, "9 - Breeding", "ChickenLimitFactor", 1.0f,
            "Hühner: Faktor auf Valheims Grenze (gezählt werden Hennen und gelegte Eier). 1 = wie Valheim.",
            new AcceptableValueRange<float>(0.5f, 5.0f));
        ChickenRadiusFactor = Gc.BindSynced(Config, "9 - Breeding", "ChickenRadiusFactor", 1.0f,
            "Hühner: Faktor auf Valheims Umkreis. 1 = wie Valheim.",
            new AcceptableValueRange<float>(0.25f, 3.0f));
        ChickenLeashedCount = Gc.BindSynced(Config, "9 - Breeding", "ChickenLeashedCount", 1.0f,
            "Hühner: so viel zählt eine Henne an einer Leine oder an einem Pfosten. 1 = wie Valheim.",
            new AcceptableValueRange<float>(0.0f, 1.0f));
    }

    // before Procreation counts: decides with the scaled limit and range whether breeding is allowed
    internal static void Apply(Procreation procreation)
    {
        try
        {
            if (!Enabled.Value || ZNetScene.instance == null) return;

            ZNetView view = procreation.m_nview;
            // Only the owner of a tamed, non-pregnant animal decides; in every other case the
            // game's values stay untouched.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (procreation.m_tameable == null || !procreation.m_tameable.IsTamed()) return;
            if (procreation.IsPregnant()) return;

            GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            if (prefab == null) return;

            // the chicken keeps its own values
            bool chicken = prefab.name == ChickenPrefab;
            float limitFactor = chicken ? ChickenLimitFactor.Value : LimitFactor.Value;
            float radiusFactor = chicken ? ChickenRadiusFactor.Value : RadiusFactor.Value;
            float leashed = chicken ? ChickenLeashedCount.Value : LeashedCount.Value;
            // With all three factors at 1 the result would match the game, so m_maxCreatures is
            // left as it is.
            if (Mathf.Approximately(limitFactor, 1.0f) && Mathf.Approximately(radiusFactor, 1.0f)
                && Mathf.Approximately(leashed, 1.0f)) return;

            // The offspring prefab is looked up by name, so young animals of the same kind count
            // toward the limit too.
            GameObject offspring = procreation.m_offspring != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(procreation.m_offspring))
                : null;

            Vector3 center = procreation.transform.position;
            float range = procreation.m_totalCheckRange * radiusFactor;

            // Example: a limit of 4 in 10 m with factor 1.5 gives 6. Three free animals plus two
            // leashed at 0.5 give 4, which is below 6, so the limit becomes int.MaxValue and the
            // game's count cannot block. At 6 or more it becomes 0 and breeding is refused.
            float count = Count(prefab, center, range, leashed) + Count(offspring, center, range, leashed);
            procreation.m_maxCreatures = count < procreation.m_maxCreatures * limitFactor
                ? int.MaxValue : 0;
        }
        catch (System.Exception error)
        {
            // Only the first failure is logged, so an error that repeats on every breeding attempt
            // does not flood the log.
            if (reported) return;
            reported = true;
            ServerPlugin.Log.LogWarning($"Zuchtgrenze: {error}");
        }
    }

    private static bool reported;

    // creatures are counted from BaseAI.BaseAIInstances within range, anything else
    // through the spawn system
    private static float Count(GameObject prefab, Vector3 center, float range, float leashed)
    {
        // A missing offspring counts as zero. Prefabs without BaseAI are counted by the spawn
        // system at full weight, without the leash share.
        if (prefab == null) return 0;
        if (prefab.GetComponent<BaseAI>() == null)
            return SpawnSystem.GetNrOfInstances(prefab, center, range);

        // Spawned copies carry Unity's "(Clone)" suffix, so comparing names picks out this
        // prefab's instances.
        string name = prefab.name + "(Clone)";
        float count = 0;
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
        {
            if (ai == null || ai.gameObject.name != name) continue;
            // A range of zero or less counts every instance regardless of distance.
            if (range > 0.0f && Vector3.Distance(center, ai.transform.position) > range) continue;
            count += OnLeash(ai) ? leashed : 1;
        }
        return count;
    }

    private static bool OnLeash(BaseAI ai)
    {
        ZNetView view = ai.m_nview;
        // Without a valid view the animal counts as free.
        if (view == null || !view.IsValid()) return false;
        ZDO zdo = view.GetZDO();
        // the leash sits on the animal as its own ZDO keys
        return zdo.GetLong(LeashHolderHash, 0L) != 0 || zdo.GetInt(LeashTiedHash, 0) == 1;
    }

    // the vanilla limits of every breeding prefab, and with the factors applied
    internal static void LogLimits(ZNetScene scene)
    {
        List<string> lines = new List<string>();
        // There is one entry per prefab with a Procreation. The chicken entry uses the chicken
        // factors; both leash shares go once into the heading.
        foreach (GameObject prefab in scene.m_prefabs)
        {
            Procreation procreation = prefab != null ? prefab.GetComponent<Procreation>() : null;
            if (procreation == null) continue;

            bool chicken = prefab.name == ChickenPrefab;
            float limitFactor = chicken ? ChickenLimitFactor.Value : LimitFactor.Value;
            float radiusFactor = chicken ? ChickenRadiusFactor.Value : RadiusFactor.Value;

            // Invariant culture keeps the decimal point independent of the system locale. For
            // example, a limit of 4 in 10 m with factors 1.5 and 1 reads "4 in 10 m → 6 in 10 m".
            lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} in {2:0.#} m → {3:0.#} in {4:0.#} m",
                prefab.name,
                procreation.m_maxCreatures,
                procreation.m_totalCheckRange,
                procreation.m_maxCreatures * limitFactor,
                procreation.m_totalCheckRange * radiusFactor));
        }

        ServerPlugin.Log.LogInfo($"Zuchtgrenze ({(Enabled.Value ? "an" : "aus")}, " +
            $"an der Leine zählt ein Tier {LeashedCount.Value:0.##}, eine Henne {ChickenLeashedCount.Value:0.##}): " +
            string.Join(", ", lines));
    }
}
