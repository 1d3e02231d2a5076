namespace Sylelin.Phone.XNA.Game.Display
{
    public enum ScrollMode : int
    {
        /// <summary>
        /// None is the default and disables scrolling.
        /// </summary>
        None,
        Horizontal,
        Vertical,
        Free,
        /// <summary>
        /// The game's names for Free and Vertical.
        /// </summary>
        Soft_FreeRoam = Free,
        EnabledVertical = Vertical
    }
}
