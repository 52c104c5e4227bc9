using BepInEx.Logging;
using GC.Shared;

namespace GC.Server
{
	// Gemeinsamer Zugang zu Log und Modul für die Teile dieses Pakets.
	internal static class ServerModule
	{
		internal static ManualLogSource Log;
		internal static GcModule Module;

		/// <summary>
		/// With no module registered yet, everything counts as allowed.
		/// </summary>
		internal static bool Allowed => Module == null || Module.Allowed;

		/// <summary>
		/// Without a module this is false, the opposite default to Allowed.
		/// </summary>
		internal static bool OnServer => Module != null && Module.OnServer;
	}
}
