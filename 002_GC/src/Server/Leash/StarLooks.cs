/*
 * Gives the mod's species prefabs a level setup for each of five indices and lengthens short setup
 * lists of other creatures. Apply walks every species and takes colors from the first prefab's
 * existing setups, or from the fixed Lox tints. It hands each prefab to Normalize, which adds a
 * LevelEffects component when one is missing, fills gaps through AddRare and sets the scale for
 * each setup. ExtendAll runs from the ZNetScene.Awake postfix over all registered character
 * prefabs and fills lists of one to four setups the same way, keeping the setups those lists
 * already have.
 */
using BepInEx.Configuration;
using GC.Server;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static GC.Shared.Gc;

namespace GC.Server.Leash;

/// <summary>
/// Gives every species' prefabs level effects for each star: growth per level and colors taken from the
/// species' first prefab, with fixed tints for the Lox and a paler look for the juveniles.
/// </summary>
internal static class StarLooks
{
    /// <summary>
    /// Scale factors for setup indices 0 to 4, multiplied by the LevelEffects object's local x
    /// scale; their count also sets how many setups each list is brought to.
    /// </summary>
    private static readonly float[] Growth = [1.0525f, 1.15f, 1.3f, 1.495f, 1.75f];

    /// <summary>
    /// Hue, saturation and value per setup index, used whenever no color list is passed.
    /// </summary>
    private static readonly (float Hue, float Saturation, float Value)[] LoxTint =
    [
        (-0.03f, 0.15f, -0.12f),
        (0f,     -0.45f, 0.1f),
        (0.04f,  -0.05f, 0.15f),
        (0.08f,  0.35f,  0.2f),
        (0f,     0.05f,  0.04f),
    ];

    /// <summary>
    /// Offsets added to setup 1's colors for setups 2, 3, and 4 and beyond; each is applied to
    /// setup 1's colors, so they do not accumulate.
    /// </summary>
    private static readonly (float Hue, float Saturation, float Value)[] RareShift =
    [
        (0.04f, 0.4f, 0.05f),
        (0.08f, 0.8f, 0.1f),
        (0f,    0.5f, -0.06f),
    ];

    internal static int Apply()
    {
        int n = 0;
        foreach (Species.Kind kind in Species.All)
        {
            // Species.Other and species without prefabs get nothing.
            if (ReferenceEquals(kind, Species.Other) || kind.Prefabs.Length == 0)
            {
                continue;
            }

            GameObject first = PrefabManager.Instance.GetPrefab(kind.Prefabs[0]);
            LevelEffects? firstEffects = first != null ? first.GetComponentInChildren<LevelEffects>(true) : null;
            // A null list makes Normalize use LoxTint; that happens for the Lox and also for any
            // species whose first prefab lacks LevelEffects.
            List<LevelEffects.LevelSetup>? colors = ReferenceEquals(kind, Species.Lox) ? null : firstEffects?.m_levelSetups;
            foreach (string name in kind.Prefabs)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                // The paler saturation goes to the species' child prefab and to GC_Bjorn_Cub.
                bool ownYoung = name == "GC_Bjorn_Cub" || name == kind.Child?.Prefab;
                if (prefab != null && Normalize(prefab, colors, ownYoung))
                {
                    // Counts prefabs that were found and given setups.
                    n++;
                }
            }
        }

        return n;
    }

    private static bool Normalize(GameObject prefab, List<LevelEffects.LevelSetup>? colors, bool ownYoung)
    {
        LevelEffects? effects = prefab.GetComponentInChildren<LevelEffects>(true);
        // Prefabs that already have level effects keep their own setups and colors; only a missing
        // component gets five new setups.
        if (effects == null)
        {
            effects = Add(prefab);
            if (effects == null)
            {
                return false;
            }

            for (int i = 0; i < Growth.Length; i++)
            {
                LevelEffects.LevelSetup setup = new();
                // Colors come from the same index of the first prefab's list, or from its last
                // entry when that list is shorter; an empty list leaves the new setups at their
                // defaults.
                if (colors is not null && colors.Count > 0)
                {
                    var source = colors[Mathf.Min(i, colors.Count - 1)];
                    setup.m_hue = source.m_hue;
                    setup.m_saturation = source.m_saturation;
                    setup.m_value = source.m_value;
                }
                else if (colors is null)
                {
                    (setup.m_hue, setup.m_saturation, setup.m_value) = LoxTint[i];
                }

                effects.m_levelSetups.Add(setup);
            }
        }

        var setups = effects.m_levelSetups;
        // Brings lists that existed but were shorter than five up to five before the loop indexes
        // them.
        AddRare(setups, Growth.Length);
        // Scales are relative to the LevelEffects object's own x scale: with 0.8 the setups run
        // from 0.842 at index 0 to 1.4 at index 4.
        float inherent = effects.transform.localScale.x;
        for (int i = 0; i < Growth.Length; i++)
        {
            // Overwrites the scale of the first five setups even on prefabs that brought their
            // own; any further setups stay unchanged.
            setups[i].m_scale = inherent * Growth[i];
            if (ownYoung)
            {
                // Lowers saturation by a third at each of the five indices, clamped to [-1, 1].
                setups[i].m_saturation = Mathf.Clamp(setups[i].m_saturation - 1f / 3f, -1f, 1f);
            }
        }

        return true;
    }

    /// <summary>Adds level effects to a prefab without any, rendering on its largest skinned mesh that takes star colors.</summary>
    private static LevelEffects Add(GameObject prefab)
    {
        // Attaches to the Visual child when there is one, otherwise to the prefab root.
        Component root = (Component?)prefab.transform.Find("Visual") ?? prefab.transform;
        LevelEffects effects = root.gameObject.AddComponent<LevelEffects>();
        effects.m_levelSetups = [];
        float largest = -1f;
        foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Material? material = renderer.sharedMaterials.Length != 0 ? renderer.sharedMaterials[0] : null;
            // Only renderers whose first material exposes _Hue can take star colors.
            if (material == null || !material.HasProperty("_Hue") || renderer.sharedMesh == null)
            {
                continue;
            }

            Vector3 size = renderer.sharedMesh.bounds.size;
            // The largest bounding-box volume wins; the start value of -1 lets even a flat mesh be
            // chosen.
            float volume = size.x * size.y * size.z;
            if (volume > largest)
            {
                largest = volume;
                effects.m_mainRender = renderer;
            }
        }

        // The component stays even without a renderer, so the creature still grows with its stars.
        if (effects.m_mainRender == null)
        {
            ServerMod.Log.LogInfo($"Tierarten: {prefab.name} hat keinen Renderer mit Sternfarben, mit Stern wird es nur größer.");
        }

        return effects;
    }

    /// <summary>Fills the setups up to <paramref name="count"/>, tinting the higher levels further.</summary>
    private static void AddRare(List<LevelEffects.LevelSetup> setups, int count)
    {
        while (setups.Count < count)
        {
            int i = setups.Count;
            // Colors come from setup 1, else setup 0, else defaults; scale copies the last setup,
            // or 1 for an empty list.
            var tinted = setups.Count >= 2 ? setups[1] : setups.Count > 0 ? setups[0] : new LevelEffects.LevelSetup();
            LevelEffects.LevelSetup setup = new()
            {
                m_scale = setups.Count > 0 ? setups[setups.Count - 1].m_scale : 1f,
                m_hue = tinted.m_hue,
                m_saturation = tinted.m_saturation,
                m_value = tinted.m_value,
            };

            // Setups 0 and 1 are plain copies, and from index 2 on a RareShift row is added.
            // Example: two existing setups filled to five give setup 1's colors plus (0.04, 0.4,
            // 0.05), (0.08, 0.8, 0.1) and (0, 0.5, -0.06).
            if (i >= 2)
            {
                var (hue, saturation, value) = RareShift[Mathf.Min(i - 2, RareShift.Length - 1)];
                setup.m_hue = Wrap(setup.m_hue + hue);
                setup.m_saturation = Mathf.Clamp(setup.m_saturation + saturation, -1f, 1f);
                setup.m_value = Mathf.Clamp(setup.m_value + value, -1f, 1f);
            }

            setups.Add(setup);
        }
    }

    /// <summary>Shifts `hue` back into `[-0.5, 0.5]`.</summary>
    private static float Wrap(float hue)
    {
        // A single step is enough for the sum of a hue in [-0.5, 0.5] and a RareShift hue.
        return hue > 0.5f ? hue - 1f : hue < -0.5f ? hue + 1f : hue;
    }

    /// <summary>Extends every other creature with fewer level setups than stars shown, returning how many were extended.</summary>
    internal static int ExtendAll(ZNetScene scene)
    {
        int n = 0;
        foreach (var prefab in scene.m_prefabs)
        {
            // Only prefabs with a Character component on their root object are considered.
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                continue;
            }

            var effects = prefab.GetComponentInChildren<LevelEffects>(true);
            // Skips lists that are empty or already have five or more setups.
            if (effects == null
                || effects.m_levelSetups is null
                || effects.m_levelSetups.Count == 0
                || effects.m_levelSetups.Count >= Growth.Length)
            {
                continue;
            }

            var setups = effects.m_levelSetups;
            float inherent = effects.transform.localScale.x;
            int own = setups.Count;
            AddRare(setups, Growth.Length);
            for (int i = own; i < setups.Count; i++)
            {
                // An added setup never comes out smaller than the one before it, and is at least 5
                // percent of the local scale larger. Example with local scale 1 and setup 2 at
                // 1.6: setup 3 gets max(1.495, 1.65) = 1.65, and setup 4 gets max(1.75, 1.70) =
                // 1.75.
                setups[i].m_scale = Mathf.Max(inherent * Growth[i], setups[i - 1].m_scale + 0.05f * inherent);
            }

            n++;
        }
        return n;
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class StarLooksScenePatch
{
    /// <summary>
    /// Static, so the count is logged on the first scene start even when it is zero, and afterwards
    /// only when something was extended.
    /// </summary>
    private static bool logged;

    private static void Postfix(ZNetScene __instance)
    {
        int n = StarLooks.ExtendAll(__instance);
        if (!logged || n > 0)
        {
            logged = true;
            ServerMod.Log.LogInfo($"Tierarten: {n} weitere Kreaturen zeigen jetzt auch drei bis fünf Sterne.");
        }
    }
}
