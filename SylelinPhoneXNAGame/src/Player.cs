namespace Sylelin.Phone.XNA.Game
{
    /// <summary>
    /// The player of a game: name, portrait, level and whether the character is dead.
    /// SpeedBoost is added to the view-port scroll speed.
    /// </summary>
    public class Player
    {
        public string NickName = string.Empty;
        public string AvatarImage = string.Empty;
        public int Level;
        public bool Dead;
        public float SpeedBoost;
    }
}
