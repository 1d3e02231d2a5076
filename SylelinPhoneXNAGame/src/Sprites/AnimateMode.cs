/*
 * Thirteen animation modes, numbered in declaration order starting from None as 0.
 */
namespace Sylelin.Phone.XNA.Game.Sprites
{
    /// <summary>
    /// Mode d'animation d'un sprite.
    /// </summary>
    public enum AnimateMode : int
    {
        /// <summary>
        /// Being 0, None is what an unset AnimateMode field holds.
        /// </summary>
        None,
        Cycle,
        SingleCycle,
        SingleCycleAndDie,
        SingleCycleAndInvisible,
        CycleAndRotate,
        ScaleToSize,
        ScaleToSizeAndDie,
        ScaleToSizeAndFadeAndDie,
        RotateToMain,
        ScaleRotateFadeAndDie,
        FadeAndDie,
        ReverseSingleCycle
    }
}
