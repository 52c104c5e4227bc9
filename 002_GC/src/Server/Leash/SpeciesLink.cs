using GC.Shared;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>
    /// Species values from the optional hooks. Soft: without the hooks
    /// every call falls back to the default values, and nothing else changes.
    /// </summary>
    internal static class SpeciesLink
    {
        internal const float DefaultMax = 150f;
        /// <summary>
        /// Left null, food taming counts as 1.
        /// </summary>
        internal static System.Func<Tameable, float> FoodTamingOf;

        internal static float MaxLevel(int prefabHash) =>
            GcHooks.SpeciesMaxLevel == null ? DefaultMax : GcHooks.SpeciesMaxLevel(prefabHash);

        internal static float MaxLevel(Character character)
        {
            // Without the hook or a valid ZDO the default 150 is returned.
            if (GcHooks.SpeciesMaxLevel == null || character == null) return DefaultMax;
            var nview = character.m_nview;
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo == null ? DefaultMax : GcHooks.SpeciesMaxLevel(zdo.GetPrefab());
        }

        /// <summary>The effect cap from the hook; without it 150.</summary>
        internal static float EffectCap =>
            GcHooks.SpeciesEffectCap == null ? DefaultMax : GcHooks.SpeciesEffectCap();

        /// <summary>Whether the animal counts the target as an enemy for an
        /// order; without the hook the vanilla answer.</summary>
        internal static bool EnemyForOrder(Character animal, Character target) =>
            GcHooks.SpeciesEnemyForOrder == null ? BaseAI.IsEnemy(animal, target) : GcHooks.SpeciesEnemyForOrder(animal, target);

        /// <summary>
        /// Without the hook every animal tames normally.
        /// </summary>
        internal static GcTaming Taming(Character animal) =>
            GcHooks.SpeciesTaming == null ? GcTaming.Normal : GcHooks.SpeciesTaming(animal);

        internal static float FoodTaming(Tameable tame) =>
            FoodTamingOf == null ? 1f : FoodTamingOf(tame);
    }
}
