namespace Sylelin.Phone.XNA.Game
{
	/// <summary>
	/// Position de l'affichage des contrôles dans le jeu.
	/// </summary>
	public enum ControlsDisplayPosition : int
    {
        /// <summary>
        /// Normal is the default value, with int 0: the move stick on the left. Inverted swaps the sticks.
        /// </summary>
        Normal,
        Inverted
    }
}
