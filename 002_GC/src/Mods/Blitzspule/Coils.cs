using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Mods.Blitzspule
{
    internal static class Coils
    {
        /// <summary>Höhe der Krone einer Blitzspule; hier sitzt das Leucht-Licht.</summary>
        internal const float CrownHeight = 3.55f;

        private const string Group = "1 - Blitzspule";

        /// <summary>Meldung der aktuellen Ghost-Vorschau; null = keine.</summary>
        internal static string GhostProblem;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            // Log is assigned before anything else because Create, Build and Icon write to it.
            Log = log;

            Enabled = Gc.BindSynced(config, Group, "Enabled", true,
                "Blitzspulen baubar und wirksam (vom Server vorgegeben).");
            Range = Gc.BindSynced(config, Group, "Range", 5f,
                "Abstand in Metern, in dem eine Spule zu einem Vernichter gehört (wie Werkbank-Aufwertungen).",
                new AcceptableValueRange<float>(2f, 20f));

            // Defaults are per tier: entry i belongs to coil tier i+1, so RateCoil1 starts at 25,
            // RateCoil2 at 55 and RateCoil3 at 85.
            float[] defaults = { 25f, 55f, 85f };
            for (int i = 0; i < 3; i++)
            {
                Rates[i] = Gc.BindSynced(config, Group, "RateCoil" + (i + 1), defaults[i],
                    "Prozent der Baumaterialien, die Vernichtetes zurückgibt, wenn die Spulen-Kette am Vernichter (I, I+II, I+II+III) bis Blitzspule " + Roman(i + 1) + " reicht (immer abgerundet).",
                    new AcceptableValueRange<float>(0f, 100f));
                // Only the shown description depends on the rate, so a change just refreshes the
                // piece texts; ApplyTexts skips tiers whose piece has not been built yet.
                Rates[i].SettingChanged += (_, _) => ApplyTexts();
            }

            EpicMin = Gc.BindSynced(config, Group, "EpicLootMin", 50f,
                "EpicLoot-Items geben zusätzlich zufällig zwischen EpicLootMin und EpicLootMax Prozent ihrer Opfer-Produkte zurück (abgerundet). Spule II hebt die Untergrenze auf die Mitte, Handwerk anteilig.",
                new AcceptableValueRange<float>(0f, 100f));
            EpicMax = Gc.BindSynced(config, Group, "EpicLootMax", 80f,
                "Obergrenze für EpicLoot-Items. Mit allen drei Spulen (I, II, III) am Vernichter oder Handwerk 100 beim Spieler am Hebel gilt immer die Obergrenze.",
                new AcceptableValueRange<float>(0f, 100f));

            Enabled.SettingChanged += (_, _) => ApplyEnabled();

            // Create needs the incinerator prefab and its material, so it waits until vanilla
            // prefabs can be looked up.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        internal static string Roman(int tier) => tier switch { 1 => "I", 2 => "II", _ => "III" };

        private static void Create()
        {
            // Create unsubscribes itself first, so a later raise of the event does not add the
            // pieces a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            GameObject inci = PrefabManager.Instance.GetPrefab("incinerator");
            // The body material is the first renderer material on the incinerator, inactive
            // children included, whose name starts with Obliterator_mat; if none matches, no coil
            // is built.
            Material bodyMat = inci == null ? null
                : inci.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial)
                    .FirstOrDefault(m => m != null && m.name.StartsWith("Obliterator_mat"));

            Gcm body = Gcm.Read("blitzspule_koerper.gcm");
            Texture2D accentTexture = LoadTexture("blitzspule_akzent.png");
            if (inci == null || bodyMat == null || body == null || accentTexture == null)
            {
                Log.LogError("Vernichter (incinerator), sein Material oder das Spulenmodell fehlt: Blitzspulen werden nicht erstellt.");
                return;
            }

            // The accent material copies the body material's shader and settings but uses the
            // embedded accent texture; its normal map is cleared when the shader has one, so the
            // borrowed bump texture does not lie over the new texture.
            Material accentMat = new Material(bodyMat) { name = "GC_Blitzspule_Akzent", mainTexture = accentTexture };
            if (accentMat.HasProperty("_BumpMap"))
                accentMat.SetTexture("_BumpMap", null);

            for (int i = 0; i < 3; i++)
            {
                Gcm accent = Gcm.Read("blitzspule_akzent_" + (i + 1) + ".gcm");
                // Each tier has its own accent mesh that is combined with the shared body; a
                // missing accent file or a failed Build skips only that tier and leaves Pieces[i]
                // null.
                GameObject go = accent == null ? null : Build(i + 1, Gcm.Combine(PrefabNames[i], body, accent), bodyMat, accentMat, inci);
                if (go == null)
                {
                    Log.LogError("Blitzspule " + Roman(i + 1) + " nicht erstellt.");
                    continue;
                }

                Piece piece = go.GetComponent<Piece>();
                Pieces[i] = piece;
                piece.m_icon = Icon(go);

                // Each tier is built with the hammer near a forge, and its requirements come from
                // the matching Costs row.
                PieceManager.Instance.AddPiece(new CustomPiece(go, true,
                    new PieceConfig
                    {
                        PieceTable = "_HammerPieceTable",
                        Category = "Crafting",
                        CraftingStation = "forge",
                        Requirements = Costs[i]
                            .Select(c => new RequirementConfig(c.prefab, c.amount, 0, true)).ToArray()
                    }));
            }

            // Texts and the enabled state are applied after the loop so they reach every piece
            // that was created; later config changes call the same two methods.
            ApplyTexts();
            ApplyEnabled();
            Log.LogInfo("Blitzspulen: " + Pieces.Count(p => p != null) + " Spulen angelegt (Schmiede, Hammer → Handwerk).");
        }

        private static GameObject Build(int tier, Mesh mesh, Material body, Material accent, GameObject incinerator)
        {
            // Cloning an existing building piece supplies the Piece, WearNTear and network
            // components that the code below configures; all of its child visuals are removed and
            // replaced.
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(PrefabNames[tier - 1], "metalbar_1x2");
            if (go == null)
            {
                Log.LogError("metalbar_1x2 nicht gefunden.");
                return null;
            }

            int layer = go.layer;
            // Children are copied to a list first, because destroying them while enumerating the
            // transform would change the collection being walked.
            foreach (Transform c in go.transform.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(c.gameObject);

            // Kasten am Fuß, eine Kapsel, die den ganzen Schaft deckt.
            BoxCollider pillar = go.GetComponent<BoxCollider>() ?? go.AddComponent<BoxCollider>();
            // The box reaches from y 0 to 0.42, since its center 0.21 is half its height 0.42.
            pillar.center = new Vector3(0f, 0.21f, 0f);
            pillar.size = new Vector3(0.8f, 0.42f, 0.8f);
            CapsuleCollider shaft = go.AddComponent<CapsuleCollider>();
            shaft.direction = 1;
            // The Y-axis capsule (direction 1) spans 2.05 ± 1.65, so y 0.4 to 3.7; it overlaps the
            // top of the box and reaches past the crown at 3.55.
            shaft.center = new Vector3(0f, 2.05f, 0f);
            shaft.height = 3.3f;
            shaft.radius = 0.32f;

            GameObject model = new GameObject("new") { layer = layer };
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = new[] { body, accent };

            // The light is a child of the model and sits at crown height.
            GameObject lamp = new GameObject("glow") { layer = layer };
            lamp.transform.SetParent(model.transform, false);
            lamp.transform.localPosition = new Vector3(0, CrownHeight, 0);
            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 2.5f;
            light.intensity = 0.8f;
            light.color = Glow[tier - 1];
            light.shadows = LightShadows.None;

            WearNTear w = go.GetComponent<WearNTear>();
            if (w != null)
            {
                // All three wear stages point at the same model, so damage never swaps or hides
                // the visuals.
                w.m_new = model;
                w.m_worn = model;
                w.m_broken = model;
                // Blitz ist Input des Vernichters, nicht Schaden: robust gegen Blitzschlag.
                w.m_health = 1000f;
                w.m_materialType = WearNTear.MaterialType.Iron;
                w.m_damages.m_lightning = HitData.DamageModifier.Immune;
                w.m_damages.m_fire = HitData.DamageModifier.Immune;

                // Hit and destroyed effects are copied only if the incinerator has a WearNTear;
                // otherwise the clone keeps its own effects.
                WearNTear iw = incinerator.GetComponent<WearNTear>();
                if (iw != null)
                {
                    w.m_hitEffect = CopyEffects(iw.m_hitEffect);
                    w.m_destroyedEffect = CopyEffects(iw.m_destroyedEffect);
                }
            }

            Piece piece = go.GetComponent<Piece>();
            Piece ip = incinerator.GetComponent<Piece>();
            if (piece != null && ip != null)
                piece.m_placeEffect = CopyEffects(ip.m_placeEffect);

            // The Coil marker carries the tier that the placement check and Chain read.
            go.AddComponent<Coil>().Tier = tier;
            return go;
        }

        // Effekte der Vorlagen teilen: Zerstörung einer Spule spielt dieselbe Explosion wie der Vernichter.
        private static EffectList CopyEffects(EffectList source)
            => new EffectList { m_effectPrefabs = source?.m_effectPrefabs?.ToArray() ?? new EffectList.EffectData[0] };

        private static Texture2D LoadTexture(string file)
        {
            Assembly asm = typeof(Coils).Assembly;
            // Resources are matched by suffix: the first name ending in "." plus the file name is
            // used, and null is returned when none matches.
            string name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + file));
            if (name == null)
                return null;
            using Stream stream = asm.GetManifestResourceStream(name);
            using MemoryStream mem = new MemoryStream();
            stream.CopyTo(mem);
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image,
            // and undecodable data makes it return false, which gives null.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "GC_Blitzspule_Akzent" };
            if (!ImageConversion.LoadImage(tex, mem.ToArray()))
                return null;
            // Point filtering and clamping keep the accent pixels sharp and stop edge colors from
            // wrapping around.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        private static Sprite Icon(GameObject prefab)
        {
            try
            {
                // A render failure is only logged; the piece then has a null icon but is still
                // registered.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Width = 128, Height = 128,
                    Rotation = Quaternion.Euler(8f, 200f, 0f)
                });
            }
            catch (Exception ex)
            {
                Log.LogWarning("Symbol der Blitzspule nicht erzeugt: " + ex.Message);
                return null;
            }
        }

        private static void ApplyTexts()
        {
            for (int i = 0; i < 3; i++)
            {
                Piece p = Pieces[i];
                if (p == null) continue;
                p.m_name = GcLoc.Get("gcbs_name", Roman(i + 1));
                // The description shows the rate rounded down, so 55.9 is shown as 55.
                p.m_description = GcLoc.Get("gcbs_desc", Mathf.FloorToInt(Rates[i].Value).ToString());
            }
        }

        private static void ApplyEnabled()
        {
            foreach (Piece p in Pieces)
                if (p != null) p.m_enabled = Enabled.Value;
        }

        /// <summary>Dichtester gültiger Vernichter in Reichweite.</summary>
        internal static Incinerator NearestIncinerator(Vector3 position)
        {
            // The search starts with Range as the limit, so only incinerators within Range count,
            // and each closer hit lowers the limit.
            Incinerator best = null;
            float bestRange = Range.Value;
            // Destroyed incinerators are pruned from the shared list first, since a destroyed
            // Unity object compares equal to null.
            Recycling.Incinerators.RemoveAll(i => i == null);
            foreach (Incinerator inc in Recycling.Incinerators)
            {
                if (inc.m_nview == null || !inc.m_nview.IsValid()) continue;
                float d = Vector3.Distance(inc.transform.position, position);
                // An equal distance is not skipped, so of two incinerators at the same distance
                // the later one in the list wins.
                if (d > bestRange) continue;
                best = inc;
                bestRange = d;
            }
            return best;
        }

        /// <summary>Kette eines Vernichters: aufeinanderfolgende Spulen, jede in Reichweite des Vernichters.</summary>
        internal static List<Coil> Chain(Vector3 incinerator)
        {
            Coil.All.RemoveAll(c => c == null);
            List<Coil> chain = new List<Coil>();
            for (int tier = 1; tier <= 3; tier++)
            {
                Coil best = null;
                float bestRange = Range.Value;
                foreach (Coil c in Coil.All)
                {
                    if (c.Tier != tier || !c.Valid) continue;
                    float d = Vector3.Distance(c.transform.position, incinerator);
                    if (d > bestRange) continue;
                    best = c;
                    bestRange = d;
                }
                if (best == null) break;
                chain.Add(best);
            }
            return chain;
        }

        /// <summary>Meldung für die Ghost-Vorschau; null = darf gebaut werden.</summary>
        internal static string PlacementProblem(int tier, Vector3 position)
        {
            Incinerator inc = NearestIncinerator(position);
            // Range is formatted with at most one decimal, so 7.25 shows as 7.3.
            if (inc == null)
                return GcLoc.Get("gcbs_need_incinerator", Range.Value.ToString("0.#"));
            // Placing tier 3 with a chain of length 1 asks for II; placing tier 2 with a chain of
            // length 2 reports that II already exists; tier 1 with an empty chain returns null.
            int present = Chain(inc.transform.position).Count;
            if (present < tier - 1)
                return GcLoc.Get("gcbs_need_previous", GcLoc.Get("gcbs_name", Roman(present + 1)));
            if (present >= tier)
                return GcLoc.Get("gcbs_already", GcLoc.Get("gcbs_name", Roman(tier)));
            return null;
        }

        /// <summary>
        /// The index is tier minus 1 here and in Costs, Glow, Rates and Pieces.
        /// </summary>
        internal static readonly string[] PrefabNames = { "GC_Blitzspule1", "GC_Blitzspule2", "GC_Blitzspule3" };

        private static readonly (string prefab, int amount)[][] Costs =
        {
            new[] { ("Copper", 6), ("Silver", 4), ("DragonTear", 1) },
            new[] { ("Copper", 6), ("Eitr", 4), ("QueenDrop", 1) },
            new[] { ("Copper", 6), ("Gold", 4), ("FrozenKingDrop", 1) }
        };

        private static readonly Color[] Glow =
        {
            new Color(0.45f, 0.7f, 1f),
            new Color(0.65f, 0.35f, 1f),
            new Color(0.8f, 0.92f, 1f)
        };

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Range;
        internal static readonly ConfigEntry<float>[] Rates = new ConfigEntry<float>[3];
        internal static ConfigEntry<float> EpicMin;
        internal static ConfigEntry<float> EpicMax;

        internal static readonly Piece[] Pieces = new Piece[3];
    }

    /// <summary>Marker einer Blitzspule am Bauobjekt; dient auch der Vorschau der Ketten-Regel.</summary>
    internal sealed class Coil : MonoBehaviour
    {
        /// <summary>
        /// Every Coil adds itself in Awake and removes itself on destroy, whatever object carries
        /// it, so the searches filter by Valid.
        /// </summary>
        internal static readonly List<Coil> All = new List<Coil>();
        [SerializeField] internal int Tier = 1;
        private ZNetView nview;

        /// <summary>
        /// Valid needs a network view that reports itself valid; Chain skips any coil without one.
        /// </summary>
        internal bool Valid => nview != null && nview.IsValid();

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class CoilPlacementPatch
    {
        /// <summary>
        /// Priority Last runs this postfix after the others, so their work cannot overwrite the
        /// invalid status it sets.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance)
        {
            // The problem is reset on every update, so an old message does not stay after
            // switching pieces or after the problem is solved.
            Coils.GhostProblem = null;
            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null || !ghost.activeSelf) return;
            Coil coil = ghost.GetComponent<Coil>();
            if (coil == null) return;

            string problem = Coils.PlacementProblem(coil.Tier, ghost.transform.position);
            if (problem == null) return;

            Coils.GhostProblem = problem;
            // The missing-station status makes the game post its usual message key, which
            // CoilPlacementMessagePatch then replaces with GhostProblem.
            __instance.m_placementStatus = Player.PlacementStatus.ExtensionMissingStation;
            __instance.SetPlacementGhostValid(false);
        }
    }

    /// <summary>Ersetzt die Meldung zur fehlenden Station durch den Bedarf der Spule
    /// (Vernichter fehlt, Vorgängerspule fehlt, Spule schon vorhanden).</summary>
    [HarmonyPatch(typeof(Player), "Message")]
    internal static class CoilPlacementMessagePatch
    {
        private static void Prefix(ref string msg)
        {
            // The text is swapped only when a coil problem is pending and the message is exactly
            // the missing-station key; all other messages pass unchanged.
            if (Coils.GhostProblem != null && msg == "$msg_extensionmissingstation")
                msg = Coils.GhostProblem;
        }
    }
}
