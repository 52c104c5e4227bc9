/*
 * Binds the field rules as synced config entries in the 11 - Fields section, publishes their
 * current values under short keys, and creates the networked GC_Field prefab once vanilla prefabs
 * are available. Init must run after ServerState.Log is set, since it copies that logger. Each
 * published value is read through a delegate, so changes to an entry are seen when the value is
 * read rather than fixed at Init.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;

namespace GC.Server.Fields
{
  /// <summary>
  /// Felder: die Pflicht-Schicht. Sie bindet die Regeln fuer die Felder
  /// synchronisiert, veroeffentlicht ihre Werte und legt das Welt-Objekt
  /// der Felder an.
  /// </summary>
  internal static class Plugin
  {
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<Removers> RemoveBy;
    internal static ConfigEntry<int> MaxPoints;
    internal static ConfigEntry<float> MaxEdge;
    internal static ConfigEntry<float> Reach;
    internal static ConfigEntry<float> Interval;
    internal static ConfigEntry<float> SpacingBush;
    internal static ConfigEntry<float> SpacingMushroom;
    internal static ConfigEntry<float> SpacingOther;

    internal static void Init( ConfigFile Config )
    {
      // Copied once, so ServerState.Log must be set before Init; CreatePrefab logs through this
      // copy.
      Log = ServerState.Log;

      const string Grp = "11 - Fields";

      Enabled      = Gc.BindSynced( Config, Grp, "Enabled", true,
        "Felder mit dem Kultivator markieren und automatisch in Reihen " +
          "bepflanzen (Zeichnen und Pflanzen in GC_Client, wird vom Server vorgegeben)." );
      // Removers is an enum; it is published below as its int value.
      RemoveBy     = Gc.BindSynced( Config, Grp, "RemoveBy", Removers.Everyone,
        "Wer ein Feld aufheben darf: Everyone (alle), CreatorOrAdmin " +
          "(Ersteller und Admins), CreatorGuildLeadersOrAdmin (Ersteller, " +
          "Leiter und Co-Leiter seiner Gilde, Admins; ohne Gilden-Mod wie " +
          "CreatorOrAdmin), AdminOnly (nur Admins). Die Pflanzen bleiben " +
          "immer stehen." );
      MaxPoints    = Gc.BindSynced( Config, Grp, "MaxPoints", 32,
        "Höchstzahl Eckpunkte je Feld, 0 = unbegrenzt.",
        new AcceptableValueRange<int>( 0, 1000 ) );
      MaxEdge      = Gc.BindSynced( Config, Grp, "MaxEdgeLength", 50f,
        "Höchstlänge einer Feldkante in Metern, 0 = unbegrenzt.",
        new AcceptableValueRange<float>( 0f, 1000f ) );
      Reach        = Gc.BindSynced( Config, Grp, "Reach", 10f,
        "So weit vom Spieler werden Plätze im Feld bepflanzt (Meter). Man " +
          "kann sich dabei bewegen.",
        new AcceptableValueRange<float>( 2f, 100f ) );
      Interval     = Gc.BindSynced( Config, Grp, "PlantInterval", 0.5f,
        "Sekunden zwischen zwei Pflanzen beim Halten von E (Valheim selbst " +
          "braucht mindestens 0,4 s).",
        new AcceptableValueRange<float>( 0.1f, 10f ) );
      SpacingBush  = Gc.BindSynced( Config, Grp, "SpacingBush", 1.5f,
        "Abstand für Sträucher ohne eigene Wachstumsregel (z. B. " +
          "Beerensträucher aus PlantEverything), in Metern.",
        new AcceptableValueRange<float>( 0.1f, 50f ) );
      SpacingMushroom = Gc.BindSynced( Config, Grp, "SpacingMushroom", 0.5f,
        "Abstand für Pilze ohne eigene Wachstumsregel, in Metern.",
        new AcceptableValueRange<float>( 0.1f, 50f ) );
      SpacingOther = Gc.BindSynced( Config, Grp, "SpacingOther", 1f,
        "Abstand für alles andere ohne eigene Wachstumsregel (Blumen, " +
          "Disteln usw.), in Metern.",
        new AcceptableValueRange<float>( 0.1f, 50f ) );

      // Each key maps to a lambda that reads the entry's Value when called, so the published
      // values track later config changes.
      GcFields.Publish( new Dictionary<string, Func<object>>
      {
        { "enabled",       () => Enabled.Value },
        { "removeBy",      () => (int) RemoveBy.Value },
        { "maxPoints",     () => MaxPoints.Value },
        { "maxEdge",       () => MaxEdge.Value },
        { "reach",         () => Reach.Value },
        { "interval",      () => Interval.Value },
        { "spacingBush",   () => SpacingBush.Value },
        { "spacingMushroom", () => SpacingMushroom.Value },
        { "spacingOther",  () => SpacingOther.Value }
      } );

      // CreatePrefab runs when Jotunn raises this event, not during Init.
      Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += CreatePrefab;
    }

    private static void CreatePrefab()
    {
      // Unsubscribing first means the prefab is created at most once even if the event fires
      // again.
      Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefab;

      // The true argument asks Jotunn for a prefab with a ZNetView, which is why one is fetched
      // below.
      UnityEngine.GameObject FieldPrefab = Jotunn.Managers.PrefabManager.Instance
        .CreateEmptyPrefab( "GC_Field", true );
      // On failure only the error is logged and nothing is registered.
      if ( FieldPrefab == null )
      {
        Log.LogError( "Felder: Welt-Objekt GC_Field konnte nicht angelegt werden." );
        return;
      }
      // Colliders, renderers and mesh filters are destroyed, so the field object has no shape or
      // visible mesh and keeps only its other components such as the ZNetView.
      foreach ( UnityEngine.Component C in FieldPrefab
        .GetComponents<UnityEngine.Component>() )
        if ( C is UnityEngine.Collider || C is UnityEngine.Renderer
          || C is UnityEngine.MeshFilter )
          UnityEngine.Object.DestroyImmediate( C );
      ZNetView ZView = FieldPrefab.GetComponent<ZNetView>();
      // Persistent keeps field objects saved with the world; distant marks them for syncing beyond
      // the nearby area.
      ZView.m_persistent = true;
      ZView.m_distant    = true;
      // The false flag keeps Jotunn from running its reference fix-up on this prefab.
      Jotunn.Managers.PrefabManager.Instance.AddPrefab(
        new Jotunn.Entities.CustomPrefab( FieldPrefab, false ) );

      Log.LogInfo( "Felder: Welt-Objekt GC_Field angelegt." );
    }
  }
}
