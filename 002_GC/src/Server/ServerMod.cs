/*
 * Holds the server side's log source and module; Allowed reads true and OnServer false while no
 * module is set.
 */
using System;
using BepInEx.Logging;
using GC.Shared;
using static GC.Shared.Gc;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server;

internal static class ServerMod
{
    internal static ManualLogSource Log = null!;

    internal static GcModule Module = null!;

    internal static bool Allowed => Module is null || Module.Allowed;

    internal static bool OnServer => Module is not null && Module.OnServer;
}
