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
        Free
    }
}
