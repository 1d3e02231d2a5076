using System;
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game.RPG;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    /// <summary>
    /// Lookups of the hero's learned skills by EffectKey. A skill not learned counts as value 0,
    /// so every rule that uses it changes nothing.
    /// </summary>
    public class SkillsHelper
    {
        public static PlayerSkill GetSkill(string effectkey, List<PlayerSkill> skills)
        {
            foreach (PlayerSkill skill in skills)
            {
                if (skill.EffectKey == effectkey)
                {
                    return skill;
                }
            }
            return null;
        }

        public static PlayerSkill GetSkill(SkillDefinition definition, List<PlayerSkill> skills)
        {
            return GetSkill(definition.EffectKey, skills);
        }

        public static float GetSkillValue(string effectkey, List<PlayerSkill> skills)
        {
            PlayerSkill skill = GetSkill(effectkey, skills);
            if (skill == null)
                return 0;

            return skill.Value;
        }

        public static float GetSecondarySkillValue(string effectkey, List<PlayerSkill> skills)
        {
            PlayerSkill skill = GetSkill(effectkey, skills);
            if (skill == null)
                return 0;

            return skill.SecondaryValue;
        }

        /// <summary>
        /// Adds the skill's value as a percent, rounded: 64 at 10 gives 70.
        /// </summary>
        public static float ApplySkillPercent(string effectkey, float value, List<PlayerSkill> skills)
        {
            return (float)Math.Round(value + (value * (GetSkillValue(effectkey, skills) / 100f)), 0);
        }

        /// <summary>
        /// Takes the skill's value off as a percent, rounded: 20 at 15 gives 17.
        /// </summary>
        public static float RemoveSkillPercent(string effectkey, float value, List<PlayerSkill> skills)
        {
            return (float)Math.Round(value - (value * (GetSkillValue(effectkey, skills) / 100f)), 0);
        }
    }
}
