/*
 * Awards experience to tamed animals for hits on real targets. A Damage prefix records the frame
 * of each qualifying hit per attacker. A RaiseSkill postfix consumes that record and grants 1
 * point. Give sends the grant to whoever owns the animal's network object, over a routed RPC when
 * needed, which clamps the amount and calls Give again. On the owner, experience is scaled and
 * stored on the object's ZDO, and at Requirement(level) the level rises by one, up to the species
 * maximum.
 */
namespace GC.Server.Leash
{
  using HarmonyLib;
  using UnityEngine;

  // ---------------- Animal XP: hits ---------------------------
  // A tamed attacker earns 1 when a hit noted in Character.Damage is
  // confirmed by its RaiseSkill call in the same or next frame.

  internal static class AnimalExperience
  {
    private const string Rpc = "GC_AnimalXP";
    internal static readonly int XpHash = "gc_care_xp".GetStableHashCode();
    internal static readonly int LevelUpHash = "gc_care_levelup".GetStableHashCode();

    internal static bool On => Care.Enabled.Value && Care.AnimalXp.Value;

    internal static void RegisterRpc()
    {
      ZRoutedRpc.instance?.Register<ZDOID, float>(Rpc, RPC_Xp);
    }

    /// <summary>
    /// Floors level+1, raises it to 1.5, halves it and adds 0.5: level 0 needs 1, and level 3 needs
    /// 4^1.5*0.5+0.5 = 4.5.
    /// </summary>
    internal static float Requirement(float level) => Mathf.Pow(Mathf.Floor(level + 1), 1.5f) * 0.5f + 0.5f;

    /// <summary>
    /// Upper bound for an amount received over RPC: eleven kill rewards, but never below 2; a kill
    /// value of 1 allows 11.
    /// </summary>
    private static float MaxEvent() => Mathf.Max(2f, Care.AnimalKillXp.Value * 11f);

    // Valid hits are noted in Character.Damage by attacker, so the RaiseSkill
    // hook can check the event came from a real target hit in a recent frame.
    private static readonly System.Collections.Generic.Dictionary<Character, int> ValidHits = new();

    internal static void NoteHit(Character attacker, Character victim)
    {
      if (victim.IsPlayer() || victim.IsTamed() || victim.GetFaction() == Character.Faction.TrainingDummy || victim.m_aiSkipTarget)
        return;
      // Wiping the whole map once it passes 256 entries keeps it bounded, and can drop a pending
      // hit.
      if (ValidHits.Count > 256)
        ValidHits.Clear();
      ValidHits[attacker] = Time.frameCount;
    }

    internal static bool TakeHit(Character attacker)
    {
      if (!ValidHits.TryGetValue(attacker, out int frame))
        return false;
      // Removing the entry lets one noted hit yield at most one award.
      ValidHits.Remove(attacker);
      return Time.frameCount - frame <= 1;
    }

    internal static void Give(Character attacker, float amount, bool forwarded = false)
    {
      if (!On || attacker == null || amount <= 0f || attacker.IsPlayer()
          || attacker.m_nview == null || !attacker.m_nview.IsValid())
        return;
      // Only the owner writes the ZDO, so others forward; forwarded calls never resend, which
      // stops ping-pong between peers.
      if (!attacker.m_nview.IsOwner())
      {
        if (!forwarded)
          Send(attacker.m_nview.GetZDO(), amount);
        return;
      }
      // Illusion hits: XP belongs to the real tamed animal, never the illusion.
      Character real = Illusions.IsIllusion(attacker) ? Illusions.RealOf(attacker) : attacker;
      if (real == null || real.IsPlayer() || !real.IsTamed() || real.IsDead()
          || Care.Summoned(real) || real.m_nview == null || !real.m_nview.IsValid())
        return;
      if (!real.m_nview.IsOwner())
      {
        // A forwarded call still resends when the illusion's real animal has a different owner.
        if (!forwarded || real != attacker)
          Send(real.m_nview.GetZDO(), amount);
        return;
      }
      ZDO zdo = real.m_nview.GetZDO();
      // The amount is scaled by the animal's Wisdom effect before being stored.
      Add(zdo, amount * LeashUniqueEffects.Wisdom(zdo));
    }

    private static void Send(ZDO zdo, float amount)
    {
      long owner = zdo.GetOwner();
      if (owner != 0L && ZRoutedRpc.instance != null)
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, Rpc, zdo.m_uid, amount);
    }

    private static void RPC_Xp(long sender, ZDOID id, float amount)
    {
      GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
      Character attacker = go != null ? go.GetComponent<Character>() : null;
      if (attacker != null)
        Give(attacker, Mathf.Clamp(amount, 0f, MaxEvent()), forwarded: true);
    }

    private static void Add(ZDO zdo, float amount)
    {
      float level = zdo.GetFloat(Care.LevelHash, 0f);
      float max = SpeciesLink.MaxLevel(zdo.GetPrefab());
      if (level >= max || ZNet.instance == null)
        return;
      // The stored experience grows by amount times the configured factor times the game's skill
      // gain rate.
      float xp = zdo.GetFloat(XpHash) + amount * Care.AnimalXpFactor.Value * Game.m_skillGainRate;
      if (xp < Requirement(level))
      {
        zdo.Set(XpHash, xp);
        return;
      }
      zdo.Set(Care.LevelHash, Mathf.Min(level + 1, max));
      // Experience beyond the requirement is discarded, so one event raises at most one level.
      zdo.Set(XpHash, 0f);
      // Level-up time is stored as server-time ticks.
      zdo.Set(LevelUpHash, ZNet.instance.GetTime().Ticks);
    }
  }

  // The attacker's raise-skill event: counts only when a valid hit on a
  // target was noted for this attacker in a recent frame.
  [HarmonyPatch(typeof(Character), nameof(Character.RaiseSkill))]
  internal static class AnimalXpHitPatch
  {
    private static void Postfix(Character __instance)
    {
      if (!__instance.IsPlayer() && __instance.IsTamed() && AnimalExperience.TakeHit(__instance))
        AnimalExperience.Give(__instance, 1f);
    }
  }

  [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
  internal static class AnimalXpDamagePatch
  {
    private static void Prefix(Character __instance, HitData hit)
    {
      if (!AnimalExperience.On || hit == null || hit.m_attacker.IsNone())
        return;
      Character attacker = hit.GetAttacker();
      // Self-damage is skipped so an animal cannot earn from hitting itself.
      if (attacker != null && attacker != __instance && !attacker.IsPlayer() && attacker.IsTamed())
        AnimalExperience.NoteHit(attacker, __instance);
    }
  }
}
