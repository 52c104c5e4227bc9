namespace GC.Server.Courier;

internal static partial class Transport
{
  /// <summary>Der Pfeifer quittiert das Abliefern: die Fracht gilt als abgeliefert.</summary>
  private static void RPC_Delivered(long sender, long playerId, ZDOID record)
  {
    // Only the peer that started this delivery can confirm it, and only for the record it was sent.
    if (!IsServer || !Delivering.TryGetValue(playerId, out var lend) || lend.Peer != sender || lend.Cargo != record) return;
    Delivering.Remove(playerId);
    var zdo = Store.Find(record);
    if (zdo != null)
    {
      Store.MarkDelivered(zdo);
      CourierAnchor.Log.LogInfo($"Walküren-Transport: Karren von {Store.Describe(zdo)} abgeliefert.");
    }
    SendState(sender, playerId);
  }
}
