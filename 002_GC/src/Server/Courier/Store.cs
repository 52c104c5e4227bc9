/*
 * Keeps each cargo as a persistent world object of a custom empty prefab, parked far off at a
 * fixed spot. Its fields hold owner id and name, chest size, fill, serialized items, state, origin
 * and creation time, and are stored under stable hash keys. On first use, Records scans every
 * world object once, caches the cargo objects, turns Waiting and Locked into Carried, and then
 * runs PurgeDelivered. Later calls only drop invalid entries from that cache. All lookups go
 * through this list, and Reset forces a fresh scan.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Courier
{
    /// <summary>
    /// Das Welt-Objekt, in dem eine Fracht über die Luft reist.
    /// </summary>
    internal static partial class Store
    {
        internal const string Prefab = "GC_CourierCargo";

        internal static void CreatePrefab()
        {
            // The handler removes itself, so the prefab is built only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefab;
            var core = PrefabManager.Instance.CreateEmptyPrefab(Prefab, true);
            if (core == null)
            {
                CourierAnchor.Log.LogError("Walküren-Transport: Welt-Objekt GC_CourierCargo konnte nicht angelegt werden.");
                return;
            }
            // Collider, renderer and mesh filter are removed, so the object has no shape or
            // physics and shows nothing.
            foreach (Component c in core.GetComponents<Component>())
                if (c is Collider || c is Renderer || c is MeshFilter) UnityEngine.Object.DestroyImmediate(c);
            core.GetComponent<ZNetView>().m_persistent = true;
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(core, false));
        }

        internal static readonly int PrefabHash = Prefab.GetStableHashCode();

        /// <summary>
        /// Keys for the fields of each cargo object. The defaults passed when reading (0, "", 6, 3)
        /// apply to cargo that lacks a field.
        /// </summary>
        private static readonly int PlayerHash  = "gc_courier_player".GetStableHashCode();
        private static readonly int NameHash    = "gc_courier_name".GetStableHashCode();
        private static readonly int ItemsHash   = "gc_courier_items".GetStableHashCode();
        private static readonly int WidthHash   = "gc_courier_w".GetStableHashCode();
        private static readonly int HeightHash  = "gc_courier_h".GetStableHashCode();
        private static readonly int FillHash    = "gc_courier_fill".GetStableHashCode();
        private static readonly int StateHash   = "gc_courier_state".GetStableHashCode();
        private static readonly int OriginHash  = "gc_courier_origin".GetStableHashCode();
        private static readonly int TimeHash    = "gc_courier_time".GetStableHashCode();

        /// <summary>
        /// The recipient is kept under its own key because MarkDelivered sets the player field to
        /// 0, after which StateOf and FirstCarried no longer match the cargo.
        /// </summary>
        private static readonly int DeliveredPlayerHash = "gc_courier_delivered_player".GetStableHashCode();
        private static readonly int DeliveredTimeHash = "gc_courier_delivered_time".GetStableHashCode();
        /// <summary>
        /// Delivered records are kept for this long; PurgeDelivered is run after the first scan.
        /// </summary>
        internal static readonly TimeSpan KeepDelivered = TimeSpan.FromDays(7);

        /// <summary>
        /// Every cargo is created near this point, offset by its player and by the number of known
        /// records.
        /// </summary>
        private static readonly Vector3 Parking = new Vector3(-12500f, 0f, -12500f);
        private static bool scanned;
        private static readonly List<ZDO> All = new List<ZDO>();

        /// <summary>Vergisst die gefundenen Frachten; beim nächsten Zugriff wird neu gesucht.</summary>
        internal static void Reset()
        {
            All.Clear();
            scanned = false;
        }

        private static List<ZDO> Records()
        {
            // The scan runs only once a ZDOMan exists. Before that, an empty list is returned and
            // scanned stays false.
            if (!scanned && ZDOMan.instance != null)
            {
                scanned = true;
                All.Clear();
                int delivered = 0;
                foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                {
                    if (zdo == null || zdo.GetPrefab() != PrefabHash) continue;
                    All.Add(zdo);
                    int state = zdo.GetInt(StateHash, 0);
                    // A cargo found Waiting or Locked is set to Carried, so those states never
                    // survive a scan.
                    if (state == (int)CargoState.Waiting || state == (int)CargoState.Locked)
                        zdo.Set(StateHash, (int)CargoState.Carried);
                    else if (state == (int)CargoState.Delivered) delivered++;
                }
                if (All.Count > 0)
                    CourierAnchor.Log.LogInfo($"Walküren-Transport: {All.Count - delivered} Fracht(en) in der Luft gefunden, {delivered} abgelieferte aufbewahrt.");
                PurgeDelivered();
            }
            // Runs on every call and drops entries whose world object has become invalid.
            All.RemoveAll(z => z == null || !z.IsValid());
            return All;
        }

        /// <summary>Legt die Fracht ein und gibt ihr Welt-Objekt zurück.</summary>
        internal static ZDO Put(long playerId, string playerName, int width, int height,
            float fill, byte[] items, Vector3 origin)
        {
            // For playerId 0x1234 with 3 known records, the low byte 0x34 = 52 gives an x offset
            // of 104 and a z offset of 6, which places the cargo at (-12396, 0, -12494).
            List<ZDO> all = Records();
            var zdo = ZDOMan.instance.CreateNewZDO(
                Parking + new Vector3((playerId & 0xFF) * 2f, 0f, all.Count * 2f), PrefabHash);
            zdo.SetPrefab(PrefabHash);
            zdo.Persistent = true;
            zdo.Set(PlayerHash, playerId);
            zdo.Set(NameHash, playerName);
            zdo.Set(WidthHash, width);
            zdo.Set(HeightHash, height);
            zdo.Set(FillHash, fill);
            zdo.Set(ItemsHash, items);
            zdo.Set(StateHash, (int)CargoState.Waiting);
            zdo.Set(OriginHash, origin);
            // UTC ticks. FirstCarried compares these to pick the oldest cargo.
            zdo.Set(TimeHash, DateTime.UtcNow.Ticks);
            // The new record is added to the cached list directly, so no rescan is needed.
            all.Add(zdo);
            return zdo;
        }

        /// <summary>
        /// When a player has several cargos, Carried wins at once, Locked beats Waiting, and
        /// Waiting counts only if nothing else was found. Delivered and unknown states give None.
        /// For example, Waiting plus Locked returns Locked.
        /// </summary>
        internal static CargoState StateOf(long playerId)
        {
            CargoState result = CargoState.None;
            foreach (ZDO zdo in Records())
            {
                if (zdo.GetLong(PlayerHash, 0L) != playerId) continue;
                var state = (CargoState)zdo.GetInt(StateHash, (int)CargoState.None);
                if (state == CargoState.Carried) return CargoState.Carried;
                if (state == CargoState.Locked) result = CargoState.Locked;
                else if (state == CargoState.Waiting && result == CargoState.None) result = CargoState.Waiting;
            }
            return result;
        }

        internal static CargoState StateOfRecord(ZDO zdo) => (CargoState)zdo.GetInt(StateHash, (int)CargoState.None);

        /// <summary>
        /// Returns the player's Carried cargo with the smallest creation time. On equal times the
        /// one earlier in the list wins, and a missing time counts as 0.
        /// </summary>
        internal static ZDO FirstCarried(long playerId)
        {
            ZDO result = null;
            foreach (ZDO zdo in Records())
            {
                if (zdo.GetLong(PlayerHash, 0L) != playerId) continue;
                if ((CargoState)zdo.GetInt(StateHash, (int)CargoState.None) != CargoState.Carried) continue;
                if (result == null || zdo.GetLong(TimeHash, 0L) < result.GetLong(TimeHash, 0L)) result = zdo;
            }
            return result;
        }

        /// <summary>Die Fracht mit dieser ZDO-Kennung.</summary>
        internal static ZDO Find(ZDOID id)
        {
            foreach (ZDO zdo in Records())
                if (zdo.m_uid == id) return zdo;
            return null;
        }

        internal static void SetState(ZDO zdo, CargoState state) => zdo.Set(StateHash, (int)state);

        internal static float Fill(ZDO zdo) => zdo.GetFloat(FillHash, 0f);

        internal static long PlayerOf(ZDO zdo) => zdo.GetLong(PlayerHash, 0L);

        internal static string NameOf(ZDO zdo) => zdo.GetString(NameHash, "");

        /// <summary>Die verpackte Truhe – Breite, Höhe, Füllung und Gegenstände.</summary>
        internal static ZPackage Package(ZDO zdo)
        {
            // Writes width, height, fill and items in this order, so whoever reads the package
            // must read them in the same order. Defaults are a 6×3 chest, fill 0 and an empty item
            // array.
            var package = new ZPackage();
            package.Write(zdo.GetInt(WidthHash, 6));
            package.Write(zdo.GetInt(HeightHash, 3));
            package.Write(zdo.GetFloat(FillHash, 0));
            package.Write(zdo.GetByteArray(ItemsHash) ?? Array.Empty<byte>());
            return package;
        }

        /// <summary>Markiert die Fracht als abgeliefert und merkt sich Empfänger und Zeitpunkt.</summary>
        internal static void MarkDelivered(ZDO zdo)
        {
            // The owner is copied to the recipient field before the player field is cleared.
            // Reversing the two steps would record 0 as recipient.
            zdo.Set(DeliveredPlayerHash, zdo.GetLong(PlayerHash, 0L));
            zdo.Set(DeliveredTimeHash, DateTime.UtcNow.Ticks);
            zdo.Set(StateHash, (int)CargoState.Delivered);
            zdo.Set(PlayerHash, 0L);
        }

        /// <summary>Der Spieler, der die Fracht quittiert hat; 0, solange sie noch rollt.</summary>
        internal static long DeliveredTo(ZDO zdo) => zdo.GetLong(DeliveredPlayerHash, 0L);

        internal static void Remove(ZDO zdo)
        {
            Records().Remove(zdo);
            // The session takes ownership of the object before asking ZDOMan to destroy it.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>Kurzbeschreibung der Fracht für das Protokoll.</summary>
        internal static string Describe(ZDO zdo)
        {
            int slots = 0;
            try
            {
                byte[] items = zdo.GetByteArray(ItemsHash);
                if (items != null)
                {
                    // Width and height are raised to at least 1 so the inventory can be built. Any
                    // error while loading the items leaves the count at 0.
                    var inv = new Inventory("courier", null,
                        Math.Max(1, zdo.GetInt(WidthHash, 6)), Math.Max(1, zdo.GetInt(HeightHash, 3)));
                    inv.Load(new ZPackage(items));
                    slots = inv.NrOfItems();
                }
            }
            catch (Exception) { }
            // A delivered cargo has player 0, so the recipient is shown instead.
            long who = StateOfRecord(zdo) == CargoState.Delivered ? DeliveredTo(zdo) : PlayerOf(zdo);
            return $"{NameOf(zdo)} ({who}), {slots} Stapel";
        }
    }
}
