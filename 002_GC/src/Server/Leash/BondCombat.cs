using System;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    /*
     * Combat effects resolved from a Leash: damage modifiers on the outgoing
     * hit, health, resistances, lifesteal, retaliation and crowd control on
     * incoming hits. Each hook reads the cached bond of its victim and costs
     * nothing when that victim has no Leash, so running these on every
     * combatant of the world is safe.
     */

    // Bond damage multipliers on the outgoing hit.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
    internal static class BondAttackPatch
    {
        private static void Postfix(SEMan __instance, Skills.SkillType skill, ref HitData hitData)
        {
            Character holder = __instance.m_character;
            if (holder == null)
            {
                return;
            }

            if (holder == Player.m_localPlayer)
            {
                // The holder's hunt bonus scales only combat hits, and it applies before any
                // ridden steed's bond.
                if (Bonds.Holder.HolderHunt > 0f && skill != Skills.SkillType.WoodCutting && skill != Skills.SkillType.Pickaxes)
                {
                    hitData.m_damage.Modify(1f + Bonds.Holder.HolderHunt / 100f);
                }

                // A ridden steed's Leash empowers its rider's attacks. Woodcutting
                // and mining are excluded, like the passive offence.
                if (skill != Skills.SkillType.WoodCutting && skill != Skills.SkillType.Pickaxes
                    && Saddles.RiderBond(holder, out BondStats saddled))
                {
                    Apply(holder, saddled, ref hitData);
                }

                // The local player never has a bond of its own here, so the lookup below is
                // skipped.
                return;
            }

            if (Bonds.TryGet(holder, out BondStats bond))
            {
                Apply(holder, bond, ref hitData);
            }
        }

        internal static void Apply(Character character, BondStats bond, ref HitData hitData)
        {
            // The total is read before any modifier so that the elemental additions follow the
            // unmodified hit.
            float total = hitData.GetTotalDamage();

            // Kinship edges ride on top of this character's own Leash.
            float factor = 1f + (bond.Damage + LeashUniqueEffects.Kin(bond, character)) / 100f;
            // Berserk only applies below 30% health, and it multiplies with the base factor rather
            // than adding to it.
            if (bond.Berserk > 0f && character.GetHealthPercentage() < 0.3f)
            {
                factor *= 1f + bond.Berserk / 100f;
            }

            if (factor != 1f)
            {
                hitData.m_damage.Modify(factor);
            }

            // The elemental base is a percent of the hit's total damage from before the
            // multiplier. With total 40 and factor 1.2, added is 0.48, so Fire 10 adds 4.8 fire
            // damage.
            float added = total * factor / 100f;

            if (bond.StaggerPower > 0f)
            {
                // Stagger power multiplies the existing stagger and is capped at 99.
                hitData.m_staggerMultiplier = Mathf.Min(hitData.m_staggerMultiplier * (1f + bond.StaggerPower / 100f), 99f);
            }

            if (bond.Fire > 0f) hitData.m_damage.m_fire += added * bond.Fire;
            if (bond.Frost > 0f) hitData.m_damage.m_frost += added * bond.Frost;
            if (bond.Lightning > 0f) hitData.m_damage.m_lightning += added * bond.Lightning;
            if (bond.Spirit > 0f) hitData.m_damage.m_spirit += added * bond.Spirit;
            if (bond.Poison > 0f) hitData.m_damage.m_poison += added * bond.Poison;

            // Scale the physical damage types.
            if (bond.NormalAfter != 0f)
            {
                // A negative NormalAfter below -100 would flip the physical damage's sign, so the
                // factor is floored at zero.
                float normalFactor = Mathf.Max(0f, 1f + bond.NormalAfter / 100f);
                hitData.m_damage.m_damage *= normalFactor;
                hitData.m_damage.m_blunt *= normalFactor;
                hitData.m_damage.m_slash *= normalFactor;
                hitData.m_damage.m_pierce *= normalFactor;
                hitData.m_damage.m_chop *= normalFactor;
                hitData.m_damage.m_pickaxe *= normalFactor;
            }
        }
    }

    // Bond attack speed on the outgoing attack.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class BondAttackSpeedPatch
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && Bonds.TryGet(__instance, out BondStats bond) && bond.AttackSpeed > 0f)
            {
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (weapon?.m_shared != null)
                {
                    // Pulling the last attack time back shortens the wait before the AI's next
                    // attack. At AttackSpeed 50 the interval shrinks by 1 - 1/1.5, a third, so a 3
                    // s interval becomes 2 s.
                    weapon.m_lastAttackTime -= weapon.m_shared.m_aiAttackInterval * (1f - 1f / (1f + bond.AttackSpeed / 100f));
                }
            }
        }
    }

    // Bond armor and retaliation on incoming hits.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class BondDamagedPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null)
            {
                return true;
            }

            // A faint tame no longer takes hits.
            if (__instance.IsTamed() && Bonds.IsFainted(__instance))
            {
                // Skipping RPC_Damage drops the hit entirely, with no text, stagger or
                // retaliation.
                return false;
            }

            if (!Bonds.TryGet(__instance, out BondStats bond))
            {
                return true;
            }

            // Fire Walker: the follower ignores fiery ground and sea and takes
            // no fire damage or burns.
            bool blazeBorn = LeashUniqueEffects.FireWalker(bond, __instance);

            if (blazeBorn && (hit.m_hitType == HitData.HitType.AshlandsOcean || hit.m_hitType == HitData.HitType.CinderFire))
            {
                return false;
            }

            // Evade is capped at 75%. From there a prefix either negates the hit
            // or lets it fall through to normal damage.
            if (bond.Evade > 0f && UnityEngine.Random.value * 100f < Mathf.Min(bond.Evade, 75f))
            {
                if (DamageText.instance != null)
                {
                    DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point, GcLoc.Get("gcls_evaded"), false);
                }

                return false;
            }

            // Thorns is measured from this value, so it must be read before health and resistances
            // reduce the hit.
            float original = hit.GetTotalDamage();

            // Kinship edges ride on top of this character's own Leash.
            float health = bond.Health + LeashUniqueEffects.Kin(bond, __instance);
            if (health > 0f)
            {
                // Health acts as effective hit points. At 50 the damage taken is 1/1.5, about 67%,
                // and it never reaches zero.
                float damageTaken = 1f / (1f + health / 100f);
                hit.ApplyModifier(damageTaken);
                // The generic m_damage channel is scaled here along with the hit's other damage
                // types.
                hit.m_damage.m_damage *= damageTaken;
            }

            if (bond.Resist > 0f)
            {
                // Resist lowers only the elemental types, and at 100 or more it clamps to zero
                // taken.
                float factor = Mathf.Clamp01(1f - bond.Resist / 100f);
                hit.m_damage.m_fire *= factor;
                hit.m_damage.m_frost *= factor;
                hit.m_damage.m_lightning *= factor;
                hit.m_damage.m_poison *= factor;
                hit.m_damage.m_spirit *= factor;
            }

            if (bond.PoisonImmune)
            {
                hit.m_damage.m_poison = 0f;
                if (hit.m_statusEffectHash == SEMan.s_statusEffectPoison)
                {
                    // Clearing the hash keeps the hit from applying poison even when the hit
                    // carries no poison damage.
                    hit.m_statusEffectHash = 0;
                }
            }

            if (bond.Fireproof || blazeBorn)
            {
                hit.m_damage.m_fire = 0f;
                if (hit.m_statusEffectHash == SEMan.s_statusEffectBurning)
                {
                    hit.m_statusEffectHash = 0;
                }
            }

            if (bond.Steadfast)
            {
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }

            Character attacker = hit.GetAttacker();

            // Thorns follows the damage of the hit as it arrived.
            if (bond.Thorns > 0f && attacker != null && attacker != __instance && !attacker.IsPlayer() && original > 0f)
            {
                HitData reflect = new HitData();
                // The reflected hit carries plain damage only. At 40 incoming and Thorns 25 it
                // deals 10.
                reflect.m_damage.m_damage = original * bond.Thorns / 100f;
                reflect.m_point = attacker.GetCenterPoint();
                reflect.m_dir = (attacker.transform.position - __instance.transform.position).normalized;
                attacker.Damage(reflect);
            }

            if (bond.Deter > 0f && attacker != null && attacker != __instance && !attacker.IsPlayer()
                && attacker.m_staggerWhenBlocked && !attacker.IsBoss() && UnityEngine.Random.value * 100f < bond.Deter)
            {
                attacker.Stagger((attacker.transform.position - __instance.transform.position).normalized);
            }

            return true;
        }
    }

    // Bond life steal on a confirmed hit.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class BondLifeStealPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // This gives a cheap early exit when nothing on this client can hold a bond, neither a
            // linked animal nor a ridden mount.
            if (hit == null || (Bonds.Animals.Count == 0 && Saddles.RiddenMount(Player.m_localPlayer) == null))
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance || attacker.IsDead())
            {
                return;
            }

            // The attacker's own bond wins, and a rider falls back to the bond of the steed it is
            // riding.
            if (!Bonds.TryGet(attacker, out BondStats bond) && !Saddles.RiderBond(attacker, out bond))
            {
                return;
            }

            if (bond.LifeSteal <= 0f)
            {
                return;
            }

            float total = hit.GetTotalDamage();
            // Chop and pickaxe damage are left out, so felling trees or mining restores nothing.
            float damage = total - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
            // No heal is sent at full health. At 30 combat damage and LifeSteal 10 the heal is 3.
            if (damage > 0f && attacker.GetHealth() < attacker.GetMaxHealth())
            {
                // Steal only from combat damage, not tool damage.
                attacker.Heal(damage * bond.LifeSteal / 100f, false);
            }
        }
    }

    // A faint tame animal takes no damage at all.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class BondFaintShieldPatch
    {
        private static bool Prefix(Character __instance)
        {
            // This is a second guard after RPC_Damage, so damage that reaches ApplyDamage by other
            // paths also misses a fainted tame.
            return !__instance.IsTamed() || !Bonds.IsFainted(__instance);
        }
    }

    // Bond fire resistance, applied when the damage actually lands.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class BondFireproofPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // This repeats the fire immunity at the point of application, since fire can be added
            // after RPC_Damage runs.
            if (hit != null && hit.m_damage.m_fire > 0f && __instance.IsTamed()
                && Bonds.TryGet(__instance, out BondStats bond))
            {
                if (bond.Fireproof || LeashUniqueEffects.FireWalker(bond, __instance))
                {
                    hit.m_damage.m_fire = 0f;
                }
            }
        }
    }

    // Undying: a lethal health change on a non-player may be prevented; an
    // illusion stays at 1 HP and is marked killed.
    [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
    internal static class BondUndyingPatch
    {
        private static void Prefix(Character __instance, ref float health)
        {
            // Only a lethal change on a non-player goes on to the illusion and undying checks.
            if (health > 0f || __instance.IsPlayer())
            {
                return;
            }

            if (Illusions.IsIllusion(__instance))
            {
                // An illusion never dies through health. It is held at 1 and its removal is left
                // to MarkKilled.
                health = 1f;
                Illusions.MarkKilled(__instance);
                return;
            }

            Bonds.PreventDeath(__instance, ref health);
        }
    }

    // A faint tame cannot be mounted.
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
    internal static class BondFaintSaddlePatch
    {
        private static bool Prefix(Sadle __instance, ref bool __result)
        {
            // AnyFainted lets the common case skip the per-animal lookup.
            if (!Bonds.AnyFainted || __instance.m_character == null || !Bonds.IsFainted(__instance.m_character))
            {
                return true;
            }

            // Returning false skips the original Interact, so __result must be set here.
            __result = false;
            return false;
        }
    }

    // Leash carry stat, added while the Leash is equipped.
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class BondCarryPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (Bonds.Holder.HolderCarry > 0f && __instance == Player.m_localPlayer)
            {
                // The stat is scaled by the game's carry weight rate.
                __result += Bonds.Holder.HolderCarry * Game.m_carryWeightRate;
            }
        }
    }

    /*
     * Taming speed: each feeding advances taming faster by the strongest taming
     * bonus that a player near the animal publishes.
     */
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
    internal static class BondTamingPatch
    {
        /// <summary>
        /// This one shared list is reused on each call to avoid allocation, so Factor is not
        /// reentrant.
        /// </summary>
        private static readonly System.Collections.Generic.List<Player> Nearby = new System.Collections.Generic.List<Player>();

        private static void Prefix(Tameable __instance, ref float time)
        {
            // Scaling the time taken off the timer speeds up taming. A 25% bonus makes each
            // feeding count 1.25 times.
            time *= Factor(__instance.transform.position);
        }

        /*
         * The taming factor at the position: the highest taming bonus stored by any
         * player within 10 m.
         */
        internal static float Factor(Vector3 position)
        {
            Nearby.Clear();
            Player.GetPlayersInRange(position, 10f, Nearby);

            float percent = 0f;
            foreach (Player nearby in Nearby)
            {
                ZNetView nview = nearby != null ? nearby.m_nview : null;
                if (nview != null && nview.IsValid())
                {
                    // Only the strongest nearby bonus counts, and bonuses never stack. A player
                    // whose view is invalid is skipped.
                    percent = Mathf.Max(percent, nview.GetZDO().GetFloat(Bonds.TamerHash, 0f));
                }
            }

            return 1f + percent / 100f;
        }
    }

    // A Leash's durability stat raises its maximum durability.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
    internal static class BondDurabilityPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // The bonus is only added when leash magic is available, which keeps the base
            // durability otherwise.
            if (LeashMagic.Available && Plugin.IsLeash(__instance, out _))
            {
                __result += LeashMagic.Read(__instance).Durability;
            }
        }
    }
}
