/*
 * Adds a "mark field" piece to the cultivator's build table and runs the client-side workflow for
 * drawing fields on the ground. Init binds the config and hooks Jotunn events. CreateMarker clones
 * cultivate_v2, strips its terrain components and tags the clone with FieldMarker, and AttachView
 * puts FieldView on the GC_Field prefab. On each Update the piece is toggled to match On, existing
 * fields are shown while the cultivator is held, and the draft line and planting are refreshed.
 * Harmony prefixes route left click to Click, right click to RightClick and Escape to CancelDraft.
 * All of these work on the shared Draft list, which Close turns into a networked GC_Field object
 * whose ZDO holds the points. Existing fields are looked up through FieldView.All.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Client.Fields
{
    /// <summary>
    /// Felder: Kultivator-Menüeintrag "Feld markieren" (geklonter
    /// Cultivate-Reifen ohne Terrainwirkung). Punkte per Linksklick setzen,
    /// ein Klick auf den ersten Punkt schließt das Feld, Rechtsklick nimmt den
    /// letzten Punkt zurück, Escape verwirft die Markierung. Das Feld wird als
    /// Welt-Objekt GC_Field angelegt.
    /// </summary>
    internal static class Plugin
    {
        internal static ManualLogSource Log = null;
        /// <summary>
        /// Master switch from the local config; the effective state is On, which also needs the
        /// server rule, the GC_Field prefab and ClientLayer.Allowed and ClientLayer.OnServer.
        /// </summary>
        internal static ConfigEntry<bool> Enabled = null;
        internal static ConfigEntry<FieldColor> Tint = null;
        internal static ConfigEntry<int> FillOpacity = null;
        internal static ConfigEntry<int> LineOpacity = null;

        internal const string MarkerName = "GC_FieldMarker";
        private const string CultivatorTable = "_CultivatorPieceTable";
        private const float CloseRadius = 1f;
        private const float MaxRadius = 100f;

        /// <summary>
        /// True only while the scene has a GC_Field prefab registered.
        /// </summary>
        internal static bool PrefabAvailable =>
            ZNetScene.instance != null
            && ZNetScene.instance.GetPrefab("GC_Field") != null;

        /// <summary>
        /// Re-evaluated on every access, so a change in the server's "enabled" rule or in
        /// ClientLayer takes effect at the next Update.
        /// </summary>
        internal static bool On =>
            Enabled.Value
            && GC.Shared.GcFields.Get("enabled", true)
            && PrefabAvailable
            && ClientLayer.Allowed
            && ClientLayer.OnServer;

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ClientLayer.Log;

            Enabled = GC.Shared.Gc.Bind(Config, "12 - Fields", "Enabled", true,
                "Felder mit dem Kultivator anzeigen, markieren und in Reihen bepflanzen (die Regeln gibt GC_Server vor).", null);

            Tint = GC.Shared.Gc.Bind(Config, "12 - Fields", "Color", FieldColor.Yellow,
                "Farbe von Fläche und Rand (Yellow = Valheim-Gelb).", null);
            FillOpacity = GC.Shared.Gc.Bind(Config, "12 - Fields", "FillOpacity", 10,
                "Deckkraft der Fläche in Prozent (nachts automatisch gedämpft).", new AcceptableValueRange<int>(0, 100));
            LineOpacity = GC.Shared.Gc.Bind(Config, "12 - Fields", "LineOpacity", 55,
                "Deckkraft des Rands in Prozent.", new AcceptableValueRange<int>(0, 100));
            // Any change to colour or opacity makes Materials rebuild through Changed.
            Tint.SettingChanged += (_, _) => Materials.Changed();
            FillOpacity.SettingChanged += (_, _) => Materials.Changed();
            LineOpacity.SettingChanged += (_, _) => Materials.Changed();

            // The marker is cloned once the vanilla prefabs exist, because it needs cultivate_v2.
            // The view is attached after all prefabs are registered.
            PrefabManager.OnVanillaPrefabsAvailable += CreateMarker;
            PrefabManager.OnPrefabsRegistered += AttachView;
        }

        private static void AttachView()
        {
            // The planting caches are reset on every registration pass, even when GC_Field turns
            // out to be missing.
            Planting.ResetCaches();
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("GC_Field")
                : null;
            if (prefab == null)
            {
                Log.LogWarning("Felder: Welt-Objekt GC_Field fehlt (GC_Server zu alt oder nicht installiert), Felder bleiben aus.");
                return;
            }
            // This guard keeps a second FieldView off the prefab if the event fires again.
            if (prefab.GetComponent<FieldView>() == null)
            {
                prefab.AddComponent<FieldView>();
            }
        }

        // --- Menüeintrag + Marker-Modus ---

        internal static bool HoldsCultivator(Player player)
        {
            // The cultivator is recognised by the name of the piece table on the right-hand item,
            // not by the item itself.
            ItemDrop.ItemData item = player != null ? player.GetRightItem() : null;
            PieceTable active = item?.m_shared?.m_buildPieces;
            return active != null && active.name == CultivatorTable;
        }

        internal static bool IsMarker(Piece piece) =>
            piece != null && piece.GetComponent<FieldMarker>() != null;

        private static void CreateMarker()
        {
            // Unsubscribes itself, so the clone and the menu entry are created only once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateMarker;

            GameObject marker = PrefabManager.Instance.CreateClonedPrefab(MarkerName, "cultivate_v2");
            if (marker == null)
            {
                Log.LogError("Felder: cultivate_v2 nicht gefunden, kein Menüeintrag „Feld markieren“.");
                return;
            }
            // Removes every TerrainOp and TerrainModifier, including those on inactive children,
            // so that placing the marker cannot change the terrain. The ghost visuals of the clone
            // remain.
            foreach (TerrainOp op in marker.GetComponentsInChildren<TerrainOp>(true))
            {
                UnityEngine.Object.DestroyImmediate(op);
            }
            foreach (TerrainModifier tm in marker.GetComponentsInChildren<TerrainModifier>(true))
            {
                UnityEngine.Object.DestroyImmediate(tm);
            }
            // FieldMarker is the tag that IsMarker checks, and every patch below relies on it.
            marker.AddComponent<FieldMarker>();

            Piece piece = marker.GetComponent<Piece>();
            // Kept so that Update can switch m_enabled on and off with On.
            MarkerPiece = piece;
            piece.m_name = GcLoc.Get("gccf_marker_name");
            piece.m_description = GcLoc.Get("gccf_marker_desc");
            piece.m_icon = Icon();
            // No cost, no crafting station and no ground or biome restriction, so the marker can
            // be used anywhere.
            piece.m_resources = Array.Empty<Piece.Requirement>();
            piece.m_craftingStation = null;
            piece.m_cultivatedGroundOnly = false;
            piece.m_vegetationGroundOnly = false;
            piece.m_onlyInBiome = Heightmap.Biome.None;

            PieceManager.Instance.AddPiece(new CustomPiece(marker, true, new PieceConfig
            {
                PieceTable = CultivatorTable,
            }));
            Log.LogInfo("Felder: Menüeintrag „Feld markieren“ im Kultivator angelegt.");
        }

        internal static Piece MarkerPiece;

        private static Sprite Icon()
        {
            // Draws a 64×64 icon pixel by pixel. Each later rule overwrites the earlier ones: fill
            // and stripes, then the outline, then the corner dots.
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Vector2[] corners =
            {
                new Vector2(10, 14), new Vector2(54, 10), new Vector2(50, 54), new Vector2(14, 46),
            };
            List<Vector3> icon = new List<Vector3>();
            foreach (Vector2 c in corners) icon.Add(new Vector3(c.x, 0, c.y));
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    Color color = new Color(0, 0, 0, 0);
                    if (Geometry.Contains(icon, x + 0.5f, y + 0.5f))
                    {
                        color = new Color(0.30f, 0.80f, 0.30f, 0.6f);
                        // grobe Beete-Streifung: Erde, dazwischen Gras
                        if ((y / 6) % 2 == 0 && x % 6 < 3)
                        {
                            color = new Color(0.45f, 0.30f, 0.15f, 1f);
                        }
                    }
                    // Pixels within 1.6 of any edge become outline, painted over the fill.
                    if (Geometry.EdgeDistance(icon, new Vector3(x + 0.5f, 0, y + 0.5f)) < 1.6f)
                    {
                        color = new Color(0.40f, 1.0f, 0.40f, 1f);
                    }
                    // Eckpunkte als helle Knoten
                    foreach (Vector2 c in corners)
                    {
                        // Pixels within 3.5 of a corner are painted last, so the corner dots lie
                        // on top of the outline.
                        if (Vector2.Distance(c, new Vector2(x, y)) < 3.5f)
                        {
                            color = new Color(1f, 0.9f, 0.3f, 1f);
                        }
                    }
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            // The piece list is rebuilt only when the state differs, not every frame.
            if (MarkerPiece != null && player != null && MarkerPiece.m_enabled != On)
            {
                MarkerPiece.m_enabled = On;
                player.UpdateAvailablePiecesList();
            }

            bool selecting = player != null && On && HoldsCultivator(player);
            if (selecting)
            {
                Materials.Tick();
            }

            // Runs even when not selecting, so that fields are hidden once after the cultivator is
            // put away.
            ShowFields(selecting);

            if (!selecting)
            {
                // Putting the cultivator away or losing On discards any unfinished draft.
                if (Draft.Count > 0)
                {
                    Draft.Clear();
                }
                UpdateDraftLine(null);
                Planting.Update(null, null);
                // Clearing this lets a hint show again when the piece is selected next time,
                // subject to the nextHint timer.
                lastSelected = null;
                return;
            }

            Piece selected = player.GetSelectedPiece();
            if (selected != lastSelected)
            {
                lastSelected = selected;
                Hint(selected);
            }
            // The preview line shows only while the marker is selected. The draft itself is kept
            // when another piece is chosen.
            UpdateDraftLine(IsMarker(selected) ? player : null);
            Planting.Update(player, selected);
        }

        private static bool shownFields;

        private static void ShowFields(bool show)
        {
            // Once the fields are hidden, this stops FieldView.All from being walked every frame
            // without the cultivator.
            if (!show && !shownFields)
            {
                return;
            }
            shownFields = show;
            foreach (FieldView view in FieldView.All)
            {
                if (view != null)
                {
                    view.Show(show);
                }
            }
        }

        private static float nextHint;
        private static Piece lastSelected;

        /// <summary>Zeigt zum gewählten Baustück einen Hinweis, höchstens alle 60 bzw. 120 Sekunden.</summary>
        private static void Hint(Piece selected)
        {
            // The marker hint and the planting hint share nextHint, so either one also holds back
            // the other.
            if (Time.time < nextHint || selected == null)
            {
                return;
            }
            if (IsMarker(selected))
            {
                nextHint = Time.time + 60f;
                GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_hint_marker"));
                return;
            }
            // The planting hint appears only when PlantEasily is off and a field lies within 30 of
            // the player.
            if (Planting.IsPlantable(selected) && !Planting.PlantEasily
                && Nearest(Player.m_localPlayer.transform.position, 30f) != null)
            {
                nextHint = Time.time + 120f;
                GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_hint_plant"));
            }
        }

        // --- Vorschau (Linien bis zur Maus) ---

        private static LineRenderer draftLine;

        private static void UpdateDraftLine(Player player)
        {
            if (player == null || Draft.Count == 0)
            {
                if (draftLine != null)
                {
                    draftLine.enabled = false;
                }
                return;
            }
            // The line object is created lazily once, kept across scene loads by
            // DontDestroyOnLoad, and then reused.
            if (draftLine == null)
            {
                GameObject go = new GameObject("GC_FieldDraft");
                UnityEngine.Object.DontDestroyOnLoad(go);
                draftLine = go.AddComponent<LineRenderer>();
                draftLine.useWorldSpace = true;
                draftLine.widthMultiplier = 0.07f;
                draftLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                draftLine.receiveShadows = false;
                draftLine.material = Materials.Draft;
            }
            List<Vector3> points = new List<Vector3>();
            foreach (Vector3 p in Draft)
            {
                // Points are lifted 0.15 so the line does not sink into the ground.
                points.Add(p + Vector3.up * 0.15f);
            }
            // The last segment follows the placement ghost and previews the next edge.
            GameObject ghost = player.m_placementGhost;
            if (ghost != null && ghost.activeSelf)
            {
                points.Add(ghost.transform.position + Vector3.up * 0.15f);
            }
            draftLine.enabled = true;
            draftLine.positionCount = points.Count;
            draftLine.SetPositions(points.ToArray());
        }

        /// <summary>Linksklick = Punkt setzen; zurück zum ersten Punkt = schließen.</summary>
        internal static void Click(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            if (ghost == null || !ghost.activeSelf)
            {
                return;
            }
            Vector3 point = ghost.transform.position;
            // The point is snapped to the ground height from Geometry.Ground; the ghost's own
            // height is discarded.
            point.y = Geometry.Ground(point);

            // A click within CloseRadius (1, horizontal) of the first point tries to close the
            // field. With fewer than three points it only shows a message and adds nothing.
            if (Draft.Count > 0 && Flat(point, Draft[0]) <= CloseRadius)
            {
                if (Draft.Count >= 3)
                {
                    Close(player);
                }
                else
                {
                    GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_need_three"));
                }
                return;
            }
            // Der Startpunkt darf nicht in einem vorhandenen Feld liegen; ab der
            // zweiten Ecke prüft EdgeAllowed jede neue Kante.
            if (Draft.Count == 0 && At(point) != null)
            {
                GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_inside_other"));
                return;
            }
            // With the default of 32, the 33rd click is refused because Draft.Count is already 32.
            // A value of 0 or less removes the limit.
            int maxPoints = GC.Shared.GcFields.Get("maxPoints", 32);
            if (maxPoints > 0 && Draft.Count >= maxPoints)
            {
                GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_too_many", maxPoints));
                return;
            }
            // fromIndex is the index of the current last point, where the new edge starts.
            if (Draft.Count > 0 && !EdgeAllowed(Draft[Draft.Count - 1], point, Draft.Count - 1))
            {
                return;
            }
            Draft.Add(point);
        }

        internal static readonly List<Vector3> Draft = new List<Vector3>();

        private static float Flat(Vector3 a, Vector3 b)
        {
            // Both vectors are struct copies, so zeroing y does not affect the caller's points.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Prüft eine neue Kante gegen die Regeln: Länge, keine Überschneidung
        /// mit dem bisherigen Rand, keines der vorhandenen Felder.
        /// </summary>
        private static bool EdgeAllowed(Vector3 from, Vector3 to, int fromIndex, bool closing = false)
        {
            // A maxEdge of 0 or less turns off the length limit.
            float maxEdge = GC.Shared.GcFields.Get("maxEdge", 50f);
            if (maxEdge > 0f && Flat(from, to) > maxEdge)
            {
                GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_too_long", maxEdge.ToString("0.#")));
                return false;
            }
            // Zu kurze Kanten werden still übergangen, damit kein Stummel entsteht.
            if (Flat(from, to) < 0.3f)
            {
                return false;
            }
            for (int i = 0; i + 1 < Draft.Count; i++)
            {
                // Edge i runs from Draft[i] to Draft[i+1], and the edge that ends at the new
                // edge's start is skipped. When closing, edge 0 is skipped too because it starts
                // at Draft[0]. Example: with four points and fromIndex 3, edges 2 and 0 are
                // skipped and only edge 1 is tested.
                if (i == fromIndex - 1 || i + 1 == fromIndex || (closing && i == 0))
                {
                    continue; // anschließende Kanten berühren sich nur im Punkt
                }
                if (Geometry.Crosses(Draft[i], Draft[i + 1], from, to))
                {
                    GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_crossing"));
                    return false;
                }
            }
            // Checks the new edge against every known field: its end point must not lie inside
            // one, and it must not cross any of their edges.
            foreach (FieldView view in FieldView.All)
            {
                Field f = view != null ? view.Data : null;
                if (f == null)
                {
                    continue;
                }
                // Only the end point is tested here. The start point was tested earlier, either as
                // the first point through At or as a previous end point.
                if (f.Contains(to))
                {
                    GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_overlap"));
                    return false;
                }
                // j trails i, so the edges also include the closing edge from the last point back
                // to the first.
                for (int i = 0, j = f.Points.Count - 1; i < f.Points.Count; j = i++)
                {
                    if (Geometry.Crosses(f.Points[j], f.Points[i], from, to))
                    {
                        GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_overlap"));
                        return false;
                    }
                }
            }
            return true;
        }

        private static void Close(Player player)
        {
            // The closing edge is checked by the same rules, with closing set so that edge 0 is
            // skipped.
            if (!EdgeAllowed(Draft[Draft.Count - 1], Draft[0], Draft.Count - 1, closing: true))
            {
                return;
            }
            // Copied so that clearing Draft later cannot change the points that are written.
            List<Vector3> points = new List<Vector3>(Draft);
            // An enclosed area below 1 square unit is refused, and the draft is kept.
            if (Mathf.Abs(Geometry.SignedArea(points)) < 1f)
            {
                GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_too_small"));
                return;
            }
            Vector3 center = Field.Centroid(points);
            foreach (Vector3 p in points)
            {
                // Every corner must lie within 100 horizontally of the vertex average.
                if (Flat(p, center) > MaxRadius)
                {
                    GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_too_big", MaxRadius.ToString("0")));
                    return;
                }
            }
            // The whole-polygon test catches cases that the per-edge checks miss, such as a new
            // outline that fully encloses an existing field.
            foreach (FieldView view in FieldView.All)
            {
                Field f = view != null ? view.Data : null;
                if (f != null && Geometry.Overlaps(points, f.Points))
                {
                    GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_overlap"));
                    return;
                }
            }
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("GC_Field")
                : null;
            if (prefab == null)
            {
                GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_no_server"));
                return;
            }
            // Welt-Objekt am Schwerpunkt anlegen; die Punkte liegen im ZDO.
            Vector3 spot = Field.Centroid(points);
            spot.y = Geometry.Ground(spot);
            // If the instance has no valid ZNetView it is destroyed and the draft is kept, so the
            // player can try again.
            GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            ZNetView netView = go.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            // Draft is cleared only after the ZDO is written. Every earlier failure path leaves
            // the draft intact.
            Field.Write(netView.GetZDO(), points, player.GetPlayerID(), player.GetPlayerName(),
                GcGuildInfo.OwnGuildId());
            Draft.Clear();
            // The reported area is rounded to a whole number.
            GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_closed",
                Mathf.RoundToInt(Mathf.Abs(Geometry.SignedArea(points)))));
        }

        /// <summary>Letzten Punkt zurücknehmen oder ein gesetztes Feld entfernen lassen.</summary>
        internal static bool RightClick(Player player)
        {
            // Right click undoes a corner first. Only with an empty draft does it move on to
            // removing a field.
            if (Draft.Count > 0)
            {
                Draft.RemoveAt(Draft.Count - 1);
                return true;
            }
            FieldView view = AimedField(player);
            if (view == null)
            {
                return false;
            }
            Field data = view.Data;
            if (data == null)
            {
                return false;
            }
            string denied = Denied(player, data);
            if (denied != null)
            {
                GC.Shared.Gc.TopLeft(denied);
                // Returns true even when refused, so the click is consumed and does not open the
                // build menu.
                return true;
            }
            // Removal waits for confirmation. Remove checks the net view again because the field
            // may be gone by then.
            UnifiedPopup.Push(new YesNoPopup(GcLoc.Get("gccf_remove_title"), GcLoc.Get("gccf_remove_text"),
                () => { UnifiedPopup.Pop(); Remove(view); }, UnifiedPopup.Pop,
                false, false));
            return true;
        }

        /// <summary>Escape verwirft eine angefangene Markierung.</summary>
        internal static bool CancelDraft()
        {
            Player player = Player.m_localPlayer;
            // Escape discards the draft only when no other UI could want the key. Returning false
            // leaves Escape to Menu.
            if (Draft.Count == 0 || player == null || !IsMarker(player.GetSelectedPiece())
                || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible()
                || TextInput.IsVisible() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible()
                || UnifiedPopup.IsVisible() || Hud.InRadial()
                || Chat.instance != null && Chat.instance.m_wasFocused)
            {
                return false;
            }
            Draft.Clear();
            GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_cancel"));
            return true;
        }

        /// <summary>Grund, warum diese Spielerin das Feld nicht entfernen darf — oder null, wenn sie es darf.</summary>
        private static string Denied(Player player, Field data)
        {
            bool admin = GcMenu.CanChangeServer;
            // A stored creator of 0 never matches, so such fields can be removed under rules 1 and
            // 2 only by admins or the guild leader.
            bool creator = data.Creator != 0 && data.Creator == player.GetPlayerID();
            bool guildLead = data.Guild >= 0 && GC.Shared.GcGuildInfo.OwnGuildId() == data.Guild
                && GC.Shared.GcGuildInfo.IsLeader();
            // removeBy 1 allows the creator or an admin, 2 also allows the leader of the field's
            // guild, and 3 allows only admins. Any other value, including the default 0, lets
            // anyone remove the field.
            switch (GC.Shared.GcFields.Get("removeBy", 0))
            {
                case 1:
                    return (creator || admin) ? null : GcLoc.Get("gccf_denied_creator");
                case 2:
                    return (creator || admin || guildLead) ? null : GcLoc.Get("gccf_denied_guild");
                case 3:
                    return admin ? null : GcLoc.Get("gccf_denied_admin");
            }
            return null;
        }

        private static void Remove(FieldView view)
        {
            if (view == null)
            {
                return;
            }
            ZNetView net = view.View;
            if (net != null && net.IsValid())
            {
                // Ownership is claimed before the object is destroyed through ZNetScene.
                net.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                GC.Shared.Gc.TopLeft(GcLoc.Get("gccf_removed"));
            }
        }

        /// <summary>Feld unter dem Fadenkreuz, sofern in Platzierungsreichweite.</summary>
        private static FieldView AimedField(Player player)
        {
            if (GameCamera.instance == null)
            {
                return null;
            }
            Transform cam = GameCamera.instance.transform;
            // Casts up to 50 with the placement mask, then also limits the hit to the player's
            // place distance plus the ghost's extra distance.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_placeRayMask))
            {
                return null;
            }
            Piece ghostPiece = player.m_placementGhost != null
                ? player.m_placementGhost.GetComponent<Piece>() : null;
            float maxDist = player.m_maxPlaceDistance
                + (ghostPiece != null ? ghostPiece.m_extraPlacementDistance : 0);
            if (Vector3.Distance(player.m_eye.position, hit.point) > maxDist)
            {
                return null;
            }
            return At(hit.point);
        }

        internal static FieldView At(Vector3 point)
        {
            foreach (FieldView view in FieldView.All)
            {
                Field f = view != null ? view.Data : null;
                // The cheap bounding-box test runs before the polygon test. The first matching
                // field is returned.
                if (f != null && point.x >= f.MinX && point.x <= f.MaxX
                    && point.z >= f.MinZ && point.z <= f.MaxZ && f.Contains(point))
                {
                    return view;
                }
            }
            return null;
        }

        /// <summary>Nächstes Feld am Punkt innerhalb einer Reichweite.</summary>
        internal static FieldView Nearest(Vector3 point, float range)
        {
            FieldView best = null;
            // Starting at range means only fields within range can win. A point inside a field has
            // distance 0, and because the comparison is <=, a later field wins a tie.
            float bestDist = range;
            foreach (FieldView view in FieldView.All)
            {
                Field f = view != null ? view.Data : null;
                if (f == null || point.x < f.MinX - range || point.x > f.MaxX + range
                    || point.z < f.MinZ - range || point.z > f.MaxZ + range)
                {
                    continue;
                }
                float dist = f.Contains(point) ? 0f : f.EdgeDistance(point);
                if (dist <= bestDist)
                {
                    best = view;
                    bestDist = dist;
                }
            }
            return best;
        }
    }

    /// <summary>Hängt am Menü-Prefab; ohne diesen Komponenten greift keiner der Patches.</summary>
    public class FieldMarker : MonoBehaviour
    {
    }

    /// <summary>Linksklick mit dem Marker setzt einen Eckpunkt, statt ein Baustück zu platzieren.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class FieldClickPatch
    {
        /// <summary>
        /// Asks Harmony to run this prefix ahead of the other prefixes on TryPlacePiece.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !Plugin.IsMarker(piece))
            {
                return true;
            }
            // Returning false skips the vanilla placement, and __result reports that nothing was
            // placed. Marker clicks are swallowed even when On is false.
            __result = false;
            if (Plugin.On)
            {
                Plugin.Click(__instance);
            }
            return false;
        }
    }

    /// <summary>Rechtsklick nimmt den letzten Eckpunkt zurück oder bietet an, ein Feld zu entfernen.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateBuildGuiInput))]
    internal static class FieldRightClickPatch
    {
        private static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Plugin.On
                || !ZInput.GetButtonDown("BuildMenu") || Hud.IsPieceSelectionVisible()
                || PlayerController.HasInputDelay || Hud.InRadial()
                || !Plugin.IsMarker(__instance.GetSelectedPiece()))
            {
                return true;
            }
            // Vanilla input handling is skipped only when RightClick consumed the click.
            return !Plugin.RightClick(__instance);
        }
    }

    /// <summary>Escape verwirft ein angefangenes Feld.</summary>
    [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
    internal static class FieldEscapePatch
    {
        private static bool Prefix()
        {
            // Menu.Update is skipped only when Escape was pressed, the menu is not open and
            // CancelDraft discarded a draft. In that case the same keypress does not also open the
            // menu.
            return !ZInput.GetKeyDown(KeyCode.Escape, true)
                || Menu.IsVisible() || !Plugin.CancelDraft();
        }
    }
}
