namespace Sylelin.Phone.XNA.Game
{
	/// <summary>
	/// Position de l'affichage des contrôles dans le jeu.
	/// </summary>
	public enum ControlsDisplayPosition : int
    {
        /// <summary>
        /// Left is the default value, with int 0.
        /// </summary>
        Left,
        Right,
        /// <summary>
        /// The game's names: Normal has the move stick on the left, Inverted swaps the sticks.
        /// </summary>
        Normal = Left,
        Inverted = Right
    }
}
