/*
 * Holds the logger and module reference shared by the display layer; both are assigned in the
 * Felder plugin's Awake.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using GC.Shared;

namespace GC.Client
{
  /// <summary>
  /// Gemeinsamer Zustand der Anzeige-Schicht: Protokoll und Modul-Verweis.
  /// </summary>
  internal static class ClientLayer
  {
    internal static ManualLogSource Log;

    internal static GcModule Module;
    /// <summary>
    /// With no module set, Allowed is true and OnServer false, so display code can run before
    /// registration.
    /// </summary>
    internal static bool Allowed { get { return Module == null || Module.Allowed; } }
    internal static bool OnServer { get { return Module != null && Module.OnServer; } }
  }
}
