using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace GC.Shared {
  // The own guild and the leader role through an app domain slot: the guild mod registers the callbacks, neither side
  // needs the other's namespace. Without the slot there is no own guild and nobody counts as a leader.
  [SuppressMessage("Design", "CA1715:Bezeichner für Typparameter müssen den Anforderungen entsprechen")] // T is the read type
  public static class GcGuildInfo {
    public const string Slot = "GC.Guilds.Self.v1";

    /// <summary>
    /// Only delegates are stored, so the two sides share nothing but BCL types across assemblies.
    /// </summary>
    public static void Register(Func<int> guildId, Func<string> guildName, Func<bool> isLeader) =>
      AppDomain.CurrentDomain.SetData(Slot,
        new Dictionary<string, object> {["guildId"] = guildId, ["guildName"] = guildName, ["isLeader"] = isLeader});

    /// <summary>
    /// -1 stands for no guild, an empty name for no guild name.
    /// </summary>
    public static int OwnGuildId() => Call("guildId", -1);
    public static string OwnGuildName() => Call("guildName", "");
    public static bool IsLeader() => Call("isLeader", false);

    [SuppressMessage("Design", "CA1031:Catch allgemeine Ausnahmetypen nicht abfangen")]
    private static T Call<T>(string key, T fallback) {
      try {
        if (AppDomain.CurrentDomain.GetData(Slot) is Dictionary<string, object> slot &&
            slot.TryGetValue(key, out var raw) && raw is Func<T> read) {
          return read();
        }
      } catch {
      }

      return fallback;
    }
  }
}
