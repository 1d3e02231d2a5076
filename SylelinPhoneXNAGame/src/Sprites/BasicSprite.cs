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
            // Spawn and Periodic are rebuilt field by field so the clone holds its own Sound
            // instances.
            result.Spawn = new Sound()
            {
                Key = this.Spawn.Key,
                Pan = this.Spawn.Pan,
                Pitch = this.Spawn.Pitch,
                Volume = this.Spawn.Volume
            };
            result.Periodic = new Sound()
            {
                Key = this.Periodic.Key,
                Pan = this.Periodic.Pan,
                Pitch = this.Periodic.Pitch,
                Volume = this.Periodic.Volume
            };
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
