/*
 * Foes hit harder and take less damage from the local player and their tamed creatures, by a
 * factor that grows with each main-boss global key set in the world. Init binds the two settings,
 * and Percent takes the per-boss percentage from them, or in automatic mode from the highest
 * Ausgleich among running GC modules. Tick, called from KernPlugin.Update, recounts the keys every
 * two seconds into a cached count and announces increases. Factor and Active read that cached
 * count, and the two Harmony prefixes use them to scale HitData in Character.Damage and
 * Character.RPC_Damage.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Kern.Progression
{
    // Gegner werden je besiegtem Hauptboss stärker: mehr Schaden an Eigenem, weniger Schaden von Eigenem.
    internal static class BossScaling
    {
        /// <summary>
        /// Plugin GUID looked up in the Chainloader; when it is loaded, automatic mode starts from
        /// EpicLootPercent instead of 0.
        /// </summary>
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";

        internal const float EpicLootPercent = 10f;

        /// <summary>
        /// Each of these keys that is set adds one to the count, so the count ranges from 0 to 8.
        /// </summary>
        internal static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3" };

        /// <summary>
        /// When true, Percent ignores PercentPerBoss and the menu locks that sub-row.
        /// </summary>
        internal static ConfigEntry<bool> Automatic;
        internal static ConfigEntry<float> PercentPerBoss;

        /// <summary>
        /// Must run before Percent, Tick or the patches, since they dereference Automatic and
        /// PercentPerBoss; KernPlugin.Awake calls it.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            Automatic = Gc.BindSynced(config, "13 - Boss Progression", "Automatic", true, "Prozent je besiegtem Hauptboss automatisch: der höchste Ausgleichswert der laufenden GC-Mods (z. B. Tiere 5), mit EpicLoot mindestens 10, ohne erleichternde Mods 0 (wie Valheim). Aus: es gilt PercentPerBoss.");
            PercentPerBoss = Gc.BindSynced(config, "13 - Boss Progression", "PercentPerBoss", 5f, "Gegner und Bosse haben je besiegtem Hauptboss (Eikthyr, Ältester, Bonemass, Moder, Yagluth, Königin, Fader, Kall Mandefimbul) so viel Prozent mehr Leben und machen so viel mehr Schaden, addiert. Gilt nur, wenn Automatic aus ist. Es zählt der eigene Fortschritt jedes Spielers (mit World Advancement Progression seine privaten Schlüssel, mit Guilds_Progress samt Gilden-Fortschritt, ohne diese Mods die Welt).", new AcceptableValueRange<float>(0f, 100f));
        }

        /// <summary>
        /// Manual mode returns the setting, clamped to at least 0. Automatic mode starts at 10 or 0
        /// and is raised by any module whose Ausgleich is higher and which is On. Example: with the
        /// plugin present and modules at 5 and 12 both on, the result is 12; with only the 5 on, it
        /// is 10.
        /// </summary>
        internal static float Percent()
        {
            if (!Automatic.Value) return Mathf.Max(0f, PercentPerBoss.Value);
            float best = Chainloader.PluginInfos.ContainsKey(EpicLootGuid) ? EpicLootPercent : 0f;
            foreach (GcModule m in GcKern.Modules)
                if (m.Info.Ausgleich > best && m.On) best = m.Info.Ausgleich;
            return best;
        }

        /// <summary>
        /// Same choice as Percent, but returns who set the value. Empty in manual mode or when
        /// nothing beats 0. A tie does not replace, so the plugin keeps a 10 and the first module
        /// wins among equal values.
        /// </summary>
        internal static string Source()
        {
            if (!Automatic.Value) return "";
            float best = 0f;
            string name = "";
            if (Chainloader.PluginInfos.ContainsKey(EpicLootGuid)) { best = EpicLootPercent; name = "EpicLoot"; }
            foreach (GcModule m in GcKern.Modules)
                if (m.Info.Ausgleich > best && m.On)
                {
                    best = m.Info.Ausgleich;
                    string key = "gck_mod_" + m.Info.Id;
                    string loc = GcLoc.Get(key);
                    // When the lookup returns the key itself, there is no localized title and the
                    // module's Name is shown.
                    name = loc == key ? m.Info.Name : loc;
                }
            return name;
        }

        // Zahl der erledigten Hauptbosse nach den Global-Keys.
        static int count;
        /// <summary>
        /// Time.time at which the next recount is due, two seconds after the last one.
        /// </summary>
        static float nextCount;
        /// <summary>
        /// Player object the count belongs to; a different instance resets the count and the
        /// start-up window.
        /// </summary>
        static Player countedFor;
        /// <summary>
        /// Time the current player was first seen, used for the 15-second quiet period in Tick.
        /// </summary>
        static float spawnedAt;
        /// <summary>
        /// Once the quiet period has passed, this stays true for the same player.
        /// </summary>
        static bool announced;

        internal static int Count { get { return count; } }

        /// <summary>
        /// Without a local player this is 1; otherwise 1 + Percent/100 × count. Example: 5 % and 3
        /// bosses give 1.15.
        /// </summary>
        internal static float Factor
        {
            get
            {
                if (!Player.m_localPlayer) return 1f;
                return 1f + Percent() / 100f * count;
            }
        }

        /// <summary>
        /// True when hosting, or as a client once the server has reported GC info; false with no
        /// ZNet, such as in the main menu.
        /// </summary>
        internal static bool OnGcServer
        {
            get { return ZNet.instance != null && (ZNet.instance.IsServer() || GcKern.Server != null); }
        }

        /// <summary>
        /// Gates both damage patches, so with zero bosses, 0 %, no player or a non-GC server, hits
        /// stay unchanged.
        /// </summary>
        internal static bool Active
        {
            get { return count > 0 && Player.m_localPlayer != null && OnGcServer && Percent() > 0f; }
        }

        // Feind: kein Spieler, nicht zahm, nicht von Spielern beschworen und keine Übungspuppe.
        internal static bool IsFoe(Character character)
        {
            if (character == null || character.IsPlayer() || character.IsTamed()) return false;
            // Players and PlayerSpawned factions are never foes; in every other faction only the
            // training dummy is excluded.
            switch (character.GetFaction())
            {
                case Character.Faction.Players:
                case Character.Faction.PlayerSpawned:
                    return false;
                default:
                    return character.GetFaction() != Character.Faction.TrainingDummy;
            }
        }

        // Zählt nur, was am eigenen Spiel hängt: der Spieler selbst und seine zahmen Tiere.
        internal static bool Ours(Character character)
        {
            if (character == null) return false;
            if (character == Player.m_localPlayer) return true;
            ZNetView nview = character.m_nview;
            return !character.IsPlayer() && character.IsTamed() && nview != null && nview.IsValid() && nview.IsOwner();
        }

        /// <summary>
        /// Returns 0 while ZoneSystem does not exist yet.
        /// </summary>
        static int CountBosses()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return 0;
            int n = 0;
            foreach (string key in BossKeys)
                if (zs.GetGlobalKey(key)) n++;
            return n;
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Clearing countedFor makes the next player object start fresh.
            if (player == null) { countedFor = null; count = 0; return; }
            float now = Time.time;
            // A new player is counted at once without any message, and the next recount waits two
            // seconds.
            if (player != countedFor)
            {
                countedFor = player;
                spawnedAt = now;
                announced = false;
                count = CountBosses();
                nextCount = now + 2f;
                return;
            }
            if (now < nextCount) return;
            nextCount = now + 2f;
            int bosses = CountBosses();
            // No announcement until 15 s after the player was first seen; after that, announced
            // keeps this true.
            bool pastStartup = announced || now - spawnedAt > 15f;
            // Only increases are announced; a drop just updates count silently.
            if (bosses > count && pastStartup && OnGcServer)
            {
                float pro = Percent();
                if (pro > 0f)
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, GcLoc.Get("gcbp_stronger", Mathf.RoundToInt(pro * (bosses - count)).ToString(), Mathf.RoundToInt(pro * bosses).ToString()));
            }
            announced = pastStartup;
            count = bosses;
        }

        /// <summary>
        /// Menu note: with a player, the percent, the boss count and the total; otherwise only the
        /// rule with the percent. The source is appended when Source is not empty.
        /// </summary>
        internal static string Note()
        {
            string pct = Mathf.RoundToInt(Percent()).ToString();
            string now = Player.m_localPlayer ? GcLoc.Get("gcsv_bossscale_now", pct, count.ToString(), Mathf.RoundToInt(Percent() * count).ToString()) : GcLoc.Get("gcsv_bossscale_rule", pct);
            string source = Source();
            return source.Length > 0 ? now + " " + GcLoc.Get("gck_bossscale_source", source) : now;
        }
    }

    // Schaden von Eigenem an Feinden sinkt um den Faktor, Schaden von Feinden an Eigenem steigt um ihn.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class BossScalingDealtPatch
    {
        /// <summary>
        /// A hit from our side on a foe is divided by Factor: with 1.2, it is multiplied by about
        /// 0.833. The attacker != __instance check leaves self-hits alone.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !BossScaling.Active || !BossScaling.IsFoe(__instance)) return;
            Character attacker = hit.GetAttacker();
            if (attacker && attacker != __instance && BossScaling.Ours(attacker))
                hit.ApplyModifier(1f / BossScaling.Factor);
        }
    }

    /// <summary>
    /// The reverse case, patched on RPC_Damage: a foe's hit on the player or an owned tamed
    /// creature is multiplied by Factor.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class BossScalingTakenPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !BossScaling.Active || !BossScaling.Ours(__instance)) return;
            Character attacker = hit.GetAttacker();
            if (attacker && attacker != __instance && BossScaling.IsFoe(attacker))
                hit.ApplyModifier(BossScaling.Factor);
        }
    }
}
