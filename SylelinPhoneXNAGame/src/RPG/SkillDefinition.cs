namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// A skill read from skills.xml. FirstValues and SecondValues hold the skill's two values for
    /// levels 1 to MaxLevel, in order. Description and NextLevelDescription are format strings:
    /// {0} is the first value and {1} the second, so "Parry +{0}%" at a level whose first value is
    /// 4 reads "Parry +4%". A "|" in Description splits it over two lines on the skills screen.
    /// </summary>
    public class SkillDefinition
    {
        public string Name = string.Empty;
        public string EffectKey = string.Empty;
        public string Description = string.Empty;
        public string NextLevelDescription = string.Empty;
        public int MaxLevel;
        public float[] FirstValues = new float[0];
        public float[] SecondValues = new float[0];

        public float GetFirstValue(int level)
        {
            return GetValue(FirstValues, level);
        }

        public float GetSecondValue(int level)
        {
            return GetValue(SecondValues, level);
        }

        /// <summary>
        /// Level 0 (not learned) gives 0, and so does a skill without this list (empty).
        /// </summary>
        private static float GetValue(float[] values, int level)
        {
            if (level < 1 || values.Length == 0)
                return 0;

            return values[level - 1];
        }

        /// <summary>
        /// The description with the values of the hero's level, or of level 1 for a skill not
        /// learned yet (null).
        /// </summary>
        public string GetDescriptionString(PlayerSkill skill)
        {
            int level = (skill == null) ? 1 : skill.Level;

            return string.Format(Description, GetFirstValue(level), GetSecondValue(level));
        }

        /// <summary>
        /// What the next level gives, or an empty string at MaxLevel.
        /// </summary>
        public string GetNextLevelString(PlayerSkill skill)
        {
            int level = ((skill == null) ? 0 : skill.Level) + 1;
            if (level > MaxLevel)
                return string.Empty;

            return string.Format(NextLevelDescription, GetFirstValue(level), GetSecondValue(level));
        }
    }
}
