// Stand-in for Jotunn's SkillManager: the mods' own skills, known to every player's skills under a number made from their identifier.
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class SkillManager
    {
        static SkillManager instance;
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        readonly Dictionary<string, SkillConfig> skills = new Dictionary<string, SkillConfig>();

        public static SkillManager Instance => instance ??= new SkillManager();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier))
            {
                Log.LogWarning("Not adding a skill without identifier");
                return Skills.SkillType.None;
            }
            if (skills.ContainsKey(skillConfig.Identifier)) return skillConfig.UID;
            skills[skillConfig.Identifier] = skillConfig;
            Skills.SkillDefs.Add(new Skills.SkillDef { m_skill = skillConfig.UID, m_icon = skillConfig.Icon, m_description = skillConfig.Description ?? "", m_increseStep = skillConfig.IncreaseStep });
            return skillConfig.UID;
        }

        public Skills.SkillType GetSkill(string identifier) => skills.TryGetValue(identifier, out SkillConfig config) ? config.UID : Skills.SkillType.None;
    }
}
