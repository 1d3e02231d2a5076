/*
 * Extends BasicSprite with a font name and a text string, both empty by default rather than null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Sylelin.Phone.XNA.Game.Sprites;

namespace Sylelin.Phone.XNA.Game.Sprites
{
    public class BasicSpriteText : BasicSprite
    {
        public string Font = string.Empty;
        public string Text = string.Empty;
    }
}
