/*
 * Builds a placeable wooden ladder at runtime from the game's wood_pole prefabs. Init binds the
 * settings and defers CreateLadder until vanilla prefabs exist. CreateLadder turns a cloned pole
 * into two thinned rails, adds rungs copied from the pole model, a single box collider and a
 * LadderClimb. It registers a 1 m hammer piece and a 2 m ladder added only as a prefab. The change
 * handlers ApplyEnabled and ApplyCost later update these registered pieces in place. CreateLadder
 * does nothing while the plugin with Guid is loaded.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using GC.Shared;

namespace GC.Server.Ladder {
  // Baubare Holzleiter aus zwei Holmen (wood_pole) und Sprossen.
  internal static class Plugin {
    // Guid des früheren eigenständigen Leiter-Mods: ist er geladen, hält sich dieser Teil zurück.
    public const string Guid = "sollavex.gc_ladder";
    public const string ModName = "GC_Ladder";
    public const string Version = "1.0.0";
    internal const string PrefabName = "GC_Ladder";
    internal const string ShortPrefabName = "GC_Ladder_1m";

    /// <summary>
    /// Sizes in metres: the distance from the centre to each rail, the target rail width, the rung
    /// thickness and the target gap between rungs.
    /// </summary>
    private const float HalfWidth = 0.3f;
    private const float RailThickness = 0.09f;
    private const float RungThickness = 0.05f;
    private const float RungSpacing = 0.33f;

    internal static Piece OldLadderPiece;
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static Piece LadderPiece;
    internal static ConfigEntry<int> WoodCost;
    internal static ConfigEntry<float> ExitDistance;

    internal static bool Blocked => Chainloader.PluginInfos.ContainsKey(Guid);

    internal static bool On => Enabled.Value && !Blocked;

    /// <summary>
    /// WoodCost is priced per 2 m, so the 1 m piece costs half, rounded up and at least 1: 4 gives
    /// 2, 5 gives 3, and 1 gives 1.
    /// </summary>
    internal static int PieceCost => Mathf.Max(1, Mathf.CeilToInt(WoodCost.Value / 2f));

    internal static void Init(ConfigFile config, Harmony harmony) {
      Log = ServerModule.Log;
      Enabled = Gc.BindSynced<bool>(config, "1 - Ladder", "Enabled", true,
        "Leiter baubar und benutzbar (wird vom Server vorgegeben, auch im Menü GC Option).", null);
      // Keeps the registered piece's enabled flag in step when the synced value changes after the
      // piece exists.
      Enabled.SettingChanged += (_, __) => ApplyEnabled();
      WoodCost = Gc.BindSynced<int>(config, "1 - Ladder", "WoodCost", 4,
        "Holzkosten pro 2 m Leiter. Ein Leiterstück ist 1 m hoch und kostet die Hälfte (aufgerundet).",
        new AcceptableValueRange<int>(1, 50));
      WoodCost.SettingChanged += (_, __) => ApplyCost();
      ExitDistance = Gc.Bind<float>(config, "1 - Ladder", "ExitDistance", 0.8f,
        "Abstand von der Leiter beim Absteigen in Metern.",
        new AcceptableValueRange<float>(0.3f, 2f));
      // Construction waits for this event because the wood_pole prefabs it clones are not
      // available yet during Init.
      PrefabManager.OnVanillaPrefabsAvailable += CreateLadder;
    }

    private static void CreateLadder() {
      // Unsubscribing first makes the ladder get built only once, even if the event fires again.
      PrefabManager.OnVanillaPrefabsAvailable -= CreateLadder;
      if (Blocked) return;

      GameObject pole = PrefabManager.Instance.GetPrefab("wood_pole");
      GameObject ladder = pole != null ? Build(ShortPrefabName, "wood_pole", pole, 1f) : null;
      // Also reached when Build itself failed and already logged its own error, so a missing clone
      // can produce two error lines.
      if (ladder == null || pole == null) {
        Log.LogError("wood_pole nicht gefunden, Leiter wird nicht erstellt.");
        return;
      }

      Sprite icon = LadderIcon();
      Piece piece = ladder.GetComponent<Piece>();
      LadderPiece = piece;
      // The initial state uses On, so a disabled setting or the older plugin being loaded leaves
      // the piece unbuildable.
      piece.m_enabled = On;
      piece.m_name = GcLoc.Get("gcld_name");
      piece.m_description = GcLoc.Get("gcld_desc");
      piece.m_icon = icon;

      // The 1 m piece costs PieceCost wood, with no extra per level, and the wood is recovered
      // when the piece is removed.
      PieceConfig pieceConfig = new PieceConfig {
        PieceTable = "_HammerPieceTable",
        Category = "Misc",
        CraftingStation = "piece_workbench",
        Requirements = new[] { new RequirementConfig("Wood", PieceCost, 0, true) }
      };
      PieceManager.Instance.AddPiece(new CustomPiece(ladder, true, pieceConfig));

      // Die alte 2-m-Leiter bleibt als Prefab bestehen, damit gebaute Leitern erhalten bleiben.
      GameObject oldLadder = Build(PrefabName, "wood_pole2", pole, 2f);
      // The 2 m ladder is set up by hand rather than through PieceConfig, so its name, icon and
      // cost are copied or set here directly.
      if (oldLadder != null) {
        Piece oldPiece = oldLadder.GetComponent<Piece>();
        OldLadderPiece = oldPiece;
        oldPiece.m_name = piece.m_name;
        oldPiece.m_description = piece.m_description;
        oldPiece.m_icon = icon;
        // If no Wood prefab is found, the 2 m ladder keeps whatever requirements came with the
        // cloned pole.
        ItemDrop wood = PrefabManager.Instance.GetPrefab("Wood")?.GetComponent<ItemDrop>();
        if (wood != null) {
          oldPiece.m_resources = new[] {
            new Piece.Requirement { m_resItem = wood, m_amount = WoodCost.Value, m_recover = true }
          };
        }
        // Added only as a prefab, so saved 2 m ladders still resolve while the hammer offers only
        // the 1 m piece.
        PrefabManager.Instance.AddPrefab(new CustomPrefab(oldLadder, true));
      }
    }

    /// <summary>
    /// Builds one ladder from a clone of poleName, with its foot at y = 0. The height is taken from
    /// the snappoints, or from fallbackHeight when they cannot define it. rungSource provides the
    /// rung mesh for both ladders. Returns null if the clone fails.
    /// </summary>
    private static GameObject Build(string name, string poleName, GameObject rungSource, float fallbackHeight) {
      GameObject ladder = PrefabManager.Instance.CreateClonedPrefab(name, poleName);
      if (ladder == null) {
        Log.LogError(poleName + " nicht gefunden, Leiter " + name + " wird nicht erstellt.");
        return null;
      }
      LogHierarchy(ladder.transform, poleName);
      Transform root = ladder.transform;

      // The fallback is a box centred at half the height, so it still reaches from y = 0 to
      // fallbackHeight.
      Bounds poleBounds = SnapBounds(root)
        ?? new Bounds(new Vector3(0f, fallbackHeight * 0.5f, 0f), new Vector3(0.2f, fallbackHeight, 0.2f));
      float height = poleBounds.size.y;

      LODGroup lod = ladder.GetComponent<LODGroup>();
      if (lod != null) UnityEngine.Object.DestroyImmediate(lod);

      // The children are copied into a list first, because they are later reparented, and that
      // would change the collection being enumerated.
      List<Transform> children = new List<Transform>();
      foreach (Transform child in root) children.Add(child);

      // Fuß der Leiter auf 0 setzen.
      float lift = -poleBounds.min.y;
      // Snappoints move along with everything else. Example: snappoints at y = -1 and y = 1 give
      // lift 1, so the foot sits at 0 and the top at 2.
      foreach (Transform child in children) child.localPosition += Vector3.up * lift;

      Transform model = root.Find("New");
      // Rail thickness is measured from the pole's "New" model where it exists, and otherwise from
      // every mesh under the root, both in root space.
      Bounds? railBounds = (model != null ? BoundsIn(model, root) : null) ?? BoundsIn(root, root);
      float railWidth = railBounds.HasValue ? Mathf.Max(railBounds.Value.size.x, railBounds.Value.size.z) : 0f;
      // Example: a pole 0.18 m thick gives 0.09 / 0.18 = 0.5. A width of 0.02 m or less, or none
      // found, keeps scale 1. The factor is clamped to 0.05–1.5.
      float railScale = railWidth > 0.02f ? Mathf.Clamp(RailThickness / railWidth, 0.05f, 1.5f) : 1f;

      GameObject railLeft = new GameObject("rail_L");
      railLeft.transform.SetParent(root, false);
      foreach (Transform child in children) {
        // Snappoints stay on the root, unscaled and unmoved. The rest keep their world placement,
        // which here equals root space because rail_L is still at the origin with scale 1.
        if (!child.CompareTag("snappoint")) child.SetParent(railLeft.transform, true);
      }
      // Only x and z are scaled, so the rail keeps the full ladder height.
      railLeft.transform.localScale = new Vector3(railScale, 1f, railScale);
      railLeft.transform.localPosition = new Vector3(-HalfWidth, 0f, 0f);

      // The right rail copies the left one with all its children. Afterwards the first descendant
      // whose name contains "snow" is destroyed, and no others.
      GameObject railRight = UnityEngine.Object.Instantiate(railLeft, root, false);
      railRight.name = "rail_R";
      railRight.transform.localPosition = new Vector3(HalfWidth, 0f, 0f);
      foreach (Transform part in railRight.GetComponentsInChildren<Transform>(true)) {
        if (part != railRight.transform && part.name.Contains("snow")) {
          UnityEngine.Object.DestroyImmediate(part.gameObject);
          break;
        }
      }

      // Only colliders on the root object itself are removed here; the single box collider added
      // below takes their place there.
      foreach (Collider collider in ladder.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);

      Transform rungModel = rungSource.transform.Find("New");
      int rungs = 0;
      if (rungModel != null) {
        // Example: a height of 1 gives round(3.03) = 3 rungs with a step of 0.333, placed at
        // 0.167, 0.5 and 0.833. A height of 2 gives 6 rungs. Very short ladders still get at least
        // 2.
        rungs = Mathf.Max(2, Mathf.RoundToInt(height / RungSpacing));
        float step = height / rungs;
        Bounds? rungBounds = BoundsIn(rungModel, rungSource.transform);
        Quaternion rotation = Quaternion.identity;
        Vector3 scale = Vector3.one;
        Vector3 offset = Vector3.zero;
        if (rungBounds.HasValue) {
          Bounds bounds = rungBounds.Value;
          Vector3 size = new Vector3(Mathf.Max(0.001f, bounds.size.x), Mathf.Max(0.001f, bounds.size.y), Mathf.Max(0.001f, bounds.size.z));
          // Längste Achse des Modells wird quer zwischen die Holme gelegt.
          int axis = size.y >= size.x && size.y >= size.z ? 1 : size.z >= size.x ? 2 : 0;
          // The rotation turns the model's longest axis onto the ladder's x axis, so the rung runs
          // across the rails.
          rotation = axis == 1 ? Quaternion.Euler(0f, 0f, 90f)
            : axis == 2 ? Quaternion.Euler(0f, 90f, 0f)
            : Quaternion.identity;
          // 0.6 + 0.09 = 0.69 m, which reaches the outer faces of both rails at ±0.345.
          float length = HalfWidth * 2f + RailThickness;
          // Example: a model sized (0.2, 2, 0.2) has y as its longest axis, so it is scaled by
          // (0.25, 0.345, 0.25) to become 0.69 long and 0.05 thick.
          scale = new Vector3(
            (axis == 0 ? length : RungThickness) / size.x,
            (axis == 1 ? length : RungThickness) / size.y,
            (axis == 2 ? length : RungThickness) / size.z);
          // Moves the shape so that the centre of the rotated and scaled model lands on the rung's
          // origin.
          offset = -(rotation * Vector3.Scale(bounds.center, scale));
        }
        for (int i = 0; i < rungs; i++) {
          GameObject rung = new GameObject("rung_" + i);
          rung.transform.SetParent(root, false);
          // Each rung sits in the middle of its slot, so the spacing is even and no rung lies
          // exactly at the foot or the top.
          rung.transform.localPosition = new Vector3(0f, step * (i + 0.5f), 0f);
          GameObject shape = new GameObject("shape");
          shape.transform.SetParent(rung.transform, false);
          shape.transform.localRotation = rotation;
          shape.transform.localScale = scale;
          shape.transform.localPosition = offset;
          GameObject copy = UnityEngine.Object.Instantiate(rungModel.gameObject, shape.transform, false);
          // Colliders are stripped from each rung copy, so the root box collider is the only
          // collider the ladder adds.
          foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        }
      } else {
        Log.LogWarning("Modell 'New' in wood_pole nicht gefunden, Leiter ohne Sprossen.");
      }

      BoxCollider box = ladder.AddComponent<BoxCollider>();
      box.center = new Vector3(0f, height * 0.5f, 0f);
      // The box spans the full rung length and the whole height, and is 0.12 m deep. Its centre is
      // at half the height because the foot sits at 0.
      box.size = new Vector3(HalfWidth * 2f + RailThickness, height, 0.12f);

      LadderClimb climb = ladder.AddComponent<LadderClimb>();
      climb.m_bottom = 0f;
      // The climb range runs from the foot at 0 to the measured height.
      climb.m_top = height;

      Log.LogInfo($"Leiter {name} erstellt: Höhe {height:F2} m, {rungs} Sprossen, Holme {railWidth:F2} m → ×{railScale:F2}.");
      return ladder;
    }

    /// <summary>
    /// Returns the bounds of every mesh under model, expressed in space's local coordinates. Box
    /// colliders are used only when no mesh has one. Returns null when neither exists.
    /// </summary>
    private static Bounds? BoundsIn(Transform model, Transform space) {
      Bounds? result = null;
      Matrix4x4 toSpace = space.worldToLocalMatrix;
      foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true)) {
        if (filter.sharedMesh != null)
          Encapsulate(ref result, filter.sharedMesh.bounds, toSpace * filter.transform.localToWorldMatrix);
      }
      if (!result.HasValue) {
        foreach (BoxCollider box in model.GetComponentsInChildren<BoxCollider>(true))
          Encapsulate(ref result, new Bounds(box.center, box.size), toSpace * box.transform.localToWorldMatrix);
      }
      return result;
    }

    /// <summary>
    /// Grows result by the eight corners of local after applying matrix. Bits 0, 1 and 2 of the
    /// corner index choose min or max on x, y and z. The first corner starts a zero-size box, and
    /// because Bounds is a struct it is copied, grown and stored back.
    /// </summary>
    private static void Encapsulate(ref Bounds? result, Bounds local, Matrix4x4 matrix) {
      Vector3 min = local.min;
      Vector3 max = local.max;
      for (int corner = 0; corner < 8; corner++) {
        Vector3 point = new Vector3(
          (corner & 1) == 0 ? min.x : max.x,
          (corner & 2) == 0 ? min.y : max.y,
          (corner & 4) == 0 ? min.z : max.z);
        Vector3 moved = matrix.MultiplyPoint3x4(point);
        if (!result.HasValue) {
          result = new Bounds(moved, Vector3.zero);
        } else {
          Bounds bounds = result.Value;
          bounds.Encapsulate(moved);
          result = bounds;
        }
      }
    }

    internal static void ApplyEnabled() {
      // Returns early if the piece was never created or the state already matches, and skips the
      // refresh when no local player exists yet.
      if (LadderPiece == null || LadderPiece.m_enabled == On) return;
      LadderPiece.m_enabled = On;
      if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
    }

    /// <summary>
    /// Only pieces with exactly one requirement are updated. Example: WoodCost 7 sets the 1 m piece
    /// to 4 and the 2 m ladder to 7.
    /// </summary>
    internal static void ApplyCost() {
      if (LadderPiece == null || LadderPiece.m_resources == null) return;
      if (LadderPiece.m_resources.Length == 1) LadderPiece.m_resources[0].m_amount = PieceCost;
      if (OldLadderPiece != null && OldLadderPiece.m_resources != null && OldLadderPiece.m_resources.Length == 1)
        OldLadderPiece.m_resources[0].m_amount = WoodCost.Value;
    }

    // Höhe des Pfahls aus seinen Snappoints; null, wenn sie dafür nicht reichen.
    private static Bounds? SnapBounds(Transform root) {
      // At least two snappoints spanning 0.5 m or more are needed. The resulting box is a fixed
      // 0.2 m wide and is centred between the lowest and highest point.
      List<Vector3> points = new List<Vector3>();
      foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
        if (t.CompareTag("snappoint")) points.Add(root.InverseTransformPoint(t.position));
      }
      if (points.Count < 2) return null;
      float bottom = points.Min(p => p.y);
      float top = points.Max(p => p.y);
      if (top - bottom < 0.5f) return null;
      return new Bounds(new Vector3(0f, (bottom + top) * 0.5f, 0f), new Vector3(0.2f, top - bottom, 0.2f));
    }

    /// <summary>
    /// Logs every transform under the clone at debug level, with its tag, its position in root
    /// space and its component types.
    /// </summary>
    private static void LogHierarchy(Transform root, string label) {
      foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
        string components = string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name));
        Log.LogDebug($"Leiter-Aufbau [{label}] {t.name} tag={t.tag} pos={root.InverseTransformPoint(t.position)} {components}");
      }
    }

    /// <summary>
    /// Draws a 64×64 icon. Columns 14–20 and 43–49 are the rails. The rungs lie between them where
    /// y % 12 falls in 4–7, which gives five rungs in rows 4, 16, 28, 40 and 52. The outer columns
    /// and rows get the darker edge colour, and everything else stays transparent.
    /// </summary>
    private static Sprite LadderIcon() {
      Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
      Color clear = new Color(0f, 0f, 0f, 0f);
      Color wood = new Color(0.62f, 0.42f, 0.22f, 1f);
      Color edge = new Color(0.3f, 0.18f, 0.08f, 1f);
      for (int y = 0; y < 64; y++) {
        for (int x = 0; x < 64; x++) {
          bool rail = (x >= 14 && x <= 20) || (x >= 43 && x <= 49);
          bool rung = x > 20 && x < 43 && y % 12 >= 4 && y % 12 <= 7;
          Color color = rail || rung ? wood : clear;
          if ((rail && (x == 14 || x == 20 || x == 43 || x == 49))
              || (rung && (y % 12 == 4 || y % 12 == 7)))
            color = edge;
          texture.SetPixel(x, y, color);
        }
      }
      // Apply sends the pixels written with SetPixel to the texture before the sprite is created
      // from it.
      texture.Apply();
      return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }
  }
}
