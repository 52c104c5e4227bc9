/*
 * Lets the local rider fight from the saddle and keeps jump and dodge from unseating them.
 * OnControls maps the pressed button to a light, heavy or third attack and clears every attack and
 * block flag. It then calls Attack, which checks ownership, the per-animal cooldowns in Ready and
 * the saddle's stamina, picks a weapon, faces the target or the rider's look direction, and starts
 * the attack. Turn runs as a prefix of Sadle.ApplyControlls and steers with A and D by sending a
 * heading rotated 45 degrees. AgileRidden gates the speed and turn multipliers that two further
 * patches apply to ridden bears.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using UnityEngine;
namespace GC.Server.Leash;


// Attacks from the saddle.
internal static class RideCombat
{
    private const string BearName = "$enemy_bjorn", UnbjornName = "$enemy_unbjorn";
    // Light, heavy and third - left, right and middle button.
    private const int Light = 0, Heavy = 1, Third = 2;
    /// <summary>
    /// Seconds before the same kind of attack can be used again. It is also the wait after a "too
    /// tired" message.
    /// </summary>
    private const float MinPause = 0.8f;
    /// <summary>
    /// Degrees the heading is rotated to the left or right while A or D is held.
    /// </summary>
    private const float TurnLead = 45f;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> LightStamina;
    internal static ConfigEntry<float> HeavyStamina;
    // Ridden bears and cave bears move and turn faster.
    internal static ConfigEntry<float> AgileSpeed;
    internal static ConfigEntry<float> AgileTurn;

    // Light, heavy and third attack per mount prefab.
    private static readonly Dictionary<int, string[]> Attacks = new()
    {
        [StringExtensionMethods.GetStableHashCode("Bjorn")] = new[] { "bjorn_bite", "bjorn_slam", "bjorn_swipe_combo" },
        [StringExtensionMethods.GetStableHashCode("Unbjorn")] = new[] { "unbjorn_bite", "unbjorn_slam", "unbjorn_swipe_combo" },
        [StringExtensionMethods.GetStableHashCode("Lox")] = new[] { "lox_bite", "lox_stomp", "" }, // a lox has no third attack
        [StringExtensionMethods.GetStableHashCode("Asksvin")] = new[] { "Asksvin_Bite", "Asksvin_Pounce", "Asksvin_Headbutt" },
    };
    // When each animal may use each kind of attack again.
    private static readonly Dictionary<int, float> Ready = new();
    private static float nextCleanup;
    /// <summary>
    /// True while the previous ApplyControlls call was a turn, so one centring RPC can be sent when
    /// the key is released.
    /// </summary>
    private static bool turning;

    internal static void Init(ConfigFile config)
    {
        Enabled = Gc.BindSynced(config, "9 - Saddles", "RideAttacks", true,
            "Ragna, 02.11.2026: Beim Reiten greift das Reittier mit Linksklick (leicht), Rechtsklick (schwer) und mittlerer Maustaste (dritter Angriff) an, A/D dreht es auf der Stelle bzw. lenkt in der Fahrt. Absteigen nur mit E. Aus: wie Valheim (Linksklick, mittlere Maustaste, Sprung und Ausweichen steigen ab, rechte Maustaste wendet).");
        LightStamina = Gc.BindSynced(config, "9 - Saddles", "RideAttackStamina", 3f,
            "Ausdauer des Reittiers für einen leichten Angriff (Linksklick). Ein Sattel hat 240 und erholt 0,2 je Sekunde.", new AcceptableValueRange<float>(0f, 100f));
        HeavyStamina = Gc.BindSynced(config, "9 - Saddles", "RideAttackStaminaHeavy", 6f,
            "Ausdauer des Reittiers für einen schweren Angriff (Rechtsklick).", new AcceptableValueRange<float>(0f, 100f));
        AgileSpeed = Gc.BindSynced(config, "9 - Saddles", "RideBearSpeed", 25f,
            "Bär und Aasbär geritten: so viel Prozent schneller (Ragna: 25 %).", new AcceptableValueRange<float>(0f, 200f));
        AgileTurn = Gc.BindSynced(config, "9 - Saddles", "RideBearTurn", 3f,
            "Bär und Aasbär geritten: so viel mal schneller wenden (Ragna: dreimal).", new AcceptableValueRange<float>(1f, 10f));
    }

    // While riding, the attack buttons make the mount attack instead.
    internal static void OnControls(Player player, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
    {
        if (!Enabled.Value || player.m_doodadController is not Sadle sadle || !sadle.IsValid()) { return; }
        // Left button wins over block (right), and block wins over the middle button. No button
        // gives -1, so no attack is made.
        int kind = attack || attackHold ? Light
            : block || blockHold ? Heavy
            : secondaryAttack || secondaryAttackHold ? Third : -1;
        // Every flag is cleared even when no attack follows, so the player's own attack or block
        // never runs while seated.
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        Character animal = sadle.GetCharacter();
        if (kind >= 0 && animal != null)
        {
            try { Attack(player, sadle, animal, kind); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Reiten: Angriff fehlgeschlagen: {e}"); }
        }
    }

    // Nothing throws the rider off: jump and dodge are swallowed while riding.
    internal static void KeepSeat(Player player, ref bool jump, ref bool dodge)
    {
        if (Enabled.Value && player.m_doodadController is Sadle sadle && sadle.IsValid())
        {
            jump = false;
            dodge = false;
        }
    }

    private static void Attack(Player rider, Sadle sadle, Character animal, int kind)
    {
        // Only a Humanoid has the inventory and StartAttack that an attack needs.
        if (animal is not Humanoid beast) { return; } // no weapons, no StartAttack
        ZNetView view = animal.m_nview;
        // Only the client that owns the animal's ZDO starts attacks, and never during another
        // attack or a stagger.
        if (view == null || !view.IsValid() || !view.IsOwner() || animal.IsDead() || animal.InAttack() || animal.IsStaggering()) { return; }
        float now = Time.time;
        // kind is 0 to 2, so id*3+kind gives each animal and kind its own key: id 1000 with a
        // heavy attack gives 3001.
        int key = animal.GetInstanceID() * 3 + kind;
        if (Ready.TryGetValue(key, out float cooldown) && now < cooldown) { return; }
        // A mount-attack effect makes the attack free and halves the pause.
        bool mountAttack = SaddleUniqueEffects.LocalRide.MountAttack;
        // Heavy costs HeavyStamina. Light and third both cost LightStamina.
        float stamina = mountAttack ? 0f : kind == Heavy ? HeavyStamina.Value : LightStamina.Value;
        if (stamina > 0f && sadle.GetStamina() < stamina)
        {
            // A short cooldown is set even on failure, so a held button does not repeat the
            // message every frame.
            Ready[key] = now + MinPause;
            rider.Message(MessageHud.MessageType.TopLeft, GcLoc.Get("gcs_ride_tired"));
            return;
        }
        Character target = SaddleUniqueEffects.AimTarget(rider, beast);
        ItemDrop.ItemData weapon = Weapon(beast, view.GetZDO().GetPrefab(), kind, target);
        if (weapon == null) { return; }
        if (target != null) { SaddleUniqueEffects.Face(animal, target.transform.position); } else { FaceRider(animal, rider); }
        if (beast.GetCurrentWeapon() != weapon) { beast.EquipItem(weapon, false); }
        // A refused attack sets no cooldown and costs no stamina.
        if (!beast.StartAttack(target, false)) { return; }
        weapon.m_lastAttackTime = now;
        // The pause is the longer of 0.8 s and the weapon's AI interval, halved by the
        // mount-attack effect. An interval of 2 s gives 2 s, or 1 s with the effect. An interval
        // of 0.5 s gives 0.8 s, or 0.4 s with the effect.
        Ready[key] = now + Mathf.Max(MinPause, weapon.m_shared.m_aiAttackInterval)
            * (mountAttack ? 0.5f : 1f);
        if (stamina > 0f) { sadle.UseStamina(stamina); }
        SaddleUniqueEffects.HoldFacing(animal, target);
        // Stale cooldowns are pruned only after a successful attack.
        Cleanup(now);
    }

    private static void FaceRider(Character animal, Player rider)
    {
        // The look direction is flattened. A look straight up or down leaves almost nothing, so
        // the mount is not turned.
        Vector3 dir = rider.GetLookDir();
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.01f) { SaddleUniqueEffects.Face(animal, animal.transform.position + dir.normalized); }
    }

    // The named attack of a known mount; otherwise light takes the best weapon, heavy the one with the longest interval, and third none.
    private static ItemDrop.ItemData Weapon(Humanoid beast, int prefab, int kind, Character target)
    {
        List<ItemDrop.ItemData> items = beast.GetInventory().GetAllItems();
        // A known mount uses its named item. If that item is missing from the inventory, the
        // generic choice below is used. An empty name, as for the lox's third attack, means no
        // attack.
        if (Attacks.TryGetValue(prefab, out string[] names))
        {
            string wanted = names[kind];
            if (wanted.Length == 0) { return null; }
            foreach (ItemDrop.ItemData item in items)
            {
                if (item?.m_dropPrefab != null && item.m_dropPrefab.name == wanted) { return item; }
            }
        }
        if (kind == Third) { return null; }
        if (kind == Light)
        {
            // EquipBestWeapon equips its pick, so the current weapon is the result.
            beast.EquipBestWeapon(target, null, null, null);
            return beast.GetCurrentWeapon();
        }
        ItemDrop.ItemData heavy = null;
        foreach (ItemDrop.ItemData item in items)
        {
            // Heavy picks the enemy-targeting weapon with the longest AI interval. On a tie, the
            // first one found is kept.
            if (item == null || !item.IsWeapon() || item.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) { continue; }
            if (heavy == null || item.m_shared.m_aiAttackInterval > heavy.m_shared.m_aiAttackInterval) { heavy = item; }
        }
        return heavy;
    }

    private static void Cleanup(float now)
    {
        // Runs at most once every 60 s and drops only entries whose time has already passed.
        if (now < nextCleanup) { return; }
        nextCleanup = now + 60f;
        List<int> expired = new();
        foreach (KeyValuePair<int, float> e in Ready)
        {
            if (e.Value < now) { expired.Add(e.Key); }
        }
        foreach (int key in expired) { Ready.Remove(key); }
    }

    // A and D alone turn the mount by a bounded lead of 45°, keeping its pace while it moves.
    internal static bool Turn(Sadle sadle, Vector3 moveDir, bool run)
    {
        if (!Enabled.Value || Player.m_localPlayer == null) { return true; }
        // A turn needs no run key, little forward or back input (|z| ≤ 0.5) and clear sideways
        // input (|x| ≥ 0.5). D alone, (1,0,0), qualifies.
        bool turnInput = !run && Mathf.Abs(moveDir.z) <= 0.5f && Mathf.Abs(moveDir.x) >= 0.5f;
        // Returning true lets the original ApplyControlls run unchanged.
        if (!turnInput && !turning) { return true; }
        Character animal = sadle.GetCharacter();
        ZNetView view = sadle.m_nview;
        Vector3 heading = animal != null ? animal.transform.forward : Vector3.zero;
        heading.y = 0f;
        // With no valid view or a flat heading, turning is reset and the game's own controls take
        // over.
        if (view == null || !view.IsValid() || heading.sqrMagnitude < 0.01f) { turning = false; return true; }
        heading.Normalize();
        // A mount already walking or running keeps its speed while steering. Otherwise it is set
        // to turn on the spot.
        bool gallop = sadle.m_speed == Sadle.Speed.Walk || sadle.m_speed == Sadle.Speed.Run;
        float skill = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
        if (!turnInput)
        {
            turning = false; // back to centre: the mouse may direct again
            // Sending the current heading once stops the mount from turning further toward the old
            // 45-degree lead.
            view.InvokeRPC("Controls", heading, (int)Sadle.Speed.NoChange, skill);
            return true;
        }
        turning = true;
        // A positive yaw turns right, so D (x > 0) leads 45 degrees to the right and A leads 45
        // degrees to the left.
        Vector3 ahead = Quaternion.Euler(0f, Mathf.Sign(moveDir.x) * TurnLead, 0f) * heading;
        view.InvokeRPC("Controls", ahead, gallop ? (int)Sadle.Speed.NoChange : (int)Sadle.Speed.Turn, skill);
        // Returning false skips the original ApplyControlls, so the mouse heading does not
        // override the turn.
        return false;
    }

    // A bear or cave bear with a rider in its saddle.
    internal static bool AgileRidden(Character animal)
    {
        if (animal == null || (animal.m_name != BearName && animal.m_name != UnbjornName) || !Enabled.Value) { return false; }
        BaseAI ai = animal.m_baseAI;
        Tameable tame = ai != null ? ai.m_tamable : null;
        Sadle sadle = tame != null ? tame.m_saddle : null;
        // The saddle must be active and have a valid rider. A bear standing idle is unchanged.
        return sadle != null && sadle.isActiveAndEnabled && sadle.HaveValidUser();
    }
    /// <summary>
    /// 25 percent gives 1.25.
    /// </summary>
    internal static float SpeedFactor => 1f + AgileSpeed.Value / 100f;
    /// <summary>
    /// With the defaults this is 3 / 1.25 = 2.4.
    /// </summary>
    internal static float TurnFactor => AgileTurn.Value / SpeedFactor;

}

[HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
internal static class RideTurnPatch
{
    /// <summary>
    /// The returned value decides whether the original Sadle.ApplyControlls runs.
    /// </summary>
    private static bool Prefix(Sadle __instance, Vector3 moveDir, bool run) => RideCombat.Turn(__instance, moveDir, run);
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
internal static class RideAgileSpeedPatch
{
    private static void Postfix(SEMan __instance, ref float speed)
    {
        // Scales the final speed after status-effect modifiers have been applied.
        if (RideCombat.AgileRidden(__instance.m_character)) { speed *= RideCombat.SpeedFactor; }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
internal static class RideAgileTurnPatch
{
    private static void Prefix(Character __instance, ref float turnSpeed)
    {
        // Scales the turn speed before the rotation is computed.
        if (RideCombat.AgileRidden(__instance)) { turnSpeed *= RideCombat.TurnFactor; }
    }
}
