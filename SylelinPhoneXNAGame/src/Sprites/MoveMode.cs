/*
 * Twenty-four movement modes numbered in declaration order; None is 0, so it is the default.
 */
namespace Sylelin.Phone.XNA.Game.Sprites
{
    /// <summary>
    /// Mode de déplacement d'un sprite.
    /// </summary>
    public enum MoveMode : int
    {
        None,
        AnyWhere,
        Path,
        Chase,
        ChaseAndExplode,
        RandomSpeedChase,
        ChaseAndDesist,
        ChaseAndDesistProportional,
        ToInitialPoint,
        ToInitialPointSalve,
        ToInitialPointStream,
        ToDirection,
        ToAngleDirection,
        InLine,
        Fixed,
        Pulse,
        RotationPulse,
        RandomCircle,
        BounceOnWalls,
        BounceOnWallsRandom,
        Circle,
        CircleAway,
        ToAngleDirectionInverse,
        /// <summary>
        /// ChaseLoose is 23, and new members added after it leave existing numbers unchanged.
        /// </summary>
        ChaseLoose
    }
}
