/*
 * Runs the client-side show for a courier transport of carts. Each server message (call, pickup,
 * drop, finale, raid) enters through an On... handler. The handler returns early on a headless
 * instance or when the sender is not the server, and otherwise starts coroutines on one lazily
 * created CourierRunner. A call builds an inert cart copy and files it in Waiting under the
 * message id. A later pickup takes that copy, or builds a new one, and a valkyrie or seagull copy
 * flies in, grabs it and carries it off along Bezier curves. A drop lets a new cart copy fall and
 * shatter; on the owning client it then waits for cargo stored through SetCargo, scatters the
 * items and deals impact damage. Sky and music overrides live in static fields with expiry times
 * and are read back through CurrentEnv and CurrentMusic; Tick expires old waiting carts and Reset
 * clears the per-session state.
 */
using GC.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace GC.Server.Courier
{
    /// <summary>
    /// All state is static, so every running courier shares one sky slot, one music slot and one
    /// hush slot; a later Sky or Music call replaces an earlier one for all of them.
    /// </summary>
    internal static class Show
    {
        /// <summary>
        /// NormalCall waits StrikeDelaySeconds before the strike and then the remainder, so a
        /// normal call lasts 5.5 s: 3 s of build-up and 2.5 s after the strike.
        /// </summary>
        internal const float NormalCallSeconds = 5.5f;
        internal const float StrikeDelaySeconds = 3f;
        internal const float FinaleSeconds = 4.5f;
        /// <summary>
        /// The four Pickup phases run 12 + 2.5 + 1.5 + 10 = 26 s, and PickupSeconds returns 26.5 s,
        /// so music started with PickupSeconds + 2 outlasts the flight.
        /// </summary>
        internal const float ApproachSeconds = 12f;
        internal const float GrabSeconds = 2.5f;
        internal const float DepartSeconds = 10f;
        /// <summary>
        /// Hang places the cart's attach point this far below the carrier's hand, and the lift
        /// phase raises the carrier by RopeLength - GrabGap = 5.5 m.
        /// </summary>
        internal const float RopeLength = 6f;
        /// <summary>
        /// The grip point sits this far above the cart's attach point, and the carrier's hand is
        /// pulled onto that grip point.
        /// </summary>
        internal const float GrabGap = 0.5f;
        internal const float LiftSeconds = 1.5f;
        /// <summary>
        /// Name of the darkened storm environment that EnsureEnvironments registers and NormalCall
        /// switches to.
        /// </summary>
        private const string StormEnv = "GC_CourierStorm";
        /// <summary>
        /// Created on first use by Runner and dropped by Reset; Unity's null check also reports
        /// true once the object has been destroyed, so a new runner is built then.
        /// </summary>
        private static CourierRunner runner;
        /// <summary>
        /// Sky override: env is the environment name, envUntil its expiry time, and envCenter with
        /// envRange limit it to an area, where a range of 0 or less means everywhere.
        /// </summary>
        private static string env;
        private static float envUntil;
        private static float envTransition = 1.2f;
        private static Vector3 envCenter;
        private static float envRange;
        /// <summary>
        /// savedTransition holds EnvMan's own transition duration from before the first override,
        /// and transitionChanged marks that it has been saved and still has to be restored.
        /// </summary>
        private static bool transitionChanged;
        private static float savedTransition = 2f;
        private static string music;
        private static float musicUntil;
        private static Vector3 musicCenter;
        private static float musicRange;
        /// <summary>
        /// Name and position of the last raid event announced by the server; CurrentMusic plays
        /// battle music while that event is active at that position.
        /// </summary>
        private static string raidEvent;
        private static Vector3 raidPosition;
        /// <summary>
        /// Set before the environments are built, so a failed or partial build is not retried until
        /// Reset clears the flag.
        /// </summary>
        private static bool envsReady;
        /// <summary>
        /// The cached prefab survives Reset, but valkyrieLoaded is cleared there, so a failed load
        /// gets one more attempt per session.
        /// </summary>
        private static GameObject valkyriePrefab;
        private static bool valkyrieLoaded;
        /// <summary>
        /// The strike prefab is looked up only once, and Reset clears neither field, so the result
        /// of that first search is kept for the whole process.
        /// </summary>
        private static GameObject strikePrefab;
        private static bool strikeSearched;
        /// <summary>
        /// A value below zero means the music is not hushed; otherwise it holds the master music
        /// volume to restore.
        /// </summary>
        private static float hushedFrom = -1f;
        /// <summary>
        /// Visual carts that were called and are waiting for pickup, keyed by the id in the call
        /// message; Pickup removes its entry and Tick expires old ones.
        /// </summary>
        private static readonly Dictionary<long, Dummy> Waiting = new Dictionary<long, Dummy>();
        /// <summary>
        /// Cargo per player, stored through SetCargo and consumed by Drop on the owning client; it
        /// pairs the server-side record id with the serialized cart contents.
        /// </summary>
        private static readonly Dictionary<long, (ZDOID record, ZPackage cargo)> Cargo =
            new Dictionary<long, (ZDOID record, ZPackage cargo)>();
        /// <summary>
        /// Prefab names that were already reported missing, so each one is logged only once.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();
        /// <summary>
        /// Time at which a finale message was received, keyed by peer; OnFinale writes it for every
        /// client before any distance check.
        /// </summary>
        internal static readonly Dictionary<long, float> FinaleAt = new Dictionary<long, float>();

        internal static float CallSeconds(bool easter) =>
            easter ? Easter.CallSeconds : NormalCallSeconds;
        /// <summary>
        /// 26.5 s covers approach, grab, lift and depart (12 + 2.5 + 1.5 + 10 = 26) plus half a
        /// second.
        /// </summary>
        internal static float PickupSeconds(bool easter) => 26.5f;

        /// <summary>
        /// Unhush runs first, so the music volume is restored before the saved value is lost.
        /// Strike prefab, Missing and the cached valkyrie prefab are not cleared here.
        /// </summary>
        internal static void Reset()
        {
            Unhush();
            Waiting.Clear();
            FinaleAt.Clear();
            Cargo.Clear();
            env = null;
            music = null;
            raidEvent = null;
            envsReady = false;
            runner = null;
            valkyrieLoaded = false;
            // Sound assets are loaded only on instances with graphics, which matches the headless
            // early return in every handler.
            if (!Gc.IsHeadless) Sounds.Load();
        }

        internal static CourierRunner Runner()
        {
            if (runner == null) runner = new GameObject("GC_Courier").AddComponent<CourierRunner>();
            return runner;
        }

        /// <summary>
        /// Every network handler below passes its sender here and ignores messages that did not
        /// come from the server.
        /// </summary>
        private static bool FromServer(long sender) => sender == Transport.ServerUid();
        /// <summary>
        /// False when no local player exists, so a client without a character skips every
        /// distance-gated effect.
        /// </summary>
        private static bool Near(Vector3 position, float range = 150f)
        {
            Player me = Player.m_localPlayer;
            return me != null && Vector3.Distance(me.transform.position, position) <= range;
        }
        /// <summary>
        /// True only when the peer id in the message equals this client's own UID; without a ZNet
        /// instance it is false.
        /// </summary>
        private static bool Mine(long peer) => ZNet.instance != null && peer == ZNet.GetUID();

        /// <summary>
        /// EnsureEnvironments runs first so the custom GC_ environments exist before the name is
        /// looked up. An unknown name leaves any current override untouched. With the default range
        /// of 0, the override applies wherever the player is.
        /// </summary>
        internal static void Sky(string name, float seconds, float transition = 1.2f,
                                 Vector3 center = default, float range = 0f)
        {
            EnsureEnvironments();
            if (EnvMan.instance == null || EnvMan.instance.GetEnv(name) == null) return;
            env = name;
            envUntil = Time.time + seconds;
            envTransition = transition;
            envCenter = center;
            envRange = range;
        }
        /// <summary>
        /// Expiring the override makes the next CurrentEnv call drop the name and restore EnvMan's
        /// transition duration.
        /// </summary>
        internal static void ClearSky() => envUntil = 0f;
        /// <summary>
        /// Returns the override while it has not expired and the player is in range, forcing EnvMan
        /// to use the override's transition speed; otherwise it returns null and puts the saved
        /// transition back.
        /// </summary>
        internal static string CurrentEnv()
        {
            EnvMan man = EnvMan.instance;
            Player me = Player.m_localPlayer;
            bool near = envRange <= 0f ||
                        (me != null && Vector3.Distance(me.transform.position, envCenter) <= envRange);
            if (env != null && Time.time < envUntil && near)
            {
                if (man != null)
                {
                    // The duration is saved only on the first override, so later frames do not
                    // save the override's own duration as the original.
                    if (!transitionChanged) { savedTransition = man.m_transitionDuration; transitionChanged = true; }
                    man.m_transitionDuration = envTransition;
                }
                return env;
            }
            // The name is cleared only on expiry, so a player who leaves the range and returns
            // before envUntil sees the override again.
            if (Time.time >= envUntil) env = null;
            if (transitionChanged && man != null && man.m_transitionDuration != savedTransition)
            {
                // The restored duration is at least 2 s; for example, a saved 1.2 s comes back as
                // 2 s.
                man.m_transitionDuration = Mathf.Max(savedTransition, 2f);
                transitionChanged = false;
            }
            return null;
        }

        /// <summary>
        /// Tracks that Sounds does not have are ignored, and any current music stays.
        /// </summary>
        internal static void Music(string name, float seconds, Vector3 center = default, float range = 0f)
        {
            if (!Sounds.HasMusic(name)) return;
            music = name;
            musicUntil = Time.time + seconds;
            musicCenter = center;
            musicRange = range;
        }

        /// <summary>
        /// Explicit music wins while it lasts. Outside its range the method returns null without
        /// falling through to battle music. After it expires, battle music plays while the active
        /// random event has the recorded raid name and lies within 2 m of the recorded position.
        /// </summary>
        internal static string CurrentMusic()
        {
            if (music != null && Time.time < musicUntil)
            {
                Player me = Player.m_localPlayer;
                if (musicRange <= 0f || (me != null && Vector3.Distance(me.transform.position, musicCenter) <= musicRange))
                    return music;
                return null;
            }
            music = null;
            if (raidEvent != null && RandEventSystem.instance != null)
            {
                RandomEvent active = RandEventSystem.instance.GetActiveEvent();
                if (active != null && active.m_name == raidEvent &&
                    Vector3.Distance(active.m_pos, raidPosition) < 2f && Sounds.HasMusic("gc_music_battle"))
                    return "gc_music_battle";
                // The raid is forgotten once no random event is running, so a later event with the
                // same name does not bring battle music back.
                if (RandEventSystem.instance.GetCurrentRandomEvent() == null) raidEvent = null;
            }
            return null;
        }

        /// <summary>
        /// Builds five darkened copies of the ThunderStorm environment, differing in fog colour,
        /// fog density and light intensity. If ThunderStorm is missing, nothing is added; an
        /// exception is logged as a warning.
        /// </summary>
        private static void EnsureEnvironments()
        {
            EnvMan man = EnvMan.instance;
            if (envsReady || man == null) return;
            envsReady = true;
            try
            {
                EnvSetup storm = man.GetEnv("ThunderStorm");
                if (storm == null) return;
                Add(man, Dark(storm.Clone(), StormEnv, new Color(0.05f, 0.06f, 0.09f), 0.035f, 0.12f));
                Add(man, Dark(storm.Clone(), "GC_CourierVoid", new Color(0.005f, 0.005f, 0.008f), 0.09f, 0.01f));
                Add(man, Dark(storm.Clone(), "GC_CourierBlood", new Color(0.30f, 0.02f, 0.02f), 0.05f, 0.25f));
                Add(man, Dark(storm.Clone(), "GC_CourierToxic", new Color(0.08f, 0.28f, 0.04f), 0.05f, 0.25f));
                Add(man, Dark(storm.Clone(), "GC_CourierGold", new Color(0.45f, 0.32f, 0.05f), 0.03f, 0.6f));
            }
            catch (Exception e)
            {
                CourierAnchor.Log.LogWarning("Walküren-Transport: eigene Wetter nicht angelegt: " + e.Message);
            }
        }
        /// <summary>
        /// Names that are already registered are skipped, so a second pass after Reset does not
        /// append duplicates.
        /// </summary>
        private static void Add(EnvMan man, EnvSetup setup)
        {
            if (man.GetEnv(setup.m_name) != null) return;
            // The clone gets its own array of particle-system references instead of sharing
            // ThunderStorm's array; the GameObjects in it are the same.
            if (setup.m_psystems != null) setup.m_psystems = (GameObject[])setup.m_psystems.Clone();
            man.AppendEnvironment(setup);
            man.m_currentPSystems = null;
            man.m_currentEnvObject = null;
        }
        /// <summary>
        /// Changes the passed clone in place. Ambient light is the fog colour × 1.3, the sun is ×
        /// 2, and night light is half the day light. For StormEnv, fog (0.05, 0.06, 0.09) gives sun
        /// (0.1, 0.12, 0.18), with light 0.12 by day and 0.06 at night.
        /// </summary>
        private static EnvSetup Dark(EnvSetup env, string name, Color fog, float density, float light)
        {
            env.m_name = name;
            env.m_default = false;
            env.m_alwaysDark = true;
            env.m_ambColorDay = env.m_ambColorNight = fog * 1.3f;
            env.m_fogColorDay = env.m_fogColorMorning = env.m_fogColorEvening = env.m_fogColorNight =
                                env.m_fogColorSunDay = env.m_fogColorSunMorning = env.m_fogColorSunEvening = env.m_fogColorSunNight = fog;
            env.m_fogDensityDay = env.m_fogDensityMorning = env.m_fogDensityEvening = env.m_fogDensityNight = density;
            env.m_sunColorDay = env.m_sunColorMorning = env.m_sunColorEvening = env.m_sunColorNight = fog * 2f;
            env.m_lightIntensityDay = light;
            env.m_lightIntensityNight = light * 0.5f;
            return env;
        }

        // Prefab aus dem ZNetScene; ohne Netz liegt nichts an.
        internal static GameObject Prefab(string name)
        {
            GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            // HashSet.Add returns false for a name already seen, so a repeated miss returns null
            // without logging again.
            if (g == null && Missing.Add(name))
                CourierAnchor.Log.LogInfo("Walküren-Transport: Effekt „" + name + "“ gibt es nicht, er entfällt.");
            return g;
        }

        internal static GameObject Local(string name, Vector3 position) => Local(name, position, Quaternion.identity);

        /// <summary>
        /// The copy is instantiated under an inactive holder, so none of its scripts wake before
        /// damage, projectile, terrain, fire and spawn components are destroyed. Because the holder
        /// sits at the parent's origin, the later reparent with worldPositionStays false keeps the
        /// requested world pose. A lifetime of 0 or less leaves destroying the copy to the caller.
        /// </summary>
        internal static GameObject Local(string name, Vector3 position, Quaternion rotation, float scale = 1f,
                                         Transform parent = null, float lifetime = 20f)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null) return null;
            var holder = new GameObject("GC_CourierHolder");
            // An inactive holder keeps the new copy inactive, so Awake and OnEnable of its
            // components have not run yet.
            holder.SetActive(false);
            if (parent != null) holder.transform.SetParent(parent, false);
            GameObject copy = Object.Instantiate(prefab, position, rotation, holder.transform);
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is Aoe || behaviour is Projectile || behaviour is TerrainOp ||
                    behaviour is TerrainModifier || behaviour is EffectArea || behaviour is SpawnAbility ||
                    behaviour is CinderSpawner || behaviour is Fire || behaviour is InstantiatePrefab)
                    Object.DestroyImmediate(behaviour);
            }
            // The previous terrain-op flag is saved and restored, while the ZNetView init flag is
            // simply set back to false in finally.
            bool terrainOps = TerrainOp.m_forceDisableTerrainOps;
            ZNetView.m_forceDisableInit = true;
            TerrainOp.m_forceDisableTerrainOps = true;
            try
            {
                // Reparenting out of the inactive holder activates the copy, so its remaining
                // components wake while both flags are set.
                copy.transform.SetParent(parent, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = terrainOps;
                Object.Destroy(holder);
            }
            if (lifetime > 0f) Object.Destroy(copy, lifetime);
            // The scale multiplies the prefab's own local scale after reparenting; for example, a
            // prefab at 2 with scale 1.4 ends at 2.8.
            if (scale != 1f) copy.transform.localScale *= scale;
            return copy;
        }

        /// <summary>
        /// Only the first of several overlapping hushes saves the real volume, so a later one does
        /// not save the already hushed 5%. Whichever one finishes first restores the volume for all
        /// of them. Example: 0.8 drops to 0.04.
        /// </summary>
        internal static IEnumerator Hush(float seconds)
        {
            if (hushedFrom < 0f) hushedFrom = MusicMan.m_masterMusicVolume;
            MusicMan.m_masterMusicVolume = hushedFrom * 0.05f;
            yield return new WaitForSeconds(seconds);
            Unhush();
        }

        /// <summary>
        /// Does nothing unless a volume was saved, so calling it from Reset when no hush is active
        /// is harmless.
        /// </summary>
        internal static void Unhush()
        {
            if (hushedFrom < 0f) return;
            MusicMan.m_masterMusicVolume = hushedFrom;
            hushedFrom = -1f;
        }

        /// <summary>
        /// Plays an effect list with ZNetView.m_forceDisableInit set, as Local does; finally resets
        /// the flag even when Create throws.
        /// </summary>
        internal static void LocalEffects(EffectList effects, Vector3 position, Quaternion rotation)
        {
            if (effects == null) return;
            ZNetView.m_forceDisableInit = true;
            try
            {
                effects.Create(position, rotation, null, 1f, -1);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
        }

        /// <summary>
        /// Makes an inert look-alike of a prefab. The read callback runs on the still inactive
        /// copy, so it can take references from scripts that are removed afterwards. Joints,
        /// scripts (except AnimationEffect), ZNetViews, rigidbodies and colliders are then removed,
        /// and audio can be disabled. The copy is then detached to the scene root with its world
        /// pose kept and activated.
        /// </summary>
        internal static GameObject Visual(GameObject prefab, Vector3 position, Quaternion rotation,
                                          Action<GameObject> read = null, bool keepAudio = true)
        {
            if (prefab == null) return null;
            var holder = new GameObject("GC_CourierHolder");
            holder.SetActive(false);
            GameObject copy = Object.Instantiate(prefab, position, rotation, holder.transform);
            try
            {
                // An exception in the callback is logged and the copy is still built, just without
                // whatever the callback failed to read.
                read?.Invoke(copy);
            }
            catch (Exception e)
            {
                CourierAnchor.Log.LogWarning("Walküren-Transport: " + prefab.name + ": " + e.Message);
            }
            // Joints require a Rigidbody in Unity, so they have to be destroyed before the
            // rigidbodies further down.
            foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true))
                Object.DestroyImmediate(joint);
            MonoBehaviour[] behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                if (behaviours[i] != null && !(behaviours[i] is AnimationEffect) && !(behaviours[i] is ZNetView))
                    Object.DestroyImmediate(behaviours[i]);
            }
            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(view);
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
                Object.DestroyImmediate(body);
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(collider);
            if (!keepAudio)
            {
                foreach (AudioSource source in copy.GetComponentsInChildren<AudioSource>(true))
                {
                    source.playOnAwake = false;
                    source.enabled = false;
                }
            }
            // Detaching with worldPositionStays true keeps the pose given to Instantiate, because
            // the holder sits at the world origin.
            copy.transform.SetParent(null, true);
            Object.Destroy(holder);
            copy.SetActive(true);
            return copy;
        }

        /// <summary>
        /// One visual cart. Line0 and Line1 are the rope ends, Attach is the grip point, Destroyed
        /// and Fragments are used by Shatter, and Born with Lifetime decide when Tick expires the
        /// cart: 600 s by default, 3600 s for easter calls.
        /// </summary>
        internal sealed class Dummy
        {
            public GameObject Root;
            public LineRenderer Rope;
            public Transform Line0;
            public Transform Line1;
            public Transform Attach;
            public EffectList Destroyed;
            public float Born;
            public GameObject[] Fragments = Array.Empty<GameObject>();
            public float Lifetime = 600f;
        }

        /// <summary>
        /// A visual flyer that carries a cart. HoverHeight is how far above the grip point it
        /// waits; Bird turns on random wing flapping in Fly; bank is the smoothed roll angle.
        /// </summary>
        internal sealed class Carrier
        {
            public GameObject Root;
            public Transform HandPoint;
            public Animator Animator;
            public bool Bird;
            public float HoverHeight = 3f;
            private float flapTimer;
            private float bank;

            /// <summary>
            /// Starts 330 m out in a random horizontal direction and 170 m up, facing the cart. The
            /// hand point is read from the Valkyrie component before Visual strips it. Returns null
            /// when the prefab cannot be loaded.
            /// </summary>
            public static Carrier Valkyrie(Vector3 cart)
            {
                GameObject prefab = Show.ValkyriePrefab();
                if (prefab == null) return null;
                Vector2 d = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 start = cart + new Vector3(d.x, 0f, d.y) * 330f + Vector3.up * 170f;
                var carrier = new Carrier { HoverHeight = 4f };
                GameObject root =
                    Show.Visual(prefab, start, Quaternion.LookRotation(cart - start), copy =>
                    {
                        Valkyrie v = copy.GetComponent<Valkyrie>();
                        // Without an attach point, Hand falls back to 2 m below the root.
                        if (v != null) carrier.HandPoint = v.m_attachPoint;
                    });
                if (root == null) return null;
                carrier.Root = root;
                carrier.Animator = root.GetComponentInChildren<Animator>();
                if (carrier.Animator != null) carrier.Animator.SetBool("dropped", false);
                return carrier;
            }

            /// <summary>
            /// Starts 200 m out and 90 m up. The copy is scaled by 3.5 and hovers 1.5 m above the
            /// grip, with its flying model shown and its landed model hidden.
            /// </summary>
            public static Carrier Seagull(Vector3 cart)
            {
                GameObject prefab = Show.Prefab("Seagal");
                if (prefab == null) return null;
                Vector2 d = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 start = cart + new Vector3(d.x, 0f, d.y) * 200f + Vector3.up * 90f;
                var carrier = new Carrier { HoverHeight = 1.5f, Bird = true };
                GameObject root = Show.Visual(prefab, start,
                    Quaternion.LookRotation(cart - start), copy =>
                {
                    RandomFlyingBird model = copy.GetComponent<RandomFlyingBird>();
                    if (model != null)
                    {
                        if (model.m_landedModel != null) model.m_landedModel.SetActive(false);
                        if (model.m_flyingModel != null) model.m_flyingModel.SetActive(true);
                    }
                });
                if (root == null) return null;
                root.transform.localScale *= 3.5f; // auf Wagenmaß
                carrier.Root = root;
                carrier.Animator = root.GetComponentInChildren<Animator>();
                if (carrier.Animator != null)
                {
                    carrier.Animator.SetBool("flying", true);
                    carrier.Animator.SetBool("flapping", true);
                }
                return carrier;
            }

            /// <summary>
            /// Places the flyer at a position, first raised to at least ground + clearance when a
            /// ground height is found. It turns toward the horizontal direction with a roll of 8°
            /// per degree of turn, clamped to ±35° and smoothed. For example, a 3° turn to the
            /// right gives about -24° of roll.
            /// </summary>
            public void Fly(Vector3 position, Vector3 direction, float dt, float clearance = 0f)
            {
                if (Root == null) return;
                // With the default clearance of 0, the ground check is skipped and the position is
                // used as given.
                if (clearance > 0f && ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGroundHeight(position, out float ground))
                    position.y = Mathf.Max(position.y, ground + clearance);
                Vector3 flat = direction;
                flat.y = 0f;
                if (flat.sqrMagnitude > 1e-4f)
                {
                    Vector3 fwd = Root.transform.forward;
                    fwd.y = 0f;
                    float turn = fwd.sqrMagnitude > 1e-4f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f;
                    bank = Mathf.Lerp(bank, Mathf.Clamp(-turn * 8f, -35f, 35f), dt * 2f);
                    // A nearly straight-down heading (normalized y ≤ -0.9) is replaced by its
                    // horizontal part, so the flyer does not nose-dive.
                    Quaternion goal = Quaternion.LookRotation(direction.normalized.y > -0.9f ? direction.normalized : flat.normalized);
                    Root.transform.rotation = Quaternion.Slerp(Root.transform.rotation,
                        goal * Quaternion.Euler(0f, 0f, bank), dt * 3f);
                }
                Root.transform.position = position;
                // Birds flip their flapping state every 0.4 to 0.9 s, but keep flapping whenever
                // the heading climbs.
                if (Bird && Animator != null)
                {
                    flapTimer -= dt;
                    if (flapTimer <= 0f)
                    {
                        flapTimer = UnityEngine.Random.Range(0.4f, 0.9f);
                        Animator.SetBool("flapping",
                            !Animator.GetBool("flapping") || direction.y > 0f);
                    }
                }
            }

            /// <summary>
            /// Reads Root.transform when there is no HandPoint, so it may only be used while Root
            /// exists; the Pickup loops check that first.
            /// </summary>
            public Vector3 Hand => HandPoint != null
                ? HandPoint.position
                : Root.transform.position + Vector3.down * 2f;
        }

        /// <summary>
        /// Builds an inert cart copy with audio off. A load visual is shown when fill is at least
        /// its minimum percentage. The copy is set to its undamaged look with fragments hidden
        /// until Shatter. Returns null when the Cart prefab is missing.
        /// </summary>
        internal static Dummy Cart(Vector3 position, Quaternion rotation, float fill)
        {
            var dummy = new Dummy { Born = Time.time };
            GameObject root =
                Visual(Prefab("Cart"), position, rotation, copy =>
                    {
                        Vagon vagon = copy.GetComponent<Vagon>();
                        if (vagon != null)
                        {
                            // The rope endpoints, attach point, destroyed effect and fragment
                            // roots are read here because Vagon and WearNTear are stripped once
                            // this callback returns.
                            foreach (Vagon.LoadData vis in vagon.m_loadVis)
                                if (vis.m_gameobject != null)
                                    vis.m_gameobject.SetActive(fill >= vis.m_minPercentage);
                            dummy.Line0 = vagon.m_lineAttachPoints0;
                            dummy.Line1 = vagon.m_lineAttachPoints1;
                            dummy.Attach = vagon.m_attachPoint;
                        }
                        WearNTear wear = copy.GetComponent<WearNTear>();
                        if (wear != null)
                        {
                            if (wear.m_new != null) wear.m_new.SetActive(true);
                            if (wear.m_worn != null) wear.m_worn.SetActive(false);
                            if (wear.m_broken != null) wear.m_broken.SetActive(false);
                            dummy.Destroyed = wear.m_destroyedEffect;
                            dummy.Fragments = wear.m_fragmentRoots ?? Array.Empty<GameObject>();
                            foreach (GameObject fragment in dummy.Fragments)
                                if (fragment != null) fragment.SetActive(false);
                        }
                        dummy.Rope = copy.GetComponent<LineRenderer>();
                    }, keepAudio: false);
            if (root == null) return null;
            dummy.Root = root;
            // The rope stays hidden until Rope draws it during pickup.
            if (dummy.Rope != null) dummy.Rope.enabled = false;
            return dummy;
        }

        /// <summary>
        /// Draws a V from one rope anchor through the hand to the other; it does nothing when the
        /// cart has no LineRenderer or no anchors.
        /// </summary>
        internal static void Rope(Dummy cart, Vector3 to)
        {
            if (cart.Rope == null || cart.Line0 == null || cart.Line1 == null) return;
            cart.Rope.enabled = true;
            cart.Rope.positionCount = 3;
            cart.Rope.SetPosition(0, cart.Line0.position);
            cart.Rope.SetPosition(1, to);
            cart.Rope.SetPosition(2, cart.Line1.position);
        }

        /// <summary>
        /// Spawns the lightning-damage prefab. It prefers the incinerator's lightning AOE and falls
        /// back to lightningAOE, and is searched only on the first call. A prefab with a ZNetView
        /// is spawned only by the owning client, so there is one shared copy; a purely local prefab
        /// is spawned by every client that gets here.
        /// </summary>
        internal static void Strike(Vector3 position, bool mine)
        {
            if (!strikeSearched)
            {
                strikeSearched = true;
                // The incinerator is looked up under two prefab names, and the first one found is
                // used.
                GameObject source = Prefab("incinerator") ?? Prefab("piece_incinerator");
                Incinerator incinerator = source != null ? source.GetComponent<Incinerator>() : null;
                strikePrefab = incinerator != null && incinerator.m_lightingAOEs != null
                    ? incinerator.m_lightingAOEs
                    : Prefab("lightningAOE");
                CourierAnchor.Log.LogInfo(strikePrefab == null
                    ? "Walküren-Transport: Vernichter-Blitz nicht gefunden."
                    : "Walküren-Transport: Vernichter-Blitz „" + strikePrefab.name + "“ ("
                      + (strikePrefab.GetComponent<ZNetView>() != null ? "Netzobjekt" : "örtlich") + ").");
            }
            if (strikePrefab == null) return;
            if (strikePrefab.GetComponent<ZNetView>() != null && !mine) return;
            // A plain Instantiate, unlike Local, keeps the prefab's components, so its area effect
            // stays active.
            UnityEngine.Object.Instantiate(strikePrefab, position, Quaternion.identity);
        }

        /// <summary>
        /// Only the visual lightning, built through Local with its damage components stripped;
        /// Strike is the damaging part.
        /// </summary>
        internal static void Bolt(Vector3 ground, bool thunder = true, float scale = 1f)
        {
            Local("fx_Lightning", ground, Quaternion.identity, scale);
            if (thunder)
                Local("sfx_thunder", ground, Quaternion.identity);
        }

        internal static void Shake(Vector3 position, float strength, float range = 60f)
        {
            if (GameCamera.instance != null) GameCamera.instance.AddShake(position, range, strength, false);
        }

        /// <summary>
        /// Puts three blue fires on the target, at the front and at both rear corners, plus a
        /// flickering point light of about 2.5 to 4.5. After the given seconds the fires stop
        /// emitting and are destroyed 2.5 s later, the light fades out over 1.5 s, and an 8 s smoke
        /// puff follows. It ends early once the glow is gone, for example when the target is
        /// destroyed with its children.
        /// </summary>
        internal static IEnumerator BlueFire(GameObject target, float seconds, float scale = 2.2f)
        {
            if (target == null) yield break;
            var fires = new List<GameObject>();
            foreach (Vector3 spot in new[] { new Vector3(0f, 0.6f, 0.2f), new Vector3(0.45f, 0.7f, -0.5f), new Vector3(-0.45f, 0.7f, -0.5f) })
            {
                GameObject fire = Local("vfx_Burning_blue", target.transform.TransformPoint(spot),
                    target.transform.rotation, scale, target.transform, 0f);
                if (fire != null) fires.Add(fire);
            }
            var glow = new GameObject("GC_CourierGlow");
            glow.transform.SetParent(target.transform, false);
            glow.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.35f, 0.55f, 1f);
            light.range = 14f;
            float end = Time.time + seconds;
            while (Time.time < end && glow != null)
            {
                light.intensity = 2.5f + Mathf.PerlinNoise(Time.time * 7f, 0.3f) * 2f;
                yield return null;
            }
            foreach (GameObject fire in fires)
            {
                if (fire == null) continue;
                foreach (ParticleSystem particles in fire.GetComponentsInChildren<ParticleSystem>())
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmitting); // Rauch bleibt in der Luft
                // Stopping emission and destroying later lets the particles already in the air
                // finish instead of vanishing.
                UnityEngine.Object.Destroy(fire, 2.5f);
            }
            float fade = 0f;
            while (fade < 1.5f && glow != null)
            {
                fade += Time.deltaTime;
                light.intensity = Mathf.Lerp(2.5f, 0f, fade / 1.5f);
                yield return null;
            }
            if (glow != null) UnityEngine.Object.Destroy(glow);
            if (target != null)
                Local("vfx_Smoked", target.transform.position + Vector3.up, Quaternion.identity, 1f, null, 8f);
        }

        /// <summary>
        /// Reads id, peer, position, rotation, fill, the easter flag and the number waiting, in
        /// that order. Clients other than the owner ignore calls more than 150 m away. The effect
        /// coroutine starts even when no cart copy could be built.
        /// </summary>
        internal static void OnCall(long sender, ZPackage pkg)
        {
            if (Gc.IsHeadless || !FromServer(sender)) return;
            long id = pkg.ReadLong();
            long peer = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            Quaternion rotation = pkg.ReadQuaternion();
            float fill = pkg.ReadSingle();
            bool easter = pkg.ReadBool();
            int waiting = pkg.ReadInt();
            bool mine = Mine(peer);
            if (!mine && !Near(position)) return;
            if (!easter) ValkyriePrefab(); // einmal laden, falls das Spiel sie nicht schon trägt
            Dummy cart = Cart(position, rotation, fill);
            if (cart != null)
            {
                // A repeated call for the same id replaces the earlier waiting cart, so only one
                // copy stands per id.
                if (Waiting.TryGetValue(id, out Dummy old) && old.Root != null) UnityEngine.Object.Destroy(old.Root);
                if (easter) cart.Lifetime = 3600f;
                Waiting[id] = cart;
            }
            Runner().StartCoroutine(easter
                ? Easter.Call(position, cart, mine, id)
                : NormalCall(position, cart, mine, waiting));
        }

        /// <summary>
        /// Storm sky for 5 s with a 1 s transition, distant thunder and a light shake. After 3 s
        /// come the strike, a larger bolt, thunder, a strong shake and 3.2 s of blue fire on the
        /// cart. After the remaining 2.5 s there is a last thunder, and the owner sees the queue
        /// message when others are waiting.
        /// </summary>
        private static IEnumerator NormalCall(Vector3 position, Dummy cart, bool mine, int waiting)
        {
            Sky(StormEnv, 5f, 1f);
            Local("sfx_distant thunder", position + Vector3.up * 40f, Quaternion.identity);
            Shake(position, 0.6f, 60f);
            yield return new WaitForSeconds(StrikeDelaySeconds);
            Strike(position, mine);
            Bolt(position, thunder: false, scale: 1.4f);
            Local("sfx_thunder", position + Vector3.up * 3f, Quaternion.identity);
            Local("sfx_mistlands_thunder", position + Vector3.up * 10f, Quaternion.identity);
            Shake(position, 3f, 60f);
            if (cart != null) Runner().StartCoroutine(BlueFire(cart.Root, 3.2f));
            yield return new WaitForSeconds(Mathf.Max(0f, NormalCallSeconds - StrikeDelaySeconds));
            Local("sfx_thunder", position + new Vector3(30f, 50f, -20f), Quaternion.identity);
            // Only the owning client gets the queue message, and only when the count in the call
            // message is above zero.
            if (mine && waiting > 0)
                Gc.Center(GcLoc.Get("gccr_queued", waiting));
        }

        /// <summary>
        /// Reads id, position, rotation, fill, the easter flag and the delay. The 210 m limit is
        /// wider than the 150 m call range, so a client that saw the call and moved up to 60 m away
        /// still sees the pickup. Farther clients just delete their waiting copy.
        /// </summary>
        internal static void OnPickup(long sender, ZPackage pkg)
        {
            if (Gc.IsHeadless || !FromServer(sender)) return;
            long id = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            Quaternion rotation = pkg.ReadQuaternion();
            float fill = pkg.ReadSingle();
            bool easter = pkg.ReadBool();
            float pickupDelay = pkg.ReadSingle();
            if (!Near(position, 210f))
            {
                if (Waiting.TryGetValue(id, out Dummy far) && far.Root != null)
                    UnityEngine.Object.Destroy(far.Root);
                Waiting.Remove(id);
                return;
            }
            Runner().StartCoroutine(Pickup(id, position, rotation, fill, easter, pickupDelay));
        }

        /// <summary>
        /// Waits out the delay, takes the waiting cart or builds one at the given pose, and runs
        /// approach, grab, lift and depart. When no carrier can be made, the cart rises alone. Each
        /// phase loop ends early once the carrier is destroyed.
        /// </summary>
        private static IEnumerator Pickup(long playerId, Vector3 position, Quaternion rotation, float fill,
                                          bool easter, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            // A client that missed the call, or whose copy was removed, still gets a cart here.
            if (!Waiting.TryGetValue(playerId, out Dummy cart) || cart.Root == null)
            {
                Dummy late = Cart(position, rotation, fill);
                if (late == null) yield break;
                cart = late;
            }
            Waiting.Remove(playerId);
            // The cart is taken out of Waiting before the flight, so Tick cannot expire it
            // mid-air.
            Carrier carrier = easter ? Carrier.Seagull(position) : Carrier.Valkyrie(position);
            if (carrier == null) { yield return Rise(cart); yield break; }
            if (easter)
            {
                Local("sfx_seagull_idle", carrier.Root.transform.position, Quaternion.identity, 1f, carrier.Root.transform);
                Music("gc_music_easter", PickupSeconds(true) + 2f);
            }
            else
            {
                Sounds.Play("valk_screech", position + Vector3.up * 60f, 1f, 600f, true);
                Local("sfx_fallenvalkyrie_screech", carrier.Root.transform.position, Quaternion.identity, 1f, carrier.Root.transform);
                Music("gc_music_valkyrie", PickupSeconds(false) + 2f);
            }

            // away is the horizontal direction from the cart to the carrier's start. When the
            // carrier starts less than 1 m off to the side, it falls back to world forward.
            Vector3 away = carrier.Root.transform.position - position;
            away.y = 0f;
            away = away.sqrMagnitude > 1f ? away.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, away);
            // Without an attach point the grip is 0.8 m above the cart position; in both cases
            // GrabGap is added.
            Vector3 grip = (cart.Attach != null ? cart.Attach.position : position + Vector3.up * 0.8f)
                           + Vector3.up * GrabGap;
            Vector3 hover = grip + Vector3.up * carrier.HoverHeight;
            Vector3 start = carrier.Root.transform.position;
            // The control point lies halfway between start and hover, 40 m higher and 70 m to the
            // side, so the approach curves in.
            Vector3 control = (start + hover) * 0.5f + Vector3.up * 40f + right * 70f;
            float t = 0f;
            while (t < ApproachSeconds && carrier.Root != null)
            {
                t += Time.deltaTime;
                // Ease-out 1-(1-x)^2: halfway in time (6 s) the carrier has covered 0.75 of the
                // curve.
                float eased = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / ApproachSeconds), 2.0f);
                Vector3 next = Bezier(start, control, hover, eased);
                // A point a little further along the curve gives the heading for Fly.
                Vector3 ahead = Bezier(start, control, hover, Mathf.Min(1f, eased + 0.02f));
                // Clearance is the horizontal distance to hover minus 25 m, clamped to 0–14 m. At
                // 33 m out it is 8 m, and within 25 m it is 0, so the final descent is not lifted.
                float clearance = Mathf.Clamp(Utils.DistanceXZ(next, hover) - 25f, 0f, 14f);
                carrier.Fly(next, ahead - next, Time.deltaTime, clearance);
                yield return null;
            }
            if (carrier.Root == null) yield break;
            if (!easter) Local("sfx_fallenvalkyrie_screech", carrier.Root.transform.position, Quaternion.identity, 1f, carrier.Root.transform);
            else Local("sfx_seagull_idle", carrier.Root.transform.position, Quaternion.identity, 1f, carrier.Root.transform);
            t = 0f;
            // The carrier keeps facing its arrival direction, and the departure continues that way
            // across the cart.
            Vector3 facing = -away;
            while (t < GrabSeconds && carrier.Root != null)
            {
                t += Time.deltaTime;
                Vector3 hang = Vector3.up * (Mathf.Sin(t * 2.4f) * 0.15f);
                carrier.Fly(hover + hang, facing, Time.deltaTime);
                // Fly first resets the root to the bobbing hover point, then the hand is pulled
                // onto the grip. The pull grows from 0 to full over 0.5 s, so at 0.25 s half the
                // gap is closed, and it does not build up across frames.
                carrier.Root.transform.position += (grip + hang - carrier.Hand) * Mathf.Clamp01(t / 0.5f);
                Rope(cart, carrier.Hand);
                yield return null;
            }
            // The lift starts from wherever the grab left the carrier.
            Vector3 low = carrier.Root != null ? carrier.Root.transform.position : hover;
            // 6 - 0.5 = 5.5 m of lift, which takes up the slack so the cart hangs a full rope
            // length below.
            float rise = Mathf.Max(0f, RopeLength - GrabGap);
            t = 0f;
            while (t < LiftSeconds && carrier.Root != null)
            {
                t += Time.deltaTime;
                carrier.Fly(low + Vector3.up * (rise * Mathf.SmoothStep(0f, 1f, t / LiftSeconds)), facing,
                    Time.deltaTime);
                Rope(cart, carrier.Hand);
                yield return null;
            }

            Vector3 from = carrier.Root != null ? carrier.Root.transform.position : hover;
            // The end point is 380 m past the cart on the far side from the arrival and 230 m up.
            Vector3 end = position - away * 380f + Vector3.up * 230f;
            Vector3 departControl = from + facing * 70f + Vector3.up * 25f;
            t = 0f;
            float pitch = 0f;
            while (t < DepartSeconds && carrier.Root != null && cart.Root != null)
            {
                t += Time.deltaTime;
                // An exponent of 1.6 makes a slow start: at 5 s the carrier has covered (0.5)^1.6
                // ≈ 0.33 of the curve.
                float p = Mathf.Pow(Mathf.Clamp01(t / DepartSeconds), 1.6f);
                Vector3 next = Bezier(from, departControl, end, p);
                Vector3 ahead = Bezier(from, departControl, end, Mathf.Min(1f, p + 0.02f));
                // Ground clearance grows from 0 to 12 m over the first 2.5 s, so the lift-off is
                // not lifted right away.
                carrier.Fly(next, ahead - next, Time.deltaTime,
                    12f * Mathf.Clamp01(t / 2.5f));
                // The cart tips up toward 50° at 40° per second, reaching it after 1.25 s.
                pitch = Mathf.MoveTowards(pitch, 50f, 40f * Time.deltaTime);
                // The blend runs from 0 to 1 over the first second, so the cart eases from its
                // resting pose into hanging.
                Hang(cart, carrier.Hand, ahead - next, pitch, t, Mathf.Clamp01(t));
                Rope(cart, carrier.Hand);
                yield return null;
            }
            // Both copies are destroyed after departure, or once either one is gone.
            if (carrier.Root != null) UnityEngine.Object.Destroy(carrier.Root);
            if (cart.Root != null) UnityEngine.Object.Destroy(cart.Root);
        }

        /// <summary>
        /// A cart without a carrier climbs with a height of 4t² and is destroyed after 8 s, at 256
        /// m.
        /// </summary>
        private static IEnumerator Rise(Dummy cart)
        {
            float t = 0f;
            Vector3 from = cart.Root.transform.position;
            while (t < 8f && cart.Root != null)
            {
                t += Time.deltaTime;
                cart.Root.transform.position = from + Vector3.up * (t * t * 4f);
                yield return null;
            }
            if (cart.Root != null) UnityEngine.Object.Destroy(cart.Root);
        }

        /// <summary>
        /// Turns the cart along the horizontal heading, raises its front by pitch and rolls it by
        /// ±6° of sway. It then places the cart so its attach point is RopeLength below the hand.
        /// The rotation is set before the offset is read, so Attach.position already reflects the
        /// new orientation.
        /// </summary>
        private static void Hang(Dummy cart, Vector3 hand, Vector3 direction, float pitch, float time,
                                 float blend = 1f)
        {
            direction.y = 0f;
            // A heading with no horizontal part keeps the cart's current forward.
            if (direction.sqrMagnitude < 1e-4f) direction = cart.Root.transform.forward;
            float sway = Mathf.Sin(time * 1.7f) * 6f;
            Quaternion goal = Quaternion.LookRotation(direction.normalized) *
                              Quaternion.Euler(-pitch, 0f, sway);
            if (blend < 1f) goal = Quaternion.Slerp(cart.Root.transform.rotation, goal, blend);
            cart.Root.transform.rotation = goal;
            // Without an attach point, the grip is taken as 0.8 m up and 1.6 m forward in the
            // cart's rotated frame.
            Vector3 offset = cart.Attach != null
                ? cart.Attach.position - cart.Root.transform.position
                : goal * new Vector3(0f, 0.8f, 1.6f);
            // With blend below 1, rotation and position move only partway from their current
            // values toward the target.
            Vector3 target = hand + Vector3.down * RopeLength - offset;
            cart.Root.transform.position = blend < 1f ? Vector3.Lerp(cart.Root.transform.position, target, blend) : target;
        }

        /// <summary>
        /// Quadratic Bezier: t = 0 gives a, t = 1 gives c, and t = 0.5 gives 0.25a + 0.5b + 0.25c.
        /// </summary>
        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
        {
            float u = 1f - t;
            return u * u * a + 2f * u * t * b + t * t * c;
        }

        /// <summary>
        /// A second call for the same player replaces the stored cargo; Drop waits for this entry.
        /// </summary>
        internal static void SetCargo(long playerId, ZDOID record, ZPackage cargo)
            => Cargo[playerId] = (record, cargo);

        /// <summary>
        /// Reads id, peer, target and fill. The owner first drops any cargo already stored for the
        /// id, so Drop only uses cargo set after this message. Other clients ignore drops more than
        /// 150 m away.
        /// </summary>
        internal static void OnDrop(long sender, ZPackage pkg)
        {
            if (Gc.IsHeadless || !FromServer(sender)) return;
            long id = pkg.ReadLong();
            long peer = pkg.ReadLong();
            Vector3 target = pkg.ReadVector3();
            float fill = pkg.ReadSingle();
            bool mine = Mine(peer);
            if (mine) Cargo.Remove(id);
            if (!mine && !Near(target)) return;
            Runner().StartCoroutine(Drop(id, target, fill, mine));
        }

        /// <summary>
        /// In parallel, the strike lands 3 s after the message. At 1 s come the screeches, and at
        /// 1.8 s the cart appears 140 m above with a random yaw and falls with height 140 - 15t².
        /// With the ground at target height it lands after about 3.05 s. Only the owner unloads the
        /// cargo and deals impact damage.
        /// </summary>
        private static IEnumerator Drop(long playerId, Vector3 target, float fill, bool mine)
        {
            Runner().StartCoroutine(DropStrike(target, mine));
            yield return new WaitForSeconds(1.0f);
            Sounds.Play("valk_screech", target + Vector3.up * 90f, 0.9f, 600f, true);
            Local("sfx_fallenvalkyrie_screech", target + Vector3.up * 60f, Quaternion.identity);
            yield return new WaitForSeconds(0.8f);
            Quaternion spin = Quaternion.Euler(0f,UnityEngine.Random.Range(0f, 360f), 0f);
            // Cart returns null when the prefab is missing; the fall loop is then skipped and the
            // impact happens at once.
            Dummy cart = Cart(target + Vector3.up * 140f, spin, fill);
            Local("vfx_prespawn", target, Quaternion.identity, 2f, null, 5f);
            if (mine)
                Gc.Center(GcLoc.Get("gccr_drop_warning"));
            float ground = target.y;
            // The landing height is the solid height, but no lower than 0.5 m below the target.
            // Solid ground at target.y - 3 gives target.y - 0.5; solid ground 2 m above the target
            // is used as it is.
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetSolidHeight(target, out float solid, 2))
                ground = Mathf.Max(ground - 0.5f, solid);
            float t = 0f;
            float tumble = UnityEngine.Random.Range(-40f, 40f);
            while (cart != null && cart.Root != null)
            {
                 t += Time.deltaTime;
                 // The cart keeps falling until its height reaches the ground, and the loop exits
                 // before the cart is moved below it.
                 float dy = target.y + 140f - 15f * t * t;
                 if (dy <= ground) break;
                 cart.Root.transform.position = new Vector3(target.x, dy, target.z);
                 cart.Root.transform.rotation = spin * Quaternion.Euler(Mathf.Sin(t * 1.3f) * 12f, tumble * t, Mathf.Cos(t * 1.1f) * 10f);
                 yield return null;
            }
            Vector3 impact = new Vector3(target.x, ground, target.z);
            Shatter(cart, impact);
            Sounds.Play("boom_big", impact, 0.7f, 220f, false);
            Local("sfx_ship_destroyed", impact, Quaternion.identity);
            Shake(impact, 4f, 60f);
            // The owner waits up to 15 s of frames for SetCargo. It reports a failed delivery when
            // no cargo arrives or it cannot be read, and confirms delivery only after the items
            // were dropped.
            if (mine)
            {
                float wait = 0f;
                while (!Cargo.ContainsKey(playerId) && wait < 15f)
                {
                    wait += Time.deltaTime;
                    yield return null;
                }
                if (!Cargo.TryGetValue(playerId, out var held))
                {
                    Transport.DeliveryFailed(playerId);
                    yield break;
                }
                Cargo.Remove(playerId);
                if (!Unload(held.cargo, impact))
                {
                    Transport.DeliveryFailed(playerId);
                    yield break;
                }
                Transport.ConfirmDelivered(playerId, held.record);
                try
                {
                    // Damage errors are only logged, because the delivery is already confirmed at
                    // this point.
                    Impact(impact, CartWeight(held.cargo));
                }
                catch (Exception e)
                {
                    CourierAnchor.Log.LogWarning("Walküren-Transport: Aufprall-Schaden nicht verteilt: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Lands the damaging strike and the bolt 3 s after the drop starts, while the cart is
        /// still falling.
        /// </summary>
        private static IEnumerator DropStrike(Vector3 target, bool mine)
        {
            yield return new WaitForSeconds(3f);
            Strike(target, mine);
            Bolt(target, thunder: false);
            Local("sfx_thunder", target + Vector3.up * 3f, Quaternion.identity);
            Shake(target, 2f, 60f);
        }

        /// <summary>
        /// Cargo layout: slots int, rows int, a float that is skipped, then the inventory bytes.
        /// The weight is the Cart prefab's base mass plus item weight × its mass factor. Without
        /// the prefab it is 20 + weight, so 100 units of items give 120.
        /// </summary>
        private static float CartWeight(ZPackage cargo)
        {
            // Unload has already read this package, so reading starts again from the beginning.
            cargo.SetPos(0);
            int slots = cargo.ReadInt();
            int rows = cargo.ReadInt();
            cargo.ReadSingle();
            byte[] data = cargo.ReadByteArray();
            // At least 1×1, so zero or negative dimensions in the package still make a valid
            // inventory.
            var inv = new Inventory("GC_CourierWeight", null, Mathf.Max(1, slots), Mathf.Max(1, rows));
            inv.Load(new ZPackage(data));

            Vagon cartVisual = Prefab("Cart")?.GetComponent<Vagon>();
            float baseMass = cartVisual != null ? cartVisual.m_baseMass : 20f;
            float factor = cartVisual != null ? cartVisual.m_itemWeightMassFactor : 1f;
            return baseMass + inv.GetTotalWeight() * factor;
        }

        /// <summary>
        /// Takes the radius (ray width plus character extra), push force and stagger from the
        /// SledgeIron attack. It falls back to 4 m, 100 and 1 when the item or attack is missing,
        /// or when the ray width is 0.5 or less.
        /// </summary>
        private static (float radius, float force, float stagger) SledgeArea()
        {
            ItemDrop sledge = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SledgeIron")?.GetComponent<ItemDrop>() : null;
            Attack attack = sledge != null ? sledge.m_itemData.m_shared.m_attack : null;
            if (sledge != null && attack != null && attack.m_attackRayWidth > 0.5f)
                return (attack.m_attackRayWidth + attack.m_attackRayWidthCharExtra,
                        sledge.m_itemData.m_shared.m_attackForce,
                        attack.m_staggerMultiplier);
            return (4f, 100f, 1f);
        }

        /// <summary>
        /// Deals blunt damage equal to the cart weight to every living, untamed character near the
        /// impact, players included. It runs only on the owning client, so each hit is applied
        /// once.
        /// </summary>
        private static void Impact(Vector3 impact, float weight)
        {
            (float radius, float force, float stagger) area = SledgeArea();
            int hits = 0;
            // Iterating over a copy keeps the loop intact if damage changes the live character
            // list.
            foreach (Character character in new List<Character>(Character.GetAllCharacters()))
            {
                if (character == null || character.IsDead() || character.IsTamed()) continue;
                Vector3 delta = character.GetCenterPoint() - impact;
                // The reach counts the character's own radius: with radius 4 and a character
                // radius of 0.5, centres up to 4.5 m away are hit.
                if (delta.magnitude > area.radius + character.GetRadius()) continue;
                Vector3 flat = new Vector3(delta.x, 0f, delta.z);
                // A character almost directly over the impact (under 0.1 m horizontally) is pushed
                // backward relative to its own facing.
                flat = flat.sqrMagnitude > 0.01f ? flat.normalized : -character.transform.forward;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = weight;
                hit.m_point = character.GetCenterPoint();
                hit.m_dir = flat ;
                hit.m_pushForce = area.force;
                hit.m_staggerMultiplier = area.stagger;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.m_hitType = HitData.HitType.Cart;
                character.Damage(hit);
                hits++;
            }
            CourierAnchor.Log.LogInfo(
                $"Walküren-Transport: Aufprall {weight:0} Stumpfschaden im Umkreis von {area.radius:0.#} m, {hits} getroffen.");
        }

        /// <summary>
        /// Moves the cart to the impact point, plays its destroyed effect locally, and breaks the
        /// fragment roots. If there are none, the whole cart model is broken instead. Then the copy
        /// is destroyed; a null or already destroyed cart does nothing.
        /// </summary>
        private static void Shatter(Dummy cart, Vector3 impact)
        {
            if (cart == null || cart.Root == null) return;
            cart.Root.transform.position = impact;
            LocalEffects(cart.Destroyed, impact, cart.Root.transform.rotation);
            bool any = false;
            foreach (GameObject fragment in cart.Fragments)
            {
                if (fragment == null) continue;
                fragment.SetActive(true);
                Destructible.CreateFragments(fragment, false);
                any = true;
            }
            if (!any) Destructible.CreateFragments(cart.Root, false);
            Local("vfx_RockDestroyed_large", impact, Quaternion.identity);
            UnityEngine.Object.Destroy(cart.Root);
        }

        /// <summary>
        /// Returns false only when the package cannot be parsed, which lets Drop report a failed
        /// delivery. Once parsing works it returns true, even when some or all stacks fail to drop
        /// or the enumeration stops early; those cases are only logged.
        /// </summary>
        private static bool Unload(ZPackage cargo, Vector3 impact)
        {
            Inventory inventory;
            int count;
            int total;
            try
            {
                cargo.SetPos(0);
                int slots = cargo.ReadInt();
                int rows = cargo.ReadInt();
                cargo.ReadSingle();
                byte[] items = cargo.ReadByteArray();
                // A second reader over the same bytes skips the leading int and reads a ushort,
                // which is used as the expected stack total.
                ZPackage peek = new ZPackage(items);
                peek.ReadInt();
                total = peek.ReadUShort();
                // The same minimum of 1×1 as in CartWeight.
                inventory = new Inventory("GC_Courier", null, Mathf.Max(1, slots), Mathf.Max(1, rows));
                inventory.Load(new ZPackage(items));
            }
            catch (Exception ex)
            {
                CourierAnchor.Log.LogError($"Walküren-Transport: Fracht nicht lesbar, sie bleibt in der Luft: {ex}");
                return false;
            }
            count = 0;
            try
            {
                // Each stack lands within 1.6 m of the impact, 0.8 m up, with a random yaw and is
                // thrown 3 to 6 m/s upward and slightly outward.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Items without a drop prefab are skipped and show up in the shortfall warning
                    // below.
                    if (item == null || item.m_dropPrefab == null) continue;
                    try
                    {
                        Vector2 d = UnityEngine.Random.insideUnitCircle * 1.6f;
                        Vector3 spot = impact + new Vector3(d.x, 0.8f, d.y);
                        ItemDrop dropped = ItemDrop.DropItem(item, 0, spot,
                            UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                        Rigidbody body = dropped != null ? dropped.GetComponent<Rigidbody>() : null;
                        if (body != null)
                            body.linearVelocity = new Vector3(d.x * 1.5f, UnityEngine.Random.Range(3f, 6f), d.y * 1.5f);
                        count++;
                    }
                    catch (Exception e)
                    {
                        CourierAnchor.Log.LogError("Walküren-Transport: " + item.m_shared?.m_name
                                        + " nicht abgeworfen: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                CourierAnchor.Log.LogError("Walküren-Transport: Abwerfen nach " + count
                                + " Stapeln abgebrochen, der Rest fehlt (Datensatz beim Server): " + e);
            }
            // For example, 10 stacks in the header and 8 dropped logs 2 of 10 missing.
            if (count < total)
                CourierAnchor.Log.LogWarning($"Walküren-Transport: {total - count} von {total} Stapeln kennt dieses Spiel nicht (Mod fehlt?), sie fehlen.");
            CourierAnchor.Log.LogInfo($"Walküren-Transport: {count} Stapel abgeworfen.");
            return true;
        }

        /// <summary>
        /// Reads peer and cart position. The finale time and the end of the guard fight are
        /// recorded for every client before the 210 m check. Nearby clients get the sky cleared, a
        /// choir, a center message and easter music for 4.5 + 26.5 + 2 = 33 s.
        /// </summary>
        internal static void OnFinale(long sender, ZPackage pkg)
        {
            if (Gc.IsHeadless || !FromServer(sender)) return;
            long peer = pkg.ReadLong();
            FinaleAt[peer] = Time.time;
            Vector3 cart = pkg.ReadVector3();
            // Runs before the distance check, so a range-limited sky or music centred on this cart
            // also stops for far clients.
            EndGuardFight(cart);
            if (!Near(cart, 210f)) return;
            ClearSky();
            Sounds.Play("choir_doom", cart + Vector3.up * 20f, 1f, 300f, true);
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, GcLoc.Get("gccr_egg_7"), 0);
            Music("gc_music_easter", FinaleSeconds + PickupSeconds(true) + 2f);
        }

        /// <summary>
        /// Cancels only range-limited sky and music whose centre lies within 1 m horizontally of
        /// this point; overrides without a range keep running.
        /// </summary>
        private static void EndGuardFight(Vector3 center)
        {
            if (env != null && envRange > 0f && Utils.DistanceXZ(envCenter, center) < 1f) envUntil = 0f;
            if (music != null && musicRange > 0f && Utils.DistanceXZ(musicCenter, center) < 1f) musicUntil = 0f;
        }

        internal static void OnRaid(long sender, Vector3 position, string name)
        {
            if (Gc.IsHeadless || !FromServer(sender)) return;
            // The raid is recorded at any distance, so CurrentMusic can switch to battle music
            // when the player later enters the event.
            raidEvent = name;
            raidPosition = position;
            // Only clients within 200 m get the activation effect and a shake of 120 m range.
            if (Near(position, 200f))
            {
                Local("fx_bossstone_activate_Eikthyr", position, Quaternion.identity, 1f, null, 20f);
                Shake(position, 1.5f, 120f);
            }
        }

        /// <summary>
        /// Loads the valkyrie asset through the local player's reference. Without a local player it
        /// returns null without marking an attempt, so a later call tries again. A failed load is
        /// logged and not retried until Reset.
        /// </summary>
        private static GameObject ValkyriePrefab()
        {
            if (valkyriePrefab != null) return valkyriePrefab;
            if (valkyrieLoaded) return null;
            Player me = Player.m_localPlayer;
            if (me == null) return null;
            valkyrieLoaded = true;
            try
            {
                me.m_valkyrie.Load();
                valkyriePrefab = me.m_valkyrie.Asset;
            }
            catch (Exception e)
            {
                CourierAnchor.Log.LogWarning("Walküren-Transport: Walküre nicht geladen: " + e.Message);
            }
            if (valkyriePrefab == null)
                CourierAnchor.Log.LogWarning("Walküren-Transport: Walküre nicht gefunden, der Karren steigt allein auf.");
            return valkyriePrefab;
        }

        /// <summary>
        /// Expires waiting carts whose copy is already gone or older than its lifetime; a normal
        /// cart born at 100 s goes after 700 s. Keys are collected first because the dictionary
        /// cannot be changed while it is enumerated. A cart that still exists is replaced by a
        /// smoke puff.
        /// </summary>
        internal static void Tick()
        {
            if (Waiting.Count == 0) return;
            List<long> stale = null;
            foreach (KeyValuePair<long, Dummy> e in Waiting)
            {
                // The list is only allocated when something is stale, so most calls end at the
                // next check without allocating.
                if (e.Value.Root == null || Time.time - e.Value.Born > e.Value.Lifetime)
                    (stale ?? (stale = new List<long>())).Add(e.Key);
            }
            if (stale == null) return;
            foreach (long key in stale)
            {
                if (Waiting[key].Root != null)
                {
                    Local("vfx_Smoked", Waiting[key].Root.transform.position + Vector3.up, Quaternion.identity);
                    UnityEngine.Object.Destroy(Waiting[key].Root);
                }
                Waiting.Remove(key);
            }
        }
    }
}
