/*
 * Works out how heavy each animal prefab is on a leash, as a load between 0.5 and 10. Lookup goes
 * through config rules, then rules and providers added by other mods through LeashApi, the
 * built-in table, half the grown-up form's load, shorter underscore prefixes of the name, and
 * finally an estimate from body size and stats. Results are cached per prefab name until Reload or
 * Changed clears the cache. Any change to rules or providers must clear the cache, or old loads
 * stay in use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GC.Server.Leash;

internal static class Ranks
{
    internal const float Min = 0.5f;
    internal const float Max = 10f;
    internal const float Step = 0.5f;

    /// <summary>
    /// Uses the current culture, so the decimal mark may differ from what the config parser
    /// expects. 2.5 prints as "2.5" and 3 as "3".
    /// </summary>
    internal static string Text(float load) => load.ToString("0.#");

    /// <summary>
    /// Rounds to the nearest half step with a floor of Min. For example, 1.75 gives Floor(3.5 +
    /// 0.5) * 0.5 = 2, and 0.1 gives 0, which is then lifted to 0.5.
    /// </summary>
    private static float Round(float load) => Mathf.Max(Min, Mathf.Floor((load / Step) + 0.5f) * Step);

    /// <summary>
    /// Keys match without regard to case. This table is checked only after config rules, API rules
    /// and providers.
    /// </summary>
    private static readonly Dictionary<string, float> Vanilla = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
    {
        ["Hen"] = 0.5f,
        ["Boar"] = 1f,
        ["Wolf"] = 1.5f,
        ["Asksvin"] = 2.5f,
        ["Moose"] = 3f,
        ["Lox"] = 3.5f,
        ["Chicken"] = 0.5f,
        ["Boar_piggy"] = 0.5f,
        ["Wolf_cub"] = 1f,
        ["Asksvin_hatchling"] = 1.5f,
        ["Moose_calf"] = 1.5f,
        ["Lox_Calf"] = 2f,
        ["Neck"] = 0.5f,
        ["Hare"] = 0.5f,
        ["Deer"] = 1.5f,
        ["Seal"] = 2f,
        ["Bjorn"] = 3f,
        ["Unbjorn"] = 3.5f,
        ["GC_Bjorn_Cub"] = 1.5f,
        ["Boar_spiritcaller"] = 1f,
        ["Wolf_spiritcaller"] = 1.5f,
        ["Moose_spiritcaller"] = 3f,
        ["Bjorn_spiritcaller"] = 2.5f,
        ["Skeleton_Friendly"] = 1f,
    };

    private static readonly List<KeyValuePair<string, float>> ConfigRules = new List<KeyValuePair<string, float>>();
    private static readonly Dictionary<string, float> Cache = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses "Name=load" or "Name:load" entries separated by commas or semicolons. Numbers are
    /// read with invariant culture and clamped to the range. An entry with no separator, an empty
    /// name or a bad number is logged and skipped.
    /// </summary>
    internal static void Reload()
    {
        ConfigRules.Clear();
        foreach (string item in Plugin.AnimalRules.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string part = item.Trim();
            int eq = part.IndexOfAny(new[] { '=', ':' });
            if (eq <= 0 || !float.TryParse(part.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float load))
            {
                // Entries that trim to nothing are skipped without a warning.
                if (part.Length > 0)
                {
                    Plugin.Log.LogWarning("Tierleinen: Regel „" + part + "\" nicht verstanden (Prefab=Leinenlast, z. B. MyBear=2.5).");
                }
                continue;
            }
            ConfigRules.Add(new KeyValuePair<string, float>(part.Substring(0, eq).Trim(), Mathf.Clamp(load, Min, Max)));
        }
        Cache.Clear();
    }

    internal static void Changed() => Cache.Clear();

    public static float Of(Character animal) => Of(animal.gameObject);

    /// <summary>
    /// Instances share one cache entry through their prefab name. An estimate is therefore logged
    /// only the first time a prefab is resolved after each cache clear.
    /// </summary>
    public static float Of(GameObject go)
    {
        string prefab = PrefabName(go);
        if (Cache.TryGetValue(prefab, out float load))
        {
            return load;
        }
        load = Mathf.Clamp(Resolve(go, prefab, 0, out string guessed), Min, Max);
        Cache[prefab] = load;
        if (guessed != null)
        {
            Plugin.Log.LogInfo("Tierleinen: " + prefab + " hat keine feste Leinenlast, geschätzt " + Text(load) + " (" + guessed + "). Festlegen mit AnimalRules, z. B. " + prefab + "=" + load.ToString("0.#", CultureInfo.InvariantCulture) + ".");
        }
        return load;
    }

    /// <summary>
    /// "Wolf(Clone)" becomes "Wolf". Names without the marker are returned unchanged.
    /// </summary>
    internal static string PrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).Trim() : name;
    }

    private static float Resolve(GameObject go, string name, int depth, out string guessed)
    {
        guessed = null;
        if (Match(ConfigRules, name, out float load) || Match(ApiRules, name, out load))
        {
            return load;
        }
        // Providers run in the order they were registered. A provider that throws is logged and
        // counts as 0, and any value of 0 or less passes on to the next source.
        foreach (Func<GameObject, float> provider in ApiProviders)
        {
            float value;
            try
            {
                value = provider(go);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Tierleinen: Regel einer anderen Mod für " + name + " fehlgeschlagen: " + ex.Message);
                value = 0f;
            }
            if (value > 0f)
            {
                return value;
            }
        }
        if (Vanilla.TryGetValue(name, out load))
        {
            return load;
        }
        Growup growup = go.GetComponent<Growup>();
        // The depth limit stops chains of grown-up prefabs, including loops, after three levels.
        if (growup != null && growup.m_grownPrefab != null && depth < 3)
        {
            // A young animal counts as half its grown form, rounded to a half step. A grown load
            // of 3.5 gives 1.75, which rounds to 2.
            return Round(0.5f * Resolve(growup.m_grownPrefab, PrefabName(growup.m_grownPrefab), depth + 1, out guessed));
        }
        // Tries ever shorter prefixes cut at underscores, so "Wolf_cub_x" tries "Wolf_cub" and
        // then "Wolf". Providers and growth are not consulted for these prefixes.
        for (int cut = name.LastIndexOf('_'); cut > 0; cut = name.LastIndexOf('_', cut - 1))
        {
            string prefix = name.Substring(0, cut);
            if (Match(ConfigRules, prefix, out load) || Match(ApiRules, prefix, out load) || Vanilla.TryGetValue(prefix, out load))
            {
                return load;
            }
        }
        return Estimate(go, out guessed);
    }

    /// <summary>
    /// A prefab without Character gets load 1. Otherwise size, health, mass and run speed each add
    /// half steps, and the total is capped at 4. Example: radius 1.0 (size 2), 300 health (life 1),
    /// mass 50 and speed 8 give 0.5 + 1 + 0.5 + 0.5 = 2.5.
    /// </summary>
    private static float Estimate(GameObject go, out string guessed)
    {
        Character c = go.GetComponent<Character>();
        if (c == null)
        {
            guessed = "kein Tier";
            return 1f;
        }
        CapsuleCollider col = go.GetComponent<CapsuleCollider>();
        Vector3 s = go.transform.localScale;
        float radius = col != null ? col.radius * Mathf.Max(s.x, s.z) : 0.5f;
        float hp = c.m_health;
        Rigidbody rb = go.GetComponent<Rigidbody>();
        float mass = rb != null ? rb.mass : 10f;
        int size = radius < 0.45f ? 0 : radius < 0.8f ? 1 : radius < 1.2f ? 2 : 3;
        int life = hp < 50f ? 0 : hp < 500f ? 1 : hp < 2000f ? 2 : 3;
        float load = Min + (size * 0.5f) + (life * 0.5f) + (mass >= 30f ? 0.5f : 0f) + (c.m_runSpeed >= 12f ? 0.5f : 0f);
        guessed = string.Format("Radius {0:0.##} m, {1:0} LP, Gewicht {2:0}, Tempo {3:0.#}", radius, hp, mass, c.m_runSpeed);
        return Mathf.Min(4f, load);
    }

    /// <summary>
    /// The first matching rule in list order wins, so earlier rules take precedence over later
    /// ones.
    /// </summary>
    private static bool Match(List<KeyValuePair<string, float>> rules, string name, out float load)
    {
        foreach (KeyValuePair<string, float> rule in rules)
        {
            if (Matches(rule.Key, name))
            {
                load = rule.Value;
                return true;
            }
        }
        load = 0f;
        return false;
    }

    /// <summary>
    /// A leading star matches a suffix, a trailing star a prefix, and stars on both ends match
    /// anywhere in the name, all without regard to case. A pattern of only stars matches every
    /// name, and an empty pattern matches none.
    /// </summary>
    internal static bool Matches(string pattern, string name)
    {
        bool star = pattern.StartsWith("*", StringComparison.Ordinal);
        bool end = pattern.EndsWith("*", StringComparison.Ordinal) && pattern.Length > 1;
        string word = pattern.Trim('*');
        if (word.Length == 0)
        {
            return pattern.Length > 0;
        }
        if (star && end)
        {
            return name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        if (star)
        {
            return name.EndsWith(word, StringComparison.OrdinalIgnoreCase);
        }
        if (end)
        {
            return name.StartsWith(word, StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(word, name, StringComparison.OrdinalIgnoreCase);
    }

    private static bool logged;

    /// <summary>
    /// Runs once, after the scene exists, and lists every prefab that has both Tameable and
    /// Character. Calling Of here also fills the cache and logs any estimates.
    /// </summary>
    internal static void LogTameable()
    {
        if (logged || ZNetScene.instance == null)
        {
            return;
        }
        logged = true;
        List<string> found = new List<string>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab != null && prefab.GetComponent<Tameable>() != null && prefab.GetComponent<Character>() != null)
            {
                found.Add(prefab.name + " " + Text(Of(prefab)));
            }
        }
        Plugin.Log.LogInfo("Tierleinen: zähmbare Tiere und ihre Leinenlast: " + string.Join(", ", found));
    }

    internal static readonly List<Func<GameObject, float>> ApiProviders = new List<Func<GameObject, float>>();
    internal static readonly List<KeyValuePair<string, float>> ApiRules = new List<KeyValuePair<string, float>>();
}

public static class LeashApi
{
    /// <summary>
    /// A blank key is ignored. An existing rule with the same key, compared without case, is
    /// replaced and moved to the end, so patterns registered earlier match first.
    /// </summary>
    public static void SetAnimalLoad(string prefabOrPattern, float load)
    {
        if (string.IsNullOrWhiteSpace(prefabOrPattern)) return;
        string key = prefabOrPattern.Trim();
        Ranks.ApiRules.RemoveAll(rule => string.Equals(rule.Key, key, StringComparison.OrdinalIgnoreCase));
        Ranks.ApiRules.Add(new KeyValuePair<string, float>(key, Mathf.Clamp(load, Ranks.Min, Ranks.Max)));
        Ranks.Changed();
    }

    public static void SetAnimalRank(string prefabOrPattern, int rank) => SetAnimalLoad(prefabOrPattern, rank);

    public static void AddLoadProvider(Func<GameObject, float> provider)
    {
        if (provider != null)
        {
            Ranks.ApiProviders.Add(provider);
            Ranks.Changed();
        }
    }

    /// <summary>
    /// Wraps the integer provider so its rank is used as a float load.
    /// </summary>
    public static void AddRankProvider(Func<GameObject, int> provider)
    {
        if (provider != null) AddLoadProvider(go => provider(go));
    }

    public static float GetAnimalLoad(GameObject animal)
    {
        return animal == null ? 0f : Ranks.Of(animal);
    }

    /// <summary>
    /// Mathf.RoundToInt rounds halves to the even integer, so a load of 2.5 gives rank 2 and a null
    /// animal gives 0.
    /// </summary>
    public static int GetAnimalRank(GameObject animal) => Mathf.RoundToInt(GetAnimalLoad(animal));
}
