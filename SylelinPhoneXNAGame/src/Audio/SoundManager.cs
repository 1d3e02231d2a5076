using System;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace Sylelin.Phone.XNA.Game.Audio
{
    /// <summary>
    /// Plays the sound effects and songs that the assets manager holds, by key (the asset's file
    /// name). A key the manager does not hold plays nothing, since effects come and go with each
    /// map load. One looping effect at a time.
    /// </summary>
    public class SoundManager
    {
        public IAssetsManager AssetManager;
        public bool SoundFxEnabled = true;
        public bool MusicIsEnabled = true;
        /// <summary>
        /// The song last asked for, kept while music is off or stopped so PlayCurrent can start
        /// it again.
        /// </summary>
        public string CurrentSongKey = String.Empty;

        private string _gameName;
        private SoundEffectInstance _loopingInstance;

        public SoundManager(string gamename)
        {
            _gameName = gamename;
        }

        public void PlayFX(string key)
        {
            PlayFX(key, 1f, 0f, 0f);
        }

        public void PlayFX(string key, float volume, float pitch)
        {
            PlayFX(key, volume, pitch, 0f);
        }

        public void PlayFX(Sound sound)
        {
            PlayFX(sound.Key, sound.Volume, sound.Pitch, sound.Pan);
        }

        /// <summary>
        /// Volume 0 to 1 (above 1 plays at 1, 0 or less plays nothing), pitch and pan -1 to 1.
        /// </summary>
        public void PlayFX(string key, float volume, float pitch, float pan)
        {
            if (!SoundFxEnabled || volume <= 0)
                return;
            SoundEffect effect;
            if (!AssetManager.SoundEffects.TryGetValue(key, out effect))
                return;
            effect.Play(Math.Min(volume, 1f), pitch, pan);
        }

        /// <summary>
        /// Starts the effect looping until StopLooping, in place of any loop already playing.
        /// </summary>
        public void PlayLooping(string key)
        {
            StopLooping();
            if (!SoundFxEnabled)
                return;
            SoundEffect effect;
            if (!AssetManager.SoundEffects.TryGetValue(key, out effect))
                return;
            _loopingInstance = effect.CreateInstance();
            _loopingInstance.IsLooped = true;
            _loopingInstance.Play();
        }

        public void StopLooping()
        {
            if (_loopingInstance == null)
                return;
            _loopingInstance.Stop();
            _loopingInstance.Dispose();
            _loopingInstance = null;
        }

        public void Play(string songkey)
        {
            Play(songkey, false);
        }

        /// <summary>
        /// Makes the song current and plays it, once or repeating. The song already playing is
        /// left alone, so asking for it again does not restart it.
        /// </summary>
        public void Play(string songkey, bool repeat)
        {
            if (songkey == CurrentSongKey && MediaPlayer.State == MediaState.Playing)
                return;
            CurrentSongKey = songkey;
            PlayCurrent(repeat);
        }

        /// <summary>
        /// Plays the current song from the start, if music is enabled.
        /// </summary>
        public void PlayCurrent(bool repeat)
        {
            if (!MusicIsEnabled || CurrentSongKey.Length == 0)
                return;
            Song song;
            if (!AssetManager.Songs.TryGetValue(CurrentSongKey, out song))
                return;
            MediaPlayer.IsRepeating = repeat;
            MediaPlayer.Play(song);
        }

        /// <summary>
        /// Stops the music; the current song stays current.
        /// </summary>
        public void Stop()
        {
            MediaPlayer.Stop();
        }
    }
}
