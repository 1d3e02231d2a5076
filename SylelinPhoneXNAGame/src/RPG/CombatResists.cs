namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// Damage-type resist values; all fields are value types, so a memberwise clone is enough to
    /// keep copies independent.
    /// </summary>
    public class CombatResists
    {
        /// <summary>
        /// fire resist
        /// </summary>
        public float Fire;

        /// <summary>
        /// ice damage
        /// </summary>
        public float Ice;

        /// <summary>
        /// shadow damage
        /// </summary>
        public float Shadow;

        /// <summary>
        /// lightning damage
        /// </summary>
        public float Lighting;

        /// <summary>
        /// poison damage
        /// </summary>
        public float Poison;

        /// <summary>
        /// stun damage
        /// </summary>
        public float Stun;

        internal CombatResists Clone()
        {
            return (CombatResists)this.MemberwiseClone();
        }
    }
}
