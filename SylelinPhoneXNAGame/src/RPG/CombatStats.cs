namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// Fighting stats. CriticalStrike, Dodge and Parry are percent chances; Armor lowers physical
    /// damage; PDamage and MDamage are added to physical and magical damage.
    /// </summary>
    public class CombatStats
    {
        public float Strength;
        public float Stamina;
        public float Intelligence;
        public float Dexterity;
        public float Wisdom;
        public float Spirit;

        public float CriticalStrike;
        public float Dodge;
        public float Parry;
        public float Armor;

        public float PDamage;
        public float MDamage;
    }
}
