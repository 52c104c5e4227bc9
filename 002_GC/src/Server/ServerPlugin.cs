using BepInEx.Logging;
using GC.Shared;

namespace GC.Server;

/// <summary>Common grounds for the server part: the logger set by the module and the switch answering whether the part runs.</summary>
internal static class ServerPlugin
{
    internal static ManualLogSource Log;
    internal static GcModule Module;

    /// <summary>
    /// Without a registered module the part counts as allowed but not as running on the server.
    /// </summary>
    internal static bool Allowed => Module == null || Module.Allowed;
    internal static bool OnServer => Module != null && Module.OnServer;
}
