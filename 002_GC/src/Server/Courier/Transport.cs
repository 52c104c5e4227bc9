/*
 * Sends a cart's contents by courier and later drops them back at the whistler, with every
 * decision made by the server over routed RPCs. A whistle next to a cart asks the server to send
 * it. The server checks the sender and the distance, reserves the cart and asks the client that
 * owns the cart to claim it. That client takes the fee, packs the inventory into a package,
 * destroys the cart and reports the cargo back. The server stores a record, queues a pickup (with
 * the easter egg, a guard fight comes first), runs one pickup at a time from the tick, and then
 * marks the cargo carried, or locked until a raid ends. The static client fields mirror the
 * server's confirmed state, and RegisterRpcs resets both halves.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Server.Leash;
using GC.Shared;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Courier;

/// <summary>Walküren-Transport mit Karren: ein Pfiff mit der Walkürenpfeife neben einem Karren mit Loxfleisch und Ymir-Fleisch
/// lässt ihn von einer Walküre abholen (auch mit Fracht, die nicht durchs Portal darf). Der nächste Pfiff ruft den Karren dorthin,
/// wo man steht.
/// <para>Über Routed-RPC, alles vom Wirt entschieden: der Pfiff geht an den Wirt, dieser prüft den Absender und schickt die
/// Anfrage an den Besitzer des Karrens; der nimmt die Gebühr, packt die Fracht ein, entfernt den Karren und meldet die Fracht
/// zurück.</para></summary>
internal static partial class Transport
{
  // --- Was im Karren liegen muss --- 
  internal const string LoxMeat = "LoxMeat";
  internal const string YmirFlesh = "YmirRemains";
  internal const string CartPrefab = "Cart";
  internal const float CartReach = 1f;
  internal const float ShowRange = 150f;

  /// <summary>
  /// Each RPC name is used as the same string by the sender and by the receiving peer, so renaming
  /// one breaks that message between peers.
  /// </summary>
  private const string RpcSend = "GC_Courier_Send";
  private const string RpcDeliver = "GC_Courier_Deliver";
  private const string RpcDelivered = "GC_Courier_Delivered";
  private const string RpcQuery = "GC_Courier_Query";
  private const string RpcStored = "GC_Courier_Stored";
  private const string RpcClaimFailed = "GC_Courier_ClaimFailed";
  private const string RpcDeliverFailed = "GC_Courier_DeliverFailed";
  /// <summary>
  /// The only RPC sent with the cart's ZDOID as the target, so it reaches that cart's object on the
  /// peer that owns it rather than a handler registered in RegisterRpcs.
  /// </summary>
  internal const string RpcClaim = "GC_Courier_Claim";
  private const string RpcState = "GC_Courier_State";
  private const string RpcMessage = "GC_Courier_Msg";
  private const string RpcCargo = "GC_Courier_Cargo";
  private const string RpcCall = "GC_Courier_Call";
  private const string RpcPickup = "GC_Courier_Pickup";
  private const string RpcDrop = "GC_Courier_Drop";
  private const string RpcRaid = "GC_Courier_Raid";
  private const string RpcFinale = "GC_Courier_Finale";
  private const string RpcGuards = "GC_Courier_Guards";

  internal const string DescriptionKey = "gc_whistle_valkyrie_desc";

  /// <summary>
  /// A stable hash, so it can be compared with ZDO prefab hashes from any peer.
  /// </summary>
  internal static readonly int CartHash = StringExtensionMethods.GetStableHashCode(CartPrefab);
  internal static ConfigEntry<bool> Enabled = null!;
  internal static ConfigEntry<int> MeatAmount = null!;
  internal static ConfigEntry<int> YmirAmount = null!;
  internal static ConfigEntry<bool> RaidAfter = null!;
  internal static ConfigEntry<bool> EasterEgg = null!;

  internal static void Init(ConfigFile config)
  {
    Enabled = config.BindSynced("12 - Courier", "Enabled", true,
        "Walküren-Transport: Walkürenpfeife (Schwarzmetall + Donnerstein, Schmiede) neben einem Karren mit " +
        "Loxfleisch und Ymir-Fleisch: eine Walküre holt ihn ab (auch mit Fracht, die nicht durchs Portal darf). " +
        "Der nächste Pfiff mit einer Walkürenpfeife ruft den Karren dorthin, wo man steht.");
    MeatAmount = config.BindSynced("12 - Courier", LoxMeat, 20,
        "So viel rohes Loxfleisch muss im Karren liegen. Die Walküre nimmt es sich, der Rest der Fracht kommt an.",
        new AcceptableValueRange<int>(0, 100));
    YmirAmount = config.BindSynced("12 - Courier", "YmirFlesh", 1,
        "So viel Ymir-Fleisch muss zusätzlich im Karren liegen. Die Walküre nimmt es mit dem Loxfleisch " +
        "(Jan, 25.10.2026: statt dass die Pfeife beim Abliefern zerbricht).",
        new AcceptableValueRange<int>(0, 20));
    RaidAfter = config.BindSynced("12 - Courier", "RaidAfterPickup", true,
        "Nach dem Abholen beginnt am Karren ein Raid, der in der Welt gerade möglich ist (wie Valheims eigene " +
        "Raids, aber auch ohne Gebäude in der Nähe). Mit Easteregg: Kampfhühner.");
    EasterEgg = config.BindSynced("12 - Courier", "EasterEgg", false,
        "Easteregg: Das Abholen wird völlig übertrieben (Lärm, Blitze, Beben, Feuer am Himmel …, kein zusätzlicher Schaden), " +
        "statt der Walküre kommt eine Möwe, und der Raid danach besteht aus Kampfhühnern. Das Abliefern bleibt gleich.");

    // Toggling the feature rebuilds the whistle recipes at runtime.
    Enabled.SettingChanged += (_, _) => Whistles.ApplyRecipes();
    // The store prefab can only be built once the vanilla prefabs exist, so its creation waits for
    // that event.
    PrefabManager.OnVanillaPrefabsAvailable += Store.CreatePrefab;
    RaidHens.Init();

    AddLocalization();
  }

  private static void AddLocalization()
  {
    var localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
    foreach (var name in new[] { "gc_whistle_valkyrie", DescriptionKey, "gc_raidhen", "gc_henraid_start", "gc_henraid_end" })
    {
      // The key is copied because AddTranslation takes it by ref.
      var key = name;
      foreach (var pair in GcLoc.AllLanguages(key))
      {
        // Die Beschreibung trägt die Menge der Fracht im Text.
        var text = key == DescriptionKey ? pair.Value.Replace("$1", MeatAmount.Value.ToString()).Replace("$2", YmirAmount.Value.ToString()) : pair.Value;
        var language = pair.Key;
        localization.AddTranslation(ref language, ref key, text);
      }
    }
  }

  /// <summary>Der Tooltip-Text der Pfeife.</summary>
  internal static string Description()
  {
    // Unlike the registered translation, this formats the tooltip with the config values at call
    // time.
    return GcLoc.Get(DescriptionKey, MeatAmount.Value, YmirAmount.Value);
  }

  /// <summary>
  /// Stays false until Init has bound the entry, so calls made before that fall through.
  /// </summary>
  internal static bool On => Enabled != null && Enabled.Value;

  // --- Der Pfiff --- 

  internal static void Tick()
  {
    // The server step runs on every instance and returns at once where this is not the server; a
    // headless instance skips the player and effect steps.
    Guard("Server", ServerTick);
    if (Gc.IsHeadless) return;
    Guard("Spieler", ClientTick);
    Guard("Effekte", Show.Tick);
  }

  /// <summary>
  /// Holds the names of parts that have already failed; it is never cleared, so a part that keeps
  /// throwing is logged only the first time.
  /// </summary>
  private static readonly HashSet<string> Reported = new();
  /// <summary>Ein Fehler in einem Teil bricht nur diesen Schritt ab, nicht den ganzen Tick; jeder Teil wird nur einmal gemeldet.</summary>
  private static void Guard(string part, Action action)
  {
    try { action(); }
    catch (Exception error)
    {
      if (Reported.Add(part)) CourierAnchor.Log.LogWarning($"Walküren-Transport ({part}): {error}");
    }
  }

  /// <summary>Der eigene, bestätigte Zustand (für Tooltip und Meldungen). Nur im Spiel.</summary>
  internal static CargoState MyState => state;

  /// <summary>
  /// Changed only by RPC_State and reset in RegisterRpcs, so it always reflects the last answer
  /// from the server.
  /// </summary>
  private static CargoState state = CargoState.None;
  /// <summary>
  /// Queue position from the server: a positive number is the place in line, counting the pickup in
  /// progress; -1 means a guard fight; 0 means no position.
  /// </summary>
  private static int place;
  /// <summary>
  /// Set by the first state reply; until then whistles and ClientTick keep asking.
  /// </summary>
  private static bool known;
  /// <summary>
  /// A whistle sets this to 6 or 8 seconds ahead, and any reply from the server clears it.
  /// </summary>
  private static float waitUntil;       // während der Server antwortet
  /// <summary>
  /// Shared by every query path, so whistles and ClientTick together ask at most once every four
  /// seconds.
  /// </summary>
  private static float nextQuery;
  /// <summary>
  /// Counts only the queries started by ClientTick.
  /// </summary>
  private static int queries;

  /// <summary>Der Name des rohen Loxfleischs (wird gecacht).</summary>
  internal static string MeatName()
  {
    // The lookup is repeated until it succeeds, because the cache stays null while ObjectDB is
    // missing; until then the raw localization token is returned.
    if (meatName == null && ObjectDB.instance != null)
      meatName = ObjectDB.instance.GetItemPrefab(LoxMeat)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
    return meatName ?? "$item_loxmeat";
  }
  /// <summary>Der Name des Ymir-Fleischs (wird gecacht).</summary>
  internal static string YmirName()
  {
    if (ymirName == null && ObjectDB.instance != null)
      ymirName = ObjectDB.instance.GetItemPrefab(YmirFlesh)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
    return ymirName ?? "$item_ymirremains";
  }

  private static string? meatName;
  private static string? ymirName;

  /// <summary>Liegt genug Loxfleisch und Ymir-Fleisch im Inventar?</summary>
  internal static bool HasCargoFee(Inventory inventory, int meat, int ymir)
  {
    // Items are counted by their shared display name, so an amount of 0 always passes.
    return inventory.CountItems(MeatName(), -1, true) >= meat && inventory.CountItems(YmirName(), -1, true) >= ymir;
  }

  /// <summary>Pfiff mit der Walkürenpfeife: ruft getragene Fracht her oder schickt den Karren in Reichweite los.
  /// <i>true</i> heißt: der Pfiff ist verbraucht.</summary>
  internal static bool OnWhistle(Player player, ItemDrop.ItemData item)
  {
    // Checks run in a fixed order: a reply still pending, then carried cargo, locked, waiting, and
    // only then a cart next to the player.
    if (!On || ZRoutedRpc.instance == null || ZNet.instance == null) return false;

    // Returns true, so a repeated whistle is consumed without sending anything while the server
    // has not answered.
    if (Time.time < waitUntil) return true;                 // die Antwort steht noch aus
    // The query only throttles and asks; this whistle still decides on the state it already has.
    if (!known) Query();

    if (state == CargoState.Carried)                        // die Fracht ist unterwegs: der Pfiff ruft sie her
    {
      // Delivery is refused indoors, and the whistle is not consumed.
      if (player.InInterior()) { Gc.Center(GcLoc.Get("gccr_interior")); return false; }
      // Asks the server for the delivery and waits up to 6 seconds for a reply.
      waitUntil = Time.time + 6f;
      ZRoutedRpc.instance.InvokeRoutedRPC(Transport.RpcDeliver, player.GetPlayerID(), player.transform.position);
      return true;
    }
    if (state == CargoState.Locked) { Gc.Center(GcLoc.Get("gccr_locked")); return false; }
    if (state == CargoState.Waiting)
    {
      // Picks the message from the queue position: positive for a place in line, negative for the
      // guard fight.
      Gc.Center(place > 0 ? GcLoc.Get("gccr_waiting_place", place)
        : place < 0 ? GcLoc.Get("gccr_waiting_guards")
        : GcLoc.Get("gccr_waiting"));
      return false;
    }

    // With no cart in reach the whistle does nothing and shows no message.
    var vagon = NearCart(player);
    if (vagon == null) return false;

    var meat = MeatAmount.Value;
    var ymir = YmirAmount.Value;
    var container = vagon.m_container;
    // This check is only local; the owner of the cart repeats it in Claim on the inventory it
    // actually holds.
    if (container == null || !HasCargoFee(container.GetInventory(), meat, ymir))
    { Gc.Center(GcLoc.Get("gccr_need_cargo", meat, ymir)); return false; }
    // A cart that is busy or has someone in its seat still consumes the whistle.
    if (vagon.InUse()) { Gc.Center(GcLoc.Get("gccr_cart_busy")); return true; }
    if (SeatTaken(vagon)) { Gc.Center(GcLoc.Get("gccr_cart_seat")); return true; }
    // The ward check at the cart's position may show its effect and still consumes the whistle
    // when it denies access.
    if (container.m_checkGuardStone && !PrivateArea.CheckAccess(vagon.transform.position, 0, true)) return true;

    // Waits up to 8 seconds; RPC_State or RPC_Message clears the wait earlier.
    waitUntil = Time.time + 8f;
    // Sent without a target peer, so the server receives it together with the player id and the
    // cart's ZDO id.
    ZRoutedRpc.instance.InvokeRoutedRPC(Transport.RpcSend, player.GetPlayerID(), vagon.m_nview.GetZDO().m_uid);
    return true;
  }

  /// <summary>Sitzt jemand auf dem Karren?</summary>
  internal static bool SeatTaken(Vagon vagon)
  {
    // Falls back to a Chair found among the children when the cart has no chair set.
    var chair = vagon.m_chair != null ? vagon.m_chair : vagon.GetComponentInChildren<Chair>();
    return chair != null && chair.m_attachPoint != null && chair.IsInUse();
  }

  /// <summary>Der Karren direkt am Spieler.</summary>
  private static Vagon? NearCart(Player player)
  {
    // Distances are measured from a point 0.9 m above the player's feet.
    var here = player.transform.position + Vector3.up * 0.9f;
    const float reach = 1.5f;
    Vagon? best = null;
    var bestDistance = float.MaxValue;
    foreach (var vagon in Vagon.m_instances)
    {
      if (vagon == null || vagon.m_nview == null || !vagon.m_nview.IsValid() || vagon.m_nview.GetZDO().GetPrefab() != CartHash) continue;
      // Cheap center distance first, so only carts within 6 m pay for the collider scan.
      if (Vector3.Distance(here, vagon.transform.position) > 6f) continue;              // Vorprüfung, sonst GetComponents für jeden fernen Karren

      var distance = float.MaxValue;
      foreach (var collider in vagon.GetComponentsInChildren<BoxCollider>())
        if (!collider.isTrigger && collider.enabled) distance = Mathf.Min(distance, Vector3.Distance(here, collider.ClosestPoint(here)));
      // Without usable colliders the center distance minus 1.5 stands in for the hull: a cart 2.5
      // m away counts as 1.0 and is in reach.
      if (distance == float.MaxValue) distance = Vector3.Distance(here, vagon.transform.position) - 1.5f;
      // Keeps only a cart that is within 1.5 m and strictly closer than the best one so far.
      if (distance > reach || distance >= bestDistance) continue;
      best = vagon;
      bestDistance = distance;
    }

    return best;
  }

  // --- Der Rückkanal ---

  /// <summary>Fragt den eigenen Zustand beim Wirt ab (höchstens alle vier Sekunden).</summary>
  internal static void Query()
  {
    var player = Player.m_localPlayer;
    if (!On || player == null || ZRoutedRpc.instance == null) return;
    // Shares the throttle with ClientTick: a second call within four seconds sends nothing.
    if (Time.time < nextQuery) return;

    nextQuery = Time.time + 4f;
    ZRoutedRpc.instance.InvokeRoutedRPC(Transport.RpcQuery, player.GetPlayerID());
  }

  /// <summary>Bis der Zustand bekannt ist, höchstens vier Anfragen.</summary>
  internal static void ClientTick()
  {
    // Gives up after four attempts, spaced by the query throttle; after that only whistles ask
    // again.
    if (!known && queries < 4 && Player.m_localPlayer != null && Time.time >= nextQuery)
    {
      queries++;
      Query();
    }
  }

  /// <summary>Der Zustandstext der Pfeife (für den Tooltip).</summary>
  internal static string TooltipStatus()
  {
    if (!On) return GcLoc.Get("gccr_tip_off");
    switch (state)
    {
      case CargoState.Carried: return GcLoc.Get("gccr_tip_carried");
      case CargoState.Locked: return GcLoc.Get("gccr_tip_locked");
      case CargoState.Waiting: return GcLoc.Get("gccr_tip_waiting");
      // CargoState.None and any other value give an empty status line.
      default: return "";
    }
  }

  private static void RPC_State(long sender, int newState, int newPlace)
  {
    // Replies from any peer other than the server are ignored.
    if (sender != ServerUid()) return;
    state = (CargoState)newState;
    place = newPlace;
    known = true;
    // Any state reply ends the wait a whistle set.
    waitUntil = 0f;
  }

  private static void RPC_Message(long sender, string key, int value)
  {
    if (sender != ServerUid() || Player.m_localPlayer == null) return;
    waitUntil = 0f;
    // The key is formatted with the sent value first and the local Ymir amount second.
    Gc.Center(GcLoc.Get(key, value, YmirAmount.Value));
  }

  // --- Das Abliefern --- 

  /// <summary>Der Wirt schickt die Fracht zum Abliefern.</summary>
  private static void RPC_Cargo(long sender, long playerId, ZDOID record, ZPackage cargo)
  {
    // Only cargo sent by the server is passed on to the effects.
    if (sender != ServerUid() || Player.m_localPlayer == null) return;
    Show.SetCargo(playerId, record, cargo);
  }

  /// <summary>Der Client quittiert das Abliefern.</summary>
  internal static void ConfirmDelivered(long playerId, ZDOID record)
  {
    // Sent without a target peer, so it goes to the server with the player id and the cargo
    // record.
    ZRoutedRpc.instance?.InvokeRoutedRPC(Transport.RpcDelivered, playerId, record);
  }
  /// <summary>Das Abliefern scheiterte am Client.</summary>
  internal static void DeliveryFailed(long playerId)
  {
    // Lets the server drop its delivery entry so the player can call the cargo again.
    ZRoutedRpc.instance?.InvokeRoutedRPC(Transport.RpcDeliverFailed, playerId);
  }

  /// <summary>Besitzer des Karrens: prüft, nimmt die Gebühr, packt die Fracht ein, entfernt den Karren und meldet die Fracht dem Wirt.</summary>
  internal static void Claim(Vagon vagon, long sender, long playerId, long whistler, int meat)
  {
    var server = ServerUid();
    // Only a claim forwarded by the server is acted on.
    if (sender != server || ZRoutedRpc.instance == null) return;

    var view = vagon.m_nview;
    var container = vagon.m_container;
    // The cart id is taken before anything can destroy the object, so every refusal and the final
    // report name the reserved cart.
    var cart = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    // Refusals go back to the server with the same ids it sent, so its reservation check matches
    // them.
    void Refuse(string reason) => ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcClaimFailed, playerId, whistler, cart, reason);

    if (view == null || !view.IsValid() || !view.IsOwner() || container == null) { Refuse("gccr_no_cart"); return; }
    // Loads the inventory before any check reads it.
    container.Load();
    if (vagon.InUse()) { Refuse("gccr_cart_busy"); return; }
    if (SeatTaken(vagon)) { Refuse("gccr_cart_seat"); return; }
    // Access is checked for the whistler's player id, not for this client's player.
    if (!container.CheckAccess(playerId)) { Refuse("gccr_no_access"); return; }

    var inventory = container.GetInventory();
    var ymir = YmirAmount.Value;
    // The meat amount comes from the server's request, while the Ymir amount is read from the
    // local synced config.
    if (!HasCargoFee(inventory, meat, ymir)) { Refuse("gccr_need_cargo"); return; }
    if (meat > 0) inventory.RemoveItem(MeatName(), meat, -1, true);
    if (ymir > 0) inventory.RemoveItem(YmirName(), ymir, -1, true);

    // Fill is measured after the fee has been removed, so it describes the cargo that will arrive.
    var fill = inventory.SlotsUsedPercentage();
    var slots = new ZPackage();
    inventory.Save(slots);
    var cargo = new ZPackage();
    // Layout is width, height, fill, then slot bytes; RPC_Stored reads them back in exactly this
    // order.
    cargo.Write(inventory.GetWidth());
    cargo.Write(inventory.GetHeight());
    cargo.Write(fill);
    cargo.Write(slots.GetArray());
    // The inventory is emptied and saved before the cart is destroyed, so the package holds the
    // items the cart carried.
    inventory.RemoveAll();
    container.Save();

    // Position and rotation are read before the destroy, for the pickup effects and the store
    // record.
    var position = vagon.transform.position;
    var rotation = vagon.transform.rotation;
    ZNetScene.instance.Destroy(vagon.gameObject);
    ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcStored, playerId, whistler, cart, position, rotation, cargo);
  }

  internal static long ServerUid()
  {
    // Returns 0 without a routed RPC instance, so every sender check against a real peer fails.
    return ZRoutedRpc.instance == null ? 0 : ZRoutedRpc.instance.GetServerPeerID();
  }

  // ============================== Der Server ==================================
  //
  //  - Pfiff (Client): meldet den Karren dem Wirt.
  //  - Wirt: prüft Absender und Abstand, reserviert den Karren und schickt <i>Claim</i> an den Besitzer.
  //  - Besitzer (Client): Gebühr nehmen, Fracht einpacken, Karren entfernen, <i>Stored</i>.
  //  - Wirt: legt die Fracht ab und reiht die Abholung ein (<i>Call</i>, <i>Pickup</i>); mit Easteregg erst der Wächter-Kampf.
  //  - Abliefern (<i>Deliver</i>): der Wirt schickt <i>Drop</i> an alle und die Fracht an den Pfeifer.
  // ==============================================================================

  private sealed class Reservation
  {
    /// <summary>
    /// The verified player id; the reservation is filed under this key in Reserved.
    /// </summary>
    public long PlayerId;
    public long Peer;           // der Pfeifer, der die Meldung erwartet
    /// <summary>
    /// The peer that owned the cart when the reservation was made; only its answer matches.
    /// </summary>
    public long Owner;
    public ZDOID Cart;
    /// <summary>
    /// Set to 60 seconds after the send, in server time.
    /// </summary>
    public double Until;
    /// <summary>
    /// Set when the reservation expires; until then a late Stored is still accepted.
    /// </summary>
    public double LateUntil;
  }

  /// <summary>Eine Abholung durch die Walküre.</summary>
  private sealed class Pickup
  {
    public long PlayerId;
    public ZDOID Cargo;
    public Vector3 Position;
    public Quaternion Rotation;
    /// <summary>
    /// Share of used slots, carried to the effects.
    /// </summary>
    public float Fill;
    public bool Easter;
    public double CallTime;
    /// <summary>
    /// Set to the call time plus the call delay, or the finale delay after a guard fight.
    /// </summary>
    public double NotBefore;    // keine Abholung vor diesem Zeitpunkt
    public double Start;        // wann die Walküre beim Karren ist (Serverzeit)
    /// <summary>
    /// Start plus the pickup duration; ServerTick completes the pickup at this time.
    /// </summary>
    public double End;
  }

  /// <summary>Easteregg: der Wächter-Kampf vor dem Abholen. Die Wächter meldet der Client des Pfeifers, danach prüft der Wirt,
  /// ob sie noch leben; ohne Meldung oder nach 20 Spielminuten kommt die Möwe trotzdem.</summary>
  private sealed class Fight
  {
    public long PlayerId;
    public long Whistler;
    public ZDOID Cargo;
    public Vector3 Position;
    public Quaternion Rotation;
    public float Fill;
    public double CallTime;
    /// <summary>
    /// Set when the whistler's client reports its guards; a fight reports only once.
    /// </summary>
    public bool Reported;
    public double ReportedAt;
    /// <summary>
    /// Next time the guards are checked, every 1.5 seconds.
    /// </summary>
    public double NextCheck;
    public readonly List<ZDOID> Guards = new();
    /// <summary>
    /// A guard whose object was once found and is now gone counts as fallen.
    /// </summary>
    public readonly HashSet<ZDOID> Seen = new();    // einmal vorhanden gesehen
  }

  /// <summary>Fracht, die gerade abgeliefert wird.</summary>
  private sealed class Lend
  {
    /// <summary>
    /// The peer that asked for the delivery; only it may cancel.
    /// </summary>
    public long Peer;
    public ZDOID Cargo;
  }

  /// <summary>
  /// Keyed by player id, so a player has at most one live reservation.
  /// </summary>
  private static readonly Dictionary<long, Reservation> Reserved = new();
  /// <summary>
  /// Expired reservations are kept here for LateSeconds, so cargo that arrives late still finds a
  /// match.
  /// </summary>
  private static readonly List<Reservation> Late = new();
  /// <summary>
  /// The server allows 4 m, more than the client's reach, as room for position lag.
  /// </summary>
  private const float SendReach = 4f;           // der Pfeifer stand am Karren
  private const double LateSeconds = 600;       // eine späte Antwort wird noch 10 Minuten angenommen
  private const double FightSeconds = 1200d;    // 20 Spielminuten
  private const double PurgeSeconds = 600;      // abgelieferte Fracht wird alle 10 Minuten aufgeräumt
  /// <summary>
  /// Starts at 0, so the first server tick purges at once.
  /// </summary>
  private static double nextPurge;
  /// <summary>
  /// Only one pickup runs at a time; the rest wait in Queue in arrival order.
  /// </summary>
  private static Pickup? current;              // die laufende Abholung
  private static readonly List<Pickup> Queue = new();   // alle, die auf die Abholung warten
  private static readonly List<Fight> Fights = new();
  /// <summary>
  /// One entry per player while a drop is in progress; it blocks a second deliver request.
  /// </summary>
  private static readonly Dictionary<long, Lend> Delivering = new();

  private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
  /// <summary>
  /// All server deadlines are compared against this one clock.
  /// </summary>
  internal static double Now => Time.timeAsDouble;

  private static bool PositionOf(long peerUid, out Vector3 position)
  {
    position = Vector3.zero;
    // The host's own session has no peer entry, so its position comes from the local player.
    if (peerUid == ZDOMan.GetSessionID())   // der Wirt pfeift selbst
    {
      if (Player.m_localPlayer == null) return false;
      position = Player.m_localPlayer.transform.position;
      return true;
    }
    // Uses the position of the peer's character ZDO; no peer or no character gives false.
    var peer = ZNet.instance.GetPeer(peerUid);
    var zdo = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
    if (zdo == null) return false;
    position = zdo.GetPosition();
    return true;
  }
  /// <summary>Spieleridentität des Netzpartners (aus seiner Charakter-ZDO).</summary>
  private static long PlayerIdOf(long peerUid, out string name)
  {
    name = "";
    if (ZNet.instance == null || ZDOMan.instance == null) return 0;
    if (peerUid == ZDOMan.GetSessionID())
    {
      var own = Player.m_localPlayer;
      if (own == null) return 0;
      name = own.GetPlayerName();
      return own.GetPlayerID();
    }
    var peer = ZNet.instance.GetPeer(peerUid);
    if (peer == null) return 0;
    name = peer.m_playerName;
    var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
    // Reads the player id stored on the character ZDO, or 0 when the character is not known.
    return zdo == null ? 0 : zdo.GetLong(ZDOVars.s_playerID, 0);
  }
  private static long PeerOfPlayer(long playerId)
  {
    if (ZNet.instance == null) return 0;
    // The local player is checked first; otherwise the peers are searched, and 0 means the player
    // is not online.
    if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId) return ZDOMan.GetSessionID();
    foreach (var peer in ZNet.instance.GetPeers())
      if (PlayerIdOf(peer.m_uid, out _) == playerId) return peer.m_uid;
    return 0;
  }

  private static void SendState(long peer, long playerId)
  {
    if (peer == 0 || ZRoutedRpc.instance == null) return;
    var state = Store.StateOf(playerId);
    var place = 0;
    // Example: with a pickup running and Queue holding A then B, B gets place 1 + 1 + 1 = 3; a
    // player in a guard fight gets -1.
    if (state == CargoState.Waiting && Fights.Exists(fight => fight.PlayerId == playerId)) place = -1;
    else if (state == CargoState.Waiting)
      for (var index = 0; index < Queue.Count; index++)
        if (Queue[index].PlayerId == playerId) { place = index + 1 + (current != null ? 1 : 0); break; }
    ZRoutedRpc.instance.InvokeRoutedRPC(peer, Transport.RpcState, (int)state, place);
  }
  private static void Message(long peer, string key, int value = 0)
  { if (peer != 0) ZRoutedRpc.instance?.InvokeRoutedRPC(peer, Transport.RpcMessage, key, value); }

  /// <summary>Spieler-ID des Absenders prüfen: bei <paramref name="strict"/> ohne Ausnahme, sonst nur wenn eine ID bekannt ist.</summary>
  private static long Verified(long sender, long claimed, bool strict, out string name)
  {
    // Strict: the claimed id must equal the known one, and 0 is rejected. Lenient: a claimed id is
    // also taken when the sender's id is unknown (0), but a mismatch with a known id still gives
    // 0.
    var known = PlayerIdOf(sender, out name);
    if (known == claimed && known != 0) return known;
    return !strict && known == 0 ? claimed : 0;
  }

  private static void RPC_Query(long sender, long playerId)
  {
    if (!IsServer) return;
    // Lenient, so a player whose character is not yet known still learns the state.
    var id = Verified(sender, playerId, false, out _);
    if (id != 0) SendState(sender, id);
  }

  private static void RPC_Send(long sender, long playerId, ZDOID cart)
  {
    if (!IsServer) return;
    if (!On) { Message(sender, "gccr_off"); return; }
    long id = Verified(sender, playerId, true, out _);
    if (id == 0) { Message(sender, "gccr_unknown"); return; }
    // A player who already has cargo in any state gets the current state and a rejection.
    if (Store.StateOf(id) != CargoState.None) { SendState(sender, id); Message(sender, "gccr_already"); return; }

    var now = Now;
    // A second send from the same player is ignored silently while the reservation is still live.
    if (Reserved.TryGetValue(id, out var again) && again.Until > now) return;   // derselbe Pfeifer pfeift doppelt
    // An jedem Karren nur eine Reservierung zugleich
    foreach (var held in Reserved.Values) if (held.Cart == cart && held.Until > now) { Message(sender, "gccr_cart_taken"); return; }

    var zdo = ZDOMan.instance.GetZDO(cart);
    // An owner of 0 means no peer holds the cart, so nobody could claim it.
    if (zdo == null || zdo.GetPrefab() != CartHash || zdo.GetOwner() == 0) { Message(sender, "gccr_no_cart"); return; }
    // Measured from the sender's character to the cart ZDO, with a limit of SendReach.
    if (!PositionOf(sender, out var here) || Vector3.Distance(here, zdo.GetPosition()) > SendReach) { Message(sender, "gccr_too_far"); return; }

    var owner = zdo.GetOwner();
    // The reservation is made before the claim is sent, so a second whistle at the same cart is
    // refused while the claim is pending.
    Reserved[id] = new Reservation { PlayerId = id, Peer = sender, Owner = owner, Cart = cart, Until = now + 60 };
    // Targets the owner peer and the cart object, with the whistler's peer and the server's meat
    // amount.
    ZRoutedRpc.instance.InvokeRoutedRPC(owner, cart, Transport.RpcClaim, id, sender, MeatAmount.Value);
  }

  private static Reservation? Expected(long sender, long playerId, long whistler, ZDOID cart)
  {
    // All four values must match, so an answer from another owner, for another whistler or for
    // another cart is ignored.
    return Reserved.TryGetValue(playerId, out var reservation) && reservation.Owner == sender
           && reservation.Peer == whistler && reservation.Cart == cart ? reservation : null;
  }

  private static void RPC_ClaimFailed(long sender, long playerId, long whistler, ZDOID cart, string reason)
  {
    // Ignored unless it matches a live reservation; on a match the reservation ends and the
    // whistler gets the owner's reason.
    if (!IsServer || Expected(sender, playerId, whistler, cart) == null) return;
    Reserved.Remove(playerId);
    Message(whistler, reason, MeatAmount.Value);
  }

  /// <summary>Das Abliefern scheiterte beim Pfeifer: die Fracht bleibt, wo sie ist.</summary>
  private static void RPC_DeliverFailed(long sender, long playerId)
  {
    // Only the peer that started the delivery can report that it failed.
    if (!IsServer || !Delivering.TryGetValue(playerId, out var lend) || lend.Peer != sender) return;
    Delivering.Remove(playerId);
    CourierAnchor.Log.LogWarning($"Walküren-Transport: Abwerfen bei Spieler {playerId} gescheitert, die Fracht bleibt in der Luft.");
    // The record is left as it is, so the state sent back lets the player call the cargo again.
    SendState(sender, playerId);
    Message(sender, "gccr_drop_failed");
  }

  private static void RPC_Stored(long sender, long playerId, long whistler, ZDOID cart, Vector3 position, Quaternion rotation, ZPackage cargo)
  {
    if (!IsServer) return;

    Reservation? late = null;
    // An answer on time ends its reservation; anything else goes through the late check below.
    if (Expected(sender, playerId, whistler, cart) != null) Reserved.Remove(playerId);
    else
    {
      // Späte Zusage: nur aus einer abgelaufenen, passenden Reservierung und solange der Spieler noch keine Fracht hat
      late = Late.Find(reservation => reservation.PlayerId == playerId && reservation.Owner == sender
                                   && reservation.Peer == whistler && reservation.Cart == cart);
      // Rejected cargo is logged as base64 because the cart has already been destroyed on the
      // owner and its items exist only in this package.
      if (late == null || Store.StateOf(playerId) != CargoState.None)
      {
        CourierAnchor.Log.LogWarning($"Walküren-Transport: Fracht für {playerId} von {sender} abgelehnt ({(late == null ? "ohne passende Anfrage" : "der Spieler hat schon Fracht")}), Karren bei {position:F0}. Zum Retten (Base64 für new ZPackage(…): Breite, Höhe, Füllung, Inventar): {cargo.GetBase64()}");
        return;
      }
      Late.Remove(late);
      CourierAnchor.Log.LogInfo($"Walküren-Transport: späte Fracht für {playerId} von {sender} angenommen.");
    }
    // Read in the order Claim wrote them: width, height, fill, slots.
    var width = cargo.ReadInt();
    var height = cargo.ReadInt();
    var fill = cargo.ReadSingle();
    var slots = cargo.ReadByteArray();

    // The whistler's player name is looked up for the record; an unknown peer gives an empty name.
    PlayerIdOf(whistler, out var pfeifer);
    var record = Store.Put(playerId, pfeifer, width, height, fill, slots, position);
    var easter = EasterEgg.Value;
    var ahead = 0;
    // With the easter egg the cargo goes into a guard fight instead of the queue, and ahead stays
    // 0.
    if (easter) Fights.Add(new Fight { PlayerId = playerId, Whistler = whistler, Cargo = record.m_uid, Position = position, Rotation = rotation, Fill = fill, CallTime = Now });
    else
    {
      Queue.Add(new Pickup { PlayerId = playerId, Cargo = record.m_uid, Position = position, Rotation = rotation, Fill = fill, Easter = false, CallTime = Now, NotBefore = Now + Show.NormalCallSeconds });
      // Example: with a pickup running and only this entry in the queue, ahead = 1 - 1 + 1 = 1.
      ahead = Queue.Count - 1 + (current != null ? 1 : 0);
    }
    CourierAnchor.Log.LogInfo($"Walküren-Transport: Karren von {Store.Describe(record)} bei {position:F0} abgeschickt{(easter ? " (Easteregg)" : "")}, {ahead} vor ihm in der Reihe.");

    var package = new ZPackage();
    package.Write(playerId);
    package.Write(whistler);
    package.Write(position);
    package.Write(rotation);
    package.Write(fill);
    package.Write(easter);
    package.Write(ahead);
    // Broadcast to all peers, so every client can play the call effect.
    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Transport.RpcCall, package);
    SendState(whistler, playerId);
    // The queue message is only shown when someone is ahead.
    if (ahead > 0) Message(whistler, "gccr_queued", ahead);
  }

  private static void RPC_Deliver(long sender, long playerId, Vector3 target)
  {
    if (!IsServer) return;
    long id = Verified(sender, playerId, true, out _);
    if (id == 0) { Message(sender, "gccr_unknown"); return; }
    // A delivery already in progress for this player ignores the request.
    if (Delivering.ContainsKey(id)) return;    // läuft schon

    // Takes the first carried record; with none, the player gets the state and a reason instead.
    var record = Store.FirstCarried(id);
    if (record == null)
    {
      SendState(sender, id);
      Message(sender, Store.StateOf(id) == CargoState.Locked ? "gccr_locked"
        : Store.StateOf(id) == CargoState.Waiting ? "gccr_waiting" : "gccr_none");
      return;
    }

    // Recorded before the broadcast; removed when the delivery fails, or in ServerTick once the
    // peer disconnects.
    Delivering[id] = new Lend { Peer = sender, Cargo = record.m_uid };
    CourierAnchor.Log.LogInfo($"Walküren-Transport: Karren von {Store.Describe(record)} fällt bei {target:F0}.");
    var package = new ZPackage();
    package.Write(id);
    package.Write(sender);
    package.Write(target);
    package.Write(Store.Fill(record));
    // Every peer gets the drop effect with its target and fill, while only the whistler gets the
    // cargo package.
    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Transport.RpcDrop, package);
    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Transport.RpcCargo, id, record.m_uid, Store.Package(record));
  }

  /// <summary>Reservierungen verfallen lassen, abgelieferte Fracht aufräumen, Lieferungen getrennter Spieler vergessen,
  /// Wächter-Kämpfe prüfen und die nächste Abholung starten.</summary>
  internal static void ServerTick()
  {
    // Runs only on the server, and only once the ZDO and RPC managers exist.
    if (!IsServer || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
    var now = Now;

    if (Reserved.Count > 0)
    {
      // Expired keys are collected first because the dictionary cannot change while it is being
      // enumerated.
      List<long>? lost = null;
      foreach (var pair in Reserved)
        if (pair.Value.Until < now)
        {
          (lost ??= new List<long>()).Add(pair.Key);
        }
      lost?.ForEach(key =>
      {
        var reservation = Reserved[key];
        reservation.LateUntil = now + LateSeconds;
        // Moved to Late with a 600-second window.
        Late.Add(reservation);      // die Einlagerung kann noch laufen, der Besitzer hat längst aufgehört zu warten
        Reserved.Remove(key);
      });
    }
    // Late reservations past their window are forgotten, and a Stored that arrives after that is
    // rejected.
    if (Late.Count > 0) Late.RemoveAll(reservation => reservation.LateUntil < now);

    // Delivered records are purged every PurgeSeconds.
    if (now >= nextPurge) { nextPurge = now + PurgeSeconds; Store.PurgeDelivered(); }

    if (Delivering.Count > 0)
    {
      List<long>? stale = null;
      foreach (var pair in Delivering)
        if (pair.Value.Peer != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(pair.Value.Peer) == null)
        {
          (stale ??= new List<long>()).Add(pair.Key);
        }
      stale?.ForEach(key => Delivering.Remove(key));
    }

    if (Fights.Count > 0) TickFights(now);

    // A finished pickup completes before the next one starts, so the next can start in the same
    // tick.
    if (current != null && now >= current.End)
    {
      Complete(current);
      current = null;
    }
    if (current == null && Queue.Count > 0) StartPickup(Queue[0], now);
    Raids.ServerTick(now);
  }

  private static void StartPickup(Pickup pickup, double now)
  {
    Queue.RemoveAt(0);
    // Example: with NotBefore at 130 and now at 110, the pickup starts at 130 and the packet
    // carries a delay of 20 seconds.
    var start = Math.Max(now, pickup.NotBefore);      // frühestens ab NotBefore
    pickup.Start = start;
    pickup.End = start + Show.PickupSeconds(pickup.Easter);
    current = pickup;

    var package = new ZPackage();
    package.Write(pickup.PlayerId);
    package.Write(pickup.Position);
    package.Write(pickup.Rotation);
    package.Write(pickup.Fill);
    package.Write(pickup.Easter);
    package.Write((float)(start - now));   // Verzögerung bis zur Ankunft der Walküre
    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Transport.RpcPickup, package);
    // Each player still waiting gets an updated place, since everyone has moved up one.
    foreach (var waiting in Queue) SendState(PeerOfPlayer(waiting.PlayerId), waiting.PlayerId);
  }

  private static void Complete(Pickup pickup)
  {
    var record = Store.Find(pickup.Cargo);
    var raid = RaidAfter.Value;
    // Only a record still waiting moves on, so a record already changed elsewhere is not
    // overwritten.
    if (record != null && Store.StateOfRecord(record) == CargoState.Waiting)
      Store.SetState(record, raid ? CargoState.Locked : CargoState.Carried);
    // If the player is offline the peer is 0, and the state and message are skipped.
    var peer = PeerOfPlayer(pickup.PlayerId);
    SendState(peer, pickup.PlayerId);
    Message(peer, raid ? "gccr_carried_raid" : "gccr_carried");
    // The raid gets the cargo id, which Unlock needs later.
    if (raid) Raids.After(pickup.Position, pickup.Easter, pickup.Cargo);
  }

  /// <summary>Der Raid ist vorbei: die Fracht lässt sich wieder rufen.</summary>
  internal static void Unlock(ZDOID cargo, bool unlimited)
  {
    var record = Store.Find(cargo);
    // Only a locked record is unlocked, so a repeated call does nothing.
    if (record == null || Store.StateOfRecord(record) != CargoState.Locked) return;
    Store.SetState(record, CargoState.Carried);
    var playerId = Store.PlayerOf(record);
    var peer = PeerOfPlayer(playerId);
    SendState(peer, playerId);
    // The unlimited flag chooses the message.
    Message(peer, unlimited ? "gccr_unlocked" : "gccr_carried");
    CourierAnchor.Log.LogInfo($"Walküren-Transport: Raid vorbei, Karren von {Store.Describe(record)} lässt sich rufen.");
  }

  private static void TickFights(double now)
  {
    // Iterates over a copy because Finale removes entries from Fights.
    foreach (var fight in Fights.ToArray())
    {
      if (!fight.Reported)
      {
        // ohne Meldung kommt die Möwe nach Ablauf trotzdem
        if (now > fight.CallTime + 44 + 45)
        {
          CourierAnchor.Log.LogInfo("Walküren-Transport: keine Wächter gemeldet (Spieler fort?), die Möwe kommt so.");
          Finale(fight);
        }
        continue;
      }
      // Absicherung gegen verlorene Meldungen: 20 Spielminuten nach der Meldung kommt die Möwe so
      if (now > fight.ReportedAt + FightSeconds)
      {
        CourierAnchor.Log.LogInfo($"Walküren-Transport: Wächter-Kampf für Spieler {fight.PlayerId} nach {20:0} Minuten beendet, die Möwe kommt so.");
        Finale(fight);
        continue;
      }
      if (now < fight.NextCheck) continue;
      // The guards are checked every 1.5 seconds.
      fight.NextCheck = now + 1.5;
      // Wächter: vorhanden, oder noch nie gesehen und frisch gemeldet = lebt
      var alive = false;
      foreach (var guard in fight.Guards)
      {
        // A guard counts as alive while its ZDO exists. One never seen alive also counts for 60
        // seconds after the report, so objects that have not appeared yet do not end the fight
        // early.
        if (ZDOMan.instance.GetZDO(guard) != null) { fight.Seen.Add(guard); alive = true; }
        else if (!fight.Seen.Contains(guard) && now < fight.ReportedAt + 60) alive = true;
      }
      if (!alive)
      {
        CourierAnchor.Log.LogInfo("Walküren-Transport: alle Wächter gefallen.");
        Finale(fight);
      }
    }
  }

  /// <summary>Der Wächter-Kampf ist vorbei: Finale an alle, dann wird die Abholung eingereiht.</summary>
  private static void Finale(Fight fight)
  {
    // Removed first, so TickFights cannot finish the same fight twice.
    Fights.Remove(fight);
    var package = new ZPackage();
    package.Write(fight.PlayerId);
    package.Write(fight.Position);
    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Transport.RpcFinale, package);
    // Queued as an easter pickup that may not start before the finale delay.
    Queue.Add(new Pickup { PlayerId = fight.PlayerId, Cargo = fight.Cargo, Position = fight.Position, Rotation = fight.Rotation, Fill = fight.Fill, Easter = true, CallTime = fight.CallTime, NotBefore = Now + Show.FinaleSeconds });
    SendState(PeerOfPlayer(fight.PlayerId), fight.PlayerId);
  }

  private static void RPC_Guards(long sender, long playerId, ZPackage ids)
  {
    if (!IsServer) return;
    // Only the whistler's peer can report, and only once per fight.
    var fight = Fights.Find(candidate => candidate.PlayerId == playerId && candidate.Whistler == sender && !candidate.Reported);
    if (fight == null) return;
    var count = ids.ReadInt();
    // Reads count ids, in the order ReportGuards wrote them.
    for (int index = 0; index < count; index++) fight.Guards.Add(ids.ReadZDOID());
    fight.Reported = true;
    fight.ReportedAt = Now;
    fight.NextCheck = Now + 3;
    CourierAnchor.Log.LogInfo($"Walküren-Transport: {count} Wächter für Spieler {playerId} gemeldet.");
    // A report with no guards ends the fight at once.
    if (count == 0) Finale(fight);
  }

  /// <summary>Client des Pfeifers: die Wächter-IDs dem Wirt melden.</summary>
  internal static void ReportGuards(long playerId, List<ZDOID> ids)
  {
    // Writes the count and then the ids, the layout RPC_Guards reads.
    var package = new ZPackage();
    package.Write(ids.Count);
    foreach (var guard in ids) package.Write(guard);
    // Sent without a target peer, so the server receives it.
    ZRoutedRpc.instance?.InvokeRoutedRPC(RpcGuards, playerId, package);
  }

  internal static void ResetServer()
  {
    // Clears every server-side collection and the pickup in progress; nextPurge 0 makes the next
    // tick purge.
    Reserved.Clear();
    Late.Clear();
    nextPurge = 0;
    Delivering.Clear();
    Queue.Clear();
    Fights.Clear();
    current = null;
    Store.Reset();
    Raids.Reset();
  }

  internal static void RegisterRpcs()
  {
    var routes = ZRoutedRpc.instance;
    // Without a routed RPC instance nothing is registered, and the client state is not reset
    // either.
    if (routes == null) return;
    routes.Register<long>(RpcQuery, RPC_Query);
    routes.Register<long, ZDOID>(RpcSend, RPC_Send);
    routes.Register<long, long, ZDOID, string>(RpcClaimFailed, RPC_ClaimFailed);
    routes.Register<long, long, ZDOID, Vector3, Quaternion, ZPackage>(RpcStored, RPC_Stored);
    routes.Register<long, Vector3>(RpcDeliver, RPC_Deliver);
    routes.Register<long, ZDOID>(RpcDelivered, RPC_Delivered);
    routes.Register<long>(RpcDeliverFailed, RPC_DeliverFailed);
    // State, message and cargo handlers are registered on every peer; each ignores senders other
    // than the server.
    routes.Register<int, int>(RpcState, RPC_State);
    routes.Register<string, int>(RpcMessage, RPC_Message);
    routes.Register<long, ZDOID, ZPackage>(RpcCargo, RPC_Cargo);
    routes.Register<ZPackage>(RpcCall, (sender, package) => Show.OnCall(sender, package));
    routes.Register<ZPackage>(RpcPickup, (sender, package) => Show.OnPickup(sender, package));
    routes.Register<ZPackage>(RpcDrop, (sender, package) => Show.OnDrop(sender, package));
    routes.Register<ZPackage>(RpcFinale, (sender, package) => Show.OnFinale(sender, package));
    routes.Register<long, ZPackage>(RpcGuards, RPC_Guards);
    routes.Register<Vector3, string>(RpcRaid, (sender, position, name) => Show.OnRaid(sender, position, name));

    // The client mirror is cleared on every registration, so the player asks for the state again.
    state = CargoState.None;
    place = 0;
    known = false;
    queries = 0;
    nextQuery = 0;
    waitUntil = 0;
    // Server state is cleared as well, so each registration starts with no reservations, queue or
    // fights.
    ResetServer();
  }

  // --- Der Raid ---

  /// <summary>Kündigt den Raid am Karren bei allen an.</summary>
  internal static void AnnounceRaid(Vector3 position, string name)
  {
    // Broadcast to every peer with the raid position and name.
    ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, Transport.RpcRaid, position, name);
  }
}
