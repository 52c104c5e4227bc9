/*
 * Hooks the game's taming, feeding, breeding and combat code into the animal-care system, plus a
 * cheat command that sets a care level directly. Several patches work in pairs that share a static
 * field: a Prefix or an outer patch records context such as the dropper, the picker, the consumed
 * stack or the birth in progress. A later patch in the same call chain reads that field, and a
 * Finalizer or the consuming patch clears it. Care.Birth carries parent or source and level from
 * Procreate, GrowUpdate or egg hatching into the Character.Awake or ItemDrop.Awake of whatever
 * spawns during that call. Per-animal stats in Care.Animals then scale speed and outgoing damage.
 */
using System.Globalization;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

// Test-Hilfe: die Stufe des angeschauten Tiers direkt setzen, Bereich 0 bis zum Cap der Spezies.
internal sealed class CareLevelCommand : Jotunn.Entities.ConsoleCommand
{
    public override string Name => "gc_tierstufe";
    public override string Help => "GC_Server Tierpflege: Zucht-Stufe (0–150) des zahmen Tiers unter dem Fadenkreuz setzen (Test)";
    public override bool IsCheat => true;

    /// <summary>
    /// Works only on the hovered creature, which must be tamed and have a valid network view;
    /// otherwise it prints a hint and changes nothing.
    /// </summary>
    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        var animal = player != null ? player.GetHoverCreature() : null;
        var tameable = animal != null ? animal.GetComponent<Tameable>() : null;
        if (animal == null || tameable == null || !animal.IsTamed() || tameable.m_nview == null || !tameable.m_nview.IsValid())
        {
            Console.instance.Print("gc_tierstufe: Schau ein zahmes Tier an.");
            return;
        }
        // Parsing uses the invariant culture, so "12.5" is read the same on every system locale,
        // while "12,5" fails and prints the usage line.
        if (args.Length < 1 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var level))
        {
            Console.instance.Print($"Aufruf: gc_tierstufe <0 bis {SpeciesLink.MaxLevel(animal):0}>");
            return;
        }
        // The value is clamped to this animal's species cap, not to the range in Help; for
        // example, "gc_tierstufe 200" with a cap of 150 stores 150, and "-5" stores 0.
        level = Mathf.Clamp(level, 0f, SpeciesLink.MaxLevel(animal));
        // Ownership is claimed before the ZDO write so that the change comes from the owning
        // client.
        if (!tameable.m_nview.IsOwner())
        {
            tameable.m_nview.ClaimOwnership();
        }

        tameable.m_nview.GetZDO().Set(Care.LevelHash, level);
        Console.instance.Print($"gc_tierstufe: {tameable.GetHoverName()} hat jetzt Zucht-Stufe {level:0}.");
    }
}

// Wer das Futter fallen lässt: nur der lokale Spieler markiert den Drop mit Sitzung und Pflege-Kraft.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
internal static class CareDropPatch
{
    /// <summary>
    /// True only while the local player's Humanoid.DropItem is running, so ItemDrop.DropItem calls
    /// from other humanoids or other code paths are not marked.
    /// </summary>
    internal static bool Dropping;

    private static void Prefix(Humanoid __instance) => Dropping = __instance == Player.m_localPlayer;

    /// <summary>
    /// A Finalizer also runs when DropItem throws, so the flag cannot stay set and mark unrelated
    /// later drops.
    /// </summary>
    private static void Finalizer() => Dropping = false;
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
internal static class CareDropMarkPatch
{
    private static void Postfix(ItemDrop __result)
    {
        var local = Player.m_localPlayer;
        // Only food is stamped, and only while the care feature is enabled; the stamp records the
        // dropper's session, player id and current care skill.
        if (CareDropPatch.Dropping && local != null && __result != null && Care.Enabled.Value && Care.IsFood(__result.m_itemData))
        {
            var session = Links.Session(local);
            Care.MarkDropper(__result, session, local.GetPlayerID(), Care.SkillOfSession(session));
        }
    }
}

// Wer aufliest: RPC_Pick merkt sich den Sender samt Pflege-Kraft; neu erzeugte Drops werden mit ihm markiert.
[HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
internal static class CarePickPatch
{
    /// <summary>
    /// The sender's peer id during RPC_Pick, or 0 outside a pick; the Pickable and PickableItem
    /// patches write the same two fields.
    /// </summary>
    internal static long Picker;
    internal static float Skill;

    private static void Prefix(long sender)
    {
        Picker = sender;
        Skill = Care.SkillOfSession(sender);
    }

    /// <summary>
    /// Resetting Picker to 0 is what stops CarePickMarkPatch from marking drops created outside a
    /// pick; Skill is left as is and is only read while Picker is non-zero.
    /// </summary>
    private static void Finalizer() => Picker = 0;
}

[HarmonyPatch(typeof(PickableItem), nameof(PickableItem.RPC_Pick))]
internal static class CarePickItemPatch
{
    private static void Prefix(long sender)
    {
        CarePickPatch.Picker = sender;
        CarePickPatch.Skill = Care.SkillOfSession(sender);
    }

    private static void Finalizer() => CarePickPatch.Picker = 0;
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew), typeof(ItemDrop), typeof(bool))]
internal static class CarePickMarkPatch
{
    private static void Postfix(ItemDrop item)
    {
        if (CarePickPatch.Picker != 0)
        {
            // Picked items carry the picker session and skill, but a player id of 0, unlike
            // dropped food.
            Care.MarkDropper(item, CarePickPatch.Picker, 0, CarePickPatch.Skill);
        }
    }
}

// Prefix: die Stempel aus dem ZDO des Stacks lesen, bevor er verbraucht wird.
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.RemoveOne))]
internal static class CareConsumeSourcePatch
{
    internal static ItemDrop Item;
    internal static long Dropper, DropperId;
    internal static float DropperSkill;

    /// <summary>
    /// Runs before the stack shrinks, so the stamps are read while the ZDO still exists even if
    /// this was the last item.
    /// </summary>
    private static void Prefix(ItemDrop __instance)
    {
        Item = __instance;
        var zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
        Dropper = zdo?.GetLong(Care.DropperHash) ?? 0;
        DropperId = zdo?.GetLong(Care.DropperIdHash) ?? 0;
        // Missing data gives 0 for both ids and -1 for the skill, and Care.Fed receives exactly
        // these defaults.
        DropperSkill = zdo?.GetFloat(Care.DropperSkillHash, -1) ?? -1;
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
internal static class CareFeedPatch
{
    // __instance ist der Futternde – genau das Tier, dessen Stufe steigt.
    private static void Postfix(Tameable __instance, ItemDrop item)
    {
        // Credit is given only when the consumed ItemDrop is the same object whose stamps were
        // captured in RemoveOne.
        if (item != null && CareConsumeSourcePatch.Item == item)
        {
            Care.Fed(__instance, CareConsumeSourcePatch.Dropper, CareConsumeSourcePatch.DropperId, CareConsumeSourcePatch.DropperSkill);
        }
        // Cleared on every call, matched or not, so a capture from one feeding is never reused for
        // a later one.
        CareConsumeSourcePatch.Item = null;
    }
}

// Wird ein Tier frisch gezähmt, bekommt sein Pfleger Pflege-XP.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
internal static class CareTamePatch
{
    /// <summary>
    /// __state holds the tamed state before Tame runs; XP is granted only on a transition from
    /// untamed to tamed, so repeated calls on an already tame animal give nothing.
    /// </summary>
    private static void Prefix(Tameable __instance, out bool __state) => __state = __instance.IsTamed();

    private static void Postfix(Tameable __instance, bool __state)
    {
        // Only the owner of the animal's ZDO grants XP, which keeps the grant from happening on
        // every client that runs Tame.
        if (__state || !__instance.IsTamed() || __instance.m_character == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
        {
            return;
        }
        Care.Grant(Care.CaretakerOf(__instance.m_character, __instance.m_nview.GetZDO(), 30f), Care.TameXp.Value);
    }
}

// Tötet ein zahmes Tier eine Kreatur: das Tier bekommt Tier-XP (nicht bei zahmen Opfern), der Halter Pflege-XP,
// beides nach der Stufe des Opfers.
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class CareKillPatch
{
    private static void Prefix(Character __instance)
    {
        // Runs as a Prefix so that the victim's last hit is still available; only the owner of the
        // victim's ZDO handles the kill, and players as victims are ignored.
        if (!Care.Enabled.Value || __instance.IsPlayer() || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
        {
            return;
        }

        var killer = __instance.m_lastHit?.GetAttacker();
        if (killer == null || killer.IsPlayer() || !killer.IsTamed() || killer.m_nview == null || !killer.m_nview.IsValid())
        {
            return;
        }
        // Animal XP scales with the victim's level, with level 0 treated as 1; for example,
        // AnimalKillXp 5 and a level 3 victim give 15.
        if (!__instance.IsTamed())
        {
            AnimalExperience.Give(killer, Care.AnimalKillXp.Value * Mathf.Max(1, __instance.GetLevel()), false);
        }

        var zdo = killer.m_nview.GetZDO();
        // The holder is taken from the leash holder key, falling back to the illusion key; if both
        // are 0, no care XP is granted.
        var holder = zdo.GetLong(Plugin.HolderHash);
        if (holder == 0)
        {
            holder = zdo.GetLong(Illusions.IllusionHash);
        }
        if (holder != 0)
        {
            // The care XP for the holder also scales by the victim's level and is multiplied by
            // the killer's Wisdom factor from its ZDO.
            Care.Grant(holder, Care.KillXp.Value * Mathf.Max(1, __instance.GetLevel()) * LeashUniqueEffects.Wisdom(zdo));
        }
    }
}

// Streicheln: ein zahmes Tier, das der lokale Spieler ohne Leine anspricht, gibt Pflege.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
internal static class CarePetPatch
{
    private static void Postfix(Tameable __instance, Humanoid user, bool hold, bool alt, bool __result)
    {
        var local = Player.m_localPlayer;
        // Only a successful plain interaction counts, which excludes hold and alt uses, by the
        // local player who is not currently holding an animal.
        if (!__result || hold || alt || local == null || user != local || !__instance.IsTamed() || Control.Held(local) is not null)
        {
            return;
        }
        if (__instance.m_character != null)
        {
            // Illusions and summoned creatures give no petting care.
            if (Illusions.IsIllusion(__instance.m_character) || Care.Summoned(__instance.m_character))
            {
                return;
            }
        }
        Care.Pet(local, __instance);
    }
}

// Hover-Hinweis auf die Tierpflege, ganz zuletzt angehängt.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class CareInfoHoverPatch
{
    /// <summary>
    /// Last priority appends the hint after every other GetHoverText postfix, so it ends up at the
    /// very bottom.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Tameable __instance, ref string __result)
    {
        var animal = __instance.m_character;
        // Nothing is added when there is no hover text, when the feature is off, or when the care
        // skill is not registered (Skill is 0).
        if (string.IsNullOrEmpty(__result) || !Care.Enabled.Value || Care.Skill == 0 || animal == null || !__instance.IsTamed() ||
            Illusions.IsIllusion(animal) || Care.Summoned(animal))
        {
            return;
        }
        __result += "\n" + Localization.instance.Localize(GcLoc.Get("gcs_hover_info"));
    }
}

// Skill-Dialog: die Beschreibung der Tierpflege um die aktuellen Werte zur Pflege-Stufe ergänzen.
[HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
internal static class CareSkillTextPatch
{
    /// <summary>
    /// Runs before Setup builds the dialog, so the rewritten description is the one it localizes.
    /// </summary>
    private static void Prefix(Player player)
    {
        if (player == null || Care.Skill == 0 || Localization.instance is null)
        {
            return;
        }
        var label = GcLoc.Get("gcs_skill_care_desc");
        if (Care.Enabled.Value)
        {
            var points = player.GetSkillLevel(Care.Skill);
            // Worked example: 48 skill points give share 10, so the values shown are 20, 10, 5,
            // "2.4", "0.2" and "2" (1 + 96/100 = 1.96).
            var share = 0.20833333f * points;
            label += "\n" + GcLoc.Get("gcs_skill_care_now", Mathf.RoundToInt(2 * share), Mathf.RoundToInt(share), Mathf.RoundToInt(share / 2), (0.05f * points).ToString("0.#"), (0.0041666664f * points).ToString("0.##"), (1 + 2 * points / 100).ToString("0.#"));
        }
        // AddWord overwrites the key each time the dialog opens; when care is disabled, the base
        // description is restored without the extra values.
        Localization.instance.AddWord("gcs_skill_care_desc", label);
        // Evicting the localization cache makes Localize return the new text instead of an earlier
        // cached result.
        Localization.instance.m_cache.EvictAll();
    }
}

// Während der Fortpflanzung das Elterntier merken, damit Nachwuchs und Eier die Stufe erben.
[HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
internal static class CareProcreatePatch
{
    private static void Prefix(Procreation __instance)
    {
        if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())
        {
            // Only the owner records the parent, so only its Procreate spawn inherits the level.
            Care.Birth = new Care.Spawning { Parent = __instance };
        }
    }

    /// <summary>
    /// Clearing in a Finalizer limits Care.Birth to this one call, so creatures or items that awake
    /// afterwards are not treated as offspring.
    /// </summary>
    private static void Finalizer() => Care.Birth = null;
}

[HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
internal static class CareGrowupPatch
{
    private static void Prefix(Growup __instance)
    {
        var view = __instance.m_nview;
        // A non-owner sets Birth to null rather than keeping an older value, so spawns during its
        // GrowUpdate inherit nothing.
        Care.Birth = view != null && view.IsValid() && view.IsOwner() ? new Care.Spawning { Source = __instance, Level = view.GetZDO().GetFloat(Care.LevelHash) } : null;
    }

    // Beim Heranwachsen das erwachsene Tier an die Stelle des Jungtiers verdrahten.
    private static void Postfix(Growup __instance)
    {
        // Born is read only if it was filled in while GrowUpdate ran; the young creature is then
        // relinked to the adult that replaced it.
        var grown = Care.Birth?.Born;
        if (grown != null)
        {
            Young.Relink(__instance.GetComponent<Character>(), grown, "gcls_grown");
        }
    }

    private static void Finalizer() => Care.Birth = null;
}

// Schlüpfendes Ei: die Ei-Stufe geht an das geschlüpfte Tier weiter.
[HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GrowUpdate))]
internal static class CareEggPatch
{
    private static void Prefix(EggGrow __instance)
    {
        var level = Care.EggLevel(__instance.m_item != null ? __instance.m_item.m_itemData : null);
        // Eggs with level 0 or less set no Birth, so a hatchling from them gets no inherited
        // level.
        Care.Birth = level > 0 ? new Care.Spawning { Source = __instance, Level = level } : null;
    }

    private static void Finalizer() => Care.Birth = null;
}

[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class CareBornPatch
{
    private static void Postfix(Character __instance)
    {
        // Any non-player Character that awakes while a birth context is set counts as the newborn.
        if (Care.Birth is not null && !__instance.IsPlayer())
        {
            Care.OnBorn(__instance);
        }
    }
}

// Stempel ans frisch gelegte Ei.
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
internal static class CareEggLaidPatch
{
    private static void Postfix(ItemDrop __instance)
    {
        // Only the Procreate context sets Parent, so item awakes during growing or hatching are
        // not stamped as eggs.
        if (Care.Birth?.Parent != null)
        {
            Care.OnEgg(__instance);
        }
    }
}

// Gezüchtetes Tier trägt die Stufe im Namen.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverName))]
internal static class CareNamePatch
{
    private static void Postfix(Tameable __instance, ref string __result)
    {
        // Animals below level 1 keep their plain name; for example, level 12 shows as "Wolf (Lvl
        // 12)".
        var level = Care.AnimalLevel(__instance);
        if (level >= 1)
        {
            __result += " (Lvl " + level + ")";
        }
    }
}

// Pflege-Boni des Tiers: Tempo und Schaden nach seiner Stufe.
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
internal static class CareSpeedPatch
{
    private static void Postfix(SEMan __instance, ref float speed)
    {
        // The Count check gives an early exit when no animal has stats; only positive bonuses
        // apply, and a Speed of 0.1 multiplies speed by 1.1.
        if (Care.Animals.Count > 0 && __instance.m_character != null && Care.Animals.TryGetValue(__instance.m_character, out var stats) && stats.Speed > 0)
        {
            speed *= 1f + stats.Speed;
        }
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
internal static class CareAttackPatch
{
    private static void Postfix(SEMan __instance, ref HitData hitData)
    {
        if (Care.Animals.Count > 0 && __instance.m_character != null && Care.Animals.TryGetValue(__instance.m_character, out var stats) && stats.Damage > 0)
        {
            // Scales every damage type of the hit; a Damage of 0.25 gives ×1.25.
            hitData.m_damage.Modify(1f + stats.Damage);
        }
    }
}

// Pflege in der Nähe beschleunigt die Zähmung (2 % je Stufe).
[HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
internal static class CareTamingPatch
{
    private static void Prefix(Tameable __instance, ref float time)
    {
        if (!Care.Enabled.Value)
        {
            return;
        }
        var nearby = Care.NearbyLevel(__instance.transform.position);
        if (nearby > 0)
        {
            // Scaling the time passed in makes each taming tick count for more; for example, a
            // nearby level of 25 turns 1 second into 1.5.
            time *= 1f + 2f * nearby / 100f;
        }
    }
}
