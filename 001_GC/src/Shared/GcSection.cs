/*
 * Builds the menu's data model as nested dictionaries and lists. A section appends to the "groups"
 * list of its data dictionary, each group holds an "items" list, and GcMenuGroup adds one
 * dictionary per setting row. Texts are stored as delegates, so they are resolved each time they
 * are read. Group methods return the group itself, which allows chained Main and Sub calls as in
 * KernPlugin.Awake.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace GC.Shared
{
    // Ein Abschnitt des GC-Menüs mit seinen Gruppen.
    public sealed class GcMenuSection
    {
        readonly List<object> groups;
        readonly Func<string, string> text;

        internal GcMenuSection(Dictionary<string, object> data, Func<string, string> text)
        {
            // The data dictionary must hold "groups" as a List<object>, or the cast throws.
            groups = (List<object>)data["groups"];
            this.text = text;
        }

        // Die Ueberschrift ist der Schluessel group_<id> in der Datei der Mod
        public GcMenuGroup Group(string id)
        {
            List<object> items = new List<object>();
            Func<string, string> t = text;
            // The title delegate resolves "group_<id>" through the section's text function at
            // display time.
            groups.Add(new Dictionary<string, object> { { "id", id }, { "title", (Func<string>)(() => t("group_" + id)) }, { "items", items } });
            return new GcMenuGroup(items, text);
        }

        // Gruppe mit eigener Überschrift, der Guid der Mod und optionaler Freigabe.
        public GcMenuGroup Group(string id, Func<string> title, Func<string, string> groupText, string guid, Func<bool> allowed = null)
        {
            List<object> items = new List<object>();
            Dictionary<string, object> group = new Dictionary<string, object>
            {
                { "id", id }, { "title", title }, { "items", items }, { "guid", guid },
            };
            // The "allowed" key is present only when a delegate is given.
            if (allowed != null) group["allowed"] = allowed;
            groups.Add(group);
            return new GcMenuGroup(items, groupText);
        }
    }

    // Eine Gruppe im Menü: Hauptzeilen (Stufe 0) und Unterwerte (Stufe 1).
    public sealed class GcMenuGroup
    {
        readonly List<object> items;
        readonly Func<string, string> text;
        /// <summary>
        /// Set by GcKern.MenuGroup after construction; while it is null, Add registers no DeepTip
        /// value and no "deeptip" key.
        /// </summary>
        internal string ModId;

        internal GcMenuGroup(List<object> items, Func<string, string> text)
        {
            this.items = items;
            this.text = text;
        }

        // Name, Beschreibung und Wertnamen kommen aus t_<key>_name, t_<key>_desc und enum_<Wert>;
        // "note" ist ein Zustandstext, den die Mod nachzieht.
        public GcMenuGroup Main(string key, ConfigEntryBase entry, Func<bool> blocked = null, string oldMod = "",
            Func<string> note = null, double step = 0, string unit = "", Func<bool> requires = null,
            Func<bool> locked = null, Func<string> lockedText = null)
        {
            // Level 0 marks a main row; only main rows carry a note.
            return Add(key, entry, 0, blocked, oldMod, note, step, unit, requires, locked, lockedText);
        }

        public GcMenuGroup Sub(string key, ConfigEntryBase entry, double step = 0, string unit = "",
            Func<bool> blocked = null, string oldMod = "", Func<bool> requires = null, Func<bool> locked = null,
            Func<string> lockedText = null)
        {
            // Level 1 marks a sub-value under the preceding main row.
            return Add(key, entry, 1, blocked, oldMod, null, step, unit, requires, locked, lockedText);
        }

        GcMenuGroup Add(string key, ConfigEntryBase entry, int level, Func<bool> blocked, string oldMod,
            Func<string> note, double step, string unit, Func<bool> requires, Func<bool> locked, Func<string> lockedText)
        {
            Func<string, string> t = text;
            Dictionary<string, object> item = new Dictionary<string, object>
            {
                { "key", key }, { "entry", entry }, { "name", (Func<string>)(() => t("t_" + key + "_name")) },
                { "desc", (Func<string>)(() => t("t_" + key + "_desc")) },
                { "enumText", (Func<string, string>)(value => t("enum_" + value)) },
                { "level", level }, { "step", step }, { "unit", unit }, { "oldMod", oldMod },
            };
            // Optional keys are added only when not null, so readers can test for the key instead
            // of for null.
            if (blocked != null) item["blocked"] = blocked;
            if (note != null) item["note"] = note;
            if (requires != null) item["requires"] = requires;
            if (locked != null) item["locked"] = locked;
            if (lockedText != null) item["lockedText"] = lockedText;
            // Mit ModId: der Wert für DeepTip und die Tooltip-Schlüssel der Zeile.
            if (ModId != null)
            {
                // Registers a lazily formatted value under "gc_<ModId>_<key>".
                GcDeepTip.Value("gc_" + ModId + "_" + key, () => GcDeepTip.Format(entry, unit,
                    value => t("enum_" + value)));
                // Main rows get both the row key and the mod key, sub rows only the row key.
                // Example: ModId "kern" and key "stufe" give "gc.kern.stufe" and "gc.kern".
                item["deeptip"] = level == 0 ? new[] { "gc." + ModId + "." + key, "gc." + ModId }
                    : new[] { "gc." + ModId + "." + key };
            }
            items.Add(item);
            return this;
        }
    }
}
