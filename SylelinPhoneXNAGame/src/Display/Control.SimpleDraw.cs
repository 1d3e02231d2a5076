/*
 * Draws a control either as a sprite or as text through an XNA SpriteBatch, looking up the texture
 * or font in the assets manager by the key in Frames[0]. Nothing is drawn unless Visible is set.
 * ToRectangle and Rotated then choose one of four texture draws. The Storyboard actions set
 * Position, TargetRectangle, ToRectangle, Visible and Text on each step, so what appears here
 * follows the playing storyboard.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Display;

namespace Sylelin.Phone.XNA.Game.Display
{
    public partial class Control
    {
        /// <summary>
        /// Does nothing when batch or assets is null. Frames[0] must exist in assets.Textures.
        /// </summary>
        public void Draw(SpriteBatch batch, IAssetsManager assets)
        {
            if (batch == null || assets == null) return;
            if (Visible)
            {
                if (!ToRectangle)
                {
                    if (!Rotated)
                    {
                        // Position mode puts the texture's top-left corner at Position at scale 1,
                        // and the null source rectangle takes the whole texture, so
                        // SourceRectangle is ignored.
                        batch.Draw(assets.Textures[Frames[0]], Position, null, _Tint, 0, new Vector2(0, 0), 1f, SpriteEffects.None, Depth);
                    }
                    else
                    {
                        // Rotated drawing turns around the point (TargetRectangle.Width / 2,
                        // TargetRectangle.Height / 2), placed at Position.
                        batch.Draw(assets.Textures[Frames[0]],
                          Position, SourceRectangle, _Tint,
                          Angle, new Vector2(this.TargetRectangle.Width / 2, this.TargetRectangle.Height / 2), 1.0f,
                          SpriteEffects.None,
                          this.Depth);
                    }
                }
                else
                {
                    if (!Rotated)
                    {
                        // Stretches the SourceRectangle part of the texture to fill
                        // TargetRectangle; for example, a 32x32 region drawn into a 64x16
                        // rectangle doubles its width and halves its height.
                        batch.Draw(assets.Textures[Frames[0]], TargetRectangle, SourceRectangle, _Tint, 0, new Vector2(0, 0), SpriteEffects.None, Depth);
                    }
                    else
                    {
                        // Rotated rectangle mode does not stretch into the rectangle: it draws at
                        // Position at scale 1, turning about the rectangle's centre as the branch
                        // above does, and mirrors the texture on both axes.
                        batch.Draw(assets.Textures[Frames[0]],
                          Position, SourceRectangle, _Tint,
                          Angle, new Vector2(this.TargetRectangle.Width / 2, this.TargetRectangle.Height / 2), 1.0f,
                          SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically,
                          this.Depth);
                    }
                }
            }
        }

        /// <summary>
        /// Frames[0] is used here as a font key rather than a texture key.
        /// </summary>
        public void DrawText(SpriteBatch batch, IAssetsManager assets)
        {
            if (batch == null || assets == null) return;
            if (Visible)
            {
                if (!ToRectangle)
                {
                    // Plain text ignores Angle. Rectangle text starts at the rectangle's
                    // corner and uses the angle. Both draw at layer 0.
                    batch.DrawString(assets.Fonts[Frames[0]], Text, Position, Tint, 0, new Vector2(0, 0), 1f, SpriteEffects.None, 0);
                }
                else
                {
                    batch.DrawString(assets.Fonts[Frames[0]], Text, new Vector2(TargetRectangle.X, TargetRectangle.Y), Tint, Angle, new Vector2(0, 0), 1f, SpriteEffects.None, 0); 
                }
            }
        }
    }
}
