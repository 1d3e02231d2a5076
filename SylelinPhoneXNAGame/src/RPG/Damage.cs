namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// damage persistent identification class
    /// </summary>
    public class Damage
    {
        public override string ToString()
        {
            // "#,###" prints 0 as an empty string, so zero damage shows as "Damage= ".
            return "Damage=" + this.Amount.ToString("#,###") + " (Critical=" + this.Critical.ToString() + ") ==> " + this.Result.ToString();
        }
        /// <summary>
        /// amount of damage
        /// </summary>
        public float Amount;

        /// <summary>
        /// is it a critical attack
        /// </summary>
        public bool Critical;

        /// <summary>
        /// combat's result type
        /// </summary>
        public CombatResultType Result = CombatResultType.None;
    }
}
