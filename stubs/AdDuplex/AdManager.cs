// Stand-in for the AdDuplex SDK's AdDuplex.Xna.AdManager: there is no ad service here, so it
// loads, updates and draws nothing and makes no network call.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AdDuplex.Xna
{
    public class AdManager
    {
        public AdManager(Game game, string appId)
        {
        }

        public void LoadContent()
        {
        }

        public void Update(GameTime gameTime)
        {
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position)
        {
        }
    }
}
