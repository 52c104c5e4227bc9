/*
 * Adds rideable saddles for two creature types by reusing the game's own saddle and tameable
 * mechanics. Once vanilla prefabs are available, Setup runs once. It takes the Lox's Sadle
 * component and the SaddleLox item as templates. Then, for each Fit entry, it clones the item with
 * a forge recipe, dresses the clone with the lazily loaded GCM mesh and a generated texture, and
 * hangs a Sadle on a bone of the creature prefab. Each Fit keeps the CustomItem it produced, which
 * ApplyRecipes toggles against the bear species switch. Saddled and RidesOnUse are what the
 * interaction and hover patches ask before treating use as riding.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Shared;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Bären und Unbjørne satteln.
    ///
    /// Alles hängt an Valheims eigenen Mechaniken: es gibt keinen zweiten Reitmechanismus.
    /// Auf dem Tier sitzt ein <c>Sadle</c> wie bei Loks Sattel, mit dessen Werten, an einem
    /// Knochen des Tiers und mit eigenem Aufsitzpunkt.
    /// Das Sattel-Item ist eine Kopie von Valheims Lox-Sattel, das Modell kommt als GCM,
    /// die Textur wird zur Laufzeit erzeugt.</summary>
    internal static class BearSaddles
    {
        /// <summary>Sitz, Aussehen und Rezept pro Tier.</summary>
        private sealed class Fit
        {
            /// <summary>
            /// Saddle position in the creature prefab's root space. It is converted to world space
            /// with TransformPoint after the saddle is parented to the bone.
            /// </summary>
            public Vector3 Origin;
            /// <summary>
            /// Rider attach point, also in creature root space. It becomes a child of the saddle,
            /// so it follows the bone.
            /// </summary>
            public Vector3 Attach;
            /// <summary>
            /// Prefab name looked up in AddToCreature; if that prefab is missing, this entry gets
            /// no saddle.
            /// </summary>
            public string Creature = "";
            /// <summary>
            /// Name of the cloned item prefab. It also seeds the texture noise and names the
            /// material and the texture.
            /// </summary>
            public string Item = "";
            /// <summary>
            /// Localization key stem. A leading $ makes the item name, the hover text and the
            /// marker Saddled checks, so every Name must begin with gc_saddle_. Appending _desc
            /// makes the description.
            /// </summary>
            public string Name = "";
            /// <summary>
            /// Searched by Utils.FindChild below the creature root; neither entry overrides it.
            /// </summary>
            public string Bone = "Spine_02";
            /// <summary>
            /// Target world scale of the saddle whatever the bone's scale is. It also scales the
            /// drop height, for example 1.25 × 1.5 = 1.875.
            /// </summary>
            public float Scale = 1f;
            /// <summary>
            /// Radius of the sphere collider, which is only added when the mesh could not be
            /// loaded.
            /// </summary>
            public float Radius = 0.35f;
            /// <summary>
            /// Base colours of the four texture atlas fields.
            /// </summary>
            public Color Leather, Strap, Metal, Cloth;

            /// <summary>Valheims Aufsitz-Animation des Reiters.</summary>
            public string Animation = "attach_asksvin";

            /// <summary>Zutaten mit Mengen.
            /// <c>ItemConfig</c> will RequirementConfigs, keine Recipe-Klasse.</summary>
            public (string Item, int Amount)[] Recipe = Array.Empty<(string, int)>();
            /// <summary>
            /// Set only after ItemManager accepted the item. AddToCreature refuses an entry while
            /// this is null, and ApplyRecipes skips it.
            /// </summary>
            public CustomItem? Custom;
        }

        /// <summary>
        /// One entry per saddled creature; every loop in the class walks this array in order.
        /// </summary>
        private static readonly Fit[] Fits =
        {
            new Fit
            {
                Creature = "Bjorn", Item = "GC_SaddleBjorn", Name = "gc_saddle_bjorn",
                Origin = new Vector3(0f, 2.34f, -0.55f),
                Attach = new Vector3(0f, 2.6f, -0.62f),
                Scale = 1.25f, Radius = 0.45f,
                Animation = "attach_asksvin",
                Leather = new Color(0.45f, 0.28f, 0.15f), Strap = new Color(0.22f, 0.13f, 0.07f),
                Metal = new Color(0.72f, 0.50f, 0.24f), Cloth = new Color(0.50f, 0.13f, 0.10f),
                Recipe = new[] { ("BjornHide", 5), ("Bronze", 10) },
            },
            new Fit
            {
                Creature = "Unbjorn", Item = "GC_SaddleUnbjorn", Name = "gc_saddle_unbjorn",
                Origin = new Vector3(0f, 3.00f, -0.72f),
                Attach = new Vector3(0f, 3.33f, -0.80f),
                Scale = 1.62f, Radius = 0.55f,
                Animation = "attach_lox",
                Leather = new Color(0.20f, 0.17f, 0.15f), Strap = new Color(0.08f, 0.07f, 0.06f),
                Metal = new Color(0.36f, 0.38f, 0.42f), Cloth = new Color(0.62f, 0.60f, 0.55f),
                Recipe = new[] { ("UndeadBjornRibcage", 5), ("BjornHide", 5), ("BlackMetal", 20) },
            },
        };

        private static Mesh? model;
        /// <summary>
        /// Marks the read as done, so a failed read that returned null is not retried on every
        /// call.
        /// </summary>
        private static bool modelLoaded;

        /// <summary>
        /// Defers all work until vanilla prefabs exist, because templates, ingredients and
        /// creatures are looked up by prefab name.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            PrefabManager.OnVanillaPrefabsAvailable += Setup;
        }

        /// <summary>
        /// Reads the GCM file on the first call and caches the result. Later calls return the same
        /// mesh, or null, without reading again.
        /// </summary>
        internal static Mesh? Model()
        {
            if (!modelLoaded)
            {
                modelLoaded = true;
                model = Gcm.Read("baerensattel.gcm")?.ToMesh("GC_Baerensattel");
            }
            return model;
        }

        private static void Setup()
        {
            // Unsubscribes first, so the saddles are built only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Setup;
            // Any exception stops the remaining setup and is logged as a warning.
            try
            {
                // Loks Sattel-Skript und Valheims Lox-Sattel-Item als Vorlagen.
                var loxSaddle = PrefabManager.Instance.GetPrefab("Lox")
                    ?.GetComponentInChildren<Sadle>(true);
                // Without this template the cloned items still work, but the fallback shader is
                // used for their materials.
                var saddleItem = PrefabManager.Instance.GetPrefab("SaddleLox")
                    ?.GetComponent<ItemDrop>();
                // The first mesh or skinned-mesh material on the Lox saddle item. It is copied as
                // the base of each generated material; if none is found, MaterialFor falls back to
                // a built-in shader.
                Material? looks = null;
                if (saddleItem != null)
                {
                    foreach (var renderer in saddleItem.GetComponentsInChildren<Renderer>(true))
                    {
                        if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) &&
                            renderer.sharedMaterial != null)
                        {
                            looks = renderer.sharedMaterial;
                            break;
                        }
                    }
                }

                // Counts entries whose item and creature saddle were both set up; it is used only
                // in the log line.
                var made = 0;
                foreach (var fit in Fits)
                {
                    // Headless servers, and any run without the mesh, get no material, so Dress
                    // and AddToCreature add no renderers.
                    var material = Gc.IsHeadless || Model() == null ? null : MaterialFor(fit, looks);
                    // The && makes AddToCreature run only after CreateItem succeeded, because it
                    // needs fit.Custom for the tameable's saddle item.
                    if (CreateItem(fit, material) && AddToCreature(fit, loxSaddle, material))
                    {
                        made++;
                    }
                }
                // Applies the species switch once now; the handler below repeats it whenever the
                // bear setting changes at runtime.
                ApplyRecipes();
                // Die Tierarten-Schalter gelten auch für den Sattel: sind Bär und Unbjørn weg,
                // sind es ihre Werkstücke auch.
                Species.Bear.Tameable.SettingChanged += (_, _) => ApplyRecipes();
                ServerMod.Log.LogInfo($"Sättel: {made} Sättel für Bär und Unbjørn angelegt " +
                    $"(Modell {(Model() != null ? "geladen" : "fehlt")}), Lox- und Asksvin-Sattel als EpicLoot-Items.");
            }
            catch (Exception e)
            {
                ServerMod.Log.LogWarning($"Sättel: nicht angelegt: {e}");
            }
        }

        /// <summary>Die Rezepte folgen dem Bären-Schalter der Tierarten.</summary>
        internal static void ApplyRecipes()
        {
            // Each registered recipe is enabled exactly while the bear species is enabled; entries
            // without a CustomItem are skipped.
            foreach (var fit in Fits)
            {
                if (fit.Custom?.Recipe?.Recipe != null)
                {
                    fit.Custom.Recipe.Recipe.m_enabled = Species.Enabled(Species.Bear);
                }
            }
        }

        /// <summary>Legt das Sattel-Item als Kopie von Valheims Lox-Sattel an, gefertigt an der
        /// Schmiede. Fehlt eine Zutat im Spiel, entfällt das Item.</summary>
        private static bool CreateItem(Fit fit, Material? material)
        {
            // Every ingredient must exist as a prefab. The first missing one aborts the whole
            // item, so a partial recipe is never registered.
            var requirements = new List<RequirementConfig>();
            foreach (var (name, amount) in fit.Recipe)
            {
                if (PrefabManager.Instance.GetPrefab(name) == null)
                {
                    ServerMod.Log.LogInfo($"Sättel: Zutat {name} gibt es im Spiel nicht, {fit.Item} entfällt.");
                    return false;
                }
                // Zero extra ingredients per upgrade level; the last argument marks the
                // ingredients as recoverable.
                requirements.Add(new RequirementConfig(name, amount, 0, true));
            }

            var key = "$" + fit.Name;
            var config = new ItemConfig
            {
                Name = key,
                Description = key + "_desc",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Requirements = requirements.ToArray()
            };

            // Clones the SaddleLox prefab under the new name, so its ItemDrop data starts out as
            // the Lox saddle's. The assignments below override the name, the description and the
            // stack size.
            var item = new CustomItem(fit.Item, "SaddleLox", config);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = key;
            shared.m_description = key + "_desc";
            shared.m_maxStackSize = 1;

            // Dressing comes before the icon render, so the icon shows the new mesh and not the
            // Lox saddle.
            Dress(item.ItemDrop.gameObject, material);
            var icon = Icon(item.ItemDrop.gameObject);
            // With no rendered icon, m_icons is left as it was on the cloned item.
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }

            // On failure, Custom stays null, so this entry gets no creature saddle and no recipe
            // toggling.
            if (!ItemManager.Instance.AddItem(item))
            {
                ServerMod.Log.LogWarning($"Sättel: {fit.Item} konnte nicht registriert werden.");
                return false;
            }
            fit.Custom = item;
            Saddles.AddName(key);
            return true;
        }

        /// <summary>
        /// Strips the cloned prefab of its renderers, meshes, LODs and colliders, then rebuilds a
        /// collider and, when possible, a renderer from the GCM mesh.
        /// </summary>
        private static void Dress(GameObject prefab, Material? material)
        {
            // Child objects that carry renderers are gathered without duplicates, because one
            // child can hold several renderers and should be destroyed only once.
            var edited = new List<GameObject>();
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // A renderer on the root is removed as a component only, because destroying its
                // GameObject would destroy the prefab itself.
                if (renderer.gameObject == prefab)
                {
                    UnityEngine.Object.DestroyImmediate(renderer);
                }
                else if (!edited.Contains(renderer.gameObject))
                {
                    edited.Add(renderer.gameObject);
                }
            }
            foreach (var child in edited)
            {
                // A child destroyed together with an earlier-destroyed parent already compares
                // equal to null and is skipped.
                if (child != null)
                {
                    UnityEngine.Object.DestroyImmediate(child);
                }
            }
            // Filters, LOD groups and colliders left on the root or on surviving children are
            // removed, so nothing of the old model remains.
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(filter);
            }
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            var modelMesh = Model();
            // Without the mesh, a fixed 1.2 × 0.5 × 1 box centred on the origin gives the item its
            // collider.
            var bounds = modelMesh != null ? modelMesh.bounds : new Bounds(Vector3.zero, new Vector3(1.2f, 0.5f, 1f));
            var box = prefab.AddComponent<BoxCollider>();
            box.center = bounds.center;
            box.size = bounds.size;

            // A renderer is added only when both mesh and material exist. On headless servers the
            // prefab keeps just the collider.
            if (modelMesh != null && material != null)
            {
                prefab.AddComponent<MeshFilter>().sharedMesh = modelMesh;
                prefab.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
        }

        /// <summary>Das Stueck von vorn hoch gekippt, damit der Sattel als Sattel und nicht als Brett liegt.</summary>
        private static Sprite? Icon(GameObject prefab)
        {
            // On headless servers, or when the mesh is missing, no icon is rendered.
            if (Gc.IsHeadless || Model() == null)
            {
                return null;
            }
            try
            {
                // Tilted 25° about X and 40° about Y, so the 128 × 128 icon looks at the saddle
                // from above the front.
                var tilt = Quaternion.AngleAxis(-25f, Vector3.right) * Quaternion.AngleAxis(-40f, Vector3.up);
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Width = 128, Height = 128, Rotation = tilt
                });
            }
            catch (Exception e)
            {
                // Render failures are logged without the stack trace, and the item keeps its
                // current icons.
                ServerMod.Log.LogWarning($"Sättel: Symbol nicht gerendert: {e.Message}");
                return null;
            }
        }

        /// <summary>Ein Sattel-Material für den Bären bzw. Unbjørn mit eigenem Textur-Atlas.</summary>
        private static Material MaterialFor(Fit fit, Material? baseMaterial)
        {
            // Copying the base material keeps its shader and settings. Without a base, Standard is
            // tried first, then Diffuse.
            var material = baseMaterial != null
                ? new Material(baseMaterial)
                : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"));
            material.name = fit.Item + "_mat";
            material.mainTexture = Atlas(fit);
            // Removes the template's normal map, so only the generated atlas shapes the surface.
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", null);
            }
            return material;
        }

        /// <summary>Ein Atlas aus 64² Pixeln: Sattelleder, Riemen, Beschläge und Polster
        /// in eigenen Feldern, mit leichtem Rauschen.</summary>
        private static Texture2D Atlas(Fit fit)
        {
            // Field layout by texel centre: the left half (u 0–31) is leather and u 32–47 is
            // strap. The right quarter is split by v into metal (v < 32) and cloth (v ≥ 32).
            const int Size = 64;
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = fit.Item + "_tex",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            // Seeding from the item name makes the noise depend only on that name, so the same
            // saddle gets the same grain each time it is built.
            var random = new System.Random(StringExtensionMethods.GetStableHashCode(fit.Item));
            var pixels = new Color[Size * Size];
            for (var v = 0; v < Size; v++)
            {
                for (var u = 0; u < Size; u++)
                {
                    // Texel centres in the range 0 to 1; for example u = 31 gives x ≈ 0.492, which
                    // is still leather.
                    var x = (u + 0.5f) / Size;
                    var y = (v + 0.5f) / Size;
                    // Brightness jitter in the range −0.04 to +0.04; the metal field scales it by
                    // 1.5.
                    var grain = (float)random.NextDouble() * 0.08f - 0.04f;
                    Color color;
                    if (x < 0.50f)
                    {
                        // Sattelleder mit dunklen Nahtlinien
                        color = fit.Leather * (1f + grain);
                        // Seam lines at column u = 1 and rows v = 1, 17, 33 and 49, darkened to 75
                        // %.
                        if (u % 32 == 1 || v % 16 == 1)
                        {
                            color *= 0.75f;
                        }
                    }
                    else if (x < 0.75f)
                    {
                        // Riemen mit zwei helleren Nähten
                        color = fit.Strap * (1f + grain);
                        // Both columns lie inside the strap field (u 32–47) and are blended
                        // halfway toward the leather colour.
                        if (u == 33 || u == 46)
                        {
                            color = Color.Lerp(color, fit.Leather, 0.5f);
                        }
                    }
                    else if (y < 0.5f)
                    {
                        // Beschläge mit schrägen Glanzlinien
                        color = fit.Metal * (1f + grain * 1.5f);
                        // Diagonal highlights where u + v is a multiple of 7, brightened by 25 %.
                        if ((u + v) % 7 == 0)
                        {
                            color *= 1.25f;
                        }
                    }
                    else
                    {
                        // Sitzpolster mit metallfarbenen Streifen
                        color = fit.Cloth * (1f + grain);
                        // Within the cloth field (v 32–63), v / 4 is 9, 12 or 15 for rows 36–39,
                        // 48–51 and 60–63; those bands are blended 35 % toward metal.
                        if ((v / 4) % 3 == 0)
                        {
                            color = Color.Lerp(color, fit.Metal, 0.35f);
                        }
                    }
                    // Multiplying a Color by a float also scales alpha, so alpha is reset to keep
                    // every texel opaque.
                    color.a = 1f;
                    pixels[v * Size + u] = color;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        /// <summary>Hängt den Sattel an einen Knochen des Bären bzw. Unbjørn, mit eigenem
        /// Aufsitzpunkt, und trägt ihn samt Item im Tameable ein.</summary>
        private static bool AddToCreature(Fit fit, Sadle? template, Material? material)
        {
            // AddToCreature edits the creature prefab, so every later spawn of that creature
            // carries the saddle.
            var creature = PrefabManager.Instance.GetPrefab(fit.Creature);
            var tameable = creature != null ? creature.GetComponent<Tameable>() : null;
            var spine = creature != null ? Utils.FindChild(creature.transform, fit.Bone) : null;
            // A null fit.Custom means the item was never registered; the warning is logged in that
            // case too.
            if (creature == null || tameable == null || spine == null || fit.Custom == null)
            {
                ServerMod.Log.LogWarning($"Sättel: {fit.Creature} ohne Zähm-Komponente oder Knochen {fit.Bone}, kein Sattel.");
                return false;
            }

            // The saddle object is created inactive, so the Sadle added below does not start
            // before its fields are filled in.
            var go = new GameObject("GC_Saddle") { layer = creature.layer };
            go.SetActive(false);
            go.transform.SetParent(spine, false);
            // Set after parenting with worldPositionStays false, so both position and rotation
            // come from the creature root, not from the bone.
            go.transform.position = creature.transform.TransformPoint(fit.Origin);
            go.transform.rotation = creature.transform.rotation;
            // Die Größe gilt unabhängig von der Skalierung des Knochens.
            var parent = spine.lossyScale;
            go.transform.localScale = new Vector3(
                fit.Scale / Mathf.Max(0.0001f, parent.x),
                fit.Scale / Mathf.Max(0.0001f, parent.y),
                fit.Scale / Mathf.Max(0.0001f, parent.z));

            // On headless servers or without the mesh, the saddle has no visible renderer but
            // still gets a collider and a mount point.
            var mesh = Model();
            if (mesh != null && material != null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            // Kollider zum Anvisieren; ohne Modell eine Kugel.
            if (mesh != null)
            {
                // The mesh bounds are padded by 0.10/0.20/0.10 and raised by 0.08, which makes the
                // saddle easier to aim at than its exact shape.
                var box = go.AddComponent<BoxCollider>();
                box.center = mesh.bounds.center + new Vector3(0f, 0.08f, 0f);
                box.size = mesh.bounds.size + new Vector3(0.10f, 0.20f, 0.10f);
            }
            else
            {
                var sphere = go.AddComponent<SphereCollider>();
                sphere.center = new Vector3(0f, 0.12f, 0f);
                sphere.radius = fit.Radius;
            }
            // A child of the saddle, so the rider's seat moves with the bone; its position comes
            // from creature root space like the saddle's.
            var attach = new GameObject("GC_SaddleAttach") { layer = creature.layer };
            attach.transform.SetParent(go.transform, false);
            attach.transform.position = creature.transform.TransformPoint(fit.Attach);
            attach.transform.rotation = creature.transform.rotation;

            var saddle = go.AddComponent<Sadle>();
            // Without the Lox template, the Sadle keeps its component defaults for range, stamina
            // and effects.
            if (template != null)
            {
                // Reichweite, Ausdauer und Effekte wie beim Lox
                saddle.m_maxUseRange = template.m_maxUseRange;
                saddle.m_detachOffset = template.m_detachOffset;
                saddle.m_maxStamina = template.m_maxStamina;
                saddle.m_runStaminaDrain = template.m_runStaminaDrain;
                saddle.m_swimStaminaDrain = template.m_swimStaminaDrain;
                saddle.m_staminaRegen = template.m_staminaRegen;
                saddle.m_staminaRegenHungry = template.m_staminaRegenHungry;
                saddle.m_drownEffects = template.m_drownEffects;
                saddle.m_mountIcon = template.m_mountIcon;
                saddle.m_hoverOffset = template.m_hoverOffset;
            }
            // This key is the item name and also the $gc_saddle_ marker that Saddled looks for.
            saddle.m_hoverText = "$" + fit.Name;
            saddle.m_attachPoint = attach.transform;
            saddle.m_attachAnimation = fit.Animation;

            // Binds the saddle and its item to the tameable. On death the item drops 1.5 × Scale
            // above the creature: 1.875 for the first entry, 2.43 for the second.
            tameable.m_saddle = saddle;
            tameable.m_saddleItem = fit.Custom.ItemDrop;
            tameable.m_dropSaddleOnDeath = true;
            tameable.m_dropSaddleOffset = new Vector3(0f, 1.5f * fit.Scale, 0f);
            return true;
        }

        /// <summary>Trägt das Tier einen dieser Sättel?</summary>
        internal static bool Saddled(Tameable tame)
        {
            // The hover-text prefix separates these saddles from the Lox's own. The network view
            // is checked before HaveSaddle is asked.
            return tame.m_saddle != null &&
                tame.m_saddle.m_hoverText.StartsWith("$gc_saddle_", StringComparison.Ordinal) &&
                tame.m_nview != null && tame.m_nview.IsValid() && tame.HaveSaddle();
        }

        /// <summary>Gesattelt, ohne Leine in der Hand, kein Trugbild und nicht ohnmächtig:
        /// dann steigt der Spieler mit $KEY_Use auf.</summary>
        internal static bool RidesOnUse(Tameable tame, Player player)
        {
            if (!Saddled(tame))
            {
                return false;
            }
            // While a leash is in hand, use stays with leash handling and does not mount.
            var held = Control.Held(player);
            if (held != null && Plugin.IsLeash(held, out _))
            {
                return false;
            }
            var character = tame.m_character;
            // A missing character counts as rideable; the per-character faint check runs only
            // while some bond is fainted.
            return character == null ||
                !Illusions.IsIllusion(character) && (!Bonds.AnyFainted || !Bonds.IsFainted(character));
        }
    }
}
