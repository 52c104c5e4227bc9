/*
 * Keeps a saddle item's own data when it is put on a tamed animal and when it drops again. The
 * UseItem prefix packs quality, variant, durability, crafter, world level and custom data. If the
 * saddle was accepted, the postfix stores the packed string, plus the EpicLoot magic entry, on the
 * animal's ZDO. When the saddle is spawned back, the prefix moves the stored string into the
 * static Dropping field. The dropped item's Awake unpacks it through OnSaddleItemAwake, the
 * postfix clears the ZDO fields, and the finalizer clears Dropping. Bond reads the stored magic
 * data for the rider's effects.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
namespace GC.Server.Leash;


// Saddles.
internal static class Saddles
{
    internal static readonly string[] VanillaSaddles = new[] { "SaddleLox", "SaddleAsksvin" };
    internal const string BearSaddle = "GC_SaddleBjorn", UnbjornSaddle = "GC_SaddleUnbjorn";
    /// <summary>
    /// ZDO key for the packed saddle string on the animal.
    /// </summary>
    internal static readonly int DataHash = StringExtensionMethods.GetStableHashCode("gc_saddle_data");
    /// <summary>
    /// ZDO key for the saddle's magic entry alone, which Bond reads.
    /// </summary>
    internal static readonly int MagicHash = StringExtensionMethods.GetStableHashCode("gc_saddle_magic");
    // EpicLoot's key for its magic item data.
    private const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
    // The packed data of the saddle being dropped - from SpawnSaddle's Prefix to the dropped item's Awake.
    internal static string Dropping;
    /// <summary>
    /// Holds shared item names (tokens), not prefab names. It is filled from the vanilla prefabs
    /// and from AddName.
    /// </summary>
    private static readonly HashSet<string> SaddleNames = new();

    internal static void Init(ConfigFile config)
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddVanilla;
        SaddleUniqueEffects.Init(config);
        RideCombat.Init(config);
    }

    internal static void AddName(string itemName) => SaddleNames.Add(itemName);

    private static void AddVanilla()
    {
        // Unsubscribes first, so the names are added only once.
        PrefabManager.OnVanillaPrefabsAvailable -= AddVanilla;
        foreach (string prefab in VanillaSaddles)
        {
            ItemDrop item = PrefabManager.Instance.GetPrefab(prefab)?.GetComponent<ItemDrop>();
            if (item != null) { SaddleNames.Add(item.m_itemData.m_shared.m_name); }
        }
    }
    // Matched by name.
    internal static bool IsSaddle(ItemDrop.ItemData item) => item?.m_shared != null && SaddleNames.Contains(item.m_shared.m_name);

    // The mount under the rider - null on foot.
    internal static Character RiddenMount(Player player) => player != null && player.m_doodadController is Sadle sadle && sadle.IsValid() ? sadle.GetCharacter() : null;

    internal static BondStats Bond(Character mount)
    {
        ZNetView view = mount != null ? mount.m_nview : null;
        if (!LeashMagic.Available || view == null || !view.IsValid()) { return BondStats.None; }
        string text = view.GetZDO().GetString(MagicHash, "");
        // Gives no bond when magic support is unavailable or nothing is stored.
        return text.Length > 0 ? LeashMagic.ReadJson(text) : BondStats.None;
    }

    // The local player's mount answers the bond's questions.
    internal static bool RiderBond(Character rider, out BondStats bond)
    {
        bond = BondStats.None;
        if (rider == null || rider != Player.m_localPlayer) { return false; }
        Character mount = RiddenMount(Player.m_localPlayer);
        if (mount == null) { return false; }
        bond = Bond(mount);
        // True only for the local player's own mount when that bond has some animal stat.
        return bond.AnimalAny;
    }

    // Quality, variant, durability, crafter and custom data travel with the saddle. Format version 1.
    internal static string Pack(ItemDrop.ItemData item)
    {
        ZPackage package = new();
        package.Write(1);
        package.Write(item.m_quality);
        package.Write(item.m_variant);
        package.Write(item.m_durability);
        package.Write(item.m_crafterID);
        package.Write(item.m_crafterName ?? "");
        package.Write(item.m_worldLevel);
        // Null custom data is written as zero entries.
        Dictionary<string, string> data = item.m_customData ?? new Dictionary<string, string>();
        package.Write(data.Count);
        foreach (KeyValuePair<string, string> pair in data)
        {
            package.Write(pair.Key);
            package.Write(pair.Value ?? "");
        }
        return package.GetBase64();
    }
    internal static void Unpack(string text, ItemDrop.ItemData item)
    {
        ZPackage package = new(text);
        // A different version leaves the item untouched.
        if (package.ReadInt() != 1) { return; }
        item.m_quality = package.ReadInt();
        item.m_variant = package.ReadInt();
        item.m_durability = package.ReadSingle();
        item.m_crafterID = package.ReadLong();
        item.m_crafterName = package.ReadString();
        // The world level was written as an int and is narrowed back to a byte.
        item.m_worldLevel = (byte)package.ReadInt();
        int count = package.ReadInt();
        // Replaces any existing custom data instead of merging with it.
        item.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++)
        {
            string key = package.ReadString();
            item.m_customData[key] = package.ReadString();
        }
    }

    // Packs the saddle's data before it is used, unless the animal already has a saddle.
    internal static string BeforeUse(Tameable tame, ItemDrop.ItemData item)
    {
        ZNetView view = tame.m_nview;
        // Returns null, meaning nothing to keep, when the item is not this animal's saddle type,
        // the animal is untamed, or it already wears a saddle.
        if (tame.m_saddleItem == null || item?.m_shared == null || view == null || !view.IsValid() || !tame.IsTamed()
            || item.m_shared.m_name != tame.m_saddleItem.m_itemData.m_shared.m_name
            || view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false))
        { return null; }
        // Takes ownership of the animal's ZDO before the saddle is used.
        if (!view.IsOwner()) { view.ClaimOwnership(); }
        return Pack(item);
    }
    internal static void AfterUse(Tameable tame, string packed, bool used)
    {
        ZNetView view = tame.m_nview;
        // Stores data only if UseItem succeeded and the animal now has a saddle.
        if (packed == null || !used || view == null || !view.IsValid() || !view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)) { return; }
        // A throwaway item that shares the saddle's data is used only to read the custom data back
        // out of the packed string.
        ItemDrop.ItemData check = new() { m_shared = tame.m_saddleItem.m_itemData.m_shared };
        Unpack(packed, check);
        view.GetZDO().Set(DataHash, packed);
        // Without a magic entry an empty string is stored, and Bond then returns None.
        view.GetZDO().Set(MagicHash, check.m_customData.TryGetValue(MagicKey, out string magic) ? magic : "");
    }

    // The dropped saddle picks up the packed data when it wakes up.
    internal static void OnSaddleItemAwake(ItemDrop item)
    {
        string packed = Dropping;
        // Only a saddle item consumes Dropping. Other items spawned meanwhile leave it in place.
        if (packed == null || !IsSaddle(item.m_itemData) || item.m_nview == null || !item.m_nview.IsValid()) { return; }
        // Cleared before unpacking, so one drop feeds only one item.
        Dropping = null;
        Unpack(packed, item.m_itemData);
        // Writes the restored data to the item's ZDO.
        item.Save();
    }
}

// The data travels with the item.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
internal static class SaddleUsePatch
{
    private static void Prefix(Tameable __instance, ItemDrop.ItemData item, out string __state)
    {
        // __state carries the packed string to the postfix. Null tells AfterUse to do nothing.
        __state = Saddles.BeforeUse(__instance, item);
    }
    private static void Postfix(Tameable __instance, string __state, bool __result)
    {
        Saddles.AfterUse(__instance, __state, __result);
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.SpawnSaddle))]
internal static class SaddleSpawnPatch
{
    private static void Prefix(Tameable __instance)
    {
        ZNetView view = __instance.m_nview;
        string packed = view != null && view.IsValid() ? view.GetZDO().GetString(Saddles.DataHash, "") : "";
        Saddles.Dropping = packed.Length > 0 ? packed : null;
    }
    private static void Postfix(Tameable __instance)
    {
        ZNetView view = __instance.m_nview;
        // Only the owner clears the stored fields, after the item has been spawned.
        if (view != null && view.IsValid() && view.IsOwner())
        {
            view.GetZDO().Set(Saddles.DataHash, "");
            view.GetZDO().Set(Saddles.MagicHash, "");
        }
    }
    // Stale data must not wait for another saddle's item.
    private static void Finalizer()
    {
        Saddles.Dropping = null;
    }
}
