using BepInEx.Logging;
using GC.Shared;

namespace GC.Server
{
    /// <summary>
    /// Der Anker der Tiere: Log und Modul für den gemeinsam genutzten Code der Leinen.
    /// </summary>
    internal static class LeashAnchor
    {
        /// <summary>
        /// Both fields are set by the Tiere plugin's Awake; until then they are null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static GcModule Module;

        /// <summary>Darf das Modul mit seinen Funktionen arbeiten? Vor dem Anlegen immer.</summary>
        internal static bool Allowed => Module == null || Module.Allowed;

        /// <summary>Läuft das Modul hier als Server? Vor dem Anlegen nicht.</summary>
        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
