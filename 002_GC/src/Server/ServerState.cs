/*
 * Static holder for the server module and its log. Without a module, Allowed reads true and
 * OnServer reads false.
 */
using BepInEx.Logging;
using GC.Shared;

namespace GC.Server
{
    internal static class ServerState
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;

        internal static bool Allowed
        {
            get { return Module == null || Module.Allowed; }
        }

        internal static bool OnServer
        {
            get { return Module != null && Module.OnServer; }
        }
    }
}
