/*
 * BepInEx entry point of the kernel. Awake registers the kernel as a Stufe-0 module, binds its own
 * settings and those of ModCheck and BossScaling, imports old settings, and creates the menu. It
 * then passes each type of the assembly to Harmony and fills the kernel's menu group. Start logs
 * blocked entries, registers Kern.VPlusOptions with the menu when not headless, and reports
 * missing partners. Update drives the hotkey, the menu and BossScaling.Tick on non-headless
 * instances.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Shared
{
    // Das Plugin des Kerns: eigene Einstellungen, das GC-Menü und die Boss-Skalierung.
    [BepInPlugin(GcKern.Guid, GcKern.Name, GcKern.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.deeptip", BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("sollavex.gc_server")]
    [BepInIncompatibility("sollavex.gc_client")]
    [BepInIncompatibility("sollavex.valheimplusplus")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class KernPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;
        internal static GcMenu Menu;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;

        private void Awake()
        {
            Log = Logger;
            // Registered before GcLoc.Init and the binds, so FreshConfig reflects whether the file
            // existed at startup.
            Module = GcKern.Register(this, Logger, new GcModInfo
            {
                Id = "kern", Guid = GcKern.Guid, Name = GcKern.Name, Version = GcKern.Version,
                Stufe = 0, Seite = GcSeite.Spieler, AlteConfig = "sollavex.gc_server.cfg",
            });
            GcLoc.Init(GcKern.Name, Logger);
            // The range is 0–5; 0 lets ServerStufe use the server's reported value.
            GcKern.StufeSetting = Gc.BindSynced(Config, "1 - Server", "SpielerStufe", 0,
                "Bis zu welcher Stufe Mods, die nur beim Spieler laufen, auf diesem Server wirken dürfen (1 Sehr Vanilla, 2 Vanilla, 3 Vanilla+, 4 GC leicht, 5 GC). 0 = automatisch: die höchste Stufe der GC-Mods auf dem Server.", new AcceptableValueRange<int>(0, 5));
            Kern.ModCheck.Plugin.Init(Config);
            Kern.Progression.BossScaling.Init(Config);
            MenuKey = Config.Bind("2 - Menue", "Taste", KeyboardShortcut.Empty,
                "Taste für das Menü GC Option, im Hauptmenü und im Spiel (nicht im Chat oder in der Konsole). Leer = nur über den Knopf.");
            // Runs after every Bind, because only keys already in Config.Keys receive old values.
            Module.TakeOverOldSettings();
            Menu = new GcMenu(Log, GcMenu.UiText(""), true);
            Harmony harmony = new Harmony(GcKern.Guid);
            // Each type is patched in its own try, so a failing class is logged and the others
            // still apply.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(KernPlugin).Assembly))
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Patch " + type.FullName + " nicht eingespielt, diese Funktion fehlt: " + e); }
            }
            // The percent sub-row is locked while Automatic is true and shows the
            // gck_bossscale_auto_locked text; the stufe row steps by 1.
            Module.MenuGroup(KernText).Main("stufe", GcKern.StufeSetting, null, "", StufeNote, 1)
                .Main("bossscale", Kern.Progression.BossScaling.Automatic, null, "", Kern.Progression.BossScaling.Note)
                .Sub("bossscale_percent", Kern.Progression.BossScaling.PercentPerBoss, 1, " %", null, "", null,
                    () => Kern.Progression.BossScaling.Automatic.Value, () => GcLoc.Get("gck_bossscale_auto_locked"))
                .Main("modcheck", Kern.ModCheck.Plugin.Enabled, () => Kern.ModCheck.Plugin.Blocked, "GC_ModCheck")
                .Sub("modcheck_failure", Kern.ModCheck.Plugin.ShowOnFailure)
                .Sub("modcheck_join", Kern.ModCheck.Plugin.ShowOnJoinIfMissing)
                .Main("menukey", MenuKey);
            Log.LogInfo(GcKern.Name + " " + GcKern.Version + " geladen.");
        }

        // Texte des Kerns: erst der gck_-Schlüssel, sonst der alte gcsv_-Schlüssel.
        static string KernText(string key)
        {
            string value = GcLoc.Get("gck_" + key);
            // Falls back to the gcsv_ key when the gck_ lookup returns its key unchanged.
            return value == "gck_" + key ? GcLoc.Get("gcsv_" + key) : value;
        }

        // Aktuelle Stufe: als Client die des Servers, sonst die eigene Einstellung oder die hoechste der eigenen Mods.
        static string StufeNote()
        {
            ZNet net = ZNet.instance;
            // As a client, this uses ServerStufe. Otherwise it uses a setting above 0, or else the
            // highest local module Stufe, at least 1.
            int stufe = net != null && !net.IsServer() ? GcKern.ServerStufe
                : (GcKern.StufeSetting?.Value ?? 0) > 0 ? GcKern.StufeSetting.Value : Math.Max(1, GcKern.HighestLocalStufe);
            // 6 is ServerStufe's no-limit value, so it gets the "free" text instead of a level
            // name.
            return stufe >= 6 ? GcLoc.Get("gck_stufe_now_free") : GcLoc.Get("gck_stufe_now", stufe, GcKern.StufeName(stufe));
        }

        private void Start()
        {
            Menu.LogBlocked();
            if (!Gc.IsHeadless) Module.Guard("ValheimPlus im Menü", () => Kern.VPlusOptions.Register(Menu));
            // Partner ids are short names; ModLoaded adds the GC GUID prefix.
            foreach (GcModule m in GcKern.Modules)
                foreach (string partner in m.Info.Partner)
                    if (!GcKern.ModLoaded(partner)) Log.LogInfo(m.Info.Name + ": Partner sollavex.gc." + partner + " fehlt, die Mod läuft ohne dessen Teil.");
        }

        private void Update()
        {
            // Headless instances skip the hotkey, the menu and boss counting.
            if (Gc.IsHeadless) return;
            // Each step has its own Guard, so a failure is logged once per part and the other
            // steps keep running.
            Module.Guard("Menü-Taste", () => Menu.CheckHotkey());
            Module.Guard("Menü", () => Menu.Update());
            Module.Guard("Boss-Fortschritt", Kern.Progression.BossScaling.Tick);
        }
    }
}
