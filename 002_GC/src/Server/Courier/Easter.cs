/*
 * Plays a timed client-side spectacle around a cart position, then spawns three guards. The Call
 * coroutine follows a fixed timeline of sky environments, effects, messages, camera shake and
 * screen flashes, and times each stage from its own start time. Helper coroutines run alongside it
 * on Show.Runner(): Quake reads the static shakeUntil and shakeStrength fields that Shake writes,
 * Levitate moves the cart until Call stops it and Settle puts it back, and Comet flies a temporary
 * lit object. Guards places three guards at spots derived from the player id, and Harmony patches
 * on Character reapply their size and boss flags, replace their max-health setup and clear their
 * boss marker on death.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GC.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Server.Courier
{
    /// <summary>
    /// Das Osterei. Der Wagen schwebt, die Erde bebt, dann folgen Umwelten, Blitze,
    /// Raid-Ankündigungen, Bossrufe, Feuerwerk und Kometen – und dann Stille.
    /// Danach erscheinen drei Wächter um den Wagen.
    /// </summary>
    static class Easter
    {
        /// <summary>
        /// Length of the main sequence in seconds. It bounds how long Quake polls the shake fields
        /// and, together with Show.PickupSeconds, how long the easter music is requested to play.
        /// </summary>
        internal const float CallSeconds = 44f;

        /// <summary>
        /// Environment names passed to Show.Sky for the phases, and cycled again in the finale
        /// flicker.
        /// </summary>
        internal const string VoidEnv  = "GC_CourierVoid";
        internal const string BloodEnv = "GC_CourierBlood";
        internal const string ToxicEnv = "GC_CourierToxic";
        internal const string GoldEnv  = "GC_CourierGold";

        /// <summary>
        /// Static state shared by Shake (the writer) and Quake (the reader), so the last Shake call
        /// from any running sequence sets the current window and strength.
        /// </summary>
        private static float  shakeUntil;
        private static float  shakeStrength;
        /// <summary>
        /// Created lazily by Flash on first use and reused afterwards. FadeFlash stops early if the
        /// object has been destroyed.
        /// </summary>
        private static Image  flash;

        /// <summary>
        /// cart may be null or have no Root, and then the cart neither floats nor settles. mine is
        /// passed to Show.Strike and limits guard spawning to this client. playerId fixes where the
        /// guard spots fall.
        /// </summary>
        internal static IEnumerator Call(Vector3 center, Show.Dummy cart, bool mine, long playerId)
        {
            // Every Until call measures from this one timestamp, so a late frame shortens the next
            // wait instead of pushing back all later stages.
            var start = Time.time;
            var transform = cart?.Root != null ? cart.Root.transform : null;
            // Without a cart transform, center and identity serve as the stored pose.
            var cartPos = transform != null ? transform.position : center;
            var cartRot = transform != null ? transform.rotation : Quaternion.identity;

            var runner = Show.Runner();
            runner.StartCoroutine(Quake(center));
            // The handle is kept so the finale can stop the floating before Settle takes over the
            // same transform.
            var levitation = transform != null ? runner.StartCoroutine(Levitate(transform, cartPos, cartRot, start)) : null;

            var camera   = GameCamera.instance;
            // Saved so the finale's FOV wobble can be undone afterwards.
            var fov      = camera != null ? camera.m_fov : 65f;

            Show.Sky(VoidEnv, 4f, 0.30f);
            Sounds.Play("heartbeat", center);
            Message("gccr_egg_1");
            // Until returns null when the deadline has already passed, and the coroutine then
            // resumes on the next frame.
            yield return Until(start, 1.8f);

            Show.Local("sfx_fenring_howl", center + Ring(60f) + Vector3.up * 10f);
            Sounds.Play("heartbeat", center);
            yield return Until(start, 3.5f);

            Show.Local("fx_bossstone_activate_Eikthyr", center);
            Show.Local("fx_Fader_Roar", center + Vector3.up * 20f);
            Show.Music("gc_music_easter", CallSeconds + Show.PickupSeconds(true));
            Sounds.Play("quake_rumble", center, 0.9f, 250f);
            Shake(4.5f, 3.5f);
            Message("gccr_egg_2");

            // Ground stomps every 0.35 s from 3.5 s to just under 8 s, about 13 steps. The first
            // step waits until 3.5 s, which has already passed, so it continues at once.
            for (var t = 3.5f; t < 8f; t += 0.35f)
            {
                var spot = center + Ring(UnityEngine.Random.Range(4f, 18f));
                Ground(ref spot);
                Show.Local(UnityEngine.Random.value < 0.5f ? "vfx_gdking_stomp" : "fx_eikthyr_stomp", spot);
                yield return Until(start, t);
            }

            Show.Sky(BloodEnv, 6.5f, 0.5f);
            Message("gccr_egg_3");

            // The lightning step is random, so t is irregular. This flag fires the single big
            // strike on the first step at or after 9 s.
            var struck = false;
            for (var t = 8f; t < 14f; t += UnityEngine.Random.Range(0.18f, 0.45f))
            {
                if (!struck && t >= 9f)
                {
                    struck = true;
                    Show.Strike(center, mine);
                    Show.Local("sfx_thunder", center + Vector3.up * 3f);
                    Show.Local("sfx_mistlands_thunder", center + Vector3.up * 10f);
                    Flash(new Color(0.75f, 0.85f, 1f), 0.35f);
                    if (cart?.Root != null) runner.StartCoroutine(Show.BlueFire(cart.Root, 30f, 3.2f));
                }
                var spot = center + Ring(UnityEngine.Random.Range(7f, 35f));
                Ground(ref spot);
                Show.Local(UnityEngine.Random.value < 0.6f ? "fx_Lightning" : "fx_Lightning_red", spot,
                    Quaternion.identity, UnityEngine.Random.Range(0.8f, 1.6f));
                Show.Local("sfx_thunder", spot);
                if (UnityEngine.Random.value < 0.25f) Flash(Color.white, 0.12f);
                yield return Until(start, t);
            }

            // Six announcements, 1.15 s apart, starting at 14 s. With fewer than six raids the
            // list repeats through i % Count. With none, the tuple is empty, so no text appears
            // and a random MixEnvs entry is used.
            var raids = RaidAnnouncements();
            for (var i = 0; i < 6; i++)
            {
                var t = 14f + i * 1.15f;
                var (text, env) = raids.Count > 0 ? raids[i % raids.Count] : ("", "");
                // A raid's forced environment is used only if EnvMan knows it. Otherwise a random
                // mixed environment is shown.
                Show.Sky(env.Length > 0 && EnvMan.instance != null && EnvMan.instance.GetEnv(env) != null
                    ? env : MixEnvs[UnityEngine.Random.Range(0, MixEnvs.Length)], 1.4f, 0.35f);
                if (text.Length > 0)
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        Localization.instance.Localize(text));

                var spot = center + Ring(UnityEngine.Random.Range(5f, 20f));
                Ground(ref spot);
                Show.Local(Fogs[i % Fogs.Length], spot, Quaternion.identity, 2f, null, 9f);
                Show.Local(BossCries[i % BossCries.Length], center + Ring(40f) + Vector3.up * 15f);
                if (i == 2) Show.Local("sfx_fenring_howl", center + Ring(25f));
                // The wait runs to the end of the slot: for i = 0 it waits until 15.15 s, and for
                // i = 5 until 20.9 s.
                yield return Until(start, t + 1.15f);
            }

            Show.Sky(GoldEnv, 8f, 0.6f);
            Message("gccr_egg_4");
            // Gold phase from 21 s to 29 s in 0.3 s steps. Each step launches one firework, has a
            // 35% chance of a high sky blast and a 22% chance of a comet.
            for (var t = 21f; t < 29f; t += 0.3f)
            {
                var spot = center + Ring(UnityEngine.Random.Range(3f, 25f));
                Ground(ref spot);
                Show.Local(Fireworks[UnityEngine.Random.Range(0, Fireworks.Length)], spot,
                    Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f), 0f, UnityEngine.Random.Range(-8f, 8f)));
                if (UnityEngine.Random.value < 0.35f)
                {
                    var high = center + Ring(UnityEngine.Random.Range(20f, 70f)) + Vector3.up * UnityEngine.Random.Range(45f, 90f);
                    Show.Local(SkyBlasts[UnityEngine.Random.Range(0, SkyBlasts.Length)], high,
                        Quaternion.identity, UnityEngine.Random.Range(2f, 4f));
                    Sounds.Play("boom_big", high, 0.8f, 400f, false);
                }
                // Each comet is its own coroutine, so several can be in flight and can outlive
                // this step.
                if (UnityEngine.Random.value < 0.22f) runner.StartCoroutine(Comet(center));
                yield return Until(start, t);
            }

            Show.Sky(ToxicEnv, 6.5f, 0.5f);
            Message("gccr_egg_5");
            for (var t = 29f; t < 35f; t += 0.4f)
            {
                var spot = center + Ring(UnityEngine.Random.Range(6f, 14f));
                Ground(ref spot);
                Show.Local(Risers[UnityEngine.Random.Range(0, Risers.Length)], spot, Quaternion.identity, 1.5f);
                if (UnityEngine.Random.value < 0.3f) Show.Local("sfx_ghost_alert", spot + Vector3.up * 2f);
                // The wail plays only on steps that land strictly between 31 and 31.5 s, such as
                // the one near 31.4 s.
                if (t > 31f && t < 31.5f) Sounds.Play("scream_wail", center + Ring(15f), 1f, 250f);
                yield return Until(start, t);
            }

            Message("gccr_egg_6");
            Show.Local("fx_bossstone_activate_Yagluth", center);
            Show.Local("fx_Fader_Roar", center + Vector3.up * 20f);
            Shake(6f, 6f);
            // The finale cycles the four phase skies in 0.15 s steps from 35 s to 40.5 s, about 37
            // steps.
            var flicker = new[] { VoidEnv, BloodEnv, GoldEnv, ToxicEnv };
            var fk = 0;
            // fk is incremented inside the Sky call, so the checks below see the incremented
            // value: a firework on every third step and a flash with thunder on every fifth.
            for (var t = 35f; t < 40.5f; t += 0.15f)
            {
                Show.Sky(flicker[fk++ % flicker.Length], 0.6f, 0.1f);
                var spot = center + Ring(UnityEngine.Random.Range(5f, 30f));
                Ground(ref spot);
                Show.Local("fx_Lightning", spot, Quaternion.identity, 1.3f);
                if (fk % 3 == 0)
                    Show.Local(Fireworks[UnityEngine.Random.Range(0, Fireworks.Length)], spot);
                if (fk % 5 == 0)
                {
                    Flash(Color.white, 0.10f);
                    Show.Local("sfx_thunder", spot);
                }
                // FOV swings up to 12 degrees either side of the saved value. At t = 35.5 the
                // offset is sin(1.5) * 12, about 12 degrees.
                if (camera != null) camera.m_fov = fov + Mathf.Sin((t - 35f) * 3f) * 12f;
                yield return Until(start, t);
            }
            // Restores the saved FOV once the loop ends.
            if (camera != null) camera.m_fov = fov;

            Show.Local("vfx_GodExplosion", center + Vector3.up * 2f);
            Sounds.Play("boom_big", center, 1f, 400f);
            Flash(Color.white, 0.6f);
            Shake(1.2f, 9f);
            shakeUntil = 0f;

            Show.Sky("Clear", 2f, 0.2f);
            runner.StartCoroutine(Show.Hush(2.6f));
            // Levitation is stopped before Settle starts, so the two never write the cart
            // transform in the same frame.
            if (levitation != null) runner.StopCoroutine(levitation);
            if (transform != null) runner.StartCoroutine(Settle(transform, cartPos, cartRot));

            yield return Until(start, 42f);

            // A long boss sky and music, each limited to a 250 m radius around center.
            Show.Sky("GDKing", 1800f, 1.5f, center, 250f);
            Show.Music("gc_music_easter", 1800f, center, 250f);
            Show.Local("fx_bossstone_activate_TheElder", center);
            Message("gccr_egg_guards");

            // Spots depends only on center and playerId, so these prespawn effects appear where
            // Guards.Spawn later places the guards.
            var spots = Guards.Spots(center, playerId);
            foreach (var spot in spots)
            {
                Show.Local("vfx_prespawn", spot, Quaternion.identity, 2.5f, null, 8f);
                Show.Local("sfx_prespawn", spot);
            }
            yield return Until(start, 47f);

            Shake(2.5f, 4f);
            foreach (var spot in spots)
            {
                Show.Local("vfx_spawn_large", spot, Quaternion.identity, 2.5f);
                Show.Local("sfx_gdking_spawn", spot);
                Show.Local("fx_gdking_rootspawn", spot, Quaternion.identity, 1.5f);
            }
            // Only the owning client spawns, and only if Show.FinaleAt has no entry for this
            // player at or after this call's start. If the local player is 120 m or more away, an
            // empty list is reported instead.
            if (mine && !(Show.FinaleAt.TryGetValue(playerId, out var arrived) && arrived >= start))
            {
                var local = Player.m_localPlayer;
                var guards = local != null && Vector3.Distance(local.transform.position, center) < 120f
                    ? Guards.Spawn(center, playerId)
                    : new List<ZDOID>();
                Transport.ReportGuards(playerId, guards);
            }
        }

        /// <summary>
        /// Turns an offset from start into the remaining wait. With start = 100 and seconds = 3.5,
        /// at time 102 it waits 1.5 s, and at time 104 it returns null.
        /// </summary>
        private static WaitForSeconds Until(float start, float seconds)
        {
            var wait = start + seconds - Time.time;
            return wait > 0f ? new WaitForSeconds(wait) : null;
        }

        private static void Message(string key)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, GcLoc.Get(key));
        }

        /// <summary>
        /// Picks a point at exactly this radius in a random horizontal direction, because the
        /// vector is normalized.
        /// </summary>
        private static Vector3 Ring(float radius)
        {
            var horizontal = UnityEngine.Random.insideUnitCircle.normalized;
            return new Vector3(horizontal.x, 0f, horizontal.y) * radius;
        }

        /// <summary>
        /// Leaves y unchanged when there is no zone system or no solid height is found.
        /// </summary>
        private static void Ground(ref Vector3 point)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out var height))
                point.y = height;
        }

        /// <summary>
        /// A later call overwrites an earlier one instead of adding to it.
        /// </summary>
        private static void Shake(float seconds, float strength)
        {
            shakeUntil    = Time.time + seconds;
            shakeStrength = strength;
        }

        /// <summary>
        /// Polls every frame for CallSeconds and adds shake only inside the current window. Perlin
        /// noise scales the strength between 0.7 and 1.3 times, so the shake pulses instead of
        /// staying flat.
        /// </summary>
        private static IEnumerator Quake(Vector3 center)
        {
            var end = Time.time + CallSeconds;
            while (Time.time < end)
            {
                if (Time.time < shakeUntil && GameCamera.instance != null)
                    GameCamera.instance.AddShake(center, 80f, shakeStrength * (0.7f + Mathf.PerlinNoise(Time.time * 3f, 0f) * 0.6f), true);
                yield return null;
            }
        }

        /// <summary>
        /// Runs until the cart is destroyed or Call stops it. Lift is 0 until 3.5 s, then rises
        /// 0.45 m/s up to 2.2 m, and after 35 s adds up to 2 m more at 0.8 m/s. At t = 36 that
        /// gives 2.2 + 0.8 = 3.0 m.
        /// </summary>
        private static IEnumerator Levitate(Transform cart, Vector3 position, Quaternion rotation, float start)
        {
            var spin = 0f;
            while (cart != null)
            {
                var t  = Time.time - start;
                var up = t < 3.5f ? 0f : Mathf.Min(2.2f, (t - 3.5f) * 0.45f)
                    + (t > 35f ? Mathf.Min(2f, (t - 35f) * 0.8f) : 0f);
                // No spin before 8 s, 25 degrees per second until 35 s, then 160.
                var spinSpeed = t < 8f ? 0f : t < 35f ? 25f : 160f;
                spin += spinSpeed * Time.deltaTime;
                var jitter = t < 3.5f ? UnityEngine.Random.insideUnitSphere * 0.02f : UnityEngine.Random.insideUnitSphere * 0.05f;
                // Bobbing and tilt scale with Clamp01(up), so they fade in over the first metre of
                // lift.
                cart.position = position + Vector3.up * (up + Mathf.Sin(t * 2f) * 0.15f * Mathf.Clamp01(up)) + jitter;
                cart.rotation = rotation * Quaternion.Euler(
                    Mathf.Sin(t * 1.3f) * 6f * Mathf.Clamp01(up),
                    spin,
                    Mathf.Cos(t * 1.7f) * 6f * Mathf.Clamp01(up));
                yield return null;
            }
        }

        /// <summary>
        /// Eases from wherever the cart is back to the stored pose over 0.8 s, using k = t squared
        /// so it speeds up toward the end. It then snaps exactly into place and plays the impact
        /// sound.
        /// </summary>
        private static IEnumerator Settle(Transform cart, Vector3 position, Quaternion rotation)
        {
            if (cart == null) yield break;
            var from  = cart.position;
            var turn  = cart.rotation;
            var t     = 0f;
            while (t < 1f && cart != null)
            {
                t += Time.deltaTime / 0.8f;
                var k = t * t;
                cart.position = Vector3.Lerp(from, position, k);
                cart.rotation = Quaternion.Slerp(turn, rotation, k);
                yield return null;
            }
            if (cart != null)
            {
                cart.position = position;
                cart.rotation = rotation;
                Show.Local("sfx_cart_hit", position);
            }
        }

        /// <summary>
        /// Starts 160 m out and 70 to 110 m up, then flies across center to 0.6 of that offset on
        /// the far side, at least 40 m above center. A sine arc adds up to 15 m at the midpoint.
        /// After 2.2 to 3.5 s it bursts and is destroyed.
        /// </summary>
        private static IEnumerator Comet(Vector3 center)
        {
            var from  = center + Ring(160f) + Vector3.up * UnityEngine.Random.Range(70f, 110f);
            var to    = center - (from - center) * 0.6f + Vector3.up * UnityEngine.Random.Range(40f, 70f);
            to.y = Mathf.Max(to.y, center.y + 40f);
            var comet = new GameObject("GC_CourierComet");
            comet.transform.position = from;
            var trails = new[] { "vfx_Burning", "vfx_Burning_blue", "vfx_Burning_green" };
            // The trail effect is parented to the comet object, so it follows the comet's flight.
            Show.Local(trails[UnityEngine.Random.Range(0, trails.Length)], from, Quaternion.identity, 4f, comet.transform, 20f);
            var light = comet.AddComponent<Light>();
            light.type      = LightType.Point;
            light.range     = 40f;
            light.intensity = 3f;
            light.color     = new Color(1f, 0.6f, 0.25f);
            var seconds = UnityEngine.Random.Range(2.2f, 3.5f);
            var t = 0f;
            while (t < seconds && comet != null)
            {
                t += Time.deltaTime;
                var k = t / seconds;
                comet.transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 15f;
                yield return null;
            }
            if (comet == null) yield break;
            Show.Local(SkyBlasts[UnityEngine.Random.Range(0, SkyBlasts.Length)], comet.transform.position, Quaternion.identity, 3f);
            Sounds.Play("boom_big", comet.transform.position, 0.7f, 400f, false);
            UnityEngine.Object.Destroy(comet);
        }

        /// <summary>
        /// Collects every event that has a start message, except gc_hen_raid, and maps a missing
        /// forced environment to an empty string. A Fisher-Yates shuffle then randomizes their
        /// order.
        /// </summary>
        private static List<(string text, string env)> RaidAnnouncements()
        {
            var result = new List<(string, string)>();
            if (RandEventSystem.instance != null)
                foreach (var ev in RandEventSystem.instance.m_events)
                    if (ev != null && !string.IsNullOrEmpty(ev.m_startMessage) && ev.m_name != "gc_hen_raid")
                        result.Add((ev.m_startMessage, ev.m_forceEnvironment ?? ""));
            for (var i = result.Count - 1; i > 0; i--)
            {
                var j = UnityEngine.Random.Range(0, i + 1);
                (result[i], result[j]) = (result[j], result[i]);
            }
            return result;
        }

        /// <summary>
        /// On first use, builds a screen-space overlay canvas with a very high sorting order and a
        /// full-screen Image stretched by its anchors. The Image does not catch raycasts. Each call
        /// starts its own fade, and overlapping fades all write the same Image.
        /// </summary>
        private static void Flash(Color color, float seconds)
        {
            if (flash == null)
            {
                var canvas = new GameObject("GC_CourierFlash");
                canvas.transform.SetParent(Show.Runner().transform, false);
                var c = canvas.AddComponent<Canvas>();
                c.renderMode   = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 30000;
                var go = new GameObject("Flash");
                go.transform.SetParent(canvas.transform, false);
                flash = go.AddComponent<Image>();
                flash.raycastTarget = false;
                var rect = flash.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
            Show.Runner().StartCoroutine(FadeFlash(color, seconds));
        }

        /// <summary>
        /// Alpha falls linearly from 0.85 to 0. With seconds = 0.35, it is about 0.425 after 0.175
        /// s. The Image is left fully clear at the end.
        /// </summary>
        private static IEnumerator FadeFlash(Color color, float seconds)
        {
            var t = 0f;
            while (t < seconds && flash != null)
            {
                t += Time.deltaTime;
                var c = color;
                c.a = Mathf.Lerp(0.85f, 0f, t / seconds);
                flash.color = c;
                yield return null;
            }
            if (flash != null) flash.color = Color.clear;
        }

        /// <summary>
        /// Fallback skies for raids that have no usable forced environment.
        /// </summary>
        private static readonly string[] MixEnvs = { "Misty", "Bonemass", "SnowStorm",
            "Ashlands_storm", "Mistlands_thunder", "GDKing", "Eikthyr", "GoblinKing",
            "Crypt", "DeepForest Mist", "Darklands_dark", "Twilight_SnowStorm", "Moder" };

        private static readonly string[] Fireworks =
        {
            "vfx_Firework_Rocket_Red", "vfx_Firework_Rocket_Blue", "vfx_Firework_Rocket_Green",
            "vfx_Firework_Rocket_Yellow", "vfx_Firework_Rocket_Purple", "vfx_Firework_Rocket_Cyan",
            "vfx_FireWork_ThunderStone", "vfx_FireWork_BlackCore", "vfx_FireWork_SurtlingCore"
        };

        private static readonly string[] SkyBlasts =
        {
            "fx_goblinking_meteor_hit", "fx_fader_meteor_hit", "fx_dynamite_explosion", "fx_siegebomb_explosion"
        };

        private static readonly string[] Fogs =
        {
            "vfx_ground_fog", "vfx_swamp_mist", "vfx_mistlands_mist", "vfx_darkland_groundfog"
        };

        private static readonly string[] BossCries =
        {
            "sfx_dragon_scream", "sfx_gdking_scream", "sfx_Bonemass_alert", "sfx_eikthyr_alert",
            "fx_goblinking_vo_meteors1", "sfx_frozenking_voice_scream", "sfx_fenring_howl"
        };

        private static readonly string[] Risers =
        {
            "vfx_ghost_spawn", "vfx_DraugrSpawn", "fx_summon_skeleton_spawn",
            "vfx_odin_despawn", "fx_raven_despawn"
        };
    }

    /// <summary>
    /// Die drei Wächter, die nach dem Osterei um den Wagen erscheinen.
    /// </summary>
    static class Guards
    {
        /// <summary>
        /// Tuning values. Level and Scale are used by Spawn and Apply, HealthFactor by
        /// GuardHealthPatch, and Distance is the radius of the guard spots.
        /// </summary>
        internal const int   Level        = 3;
        internal const float HealthFactor = 2f;
        internal const float DamageFactor = 2f;
        internal const float Scale        = 2.6f;
        internal const float Distance     = 12f;

        /// <summary>
        /// The length of this array sets how many spots are computed and how many guards Spawn
        /// attempts.
        /// </summary>
        internal static readonly string[] Prefabs =
            { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman" };

        /// <summary>
        /// ZDO key that marks a guard. Because it sits on the network object, Guards.Is can
        /// recognize a guard on any instance that reads the ZDO.
        /// </summary>
        internal static readonly int MarkHash =
            StringExtensionMethods.GetStableHashCode("gc_courier_guard");

        internal static readonly int RagdollScaleHash =
            StringExtensionMethods.GetStableHashCode("gc_courier_guard_ragdoll");

        /// <summary>
        /// Places one spot per prefab, 120 degrees apart at Distance from center, and sets each y
        /// to ground height. The base angle is |playerId % 360|, so playerId -725 gives 5 degrees
        /// and spots at 5, 125 and 245. Sin goes to x and Cos to z, so 0 degrees points along +z.
        /// </summary>
        internal static Vector3[] Spots(Vector3 center, long playerId)
        {
            var rotation = Mathf.Abs((float)(playerId % 360L));
            var spots = new Vector3[Prefabs.Length];
            for (var i = 0; i < spots.Length; i++)
            {
                var angle = (rotation + i * 120f) * Mathf.Deg2Rad;
                var spot = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Distance;
                if (ZoneSystem.instance != null) spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                spots[i] = spot;
            }
            return spots;
        }

        /// <summary>
        /// A missing prefab, or an instance without a Character or a valid ZNetView, is skipped.
        /// The returned list can therefore hold fewer than three ids.
        /// </summary>
        internal static List<ZDOID> Spawn(Vector3 center, long playerId)
        {
            var result = new List<ZDOID>();
            var spots  = Spots(center, playerId);
            for (var i = 0; i < Prefabs.Length; i++)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefabs[i]) : null;
                if (prefab == null) { CourierAnchor.Log.LogWarning($"Walküren-Transport: Wächter {Prefabs[i]} fehlt."); continue; }

                var spot = spots[i];
                var look = center - spot;
                look.y = 0f;
                var go    = UnityEngine.Object.Instantiate(prefab, spot + Vector3.up * 0.5f,
                    look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity);
                var humanoid = go.GetComponent<Character>();
                var view     = go.GetComponent<ZNetView>();
                if (humanoid == null || view == null || !view.IsValid()) { UnityEngine.Object.Destroy(go); continue; }

                view.GetZDO().Set(MarkHash, true);
                view.GetZDO().Set(ZDOVars.s_bossCount, true);
                humanoid.SetLevel(Level);
                // Health is filled to the maximum only after the level is set.
                humanoid.SetHealth(humanoid.GetMaxHealth());
                Apply(humanoid);

                var ai = humanoid.GetBaseAI() as MonsterAI;
                if (ai != null)
                {
                    ai.SetDespawnInDay(false);
                    ai.SetHuntPlayer(true);
                    ai.Alert();
                }
                result.Add(view.GetZDO().m_uid);
            }
            CourierAnchor.Log.LogInfo($"Walküren-Transport: {result.Count} Wächter erschienen.");
            return result;
        }

        /// <summary>
        /// Returns false for a null character, a missing or invalid view, or an unmarked ZDO.
        /// </summary>
        internal static bool Is(Character character)
        {
            var view = character != null ? character.m_nview : null;
            return view != null && view.IsValid() && view.GetZDO().GetBool(MarkHash);
        }

        /// <summary>
        /// Multiplies the current scale, so it must run once per instance. Spawn applies it right
        /// after creation, and the Awake patch covers instances whose ZDO already carries the mark.
        /// </summary>
        internal static void Apply(Character character)
        {
            character.transform.localScale *= Scale;
            character.m_boss         = true;
            character.m_dontHideBossHud = true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    static class GuardAwakePatch
    {
        static void Postfix(Character __instance)
        {
            try { if (Guards.Is(__instance)) Guards.Apply(__instance); }
            catch (Exception e) { CourierAnchor.Log.LogWarning($"Walküren-Transport: Wächter nicht eingerichtet: {e.Message}"); }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    static class GuardHealthPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original SetupMaxHealth for guards. Max health is
        /// base times level times HealthFactor, so a base of 100 at level 3 gives 600.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            if (!Guards.Is(__instance)) return true;
            __instance.SetMaxHealth(__instance.GetMaxHealthBase() * __instance.GetLevel() * Guards.HealthFactor);
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
    static class GuardDeathPatch
    {
        /// <summary>
        /// Runs before the original OnDeath and clears the boss marker that Spawn set.
        /// </summary>
        static void Prefix(Character __instance)
        {
            if (Guards.Is(__instance)) __instance.m_nview.GetZDO().Set(ZDOVars.s_bossCount, false);
        }
    }
}
