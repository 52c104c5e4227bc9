/*
 * Redirects the local player's placement aim to a free grid point on a field and can drive
 * repeated planting. Each UpdatePlacementGhost call follows a fixed order. The prefix calls
 * BeginGhost, the PieceRayTest postfix calls Redirect, a first-priority postfix calls Capture, and
 * a last-priority postfix calls EndGhost. Shared static fields carry flags, the chosen target and
 * the captured status between these steps. Placed records fresh plants so the next search avoids
 * them, and Update stamps the place-press time while Use is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Client.Fields {
    // Planting on a field.
    //
    // While the cultivator is held, the placement is moved after Player.PieceRayTest to the next free
    // point of a staggered grid laid over the field. The spacing comes from the plant's grow radius and
    // the footprint of its colliders. The game's own validity check then sees the point it will place,
    // and holding Use plants one point after the other.
    internal static class Planting {
        /// <summary>
        /// Per-piece-name spacing specs, rebuilt when the cached entry belongs to another Piece
        /// object or after RefreshCaches clears them.
        /// </summary>
        private static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>();
        /// <summary>
        /// Collider footprint radius per prefab name; only ResetCaches clears it, RefreshCaches
        /// keeps it.
        /// </summary>
        private static readonly Dictionary<string, float> Bodies = new Dictionary<string, float>();
        /// <summary>
        /// Neighbour data per prefab hash, including Kind.None results, so unrelated prefabs are
        /// looked up once per refresh.
        /// </summary>
        private static readonly Dictionary<int, PrefabInfo> Prefabs = new Dictionary<int, PrefabInfo>();
        /// <summary>
        /// Scratch list filled by CollectNeighbours and read by PairOk within the same search.
        /// </summary>
        private static readonly List<Neighbour> Neighbours = new List<Neighbour>();
        // Targets the game refused, until their time runs out.
        private static readonly Dictionary<long, float> Failed = new Dictionary<long, float>();
        /// <summary>
        /// Scratch list for Expire, so Failed is not changed while it is enumerated.
        /// </summary>
        private static readonly List<long> Expired = new List<long>();
        // Targets this client has only just placed, until the server's neighbour version lands.
        private static readonly List<(Vector3 pos, Spec spec, float until)> Recent = new List<(Vector3 pos, Spec spec, float until)>();
        /// <summary>
        /// Buffer for the overlap query in Grows; colliders beyond 64 are not seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        // A plugin that places whole grids per click; fields do not plant automatically while it is installed.
        private const string PlantEasilyGuid = "advize.PlantEasily";

        private const float Margin = 0.05f;   // clearance added to every distance
        private const float Slack = 0.02f;    // tolerance for the overlap query

        /// <summary>
        /// Lazily built map from grown prefab name to grow radius; null means it is rebuilt on next
        /// use.
        /// </summary>
        private static Dictionary<string, float> grownRadius;
        private static float cachesUntil;
        /// <summary>
        /// Layer masks resolved on first use; zero means not resolved yet.
        /// </summary>
        private static int roofMask;
        private static int spaceMask;
        private static float Reach => GcFields.Get("reach", 10f);

        /// <summary>
        /// Looked up in the loaded plugin list on every access.
        /// </summary>
        internal static bool PlantEasily => Chainloader.PluginInfos.ContainsKey(PlantEasilyGuid);

        /// <summary>
        /// Full reset, unlike RefreshCaches: also drops collider footprints, recent placements,
        /// refused targets and the cached slot.
        /// </summary>
        internal static void ResetCaches() {
            Specs.Clear();
            Bodies.Clear();
            Prefabs.Clear();
            grownRadius = null;
            Recent.Clear();
            Failed.Clear();
            slot = null;
            slotField = null;
            slotSpec = null;
        }

        /// <summary>
        /// Markers and pieces that change terrain are excluded; anything else counts only with a
        /// Plant or Pickable component.
        /// </summary>
        internal static bool IsPlantable(Piece piece) {
            if (piece == null || Plugin.IsMarker(piece)) return false;
            if (piece.GetComponent<TerrainOp>() != null) return false;
            return piece.GetComponent<Plant>() != null || piece.GetComponent<Pickable>() != null;
        }

        /// <summary>
        /// At most once every 30 seconds, clears the data derived from the prefab registry so
        /// config changes take effect; Bodies, Recent and Failed survive.
        /// </summary>
        private static void RefreshCaches() {
            if (Time.time < cachesUntil) return;
            cachesUntil = Time.time + 30f;
            Specs.Clear();
            Prefabs.Clear();
            grownRadius = null;
        }


        /// <summary>
        /// Step is the grid spacing. For a plant with grow radius 0.5 and body 0.2, Step = 0.5 +
        /// 0.2 + 0.05 + 0.02 = 0.77. A pickable without Plant gets radius max(0.05, spacing minus
        /// body); a bush with body 0.3 gets 1.5 - 0.3 = 1.2 and Step 1.57.
        /// </summary>
        private static Spec SpecOf(Piece piece) {
            string key = piece.gameObject.name;
            if (Specs.TryGetValue(key, out Spec cached) && cached.Piece == piece) return cached;
            Plant plant = piece.GetComponent<Plant>();
            float body = BodyOf(key, piece.gameObject);
            float radius = plant != null ? plant.m_growRadius : Mathf.Max(Margin, Spacing(key) - body);
            cached = new Spec { Piece = piece, Plant = plant, Radius = radius, Body = body,
                Step = radius + body + Margin + Slack };
            Specs[key] = cached;
            return cached;
        }


        /// <summary>
        /// Matches by substring of the lowercased name; "bush" is tested first, so a name with both
        /// words uses the bush spacing.
        /// </summary>
        private static float Spacing(string name) {
            string n = name.ToLowerInvariant();
            if (n.Contains("bush")) return GcFields.Get("spacingBush", 1.5f);
            if (n.Contains("mushroom")) return GcFields.Get("spacingMushroom", 0.5f);
            return GcFields.Get("spacingOther", 1f);
        }


        /// <summary>
        /// Cached per name. It falls back to 0.2 when neither prefab nor instance exists. It takes
        /// the largest footprint of the prefab and of everything it grows into, so the spacing
        /// already fits the grown plant, then clamps to 0.05 through 1.5.
        /// </summary>
        private static float BodyOf(string name, GameObject instance) {
            if (Bodies.TryGetValue(name, out float cached)) return cached;
            // The registered prefab is preferred over the instance.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            GameObject body = prefab != null ? prefab : instance;
            float radius = body != null ? ColliderRadius(body) : 0.2f;
            Plant plant = body != null ? body.GetComponent<Plant>() : null;
            if (plant != null && plant.m_grownPrefabs != null) foreach (GameObject grown in plant.m_grownPrefabs) {
                if (grown != null) radius = Mathf.Max(radius, ColliderRadius(grown));
            }
            radius = Mathf.Clamp(radius, Margin, 1.5f);
            Bodies[name] = radius;
            return radius;
        }


        // Widest horizontal extent of a prefab's solid colliders around its pivot, including their offsets.
        private static float ColliderRadius(GameObject go) {
            float radius = 0f;
            Transform root = go.transform;
            foreach (Collider collider in go.GetComponentsInChildren<Collider>(true)) {
                if (collider.isTrigger) continue;
                // Lossy scale: the footprint follows the scale of the collider's transform.
                Vector3 scale = collider.transform.lossyScale;
                float sx = Mathf.Abs(scale.x), sz = Mathf.Abs(scale.z);
                float scaled = Mathf.Max(sx, sz);
                // Offset of the collider's transform from the prefab root in root space; its
                // horizontal length is added so colliders off the pivot widen the radius.
                Vector3 offset = root.InverseTransformPoint(collider.transform.position);
                float shift = new Vector2(offset.x, offset.z).magnitude;
                float extent;
                switch (collider) {
                    // Capsule and sphere centres are scaled by the larger horizontal scale along
                    // with the radius.
                    case CapsuleCollider cap:   extent = cap.radius * scaled + new Vector2(cap.center.x, cap.center.z).magnitude * scaled; break;
                    case SphereCollider sphere: extent = sphere.radius * scaled + new Vector2(sphere.center.x, sphere.center.z).magnitude * scaled; break;
                    // Half the wider box side. For size 1 by 0.6 at scale 2 with a centred box,
                    // extent = 0.5 * max(2, 1.2) = 1.
                    case BoxCollider box: extent = 0.5f * Mathf.Max(box.size.x * sx, box.size.z * sz) + new Vector2(box.center.x, box.center.z).magnitude * scaled; break;
                    // Mesh colliders use the mesh bounds extents only, without their centre.
                    case MeshCollider mesh when mesh.sharedMesh != null: extent = Mathf.Max(mesh.sharedMesh.bounds.extents.x * sx, mesh.sharedMesh.bounds.extents.z * sz); break;
                    default: extent = 0f; break;
                }
                radius = Mathf.Max(radius, extent + shift);
            }
            return radius;
        }


        // Largest grow radius of the plants that grow into a prefab, from the prefab registry.
        private static float GrownRadius(string name) {
            if (grownRadius == null) {
                grownRadius = new Dictionary<string, float>();
                if (ZNetScene.instance != null) foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
                    Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                    if (plant?.m_grownPrefabs is GameObject[] growns) {
                        foreach (GameObject grown in growns) if (grown != null) {
                            // When several plants grow into the same prefab, the largest grow
                            // radius wins.
                            if (!grownRadius.TryGetValue(grown.name, out float seen) || plant.m_growRadius > seen)
                                grownRadius[grown.name] = plant.m_growRadius;
                        }
                    }
                }
            }
            // -1 marks a prefab nothing grows into; InfoOf then falls back to the name-based
            // spacing.
            return grownRadius.TryGetValue(name, out float value) ? value : -1f;
        }


        /// <summary>
        /// None marks objects that CollectNeighbours ignores.
        /// </summary>
        private enum Kind : byte {
            None,
            Plant,
            Pickable
        }


        /// <summary>
        /// Radius is the space an object demands around itself; Body is the footprint it occupies.
        /// </summary>
        private struct PrefabInfo {
            public Kind Kind;
            public float Radius;
            public float Body;
        }


        /// <summary>
        /// Classifies a networked object by prefab hash: Plant takes its own grow radius, and
        /// Pickable takes the grow radius of its source plant or the spacing fallback.
        /// </summary>
        private static PrefabInfo InfoOf(int hash) {
            if (Prefabs.TryGetValue(hash, out PrefabInfo cached)) return cached;
            PrefabInfo info = new PrefabInfo { Kind = Kind.None };
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            if (prefab != null) {
                if (prefab.GetComponent<Plant>() is Plant plant && plant != null) info = new PrefabInfo { Kind = Kind.Plant, Radius = plant.m_growRadius, Body = BodyOf(prefab.name, prefab) };
                else if (prefab.GetComponent<Pickable>() != null) {
                    float body = BodyOf(prefab.name, prefab);
                    // The grow radius of the plant it came from, where the registry has one.
                    float grown = GrownRadius(prefab.name);
                    info = new PrefabInfo { Kind = Kind.Pickable, Radius = grown >= 0f ? grown : Mathf.Max(Margin, Spacing(prefab.name) - body), Body = body };
                }
            }
            Prefabs[hash] = info;
            return info;
        }


        /// <summary>
        /// Distance is measured in the horizontal plane only; heights are ignored.
        /// </summary>
        private static void CollectNeighbours(Vector3 around, float range) {
            Neighbours.Clear();
            if (ZNetScene.instance == null) return;
            float r2 = range * range;
            foreach (KeyValuePair<ZDO, ZNetView> instance in ZNetScene.instance.m_instances) {
                ZDO zdo = instance.Key;
                Vector3 point = zdo.GetPosition();
                float dx = point.x - around.x, dz = point.z - around.z;
                if (dx * dx + dz * dz > r2) continue;
                PrefabInfo info = InfoOf(zdo.GetPrefab());
                if (info.Kind == Kind.None) continue;
                Neighbours.Add(new Neighbour { Position = point, Radius = info.Radius, Body = info.Body });
            }
            // Own objects that the neighbour version has not received yet: without these, several
            // placements in quick succession stack on the same spot.
            for (int i = Recent.Count - 1; i >= 0; i--) {
                // Entries expire three seconds after Placed added them and are removed back to
                // front so indices stay valid.
                if (Time.time > Recent[i].until) Recent.RemoveAt(i);
                else Neighbours.Add(new Neighbour { Position = Recent[i].pos, Radius = Recent[i].spec.Radius, Body = Recent[i].spec.Body });
            }
        }


        /// <summary>
        /// Each side's demanded radius must clear the other's body. For spec radius 0.5 and body
        /// 0.2 against neighbour radius 1.2 and body 0.3, need = max(0.8, 1.4) + 0.05 = 1.45.
        /// </summary>
        private static bool PairOk(Vector3 point, Spec spec) {
            foreach (Neighbour neighbour in Neighbours) {
                float need = Mathf.Max(spec.Radius + neighbour.Body, neighbour.Radius + spec.Body) + Margin;
                float dx = neighbour.Position.x - point.x, dz = neighbour.Position.z - point.z;
                if (dx * dx + dz * dz < need * need) return false;
            }
            return true;
        }


        /// <summary>
        /// Rejects points under water, off terrain, in the wrong biome, on uncultivated ground
        /// where that is needed, under a roof or overlapping solid objects.
        /// </summary>
        private static bool Grows(Vector3 point, Spec spec) {
            if (ZoneSystem.instance != null && point.y < ZoneSystem.instance.m_waterLevel) return false;
            Heightmap hm = Heightmap.FindHeightmap(point);
            if (hm == null) return false;
            Heightmap.Biome biome = hm.GetBiome(point, Slack, false);
            if (spec.Piece.m_onlyInBiome != 0 && (biome & spec.Piece.m_onlyInBiome) == 0) return false;
            Plant plant = spec.Plant;
            if (plant != null) {
                if ((biome & plant.m_biome) == 0) return false;
                if (plant.m_needCultivatedGround && !hm.IsCultivated(point)) return false;
                // Plants that need something to attach to are never placed by the grid.
                if (plant.m_attachDistance > 0f) return false;
                bool shielded = ShieldGenerator.IsInsideShield(point);
                if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !shielded) return false;
                if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !shielded) return false;
                if (roofMask == 0) roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
                // Any hit on these layers up to 100 m above the point counts as a roof.
                if (Physics.Raycast(point + Vector3.up * 0.1f, Vector3.up, 100f, roofMask)) return false;
            }
            if (spec.Piece.m_cultivatedGroundOnly && !hm.IsCultivated(point)) return false;
            if (spaceMask == 0) spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            // Plant and pickable colliders are skipped here because PairOk already judged them by
            // spacing; anything else in the sphere refuses the point.
            int n = Physics.OverlapSphereNonAlloc(point, spec.Radius + Slack, Hits, spaceMask);
            for (int i = 0; i < n; i++) {
                Collider collider = Hits[i];
                if (collider == null) continue;
                if (collider.GetComponentInParent<Plant>() != null || collider.GetComponentInParent<Pickable>() != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rounds to 10 cm, puts x in the high 32 bits and xors z in as an unsigned value. For x
        /// 12.34 and z 5.01 the key is 123 &lt;&lt; 32 ^ 50; points within 5 cm share a key.
        /// </summary>
        private static long Key(Vector3 point) {
            return (long)Mathf.RoundToInt(point.x * 10f) << 32 ^ (uint)Mathf.RoundToInt(point.z * 10f);
        }

        private static bool IsFailed(Vector3 point) {
            return Failed.TryGetValue(Key(point), out float until) && Time.time < until;
        }


        /// <summary>
        /// Cached Search result for the field in slotField and the spec in slotSpec; searchUntil
        /// limits new searches to one every 0.25 s.
        /// </summary>
        private static Vector3? slot;
        private static float searchUntil;
        private static FieldView slotField;
        private static Spec slotSpec;

        // The first free point of the field's staggered grid within reach of the player, row by row.
        private static Vector3? Search(Player player, Field field, Spec spec) {
            Vector3 at = player.transform.position;
            float reach = Reach;
            CollectNeighbours(at, reach + 4f);
            float step = spec.Step;
            // With rows sqrt(3)/2 of a step apart and shifted half a step, each point is exactly
            // one step from its neighbours in adjacent rows, forming equilateral triangles.
            float rowDepth = step * 0.8660254f;         // sqrt(3)/2
            // For a body of 0.2 the first row lies 0.25 from the edge; larger bodies are capped at
            // 0.25 + 0.05.
            float first = Mathf.Min(spec.Body, 0.25f) + Margin;   // distance of the first row from the edge

            // Projects the corners onto the field's Along and Inward axes to get its extent in
            // field coordinates.
            float minA = float.MaxValue, maxA = float.MinValue, lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector3 corner in field.Points) {
                Vector3 d = corner - field.Origin;
                float a = d.x * field.Along.x + d.z * field.Along.z;
                float b = d.x * field.Inward.x + d.z * field.Inward.z;
                minA = Mathf.Min(minA, a); maxA = Mathf.Max(maxA, a);
                lo = Mathf.Min(lo, b); hi = Mathf.Max(hi, b);
            }
            Vector3 n = at - field.Origin;
            float ta = n.x * field.Along.x + n.z * field.Along.z;
            float tb = n.x * field.Inward.x + n.z * field.Inward.z;
            // Narrows that extent to the square of reach around the player; an empty overlap means
            // nothing is in reach.
            minA = Mathf.Max(minA, ta - reach); maxA = Mathf.Min(maxA, ta + reach);
            lo = Mathf.Max(lo, tb - reach); hi = Mathf.Min(hi, tb + reach);
            if (minA > maxA || lo > hi) return null;

            // Row indices can be negative; (iA & 1) still alternates correctly because -1 & 1 is
            // 1.
            int firstRow = Mathf.FloorToInt((lo - first) / rowDepth);
            int last = Mathf.CeilToInt((hi - first) / rowDepth);
            for (int iA = firstRow; iA <= last; iA++) {
                float y = first + iA * rowDepth;
                // Every other row is offset by half a step, so the plants of a row do not stand behind
                // those of the next one like squares in a grid.
                float ox = ((iA & 1) == 1) ? step * 0.5f : 0f;
                int iB0 = Mathf.FloorToInt((minA - ox) / step), iB1 = Mathf.CeilToInt((maxA - ox) / step);
                for (int iB = iB0; iB <= iB1; iB++) {
                    float x = iB * step + ox;
                    Vector3 point = field.Origin + field.Along * x + field.Inward * y;
                    Vector3 delta = point - at;
                    // The square from above is cut down to a circle of reach here.
                    if (delta.x * delta.x + delta.z * delta.z > reach * reach) continue;
                    if (!field.Contains(point)) continue;
                    if (field.EdgeDistance(point) < first) continue;
                    point.y = Geometry.Ground(point);
                    // Cheap checks run first, so the raycast and overlap in Grows run only for
                    // points that passed the refused-target and spacing tests.
                    if (IsFailed(point) || !PairOk(point, spec) || !Grows(point, spec)) continue;
                    return point;
                }
            }
            return null;
        }


        /// <summary>
        /// True for the current ghost update once Redirect has moved the aim; Capture and EndGhost
        /// read it.
        /// </summary>
        internal static bool Redirected;
        private static bool inGhost;
        private static bool blocking;
        private static Vector3 target;
        private static Player.PlacementStatus captured;
        private static Vector3 capturedPosition;
        private static bool lastValid;
        /// <summary>
        /// Set by Update while Use is held near a field; lets Redirect fall back to the nearest
        /// field.
        /// </summary>
        private static bool holding;
        private static bool noSeeds;
        private static float nextAuto;
        private static float autoClickUntil;
        private static float nextNoSlot;
        private static bool warnedPlantEasily;

        /// <summary>
        /// Opens the window in which Redirect acts, so PieceRayTest calls outside a ghost update
        /// are left alone.
        /// </summary>
        internal static void BeginGhost() { inGhost = true; Redirected = false; blocking = false; }

        internal static bool Redirect(Player player, bool hit, Vector3 aim, out Vector3 point) {
            point = Vector3.zero;
            if (!inGhost || player != Player.m_localPlayer || !Plugin.On || !Plugin.HoldsCultivator(player)) return false;
            Piece selected = player.GetSelectedPiece();
            if (!IsPlantable(selected)) return false;
            if (PlantEasily) {
                if (!warnedPlantEasily) {
                    warnedPlantEasily = true;
                    Plugin.Log.LogWarning("Felder: PlantEasily ist installiert (setzt ganze Raster je Klick), deshalb pflanzen Felder nicht automatisch.");
                }
                return false;
            }
            RefreshCaches();
            FieldView view = hit ? Plugin.At(aim) : null;
            FieldView useView = view;
            // While Use is held, the nearest field within reach is used even when the aim is off
            // the field, so planting continues while looking away.
            if (useView == null && holding) useView = Plugin.Nearest(player.transform.position, Reach);
            Field field = useView != null ? useView.Data : null;
            if (field == null) { slot = null; return false; }
            Spec spec = SpecOf(selected);
            // A new search runs when the field or spec changes or 0.25 s have passed; otherwise
            // the cached slot is reused.
            if (useView != slotField || !ReferenceEquals(spec, slotSpec) || Time.time >= searchUntil) {
                slotField = useView;
                slotSpec = spec;
                searchUntil = Time.time + 0.25f;
                slot = Search(player, field, spec);
            }
            // No free point left: aiming at the field blocks the ghost, otherwise the game goes on as usual.
            if (slot == null) {
                // Only aiming directly at a field blocks, not the nearest-field fallback.
                blocking = view != null;
                return false;
            }
            point = slot.Value;
            target = point;
            Redirected = true;
            return true;
        }

        /// <summary>
        /// Runs before other postfixes and stores the status and ghost position the game computed
        /// for the redirected point.
        /// </summary>
        internal static void Capture(Player player) {
            if (Redirected && player.m_placementGhost != null) { captured = player.m_placementStatus; capturedPosition = player.m_placementGhost.transform.position; }
        }

        /// <summary>
        /// Runs after all other postfixes; the flashGuardStone argument of UpdatePlacementGhost
        /// arrives as placing.
        /// </summary>
        internal static void EndGhost(Player player, bool placing) {
            inGhost = false;
            GameObject ghost = player.m_placementGhost;
            lastValid = false;
            if (ghost == null) return;
            if (Redirected) {
                // A later patch may have moved the ghost again.
                if ((ghost.transform.position - capturedPosition).sqrMagnitude > 1e-6f) {
                    ghost.transform.position = capturedPosition;
                    player.m_placementStatus = captured;
                    player.SetPlacementGhostValid(captured == Player.PlacementStatus.Valid);
                }
                Player.PlacementStatus status = player.m_placementStatus;
                lastValid = status == Player.PlacementStatus.Valid;
                // A refused point is skipped for a while; protected zones for longer than the rest.
                if (!lastValid) {
                    bool protectedZone = status == Player.PlacementStatus.PrivateZone || status == Player.PlacementStatus.NoBuildZone;
                    // Refused targets are keyed by Key, so Search skips the same 10 cm cell until
                    // the time expires.
                    Failed[Key(target)] = Time.time + (protectedZone ? 30f : 3f);
                }
            } else if (blocking || (placing && Time.time < autoClickUntil)) {
                player.m_placementStatus = Player.PlacementStatus.MoreSpace;
                player.SetPlacementGhostValid(false);
            }
        }


        /// <summary>
        /// Counts a fresh plant as a neighbour for three seconds, forces a new search and closes
        /// the automatic press window.
        /// </summary>
        internal static void Placed(Piece piece, Vector3 position) {
            if (!IsPlantable(piece)) return;
            Recent.Add((position, SpecOf(piece), Time.time + 3f));
            searchUntil = 0f;
            autoClickUntil = 0f;
        }


        // ----- Automatic planting while Use is held ---------------------------------------------------
        internal static void Update(Player player, Piece selected) {
            Expire();
            // Any state left over from holding is cleared when the selection is not plantable or
            // the other plugin is present.
            if (player == null || !IsPlantable(selected) || PlantEasily) { holding = false; noSeeds = false; return; }
            bool held = ZInput.GetButton("Use") && !Gc.TextInputActive() && !InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible()
                && !Menu.IsVisible() && !UnifiedPopup.IsVisible() && !player.IsDead();
            // Holding only counts with a field within reach; releasing Use also clears the
            // no-seeds latch.
            if (!held || Plugin.Nearest(player.transform.position, Reach) == null) { holding = false; noSeeds = false; return; }
            holding = true;
            if (noSeeds || Time.time < nextAuto) return;
            // Nowhere to put anything: say so, otherwise the hold is empty work and nobody knows why.
            if (!lastValid) {
                nextAuto = Time.time + 0.25f;
                if (Time.time >= nextNoSlot) {
                    nextNoSlot = Time.time + 3f;
                    Gc.TopLeft(GcLoc.Get("gccf_no_slot"));
                }
                return;
            }
            ItemDrop.ItemData attack = player.GetRightItem();
            // Stamina is checked against the right-hand item's attack cost; on failure the bar
            // flashes and the next try waits half a second.
            if (attack == null || !player.HaveStamina(attack.m_shared.m_attack.m_attackStamina)) {
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                nextAuto = Time.time + 0.5f;
                return;
            }
            // Missing seeds latch noSeeds, which stops further attempts until Use is released.
            if (!player.m_noPlacementCost && !player.HaveRequirements(selected, Player.RequirementMode.CanBuild)) {
                noSeeds = true;
                Gc.TopLeft(GcLoc.Get("gccf_no_seeds"));
                return;
            }
            // Stamps the place-press time to request a placement now; autoClickUntil gives
            // EndGhost its 0.3 s window.
            player.m_placePressedTime = Time.time;
            autoClickUntil = Time.time + 0.3f;
            // The configured interval is floored at 0.1 s.
            nextAuto = Time.time + Mathf.Max(0.1f, GcFields.Get("interval", 0.5f));
        }


        // Drops failed targets whose time has run out.
        private static void Expire() {
            Expired.Clear();
            foreach (KeyValuePair<long, float> entry in Failed) if (Time.time > entry.Value) Expired.Add(entry.Key);
            foreach (long key in Expired) Failed.Remove(key);
        }
    }


    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class FieldGhostPatch {
        /// <summary>
        /// Runs before the ghost update so Redirect is active during its ray test.
        /// </summary>
        private static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) Planting.BeginGhost(); }

        /// <summary>
        /// First postfix, so Capture sees the ghost before other postfixes can move it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Planting.Capture(__instance); }
    }


    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class FieldGhostLastPatch {
        /// <summary>
        /// Last postfix, so EndGhost can undo movements made by earlier ones.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, bool flashGuardStone) {
            if (__instance == Player.m_localPlayer) Planting.EndGhost(__instance, flashGuardStone);
        }
    }


    /// <summary>
    /// Patched by name string; last priority lets the redirect override other patches' results.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class FieldRayPatch {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, ref bool __result, ref Vector3 point, ref Vector3 normal,
            ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface) {
            // On redirect the ray result becomes a flat ground hit at the target, with no piece or
            // water surface and the heightmap found there.
            if (!Planting.Redirect(__instance, __result, point, out Vector3 target)) return;
            point = target;
            normal = Vector3.up;
            piece = null;
            heightmap = Heightmap.FindHeightmap(target);
            waterSurface = null;
            __result = true;
        }
    }


    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    internal static class FieldPlacedPatch {
        private static void Postfix(Player __instance, Piece piece, Vector3 pos) {
            // Only the local player's placements feed Recent.
            if (__instance == Player.m_localPlayer) Planting.Placed(piece, pos);
        }
    }
}
