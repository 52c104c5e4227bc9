/*
 * Builds the look of the animal leash from game assets. It looks up a rope material in the Cart
 * prefab and a material in the Iron prefab, and does this only once. From these it derives one
 * tinted rope material per tier level. It then swaps the leash prefab's own models and colliders
 * for the rope coil mesh from RopeModel. If a base material is missing, it falls back to the
 * Standard shader; the rope version also gets a generated noise texture. When Gc.IsHeadless is
 * true, no materials are made, DressLeash only replaces the collider, and no icon is returned.
 */
using System.Collections.Generic;
using GC.Shared;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash;

// Seil und Metall aus den Prefabs des Spiels, und die Gestalt der Leine.
internal static class RopeLook
{
    /// <summary>
    /// This stays null when the lookup failed, and Rope then builds on the Standard shader instead.
    /// </summary>
    private static Material ropeBase;
    /// <summary>
    /// Holds either the first material of the Iron prefab or the gray material Metal builds once
    /// and keeps here.
    /// </summary>
    private static Material metal;
    /// <summary>
    /// Set before the lookups run, so a failed search is not repeated on later calls.
    /// </summary>
    private static bool searched;

    private static void Search()
    {
        if (searched)
        {
            return;
        }
        searched = true;
        ropeBase = FindMaterial("Cart", "rope");
        metal = FindMaterial("Iron", null);
        Plugin.Log.LogInfo($"Tierleinen: Seil-Material {Describe(ropeBase)}, Metall {Describe(metal)}.");
    }

    private static string Describe(Material material)
        => material != null ? $"{material.name} ({material.shader.name})" : "nicht gefunden (Standard-Shader)";

    /// <summary>
    /// Walks every renderer, inactive children included, and returns the first non-null shared
    /// material whose name contains the text, ignoring case. A null text takes the first material
    /// at all. Returns null if the prefab is not found or nothing matches.
    /// </summary>
    private static Material FindMaterial(string prefab, string contains)
    {
        GameObject go = PrefabManager.Instance.GetPrefab(prefab);
        if (go == null)
        {
            return null;
        }
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && (contains == null || material.name.IndexOf(contains, System.StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return material;
                }
            }
        }
        return null;
    }

    // Heller als die reine Tier-Farbe.
    private const float Brighten = 1.6f;
    /// <summary>
    /// Keyed by tier level, so tiers of equal level share one material; a null tier uses key 0.
    /// </summary>
    private static readonly Dictionary<int, Material> Ropes = new();

    // Je Stufe ein Material, einmal gebaut.
    internal static Material Rope(Tier tier)
    {
        if (Gc.IsHeadless)
        {
            return null;
        }
        Search();
        int level = tier != null ? tier.Level : 0;
        // A cached material that has since been destroyed compares equal to null and is rebuilt.
        if (Ropes.TryGetValue(level, out Material cached) && cached != null)
        {
            return cached;
        }

        Material material;
        Color color;
        if (ropeBase != null)
        {
            // A copy, so tinting one level leaves the game's rope material and the other levels
            // untouched.
            material = new Material(ropeBase);
        }
        else
        {
            // Ohne Prefab-Material der Standard-Shader mit eigener Textur.
            Shader standard = Shader.Find("Standard");
            if (standard == null)
            {
                // This null is not cached, so the next call tries again.
                return null;
            }
            material = new Material(standard) { mainTexture = FallbackTexture() };
        }
        material.name = "GC_Leash_Rope_" + level;
        if (material.HasProperty("_BumpMap"))
        {
            material.SetTexture("_BumpMap", null);
        }
        color = tier != null ? tier.Color : new Color(0.55f, 0.36f, 0.22f);
        if (material.HasProperty("_Color"))
        {
            // Each channel is multiplied by Brighten and capped at 1.6, with alpha set to 1. For
            // example, (0.5, 0.25, 1.2) becomes (0.8, 0.4, 1.6), and the default brown becomes
            // (0.88, 0.576, 0.352).
            material.SetColor("_Color", new Color(Mathf.Min(Brighten, color.r * Brighten), Mathf.Min(Brighten, color.g * Brighten), Mathf.Min(Brighten, color.b * Brighten), 1f));
        }
        Ropes[level] = material;
        return material;
    }

    internal static Material Metal()
    {
        if (Gc.IsHeadless)
        {
            return null;
        }
        Search();
        if (metal == null)
        {
            Shader standard = Shader.Find("Standard");
            if (standard == null)
            {
                return null;
            }
            // Stored in metal, so later calls return this same instance for every tier.
            metal = new(standard) { name = "GC_Leash_Metal", color = new Color(0.62f, 0.62f, 0.66f) };
        }
        return metal;
    }

    private static Texture2D FallbackTexture()
    {
        // Helles Rauschen mit leichtem Streifenmuster, das die Tier-Farbe annimmt.
        Texture2D sheet = new(32, 32, TextureFormat.RGBA32, false) { name = "GC_Leash_Rope_Fallback", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
        // The fixed seed makes the noise identical on every run.
        System.Random random = new(1301);
        Color[] pixels = new Color[32 * 32];
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                // v is 0.55 plus a sine stripe of up to ±0.08 plus noise in [0, 0.08), so it lies
                // between 0.47 and 0.71. Green and blue are then scaled down slightly.
                float v = 0.55f + 0.08f * Mathf.Sin((x + y * 0.5f) * 1.3f) + (float)random.NextDouble() * 0.08f;
                pixels[y * 32 + x] = new Color(v, v * 0.96f, v * 0.9f, 1f);
            }
        }
        sheet.SetPixels(pixels);
        // Without Apply the pixels are not uploaded.
        sheet.Apply();
        return sheet;
    }

    // Die Leine bekommt die Seilrolle als Gestalt und ein daraus gerendertes Symbol.
    internal static Sprite DressLeash(GameObject prefab, Tier tier)
    {
        Mesh coil = RopeModel.Coil;
        if (coil == null)
        {
            return null;
        }
        Material rope = Rope(tier);
        Material wheel = Metal();
        // On a client both materials must exist before anything changes, so a failure leaves the
        // prefab intact. On a headless run they are null and the collider swap still goes ahead.
        if (!Gc.IsHeadless && (rope == null || wheel == null))
        {
            return null;
        }
        // Was das Prefab an Gestalt mitbringt, geht.
        List<GameObject> loose = new();
        // Renderers on the root lose only their component, since destroying the root object would
        // remove the prefab itself. Other renderer objects are first collected once each and
        // destroyed after the walk.
        foreach (Renderer oldRenderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (oldRenderer.gameObject == prefab)
            {
                Object.DestroyImmediate(oldRenderer);
            }
            else if (!loose.Contains(oldRenderer.gameObject))
            {
                loose.Add(oldRenderer.gameObject);
            }
        }
        foreach (GameObject extra in loose)
        {
            // A child listed earlier may already be gone with its destroyed parent.
            if (extra != null)
            {
                Object.DestroyImmediate(extra);
            }
        }
        // Filters, LOD groups and colliders left on the root or on surviving children go too.
        foreach (MeshFilter oldFilter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            Object.DestroyImmediate(oldFilter);
        }
        foreach (LODGroup lods in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            Object.DestroyImmediate(lods);
        }
        foreach (Collider hull in prefab.GetComponentsInChildren<Collider>(true))
        {
            Object.DestroyImmediate(hull);
        }
        // Ein Kasten um die Seilrolle als Kollider.
        BoxCollider hitbox = prefab.AddComponent<BoxCollider>();
        hitbox.center = coil.bounds.center;
        // Each axis is at least 4 cm, so a flat side of the coil still yields a usable box.
        hitbox.size = Vector3.Max(coil.bounds.size, Vector3.one * 0.04f);
        if (Gc.IsHeadless || rope == null || wheel == null)
        {
            return null;
        }
        MeshFilter filter = prefab.AddComponent<MeshFilter>();
        filter.sharedMesh = coil;
        MeshRenderer renderer = prefab.AddComponent<MeshRenderer>();
        // Materials follow the coil's submesh index: rope first, metal second.
        renderer.sharedMaterials = new[] { rope, wheel };
        try
        {
            // A failed or throwing render only logs a warning and returns null; the prefab keeps
            // its new model either way.
            Sprite symbol = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
            {
                Width = 128,
                Height = 128,
                Rotation = Quaternion.Euler(8f, 190f, 0f)
            });
            if (symbol == null)
            {
                Plugin.Log.LogWarning($"Tierleinen: Symbol für {prefab.name} nicht gerendert, es bleibt das gezeichnete.");
            }
            return symbol;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Tierleinen: Symbol für {prefab.name} nicht gerendert: {e.Message}");
            return null;
        }
    }
}
