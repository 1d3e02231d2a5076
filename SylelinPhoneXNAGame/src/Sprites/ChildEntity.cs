/*
 * Holds a key, a relative position and a rotation for a child entity.
 */
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Sprites;

namespace Sylelin.Phone.XNA.Game.Sprites
{
    public class ChildEntity
    {
        public Vector2 RelativePosition { get; set; }
        public float Rotation { get; set; }
        public string Key { get; set; }
    }
}
