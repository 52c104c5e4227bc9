using System;

namespace GC.Server.Courier
{
    internal static partial class Store
    {
        /// <summary>Räumt abgelieferte Frachten auf, die länger als <see cref="KeepDelivered"/> liegen.</summary>
        internal static void PurgeDelivered()
        {
            long before = DateTime.UtcNow.Ticks - KeepDelivered.Ticks;
            // A copy is walked, because Remove takes the record out of the list.
            foreach (ZDO zdo in Records().ToArray())
                if (StateOfRecord(zdo) == CargoState.Delivered && zdo.GetLong(DeliveredTimeHash, 0L) < before) Remove(zdo);
        }
    }
}
