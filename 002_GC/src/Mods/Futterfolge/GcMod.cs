/*
 * Describes the feeding mod to the shared kern through GcModInfo and applies its five Harmony
 * patch classes one at a time. A patch class that fails against the running game version is logged
 * under the mod's name and recorded in FailedPatches, while the remaining classes are still
 * applied.
 */
using System; using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using GC.Shared;

namespace GC.Mods.Futterfolge {
  internal static class GcMod {
    public const string Id = "futterfolge";
    public const string Guid = "sollavex.gc.futterfolge";
    public const string Name = "GC_Futterfolge";
    public const string Version = "1.11.0";

    public const int Stufe = 4;

    /// <summary>
    /// A new GcModInfo is built on every read, so changes made to one returned instance do not
    /// carry over to the next.
    /// </summary>
    public static GcModInfo Info => new GcModInfo {
      Id = Id, Guid = Guid, Name = Name, Version = Version,
      Stufe = 4, Seite = GcSeite.Alle,
      Braucht = Array.Empty<string>(),
      Partner = new[] { "tiere" },
      Fremd = Array.Empty<string>(),
      AlteConfig = "",
      Ausgleich = 1f
    };

    // Eigene Patches dieses Mods.
    public static readonly Type[] PatchTypes = {
      typeof(FeedEatenPatch), typeof(FeedHoverPatch), typeof(FeedMatePatch),
      typeof(FeedSearchPatch), typeof(FeedStaggerPatch)
    };

    public static readonly List<string> FailedPatches = new List<string>();

    // Spielt die Patches ein und meldet Funktionen, die es in der aktuellen
    // Valheim-Version nicht mehr gibt, statt den Mod leer starten zu lassen.
    public static void PatchAll(Harmony harmony) {
      foreach (Type t in PatchTypes) {
        try { harmony.CreateClassProcessor(t).Patch(); }
        catch (Exception e) {
          // Only the class name is stored here; the full exception text goes to a log source
          // created under the mod's name.
          FailedPatches.Add(t.Name);
          global::BepInEx.Logging.Logger.CreateLogSource(Name)
            .LogError($"Patch {t.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
        }
      }
    }
  }
}
