/*
 * Holds one sound effect's key, volume, pitch, pan and repeat delay, and plays it through a
 * SoundManager, fading it with distance and firing only once every Delay audible calls.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Sylelin.Phone.XNA.Game.Audio
{
    public class Sound
    {
        // Properties
        public string Key = string.Empty;
        public float Volume = 1;
        public float Pitch;
        public float Pan;
        public int Delay;
        public int DelayCounter;

        // Methods
        /// <summary>
        /// Permet de cloner le son actuel.
        /// </summary>
        public Sound Clone()
        {
            return new Sound()
            {
                Key = Key,
                Volume = Volume,
                Pitch = Pitch,
                Pan = Pan,
                Delay = Delay,
                DelayCounter = Delay
            };
        }

        public void Play(SoundManager manager, float distance)
        {
            if (distance > 350) return;

            // Works out to 1 - distance/300: 150 gives 0.5, 300 gives 0, and past 300 it goes
            // negative and the method returns.
            float volume = 1 - distance * 100 / 300 / 100;

            if (volume > 1)
                volume = 1;
            else if (volume < 0)
                return;

            // Out-of-range calls return earlier and leave the counter untouched.
            this.DelayCounter--;

            if (this.DelayCounter <= 0)
            {
                this.DelayCounter = this.Delay;
            }
            else
                return;

            manager.PlayFX(Key, volume, Pitch, Pan);
        }
    }
}
