namespace Sylelin.Phone.XNA.Game.Modelling
{
    public enum TDEntityMoveMode
    {
        /// <summary>
        /// None is the last value here, not the default.
        /// </summary>
        Chase,
        SmartChase,
        Wander,
        ToDirection,
        TargetFixed,
        WanderToKeys,
        None
    }
}
