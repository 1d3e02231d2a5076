/*
 * Holds an alpha value that starts at zero and an alpha speed of 0.07.
 */
namespace Sylelin.Phone.XNA.Game.Display
{
    public class CarouselInfo
    {
        public float Alpha = 0;
        public float AlphaSpeed = 0.07f;
    }
}
