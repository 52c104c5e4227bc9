/*
 * Builds four hammer pieces once the vanilla prefabs exist. Each piece is cloned from the stake
 * wall or the wooden gate, scaled, and given extra snap points and darkened materials. Its health
 * is set, and it is registered to cost RoundLog at the workbench. Create runs once, and each spec
 * is built in its own try block, so a failing spec leaves the others in place. Enabled switches
 * m_enabled on the created Piece components, both right after creation and on every change of the
 * setting.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using GC.Shared;

namespace GC.Server.Palisaden
{
    // Größere Palisaden: je Bauteil aus der Vanilla-Vorlage skaliert und dunkel gefärbt.
    internal static class BigPalisades
    {
        /// <summary>
        /// The default Spec.Scale; 2 doubles every axis of the template.
        /// </summary>
        private const float Large = 2f;
        /// <summary>
        /// Multiplier on the red, green and blue channels of _Color. White (1, 1, 1) becomes (0.6,
        /// 0.6, 0.6), and alpha stays the same.
        /// </summary>
        private const float Darken = 0.6f;

        internal static ConfigEntry<bool> Enabled;
        internal static ManualLogSource Log;

        // Vorlage, Bauteil, Rezept.
        private static readonly Spec[] Specs =
        {
            new Spec { Prefab = "GC_StakeWall_Large", From = "stake_wall", Name = "gcpa_wall",      Cost = 12, Health = 4000f },
            new Spec { Prefab = "GC_Gate_Large",      From = "wood_gate",  Name = "gcpa_gate",      Cost = 36, Health = 1600f },
            new Spec { Prefab = "GC_StakeWall_Half",  From = "stake_wall", Name = "gcpa_wall_half", Cost = 6,  Health = 2000f, Scale = 1f },
            new Spec { Prefab = "GC_Gate_Dark",       From = "wood_gate",  Name = "gcpa_gate_dark", Cost = 18, Health = 800f,  Scale = 1f, WallHeight = true },
        };

        /// <summary>
        /// The Piece components of all successfully built prefabs, filled by Make and switched by
        /// ApplyEnabled.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();

        /// <summary>
        /// Prefab is the new name and From the vanilla template. Name is the localization key,
        /// which also gets a "_desc" suffix for the description. Cost is the RoundLog count, Health
        /// the WearNTear health and Scale a uniform factor. WallHeight stretches the height to that
        /// of the stake wall.
        /// </summary>
        private sealed class Spec
        {
            public string Prefab = "", From = "", Name = "";
            public int Cost;
            public float Health;
            public float Scale = Large;
            public bool WallHeight;
        }

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            Log = log;
            Enabled = Gc.BindSynced(config, "1 - Palisades", "Enabled", true, "Alex, 02.11./05.11.2026: große Palisade (12 Kernholz, 4000 Haltbarkeit), großes Tor (36 Kernholz, 1600), halbe Palisade (6 Kernholz, 2000) und Kernholztor (18 Kernholz, 800) lassen sich bauen. Aus: nicht mehr baubar, Gebautes bleibt.");
            Enabled.SettingChanged += (_, __) => ApplyEnabled();
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes first, so the clones are built only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            // Shared by all specs and keyed by source material. Two pieces from the same template
            // therefore reuse one darkened copy, and a material never gets darkened twice.
            var darkened = new Dictionary<Material, Material>();
            foreach (var spec in Specs)
            {
                try { Make(spec, darkened); }
                catch (Exception e) { Log.LogError(spec.Prefab + " nicht angelegt: " + e); }
            }
            ApplyEnabled();
            Log.LogInfo("Palisaden: " + Pieces.Count + " Bauteile angelegt (Werkbank, Kernholz).");
        }

        private static void Make(Spec spec, Dictionary<Material, Material> darkened)
        {
            // A null result means the template is missing; that spec is logged and skipped.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(spec.Prefab, spec.From);
            if (prefab == null) { Log.LogError(spec.From + " fehlt: " + spec.Prefab + " wird nicht angelegt."); return; }

            var anchors = SnapPoints(prefab).Count;
            // Snap points are added before scaling. They are children of the prefab, so the root
            // scale moves them along with the mesh.
            int added = AddSnapPoints(prefab);
            Vector3 scale = Vector3.one * spec.Scale;
            if (spec.WallHeight)
            {
                var wall = PrefabManager.Instance.GetPrefab("stake_wall");
                // Example: a gate 3 m high and a wall 4 m high give scale.y = 4 / 3 ≈ 1.33. The
                // 0.1 guard avoids dividing by a zero or near-zero height.
                if (wall != null && Height(prefab) > 0.1f) scale.y *= Height(wall) / Height(prefab);
            }
            // Multiplies component by component with the existing scale, so a template scale of
            // (1, 1, 1) with Scale 2 becomes (2, 2, 2).
            prefab.transform.localScale = Vector3.Scale(prefab.transform.localScale, scale);
            Log.LogInfo(spec.Prefab + ": " + anchors + " Andockpunkte von Valheim, " + added
                + " dazu; Maßstab " + scale.x.ToString("0.##") + " × " + scale.y.ToString("0.##") + ".");

            // Färben geht über eine Kopie je Vorlagenmaterial.
            int missing = 0;
            foreach (var mr in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Unity's sharedMaterials getter returns a copy of the array, so the edited array
                // has to be assigned back afterwards.
                var mats = mr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var source = mats[i];
                    if (source == null) continue;
                    if (!darkened.TryGetValue(source, out var copy))
                    {
                        // A copy is used because changing the shared template material would also
                        // darken every vanilla piece that uses it. A material without _Color is
                        // still swapped for its copy but stays bright, and it is counted once.
                        copy = new Material(source) { name = source.name + "_gc_dark" };
                        if (copy.HasProperty("_Color"))
                        {
                            var c = copy.color;
                            copy.color = new Color(c.r * Darken, c.g * Darken, c.b * Darken, c.a);
                        }
                        else missing++;
                        darkened[source] = copy;
                    }
                    mats[i] = copy;
                }
                mr.sharedMaterials = mats;
            }
            if (missing > 0) Log.LogWarning(spec.Prefab + ": " + missing + " Materialien ohne Farbe (_Color) bleiben hell.");

            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null) wear.m_health = spec.Health;

            var piece = prefab.GetComponent<Piece>();
            piece.m_name = GcLoc.Get(spec.Name);
            piece.m_description = GcLoc.Get(spec.Name + "_desc");
            // Der dedizierte Server erzeugt keine Symbole.
            if (!Gc.IsHeadless) piece.m_icon = Icon(prefab) ?? piece.m_icon;

            // Requires spec.Cost RoundLog per piece, with no per-level amount, and the last
            // argument makes the cost refundable on deconstruction.
            var config = new PieceConfig
            {
                PieceTable = "_HammerPieceTable",
                CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("RoundLog", spec.Cost, 0, true) },
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, true, config));
            Pieces.Add(piece);
        }

        // Andockpunkte der Vorlage, an denen die Mauern aneinander knüpfen.
        private static List<Transform> SnapPoints(GameObject prefab)
        {
            var list = new List<Transform>();
            // Iterating a Transform only visits its direct children, so snap points nested deeper
            // are not found.
            foreach (Transform child in prefab.transform)
            {
                if (child.CompareTag("snappoint")) list.Add(child);
            }
            return list;
        }

        // Ergänzt Andockpunkte an Ecken und Kantenmitten der vorhandenen Spanne.
        private static int AddSnapPoints(GameObject prefab)
        {
            // Candidates are the corners and edge midpoints of the rectangle spanned by the
            // existing points, with the average z and without the center. Example: existing
            // corners at (−1, 0), (1, 0), (−1, 2) and (1, 2) yield new points at (0, 0), (0, 2),
            // (−1, 1) and (1, 1), so 4 are added. A template without snap points gets none.
            var existing = SnapPoints(prefab);
            if (existing.Count == 0) return 0;

            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            float z = 0f;
            foreach (var point in existing)
            {
                var p = point.localPosition;
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                z += p.z;
            }
            z /= existing.Count;
            // Liegen die Andockpunkte auf einer Höhe, gibt die Mesh-Höhe die Spanne.
            if (maxY - minY < 0.1f) maxY = minY + Height(prefab);

            int added = 0;
            float[] xs = { minX, (minX + maxX) / 2f, maxX };
            float[] ys = { minY, (minY + maxY) / 2f, maxY };
            for (int ix = 0; ix < 3; ix++)
            {
                for (int iy = 0; iy < 3; iy++)
                {
                    if (ix == 1 && iy == 1) continue;
                    var at = new Vector3(xs[ix], ys[iy], z);
                    // A candidate within 0.05 of an existing point counts as already present.
                    if (existing.Exists(point => Vector3.Distance(point.localPosition, at) < 0.05f)) continue;
                    var go = new GameObject("_snappoint") { tag = "snappoint" };
                    go.transform.SetParent(prefab.transform, false);
                    go.transform.localPosition = at;
                    // Ein neuer Andockpunkt bekommt dieselbe Schalterstellung wie die vorhandenen.
                    go.SetActive(existing[0].gameObject.activeSelf);
                    added++;
                }
            }
            return added;
        }

        // Höhe über alle Ecken aller Mesh-Grenzen.
        private static float Height(GameObject prefab)
        {
            float bottom = float.MaxValue, top = float.MinValue;
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                // The bits of i choose min or max per axis; for example, i = 5 (binary 101) gives
                // max x, min y and max z. Every corner is converted into prefab space, so the root
                // scale does not affect the result.
                for (int i = 0; i < 8; i++)
                {
                    var c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    float y = prefab.transform.InverseTransformPoint(mf.transform.TransformPoint(c)).y;
                    bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y);
                }
            }
            // With no meshes, top stays below bottom and the height is 0.
            return top > bottom ? top - bottom : 0f;
        }

        // Bild der Bauteilleiste. Scheitert die Erstellung, bleibt das vorhandene Vorlagenbild.
        private static Sprite Icon(GameObject prefab)
        {
            try
            {
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Width = 128,
                    Height = 128,
                    Rotation = Quaternion.Euler(6f, 205f, 0f),
                });
            }
            catch (Exception e)
            {
                Log.LogWarning("Symbol für " + prefab.name + " nicht erzeugt: " + e.Message);
                return null;
            }
        }

        private static void ApplyEnabled()
        {
            foreach (var piece in Pieces)
            {
                // A destroyed Unity object compares equal to null, so pieces that were destroyed
                // are skipped.
                if (piece != null) piece.m_enabled = Enabled.Value;
            }
        }
    }
}
