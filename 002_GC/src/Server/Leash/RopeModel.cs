/*
 * Loads the rope tile and the coil lazily, once, through the Tile and Coil getters. Rings splits
 * the tile's vertices by depth along z into RingOf, RingZ and TileLength. RopeMesh uses these
 * values to bend each tile along a curve.
 */
using System.Collections.Generic;
using GC.Shared;
using UnityEngine;

namespace GC.Server.Leash;

// Das Seilglied und die Seilrolle, einmal geladen.
internal static class RopeModel
{
    // Zu jeder Ecke des Seilglieds ihr Ring, und die Lage der Ringe längs der Achse.
    internal static int[] RingOf { get; private set; } = System.Array.Empty<int>();
    internal static float[] RingZ { get; private set; } = System.Array.Empty<float>();

    /// <summary>
    /// Set before reading, so failed reads are not retried.
    /// </summary>
    private static bool loaded;
    private static Gcm tile;
    private static Mesh coil;

    internal static float TileLength { get; private set; }

    internal static readonly Vector3 CoilGrip = new(0f, 0.043f, 0f);

    internal static Gcm Tile { get { Load(); return tile; } }
    internal static Mesh Coil { get { Load(); return coil; } }

    private static void Load()
    {
        if (loaded)
        {
            return;
        }
        loaded = true;

        tile = Gcm.Read("seilglied.gcm");
        // A tile that fails the ring check is dropped, so Tile returns null and RopeMesh.Build
        // returns false.
        if (tile != null && !Rings(tile))
        {
            tile = null;
        }
        Gcm roll = Gcm.Read("seilrolle.gcm");
        Gcm wheel = Gcm.Read("seilrolle_metall.gcm");
        // The coil exists only when both parts were read.
        coil = roll != null && wheel != null ? Gcm.Combine("GC_Seilrolle", roll, wheel) : null;

        Plugin.Log.LogInfo("Tierleinen: Seilglied "
            + (tile != null ? $"geladen ({tile.Indices.Length / 3} Dreiecke, {TileLength * 100f:0.#} cm)" : "fehlt")
            + ", Seilrolle " + (coil != null ? "geladen" : "fehlt") + ".");
    }

    /// <summary>
    /// Groups vertices by z within 0.0001, in ascending order. For example, depths 0, 0.02 and 0.04
    /// give RingZ [0, 0.02, 0.04], a RingOf index from 0 to 2 per vertex, and TileLength 0.04.
    /// </summary>
    private static bool Rings(Gcm g)
    {
        // Die Ringe sind die verschiedenen Tiefen der Ecken, nach ihrem Abstand von der Achsenstirn.
        List<float> rings = new();
        foreach (Vector3 p in g.Positions)
        {
            if (!rings.Exists(z => Mathf.Abs(z - p.z) < 0.0001f))
            {
                rings.Add(p.z);
            }
        }
        rings.Sort();
        int[] of = new int[g.Positions.Length];
        for (int i = 0; i < of.Length; i++)
        {
            of[i] = rings.FindIndex(z => Mathf.Abs(z - g.Positions[i].z) < 0.0001f);
        }
        // These three values are set even when the check below fails.
        RingOf = of;
        RingZ = rings.ToArray();
        TileLength = rings.Count > 0 ? rings[rings.Count - 1] : 0f;
        // A tile needs at least two rings and 5 mm of length.
        if (rings.Count < 2 || TileLength < 0.005f)
        {
            Plugin.Log.LogWarning("Tierleinen: Seilglied ohne Ringe, das Seil bleibt eine Linie.");
            return false;
        }
        return true;
    }
}
