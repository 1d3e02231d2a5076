namespace Sylelin.Phone.XNA.Game.Modelling
{
    public enum TDAnimationState
    {
        /// <summary>
        /// None is the default value.
        /// </summary>
        None,
        Walk,
        Attack,
        Idle,
        Die,
        Suffer,
        Run,
        Salute,
        Laugh,
        Scared,
        Interacting,
        /// <summary>
        /// The game's names for the same states.
        /// </summary>
        Attacking = Attack,
        SufferingDamage = Suffer,
        Dying = Die,
        Dead = Die
    }
}
