using BepInEx.Logging;
using GC.Shared;

namespace GC.Server
{
    /// <summary>
    /// Der gemeinsame Anker einer GC-Gruppe: Log und Modul für den
    /// gemeinsam genutzten Code.
    /// </summary>
    internal static class CourierAnchor
    {
        /// <summary>
        /// Both fields are set by a plugin's Awake; until then they are null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static GcModule Module;

        /// <summary>Darf das Modul mit seinen Funktionen arbeiten? Vor dem Anlegen immer.</summary>
        internal static bool Allowed => Module == null || Module.Allowed;

        /// <summary>Läuft das Modul hier als Server? Vor dem Anlegen nicht.</summary>
        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
