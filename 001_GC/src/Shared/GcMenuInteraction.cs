using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using UnityEngine;

namespace GC.Shared {
  // The start screen's input handler ignores gui focus entirely and reads navigation keys raw from Submit/Cancel
  // while the server list is open, so binds that share those keys reopen and close it — and hitting enter on a
  // typed character name can start the game. Skip that one pass while one of our menus holds input.
  [HarmonyPatch(typeof(FejdStartup), "UpdateKeyboard")]
  [SuppressMessage("Globalization", "CA1303:Methode nicht hartkodierte Zeichenfolge an das Ziellesegerät übergeben")]
  internal static class GcMenuStartKeyboardPatch {
    /// <summary>
    /// Returning false skips the game's keyboard pass for this frame only; it runs again as soon as
    /// no menu of ours holds input.
    /// </summary>
    private static bool Prefix() => !GcMenu.HoldsInput;
  }

  /// <summary>
  /// The gamepad pass reads Submit and Cancel the same way, so it needs the same skip as the
  /// keyboard pass.
  /// </summary>
  [HarmonyPatch(typeof(FejdStartup), "UpdateGamepad")]
  [SuppressMessage("Globalization", "CA1303:Methode nicht hartkodierte Zeichenfolge an das Ziellesegerät übergeben")]
  internal static class GcMenuStartGamepadPatch {
    private static bool Prefix() => !GcMenu.HoldsInput;
  }
}
