/*
 * Builds one whistle item per tier, makes a synthesized whistle sound for each, and turns a blow
 * into commands and short boosts for the player's leashed animals. CreateItems clones each tier's
 * bar prefab through Jotunn, swaps its looks in Dress for a loaded mesh, renders an icon,
 * registers the item and records it in ByItemName, which IsWhistle and Held later look up by the
 * item's shared name. Send (move to the aimed point) and Sic (attack the hovered creature) follow
 * one path: whistle check and shared cooldown, a routed sound RPC, an optional courier hand-off,
 * the animals' wake call, collecting the player's animals, commanding them, then Buff and Mythic
 * on those that obeyed. RegisterRpcs must run before sounds can be received, and it also resets
 * the sound-related caches. The static lists are scratch buffers that each call clears and
 * refills.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using GC.Shared;

namespace GC.Server.Leash
{
    // Tierpfeifen: je Stufe eine eigene Pfeife aus einem Barren. Die Holz-Pfeife braucht die
    // Werkbank, alle anderen die Schmiede.
    internal static class Whistles
    {
        /// <summary>
        /// Seconds a whistle buff lasts on an animal; Cooled also uses it as the shared cooldown
        /// between blows.
        /// </summary>
        internal const float BuffSeconds = 5f;
        /// <summary>
        /// Radius in metres around each obeying animal in which Mythic deals Blaze fire damage.
        /// </summary>
        private const float BlazeRadius = 6f;
        /// <summary>
        /// Whistle mesh cached by Model(); it stays null if reading failed, and modelLoaded stops
        /// any retry.
        /// </summary>
        private static Mesh model;
        private static bool modelLoaded;
        /// <summary>
        /// Mixer group cached by SfxGroup(); sfxSearched marks that the search already ran, even
        /// when it found nothing.
        /// </summary>
        private static AudioMixerGroup sfx;
        private static bool sfxSearched;
        /// <summary>
        /// Local send throttle for Sound, separate from the per-sender check on the receiving side.
        /// </summary>
        private static float nextSound;
        /// <summary>
        /// Time.time at which the next blow is allowed; one value for all whistles and for both
        /// Send and Sic.
        /// </summary>
        private static float readyAt;

        /// <summary>
        /// Needs both the plugin switch and the whistle config entry; Held, ApplyRecipes and the
        /// recipe state all follow this.
        /// </summary>
        internal static bool On { get { return Plugin.On && Plugin.WhistlesEnabled.Value; } }

        /// <summary>
        /// Looks up the item's shared m_name, which CreateItems sets to the localization token, so
        /// only tiers that were registered match; tier is null on any miss.
        /// </summary>
        internal static bool IsWhistle(ItemDrop.ItemData item, out WhistleTier tier)
        {
            tier = null;
            return item != null && item.m_shared != null && ByItemName.TryGetValue(item.m_shared.m_name, out tier);
        }

        // Die gewählte Pfeife in der rechten Hand.
        internal static ItemDrop.ItemData Held(Player player)
        {
            // Returns null when whistles are off, even if a whistle item is still equipped.
            if (!On || player == null)
                return null;
            ItemDrop.ItemData item = player.GetRightItem();
            WhistleTier tier;
            return item != null && IsWhistle(item, out tier) ? item : null;
        }

        // --- Einrichtung ---

        internal static void CreateItems()
        {
            // The unique status effects are created before any item, ahead of the per-tier loop.
            WhistleUniqueEffects.CreateStatusEffects();
            int made = 0;
            for (int i = 0; i < Tiers.Length; i++)
            {
                WhistleTier tier = Tiers[i];
                // The tier's bar prefab is both the clone source for the item and its first
                // ingredient; if the game lacks it, the tier is skipped and stays unregistered.
                ItemDrop bar = PrefabManager.Instance.GetPrefab(tier.Bar)?.GetComponent<ItemDrop>();
                if (bar == null)
                {
                    Plugin.Log.LogInfo("Tierpfeife Stufe " + tier.Level + ": Barren " + tier.Bar + " gibt es im Spiel nicht, Pfeife entfällt.");
                    continue;
                }
                // Die Valkyrie-Pfeife braucht neben dem Barren noch eine weitere Zutat.
                ItemDrop extra = tier.Extra.Length > 0 ? PrefabManager.Instance.GetPrefab(tier.Extra)?.GetComponent<ItemDrop>() : null;
                // A tier without Extra has an empty string and needs no second ingredient; one
                // whose Extra prefab is missing is dropped entirely rather than made with the bar
                // alone.
                if (tier.Extra.Length > 0 && extra == null)
                {
                    Plugin.Log.LogInfo("Tierpfeife " + tier.PrefabName + ": Zutat " + tier.Extra + " gibt es im Spiel nicht, Pfeife entfällt.");
                    continue;
                }
                // Non-Valkyrie names embed the bar's own name token, so each tier gets a distinct
                // m_name and therefore a distinct ByItemName key.
                string name = tier.Valkyrie ? "$gc_whistle_valkyrie" : "$gc_whistle_item (" + bar.m_itemData.m_shared.m_name + ")";
                // The Valkyrie description token is used only when GcHooks.CourierTooltip is set;
                // otherwise that tier shows the generic description.
                string desc = tier.Valkyrie && GcHooks.CourierTooltip != null ? "$gc_whistle_valkyrie_desc" : "$gc_whistle_desc";
                List<RequirementConfig> requirements = new List<RequirementConfig> { new RequirementConfig(tier.Bar, 1, 0, true) };
                if (extra != null)
                    requirements.Add(new RequirementConfig(tier.Extra, 1, 0, true));
                ItemConfig config = new ItemConfig
                {
                    Name = name,
                    Description = desc,
                    CraftingStation = tier.Workbench ? CraftingStations.Workbench : CraftingStations.Forge,
                    MinStationLevel = 1,
                    Weight = 0.3f,
                    Requirements = requirements.ToArray()
                };
                // Stack size is set both on the config and on the shared data below, so the clone
                // does not keep the bar's stack size.
                config.StackSize = 1;
                CustomItem item = new CustomItem(tier.PrefabName, tier.Bar, config);
                // The shared data is edited directly after the CustomItem is built, overriding
                // values copied from the bar prefab.
                ItemDrop.ItemData.SharedData data = item.ItemDrop.m_itemData.m_shared;
                data.m_name = name;
                data.m_description = desc;
                Control.MakeHandShared(data);
                data.m_maxStackSize = 1;
                data.m_maxQuality = 1;
                data.m_useDurability = false;
                data.m_canBeReparied = false;
                data.m_teleportable = true;
                data.m_value = 0;

                Dress(item.ItemDrop.gameObject, tier, bar, extra);
                // The icon replaces the bar's icon only when rendering succeeded; otherwise the
                // cloned bar icon stays.
                Sprite icon = Icon(item.ItemDrop.gameObject);
                if (icon != null)
                    data.m_icons = new[] { icon };

                // If Jotunn refuses the item, the tier keeps a null Prefab and Item and never
                // enters ByItemName, so IsWhistle cannot match it.
                if (!ItemManager.Instance.AddItem(item))
                {
                    Plugin.Log.LogWarning("Tierpfeife Stufe " + tier.Level + " (" + tier.PrefabName + ") konnte nicht registriert werden.");
                    continue;
                }
                tier.Prefab = item.ItemDrop;
                tier.Item = item;
                ByItemName[name] = tier;
                made++;
            }
            // Recipe state is set once after all tiers are built, so it depends on the current On
            // value and courier state.
            ApplyRecipes();
            // Calling Model() here only reports the cached result; the mesh was already loaded
            // during Dress.
            Plugin.Log.LogInfo("Tierpfeifen: " + made + " Pfeifen erstellt (Modell " + (Model() != null ? "geladen" : "fehlt") + ").");
        }

        // Rezepte nur, wenn die Pfeifen an sind; die Valkyrie-Pfeife zusätzlich nur mit aktivem Kurier.
        internal static void ApplyRecipes()
        {
            // Recipes are switched off rather than removed, and each call evaluates On and the
            // courier state again; tiers that failed to register have no Item and are skipped.
            for (int i = 0; i < Tiers.Length; i++)
            {
                CustomRecipe recipe = Tiers[i].Item?.Recipe;
                if (recipe?.Recipe != null)
                    recipe.Recipe.m_enabled = On && (!Tiers[i].Valkyrie || GcHooks.IsCourierOn());
            }
        }

        /// <summary>
        /// Replaces the cloned bar's visuals with the whistle mesh while keeping the bar's first
        /// mesh material for reuse.
        /// </summary>
        private static void Dress(GameObject prefab, WhistleTier tier, ItemDrop bar, ItemDrop extra)
        {
            // Only the first MeshRenderer or SkinnedMeshRenderer supplies the material, before any
            // renderer is destroyed.
            Material material = null;
            List<GameObject> seen = new List<GameObject>();
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (material == null && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                    material = renderer.sharedMaterial;
                // A renderer on the root itself is removed as a component, since destroying the
                // root object would destroy the prefab.
                if (renderer.gameObject == prefab)
                {
                    UnityEngine.Object.DestroyImmediate(renderer);
                    continue;
                }
                // Child objects are collected and destroyed after the loop so the renderer array
                // being walked is not changed mid-iteration; the list avoids destroying the same
                // object twice.
                if (!seen.Contains(renderer.gameObject))
                    seen.Add(renderer.gameObject);
            }
            foreach (GameObject part in seen)
            {
                if (part != null)
                    UnityEngine.Object.DestroyImmediate(part);
            }
            // Leftover filters, LOD groups and colliders of the bar are removed so only the
            // whistle's own parts stay.
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                UnityEngine.Object.DestroyImmediate(filter);
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(group);
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);

            Mesh mesh = Model();
            // Without a mesh a fixed fallback box is used, so the item still has a collider when
            // the model is missing or Gc.IsHeadless is true.
            Bounds bounds = mesh != null ? mesh.bounds : new Bounds(new Vector3(0f, 0f, 0.06f), new Vector3(0.018f, 0.018f, 0.126f));
            BoxCollider collision = prefab.AddComponent<BoxCollider>();
            collision.center = bounds.center;
            // Each axis gets 0.01 extra and at least 0.04; for the fallback size (0.018, 0.018,
            // 0.126) this gives (0.04, 0.04, 0.136).
            collision.size = Vector3.Max(bounds.size + Vector3.one * 0.01f, Vector3.one * 0.04f);

            // The "attach" child is created inactive and holds a second copy of the model, moved
            // 0.045 down and turned -90° about x.
            GameObject attach = new GameObject("attach");
            attach.SetActive(false);
            attach.transform.SetParent(prefab.transform, false);
            // With Gc.IsHeadless true or no mesh, the prefab ends with a collider and an empty
            // attach child but no renderer.
            if (Gc.IsHeadless || mesh == null)
                return;

            // Both the dropped item and the attach copy share one material: the bar's, or a
            // generated one.
            Material display = MaterialFor(tier, material);
            MeshFilter itemFilter = prefab.AddComponent<MeshFilter>();
            itemFilter.sharedMesh = mesh;
            MeshRenderer itemRenderer = prefab.AddComponent<MeshRenderer>();
            itemRenderer.sharedMaterial = display;
            Transform model = AddModel(attach.transform, mesh, display, new Vector3(0f, -0.045f, 0f), Quaternion.Euler(-90f, 0f, 0f));

            // Die Valkyrie-Pfeife trägt den Kristall ihrer Zutat, am Gegenstand wie am Modell in der Hand.
            if (tier.Valkyrie && extra != null)
            {
                // The gem is added twice, once to the prefab root and once under the attach model,
                // so both copies show it.
                AddGem(prefab.transform, extra);
                AddGem(model, extra);
            }
        }

        // Kopie des Kristallmodells der Zutat, auf 26 mm skaliert.
        private static void AddGem(Transform parent, ItemDrop stone)
        {
            // Uses the first child filter that has a mesh and a MeshRenderer beside it; a stone
            // without one gets no gem.
            MeshFilter source = null;
            foreach (MeshFilter filter in stone.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null && filter.GetComponent<MeshRenderer>() != null)
                {
                    source = filter;
                    break;
                }
            }
            if (source == null)
                return;
            Mesh mesh = source.sharedMesh;
            Bounds bounds = mesh.bounds;
            float longest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // A degenerate mesh under 0.0001 on every axis keeps scale 1; a stone 0.5 long gets
            // scale 0.052.
            float scale = longest > 0.0001f ? 0.026f / longest : 1f;
            GameObject go = new GameObject("gem");
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.Euler(20f, 35f, 10f);
            go.transform.localScale = Vector3.one * scale;
            // Subtracts the rotated, scaled mesh centre so the centre of the gem, not its pivot,
            // sits at (0, -0.011, 0.131).
            go.transform.localPosition = new Vector3(0f, -0.011f, 0.131f) - go.transform.localRotation * (bounds.center * scale);
            MeshFilter gemFilter = go.AddComponent<MeshFilter>();
            gemFilter.sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            // The stone's own materials are shared, not copied, so the gem looks like the
            // ingredient.
            renderer.sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
        }

        private static Transform AddModel(Transform parent, Mesh mesh, Material material, Vector3 position, Quaternion rotation)
        {
            GameObject go = new GameObject("model");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return go.transform;
        }

        // Ohne Material des Barrens ein eigenes mit gemaserter Textur in der Farbe der Stufe.
        private static Material MaterialFor(WhistleTier tier, Material baseMaterial)
        {
            // The bar's material wins whenever Dress found one; a generated material is made only
            // as a fallback.
            if (baseMaterial != null)
                return baseMaterial;
            // Falls back to the Diffuse shader when Standard is not found.
            Material made = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"));
            made.name = tier.PrefabName;
            made.mainTexture = MetalTexture(tier);
            if (made.HasProperty("_Metallic"))
                made.SetFloat("_Metallic", tier.Bar == "BlackMetal" ? 0.55f : (tier.Workbench ? 0f : 0.8f));
            if (made.HasProperty("_Glossiness"))
                made.SetFloat("_Glossiness", 0.6f);
            return made;
        }

        private static Texture2D MetalTexture(WhistleTier tier)
        {
            // Builds a 64×64 texture: each column gets a fixed brightness offset in ±0.04 and each
            // pixel adds ±0.02, so brightness runs from 0.94 to 1.06 times the tier colour.
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = tier.PrefabName + "_tex";
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Point;
            // Seeded from the tier level, so each tier gets the same pattern on every run.
            System.Random random = new System.Random(tier.Level * 7919);
            float[] banding = new float[size];
            for (int x = 0; x < size; x++)
                banding[x] = (float)random.NextDouble() * 0.08f - 0.04f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float light = 1f + banding[x] + ((float)random.NextDouble() * 0.04f - 0.02f);
                    Color color = tier.Color * light;
                    // Alpha is forced to 1 after scaling, since multiplying the colour also scales
                    // alpha.
                    color.a = 1f;
                    pixels[y * size + x] = color;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        // --- Symbol ---

        private static Sprite Icon(GameObject prefab)
        {
            // No sprite is rendered when Gc.IsHeadless is true or the model is missing; the caller
            // then keeps the bar's icon.
            if (Gc.IsHeadless || Model() == null)
                return null;
            try
            {
                // Fixed 35°, -30° and 90° turns give the icon camera its viewing angle on the
                // 128×128 render.
                Quaternion hand = Quaternion.AngleAxis(35f, Vector3.forward)
                    * Quaternion.AngleAxis(-30f, Vector3.right)
                    * Quaternion.AngleAxis(90f, Vector3.up);
                Sprite sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Width = 128,
                    Height = 128,
                    Rotation = hand
                });
                if (sprite == null)
                    Plugin.Log.LogWarning("Tierpfeife: Symbol für " + prefab.name + " nicht gerendert, es bleibt das des Barrens.");
                return sprite;
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("Tierpfeife: Symbol nicht gerendert, es bleibt das des Barrens: " + exception.Message);
                return null;
            }
        }

        internal static Mesh Model()
        {
            if (!modelLoaded)
            {
                // The flag is set before reading, so a failed read is never retried and the model
                // stays null for the session.
                modelLoaded = true;
                model = Gcm.Read("tierpfeife.gcm")?.ToMesh("GC_Tierpfeife");
            }
            return model;
        }

        // --- Töne ---

        // Der Pfiff jeder Stufe: die unteren kurz und mit kurzem Anstieg, ab Ton 9 länger und zum
        // Ende hin abfallend.
        private static AudioClip ClipFor(int level)
        {
            // Clips are cached per level; a cached entry that has become null is built again.
            AudioClip clip;
            if (Clips.TryGetValue(level, out clip) && clip != null)
                return clip;
            // Example: level 2 is 0.55 s, 24255 samples, base pitch 2350 + 220 = 2570 Hz; level 9
            // and up is 0.9 s, 39690 samples, 2900 Hz.
            bool advanced = level >= 9;
            float length = advanced ? 0.9f : 0.55f;
            const int rate = 44100;
            int samples = (int)(rate * length);
            float[] data = new float[samples];
            float target = advanced ? 2900f : 2350f + 110f * level;
            System.Random noise = new System.Random(level * 104729);
            double phase = 0.0;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)rate;
                // Volume rises linearly over the first 35 ms and falls with a squared curve over
                // the last 120 ms.
                float gate = Mathf.Clamp01(t / 0.035f) * Mathf.Pow(Mathf.Clamp01((length - t) / 0.12f), 2f);
                // Pitch starts at 88% and reaches full pitch after 80 ms.
                float rise = t < 0.08f ? Mathf.Lerp(0.88f, 1f, t / 0.08f) : 1f;
                // For advanced tones, after 0.42 s pitch slides from 82% down to 62% over 0.45 s,
                // and the volume dips to 10% at 0.42 s and climbs back to full by 0.45 s, giving a
                // second, falling note.
                if (advanced && t > 0.42f)
                {
                    rise *= Mathf.Lerp(0.82f, 0.62f, Mathf.Clamp01((t - 0.42f) / 0.45f));
                    gate *= Mathf.Clamp01((t - 0.42f) / 0.03f) * 0.9f + (t < 0.45f ? 0.1f : 0f);
                }
                float warble = 1f + 0.018f * Mathf.Sin(138.23009f * t);
                // Phase is accumulated sample by sample, so changes in pitch do not cause jumps in
                // the waveform.
                phase += 2.0 * System.Math.PI * target * rise * warble / rate;
                // Fundamental plus second and third harmonics at 0.18 and 0.06; at most about 1.24
                // before scaling.
                float tone = (float)(System.Math.Sin(phase) + 0.18 * System.Math.Sin(2.0 * phase) + 0.06 * System.Math.Sin(3.0 * phase));
                float breath = ((float)noise.NextDouble() * 2f - 1f) * 0.05f;
                // Peak is roughly (1.24 × 0.55 + 0.05) × 0.6 ≈ 0.44, which stays under clipping.
                data[i] = (tone * 0.55f + breath) * gate * 0.6f;
            }
            clip = AudioClip.Create("GC_Whistle_" + level, samples, 1, rate, false);
            clip.SetData(data, 0);
            Clips[level] = clip;
            return clip;
        }

        /// <summary>
        /// Accepts a level that equals some tier's Tone; any other value is clamped to
        /// 1..Tiers.Length, so 20 becomes 4 and 0 becomes 1, which limits how many clips remote
        /// callers can make us build.
        /// </summary>
        private static int ValidTone(int level)
        {
            for (int i = 0; i < Tiers.Length; i++)
            {
                if (Tiers[i].Tone == level)
                    return level;
            }
            return Mathf.Clamp(level, 1, Tiers.Length);
        }

        // Die Geräusch-Gruppe des Spiels, damit der Pfiff der Lautstärke-Einstellung folgt: zuerst
        // von einem "sfx_"-Prefab, sonst aus dem Master-Mixer.
        internal static AudioMixerGroup SfxGroup()
        {
            // One search per session; RegisterRpcs clears the flag so a new scene is searched
            // again.
            if (sfxSearched)
                return sfx;
            sfxSearched = true;
            if (ZNetScene.instance != null)
            {
                // Prefabs without a net view are searched before networked ones; the first "sfx_"
                // prefab whose AudioSource has a mixer group wins.
                List<GameObject>[] lists = new[] { ZNetScene.instance.m_nonNetViewPrefabs, ZNetScene.instance.m_prefabs };
                foreach (List<GameObject> list in lists)
                {
                    foreach (GameObject prefab in list)
                    {
                        AudioSource source = prefab != null && prefab.name.StartsWith("sfx_", System.StringComparison.Ordinal) ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                        if (source != null && source.outputAudioMixerGroup != null)
                            return sfx = source.outputAudioMixerGroup;
                    }
                }
            }
            if (AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
            {
                // Fallback: the first mixer group matching "SFX" in the master mixer.
                AudioMixerGroup[] groups = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
                if (groups.Length > 0)
                    return sfx = groups[0];
            }
            // The warning is logged once per search; later calls return the cached null without
            // logging.
            Plugin.Log.LogWarning("Tierpfeife: keine Geräusch-Gruppe gefunden, der Pfiff folgt nicht der Lautstärke-Einstellung.");
            return null;
        }

        // --- Ton ausloesen ---

        // Der Pfiff geht an alle; hören kann ihn, wer innerhalb der Hörweite steht.
        private const string SoundRpc = "GC_Whistle";
        /// <summary>
        /// Used both to skip playback beyond 90 m and as the linear roll-off end, so volume reaches
        /// zero at the same distance.
        /// </summary>
        private const float HearingRange = 90f;
        /// <summary>
        /// Level 1 is the only workbench tier and level 3 the only one with a second ingredient and
        /// the Valkyrie behaviour, including its extra lightning and reduced normal values in Buff.
        /// </summary>
        internal static readonly WhistleTier[] Tiers = new WhistleTier[]
        {
            new WhistleTier { Level = 1, Strength = 1f, Bar = "FineWood", PrefabName = "GC_Whistle_FineWood", Color = new Color(0.62f, 0.45f, 0.28f), Workbench = true },
            new WhistleTier { Level = 2, Strength = 3.3333333f, Bar = "Iron", PrefabName = "GC_Whistle_Iron", Color = new Color(0.48f, 0.48f, 0.5f) },
            new WhistleTier { Level = 3, Strength = 5.6666665f, Bar = "BlackMetal", Extra = "Thunderstone", PrefabName = "GC_Whistle_Valkyrie", Color = new Color(0.2f, 0.24f, 0.34f), Valkyrie = true, SoundLevel = 9, ExtraLightning = 5f, ExtraNormal = -5f },
            new WhistleTier { Level = 4, Strength = 8f, Bar = "FlametalNew", PrefabName = "GC_Whistle_Flametal", Color = new Color(0.95f, 0.42f, 0.12f) }
        };
        /// <summary>
        /// Filled only by CreateItems, keyed by the localization token set as each item's m_name.
        /// </summary>
        private static readonly Dictionary<string, WhistleTier> ByItemName = new Dictionary<string, WhistleTier>();
        private static readonly Dictionary<int, AudioClip> Clips = new Dictionary<int, AudioClip>();
        /// <summary>
        /// Last time a sound from each sender id was played, so repeats within 0.2 s are dropped.
        /// </summary>
        private static readonly Dictionary<long, float> LastHeard = new Dictionary<long, float>();
        /// <summary>
        /// Scratch lists reused on every blow; MyAnimals returns Mine itself, so its result is
        /// valid only until the next call.
        /// </summary>
        private static readonly List<Link> Mine = new List<Link>();
        private static readonly List<Link> Willing = new List<Link>();
        private static readonly List<Link> Obeyed = new List<Link>();
        private static readonly List<Character> Near = new List<Character>();
        private static readonly HashSet<Character> Burned = new HashSet<Character>();

        internal static void RegisterRpcs()
        {
            // Registering needs a live ZRoutedRpc instance; without one the sound RPC is not
            // registered.
            ZRoutedRpc.instance?.Register<Vector3, int>(SoundRpc, RPC_Sound);
            // Clears session state so a new scene's mixer is searched and sender ids from an
            // earlier session are forgotten.
            sfxSearched = false;
            sfx = null;
            LastHeard.Clear();
            WhistleUniqueEffects.RegisterRpcs();
        }

        private static void Sound(Player player, WhistleTier tier)
        {
            // Blows less than 0.25 s apart send no second RPC, though the caller's logic still
            // runs.
            if (Time.time < nextSound)
                return;
            nextSound = Time.time + 0.25f;
            // The sound starts 1.6 m above the player's feet and carries the tier's Tone, not its
            // level.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, SoundRpc, player.transform.position + Vector3.up * 1.6f, tier.Tone);
        }

        private static void RPC_Sound(long sender, Vector3 position, int level)
        {
            Player local = Player.m_localPlayer;
            // Every client does its own distance check against its own player, so listeners
            // farther than 90 m create no audio object.
            if (Gc.IsHeadless || local == null || Vector3.Distance(local.transform.position, position) > HearingRange)
                return;
            float last;
            if (LastHeard.TryGetValue(sender, out last) && Time.time - last < 0.2f)
                return;
            LastHeard[sender] = Time.time;
            // The received level passes through ValidTone before a clip is built or taken from the
            // cache.
            AudioClip clip = ClipFor(ValidTone(level));
            GameObject go = new GameObject("GC_Whistle_Sound");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.minDistance = 4f;
            source.maxDistance = HearingRange;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.volume = 0.6f;
            source.outputAudioMixerGroup = SfxGroup();
            source.Play();
            // The temporary object is destroyed 0.25 s after the clip ends, which also stops the
            // source.
            UnityEngine.Object.Destroy(go, clip.length + 0.25f);
        }

        // --- Blasen ---

        internal static void Send(Player player, ItemDrop.ItemData item)
        {
            WhistleTier tier;
            // The cooldown is consumed here, before any animal is checked, so a blow that moves
            // nothing still starts the 5 s wait.
            if (!IsWhistle(item, out tier) || !Cooled())
                return;
            // Der Ton erklingt in jedem Fall.
            Sound(player, tier);
            // Die Valkyrie-Pfeife geht zuerst an den Kurier, wenn er sie übernimmt.
            if (tier.Valkyrie && GcHooks.CourierWhistle != null && GcHooks.CourierWhistle(player, item))
                return;
            // Hat der Ton etwas geweckt, braucht es keine Meldung über fehlende Tiere.
            bool woke = WhistleUniqueEffects.Wake(player, item);
            // Only animals held by this player, not travelling and not ridden count.
            List<Link> mine = MyAnimals(player);
            if (mine.Count == 0)
            {
                if (!woke)
                    Gc.TopLeft(GcLoc.Get("gcwh_none"));
                return;
            }
            Vector3 point;
            // Without an aim point nothing is sent, though the sound has already played.
            if (!Control.Aim(out point))
            {
                Gc.TopLeft(GcLoc.Get("gcwh_no_point"));
                return;
            }
            // Nur bereite Tiere zählen für die Verteilung um den Zielpunkt.
            Willing.Clear();
            // Only the first refusal is kept and shown when no animal obeyed.
            string reason = null;
            for (int i = 0; i < mine.Count; i++)
            {
                if (Control.Ready(mine[i], mine[i].Tame.GetHoverName(), out string refusal))
                    Willing.Add(mine[i]);
                else if (reason == null)
                    reason = refusal;
            }
            Obeyed.Clear();
            // The radius is sized from the willing count, so refused animals leave no gap in the
            // circle.
            float radius = SpreadRadius(Willing.Count);
            Vector3 at = player.transform.position;
            for (int i = 0; i < Willing.Count; i++)
            {
                // The target is pulled within the animal's free reach minus the spread radius, at
                // least 1 m, so the spot on the circle stays in reach.
                Vector3 aim = Control.Within(at, point, Mathf.Max(1f, Control.FreeReach(Willing[i]) - radius));
                // Each tier passes 1 - Reduction as its factor to Control.TrySend; only animals
                // that accept get the buff.
                if (Control.TrySend(player, Willing[i], Spread(aim, i, Willing.Count, radius), 1f - tier.Reduction, out string refusal))
                {
                    Obeyed.Add(Willing[i]);
                    Buff(Willing[i], item, tier);
                }
                else if (reason == null)
                    reason = refusal;
            }
            Mythic(player, item, Obeyed);
            // The success message counts obeying animals against all of the player's animals.
            Gc.TopLeft(Obeyed.Count > 0 ? GcLoc.Get("gcwh_go", Obeyed.Count, mine.Count) : GcLoc.Get("gcwh_refused", reason ?? ""));
        }

        internal static void Sic(Player player, ItemDrop.ItemData item)
        {
            WhistleTier tier;
            if (!IsWhistle(item, out tier) || !Cooled())
                return;
            Sound(player, tier);
            // Die Valkyrie-Pfeife geht zuerst an den Kurier, wenn er sie übernimmt.
            if (tier.Valkyrie && GcHooks.CourierWhistle != null && GcHooks.CourierWhistle(player, item))
                return;
            // Hat der Ton etwas geweckt, braucht es keine Meldung über fehlende Tiere.
            bool woke = WhistleUniqueEffects.Wake(player, item);
            List<Link> mine = MyAnimals(player);
            if (mine.Count == 0)
            {
                if (!woke)
                    Gc.TopLeft(GcLoc.Get("gcwh_none"));
                return;
            }
            // The target can be null when nothing is hovered; each animal is still offered to
            // Control.TrySic with it.
            Character target = player.GetHoverCreature();
            Obeyed.Clear();
            string reason = null;
            for (int i = 0; i < mine.Count; i++)
            {
                if (Control.TrySic(player, mine[i], target, 1f - tier.Reduction, out string refusal))
                {
                    Obeyed.Add(mine[i]);
                    Buff(mine[i], item, tier);
                }
                else if (reason == null)
                    reason = refusal;
            }
            Mythic(player, item, Obeyed);
            // The attack message needs both obeying animals and a target; otherwise the first
            // refusal is shown, or an empty reason.
            Gc.TopLeft(Obeyed.Count > 0 && target != null ? GcLoc.Get("gcwh_attack", Obeyed.Count, mine.Count, target.GetHoverName()) : GcLoc.Get("gcwh_refused", reason ?? ""));
        }

        // Die Wirkungen der Pfeife nach dem Pfiff: Feinde in der Nähe taumeln, die gehorsamen
        // Tiere heilen sich und setzen Feinde um sich in Brand.
        private static void Mythic(Player player, ItemDrop.ItemData item, List<Link> obeyed)
        {
            // Nothing happens when no animal obeyed, even if the whistle has effects.
            if (obeyed.Count == 0)
                return;
            BondStats stats = Bonds.Of(item);
            // The hall radius is the larger of the item's own value and whatever the unique
            // effects return for this blow.
            float hall = Mathf.Max(stats.Hall, WhistleUniqueEffects.Trigger(player, stats, obeyed));
            if (hall <= 0f && stats.Rally <= 0f && stats.Blaze <= 0f)
                return;
            if (hall > 0f)
            {
                Vector3 center = player.transform.position;
                Near.Clear();
                Character.GetCharactersInRange(center, hall, Near);
                foreach (Character character in Near)
                {
                    // Staggers only foes that can be staggered and are not bosses, pushing them
                    // away from the player.
                    if (Foe(player, character) && character.m_staggerWhenBlocked && !character.IsBoss())
                        character.Stagger((character.transform.position - center).normalized);
                }
            }
            // Each foe burns at most once per blow, even when it stands near several animals.
            Burned.Clear();
            foreach (Link link in obeyed)
            {
                Character animal = link.Animal;
                // Dead, fainted or invalid animals get neither the heal nor the fire.
                if (animal == null || animal.m_nview == null || !animal.m_nview.IsValid() || animal.IsDead() || Bonds.IsFainted(animal))
                    continue;
                if (stats.Rally > 0f)
                    animal.Heal(animal.GetMaxHealth() * stats.Rally / 100f, true);
                if (stats.Blaze > 0f)
                {
                    Near.Clear();
                    Character.GetCharactersInRange(animal.transform.position, BlazeRadius, Near);
                    foreach (Character foe in Near)
                    {
                        if (Foe(animal, foe) && Burned.Add(foe))
                        {
                            HitData hit = new HitData();
                            hit.m_damage.m_fire = stats.Blaze;
                            hit.m_point = foe.GetCenterPoint();
                            hit.m_dir = (foe.transform.position - animal.transform.position).normalized;
                            hit.SetAttacker(animal);
                            foe.Damage(hit);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Players, tamed creatures, dead or invalid ones and the character itself never count; the
        /// rest depend on BaseAI.IsEnemy.
        /// </summary>
        internal static bool Foe(Character self, Character other)
        {
            return other != null && other != self && other.m_nview != null && other.m_nview.IsValid()
                && !other.IsDead() && !other.IsPlayer() && !other.IsTamed() && BaseAI.IsEnemy(self, other);
        }

        private static bool Cooled()
        {
            // Example: a blow at 10 s sets readyAt to 15; a try at 12.3 s shows 3 seconds left and
            // returns false.
            float left = readyAt - Time.time;
            if (left > 0f)
            {
                Gc.TopLeft(GcLoc.Get("gcwh_cooldown", Mathf.CeilToInt(left)));
                return false;
            }
            readyAt = Time.time + BuffSeconds;
            return true;
        }

        private static List<Link> MyAnimals(Player player)
        {
            Mine.Clear();
            for (int i = 0; i < Links.Active.Count; i++)
            {
                Link link = Links.Active[i];
                // Links needing a holder, animal and tame at once; any null skips the link.
                if (link.Holder == player && link.Animal != null && link.Tame != null && !link.Traveling && !link.Ridden)
                    Mine.Add(link);
            }
            return Mine;
        }

        // Mehrere Tiere werden im Kreis um den Punkt verteilt statt gestapelt; ein einzelnes Tier
        // bekommt den Punkt selbst.
        private static float SpreadRadius(int count)
        {
            // Examples: 2 animals give 1.4, raised to 1.6; 4 give 2.8; 7 give 4.9, capped at 4.5;
            // one animal gives 0.
            return count > 1 ? Mathf.Clamp(0.7f * count, 1.6f, 4.5f) : 0f;
        }

        private static Vector3 Spread(Vector3 point, int index, int count, float radius)
        {
            if (count <= 1)
                return point;
            // Spots are spaced evenly: four animals at radius 2.8 land at 0°, 90°, 180° and 270°
            // around the point, at offsets such as (2.8, 0, 0) and (0, 0, 2.8).
            float angle = index * Mathf.PI * 2f / count;
            Vector3 spot = point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            // Height comes from Control.Ground, with the aimed point's height passed as the
            // fallback.
            spot.y = Control.Ground(spot, point.y);
            return spot;
        }

        // Kurzer Schub für das Tier nach den Werten der Pfeife und ihrer Stufe. Schützt er vor
        // Feuer, gehen die Flammen am Tier aus.
        private static void Buff(Link link, ItemDrop.ItemData item, WhistleTier tier)
        {
            BondStats stats = Bonds.Of(item);
            // The bond is built from the item's stats for this tier's Speed, then the tier's fixed
            // extras are added to it.
            BondStats bond = stats.ForWhistle(tier.Speed);
            bond.Lightning += tier.ExtraLightning;
            bond.NormalAfter += tier.ExtraNormal;
            WhistleUniqueEffects.AddPack(bond, stats.Pack, link);
            link.WhistleBond = bond;
            // A newer buff replaces the old one and starts a fresh 5 s window instead of stacking.
            link.WhistleUntil = Time.time + BuffSeconds;
            link.WhistleBase = null;
            link.WhistleCombined = null;
            // Burning is removed only by the client that owns the animal's net view, and only when
            // the bond is fireproof.
            if (bond.Fireproof && link.View != null && link.View.IsValid() && link.View.IsOwner() && link.Animal != null)
                link.Animal.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
        }
    }
}
