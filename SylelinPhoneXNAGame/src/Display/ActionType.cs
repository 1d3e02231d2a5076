namespace Sylelin.Phone.XNA.Game.Display
{
    /// <summary>
    /// Type d'action pour animer les sprites d'interface.
    /// </summary>
    public enum ActionType : int
    {
        /// <summary>
        /// Stored as int, so reordering these values changes their numbers.
        /// </summary>
        Move,
        Fade,
        Idle,
        Hide,
        Show,
		FreeResize,
		ChangeText,
        JustMove,
        FadeFullScreenOut,
        FadeFullScreenIn
    }
}
