/*
 * Ties tamed animals to posts and tracks each tie as a networked knot object. LeashPost registers
 * placed posts in a static grid of 0.05-unit cells, so Find can match a world anchor to the post
 * nearest it. LeashKnot reads its id, anchor, tier and health from its ZDO. Once per second its
 * owner drops the knot when the post or the tied animal has been absent too long, and on clients
 * it draws a small coil around the knot. LeashMenu is a single static window that lists a post's
 * knots and takes them. Harmony patches scale knot damage, register RPCs and reset state when the
 * game starts, cap leash recipe station levels and extend leash tooltips, directly or through an
 * external tooltip editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>
    /// A post component. It keeps itself in the shared cell index between Awake and OnDestroy and
    /// exposes where the knot sits on it and how thick the coil around it should be.
    /// </summary>
    public class LeashPost : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Maps a rounded cell to every live post in it. Several posts can round into the same
        /// cell, so each cell holds a list, and empty lists are removed.
        /// </summary>
        private static readonly Dictionary<Vector3Int, List<LeashPost>> ByCell = new Dictionary<Vector3Int, List<LeashPost>>();
        private Piece piece;
        private Vector3Int cell;
        /// <summary>
        /// Stays null until Bounds is first read, then caches the combined collider box.
        /// </summary>
        private Bounds? bounds;

        private static Vector3Int CellOf(Vector3 position)
        {
            // Multiplying by 20 and rounding gives cells 0.05 units wide; for example (1.02, 0,
            // 0.49) maps to (20, 0, 10).
            return new Vector3Int(Mathf.RoundToInt(position.x * 20f), Mathf.RoundToInt(position.y * 20f), Mathf.RoundToInt(position.z * 20f));
        }

        private void Awake()
        {
            piece = GetComponent<Piece>();
            cell = CellOf(transform.position);
            // The cell is fixed at Awake, so OnDestroy removes the post from the same cell even if
            // its transform moved afterwards.
            if (!ByCell.TryGetValue(cell, out var list)) ByCell[cell] = list = new List<LeashPost>(1);
            list.Add(this);
        }

        private void OnDestroy()
        {
            if (ByCell.TryGetValue(cell, out var list))
            {
                list.Remove(this);
                if (list.Count == 0) ByCell.Remove(cell);
            }
        }

        /// <summary>
        /// Searches the anchor's cell and its 26 neighbours, so an anchor within about one cell of
        /// a post's rounded position still finds it. Returns the first live post in loop order, not
        /// the closest one, and null when none is found.
        /// </summary>
        public static LeashPost Find(Vector3 anchor)
        {
            Vector3Int a = CellOf(anchor);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (ByCell.TryGetValue(a + new Vector3Int(dx, dy, dz), out var list))
                            foreach (LeashPost post in list)
                                if (post != null) return post;
            return null;
        }

        // Die Achse des Pfostens ist vertikal - der Knoten sitzt nicht im geometrischen
        // Mittelpunkt des Kastens, sondern auf der Pfostenoberkante.
        private Bounds Bounds
        {
            get
            {
                // Computed on first access and then reused. Only enabled, non-trigger colliders
                // count.
                if (!bounds.HasValue)
                {
                    Bounds? sum = null;
                    foreach (Collider c in GetComponentsInChildren<Collider>()) if (c.enabled && !c.isTrigger)
                    {
                        if (sum == null) sum = c.bounds; else { Bounds b = sum.Value; b.Encapsulate(c.bounds); sum = b; }
                    }
                    // With no usable collider, a 0.2-unit box one unit above the pivot stands in.
                    bounds = sum ?? new Bounds(transform.position + Vector3.up, Vector3.one * 0.2f);
                }
                return bounds.Value;
            }
        }

        /// <summary>
        /// The knot sits at the box's horizontal centre and 1.1 above its bottom, lowered to the
        /// top for shorter posts. With min.y 0 and max.y 2 it sits at 1.1; with max.y 0.8 it sits
        /// at 0.8.
        /// </summary>
        internal Vector3 Knot => new Vector3(Bounds.center.x, Mathf.Min(Bounds.max.y, Bounds.min.y + 1.1f), Bounds.center.z);
        /// <summary>
        /// Uses the thinner horizontal half-extent, clamped to 0.06..0.35; extents 0.5 and 0.2 give
        /// 0.2.
        /// </summary>
        internal float Radius => Mathf.Clamp(Mathf.Min(Bounds.extents.x, Bounds.extents.z), 0.06f, 0.35f);

        public string GetHoverText() => Posts.HoverText(this);
        public string GetHoverName() => piece != null ? Localization.instance.Localize(piece.m_name) : "";
        public float GetHoverOffset() => 0f;
        /// <summary>
        /// Only a plain press by the local player is handled; hold and alternate use fall through
        /// as not handled.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => !hold && !alt && user == Player.m_localPlayer && Posts.Interact((Player)user, this);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // Der Knoten selbst. Nicht der Pfosten verschleißt - der Knoten ist das Objekt,
    // das versorgt, schwächer gemacht und gelöst werden kann.
    public class LeashKnot : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Live knots by id. Setup overwrites an existing entry, so the most recent knot with an id
        /// wins.
        /// </summary>
        internal static readonly Dictionary<string, LeashKnot> ById = new Dictionary<string, LeashKnot>();
        internal ZNetView View;
        private WearNTear wear;
        private string id = "";
        private LineRenderer coil;
        private MeshRenderer coilMesh;
        private static readonly Dictionary<int, Mesh> Rings = new Dictionary<int, Mesh>();
        private float nextCheck;
        private bool released;
        /// <summary>
        /// -1 means no absence timer is running; otherwise the field holds the time the absence was
        /// first seen.
        /// </summary>
        private float postMissingSince = -1f;
        private float animalMissingSince = -1f;

        /// <summary>
        /// Id stays empty until the ZDO carries a leash id, so Ready also covers a ZDO that has not
        /// synced yet.
        /// </summary>
        internal bool Ready => id.Length > 0 && View != null && View.IsValid();
        internal bool Released => released;
        internal string Id => id;
        /// <summary>
        /// The post position is stored in the ZDO; without a valid view the knot's own position is
        /// used.
        /// </summary>
        internal Vector3 Anchor => View != null && View.IsValid() ? View.GetZDO().GetVec3(Plugin.PostHash, transform.position) : transform.position;
        internal Tier LeashTier => View != null && View.IsValid() ? Plugin.TierAt(View.GetZDO().GetInt(Plugin.TierHash)) : null;
        internal float MaxHealth
        {
            get
            {
                float stored = View != null && View.IsValid() ? View.GetZDO().GetFloat(Posts.MaxHealthHash) : 0f;
                // A stored positive value wins; otherwise the tier's durability is used, or 10
                // when no tier resolves.
                return stored > 0f ? stored : LeashTier == null ? 10f : Plugin.MaxDurability(LeashTier);
            }
        }
        internal bool Unbreakable => View != null && View.IsValid() && View.GetZDO().GetInt(Posts.UnbreakableHash) == 1;
        /// <summary>
        /// A missing health value counts as full, and the result is clamped to 0..MaxHealth. It is
        /// 0 without a valid view.
        /// </summary>
        internal float Health => View != null && View.IsValid() ? Mathf.Clamp(View.GetZDO().GetFloat(ZDOVars.s_health, MaxHealth), 0f, MaxHealth) : 0f;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            wear = GetComponent<WearNTear>();
            if (wear != null) wear.m_onDestroyed += OnBroken;
            // A random first delay of 0.5 to 1.5 seconds keeps many knots loaded together from
            // checking on the same frame.
            nextCheck = Time.time + UnityEngine.Random.Range(0.5f, 1.5f);
            Setup();
        }

        internal void Setup()
        {
            if (View == null || View.GetZDO() == null) return;
            ZDO zdo = View.GetZDO();
            string knotId = zdo.GetString(Plugin.LeashIdHash, "");
            // An empty id means the ZDO is not ready; Update keeps calling Setup until it gets
            // one.
            if (knotId.Length == 0) return;
            id = knotId;
            ById[id] = this;
            if (wear != null)
            {
                // Copies the networked health into WearNTear so its own bookkeeping matches the
                // ZDO values.
                wear.m_health = MaxHealth;
                wear.m_healthPercentage = Mathf.Clamp01(Health / MaxHealth);
            }
            if (GetComponent<BoxCollider>() is BoxCollider box)
            {
                // The collider is square and slightly wider than the coil; a stored radius of 0.12
                // gives a side of 0.28.
                float side = zdo.GetFloat(Posts.RadiusHash, 0.12f) * 2f + 0.04f;
                box.size = new Vector3(side, 0.1f, side);
            }
        }

        private void OnDestroy()
        {
            // The entry is removed only if it still points to this instance, so a newer knot with
            // the same id keeps its entry.
            if (id.Length > 0 && ById.TryGetValue(id, out var current) && current == this) ById.Remove(id);
        }

        private void Update()
        {
            if (id.Length == 0)
            {
                Setup();
                if (id.Length == 0) return;
            }
            // Headless instances stop after Setup; they never draw the coil and never run the
            // absence checks.
            if (Gc.IsHeadless) return;
            DrawCoil();
            // The released flag stops every later check once a drop has been requested, so a knot
            // requests its drop at most once from Update.
            if (!Plugin.On || released || View == null || !View.IsValid() || Time.time < nextCheck) return;
            nextCheck = Time.time + 1f;

            Posts.ClaimFromServer(View);

            // Only the ZDO owner decides about removal, so one peer requests the drop.
            if (View.IsOwner())
            {
                Vector3 near = Anchor;
                bool postNear = Posts.Loaded(near, Plugin.KnotCheckRadius);
                // Both timers run only while Posts.Loaded is true for the anchor, and reset
                // otherwise, so an area that is not loaded cannot count as a missing post or
                // animal.
                if (!Posts.PieceAt(near) && postNear)
                {
                    // The first miss starts the timer. With checks one second apart, the drop
                    // follows on the first check more than 5 seconds later.
                    if (postMissingSince < 0f) postMissingSince = Time.time;
                    else if (Time.time - postMissingSince > 5f) { DropAndRemove(Health, "gcls_post_gone"); return; }
                }
                else postMissingSince = -1f;
                // The animal counts as missing when no tied sighting was recorded for this id, or
                // the last one is 3 or more seconds old; a drop needs more than 10 seconds of
                // that.
                if ((!Posts.SeenTied.TryGetValue(id, out float seen) || Time.time - seen >= 3f) && postNear)
                {
                    if (animalMissingSince < 0f) animalMissingSince = Time.time;
                    else if (Time.time - animalMissingSince > 10f) { DropAndRemove(Health, "gcls_knot_lost_animal"); return; }
                }
                else animalMissingSince = -1f;
            }
        }

        private void DropAndRemove(float durability, string messageKey)
        {
            // Set before the request so that Update and OnBroken both stop acting on this knot.
            released = true;
            Posts.RequestDrop(this, durability, messageKey, true);
        }

        private void OnBroken()
        {
            // Ignored after a drop has already been requested, or before the knot has an id.
            if (released || id.Length == 0) return;
            released = true;
            Posts.RequestDrop(this, 0f, "gcls_knot_broken", false);
        }

        internal string AnimalName() => Posts.AnimalFor(id)?.GetHoverName() ?? "?";

        // Der sichtbare Zeiger dieses Knotens: ein fester, enger Ring um den Knoten.
        private void DrawCoil()
        {
            if (coilMesh != null) return;
            // The mesh ring is tried only while no line renderer exists; once the fallback line is
            // built, the mesh is never tried again.
            if (coil == null && MeshCoil()) return;
            if (coil == null)
            {
                Material circle = Rope.MaterialFor(LeashTier);
                if (circle == null) return;
                GameObject coilObject = new GameObject("GC_LeashCoil");
                coilObject.transform.SetParent(transform, false);
                coil = coilObject.AddComponent<LineRenderer>();
                coil.useWorldSpace = true;
                coil.sharedMaterial = circle;
                coil.widthMultiplier = 0.035f;
                coil.numCapVertices = 2;
                coil.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                coil.receiveShadows = false;
                float radius = View != null && View.IsValid() ? View.GetZDO().GetFloat(Posts.RadiusHash, 0.12f) + 0.02f : 0.14f;
                // 33 points cover two full turns (4π) and rise 0.07 overall, centred on the knot.
                // They are in world space, fixed at creation.
                Vector3[] points = new Vector3[33];
                Vector3 centre = transform.position;
                for (int i = 0; i < 33; i++)
                {
                    float t = i / 32f;
                    float a = t * Mathf.PI * 4f;
                    points[i] = centre + new Vector3(Mathf.Cos(a) * radius, (t - 0.5f) * 0.07f, Mathf.Sin(a) * radius);
                }
                coil.positionCount = 33;
                coil.SetPositions(points);
            }
            // The brightest ambient channel is scaled by 1.6 and clamped to 0.2..1; ambient 0.3
            // gives 0.48. Only the line fallback is tinted each frame, because the mesh path
            // returns at the top.
            float lift = Mathf.Clamp(RenderSettings.ambientLight.maxColorComponent * 1.6f, 0.2f, 1f);
            coil.startColor = coil.endColor = new Color(lift, lift, lift, 1f);
        }

        // Der Ring als Netz. Der LineRenderer oben bleibt der Rückfall, wenn
        // kein Netz gebaut werden kann.
        private bool MeshCoil()
        {
            Material strand = RopeLook.Rope(LeashTier);
            // Returning false sends DrawCoil to the line renderer fallback.
            if (RopeModel.Tile == null || strand == null) return false;
            float radius = View != null && View.IsValid() ? View.GetZDO().GetFloat(Posts.RadiusHash, 0.12f) + 0.02f : 0.14f;
            Mesh ring = Ring(radius);
            if (ring == null) return false;
            GameObject coilObject = new GameObject("GC_LeashCoil");
            coilObject.transform.SetParent(transform, false);
            // Identity rotation keeps the ring level even if the knot is tilted, since its points
            // are built for an unrotated local space.
            coilObject.transform.SetPositionAndRotation(transform.position, Quaternion.identity);
            coilObject.AddComponent<MeshFilter>().sharedMesh = ring;
            coilMesh = coilObject.AddComponent<MeshRenderer>();
            coilMesh.sharedMaterial = strand;
            return true;
        }

        // Ein enger Wickel um den Knoten. Die Punkte liegen im lokalen Raum des Knotens.
        private static Mesh Ring(float radius)
        {
            // Rings are cached by radius in thousandths, so 0.14 and 0.1402 share key 140 and the
            // same mesh.
            int key = Mathf.RoundToInt(radius * 1000f);
            if (Rings.TryGetValue(key, out Mesh found) && found != null) return found;
            Vector3[] points = new Vector3[49];
            for (int i = 0; i < 49; i++)
            {
                float t = i / 48f;
                float a = t * Mathf.PI * 4f;
                points[i] = new Vector3(Mathf.Cos(a) * radius, (t - 0.5f) * 0.07f, Mathf.Sin(a) * radius);
            }
            RopeMesh strip = new RopeMesh("GC_LeashCoil_" + key);
            // A failed build frees the strip and returns null, so nothing is cached and MeshCoil
            // reports failure.
            if (!strip.Build(points, 49, Vector3.zero)) { strip.Destroy(); return null; }
            Rings[key] = strip.Mesh;
            return strip.Mesh;
        }

        public string GetHoverText()
        {
            // The text is empty until the knot has an id and a valid view, or while the plugin is
            // off.
            if (!Ready || !Plugin.On) return "";
            Tier tier = LeashTier;
            string name = tier?.Prefab != null ? Localization.instance.Localize(tier.Prefab.m_itemData.m_shared.m_name) : Localization.instance.Localize("$gc_leash_knot");
            return name + "\n" + GcLoc.Get("gcls_knot_holds", AnimalName()) + "\n"
                 + GcLoc.Get("gcls_knot_durability", Mathf.CeilToInt(Health), Mathf.CeilToInt(MaxHealth)) + "\n"
                 + Localization.instance.Localize(GcLoc.Get("gcls_hover_untie"));
        }

        public string GetHoverName() => Localization.instance.Localize("$gc_leash_knot");
        public float GetHoverOffset() => 0f;
        /// <summary>
        /// Same plain-press rule as the post; taking the knot is left to Posts.TakeKnot.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => !hold && !alt && user == Player.m_localPlayer && Plugin.On && Posts.TakeKnot((Player)user, this);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // Fenster am Pfosten: listet die Knoten und lässt sie einzeln oder alle aufnehmen.
    internal static class LeashMenu
    {
        /// <summary>
        /// One shared window for all posts; post names the post it currently shows.
        /// </summary>
        private static GameObject window;
        private static UnityEngine.UI.Text header;
        private static RectTransform content;
        private static LeashPost post;
        private static float nextRefresh;
        private static bool blocking;
        /// <summary>
        /// openedFrame stops the press that opened the window from also closing it on that frame.
        /// unblockFrame delays releasing input until a later frame.
        /// </summary>
        private static int openedFrame = -1;
        private static string signature = "";
        private static int unblockFrame = -1;

        public static bool IsOpen => window != null && window.activeSelf;

        public static void Open(LeashPost target)
        {
            Build();
            if (window == null) return;
            post = target;
            signature = "";
            openedFrame = Time.frameCount;
            window.SetActive(true);
            unblockFrame = -1;
            // The blocking flag makes sure BlockInput(true) is not stacked when Open is called
            // while already blocking.
            if (!blocking)
            {
                blocking = true;
                GUIManager.BlockInput(true);
            }
            Refresh();
        }

        public static void Close()
        {
            if (window != null && window.activeSelf) window.SetActive(false);
            // Input is not unblocked here; Update releases it on a following frame.
            if (blocking && unblockFrame < 0) unblockFrame = Time.frameCount + 1;
            post = null;
        }

        public static void Update()
        {
            if (!IsOpen)
            {
                // Covers a window that was hidden without Close, so input is still released.
                if (blocking && unblockFrame < 0) unblockFrame = Time.frameCount + 1;
                if (blocking && Time.frameCount >= unblockFrame)
                {
                    blocking = false;
                    unblockFrame = -1;
                    GUIManager.BlockInput(false);
                }
                return;
            }
            Player player = Player.m_localPlayer;
            // Escape, Use or the gamepad buttons close the window, except on the frame it opened.
            bool dismissed = Time.frameCount != openedFrame
                && (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Use")
                    || ZInput.GetButtonDown("JoyUse") || ZInput.GetButtonDown("JoyButtonB"));
            // The window also closes when the player is more than 10 units from the post or the
            // plugin is turned off.
            if (player == null || post == null || !Plugin.On
                || Vector3.Distance(player.transform.position, post.transform.position) > 10f || dismissed)
            {
                Close();
                return;
            }
            // Polls every half second; Refresh itself skips the rebuild when nothing changed.
            if (Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + 0.5f;
                Refresh();
            }
        }

        private static void Build()
        {
            // Builds once and only when the custom front GUI exists; otherwise Open leaves the
            // window null and returns.
            if (window != null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            window = GcUi.CreateWindow("GC_LeashMenu", 640f, 520f, out UnityEngine.UI.Text title, out RectTransform body);
            header = title;
            content = GcUi.CreateScroll(body, 568f, 330f);
            GcUi.CreateButton(window.transform, GcLoc.Get("gcls_menu_take_all"), new Vector2(0.5f, 0f), new Vector2(-120f, 48f), 220f, 40f, TakeAll);
            GcUi.CreateButton(window.transform, GcLoc.Get("gcls_menu_close"), new Vector2(0.5f, 0f), new Vector2(120f, 48f), 220f, 40f, Close);
        }

        private static void Refresh()
        {
            if (!IsOpen || post == null || content == null) return;
            List<LeashKnot> knots = Posts.KnotsAt(post);
            // A post with no knots left closes the menu, including right after the last one is
            // taken.
            if (knots.Count == 0)
            {
                Close();
                return;
            }
            // The signature joins each id with its rounded-up health, for example "a:7|b:10". Rows
            // are rebuilt only when it changes.
            string current = string.Join("|", knots.Select(k => k.Id + ":" + Mathf.CeilToInt(k.Health)));
            if (current == signature) return;
            signature = current;
            if (header != null) header.text = GcLoc.Get("gcls_menu_title", post.GetHoverName());
            GcUi.ClearChildren(content);
            foreach (LeashKnot knot in knots)
            {
                Tameable animal = Posts.AnimalFor(knot.Id);
                Tier tier = knot.LeashTier;
                string leash = tier?.Prefab != null ? Localization.instance.Localize(tier.Prefab.m_itemData.m_shared.m_name) : "";
                string rank = animal != null && animal.m_character != null ? Ranks.Text(Ranks.Of(animal.m_character)) : "?";
                RectTransform row = GcUi.CreateRow(content, 44f);
                GcUi.CreateLabel(row,
                    GcLoc.Get("gcls_menu_row", knot.AnimalName(), rank, leash, Mathf.CeilToInt(knot.Health), Mathf.CeilToInt(knot.MaxHealth)),
                    new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(6f, 0f), new Vector2(-150f, 0f), 17, TextAnchor.MiddleLeft, null, false);
                // A separate local for each row, so every button's lambda takes its own knot.
                LeashKnot target = knot;
                GcUi.CreateButton(row, GcLoc.Get("gcls_menu_take"), new Vector2(1f, 0.5f), new Vector2(-70f, 0f), 130f, 36f, () => Take(target));
            }
        }

        private static void Take(LeashKnot knot)
        {
            Player player = Player.m_localPlayer;
            if (player != null && knot != null) Posts.TakeKnot(player, knot);
            // Clearing the signature forces the rows to rebuild even if the remaining list gives
            // the same string.
            signature = "";
            Refresh();
        }

        private static void TakeAll()
        {
            Player player = Player.m_localPlayer;
            if (player == null || post == null) return;
            foreach (LeashKnot knot in Posts.KnotsAt(post))
            {
                // A failed take stops the loop only when the player has no free leash places;
                // otherwise the next knot is tried.
                if (!Posts.TakeKnot(player, knot) && LeashBar.FreePlaces(player) == 0) break;
            }
            signature = "";
            Refresh();
        }
    }

    /// <summary>
    /// Runs before WearNTear applies network damage.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    internal static class KnotDamagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            LeashKnot knot = __instance.GetComponent<LeashKnot>();
            if (knot == null) return true;
            // Returning false skips the original damage handler, so unbreakable knots take no
            // damage.
            if (knot.Unbreakable) return false;
            {
                ZNetView view = __instance.m_nview;
                float factor = view != null && view.IsValid()
                    ? Mathf.Clamp(view.GetZDO().GetFloat(Posts.DamageFactorHash, 1f), 0.5f, 1f) : 1f;
                // Damage is scaled by 0.25 times a stored factor clamped to 0.5..1; factor 0.8
                // turns 100 damage into 20, and the default of 1 turns it into 25.
                hit?.m_damage.Modify(Share * factor);
            }
            return true;
        }

        internal const float Share = 0.25f;
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class GameStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs after Game.Start, so RPCs are registered and static state is reset on each game
            // start.
            Posts.RegisterRpcs();
            Care.RegisterRpcs();
            Whistles.RegisterRpcs();
            LeashUniqueEffects.RegisterRpcs();
            LeashUniqueEffects.Reset();
            Bonds.Reset();
            Illusions.Reset();
            Behaviour.Reset();
            Control.Reset();
        }
    }

    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
    internal static class LeashUpgradeStationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Recipe __instance, ref int __result)
        {
            // Only lowers requirements: leash recipes needing more than MaxWorkbenchLevel are
            // capped to it, so 5 with a cap of 3 becomes 3.
            if (__result > Plugin.MaxWorkbenchLevel && __instance.m_item != null && Plugin.IsLeash(__instance.m_item.m_itemData, out _))
                __result = Plugin.MaxWorkbenchLevel;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class LeashTooltipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            if (item == null || !Plugin.IsLeash(item, out Tier tier)) return;
            // When the external editor places these lines, they are not appended here as well.
            if (LeashTooltipEditor.Handles()) return;
            // Quality 0 or below is treated as 1.
            int quality = Mathf.Max(1, qualityLevel);
            foreach (string line in Lines(item, tier, quality))
                __result += "\n" + line;
        }

        internal static System.Collections.Generic.List<string> Lines(
            ItemDrop.ItemData item, Tier tier, int quality)
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            lines.Add(GcLoc.Get("gcls_tooltip_length",
                Plugin.MinLength(tier, quality).ToString("0.#"), Plugin.MaxLength(tier, quality).ToString("0.#")));
            float set = Plugin.SetLength(tier, item, quality);
            // The set length is shown only when it is more than 0.01 below the tier's minimum for
            // that quality.
            if (set < Plugin.MinLength(tier, quality) - 0.01f)
                lines.Add(GcLoc.Get("gcls_tooltip_len_set", set.ToString("0.#")));
            // The bonus is a fraction shown as a whole percent; 0.15 prints as 15.
            lines.Add(GcLoc.Get("gcls_tooltip_bonus", Mathf.RoundToInt(Plugin.LeashBonus(tier, quality) * 100f)));
            return lines;
        }
    }

/// <summary>
/// Hooks the leash lines into an optional tooltip API found by reflection, which passes the tooltip
/// as JSON; without it the patch above appends plain lines.
/// </summary>
internal static class LeashTooltipEditor
    {
        private const string Id = "sollavex.gc.tiere.leash";
        private const string ExtraList = "\"Extra\":[";
        private static readonly System.Text.RegularExpressions.Regex QualityField =
            new System.Text.RegularExpressions.Regex("\"Quality\":(\\d+)");
        private static bool active;
        private static System.Reflection.MethodInfo overridden;
        private static System.Reflection.FieldInfo disabled;

        internal static void Register()
        {
            try
            {
                System.Type entry = AccessTools.TypeByName("EpicLoot.API");
                var register = entry != null ? AccessTools.Method(entry, "AddTooltipEditor", new[] { typeof(string), typeof(System.Func<ItemDrop.ItemData, string, string>) }) : null;
                // Missing API methods leave active false; a second Register after success does
                // nothing.
                if (register == null || active) return;
                overridden = AccessTools.Method(entry, "IsTooltipOverridden");
                disabled = AccessTools.Field(AccessTools.TypeByName("EpicLoot.ItemTooltip"), "Disabled");
                object confirmed = register.Invoke(null, new object[] { Id, (System.Func<ItemDrop.ItemData, string, string>)Edit });
                // Counts as active only if registration returned true.
                active = confirmed is bool yes && yes;
            }
            catch (System.Exception error)
            {
                active = false;
                Plugin.Log.LogWarning("Tierleinen: EpicLoot-Tooltip-Editor nicht angemeldet, "
                    + "Länge und Bonus stehen wie bisher unten: " + error.Message);
            }
        }

        internal static bool Handles()
        {
            if (!active) return false;
            try
            {
                bool off = disabled?.GetValue(null) is bool mute && mute;
                // Reports handling only when the tooltip is neither disabled nor overridden. Any
                // reflection error returns false, so the plain lines are appended instead.
                return !off && !(overridden?.Invoke(null, null) is bool yes && yes);
            }
            catch
            {
                return false;
            }
        }

        private static string Edit(ItemDrop.ItemData item, string json)
        {
            if (item == null || string.IsNullOrEmpty(json)
                || !Plugin.IsLeash(item, out Tier tier)) return json;
            // Without an "Extra" list there is nowhere to insert, and the JSON is returned
            // unchanged.
            int insert = json.IndexOf(ExtraList, System.StringComparison.Ordinal);
            if (insert < 0) return json;
            // Uses the first "Quality":N found in the JSON, read with invariant culture, and falls
            // back to the item's own quality.
            int quality = QualityField.Match(json) is System.Text.RegularExpressions.Match quoted
                && quoted.Success
                    ? int.Parse(quoted.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                    : item.m_quality;
            int at = insert + ExtraList.Length;
            System.Text.StringBuilder lines = new System.Text.StringBuilder();
            foreach (string line in LeashTooltipPatch.Lines(item, tier, Mathf.Max(1, quality)))
                lines.Append(lines.Length > 0 ? "," : "")
                    .Append("{\"Anchor\":\"AfterStats\",\"Text\":\"").Append(Escape(line)).Append("\"}");
            // New entries go first in the list, with a comma only if it already had items:
            // "Extra":[] becomes "Extra":[{..},{..}] and "Extra":[{x}] becomes "Extra":[{..},{x}].
            return json.Insert(at, lines.ToString() + (json.Length > at && json[at] != ']' ? "," : ""));
        }

        private static string Escape(string text)
        {
            // Backslashes are doubled first so the escapes added for quotes and newlines are not
            // doubled again; carriage returns are dropped.
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\n", "\\n").Replace("\r", "");
        }
    }
}
