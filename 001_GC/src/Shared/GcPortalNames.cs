using System;
using System.Collections.Generic;
using System.Linq;

namespace GC.Shared
{
    // Quellen der Portalnamen (eigene Liste, Server-Liste ...), die das Namensfenster neben dem
    // Umbenennen-Dialog eines Portals zeigt; beide Schichten melden sich hier an.
    public static class GcPortalNames
    {
        public sealed class Source
        {
            public string Id;
            public int Order;
            public Func<string> Title;
            public Func<bool> Available;
            public Func<List<string>> Names;
            public Func<bool> CanEdit;
            public Action<string> Add;
            public Action<string> Remove;
            public Action Refresh;
            public Func<int> Version;
        }

        // Nach Order sortiert; eine Quelle je Id.
        public static IReadOnlyList<Source> Sources { get { return sources; } }

        public static void Register(string id, int order, Func<string> title, Func<bool> available, Func<List<string>> names, Func<bool> canEdit,
            Action<string> add, Action<string> remove, Action refresh, Func<int> version)
        {
            sources.RemoveAll(s => s.Id == id);
            sources.Add(new Source
            {
                Id = id, Order = order, Title = title, Available = available, Names = names, CanEdit = canEdit,
                Add = add, Remove = remove, Refresh = refresh, Version = version,
            });
            sources.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        // Bereinigt, ohne leere und doppelte Namen, sortiert.
        public static List<string> Normalize(IEnumerable<string> names)
        {
            return names.Select(Clean).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ThenBy(n => n, StringComparer.Ordinal).ToList();
        }

        // Ohne Steuerzeichen (ein Name je Zeile) und ohne Leerraum am Rand.
        public static string Clean(string name)
        {
            return new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        }

        static readonly List<Source> sources = new List<Source>();
    }
}
