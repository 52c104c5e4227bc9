/*
 * Server-side logger and module handle; Allowed holds unless the module says false, OnServer only
 * when true.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;

namespace GC.Server;

internal static class PortalNamesAnchor
{
	internal static ManualLogSource Log = null!;
	internal static GcModule Module = null!;
	internal static bool Allowed => Module is not { Allowed: false };
	internal static bool OnServer => Module is { OnServer: true };
}
