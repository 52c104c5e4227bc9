/*
 * Shared client logger and module; Allowed holds unless the module says false, OnServer only on
 * true.
 */
using BepInEx.Logging;
using GC.Shared;

namespace GC.Client;

internal static class ClientPlugin
{
	internal static ManualLogSource Log = null!;
	internal static GcModule Module = null!;
	internal static bool Allowed => Module is not { Allowed: false };
	internal static bool OnServer => Module is { OnServer: true };
}
