/*
 * Builds a catalog of BepInEx plugins from lists that a preloader leaves in AppDomain data,
 * combined with the Chainloader's own results, and keeps a set of GUIDs to switch off at the next
 * start in a text file. The catalog and that wanted set are both built lazily on first access and
 * shared by every method here. Switching a mod off or on spreads along hard dependencies, and then
 * Save writes the set; if a write fails, the in-memory set is put back. Profiles are further GUID
 * lists in a subfolder that can be saved, applied, moved aside or exported as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GC.Kern
{
    // GC_Option: schaltet beim naechsten Start ALLE Mods ab, die im Menü „GC Option" als aus markiert
    // werden. Funktioniert nur mit aktivem Preloader (Liste aus.txt); ohne ihn wird nichts geschaltet.
    internal static class ModSwitch
    {
        /// <summary>
        /// Loaded and Failed come from the Chainloader, Off from the preloader's skipped list, and
        /// OtherProcess, NotLoaded or Failed from NotLoaded for the remaining plugins.
        /// </summary>
        internal enum State { Loaded, Failed, Off, OtherProcess, NotLoaded }

        internal sealed class Mod
        {
            /// <summary>
            /// Location stays empty when the plugin has none, and FindPackage then skips the folder
            /// search.
            /// </summary>
            public string Guid = "", Name = "", Version = "", Location = "";
            public State State;
            /// <summary>
            /// Set only in BuildCatalog; protected mods are ignored by SetOff, IsWantedOff,
            /// WithDependents and Known.
            /// </summary>
            public bool Protected;
            public string Reason = "";            // Ladefehler oder Hinweis, sonst leer
            public string Package = "";           // Ordner unter BepInEx/plugins, Mod-Verwaltung
            public string PackageVersion = "", Namespace = "", PackageName = "";
            /// <summary>
            /// Every dependency walk here (SetOff, WithDependents, Protected, Dependents,
            /// MissingDeps) follows these GUIDs and nothing else.
            /// </summary>
            public string[] HardDeps = Array.Empty<string>();   // BepInDependency mit Flag HardDependency
            /// <summary>
            /// Lowercased name, GUID and package folder joined with single spaces, so one substring
            /// test covers all three.
            /// </summary>
            public string Search = "";
        }

        // Eine gespeicherte Mod-Zusammenstellung, je eine .txt unter config/GC_Kern/profile,
        // eine GUID je Zeile.
        internal sealed class Profile
        {
            public string Name = "";              // Dateiname ohne .txt
            public string File = "";              // voller Pfad
            public HashSet<string> Off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keys into AppDomain data that are only read here; whether DataFile holds a string
        /// decides PatcherActive.
        /// </summary>
        const string DataAll = "GC.ModSchalter.All";
        const string DataSkipped = "GC.ModSchalter.Skipped";
        const string DataProtected = "GC.ModSchalter.Protected";
        const string DataFile = "GC.ModSchalter.File";
        const string KernGuid = "sollavex.gc.kern";

        static List<Mod> catalog;
        /// <summary>
        /// Null until Wanted is first read; a failed Save and a failed ApplyProfile replace it.
        /// </summary>
        static HashSet<string> wanted;
        /// <summary>
        /// Filled by BuildCatalog, so it stays empty until Catalog has been built once.
        /// </summary>
        static HashSet<string> skippedAtStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Nur wenn der Preloader die Liste bereitgestellt hat, wirkt das Schalten beim naechsten Start.
        internal static bool PatcherActive => AppDomain.CurrentDomain.GetData(DataFile) is string;
        internal static string Folder => Path.Combine(Paths.ConfigPath, "GC_Kern");
        /// <summary>
        /// Uses the preloader's path when it provided one; otherwise aus.txt in Folder.
        /// </summary>
        static string ListFile => AppDomain.CurrentDomain.GetData(DataFile) as string ?? Path.Combine(Folder, "aus.txt");
        static string ProfileFolder => Path.Combine(Folder, "profile");

        // Fuer die Mod-Verwaltung im Menü, wer ist da und in welchem Zustand
        internal static IReadOnlyList<Mod> Catalog => catalog ?? (catalog = BuildCatalog());

        /// <summary>
        /// A protected mod counts as on even if its GUID is in the list.
        /// </summary>
        internal static bool IsWantedOff(Mod mod) => !mod.Protected && Wanted.Contains(mod.Guid);
        /// <summary>
        /// Linear, case-insensitive scan that returns null for an unknown GUID.
        /// </summary>
        internal static Mod Find(string guid) => Catalog.FirstOrDefault(m => string.Equals(m.Guid, guid, StringComparison.OrdinalIgnoreCase));

        // Weicht die gewünschte Liste von der beim Start ausgelassenen ab, braucht es einen Neustart
        internal static bool RestartNeeded
        {
            get
            {
                if (!PatcherActive) return false;
                // Reading Catalog first also fills skippedAtStart, which the comparison below
                // needs.
                var active = new HashSet<string>(Catalog.Where(m => !m.Protected).Select(m => m.Guid), StringComparer.OrdinalIgnoreCase);
                active.IntersectWith(Wanted);          // nur Mods, die der naechste Start ueberhaupt kennt
                // Example: wanted {a, b} with b not installed and skipped {a} leaves active {a},
                // so no restart is needed; wanted {a, c} with c installed gives {a, c}, so a
                // restart is needed.
                return !active.SetEquals(skippedAtStart);
            }
        }

        static List<Mod> BuildCatalog()
        {
            // Runs the one-time import before the catalog is assembled.
            ImportModMenu();
            var data = AppDomain.CurrentDomain;
            // Missing preloader data becomes empty lists, so without the preloader only
            // Chainloader plugins appear.
            var all = data.GetData(DataAll) as List<PluginInfo> ?? new List<PluginInfo>();
            var skipped = data.GetData(DataSkipped) as List<PluginInfo> ?? new List<PluginInfo>();
            skippedAtStart = new HashSet<string>(skipped.Select(info => info.Metadata.GUID), StringComparer.OrdinalIgnoreCase);
            var byGuid = new Dictionary<string, Mod>(StringComparer.OrdinalIgnoreCase);

            void Add(PluginInfo info, State state, string reason)
            {
                string guid = info.Metadata.GUID;
                // The first Add for a GUID wins, so the loop order below sets the priority:
                // loaded, then skipped, then the rest.
                if (byGuid.ContainsKey(guid)) return;
                var mod = new Mod
                {
                    Guid = guid, Name = info.Metadata.Name, Version = info.Metadata.Version.ToString(), Location = info.Location ?? "",
                    State = state, Reason = reason,
                    HardDeps = info.Dependencies.Where(x => (x.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).Select(x => x.DependencyGUID).ToArray(),
                };
                FindPackage(mod);
                mod.Search = string.Join(" ", new[] { mod.Name, mod.Guid, mod.Package }).ToLowerInvariant();
                byGuid[guid] = mod;
            }

            foreach (var loaded in Chainloader.PluginInfos.Values)
                Add(loaded, loaded.Instance != null ? State.Loaded : State.Failed, "");
            foreach (var off in skipped) Add(off, State.Off, "");
            // Was weder geladen wurde noch ausgelassen war, gehört zu einem anderen Prozess oder scheiterte
            foreach (var info in all)
                if (!byGuid.ContainsKey(info.Metadata.GUID))
                {
                    var (state, reason) = NotLoaded(info);
                    Add(info, state, reason);
                }

            // Geschützte Mods nennt der Preloader, sonst Kern samt seiner harten Abhängigkeiten
            HashSet<string> protectedMods = new HashSet<string>(data.GetData(DataProtected) as string[] ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (protectedMods.Count == 0) protectedMods = Protected(byGuid);     // ohne Angabe vom Preloader
            foreach (var mod in byGuid.Values) mod.Protected = protectedMods.Contains(mod.Guid);
            // The returned list is sorted by name, case-insensitively.
            return byGuid.Values.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Warum ein Plugin nicht geladen wurde: fuer einen anderen Prozess gedacht oder Fehler im Chainloader
        static (State, string) NotLoaded(PluginInfo info)
        {
            string[] processes = info.Processes.Select(p => p.ProcessName).ToArray();
            // OtherProcess only when the plugin names processes and none of them matches the
            // current process name with its extension removed; for example, "game.exe" matches
            // ProcessName "game".
            if (processes.Length > 0 && !processes.Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
                return (State.OtherProcess, string.Join(", ", processes));
            string dependencyError = Chainloader.DependencyErrors
                .FirstOrDefault(line => line.Contains(info.Metadata.GUID) || line.Contains("[" + info.Metadata.Name));
            if (dependencyError != null) return (State.Failed, dependencyError);
            return (State.NotLoaded, "");
        }

        static HashSet<string> Protected(Dictionary<string, Mod> byGuid)
        {
            // Breadth-first walk from the Kern GUID over hard dependencies; a GUID not in the
            // catalog is kept but not expanded further.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { KernGuid };
            var queue = new Queue<string>(keep);
            while (queue.Count > 0)
                if (byGuid.TryGetValue(queue.Dequeue(), out var mod))
                    foreach (var dependency in mod.HardDeps)
                        if (keep.Add(dependency)) queue.Enqueue(dependency);
            return keep;
        }

        // Vom Ordner des Mods aufwärts bis BepInEx/plugins nach manifest.json suchen; heißt der Ordner
        // Namespace-Name, ergibt sich daraus der Namespace
        static void FindPackage(Mod mod)
        {
            // Any exception leaves all package fields empty, because they are assigned only after
            // the manifest has been parsed.
            try
            {
                string root = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/');
                string folder = mod.Location.Length > 0 ? Path.GetDirectoryName(Path.GetFullPath(mod.Location)) : null;
                // Walks upward only while strictly below the plugins folder, so a manifest.json in
                // the plugins folder itself is never used.
                while (folder != null && folder.Length > root.Length && folder.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    string manifest = Path.Combine(folder, "manifest.json");
                    if (File.Exists(manifest))
                    {
                        var data = JsonUtility.FromJson<ManifestJson>(File.ReadAllText(manifest));
                        mod.Package = Path.GetFileName(folder);
                        mod.PackageName = data?.name ?? "";
                        mod.PackageVersion = data?.version_number ?? "";
                        // Example: folder "Author-Tool" with manifest name "Tool" gives Namespace
                        // "Author"; with any other name, Namespace stays empty.
                        int cut = mod.Package.IndexOf('-');
                        if (cut > 0 && string.Equals(mod.Package.Substring(cut + 1), mod.PackageName, StringComparison.OrdinalIgnoreCase))
                            mod.Namespace = mod.Package.Substring(0, cut);
                        // The nearest manifest.json above the mod wins.
                        return;
                    }
                    folder = Path.GetDirectoryName(folder);
                }
            }
            catch { }
        }

        /// <summary>
        /// JsonUtility only fills public fields of a serializable class.
        /// </summary>
        [Serializable]
        sealed class ManifestJson { public string name = "", version_number = ""; }

        // Schaltet einen Mod fuer den naechsten Start aus oder an: wer ihn hart braucht, geht mit aus,
        // was er hart braucht, geht mit an. Scheitert das Speichern, gilt nichts als geaendert.
        internal static List<Mod> SetOff(Mod start, bool off)
        {
            var changed = new List<Mod>();
            // Without the preloader, or for a protected start mod, nothing changes and nothing is
            // saved.
            if (!PatcherActive || start.Protected) return changed;
            var queue = new Queue<Mod>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var mod = queue.Dequeue();
                // Mods already in the desired state are skipped, which also ends cycles in the
                // dependency graph.
                if (mod.Protected || Wanted.Contains(mod.Guid) == off) continue;
                if (off) Wanted.Add(mod.Guid); else Wanted.Remove(mod.Guid);
                changed.Add(mod);
                // Example: A needs B; switching B off queues A as well, and switching A on queues
                // B, with unknown GUIDs dropped.
                IEnumerable<Mod> next = off
                    ? Catalog.Where(other => other.HardDeps.Contains(mod.Guid, StringComparer.OrdinalIgnoreCase)) // mit aus: was ohne ihn nicht läuft
                    : mod.HardDeps.Select(Find).Where(other => other != null);             // mit an: was er braucht
                foreach (var other in next) queue.Enqueue(other);
            }
            // A failed Save has already reloaded wanted from the file, so the caller gets an empty
            // list and memory matches the disk.
            if (!Save()) changed.Clear();
            return changed;
        }

        internal static void AllOn()
        {
            Wanted.Clear();
            // The result of Save is ignored; on failure LastError holds the message and wanted is
            // reloaded from the file.
            Save();
        }

        // Die Liste samt aller Mods, die einen ausgeschalteten Mod hart brauchen.
        static HashSet<string> WithDependents(IEnumerable<string> off)
        {
            HashSet<string> keep = new HashSet<string>(off, StringComparer.OrdinalIgnoreCase);
            // Repeats until a full pass adds nothing. Example: off {B}, A needs B, C needs A gives
            // {B, A} in one pass and {B, A, C} in the next, or in one pass if C is listed after A.
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var mod in Catalog)
                    if (!mod.Protected && !keep.Contains(mod.Guid) && mod.HardDeps.Any(keep.Contains))
                    {
                        keep.Add(mod.Guid);      // braucht einen, der aus ist
                        grew = true;
                    }
            }
            return keep;
        }

        /// <summary>
        /// Lists only dependents that are still on.
        /// </summary>
        internal static List<Mod> Dependents(Mod mod) =>
            Catalog.Where(other => !IsWantedOff(other) && other.HardDeps.Contains(mod.Guid, StringComparer.OrdinalIgnoreCase)).ToList();

        /// <summary>
        /// Returns display names; a dependency that is not installed appears as its raw GUID.
        /// </summary>
        internal static List<string> MissingDeps(Mod mod) =>
            mod.HardDeps.Where(guid => { var dep = Find(guid); return dep == null || IsWantedOff(dep); })
                .Select(guid => Find(guid)?.Name ?? guid).ToList();

        static bool Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ListFile));
                // The header line starts with "#", so ReadList skips it when the file is read
                // back.
                var lines = new List<string> { "# Im Menü GC Option ausgeschaltete Mods, eine GUID je Zeile. Datei löschen = alle wieder an." };
                lines.AddRange(Wanted.OrderBy(g => g, StringComparer.OrdinalIgnoreCase));
                // Written sorted and as UTF-8 without a byte-order mark, replacing the whole file.
                File.WriteAllLines(ListFile, lines, new UTF8Encoding(false));
                LastError = "";
                return true;
            }
            catch (Exception error)
            {
                LastError = error.Message;
                // Restores the in-memory set from whatever is on disk, so callers see the state
                // that actually holds.
                wanted = ReadList(ListFile);
                return false;
            }
        }

        internal static string LastError { get; private set; } = "";

        /// <summary>
        /// A missing or unreadable file yields an empty set; a read error is logged as a warning.
        /// </summary>
        static HashSet<string> ReadList(string file)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(file))
                    foreach (string raw in File.ReadAllLines(file))
                    {
                        string guid = raw.Trim();
                        // Blank lines and lines starting with "#" after trimming are skipped;
                        // spaces inside a line are kept, unlike in ParseGuids.
                        if (guid.Length > 0 && !guid.StartsWith("#", StringComparison.Ordinal)) result.Add(guid);
                    }
            }
            catch (Exception error) { Debug.LogWarning("GC_Kern: " + file + " nicht lesbar: " + error.Message); }
            return result;
        }

        // Alle gespeicherten Profile, nach Dateiname sortiert
        internal static List<Profile> Profiles()
        {
            var result = new List<Profile>();
            if (!Directory.Exists(ProfileFolder)) return result;
            // Only top-level .txt files are listed, so profiles moved into the "geloescht"
            // subfolder drop out.
            foreach (string file in Directory.GetFiles(ProfileFolder, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                result.Add(new Profile { Name = Path.GetFileNameWithoutExtension(file), File = file, Off = ReadList(file) });
            return result;
        }

        // Nur GUIDs bekannter, nicht geschützter Mods
        static HashSet<string> Known(IEnumerable<string> guids)
        {
            // Unknown and protected GUIDs fall away, so such entries never affect comparison or
            // application.
            HashSet<string> known = new HashSet<string>(Catalog.Where(m => !m.Protected).Select(m => m.Guid), StringComparer.OrdinalIgnoreCase);
            known.IntersectWith(guids);
            return known;
        }

        /// <summary>
        /// Two lists that differ only in unknown or protected GUIDs count as the same.
        /// </summary>
        internal static bool IsCurrent(Profile profile) => Known(profile.Off).SetEquals(Known(Wanted));

        internal static int MissingIn(Profile profile) => profile.Off.Count(guid => Find(guid) == null);

        /// <summary>
        /// Removes invalid file name characters, then trims and strips trailing dots; for example,
        /// "  my:set. " becomes "myset".
        /// </summary>
        internal static string CleanName(string name) =>
            new string(name.Trim().Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0).ToArray()).Trim().TrimEnd('.');

        internal static bool SaveProfile(string name) => WriteProfile(name, Wanted);

        internal static bool WriteProfile(string name, IEnumerable<string> off)
        {
            string clean = CleanName(name);
            // A name that cleans to nothing fails without touching LastError.
            if (clean.Length == 0) return false;
            try
            {
                Directory.CreateDirectory(ProfileFolder);
                var lines = new List<string> { "# GC Option, Mod-Profil „" + clean + "“: diese Mods aus, alle anderen an." };
                lines.AddRange(off.OrderBy(g => g, StringComparer.OrdinalIgnoreCase));
                // An existing profile with the same cleaned name is overwritten.
                File.WriteAllLines(Path.Combine(ProfileFolder, clean + ".txt"), lines, new UTF8Encoding(false));
                LastError = "";
                return true;
            }
            catch (Exception error)
            {
                LastError = error.Message;
                return false;
            }
        }

        internal static string FreeName(string name)
        {
            HashSet<string> taken = new HashSet<string>(Profiles().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            string clean = CleanName(name), result = clean;
            // Example: with "Set" and "Set (2)" taken, the result is "Set (3)".
            for (int i = 2; taken.Contains(result); i++) result = clean + " (" + i + ")";
            return result;
        }

        // Profil übernehmen, samt der Mods, die einen ausgeschalteten hart brauchen.
        // Klappt das Speichern nicht, bleibt die bisherige Liste.
        internal static int ApplyProfile(Profile profile)
        {
            HashSet<string> previous = new HashSet<string>(Wanted, StringComparer.OrdinalIgnoreCase);
            Wanted.Clear();
            // The applied list is the profile's known, unprotected GUIDs plus every mod that
            // hard-needs one of them.
            Wanted.UnionWith(WithDependents(Known(profile.Off)));
            if (!Save())
            {
                // Save has already reloaded from disk; this puts back exactly the set held before
                // the call.
                wanted = previous;
                // -1 signals a save failure, since a successful apply returns a count of at least
                // zero.
                return -1;
            }
            return MissingIn(profile);       // Anzahl GUIDs im Profil ohne Mod im Spiel
        }

        // Nicht löschen, verschieben, falls man sich vertan hat.
        internal static bool DeleteProfile(Profile profile)
        {
            try
            {
                string folder = Path.Combine(ProfileFolder, "geloescht");
                Directory.CreateDirectory(folder);
                // The file is moved, with the current time added to its name, so repeated deletes
                // of the same name do not collide.
                string target = Path.Combine(folder, Path.GetFileNameWithoutExtension(profile.File) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                File.Move(profile.File, target);
                LastError = "";
                return true;
            }
            catch (Exception error)
            {
                LastError = error.Message;
                return false;
            }
        }

        /// <summary>
        /// The header starts with "#", so ParseGuids reads this text back to the same GUIDs.
        /// </summary>
        internal static string ProfileText(Profile profile) =>
            "# GC Option, Mod-Profil „" + profile.Name + "“\n" + string.Join("\n", profile.Off.OrderBy(g => g, StringComparer.OrdinalIgnoreCase)) + "\n";

        // GUIDs aus einem Text, Zeilen mit # oder Leerzeichen zählen nicht
        internal static HashSet<string> ParseGuids(string text)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Carriage returns are removed first, so both CRLF and LF text split into the same
            // lines.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string guid = raw.Trim();
                // Unlike ReadList, lines that contain a space are also dropped as not being GUIDs.
                if (guid.Length > 0 && !guid.StartsWith("#", StringComparison.Ordinal) && guid.IndexOf(' ') < 0) result.Add(guid);
            }
            return result;
        }

        // Einmalige Übernahme aus dem Mod Menu, solange es hier noch keine Liste bzw. keine Profile gibt
        static void ImportModMenu()
        {
            try
            {
                string folder = Path.Combine(Paths.ConfigPath, "ModMenu");
                if (!Directory.Exists(folder)) return;
                string list = Path.Combine(folder, "disabled.txt");
                // The old list is copied only if it was written within the last 30 days and no
                // list of our own exists yet.
                if (File.Exists(list) && DateTime.Now - File.GetLastWriteTime(list) < TimeSpan.FromDays(30) && !File.Exists(ListFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ListFile));
                    File.Copy(list, ListFile);
                    Debug.Log("GC_Kern: ausgeschaltete Mods aus Mod Menu übernommen.");
                }
                string profiles = Path.Combine(folder, "profiles");
                // Profiles are copied only if the profile folder does not exist yet, so this
                // happens at most once.
                if (Directory.Exists(profiles) && !Directory.Exists(ProfileFolder))
                {
                    Directory.CreateDirectory(ProfileFolder);
                    foreach (string file in Directory.GetFiles(profiles, "*.txt"))
                        File.Copy(file, Path.Combine(ProfileFolder, Path.GetFileName(file)));
                    Debug.Log("GC_Kern: Profile aus Mod Menu übernommen.");
                }
            }
            catch (Exception error) { Debug.LogWarning("GC_Kern: Mod Menu nicht übernommen: " + error.Message); }
        }

        // Gewünscht aus, beim ersten Zugriff aus der Liste gelesen
        static HashSet<string> Wanted => wanted ?? (wanted = ReadList(ListFile));
    }
}
