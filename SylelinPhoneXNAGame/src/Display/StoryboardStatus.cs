namespace Sylelin.Phone.XNA.Game.Display
{
    /// <summary>
    /// Etat d'une animation dans l'interface.
    /// </summary>
    public enum StoryboardStatus : int
    {
        /// <summary>
        /// None is the default value, before any play.
        /// </summary>
        None,
        Playing,
        Stopped,
        Ended
    }
}
