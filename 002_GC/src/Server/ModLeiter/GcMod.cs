using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using GC.Shared;

namespace GC.Server.ModLeiter {
  /// <summary>
  /// Same layout as the other add-on's GcMod; AlteConfig names the file whose settings
  /// TakeOverOldSettings can take over.
  /// </summary>
  internal static class GcMod {
    public const string Id = "leiter";
    public const string Guid = "sollavex.gc.leiter";
    public const string Name = "GC_Leiter";
    public const string Version = "1.11.0";

    /// <summary>
    /// Info sets Stufe with the literal 4, not with this constant.
    /// </summary>
    public const int Stufe = 4;

    public static GcModInfo Info => new GcModInfo {
      Id = Id, Guid = Guid, Name = Name, Version = Version,
      Stufe = 4, Seite = GcSeite.Alle,
      Braucht = Array.Empty<string>(),
      Partner = Array.Empty<string>(),
      Fremd = Array.Empty<string>(),
      AlteConfig = "sollavex.gc_server.cfg",
      Ausgleich = 0f
    };

    // Die Leiter bringt keine eigenen Patches mit.
    public static readonly Type[] PatchTypes = new Type[0];

    /// <summary>
    /// Always stays empty here, because there are no patch types to fail.
    /// </summary>
    public static readonly List<string> FailedPatches = new List<string>();

    // Spielt die Patches ein und meldet Funktionen, die es in der aktuellen
    // Valheim-Version nicht mehr gibt, statt den Mod leer starten zu lassen.
    public static void PatchAll(Harmony harmony) {
      // With an empty PatchTypes array the loop body never runs.
      foreach (Type t in PatchTypes) {
        try { harmony.CreateClassProcessor(t).Patch(); }
        catch (Exception e) {
          FailedPatches.Add(t.Name);
          global::BepInEx.Logging.Logger.CreateLogSource(Name)
            .LogError($"Patch {t.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
        }
      }
    }
  }
}
