using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using UnityEngine;

namespace GC.Shared {
  // Keys for values the mods keep on ZDOs and on item custom data, shared so the mods agree on them.
  [SuppressMessage("Maintainability", "CA1515:Da öffentliche Typen aus der Assembly augenscheinlich nicht verwendet werden, abhängig machen, wenn möglich")] // game side UI reads
  public static class GcKeys {
    /// <summary>
    /// These strings are persisted in saved ZDOs and item data, so renaming one orphans values
    /// already written under the old key.
    /// </summary>
    public const string ItemLocked = "gc_locked";
    public const string ItemLockedHard = "gc_locked_red";
    public const string ChestNoAuto = "gc_noauto";
    public const string LinkMaster = "gc_link_master_uid";
    public const string PortalPrevious = "gc_portal_prev";
    public const string LeashHolder = "gc_leash_holder";
    public const string LeashTied = "gc_leash_tied";
    public const string LeashPost = "gc_leash_post";
    public const string LeashMax = "gc_leash_max";
    public const string CareLevel = "gc_care_level";
    public const string RagdollScale = "gc_courier_guard_ragdoll";

    /// <summary>
    /// Computed once at type load with the game's stable hash, so it matches the int key that ZDO
    /// lookups use on every client.
    /// </summary>
    public static readonly int RagdollScaleHash = RagdollScale.GetStableHashCode();

    public const string VPlusGuid = "org.bepinex.plugins.valheim_plus";
    public const string GuildsVehicleGuid = "modder.guilds_vehicle";

    // App domain slot where the linked chests mod publishes its health check.
    public const string LinkedViewHealthySlot = "GC.LinkedChests.Healthy.v1";
  }

  // Helpers the mods share: headless/VPlus detection, item locks, config binding, input handling, highlighting and
  // ownership of ZDOs.
  public static class Gc {
    /// <summary>
    /// A null graphics device means a dedicated server or batch mode with nothing to draw.
    /// </summary>
    public static bool IsHeadless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
    public static bool VPlusLoaded => Chainloader.PluginInfos.ContainsKey(GcKeys.VPlusGuid);

    // A hard lock carries the red key on top of the normal lock key.
    public static bool IsLocked(ItemDrop.ItemData item) =>
      item?.m_customData != null && item.m_customData.TryGetValue(GcKeys.ItemLocked, out var v) && v == "1";

    /// <summary>
    /// The red key alone is ignored; without the normal lock key the item counts as unlocked.
    /// </summary>
    public static bool IsHardLocked(ItemDrop.ItemData item) =>
      IsLocked(item) && item.m_customData.TryGetValue(GcKeys.ItemLockedHard, out var v) && v == "1";

    // Without a published check the linked view counts as healthy.
    public static bool LinkedViewHealthy() =>
      !(AppDomain.CurrentDomain.GetData(GcKeys.LinkedViewHealthySlot) is Func<bool>
        healthy) || healthy();

    /// <summary>
    /// Reads false for a null container, a container without a valid view or a ZDO that never got
    /// the flag.
    /// </summary>
    public static bool IsAutoLocked(Container container) {
      if (container == null) {
        return false;
      }

      var nview = container.m_nview;
      var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
      // Reading the flag needs no ownership, so any client can check it.
      return zdo != null && zdo.GetBool(GcKeys.ChestNoAuto, false);
    }

    /// <summary>
    /// Marked admin only for the configuration manager; the actual syncing to clients is done
    /// elsewhere.
    /// </summary>
    public static ConfigEntry<T> BindSynced<T>(this ConfigFile config, string section, string key, T value, string description,
      AcceptableValueBase range = null) => config.Bind(section, key, value,
      new ConfigDescription(description, range, new ConfigurationManagerAttributes {
        IsAdminOnly = true
      }));

    public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description, AcceptableValueBase range = null) =>
      config.Bind(section, key, value, new ConfigDescription(description, range));

    // Shows a message for the local player in the center of the screen.
    public static void Center(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);

    // Shows a message for the local player in the top left corner.
    public static void TopLeft(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);

    // Game menus take the input when a text field or a dialog is in use.
    public static bool TextInputActive() {
      // Any open console, text box, pause menu or store counts as text input, so hotkeys stay
      // silent there.
      if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible()) {
        return true;
      }

      if (Chat.instance != null && Chat.instance.HasFocus()) {
        return true;
      }

      if (Minimap.InTextInput()) {
        return true;
      }

      // Checked last as the catch-all for modal popups such as confirmations.
      return UnifiedPopup.IsVisible();
    }

    // Key pressed this frame / held, but not during text input. An empty entry means unset.
    public static bool Down(ConfigEntry<KeyboardShortcut> shortcut) =>
      !TextInputActive() && shortcut.Value.MainKey != KeyCode.None && shortcut.Value.IsDown();

    /// <summary>
    /// Like Down, but true every frame the key is held rather than only on the press frame.
    /// </summary>
    public static bool Held(ConfigEntry<KeyboardShortcut> shortcut) =>
      !TextInputActive() && shortcut.Value.MainKey != KeyCode.None && shortcut.Value.IsPressed();

    public static string KeyName(ConfigEntry<KeyboardShortcut> shortcut) => shortcut.Value.ToString();

    // Component on the object under the crosshair.
    public static T Hovered<T>() where T : Component {
      var hover = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
      return hover != null ? hover.GetComponentInParent<T>() : null;
    }

    // Tints through MaterialMan; ResetHighlight restores the original colour.
    public static void Highlight(GameObject go, Color color) {
      if (go == null || MaterialMan.instance == null) {
        return;
      }

      // Emission is dimmed to 40% so the tint reads as a glow without washing out the colour; red
      // 1 gives an emission of 0.4.
      MaterialMan.instance.SetValue(go, ShaderProps._EmissionColor, color * 0.4f);
      MaterialMan.instance.SetValue(go, ShaderProps._Color, color);
    }

    public static void ResetHighlight(GameObject go) {
      if (go == null || MaterialMan.instance == null) {
        return;
      }

      // Both properties are reset, so a highlight must always be paired with this call to drop the
      // tint.
      MaterialMan.instance.ResetValue(go, ShaderProps._Color);
      MaterialMan.instance.ResetValue(go, ShaderProps._EmissionColor);
    }

    // Claims the ZDO when another client has ownership.
    public static bool Own(ZNetView nview) {
      if (nview == null || !nview.IsValid()) {
        return false;
      }

      // A claim is only requested when needed, since claiming repeatedly would resend ownership
      // each frame.
      if (!nview.IsOwner()) {
        nview.ClaimOwnership();
      }

      // Ownership is checked again after the claim, so false means the claim did not take effect
      // here.
      return nview.IsOwner();
    }

    // Prefab name without "(Clone)"
    public static string PrefabName(GameObject go) => Utils.GetPrefabName(go);

    // Comma or semicolon separated list as a case insensitive set.
    public static HashSet<string> ParseList(string csv) {
      // Duplicates differing only in case collapse into one entry; an empty or separator-only
      // string gives an empty set.
      var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var part in csv.Split(new[] {',', ';'
      }, StringSplitOptions.RemoveEmptyEntries)) {
        // Trimming can leave nothing of an entry made of spaces, which is skipped.
        var value = part.Trim();
        if (value.Length > 0) {
          set.Add(value);
        }
      }

      return set;
    }

    // ZDOID as a single string, "userId:uid", empty for ZDOID.None.
    public static string ZdoidToString(ZDOID id) => id.IsNone() ? "" : $"{id.UserID}:{id.ID}";

    public static ZDOID ZdoidFromString(string text) {
      // Anything other than exactly two numeric parts, including the empty string from
      // ZdoidToString, gives ZDOID.None; a null text throws.
      var parts = text.Split(':');
      return parts.Length == 2 && long.TryParse(parts[0], out var user) && uint.TryParse(parts[1], out var uid)
        ? new ZDOID(user, uid)
        : ZDOID.None;
    }

    // Component on the object with the given id, searched through the children.
    public static T FindInstance<T>(ZDOID id) where T : Component {
      // FindInstance only sees objects loaded near this client; ids of unloaded objects give null.
      if (id.IsNone() || ZNetScene.instance == null) {
        return null;
      }

      var go = ZNetScene.instance.FindInstance(id);
      return go != null ? go.GetComponentInChildren<T>() : null;
    }
  }
}
