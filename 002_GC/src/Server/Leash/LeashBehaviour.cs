using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

/// Verhalten angeleinter Tiere: Entscheidungen über Angriff und Futter, Kantenprüfung und
/// Umherstreifen um einen Punkt.
internal static class Behaviour
{
    private struct Decision { public Character Target; public bool Allowed; public float Until; }
    private static readonly Dictionary<Character, Decision> Decisions = new();
    private static readonly Dictionary<Character, Decision> FoodDecisions = new();

    private struct LedgeCheck { public bool Ledge; public Vector3 Direction; public float Until; }
    private static readonly Dictionary<Character, LedgeCheck> Ledges = new();
    private static int groundMask;

    private const float DecisionTime = 2f;
    internal const float SafeDrop = 4f;

    /// Das Tier folgt gerade seinem Halter; beim nächsten Umherstreifen wird die Zufallsbewegung neu begonnen.
    internal static void Follows(BaseAI ai) => Following.Add(ai);

    private static readonly HashSet<BaseAI> Following = new();

    /// Zufallsbewegung um einen Mittelpunkt im gegebenen Radius.
    internal static void Wander(BaseAI ai, Vector3 center, float dt, float radius)
    {
        // Right after following, the old random target belongs to a different spot, so the
        // movement starts over. Otherwise a target that has not been reached and lies more than
        // 1.5 times the radius from the centre is replaced at once.
        if (Following.Remove(ai)) ai.ResetRandomMovement();
        else if (!ai.m_reachedRandomMoveTarget && Utils.DistanceXZ(ai.m_randomMoveTarget, center) > radius * 1.5f) ai.m_randomMoveUpdateTimer = 0;
        float range = ai.m_randomMoveRange;
        // RandomMovement reads m_randomMoveRange, so it is swapped in for this call only. The
        // finally puts the animal's own range back even if the call throws.
        ai.m_randomMoveRange = Mathf.Max(1f, radius);
        try { ai.RandomMovement(dt, center, true); }
        finally { ai.m_randomMoveRange = range; }
    }

    /// Bewegt sich der Halter selbst, abzüglich dessen, was der Boden unter ihm mitträgt?
    internal static bool Moving(Player holder)
    {
        Vector3 v = DeckVelocity(holder); v.y = 0;
        // The threshold is squared speed, so the holder counts as moving above 1 m/s horizontally.
        return v.sqrMagnitude > 1f;
    }

    /// Eigengeschwindigkeit der Spielerin: Was der Boden selbst mitträgt (etwa ein Boot), gehört erst
    /// nach Abzug zu ihr.
    internal static Vector3 DeckVelocity(Player holder)
    {
        Vector3 velocity = holder.GetVelocity();
        Rigidbody body = holder.IsOnGround() ? holder.m_lastGroundBody : null;
        // The velocity of the ground body at the holder's position is subtracted. Standing still
        // on a moving boat gives about zero.
        if (body != null) velocity -= body.GetPointVelocity(holder.transform.position);
        return velocity;
    }

    /// Halter des Tiers: bei einer Leine deren Halter, solange die Leine nicht unterwegs ist; bei
    /// einem Trugbild der lokale Spieler.
    internal static Player HolderOf(Character animal, out Link link)
    {
        // When there are no active links, the lookup is skipped.
        link = Links.Active.Count > 0 ? Links.ForAnimal(animal) : null;
        if (link != null) return link.Traveling ? null : link.Holder;
        return Illusions.IsIllusion(animal) ? Player.m_localPlayer : null;
    }

    /// Darf das Tier dieses Ziel angreifen? Die Chance ist `1 - Gehorsam/100`, mal Verfolgungsweite
    /// durch Entfernung. Die Entscheidung gilt zwei Sekunden lang für dasselbe Ziel.
    internal static bool MayAttack(Character animal, Character target, float obedience)
    {
        // At 100 obedience, attacks are never allowed while the holder moves.
        if (obedience >= 100f) return false;
        if (Decisions.TryGetValue(animal, out Decision last) && last.Target == target && Time.time < last.Until)
            return last.Allowed;

        // The distance is at least 1, so the chance cannot blow up at close range. With obedience
        // 60, ChaseDistance 10 and distance 8, the chance is 0.4 × 10 / 8 = 0.5.
        float distance = Mathf.Max(1f, Vector3.Distance(animal.transform.position, target.transform.position));
        float chance = Mathf.Clamp01((1f - obedience / 100f) * Plugin.ChaseDistance.Value / distance);
        bool allowed = UnityEngine.Random.value < chance;
        // The cached decision ties a 2-second window to one target. Switching targets rolls again.
        Decisions[animal] = new Decision { Target = target, Allowed = allowed, Until = Time.time + DecisionTime };
        return allowed;
    }

    /// Lässt das Tier Futter liegen? Gehorsam gegen Wurf, die Entscheidung gilt zwei Sekunden lang.
    internal static bool IgnoresFood(Character animal, float obedience)
    {
        if (FoodDecisions.TryGetValue(animal, out Decision last) && Time.time < last.Until) return last.Allowed;

        // With obedience 70, food is ignored in about 70 % of the rolls.
        bool allowed = UnityEngine.Random.value * 100f < obedience;
        FoodDecisions[animal] = new Decision { Allowed = allowed, Until = Time.time + DecisionTime };
        return allowed;
    }

    /// Liegt in dieser Richtung eine Kante? Nur am Boden und nicht im Wasser: Unmittelbar voraus
    /// findet sich weder Boden noch Wasser bis vier Meter unter dem Tier.
    internal static bool Ledge(Character animal, Vector3 direction)
    {
        // Swimming or airborne animals are never held back by a ledge.
        if (!animal.IsOnGround() || animal.IsSwimming()) return false;

        // Das Urteil bleibt für eine Zehntelsekunde gültig, solange die Richtung etwa gleich bleibt.
        if (Ledges.TryGetValue(animal, out LedgeCheck check) && Time.time < check.Until
            && Vector3.Dot(check.Direction, direction) > 0.95f) return check.Ledge;

        // The mask is built on first use. Zero means it has not been built yet.
        if (groundMask == 0) groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        Vector3 position = animal.transform.position;
        Vector3 velocity = animal.GetVelocity();
        velocity.y = 0;
        // Je schneller das Tier, desto weiter voraus wird geprüft.
        float length = animal.GetRadius() + 0.8f + Mathf.Min(velocity.magnitude * 0.2f, 2);
        // The ray starts 4 m above the point ahead and reaches 8 m down, so it covers ground from
        // 4 m above to 4 m below the animal.
        Vector3 ahead = position + direction * length + Vector3.up * 4f;
        // It is a ledge when no ground is hit within 4 m below the animal and no liquid surface
        // lies at or above that depth either.
        bool ledge = !(Physics.Raycast(ahead, Vector3.down, out RaycastHit hit, 8f, groundMask, QueryTriggerInteraction.Ignore)
            && hit.point.y >= position.y - SafeDrop)
            && Floating.GetLiquidLevel(ahead, 1f, LiquidType.All) < position.y - SafeDrop;
        Ledges[animal] = new LedgeCheck { Ledge = ledge, Direction = direction, Until = Time.time + 0.1f };
        return ledge;
    }

    /// Entfernt die Einträge zerstörter Tiere.
    internal static void Cleanup()
    {
        if (Following.Count > 0) Following.RemoveWhere(ai => ai == null);
        if (Decisions.Count == 0 && FoodDecisions.Count == 0 && Ledges.Count == 0) return;
        // Während der Iteration darf nicht entfernt werden, also erst die Schlüssel sammeln.
        dead.Clear();
        // Destroyed Unity objects compare equal to null, so their keys are found this way.
        foreach (Character a in Decisions.Keys) if (a == null) dead.Add(a);
        foreach (Character a in FoodDecisions.Keys) if (a == null) dead.Add(a);
        foreach (Character a in Ledges.Keys) if (a == null) dead.Add(a);
        foreach (Character a in dead) { Decisions.Remove(a); FoodDecisions.Remove(a); Ledges.Remove(a); }
    }

    /// <summary>
    /// The list is shared and reused between calls to avoid allocating a new one each time.
    /// </summary>
    private static readonly List<Character> dead = new();

    internal static void Reset() { Decisions.Clear(); FoodDecisions.Clear(); Ledges.Clear(); Following.Clear(); }
}

/// Zielwahl angeleinter Tiere in MonsterAI.UpdateTarget.
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class LeashTargetPatch
{
    private struct State { public bool Leashed; public float AlertRange; }

    private static void Prefix(MonsterAI __instance, out State __state)
    {
        __state = default;
        // Unleashed animals, with no holder, go through the original logic unchanged.
        if (Links.Active.Count == 0 && !Illusions.Any
            || __instance.m_character == null || Behaviour.HolderOf(__instance.m_character, out _) == null) return;
        __state.Leashed = true;
        __state.AlertRange = __instance.m_alertRange;
        // Alert range is made unlimited for the duration of UpdateTarget. The Finalizer puts it
        // back even if the method throws.
        __instance.m_alertRange = float.MaxValue;
    }

    private static void Postfix(MonsterAI __instance, State __state, ref bool canHearTarget, ref bool canSeeTarget)
    {
        // Ein ohnmächtiges, gezähmtes Tier wird nicht weiter angegriffen.
        Character target = __instance.m_targetCreature;
        // This fainted check applies to every MonsterAI, leashed or not.
        if (target != null && Bonds.AnyFainted && target.IsTamed() && Bonds.IsFainted(target))
        {
            Drop(__instance, ref canHearTarget, ref canSeeTarget);
            target = null;
        }

        if (!__state.Leashed) return;

        Character animal = __instance.m_character;
        Player holder = Behaviour.HolderOf(animal, out Link link);
        if (holder == null) return;

        // Ein über die Leine befohlenes Ziel hat Vorrang.
        Character attack = link?.AttackTarget;
        // A commanded target is forced each update, overriding the game's own choice, and the
        // timers are kept fresh so the AI does not forget it.
        if (attack != null && !attack.IsDead())
        {
            if (__instance.m_targetCreature != attack)
            {
                __instance.m_targetCreature = attack;
                __instance.SetTargetInfo(attack.GetZDOID());
            }
            __instance.m_targetStatic = null;
            canSeeTarget = __instance.CanSeeTarget(attack); canHearTarget = true;
            __instance.m_timeSinceSensedTargetCreature = 0f;
            // Time since attacking is capped at 30 s.
            __instance.m_timeSinceAttacking = Mathf.Min(__instance.m_timeSinceAttacking, 30f);
            if (!__instance.IsAlerted()) __instance.SetAlerted(true);
            return;
        }
        if (target == null) return;

        // Solange das Tier zu seinem Fahrpunkt unterwegs ist, verfolgt es kein Ziel.
        if (link != null && link.GoTo.HasValue && !link.GoToReached) { Drop(__instance, ref canHearTarget, ref canSeeTarget); return; }

        // Zu weit vom Tier oder außerhalb der Kampfreichweite des Halters: Ziel aufgeben.
        if (Vector3.Distance(animal.transform.position, target.transform.position) > Plugin.ChaseDistance.Value
            || (link != null && Vector3.Distance(holder.transform.position, target.transform.position) > Control.FightReach(link)))
        { Drop(__instance, ref canHearTarget, ref canSeeTarget); return; }

        // Während der Halter sich bewegt, entscheidet der Gehorsam, ob das Tier angreift.
        if (Bonds.TryGet(animal, out BondStats bond) && bond.Obedience > 0f && Behaviour.Moving(holder)
            && !Behaviour.MayAttack(animal, target, bond.Obedience)) Drop(__instance, ref canHearTarget, ref canSeeTarget);
    }

    private static void Finalizer(MonsterAI __instance, State __state)
    {
        // The state is only restored when the Prefix changed it.
        if (__state.Leashed) __instance.m_alertRange = __state.AlertRange;
    }

    /// Das Tier verliert sein Ziel.
    private static void Drop(MonsterAI ai, ref bool canHearTarget, ref bool canSeeTarget)
    {
        ai.m_targetCreature = null;
        canHearTarget = false; canSeeTarget = false;
        // The target info is also cleared through SetTargetInfo, not only the local field.
        ai.SetTargetInfo(ZDOID.None);
    }
}

/// Folgen an der Leine: Das Tier fährt zu einem gesetzten Punkt, zögert, wenn der Halter losgeht,
/// streift in Ruhe um ihn herum und läuft ihm in Bewegung nach.
[HarmonyPatch(typeof(BaseAI), "Follow")]
internal static class LeashFollowPatch
{
    private static bool Prefix(BaseAI __instance, GameObject go, float dt)
    {
        // Only following the leash holder is taken over. Any other Follow target keeps its
        // original behaviour.
        if (Links.Active.Count == 0 && !Illusions.Any || go == null) return true;
        Character animal = __instance.m_character;
        if (animal == null) return true;

        Player holder = Behaviour.HolderOf(animal, out Link link);
        if (holder == null || go != holder.gameObject) return true;

        // Fahrpunkt: hinfahren und dort stehen bleiben; wer zu weit abkommt, fährt erneut hin.
        if (link?.GoTo is { } goal)
        {
            float goalDistance = Utils.DistanceXZ(__instance.transform.position, goal);
            // Drifting more than reach plus 2 m from the reached goal starts the trip again.
            float lostAt = 2f + Links.Reach(animal);
            if (!link.GoToReached || goalDistance > lostAt)
            {
                // The animal runs when it is more than 4 m from the goal and walks for the last
                // stretch.
                if (__instance.MoveTo(dt, goal, 0.5f, goalDistance > 4f))
                {
                    link.GoToReached = true;
                    // Von weit her angekommen: Der erreichte Ort wird der neue Fahrpunkt.
                    if (goalDistance > lostAt) link.GoTo = __instance.transform.position;
                }
            } else __instance.StopMoving();
            return false;
        }
        float slack = link?.SlackUntil ?? Illusions.FollowLength(animal);
        float within = slack + 1f;
        Vector3 position = __instance.transform.position;

        Vector3 handPosition = go.transform.position;
        float span = Links.Span(handPosition, animal);

        // A holder standing on a moving boat counts as standing still.
        Vector3 movement = Behaviour.DeckVelocity(holder); movement.y = 0; // was das Deck selbst trägt, ist nicht die Bewegung des Halters
        bool moving = movement.sqrMagnitude > 1f;
        if (link != null)
        {
            if (moving)
            {
                if (!link.HolderMoving)
                {
                    link.HolderMoving = true;
                    // Das Tier zögert eine Weile, bevor es dem losgehenden Halter folgt.
                    link.FollowAt = Time.time + Care.Hesitation(link);
                    link.HesitateAt = handPosition;
                }
                link.LastMoving = Time.time;
                // While hesitating, the animal wanders around where the holder started.
                if (Time.time < link.FollowAt)
                {
                    Behaviour.Wander(__instance, link.HesitateAt, dt, slack + Links.Reach(animal));
                    return false;
                }
            }
            else if (link.HolderMoving && Time.time - link.LastMoving > 0.7f) link.HolderMoving = false;
        }

        if (!moving)
        {
            // Halter steht: Bei zu großer Spannweite aufholen, sonst um ihn herumstreifen.
            if (link != null)
            {
                // Inside FreeUntil, the animal wanders. Past it, it catches up, and runs once past
                // StrainFrom.
                if (span > link.FreeUntil)
                    __instance.MoveTo(dt, handPosition, 0f, span > link.StrainFrom);
                else Behaviour.Wander(__instance, handPosition, dt, slack + Links.Reach(animal));
                return false;
            }
            float hold = holder.GetRadius() + animal.GetRadius() - Links.Reach(animal) + 0.2f;
            // The stopping distance is never more than the slack. With slack 2 and hold 1.2, it
            // stops under 1.7.
            if (span < Mathf.Min(slack, Mathf.Max(slack - 0.3f, hold)))
            {
                __instance.StopMoving();
                return false;
            }
            __instance.MoveTo(dt, handPosition, 0f, span > within);
            return false;
        }

        // Halter in Bewegung: Ein gehorsames Tier läuft seitlich versetzt neben ihm her, ein anderes
        // folgt ihm mit Leinenabstand hinterher.
        Behaviour.Follows(__instance);
        Vector3 step = movement.normalized;
        Vector3 destination;
        if (Bonds.TryGet(animal, out BondStats stats) && stats.Obedience > 0f)
        {
            Vector3 side = Vector3.Cross(Vector3.up, step);
            float sign = Vector3.Dot(position - handPosition, side) >= 0f ? 1f : -1f;
            // At 100 obedience, the target sits half a second of holder travel ahead and 1.5 m to
            // the side the animal is already on.
            destination = handPosition + movement * (0.5f * stats.Obedience / 100f) + side * (sign * 1.5f);
        }
        else destination = handPosition - step * (Mathf.Max(1.2f, slack) + Links.Reach(animal));

        __instance.MoveTo(dt, destination, 0f, (span > within));
        return false;
    }
}

/// Fressen angeleinter Tiere: Auf dem Weg zum Fahrpunkt frisst das Tier nicht; während der Halter
/// sich bewegt, entscheidet der Gehorsam, ob es Futter liegen lässt.
[HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
internal static class LeashFoodPatch
{
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        Character creature = __instance.m_character;
        if (creature != null && Links.Active.Count > 0)
        {
            Link link = Links.ForAnimal(creature);
            // An animal still heading to its goal never eats, whatever its obedience.
            if (link is { GoTo: not null, GoToReached: false }) { __result = false; return false; }
        }
        if (Bonds.Animals.Count == 0
            || creature == null || !Bonds.TryGet(creature, out BondStats bond) || bond.Obedience <= 0f) return true;
        // The moving check always uses the local player, not the animal's holder.
        Player holder = Player.m_localPlayer;
        if (holder == null) return true;

        if (Behaviour.Moving(holder)
            && Behaviour.IgnoresFood(creature, bond.Obedience))
        {
            __result = false;
            return false;
        }
        return true;
    }
}

/// Trugbilder und entlaufene Tiere nehmen keine Befehle an; ein gesetztes Folgen wird gelöscht und
/// der Spieler bekommt eine Meldung.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.Command))]
internal static class CommandPatch
{
    private static bool Prefix(Tameable __instance, Humanoid user, bool message)
    {
        if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return true;

        ZDO zdo = __instance.m_nview.GetZDO();
        bool illusion = Illusions.IsIllusion(zdo);
        bool escaped = !illusion && Plugin.On && zdo.GetBool(Plugin.EscapedHash, false);
        if (!illusion && !escaped) return true;

        // Only the owner of the ZDO clears the follow value.
        if (__instance.m_nview.IsOwner() && zdo.GetString(ZDOVars.s_follow, "").Length > 0)
            zdo.Set(ZDOVars.s_follow, "");
        if (message && user != null && user == Player.m_localPlayer)
            user.Message(MessageHud.MessageType.Center, GC.Shared.GcLoc.Get(illusion ? "gcls_illusion_touch" : "gcls_escaped", __instance.GetHoverName()));
        // The original Command is skipped for illusions and escaped animals.
        return false;
    }
}
