/*
 * Builds a wardrobe building piece by cloning the wood chest once vanilla prefabs are available.
 * It strips the chest's container, children and colliders, attaches a body mesh and two door
 * meshes read from .gcm resources under a new visual node sharing one textured material, and
 * registers the piece for the hammer. Each placed wardrobe gets a Wardrobe component that animates
 * its doors through an RPC sent to everybody, and opens WardrobeWindow when the local player
 * interacts with access. Init must run before vanilla prefabs arrive. ApplyEnabled mirrors
 * Outfits.Enabled onto the registered piece.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using GC.Shared;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Ein Kleiderschrank ist eine Kopie der Holzkiste mit eigenem Korpus und zwei
// Klapptüren; der Container der Kiste wird entfernt.
namespace GC.Server.Outfit
{
    // Zwei aufklappende Türen. Korpus und Türen nehmen das Holzmaterial der Kiste.
    internal static class Wardrobes
    {
        internal const string PrefabName = "GC_Wardrobe";

        // Scharnierpunkte der beiden Türen im Schrankraum.
        private static readonly Vector3 LeftHinge = new Vector3(-0.91f, 0f, 0.255f);
        /// <summary>
        /// Hinges mirror each other at x ±0.91, set 0.255 forward in z.
        /// </summary>
        private static readonly Vector3 RightHinge = new Vector3(0.91f, 0f, 0.255f);

        /// <summary>
        /// Stays null until Create succeeds, so ApplyEnabled does nothing before then or after a
        /// failed build.
        /// </summary>
        internal static Piece Piece;

        internal static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribed first, so a later raise of the event cannot build a second clone, even
            // when creation aborts below.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            var chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            var wood = chest == null ? null : WoodMaterial(chest);
            var body = Gcm.Read("kleiderschrank_korpus.gcm");
            var doorLeft = Gcm.Read("kleiderschrank_tuer_links.gcm");
            var doorRight = Gcm.Read("kleiderschrank_tuer_rechts.gcm");
            var tex = LoadTexture("kleiderschrank.png");
            // Any missing asset aborts before cloning, so nothing is half registered.
            if (chest == null || wood == null || body == null || doorLeft == null
                || doorRight == null || tex == null)
            {
                Outfits.Log.LogError("Holzkiste (piece_chest_wood), ihr Material oder das"
                    + " Schrankmodell fehlt: Kleiderschrank wird nicht erstellt.");
                return;
            }
            // Das Vorlagenmaterial der Truhe, mit dem Schrankbild und ohne Normalmap.
            var material = new Material(wood) { name = PrefabName };
            material.mainTexture = tex;
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            var go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "piece_chest_wood");
            if (go == null)
            {
                Outfits.Log.LogError("Kleiderschrank: piece_chest_wood ließ sich nicht kopieren.");
                return;
            }
            // Der Container kommt runter, seine Öffnen- und Schließen-Effekte bleiben.
            var oldContainer = go.GetComponent<Container>();
            // Effects are copied before the container is destroyed, since they are read from it.
            var openEffects = CopyEffects(oldContainer == null ? null : oldContainer.m_openEffects);
            var closeEffects = CopyEffects(oldContainer == null ? null : oldContainer.m_closeEffects);
            if (oldContainer != null) UnityEngine.Object.DestroyImmediate(oldContainer);
            // The layer is captured so the new visual node and doors keep the prefab's layer.
            var layer = go.layer;
            // ToList takes a snapshot, so destroying children does not alter the collection being
            // enumerated.
            foreach (var child in go.transform.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var old in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(old);
            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 1.5f, 0f);
            // Centre y 1.5 with height 3 puts the box from the ground at y 0 up to y 3, 2 wide and
            // 0.58 deep.
            col.size = new Vector3(2f, 3f, 0.58f);
            var visual = new GameObject("new") { layer = layer };
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = body.ToMesh("GC_Wardrobe_Body");
            visual.AddComponent<MeshRenderer>().sharedMaterial = material;
            var left = Door(visual.transform, "door_left", doorLeft.ToMesh("GC_Wardrobe_DoorLeft"),
                material, LeftHinge, layer);
            var right = Door(visual.transform, "door_right", doorRight.ToMesh("GC_Wardrobe_DoorRight"),
                material, RightHinge, layer);
            var wear = go.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three wear states show the same visual, so damage never swaps the model.
                wear.m_new = wear.m_worn = wear.m_broken = visual;
                wear.m_wet = null;
                wear.m_fragmentRoots = null;
                wear.m_health = 400f;
                wear.m_materialType = WearNTear.MaterialType.Wood;
            }
            var wardrobe = go.AddComponent<Wardrobe>();
            wardrobe.LeftDoor = left;
            wardrobe.RightDoor = right;
            wardrobe.OpenEffects = openEffects;
            wardrobe.CloseEffects = closeEffects;

            var piece = go.GetComponent<Piece>();
            piece.m_name = GcLoc.Get("gcof_wardrobe");
            piece.m_description = GcLoc.Get("gcof_wardrobe_desc");
            // Icons are rendered only when graphics exist; headless servers skip it.
            if (!Gc.IsHeadless) piece.m_icon = Icon(go);
            Piece = piece;
            var def = new PieceConfig();
            def.PieceTable = "_HammerPieceTable";
            def.Category = "Furniture";
            def.CraftingStation = "piece_workbench";
            def.Requirements = new[] {
                new RequirementConfig("FineWood", 10, 0, true),
                new RequirementConfig("BronzeNails", 10, 0, true)
            };
            PieceManager.Instance.AddPiece(new CustomPiece(go, true, def));
            ApplyEnabled();
            Outfits.Log.LogInfo("Kleiderschrank angelegt (Werkbank, Hammer → Möbel,"
                + " 10 Edelholz, 10 Bronzenägel).");
        }

        // Eine Klapptür: der Knoten sitzt im Scharnier, um das sie sich dreht.
        private static Transform Door(Transform parent, string name, Mesh mesh, Material material,
            Vector3 hinge, int layer)
        {
            // The door mesh sits in the pivot's space at the hinge, so rotating the pivot in
            // Wardrobe.Update swings the door about that hinge.
            var pivot = new GameObject(name) { layer = layer };
            pivot.transform.SetParent(parent, false);
            pivot.transform.localPosition = hinge;
            pivot.AddComponent<MeshFilter>().sharedMesh = mesh;
            pivot.AddComponent<MeshRenderer>().sharedMaterial = material;
            return pivot.transform;
        }

        private static Material WoodMaterial(GameObject chest)
        {
            var renderers = chest.GetComponentsInChildren<MeshRenderer>(true);
            // Prefers a renderer named exactly "woodchest", then any material whose name starts
            // with "woodchest"; null if neither matches.
            return renderers.Where(r => r.name == "woodchest").Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m != null)
                ?? renderers.Select(r => r.sharedMaterial)
                    .FirstOrDefault(m => m != null && m.name.StartsWith("woodchest"));
        }

        // Jede Liste eigen, damit der Schrank sie nicht mit der Holzkiste teilt.
        private static EffectList CopyEffects(EffectList source)
        {
            var copy = new EffectList();
            // ToArray gives the copy its own array; a null source or null prefab array yields an
            // empty one.
            copy.m_effectPrefabs = source?.m_effectPrefabs?.ToArray()
                ?? new EffectList.EffectData[0];
            return copy;
        }

        private static Texture2D LoadTexture(string file)
        {
            var asm = typeof(Wardrobes).Assembly;
            // Matched by suffix, so the resource's namespace prefix does not matter; the first
            // match wins.
            var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + file));
            if (name == null) return null;
            using (var stream = asm.GetManifestResourceStream(name))
            using (var mem = new MemoryStream())
            {
                stream.CopyTo(mem);
                // The 2×2 size is replaced by LoadImage with the image's size; a failed decode
                // returns null.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = PrefabName };
                if (!tex.LoadImage(mem.ToArray())) return null;
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                return tex;
            }
        }

        private static Sprite Icon(GameObject prefab)
        {
            try
            {
                // A failing render is logged and leaves the piece without an icon instead of
                // stopping the build.
                return RenderManager.Instance.Render(
                    new RenderManager.RenderRequest(prefab)
                    {
                        Width = 128,
                        Height = 128,
                        Rotation = Quaternion.Euler(6f, 205f, 0f)
                    });
            }
            catch (Exception ex)
            {
                Outfits.Log.LogWarning("Symbol des Kleiderschranks nicht erzeugt: " + ex.Message);
                return null;
            }
        }

        internal static void ApplyEnabled()
        {
            if (Piece != null) Piece.m_enabled = Outfits.Enabled.Value;
        }
    }

    /// <summary>
    /// Per-instance door animation and interaction for a placed wardrobe.
    /// </summary>
    internal sealed class Wardrobe : MonoBehaviour, Hoverable, Interactable
    {
        private const string DoorRpc = "GC_WardrobeDoors";
        private const float OpenAngle = 100f;
        /// <summary>
        /// A full swing from closed to open takes 0.35 seconds and turns each door 100 degrees.
        /// </summary>
        private const float Seconds = 0.35f;

        public EffectList OpenEffects = new EffectList();
        public EffectList CloseEffects = new EffectList();
        public Transform LeftDoor;
        public Transform RightDoor;

        private ZNetView nview;
        /// <summary>
        /// Both are fractions from 0 (closed) to 1 (open); target changes only through SetTarget.
        /// </summary>
        private float current;
        private float target;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            // Registered only with a live ZDO; the handler ignores the sender, so any peer's call
            // sets the target.
            nview.Register<bool>(DoorRpc, (sender, open) => SetTarget(open));
        }

        private void Update()
        {
            if (Mathf.Approximately(current, target)) return;
            // Step is deltaTime/0.35; at 60 fps about 0.048 per frame, so a full swing takes about
            // 21 frames, eased by SmoothStep.
            current = Mathf.MoveTowards(current, target, Time.deltaTime / Seconds);
            var t = Mathf.SmoothStep(0f, 1f, current);
            // Die beiden Türen drehen gegenläufig um die Hochachse.
            if (LeftDoor != null) LeftDoor.localRotation = Quaternion.Euler(0f, -OpenAngle * t, 0f);
            if (RightDoor != null) RightDoor.localRotation = Quaternion.Euler(0f, OpenAngle * t, 0f);
        }

        private void SetTarget(bool open)
        {
            var to = open ? 1f : 0f;
            // Repeating the current state returns early, so effects are not replayed.
            if (Mathf.Approximately(to, target)) return;
            target = to;
            (open ? OpenEffects : CloseEffects).Create(
                transform.position + Vector3.up, transform.rotation);
        }

        internal bool Valid => nview != null && nview.IsValid();

        internal void SetDoors(bool open)
        {
            // Everybody includes the caller, so the local doors move through the same RPC path as
            // remote ones.
            if (Valid) nview.InvokeRPC(ZNetView.Everybody, DoorRpc, open);
        }

        public string GetHoverText()
        {
            if (!Valid) return "";
            var name = GcLoc.Get("gcof_wardrobe");
            // Hover passes false as the third argument, Interact passes true.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false))
                return Localization.instance.Localize(name + "\n$piece_noaccess");
            return Localization.instance.Localize(name
                + "\n[<color=yellow><b>$KEY_Use</b></color>] ") + GcLoc.Get("gcof_use");
        }

        public string GetHoverName() => GcLoc.Get("gcof_wardrobe");

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding, other humanoids and invalid views are rejected with false.
            if (hold || user != Player.m_localPlayer || !Valid) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true))
                return true;
            WardrobeWindow.Begin(this);
            return true;
        }

        /// <summary>
        /// Items cannot be used on the wardrobe.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
