namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// A skill the hero has learned: its level and the two values its SkillDefinition gives at
    /// that level.
    /// </summary>
    public class PlayerSkill
    {
        public string EffectKey = string.Empty;
        public int Level;
        public float Value;
        public float SecondaryValue;
    }
}
