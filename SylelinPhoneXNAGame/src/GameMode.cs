namespace Sylelin.Phone.XNA.Game
{
    /// <summary>
    /// Mode de jeu.
    /// </summary>
    public enum GameMode : int
	{
		/// <summary>
		/// Stored as int, so reordering these values changes their numbers.
		/// </summary>
		Normal,
		Survival,
        TimeAttack
	}
}
