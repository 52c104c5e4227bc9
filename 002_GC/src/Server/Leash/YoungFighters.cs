/*
 * Lets tamed juveniles fight like their adults, dealing a reduced share of the damage. Once
 * vanilla prefabs are available, Prepare converts each listed juvenile once. It gives the juvenile
 * a MonsterAI cloned from the adult's, the adult's default items and, when needed, the adult's
 * animator controller, and records its prefab hash in Fighters, Converted and Commandable. The
 * Harmony patches read those tables at runtime: damage from a juvenile is scaled by Share,
 * targeting is suppressed unless the juvenile is tamed and fighting is on, commandability is
 * copied on Awake, and converted tamed juveniles never report hunger. Init binds the settings and
 * subscribes Prepare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using static GC.Shared.Gc;

namespace GC.Server.Leash;

/// <summary>
/// Tamed juveniles get their adult's fighting script, so they attack like tamed adults instead of fleeing,
/// dealing a configurable share of the damage.
/// </summary>
internal static class YoungFighters
{
    /// <summary>
    /// Juvenile and adult prefab names; a pair only takes part when both prefabs exist and pass
    /// PrepareOne's checks.
    /// </summary>
    private static readonly (string Young, string Adult)[] Pairs =
    [
        ("Boar_piggy", "Boar"),
        ("Wolf_cub", "Wolf"),
        ("Lox_Calf", "Lox"),
        ("Asksvin_hatchling", "Asksvin"),
        ("Moose_calf", "Moose"),
    ];

    /// <summary>
    /// Fallback for Share while the config entry is not bound.
    /// </summary>
    private const float DefaultPercent = 25f;

    internal static ConfigEntry<bool> Enabled = null!;

    internal static ConfigEntry<float> DamagePercent = null!;

    /// <summary>
    /// Prefab hashes of juveniles treated as fighters; the bear cub is in the set from the start
    /// without being converted here, and PrepareOne adds the others.
    /// </summary>
    private static readonly HashSet<int> Fighters = [StringExtensionMethods.GetStableHashCode("GC_Bjorn_Cub")];

    /// <summary>
    /// Juveniles that had no MonsterAI of their own and were given one here; only these are exempt
    /// from hunger.
    /// </summary>
    private static readonly HashSet<int> Converted = [];
    /// <summary>
    /// The adult's commandability for each juvenile prefab hash, applied when a Tameable wakes.
    /// </summary>
    private static readonly Dictionary<int, bool> Commandable = [];

    internal static void Init(ConfigFile config)
    {
        Enabled = config.BindSynced(
            "14 - Animal Species",
            "YoungFight",
            true,
            "Zahme Jungtiere (Ferkel, Welpe, Loxkalb, Asksvin-Junges, Elchkalb, Bärenjunges) greifen Gegner an wie zahme erwachsene Tiere, "
            + "auch auf Befehl von Leine und Pfeife; nie Spieler oder zahme Tiere.");
        DamagePercent = config.BindSynced(
            "14 - Animal Species",
            "YoungDamagePercent",
            DefaultPercent,
            "Schaden der Jungtiere in Prozent des erwachsenen Tiers gleicher Stufe (Mira: ein Viertel). Gilt auch für das Bärenjunge.",
            new AcceptableValueRange<float>(0f, 100f));

        // Conversion waits until the game's prefabs can be looked up.
        PrefabManager.OnVanillaPrefabsAvailable += Prepare;
        // Juveniles may fight only while Fighting is true; any other animal is always allowed.
        Young.FightAllowed = animal => Fighting || !IsYoung(animal);
    }

    /// <summary>The configured damage as a share of the adult's.</summary>
    internal static float Share => Mathf.Clamp01((DamagePercent?.Value ?? DefaultPercent) / 100f);

    /// <summary>
    /// True only after Init, with the setting on and ServerMod.Allowed.
    /// </summary>
    internal static bool Fighting => Enabled is not null && Enabled.Value && ServerMod.Allowed;

    /// <summary>
    /// Tells the patches that Init has run, so Enabled can be read.
    /// </summary>
    internal static bool Ready => Enabled is not null;

    internal static bool IsYoung(Character? character) =>
        character != null && Fighters.Contains(PrefabOf(character.m_nview));

    internal static bool NeverHungry(Tameable tame)
    {
        Character? character = tame.m_character;
        // Checking Count first skips the lookup while nothing has been converted.
        return Converted.Count > 0 && character != null && Converted.Contains(PrefabOf(tame.m_nview)) && character.IsTamed();
    }

    /// <summary>The prefab a spawned object was made from.</summary>
    private static int PrefabOf(ZNetView? view)
    {
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        // Returns 0 when the view, its validity or its ZDO is missing.
        return zdo?.GetPrefab() ?? 0;
    }

    private static void Prepare()
    {
        // Unsubscribes first, so the conversion runs only once even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= Prepare;

        List<string> ready = [];
        foreach ((string youngName, string adultName) in Pairs)
        {
            // Each pair is isolated, so one failing juvenile does not stop the others.
            try
            {
                if (PrepareOne(youngName, adultName))
                {
                    ready.Add(youngName);
                }
            }
            catch (Exception ex)
            {
                ServerMod.Log.LogWarning($"Tierarten: {youngName} kämpft nicht, Vorbereitung fehlgeschlagen: {ex}");
            }
        }

        ServerMod.Log.LogInfo($"Tierarten: Jungtiere kämpfen mit ({string.Join(", ", ready)}, dazu das Bärenjunge).");
    }

    private static bool PrepareOne(string youngName, string adultName)
    {
        var young = PrefabManager.Instance.GetPrefab(youngName);
        var adultObject = PrefabManager.Instance.GetPrefab(adultName);
        var youngHumanoid = young != null ? young.GetComponent<Humanoid>() : null;
        var adultHumanoid = adultObject != null ? adultObject.GetComponent<Humanoid>() : null;
        var adultAi = adultObject != null ? adultObject.GetComponent<MonsterAI>() : null;
        // The juvenile needs a Humanoid; the adult needs a Humanoid, a MonsterAI and at least one
        // default item to pass on.
        if (young == null || adultObject == null || youngHumanoid == null || adultHumanoid == null
            || adultAi == null || adultHumanoid.m_defaultItems is null || adultHumanoid.m_defaultItems.Length == 0)
        {
            ServerMod.Log.LogWarning($"Tierarten: {youngName} oder {adultName} nicht wie erwartet, das Jungtier kämpft nicht.");

            return false;
        }

        // Read before GiveFightingAi adds a MonsterAI, after which converted juveniles could no
        // longer be told apart from ones that already had one.
        bool keptFleeing = young.GetComponent<MonsterAI>() == null;
        if (!GiveFightingAi(young, adultAi))
        {
            ServerMod.Log.LogWarning($"Tierarten: Die Flucht-KI von {youngName} ließ sich nicht ersetzen, das Jungtier kämpft nicht.");

            return false;
        }

        // The spread builds a new array, so the two item lists can change independently, while the
        // item objects themselves are shared.
        youngHumanoid.m_defaultItems = [.. adultHumanoid.m_defaultItems];
        MatchAnimator(young, adultObject);

        int prefab = StringExtensionMethods.GetStableHashCode(youngName);
        var parentTameable = adultObject.GetComponent<Tameable>();
        // False when the adult has no Tameable.
        Commandable[prefab] = parentTameable != null && parentTameable.m_commandable;
        Fighters.Add(prefab);

        if (keptFleeing)
        {
            Converted.Add(prefab);
        }

        return true;
    }

    /// <summary>Clones the adult's fighting script and removes its flee script, returning whether that removal worked.</summary>
    private static bool GiveFightingAi(GameObject young, MonsterAI adultAi)
    {
        // A juvenile that already has a MonsterAI keeps it unchanged and counts as ready.
        if (young.GetComponent<MonsterAI>() != null)
        {
            return true;
        }

        var flee = young.GetComponent<AnimalAI>();
        var fighting = young.AddComponent<MonsterAI>();
        // Two calls are needed because CopySerialized takes only fields declared on the given
        // type: first the adult's MonsterAI settings, then the BaseAI settings from the juvenile's
        // flee script when it has one, otherwise from the adult.
        CopySerialized(typeof(MonsterAI), adultAi, fighting);
        CopySerialized(typeof(BaseAI), flee != null ? flee : adultAi, fighting);
        // The juvenile is given no items to consume.
        fighting.m_consumeItems = [];

        if (flee != null)
        {
            // The second argument allows destroying a component on a prefab asset.
            UnityEngine.Object.DestroyImmediate(flee, true);
        }

        // If an AnimalAI is still present, the added MonsterAI is removed again, so the juvenile
        // is not left with two AI scripts.
        if (young.GetComponent<AnimalAI>() != null)
        {
            UnityEngine.Object.DestroyImmediate(fighting, true);

            return false;
        }

        return true;
    }

    /// <summary>Keeps the juvenile's own animator controller only when it has an attack clip, else takes the adult's.</summary>
    private static void MatchAnimator(GameObject young, GameObject adult)
    {
        var youngAnimator = young.GetComponentInChildren<Animator>(true);
        var adultAnimator = adult.GetComponentInChildren<Animator>(true);
        var controller = youngAnimator != null ? youngAnimator.runtimeAnimatorController : null;
        // Nothing to do when either animator or either controller is missing, or when both already
        // use the same controller.
        if (youngAnimator == null || adultAnimator == null || controller == null
            || adultAnimator.runtimeAnimatorController == null || controller == adultAnimator.runtimeAnimatorController)
        {
            return;
        }

        // Any clip whose name contains "attack", in any letter case, counts as the juvenile's own
        // attack.
        bool ownAttack = controller.animationClips.Any(
            clip => clip != null && clip.name.IndexOf("attack", System.StringComparison.OrdinalIgnoreCase) >= 0);
        if (!ownAttack)
        {
            youngAnimator.runtimeAnimatorController = adultAnimator.runtimeAnimatorController;
        }
    }

    /// <summary>Copies every serialized instance field declared on the type, skipping constants, read-only fields and delegates.</summary>
    private static void CopySerialized(Type type, object from, object to)
    {
        foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            // Skips NonSerialized, const, readonly and delegate fields.
            if (field.IsNotSerialized || field.IsLiteral || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType))
            {
                continue;
            }

            // Copies only public fields and fields marked SerializeField; reference-typed values
            // end up pointing at the same objects as the source's.
            if (field.IsPublic || field.GetCustomAttribute<SerializeField>() is not null)
            {
                field.SetValue(to, field.GetValue(from));
            }
        }
    }

    /// <summary>Gives a juvenile its parent's commandability.</summary>
    internal static void CopyCommandable(Tameable tameable)
    {
        // Juveniles not prepared here keep the commandability they already have.
        if (Commandable.Count > 0 && Commandable.TryGetValue(PrefabOf(tameable.m_nview), out bool commandable))
        {
            tameable.m_commandable = commandable;
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class YoungDamagePatch
{
    private static void Prefix(HitData hit)
    {
        // Hits without an attacker skip the lookup; with the default 25 percent, the hit gets a
        // modifier of 0.25.
        if (hit is not null && !hit.m_attacker.IsNone() && YoungFighters.IsYoung(hit.GetAttacker()))
        {
            hit.ApplyModifier(YoungFighters.Share);
        }
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
internal static class YoungTargetPatch
{
    /// <summary>
    /// __state tells the postfix that this call belongs to a juvenile that must stay calm.
    /// </summary>
    private static void Prefix(MonsterAI __instance, Humanoid humanoid, out bool __state)
    {
        __state = false;
        // Before Init, and for any other creature, UpdateTarget runs untouched.
        if (!YoungFighters.Ready || !YoungFighters.IsYoung(humanoid))
        {
            return;
        }

        bool fighting = YoungFighters.Fighting && humanoid.IsTamed();
        // Untamed juveniles, and all juveniles while fighting is off, may not pick targets; tamed
        // ones may when it is on.
        humanoid.m_aiCannotTargetOthers = !fighting;

        if (!fighting)
        {
            __state = true;
            Calm(__instance);
        }
    }

    /// <summary>
    /// Runs after other postfixes, so a target they set is also cleared.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(MonsterAI __instance, bool __state, ref bool canHearTarget, ref bool canSeeTarget)
    {
        // Anything UpdateTarget found in the meantime is dropped, and the caller is told the
        // target was neither heard nor seen.
        if (__state && (__instance.m_targetCreature != null || __instance.m_targetStatic != null))
        {
            Calm(__instance);
            canHearTarget = false;
            canSeeTarget = false;
        }
    }

    private static void Calm(MonsterAI ai)
    {
        // Clears the targets and sends SetTargetInfo only when a target is set, so nothing is sent
        // while there is none.
        if (ai.m_targetCreature != null || ai.m_targetStatic != null)
        {
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            ai.SetTargetInfo(ZDOID.None);
        }

        // Also ends the alerted state.
        if (ai.IsAlerted())
        {
            ai.SetAlerted(false);
        }
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
internal static class YoungCommandPatch
{
    /// <summary>
    /// Runs after the game's own Awake, so the adult's value replaces what the Tameable set there.
    /// </summary>
    private static void Postfix(Tameable __instance)
    {
        YoungFighters.CopyCommandable(__instance);
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
internal static class YoungHungerPatch
{
    private static void Postfix(Tameable __instance, ref bool __result)
    {
        // Only turns true into false; every other result of the game is kept.
        if (__result && YoungFighters.NeverHungry(__instance))
        {
            __result = false;
        }
    }
}
