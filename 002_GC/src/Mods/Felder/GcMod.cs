/*
 * Entry point of the Felder module. On start it registers with the core, hands the shared logger
 * and module to both the client and server layers, binds each layer's settings, takes over old
 * settings, applies the Harmony patches one by one and builds two settings menus. Every frame it
 * runs the client field update through the module's guard, except on a server without display.
 * GcMod supplies the identity reported to the core and the list of patch classes, and collects
 * patch failures rather than stopping start-up.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace GC.Mods.Felder
{
  /// <summary>
  /// Requires Jotunn and the core mod; Jotunn checks that each client has this mod with the same
  /// major and minor version.
  /// </summary>
  [BepInPlugin( GcMod.Guid, GcMod.Name, GcMod.Version )]
  [BepInDependency( Jotunn.Main.ModGuid )]
  [BepInDependency( "sollavex.gc.kern" )]
  [NetworkCompatibility( CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor )]
  public class Plugin : BaseUnityPlugin
  {
    internal static GcModule Module;

    private void Awake()
    {
      // Im Kern melden; der Modul-Verweis wird in beiden Schichten gesetzt.
      Module = GcKern.Register( this, Logger, GcMod.Info );
      // Both layers get the logger and module before their Init calls, because the server Init
      // copies ServerState.Log into its own field.
      GC.Client.ClientLayer.Log    = Logger; GC.Client.ClientLayer.Module = Module;
      GC.Server.ServerState.Log    = Logger; GC.Server.ServerState.Module = Module;

      // One Harmony instance under the module Guid is shared by the client Init and PatchAll.
      Harmony Harmony = new Harmony( GcMod.Guid );
      GC.Client.Fields.Plugin.Init( Config, Harmony );
      // Binds the synced entries that the server menu group below passes to Main and Sub; before
      // this they are null.
      GC.Server.Fields.Plugin.Init( Config );

      // Alte Einstellungen uebernehmen.
      Module.TakeOverOldSettings();

      GcMod.PatchAll( Harmony );

      // Im Servereinstellungs-Menue: die Regeln für alle.
      Module.MenuGroup( key => GcLoc.Get( "gcsv_" + key ) )
        .Main( "fields", GC.Server.Fields.Plugin.Enabled )
        .Sub( "fields_remove",   GC.Server.Fields.Plugin.RemoveBy )
        .Sub( "fields_points",   GC.Server.Fields.Plugin.MaxPoints, 1 )
        .Sub( "fields_edge",     GC.Server.Fields.Plugin.MaxEdge, 5, " m" )
        .Sub( "fields_reach",    GC.Server.Fields.Plugin.Reach, 1, " m" )
        .Sub( "fields_interval", GC.Server.Fields.Plugin.Interval, 0.1, " s" )
        .Sub( "fields_bush",     GC.Server.Fields.Plugin.SpacingBush, 0.1, " m" )
        .Sub( "fields_mushroom", GC.Server.Fields.Plugin.SpacingMushroom, 0.1, " m" )
        .Sub( "fields_other",    GC.Server.Fields.Plugin.SpacingOther, 0.1, " m" );

      // Eigene Seite: Aussehen der Felder.
      Module.MenuGroup( key => GcLoc.Get( "gccm_" + key ), "gck_mod_felder_anzeige" )
        .Main( "fields", GC.Client.Fields.Plugin.Enabled )
        .Sub( "fields_color",  GC.Client.Fields.Plugin.Tint )
        .Sub( "fields_fill",   GC.Client.Fields.Plugin.FillOpacity, 5, " %" )
        .Sub( "fields_line",   GC.Client.Fields.Plugin.LineOpacity, 5, " %" );
    }

    private void Update()
    {
      // Auf dem Server ohne Anzeige braucht die Anzeige-Schicht diese Schleife nicht.
      if ( Gc.IsHeadless ) return;
      // The client update is handed to the module's Guard under the label Felder instead of being
      // called directly.
      Module.Guard( "Felder", GC.Client.Fields.Plugin.Update );
    }
  }

  /// <summary>
  /// Kenndaten des Moduls und die Patches, die es einspielt.
  /// </summary>
  internal static class GcMod
  {
    public const string Id = "felder";
    public const string Guid = "sollavex.gc.felder";
    public const string Name = "GC_Felder";
    public const string Version = "1.11.0";
    public const int Stufe = 3;

    /// <summary>Wird beim Kern gemeldet.</summary>
    public static GcModInfo Info
    {
      get
      {
        // A new info object is built on every read; AlteConfig lists two file names separated by a
        // semicolon.
        return new GcModInfo
        {
          Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
          Seite = GcSeite.Alle, Braucht = new string[ 0 ],
          Partner = new string[ 0 ], Fremd = new string[ 0 ],
          AlteConfig = "sollavex.gc_client.cfg;sollavex.gc_server.cfg",
          Ausgleich = 0f
        };
      }
    }

    /// <summary>
    /// Spielt die Patches einzeln ein. Schlaegt einer fehl, wird er vermerkt
    /// und gemeldet; die uebrigen werden trotzdem eingespielt.
    /// </summary>
    public static void PatchAll( Harmony harmony )
    {
      // Each type is patched in its own try block, so one failing class does not stop the ones
      // after it.
      foreach ( Type PatchType in PatchTypes )
      {
        try
        {
          harmony.CreateClassProcessor( PatchType ).Patch();
        }
        catch ( Exception Ex )
        {
          // The short type name goes into FailedPatches, while the log message carries the full
          // name and the exception text.
          FailedPatches.Add( PatchType.Name );
          Logger.CreateLogSource( Name ).LogError( string.Format(
            "Patch {0} nicht eingespielt, diese Funktion fehlt: {1}",
            PatchType.FullName, Ex ) );
        }
      }
    }

    /// <summary>
    /// PatchAll patches in this order; a class added here is picked up with no other change.
    /// </summary>
    public static readonly Type[] PatchTypes = new Type[]
    {
      typeof( GC.Client.Fields.FieldClickPatch ),
      typeof( GC.Client.Fields.FieldEscapePatch ),
      typeof( GC.Client.Fields.FieldGhostLastPatch ),
      typeof( GC.Client.Fields.FieldGhostPatch ),
      typeof( GC.Client.Fields.FieldPlacedPatch ),
      typeof( GC.Client.Fields.FieldRayPatch ),
      typeof( GC.Client.Fields.FieldRightClickPatch )
    };

    /// <summary>
    /// Filled only by PatchAll and never cleared here; names appear in the order of PatchTypes.
    /// </summary>
    public static readonly List<string> FailedPatches = new List<string>();
  }
}
