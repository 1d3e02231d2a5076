namespace Sylelin.Phone.XNA.Game.Sprites
{
    /// <summary>
    /// One point of a Path move: an absolute position and the angle to show there, or -1 to
    /// keep the current angle.
    /// </summary>
    public class FlightPath
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Angle { get; set; }
    }
}
