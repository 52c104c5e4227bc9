/*
 * Gives outfit code access to the animal module's leash bar. Every member first checks whether
 * that module is registered; most also check that it is allowed or switched on. When those checks
 * fail, members return false or null. Slots is always 5.
 */
namespace GC.Server.Outfit;

// Die Verbindung zur Tier-Leine; ohne das Tier-Modul bleibt alles leer.
internal static class LeashLink
{
    internal static bool Present => ModTiere.Plugin.Module != null;

    internal static bool Loaded => Present && ModTiere.Plugin.Module.Allowed;

    /// <summary>
    /// Enabled is checked for null before On is read.
    /// </summary>
    internal static bool On => Loaded && Leash.Plugin.Enabled != null && Leash.Plugin.On;

    internal static int Slots => 5;

    internal static bool Fits(ItemDrop.ItemData item) => Loaded && Leash.LeashBar.Fits(item);

    /// <summary>
    /// Needs only Present, not Loaded, so items can be recognised even when the module is not
    /// allowed.
    /// </summary>
    internal static bool HoldsAnimal(ItemDrop.ItemData item) => Present && Leash.Links.ForItem(item) != null;

    internal static Inventory Bar(Player player) => On ? Leash.LeashBar.Of(player) : null;

    internal static bool IsBar(Inventory inventory) => Present && Leash.LeashBar.IsBar(inventory);

    internal static InventoryGrid BarGrid => On ? Leash.LeashBar.Grid : null;
}
