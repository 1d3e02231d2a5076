using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// Plays a ModelAnimationClip forwards or backwards and tells when a run is over. The pose is
    /// kept by the subclass: InitClip resets it and SetKeyframe applies one keyframe.
    /// </summary>
    public abstract class ModelAnimationPlayerBase
    {
        private ModelAnimationClip _clip;
        private float _playbackRate = 1.0f;
        private TimeSpan _duration = TimeSpan.Zero;
        private int _direction = 1;
        private TimeSpan _elapsed = TimeSpan.Zero;
        private bool _atEnd;
        private bool _completed;

        /// <summary>
        /// Pose the subclass resets to before the keyframes are applied; null means identity.
        /// </summary>
        protected Matrix[] DefaultTransforms
        {
            get;
            private set;
        }

        /// <summary>
        /// Raised by the first Update after a run has reached its end, so the end pose has been
        /// shown once. A run does not restart until ResetClip is called.
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        /// Takes a clip and starts a run at once.
        /// </summary>
        /// <param name="clip">Clip to play</param>
        /// <param name="playbackRate">Speed factor applied to the elapsed game time</param>
        /// <param name="duration">Length of a run; TimeSpan.Zero plays the clip once, a longer
        /// run starts the clip over each time it ends</param>
        /// <param name="defaultTransforms">Pose under the keyframes</param>
        /// <param name="direction">1 plays forwards, -1 backwards</param>
        public void ParseClip(ModelAnimationClip clip, float playbackRate, TimeSpan duration, Matrix[] defaultTransforms, int direction)
        {
            if (clip == null)
                throw new ArgumentNullException("clip");

            _clip = clip;
            _playbackRate = playbackRate;
            _duration = duration;
            DefaultTransforms = defaultTransforms;

            ResetClip(direction);
        }

        /// <summary>
        /// Starts a new run of the clip: 1 from its start forwards, -1 from its end backwards. The
        /// pose is set to where the run starts, which is where the other direction ends.
        /// </summary>
        public void ResetClip(int direction)
        {
            _direction = direction < 0 ? -1 : 1;
            _elapsed = TimeSpan.Zero;
            _atEnd = false;
            _completed = false;

            ApplyPose(GetClipPosition());
        }

        /// <summary>
        /// Moves the run on by the elapsed game time. A step past the end stops on the end pose.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (_clip == null || _completed)
                return;

            if (_atEnd)
            {
                _completed = true;
                if (Completed != null)
                    Completed(this, EventArgs.Empty);
                return;
            }

            TimeSpan step = gameTime.ElapsedGameTime;
            if (_playbackRate != 1.0f)
                step = TimeSpan.FromTicks((long)(step.Ticks * (double)_playbackRate));

            TimeSpan length = (_duration == TimeSpan.Zero) ? _clip.Duration : _duration;
            if (step >= length - _elapsed)
            {
                _elapsed = length;
                _atEnd = true;
            }
            else
            {
                _elapsed += step;
            }

            ApplyPose(GetClipPosition());
        }

        /// <summary>
        /// Resets the pose before the keyframes of a new position are applied.
        /// </summary>
        protected abstract void InitClip();

        /// <summary>
        /// Applies one keyframe to the pose.
        /// </summary>
        protected abstract void SetKeyframe(ModelKeyframe keyframe);

        /// <summary>
        /// Time in the clip for the time elapsed in the run, counted from the end when playing
        /// backwards.
        /// </summary>
        private TimeSpan GetClipPosition()
        {
            TimeSpan position = _elapsed;
            if (_clip.Duration > TimeSpan.Zero && position > _clip.Duration)
            {
                position = TimeSpan.FromTicks(position.Ticks % _clip.Duration.Ticks);
            }

            if (_direction < 0)
            {
                position = _clip.Duration - position;
            }

            return position;
        }

        /// <summary>
        /// The pose at a clip position holds, for each bone, its last keyframe at or before it,
        /// whichever way the clip is played.
        /// </summary>
        private void ApplyPose(TimeSpan position)
        {
            InitClip();

            IList<ModelKeyframe> keyframes = _clip.Keyframes;
            for (int i = 0; i < keyframes.Count; i++)
            {
                if (keyframes[i].Time > position)
                    break;

                SetKeyframe(keyframes[i]);
            }
        }
    }
}
