// Stand-in for Jotunn's CustomStatusEffect: a mod's status effect, to be put into the ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public bool IsValid() => StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);
    }
}
