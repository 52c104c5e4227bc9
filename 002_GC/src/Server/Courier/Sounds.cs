/*
 * Unpacks the .ogg files embedded in the assembly into a cache folder, loads each one as an
 * AudioClip in a coroutine on a runner object, and keeps the clips by file name without extension.
 * Once loading ends, three of the clips are registered as named music with the game's music
 * manager. HasMusic repeats that registration on every call, so a manager that appears later still
 * gets the entries. Play creates a short-lived positioned audio source for a loaded clip. Names
 * that failed to unpack or load are remembered and skipped by later loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using GC.Server.Leash;

namespace GC.Server.Courier
{
    /// <summary>
    /// Geräusche und Musik der Walküren-Dienste. Die Dateien liegen eingebettet in der
    /// DLL, werden beim Spielstart in den Cache entpackt und von dort geladen.
    /// </summary>
    internal static class Sounds
    {
        /// <summary>
        /// Play looks these keys up in Clips, so each must equal an embedded file name without its
        /// .ogg extension.
        /// </summary>
        internal const string ValkyrieScreech = "valk_screech";   // jammernde Walküre
        internal const string ScreamWail     = "scream_wail";    // den Tod heulender Schrei
        internal const string Quake          = "quake_rumble";   // Erdbeben
        internal const string BoomBig        = "boom_big";       // Donner
        internal const string Heartbeat      = "heartbeat";      // hämmernder Puls
        internal const string Choir          = "choir_doom";     // Unheilschor
        internal const string ValheimThunder    = "sfx_thunder";
        internal const string ValheimThunderFar = "sfx_distant thunder";
        internal const string ValheimThunderMist = "sfx_mistlands_thunder";
        internal const string ValheimHowl       = "sfx_fenring_howl";
        internal const string ValheimGull       = "sfx_seagull_idle";
        internal const string ValheimSummon     = "fx_bossstone_activate_Eikthyr";
        internal const string ValheimRoar       = "fx_Fader_Roar";
        /// <summary>
        /// Music names under which RegisterMusic enters the clips music_valkyrie, music_battle and
        /// music_easter in the music manager.
        /// </summary>
        internal const string MusicValkyrie  = "gc_music_valkyrie";
        internal const string MusicBattle    = "gc_music_battle";
        internal const string MusicEaster    = "gc_music_easter";

        /// <summary>
        /// loading and loader together keep a second LoadAll from starting while one is running.
        /// Both are reset by the end of LoadAll or by a failed folder creation.
        /// </summary>
        private static bool loading;
        private static CourierRunner loader;
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();

        internal static void Load()
        {
            // If the runner has been destroyed, Unity's null comparison lets a new load start even
            // though the flag is still set.
            if (loading && loader != null) return;
            loading = true;
            loader = Show.Runner();
            loader.StartCoroutine(LoadAll());
        }

        private static IEnumerator LoadAll()
        {
            Assembly assembly = typeof(Sounds).Assembly;
            string[] names = assembly.GetManifestResourceNames();
            var entries = new List<string>();
            // Only manifest names that contain ".Sounds." and end in .ogg, compared
            // case-insensitively, are taken.
            foreach (string name in names)
                if (name.Contains(".Sounds.") && name.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                    entries.Add(name);

            // If the cache folder cannot be created, the loading flag is cleared and nothing is
            // loaded, so a later Load can try again.
            string folder = Path.Combine(Paths.CachePath, "GC_Server", "sounds");
            try { Directory.CreateDirectory(folder); }
            catch (Exception e)
            {
                CourierAnchor.Log.LogWarning($"Walküren-Transport: Ordner für Geräusche nicht angelegt: {e.Message}");
                loading = false;
                yield break;
            }

            int fresh = 0;
            foreach (string entry in entries)
            {
                // Keeps the part after the last ".Sounds.". For "GC.Sounds.music_battle.ogg" the
                // file is "music_battle.ogg" and the key is "music_battle".
                string file = entry.Substring(entry.LastIndexOf(".Sounds.", StringComparison.Ordinal) + ".Sounds.".Length);
                string name = Path.GetFileNameWithoutExtension(file);
                // Clips that are already loaded are not loaded again, and names that once failed
                // are never retried.
                if (Clips.ContainsKey(name) || Failed.Contains(name)) continue;
                string path = Path.Combine(folder, file);
                try
                {
                    using (Stream s = assembly.GetManifestResourceStream(entry))
                    {
                        // The continue inside the using block still disposes the stream.
                        if (s == null) continue;
                        // The cached file is only rewritten when it is missing or its size differs
                        // from the resource. A changed file of equal length is kept as it is.
                        if (!File.Exists(path) || new FileInfo(path).Length != s.Length)
                            using (var fs = File.Create(path)) s.CopyTo(fs);
                    }
                }
                catch (Exception e)
                {
                    CourierAnchor.Log.LogWarning($"Walküren-Transport: {file} nicht entpackt: {e.Message}");
                    Failed.Add(name);
                    continue;
                }

                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
                {
                    if (request.downloadHandler is DownloadHandlerAudioClip handler)
                    {
                        // Clips whose key starts with "music_" stay compressed in memory, and all
                        // others are decompressed on load. Streaming is off, so the whole file is
                        // read before the clip is handed out.
                        handler.compressed = name.StartsWith("music_", StringComparison.Ordinal);
                        handler.streamAudio = false;
                    }
                    // Files are loaded one after another, and each waits a frame or more here.
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        CourierAnchor.Log.LogWarning($"Walküren-Transport: {file} nicht gelesen: {request.error}");
                        Failed.Add(name);
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip == null) { Failed.Add(name); continue; }
                    clip.name = "GC_" + name;
                    Clips[name] = clip;
                    fresh++;
                }
            }
            // fresh counts only the clips loaded in this run, while Clips.Count includes clips
            // from earlier runs.
            loading = false;
            RegisterMusic();
            CourierAnchor.Log.LogInfo($"Walküren-Transport: {Clips.Count} Geräusche und Musikstücke bereit ({fresh} neu geladen).");
        }

        /// <summary>Trägt die Walküren-Lieder in den Musik-Manager ein.</summary>
        internal static void RegisterMusic()
        {
            var man = MusicMan.instance;
            // Without a music manager nothing is registered. HasMusic calls this again later.
            if (man == null) return;
            Add(man, MusicValkyrie, "music_valkyrie", loop: false, volume: 0.9f);
            Add(man, MusicBattle,   "music_battle",   loop: true,  volume: 0.85f);
            Add(man, MusicEaster,   "music_easter",   loop: true,  volume: 1.0f);
        }

        private static void Add(MusicMan man, string musicName, string clipName, bool loop, float volume)
        {
            // Returns early when the clip is not loaded or the name is already registered, so
            // repeated calls never add duplicates. m_music and m_musicHashes are filled together.
            int hash = musicName.GetStableHashCode();
            if (!Clips.TryGetValue(clipName, out AudioClip clip) || man.m_musicHashes.ContainsKey(hash)) return;
            var music = new MusicMan.NamedMusic
            {
                m_name = musicName,
                m_clips = new[] { clip },
                m_volume = volume,
                m_fadeInTime = 1.5f,
                m_alwaysFadeout = true,
                m_loop = loop,
                m_resume = false,
                m_enabled = true,
                m_ambientMusic = false
            };
            man.m_music.Add(music);
            man.m_musicHashes[hash] = music;
        }

        /// <summary>Das Musikstück ist bereit und beim Musik-Manager angemeldet.</summary>
        internal static bool HasMusic(string musicName)
        {
            var man = MusicMan.instance;
            if (man == null || string.IsNullOrEmpty(musicName)) return false;
            // Registers first, so a clip that has finished loading counts as soon as the manager
            // exists.
            RegisterMusic();
            return man.m_musicHashes.ContainsKey(musicName.GetStableHashCode());
        }

        /// <summary>Spielt ein Geräusch im Raum.</summary>
        internal static void Play(string name, Vector3 position, float volume = 1f, float range = 100f,
            bool global = false, Transform follow = null)
        {
            if (!Clips.TryGetValue(name, out AudioClip clip) || clip == null) return;
            var go = new GameObject("GC_Courier_" + name);
            go.transform.position = position;
            // worldPositionStays is true, so the source keeps the given position and moves with
            // the followed transform from then on.
            if (follow != null) go.transform.SetParent(follow, true);
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Mathf.Clamp01(volume);
            source.outputAudioMixerGroup = Whistles.SfxGroup();
            // A global sound is mostly non-spatial (blend 0.25) and stays at full volume up to
            // half the range. A local one is fully 3D and stays at full volume up to max(5,
            // 0.12·range): 12 m for range 100, and 5 m for range 30. Linear rolloff makes the
            // sound silent at range.
            source.spatialBlend = global ? 0.25f : 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = global ? range * 0.5f : Mathf.Max(5f, range * 0.12f);
            source.maxDistance = range;
            source.dopplerLevel = 0f;
            source.priority = 16;
            source.Play();
            // The object removes itself half a second after the clip ends.
            UnityEngine.Object.Destroy(go, clip.length + 0.5f);
        }
    }
}
