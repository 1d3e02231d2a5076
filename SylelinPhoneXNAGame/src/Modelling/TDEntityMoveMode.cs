namespace Sylelin.Phone.XNA.Game.Modelling
{
    public enum TDEntityMoveMode
    {
        /// <summary>
        /// None is not the first value here, so it is not the default.
        /// </summary>
        Chase,
        SmartChase,
        Wander,
        ToDirection,
        TargetFixed,
        WanderToKeys,
        None,
        /// <summary>
        /// FlyingUp rises until it is a tile's height above where it started, then is removed.
        /// still does not move; SeekingTarget chases the player.
        /// </summary>
        FlyingUp,
        still = None,
        SeekingTarget = Chase
    }
}
