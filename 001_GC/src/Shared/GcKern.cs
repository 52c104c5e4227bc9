/*
 * Registry shared by the GC modules. Register records each plugin as a GcModule and hooks its
 * assembly into GcLoc and GcDeepTip. ServerStufe and ServerHas read the Server info the host
 * reports, and Allowed combines them with a module's Seite and Stufe to decide whether it may act.
 * Section and MenuGroup create one menu section per Stufe, lazily and cached, inside
 * KernPlugin.Menu, which must already exist when they are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
    // Der gemeinsame Kern der GC-Mods: Anmeldung, Stufen und Menüabschnitte.
    public static class GcKern
    {
        public const string Guid = "sollavex.gc.kern";
        public const string Name = "GC_Kern";
        public const string Version = "1.3.0";
        /// <summary>
        /// ModLoaded prepends this to short ids such as partner names.
        /// </summary>
        public const string GuidPrefix = "sollavex.gc.";

        // Bis zu welcher Stufe Mods, die nur beim Spieler laufen, auf einem Server wirken
        // dürfen. 0 (Standard) = die Stufe des Servers.
        internal static ConfigEntry<int> StufeSetting;

        /// <summary>
        /// Read-only view in registration order; BossScaling and KernPlugin.Start iterate it.
        /// </summary>
        public static IReadOnlyList<GcModule> Modules { get { return modules; } }

        // Was der Server meldet; null, solange nichts gemeldet ist.
        public static GcServerInfo Server { get; internal set; }

        public static GcModule Register(BepInEx.BaseUnityPlugin plugin, ManualLogSource log, GcModInfo info)
        {
            // Checked before anything saves the file, so FreshConfig tells TakeOverOldSettings
            // whether this is a first start.
            bool fresh = !File.Exists(plugin.Config.ConfigFilePath);
            var module = new GcModule(plugin, log, info, fresh);
            modules.Add(module);
            // The kernel's own assembly is skipped here because KernPlugin.Awake calls GcLoc.Init
            // for it.
            if (plugin.GetType().Assembly != typeof(GcKern).Assembly)
                GcLoc.AddAssembly(plugin.GetType().Assembly, info.Name, log);
            GcDeepTip.RegisterMod(plugin.GetType().Assembly, plugin.GetType().Namespace ?? "", info.Name);
            log.LogInfo(info.Name + " " + info.Version + " angemeldet: Stufe " + info.Stufe + ", " + SeiteText(info.Seite) + ".");
            return module;
        }

        public static bool IsLoaded(string guid) { return Chainloader.PluginInfos.ContainsKey(guid); }
        public static bool ModLoaded(string id) { return IsLoaded(GuidPrefix + id); }

        // Fuer GC_Kern selbst: "höchste eigene Stufe", wenn der Spieler 0 laesst.
        public static int HighestLocalStufe
        {
            // 0 when no module is registered.
            get { return modules.Count == 0 ? 0 : modules.Max(m => m.Info.Stufe); }
        }

        // Stufe auf dem verbundenen Server: die eigene Einstellung, bei 0 die des Servers.
        // Ohne Server, als Server oder ohne Meldung 6.
        public static int ServerStufe
        {
            get
            {
                ZNet net = ZNet.instance;
                // 6 is above the setting's maximum of 5, so every Stufe passes Allowed while
                // hosting, offline or before the server has reported.
                if (net == null || net.IsServer() || Server == null) return 6;
                int setting = StufeSetting?.Value ?? 0;
                // Example: with the setting at 0, a reported 3 gives 3, and a reported 0 gives 1.
                return setting > 0 ? setting : Math.Max(1, Server.Stufe);
            }
        }

        internal static bool Allowed(GcModInfo info)
        {
            // Checked in order: modules for all sides or Stufe 0 always pass. ServerOptional
            // passes when the server runs it. Otherwise the Stufe must not exceed ServerStufe, so
            // Stufe 4 against server 3 is refused.
            if (info.Seite == GcSeite.Alle || info.Stufe <= 0) return true;
            if (info.Seite == GcSeite.ServerOptional && ServerHas(info.Guid)) return true;
            return info.Stufe <= ServerStufe;
        }

        // Läuft die Mod mit dieser Guid auf dem Server?
        internal static bool ServerHas(string guid)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // The host checks its own loaded plugins; a client uses the reported GUIDs and gets
            // false before any report.
            if (net.IsServer()) return IsLoaded(guid);
            return Server != null && Server.Guids.Contains(guid);
        }

        public static string StufeName(int stufe)
        {
            return GcLoc.Get("gck_stufe" + stufe);
        }

        public static string SeiteText(GcSeite seite)
        {
            switch (seite)
            {
                case GcSeite.Spieler: return "nur Spieler";
                case GcSeite.ServerOptional: return "Spieler, Server optional";
                default: return "Server und alle Spieler";
            }
        }

        // Menüabschnitt je Stufe: der Kern (Stufe 0) mit Reihenfolge 90, sonst Stufe mal 10.
        internal static GcMenuSection Section(int stufe)
        {
            GcMenuSection section;
            if (!sections.TryGetValue(stufe, out section))
            {
                string id = stufe == 0 ? "gc_kern" : "gc_stufe" + stufe;
                // Stufe 1–5 sort at 10–50, and the kernel at 90 comes after them.
                int order = stufe == 0 ? 90 : stufe * 10;
                // Row texts come from "gck_kern_<key>" for the kernel and "gck_stufe<n>_<key>"
                // otherwise.
                section = KernPlugin.Menu.Section(id, order, key => GcLoc.Get(stufe == 0 ? "gck_kern_" + key : "gck_stufe" + stufe + "_" + key), Guid);
                sections[stufe] = section;
            }
            return section;
        }

        internal static GcMenuGroup MenuGroup(GcModule module, Func<string, string> text, string ownTitleKey = null)
        {
            GcModInfo info = module.Info;
            string titleKey = ownTitleKey ?? "gck_mod_" + info.Id;
            Func<string> title = delegate()
            {
                string own = GcLoc.Get(titleKey);
                // Falls back to the module's Name when the title lookup returns its own key.
                return own == titleKey ? info.Name : own;
            };
            // The allowed delegate reads module.Allowed on every call, so the menu follows the
            // current server state.
            GcMenuGroup group = Section(info.Stufe).Group(titleKey, title, text, info.Guid, () => module.Allowed);
            group.ModId = info.Id;
            return group;
        }

        public static readonly string[] OldPackages = { "sollavex.gc_server", "sollavex.gc_client", "sollavex.valheimplusplus" };

        static readonly List<GcModule> modules = new List<GcModule>();
        static readonly Dictionary<int, GcMenuSection> sections = new Dictionary<int, GcMenuSection>();
    }
}
