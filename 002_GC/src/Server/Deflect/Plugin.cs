/*
 * Filters which projectiles may be thrown back and computes the velocity to send one toward a
 * target under gravity. Init binds the options. When a projectile hits a player whose character
 * another peer owns, the Projectile.OnHit prefix sends that owner the projectile's prefab name and
 * velocity over a routed RPC. GameStartPatch registers that RPC, and OnInfo stores what arrives
 * together with its arrival time. Init must run before On or IsSolid are read. Loading a plugin
 * with the Guid constant turns the feature off and skips the RPC registration.
 */
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using GC.Shared;

namespace GC.Server.Deflect
{
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_deflect";
        public const string ModName = "GC_Deflect";
        public const string Version = "1.0.0";

        /// <summary>
        /// Copied from ServerContext.Log in Init, so ServerContext.Log has to be set before Init
        /// runs; it is null until then.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> DamageFactor;
        internal static ConfigEntry<float> FallbackSpeed;
        internal static ConfigEntry<string> ExtraAllowed;
        internal static ConfigEntry<string> NeverList;
        internal static ConfigEntry<bool> DeflectArrows;
        internal static ConfigEntry<bool> LogProjectiles;

        /// <summary>
        /// True when BepInEx has loaded a plugin whose GUID equals Guid; On is then false and
        /// GameStartPatch registers no RPC.
        /// </summary>
        internal static bool Blocked
        {
            get { return Chainloader.PluginInfos.ContainsKey(Guid); }
        }

        internal static bool On { get { return Enabled.Value && !Blocked; } }

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ServerContext.Log;
            Enabled = Gc.BindSynced(Config, "3 - Deflect", "Enabled", true,
                "Funktion ein- oder ausschalten (wird vom Server vorgegeben, auch im Menü GC Option).");
            DamageFactor = Gc.BindSynced(Config, "3 - Deflect", "DamageFactor", 1.0f,
                "Schaden des zurückgeworfenen Geschosses relativ zum Originalschaden.", new AcceptableValueRange<float>(0f, 5f));
            FallbackSpeed = Gc.BindSynced(Config, "3 - Deflect", "FallbackSpeed", 25f,
                "Fluggeschwindigkeit in m/s, falls die Originalgeschwindigkeit unbekannt ist.", new AcceptableValueRange<float>(5f, 80f));
            ExtraAllowed = Gc.BindSynced(Config, "3 - Deflect - Filter", "AlwaysDeflect", "",
                "Kommagetrennte Geschoss-Prefabs, die immer zurückgeworfen werden (auch wenn sie nicht als fest erkannt werden).");
            NeverList = Gc.BindSynced(Config, "3 - Deflect - Filter", "NeverDeflect", "",
                "Kommagetrennte Geschoss-Prefabs, die nie zurückgeworfen werden.");
            DeflectArrows = Gc.BindSynced(Config, "3 - Deflect - Filter", "DeflectArrows", true,
                "Pfeile und Bolzen immer zurückwerfen, auch mit Feuer, Gift oder Frost (Bogen- und Armbrust-Schüsse).");
            LogProjectiles = Gc.Bind(Config, "3 - Deflect - Debug", "LogProjectiles", false,
                "Bei jeder perfekten Parade gegen ein Geschoss den Prefab-Namen ins Log schreiben (für die Filterlisten).");
        }

        // Geschoss gilt als fest, wenn es ein physisches Geschoss ist (mindestens ein
        // physischer Schaden > 0, kein Feuer/Gift/Frost/Status) oder in der Extraliste genannt.
        internal static bool IsSolid(Projectile projectile, string prefabName, Skills.SkillType skill)
        {
            // The first match wins, in this order: NeverDeflect, AlwaysDeflect, the arrow rule,
            // then the damage test. A prefab named in both lists is never deflected. Both lists
            // are parsed again on every call, so edited values apply at once.
            var never = Gc.ParseList(NeverList.Value);
            if (never.Contains(prefabName)) return false;
            if (Gc.ParseList(ExtraAllowed.Value).Contains(prefabName)) return true;

            // Pfeile und Bolzen aus Bogen/Armbrust immer zurückwerfen, auch wenn sie ein
            // Statuseffekt tragen (Feuerpfeil, Giftpfeil, Frostpfeil, ...)
            if (DeflectArrows.Value && (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows))
                return true;

            // Example: pierce 20 with no status effect gives true; pierce 20 with fire 5 gives
            // false; a projectile without any physical damage gives false.
            var dmg = projectile.m_damage;
            bool hasElemental = dmg.m_fire > 0f || dmg.m_frost > 0f || dmg.m_lightning > 0f ||
                                dmg.m_poison > 0f || dmg.m_spirit > 0f;
            bool hasPhysical = dmg.m_blunt > 0f || dmg.m_slash > 0f || dmg.m_pierce > 0f ||
                               dmg.m_chop > 0f || dmg.m_pickaxe > 0f;
            return hasPhysical && !hasElemental && string.IsNullOrEmpty(projectile.m_statusEffect);
        }

        // Flacher Abschusswinkel der Wurfparabel zum Ziel; ohne Lösung 45°.
        internal static Vector3 Aim(Vector3 from, Vector3 to, float speed, float gravity)
        {
            var toTarget = to - from;
            var horizontal = new Vector3(toTarget.x, 0f, toTarget.z);
            float dy = toTarget.y;

            // With no gravity, or with the target almost straight above or below, the shot flies
            // in a straight line at the given speed.
            if (gravity <= 0.01f || horizontal.magnitude < 0.1f)
                return toTarget.normalized * speed;

            float dist = horizontal.magnitude;
            float s2 = speed * speed;
            // This is the lower, flatter root of tan θ = (v² ± √(v⁴ − g(g·x² + 2·y·v²)))/(g·x).
            // Example: speed 10, gravity 10, distance 5, dy 0 gives disc 10000 − 2500 = 7500 and
            // tan θ = (100 − 86.6)/50 ≈ 0.268, so θ ≈ 15°. A negative disc means the target is out
            // of reach at this speed, and 45° is used instead.
            float disc = s2 * s2 - gravity * (gravity * dist * dist + 2f * dy * s2);
            float angle = disc < 0f ? Mathf.PI / 4f : Mathf.Atan((s2 - Mathf.Sqrt(disc)) / (gravity * dist));

            // Because cos² + sin² = 1, the result always has length speed; in the example it is
            // about 9.66 horizontal and 2.59 up.
            return (horizontal.normalized * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)) * speed;
        }
    }

    // Trifft ein Geschoss einen fremden Spieler, bekommt dessen Client per RPC
    // Prefab-Namen und Geschwindigkeit des Geschosses.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    internal static class ProjectileOnHitPatch
    {
        internal const string Rpc = "GC_Deflect_Info";
        internal static string RemotePrefab = "";
        internal static UnityEngine.Vector3 RemoteVelocity;
        internal static float RemoteTime = -10f;
        /// <summary>
        /// The projectile whose OnHit is running. Prefix sets it before any early return, so it is
        /// set for every hit, and it is null outside that call.
        /// </summary>
        internal static Projectile Current;

        private static void Prefix(Projectile __instance, Collider collider)
        {
            Current = __instance;
            if (!Deflect.Plugin.On || collider == null || ZRoutedRpc.instance == null) return;
            var hit = Projectile.FindHitObject(collider);
            var player = hit != null ? hit.GetComponent<Player>() : null;
            if (player == null || player == Player.m_localPlayer || player.m_nview == null || !player.m_nview.IsValid()) return;
            long owner = player.m_nview.GetZDO().GetOwner();
            // Sends only when another peer owns the hit player's ZDO; owner 0 means the ZDO has no
            // owner, and nothing is sent.
            if (owner != 0 && owner != ZNet.GetUID())
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, Rpc,
                    Utils.GetPrefabName(__instance.gameObject), __instance.m_vel);
        }

        /// <summary>
        /// A Harmony finalizer runs even when OnHit throws, so Current cannot stay set after the
        /// call.
        /// </summary>
        private static void Finalizer() { Current = null; }

        /// <summary>
        /// Runs on the client that owns the hit player and keeps only the latest info. It stamps
        /// the info with Time.time so readers can judge its age; RemoteTime is −10 until the first
        /// message arrives.
        /// </summary>
        internal static void OnInfo(long sender, string prefab, UnityEngine.Vector3 velocity)
        {
            RemotePrefab = prefab;
            RemoteVelocity = velocity;
            RemoteTime = Time.time;
        }
    }

    // Registriert den RPC beim Spielstart.
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class GameStartPatch
    {
        private static void Postfix()
        {
            // The generic arguments string and Vector3 match the order in which Prefix sends its
            // values, so the two sides must change together.
            if (Deflect.Plugin.Blocked) return;
            ZRoutedRpc.instance.Register<string, UnityEngine.Vector3>(
                ProjectileOnHitPatch.Rpc, ProjectileOnHitPatch.OnInfo);
        }
    }
}
