using System;
using System.Collections.Generic;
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
    // Wo eine Mod läuft.
    public enum GcSeite
    {
        Spieler,
        ServerOptional,
        Alle,
    }

    // Angaben, mit denen sich eine Mod am Kern anmeldet.
    public sealed class GcModInfo
    {
        public string Id = "";
        public string Guid = "";
        public string Name = "";
        public string Version = "";
        public int Stufe = 1;
        public GcSeite Seite;

        public string[] Braucht = System.Array.Empty<string>();

        // Partner-Mods; fehlt einer, wird das beim Start gemeldet.
        public string[] Partner = System.Array.Empty<string>();

        public string[] Fremd = System.Array.Empty<string>();

        // Alte *.cfg, die beim ersten Start mit eigener Konfiguration ausgewertet werden,
        // getrennt durch ; oder ,.
        public string AlteConfig = "";

        // Prozent je besiegtem Hauptboss, die diese Mod als Ausgleich vorgibt.
        public float Ausgleich;
    }

    // Was der Server meldet: die Stufe seiner Mods und ihre Guids.
    public sealed class GcServerInfo
    {
        public int Stufe;
        public HashSet<string> Guids = new HashSet<string>(StringComparer.Ordinal);
    }

    // Eine am Kern angemeldete Mod.
    public sealed class GcModule
    {
        // Eigener Schalter der Mod; ohne ihn gilt sie als an.
        public Func<bool> IsOn;

        /// <summary>
        /// The names of parts whose error has already been logged, so that Guard logs each part
        /// only once.
        /// </summary>
        readonly HashSet<string> reported = new HashSet<string>();

        internal GcModule(BepInEx.BaseUnityPlugin plugin, ManualLogSource log, GcModInfo info, bool freshConfig)
        {
            Plugin = plugin;
            Log = log;
            Info = info;
            FreshConfig = freshConfig;
        }

        public BepInEx.BaseUnityPlugin Plugin { get; }
        public ManualLogSource Log { get; }
        public GcModInfo Info { get; }
        public ConfigFile Config { get { return Plugin.Config; } }
        // Lag bei der Registrierung schon die Konfigurationsdatei da? Dann nicht der erste Start.
        public bool FreshConfig { get; }

        // Spieler: die eigene Stufe darf nicht hoeher sein als der Server erlaubt.
        public bool Allowed { get { return GcKern.Allowed(Info); } }

        public bool OnServer { get { return GcKern.ServerHas(Info.Guid); } }

        public bool On
        {
            get
            {
                // Allowed is checked first, so IsOn is only called for permitted mods. An
                // exception in IsOn counts as off.
                try { return Allowed && (IsOn == null || IsOn()); }
                catch { return false; }
            }
        }

        public GcMenuGroup MenuGroup(Func<string, string> text, string titleKey = null) { return GcKern.MenuGroup(this, text, titleKey); }

        // Einstellungen der bisherigen eigenen Konfigurationsdatei erben: Name fuer Name, so
        // wie sie drinstehen, nur Werte, die die Mod auch kennt. Einmal beim ersten Start,
        // unter dem richtigen Namen, dauerhaft gespeichert.
        public void TakeOverOldSettings()
        {
            // This runs only when no config file of our own existed before registration and an old
            // file name is given. Later starts do nothing.
            if (!FreshConfig || Info.AlteConfig.Length == 0) return;
            foreach (string part in Info.AlteConfig.Split(new[] { ';', ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, name);
                if (!System.IO.File.Exists(path)) continue;
                // Saving after every change is turned off during the import and restored
                // afterwards, also on error, so one Save writes everything at the end.
                bool save = Config.SaveOnConfigSet;
                try
                {
                    var values = GcCfgFile.Read(path);
                    int taken = 0;
                    Config.SaveOnConfigSet = false;
                    // The keys are copied with ToList because setting values can change the
                    // collection. Only settings the mod has bound are taken over, and unknown keys
                    // in the old file are ignored.
                    foreach (var def in Config.Keys.ToList())
                    {
                        string serialized;
                        if (!values.TryGetValue(GcCfgFile.Key(def.Section, def.Key), out serialized)) continue;
                        var entry = Config[def];
                        string before = entry.GetSerializedValue();
                        entry.SetSerializedValue(serialized);
                        // taken counts only values that differ from the current value after the
                        // set, which on a first start is the default.
                        if (entry.GetSerializedValue() != before) taken++;
                    }
                    Config.SaveOnConfigSet = save;
                    Config.Save();
                    Log.LogInfo("Einstellungen aus " + name + " übernommen: " + taken + " Werte weichen vom Standard ab.");
                }
                catch (Exception e)
                {
                    Config.SaveOnConfigSet = save;
                    Log.LogWarning("Einstellungen aus " + name + " konnten nicht übernommen werden: " + e.Message);
                }
            }
        }

        // Ein Fehler in einem Teil wird je Teil einmal gemeldet; der Rest der Mod läuft weiter.
        public void Guard(string part, Action action)
        {
            try { action(); }
            catch (Exception e) { if (reported.Add(part)) Log.LogWarning(part + ": " + e); }
        }

        public bool Has(string id) { return GcKern.ModLoaded(id); }
    }
}
