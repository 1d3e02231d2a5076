/*
 * Holds an animation's start and end index, plus a tweening factor that defaults to 1.
 */
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    public class TDEntityAnimation
    {
        public int StartIndex;
        public int EndIndex;
        public float Tweening = 1f;
    }
}
