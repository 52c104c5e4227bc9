using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace GC.Shared {
  // Shared names for the fields mod: its prefab, the ZDO keys, the removal permission levels and the app domain slot
  // its settings are published in.
  [SuppressMessage("Design", "CA1034:Verschachtelte Typen nicht als öffentlich sichtbar machen")]
  public static class GcFields {
    /// <summary>
    /// Prefab name and keys are read by several mods from saved data; changing them breaks existing
    /// fields.
    /// </summary>
    public const string Prefab = "GC_Field";
    public const string KeyPoints = "gc_field_pts";
    public const string KeyCreator = "gc_field_creator";
    public const string KeyCreatorName = "gc_field_creator_name";
    public const string KeyGuild = "gc_field_guild";
    public const string SettingsSlot = "GC.Fields.Settings.v1";

    /// <summary>
    /// Levels grow stricter with the number: 0 lets everyone remove a field, 3 only admins.
    /// </summary>
    public const int RemoveEveryone = 0;

    public const int RemoveCreatorOrAdmin = 1;

    public const int RemoveCreatorGuildOrAdmin = 2;

    public const int RemoveAdminOnly = 3;

    // The settings are published as a key to value provider dictionary in an app domain slot; getters fall back to
    // their own defaults when nothing is published.
    public static void Publish(Dictionary<string, Func<object>> settings) => AppDomain.CurrentDomain.SetData(SettingsSlot, settings);

    // Published values are converted to the fallback's type; any failure returns the fallback.
    [SuppressMessage("Design", "CA1031:Catch allgemeine Ausnahmetypen nicht abfangen")]
    public static T Get<T>(string key, T fallback) {
      // A throwing provider or a failed conversion returns the fallback instead of breaking the
      // caller.
      try {
        if (AppDomain.CurrentDomain.GetData(SettingsSlot) is Dictionary<string, Func<object>> published &&
            published.TryGetValue(key, out var provider) && provider() is var raw) {
          // Convert.ChangeType covers boxed values of another numeric type, such as a long
          // published for an int setting.
          return raw is T typed ? typed : (T)Convert.ChangeType(raw, typeof(T));
        }
      } catch {
      }

      return fallback;
    }
  }
}
