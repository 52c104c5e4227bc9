/*
 * Holds the stat bonuses one leash bond grants, split into general leash stats, animal stats,
 * holder stats and mount stats, and answers whether any group is active through the computed Any
 * properties. ForWhistle takes the combat subset plus extra speed, and With stacks such a whistle
 * set onto a fresh clone of a setup. ForCopy lazily builds and caches a reduced clone. The animal,
 * holder and mount groups are checked separately, so callers can test one group without the
 * others.
 */
using UnityEngine;

namespace GC.Server.Leash
{
    // Everything one leash setup bundles, worked out once per bond. Any of these
    // being set makes Any true.
    internal sealed class BondStats
    {
        /// <summary>
        /// Shared instance with every field at its default, so all Any checks on it are false and
        /// KinMatches returns false; writing to it would change it for every user.
        /// </summary>
        public static readonly BondStats None = new BondStats();
        /// <summary>
        /// Cache filled by ForCopy on its first call; later edits to this instance do not reach an
        /// already cached copy.
        /// </summary>
        private BondStats copy;

        /// <summary>
        /// For the numeric stats, the Any checks count a value only when it is above zero, except
        /// NormalAfter, which counts whenever it is nonzero.
        /// </summary>
        public float Range, Durability, Gentle, Pull, Tamer, Obedience, Damage, AttackSpeed;
        public float Health, Speed, Regen, Resist, NormalAfter, Thorns, Feed;
        public float Frost, Lightning, Fire, Spirit, Poison, LifeSteal, Deter, StaggerPower;
        public float Berserk, Light, Revive;
        public float HolderCarry, HolderSpeed, HolderRegen, HolderReveal, HolderHunt, HolderWatch, HolderStealth, HolderSwim;
        public int LoadReduction, Illusions;
        public bool PoisonImmune, Steadfast, Fearless;
        public bool Unbreakable, Fireproof;
        public float Evade, Blaze;
        public float Swim;
        public float Hall, Youth, Rally, MountStamina, MountStaminaRegen, MountStaminaSave;
        // One-of-a-kind bonds on top of the common ones.
        public float Fertility;
        public bool Fetch;
        public float Guard;
        public float Wisdom;
        public float Reap, KinBonus;
        public bool Fate;
        public string KinSpecies = "";
        public bool PackPeace;
        public float Forage;
        public float Carrier;
        public bool FireWalker;
        public float Antlers;
        public float BearGuard;
        public float Lure, Song, Net;
        public float Pack;
        public bool Wake;
        public float Void;
        // Mounts.
        public bool MountJump;
        public float MountFreeRun;
        public bool MountFireproof;
        public bool MountAttack;
        public float MountTrample;
        public bool MountSkyRide;
        public bool MountHerdPeace;
        public float MountSprint;
        public float MountBerserk;
        public float MountDeathRide;

        public bool Any => Range > 0 || Durability > 0 || Unbreakable || LoadReduction > 0 || Gentle > 0 || Pull > 0 || Tamer > 0
            || AnimalAny || HolderAny || UniqueMountAny;

        /// <summary>
        /// NormalAfter uses != 0, so a negative value alone still makes AnimalAny and Any true.
        /// </summary>
        public bool AnimalAny => Obedience > 0 || Damage > 0 || AttackSpeed > 0 || Health > 0 || Speed > 0 || Regen > 0 || Resist > 0
            || NormalAfter != 0 || Thorns > 0 || Feed > 0 || Frost > 0 || Lightning > 0 || Fire > 0 || Spirit > 0 || Poison > 0 || LifeSteal > 0 || Deter > 0
            || StaggerPower > 0 || Berserk > 0 || Light > 0 || Revive > 0 || PoisonImmune || Steadfast || Fearless
            || Evade > 0 || Swim > 0 || Youth > 0 || Illusions > 0 || Fireproof || Blaze > 0 || Hall > 0 || Rally > 0
            || UniqueAnimalAny;

        /// <summary>
        /// Swim is counted here as well as in AnimalAny, so a bond whose only stat is Swim reports
        /// both groups as active.
        /// </summary>
        public bool HolderAny => HolderCarry > 0 || HolderSpeed > 0 || HolderRegen > 0 || HolderReveal > 0 || HolderHunt > 0 || HolderWatch > 0 || HolderStealth > 0
            || Swim > 0 || UniqueHolderAny;

        // A cached copy of these stats without revive, light, feed and illusions.
        public BondStats ForCopy()
        {
            // Only the first call builds the clone; every later call returns that same instance.
            if (copy == null)
            {
                var c = (BondStats)MemberwiseClone();
                c.Revive = 0;
                c.Light = 0;
                c.Feed = 0;
                c.Illusions = 0;
                // MemberwiseClone copies the cache reference too; clearing it makes the clone
                // build its own reduced copy rather than hand back this one's.
                c.copy = null;
                copy = c;
            }
            return copy;
        }

        // What a whistle can lend: the combat stats, with extra speed on top.
        public BondStats ForWhistle(float speed) => new BondStats
        {
            Damage = Damage, AttackSpeed = AttackSpeed, Health = Health, Speed = Speed + speed, Resist = Resist, NormalAfter = NormalAfter,
            Thorns = Thorns, Frost = Frost, Lightning = Lightning, Fire = Fire, Spirit = Spirit, Poison = Poison,
            LifeSteal = LifeSteal, Deter = Deter, StaggerPower = StaggerPower, Berserk = Berserk, Evade = Evade,
            Light = Light, PoisonImmune = PoisonImmune, Steadfast = Steadfast, Fearless = Fearless, Fireproof = Fireproof,
        };

        // This setup with the whistle's stats added; light takes the larger, flags combine.
        public BondStats With(BondStats whistle)
        {
            var c = (BondStats)MemberwiseClone();
            // Cleared so the combined stats do not reuse this setup's cached ForCopy result, which
            // lacks the whistle bonuses.
            c.copy = null;
            c.Damage += whistle.Damage;
            c.AttackSpeed += whistle.AttackSpeed;
            c.Health += whistle.Health;
            // Speed adds, so a whistle from ForWhistle(0.5) over a base Speed of 0.25 lifts a
            // setup with Speed 0.25 to 1.0.
            c.Speed += whistle.Speed;
            c.Resist += whistle.Resist;
            c.NormalAfter += whistle.NormalAfter;
            c.Thorns += whistle.Thorns;
            c.Frost += whistle.Frost;
            c.Lightning += whistle.Lightning;
            c.Fire += whistle.Fire;
            c.Spirit += whistle.Spirit;
            c.Poison += whistle.Poison;
            c.LifeSteal += whistle.LifeSteal;
            c.Deter += whistle.Deter;
            c.StaggerPower += whistle.StaggerPower;
            c.Berserk += whistle.Berserk;
            c.Evade += whistle.Evade;
            // Light is not summed: a setup with 2 and a whistle with 5 yields 5.
            c.Light = Mathf.Max(c.Light, whistle.Light);
            // The flags combine with OR, so the whistle can switch a flag on but never off.
            c.PoisonImmune |= whistle.PoisonImmune;
            c.Steadfast |= whistle.Steadfast;
            c.Fearless |= whistle.Fearless;
            c.Fireproof |= whistle.Fireproof;
            return c;
        }

        /// <summary>
        /// Zeroes only the holder numbers in place; Swim and the unique holder stats stay, so
        /// HolderAny can still be true afterwards.
        /// </summary>
        public void ClearHolder()
        {
            HolderCarry = HolderSpeed = HolderRegen = HolderReveal = HolderHunt = HolderWatch = HolderStealth = HolderSwim = 0;
        }

        public bool UniqueAnimalAny => Fertility > 0 || Fetch || Wisdom > 0 || Reap > 0 || KinBonus > 0 || PackPeace
            || Forage > 0 || FireWalker || Antlers > 0 || BearGuard > 0 || Lure > 0 || Song > 0 || Net > 0 || Pack > 0 || Wake || Void > 0;
        /// <summary>
        /// Fate is a flag, so it counts by itself, while Guard and Carrier count only above zero.
        /// </summary>
        public bool UniqueHolderAny => Guard > 0 || Fate || Carrier > 0;
        /// <summary>
        /// Collects the mount-only stats; Any includes this group directly instead of through
        /// AnimalAny or HolderAny.
        /// </summary>
        public bool UniqueMountAny => MountJump || MountFreeRun > 0 || MountFireproof || MountAttack || MountTrample > 0
            || MountSkyRide || MountHerdPeace || MountSprint > 0 || MountBerserk > 0 || MountDeathRide > 0;

        // Whether an animal is the same kind as yours.
        public bool KinMatches(Character animal) => KinSpecies.Length > 0 && animal != null
            && LeashMagic.SpeciesOf(animal) == KinSpecies;
    }
}
