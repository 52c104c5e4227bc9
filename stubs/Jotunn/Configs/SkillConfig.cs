// Stand-in for Jotunn's SkillConfig: a mod's own skill, known by its identifier.
using UnityEngine;

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public float IncreaseStep { get; set; } = 1f;

        // The skill's number in the game: made from the identifier, the same on every machine.
        public Skills.SkillType UID => (Skills.SkillType)Mathf.Abs(Identifier.GetStableHashCode());
    }
}
