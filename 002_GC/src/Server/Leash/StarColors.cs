/*
 * Tints starred creatures toward red and lets them carry more than five stars. Before the game
 * builds a creature's level visuals, StarOverflow appends extra level setups. Afterwards
 * StarColors writes hue, saturation and value onto the shared main material, and the
 * GetColorChanges postfix returns the same numbers. Both paths get their numbers from Values,
 * which needs TryShift's hue offset for each texture; that offset is measured once by sampling the
 * main texture on the GPU and then cached. Materials already tinted are remembered, so each is
 * written at most once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using static GC.Shared.Gc;

namespace GC.Server.Leash;

/// <summary>
/// The red tint of higher stars: each level shifts the main texture's dominant hue towards red, with
/// saturation and value growing per star, and juveniles paler.
/// </summary>
internal static class StarColors
{
    /// <summary>
    /// Saturation and value added at full strength; Values scales both by the Strength entry for
    /// the star count.
    /// </summary>
    private const float RedSaturation = 0.45f;
    private const float RedValue = -0.06f;

    /// <summary>
    /// Strength for one to five stars; six stars and more reuse the last entry, 1.
    /// </summary>
    private static readonly float[] Strength = [0.3f, 0.45f, 0.6f, 0.8f, 1f];
    /// <summary>
    /// Hue shift per main texture, filled lazily by TryShift so each texture is read back only
    /// once.
    /// </summary>
    private static readonly Dictionary<Texture, float> Shifts = [];
    /// <summary>
    /// Materials that already have star colors; Apply skips them, so a shared material is written
    /// once however many creatures use it.
    /// </summary>
    private static readonly HashSet<Material> Done = [];

    internal static void Apply(LevelEffects effects, int level)
    {
        // Leaves the material alone when the creature is gone, when there are fewer level setups
        // than stars, or when Values declines.
        if (effects.m_character == null || effects.m_levelSetups.Count < level - 1
            || !Values(effects, level, out float hue, out float saturation, out float value))
        {
            return;
        }

        Material material = effects.m_mainRender.sharedMaterials[0];
        // Only materials that appear as values in LevelEffects.m_materials are written; any other
        // material is left as it is.
        if (Done.Contains(material) || !LevelEffects.m_materials.ContainsValue(material))
        {
            return;
        }

        material.SetFloat("_Hue", hue);
        material.SetFloat("_Saturation", saturation);
        material.SetFloat("_Value", value);
        Done.Add(material);
    }

    internal static void Colors(LevelEffects effects, ref float hue, ref float saturation, ref float value)
    {
        // Overrides the game's color result only when Values succeeds; otherwise the values passed
        // in stay as they were.
        if (effects.m_character != null && Values(effects, effects.m_character.GetLevel(), out float h, out float s, out float v))
        {
            hue = h;
            saturation = s;
            value = v;
        }
    }

    private static bool Values(LevelEffects effects, int level, out float hue, out float saturation, out float value)
    {
        hue = 0f;
        saturation = 0f;
        value = 0f;
        // Level 1 means no star, so a level-3 creature has two stars.
        int stars = level - 1;
        Character character = effects.m_character;
        if (character == null || stars < 1)
        {
            return false;
        }

        // Creatures of Species.Other are only tinted from three stars on.
        if (stars < 3 && ReferenceEquals(Species.Of(character), Species.Other))
        {
            return false;
        }

        if (!TryShift(effects, out float shift))
        {
            return false;
        }

        // Example: 2 stars picks 0.45, while 7 stars is capped to index 4 and picks 1.
        float strength = Strength[Mathf.Min(stars, Strength.Length) - 1];
        if (stars > Strength.Length)
        {
            // Beyond five stars the hue moves past red by a further 30 degrees per star: 6 stars
            // adds 60/360 ≈ 0.167 to the red shift, 7 stars adds 90/360 = 0.25, and Wrap keeps the
            // sum in [-0.5, 0.5].
            float extra = (60f + 30f * (stars - 6)) / 360f;
            hue = Wrap(extra + shift);
        }
        else
        {
            // Up to five stars the shift toward red fades in: 1 star gives 0, 3 stars half the
            // shift, 5 stars the full shift.
            hue = shift * Mathf.Clamp01((stars - 1) / 4f);
        }

        // Example: 2 stars gives 0.45 × 0.45 ≈ 0.20, and a juvenile listed in YoungScale drops by
        // a third to about -0.13; value is -0.06 × 0.45 ≈ -0.027 for the same creature.
        saturation = Mathf.Clamp(RedSaturation * strength + (Species.YoungScale.ContainsKey(character.m_name) ? -1f / 3f : 0f), -1f, 1f);
        value = RedValue * strength;
        return true;
    }

    private static float Wrap(float hue)
    {
        // The C# remainder keeps the sign, so the result first lies in (-1, 1) and is then folded
        // into [-0.5, 0.5]: 1.2 becomes 0.2, and 0.7 becomes -0.3.
        hue %= 1f;
        return hue > 0.5f ? hue - 1f : hue < -0.5f ? hue + 1f : hue;
    }

    /// <summary>The hue shift that turns the main texture's dominant color red, cached per texture; none without a graphics device.</summary>
    private static bool TryShift(LevelEffects effects, out float hue)
    {
        hue = 0f;
        Renderer renderer = effects.m_mainRender;
        Material? material = renderer != null && renderer.sharedMaterials.Length != 0 ? renderer.sharedMaterials[0] : null;
        Texture? texture = material != null && material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
        // A material without _MainTex also yields no shift, so Values declines and the creature
        // keeps its colors.
        if (texture == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return false;
        }

        // The texture reference is the cache key; a 0 returned after a failed read is cached too,
        // so that texture is not sampled again.
        if (!Shifts.TryGetValue(texture, out hue))
        {
            hue = RedShift(texture);
            Shifts[texture] = hue;
        }

        return true;
    }

    private static float RedShift(Texture texture)
    {
        // Drawing the texture into a 32×32 target keeps the readback at 1024 pixels, however large
        // the texture is.
        RenderTexture target = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32);
        // Remembered so the finally block can restore whatever render target was active before.
        RenderTexture previous = RenderTexture.active;
        Texture2D sample = new(32, 32, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(texture, target);
            RenderTexture.active = target;
            sample.ReadPixels(new Rect(0f, 0f, 32f, 32f), 0, 0);
            sample.Apply();

            float x = 0f;
            float y = 0f;
            foreach (Color pixel in sample.GetPixels())
            {
                Color.RGBToHSV(pixel, out float h, out float s, out float v);
                // Grey, dark and transparent pixels weigh little or nothing, so the mean follows
                // the colored areas.
                float weight = s * v * pixel.a;
                // Hues are averaged as angles on a circle, so 0.95 and 0.05 average to red rather
                // than to cyan near 0.5.
                x += Mathf.Cos(h * 2f * Mathf.PI) * weight;
                y += Mathf.Sin(h * 2f * Mathf.PI) * weight;
            }

            // A weighted vector this short means the texture has no clear dominant hue, and no
            // shift is applied.
            if (x * x + y * y < 0.01f)
            {
                return 0f;
            }

            // The negated mean angle is the offset that moves the dominant hue to 0, which is red:
            // a dominant hue of 0.33 gives -0.33, and 0.8 comes out of Atan2 as -0.2 and gives
            // 0.2.
            float shift = -(Mathf.Atan2(y, x) / (2f * Mathf.PI));
            return shift > 0.5f ? shift - 1f : shift < -0.5f ? shift + 1f : shift;
        }
        catch (Exception ex)
        {
            ServerMod.Log.LogWarning($"Tierarten: Sternfarbe nicht bestimmbar ({texture.name}): {ex.Message}");
            return 0f;
        }
        finally
        {
            // Runs on success and on failure, so the previous target is restored and the temporary
            // target and sample texture are released either way.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(sample);
        }
    }
}

[HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
internal static class StarColorsPatch
{
    /// <summary>
    /// Extend runs before the game builds the visualization, so the added setups are already in
    /// place when it does.
    /// </summary>
    private static void Prefix(LevelEffects __instance, int level) => StarOverflow.Extend(__instance, level);

    /// <summary>
    /// Tinting after the game has set up its material lets these values replace the game's.
    /// </summary>
    private static void Postfix(LevelEffects __instance, int level) => StarColors.Apply(__instance, level);
}

[HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.GetColorChanges))]
internal static class StarColorsCorpsePatch
{
    /// <summary>
    /// Returns the same numbers Apply uses whenever the game queries a creature's color changes.
    /// </summary>
    private static void Postfix(LevelEffects __instance, ref float hue, ref float saturation, ref float value) =>
        StarColors.Colors(__instance, ref hue, ref saturation, ref value);
}

/// <summary>Level setups beyond the known stars, repeating the last one's colors with growing scale.</summary>
internal static class StarOverflow
{
    /// <summary>
    /// Setups a creature must already have before any are appended.
    /// </summary>
    private const int Known = 5;
    internal const int MaxStars = 15;

    internal static void Extend(LevelEffects effects, int level)
    {
        var setups = effects.m_levelSetups;
        // Does nothing for a null list, for creatures with fewer than five setups, and when the
        // setups already cover the stars.
        if (setups is null || setups.Count < Known || level - 1 <= setups.Count)
        {
            return;
        }

        // Growth is measured from the fifth setup's scale, not from the last one.
        float scale = setups[Known - 1].m_scale;
        // Stops at MaxStars setups even if the level asks for more; Apply then finds fewer setups
        // than stars and leaves the color alone.
        while (setups.Count < level - 1 && setups.Count < MaxStars)
        {
            var last = setups[setups.Count - 1];
            // The scale expression reads Count before Add, so the sixth setup gets the fifth's
            // scale × 1.1, the seventh × 1.2 and the fifteenth × 2.0; colors are copied from the
            // previous setup.
            setups.Add(new()
            {
                m_scale = scale * (1f + (setups.Count + 1 - Known) / 10f),
                m_hue = last.m_hue,
                m_saturation = last.m_saturation,
                m_value = last.m_value,
                m_setEmissiveColor = last.m_setEmissiveColor,
                m_emissiveColor = last.m_emissiveColor,
            });
        }
    }
}
