using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sylelin.Phone.XNA.Game.Audio;

namespace Sylelin.Phone.XNA.Game.Sprites
{
    /// <summary>
    /// This define some basic Sound that can be configured for a gameobject or item
    /// Also it keeps the interval of periodic sounds
    /// </summary>
    public class EntitySounds
    {
        /// <summary>
        /// Sounds played on spawn and then repeatedly every PeriodInterval.
        /// </summary>
        public Sound Spawn = new Sound();
        public Sound Periodic = new Sound();
        public int PeriodInterval = 100;
        internal EntitySounds Clone()
        {
            var result = new EntitySounds();
            result.PeriodInterval = this.PeriodInterval;
            // Spawn is rebuilt field by field so the clone holds its own Sound instance.
            result.Spawn = new Sound()
            {
                Key = this.Spawn.Key,
                Pan = this.Spawn.Pan,
                Pitch = this.Spawn.Pitch,
                Volume = this.Spawn.Volume
            };
            // Periodic is not copied; the clone keeps the new default Sound from its initialiser.
            return result;
        }
    }

    public class BasicSprite
    {
        public Vector2 Position = new Vector2();
        public Vector2 Center = new Vector2();
        public string[] AnimationFrames;
        public int AnimationDirection = 1;
        public int AnimationFrameIndex = -1;
        public float RenderAngle;
        public float Alpha = 1;
        public Color Tint = Color.White;
        public float Scale = 1.0f;
    }
}
