using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SkinnedModel;
using Microsoft.Xna.Framework.Graphics;


namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// Keyframe player for skinned models with a start and end frame range, time scaling through
    /// Tweening, and stretched keyframe times.
    /// </summary>
    public class AnimationPlayer
    {
        #region Our content
        AnimationClip currentClipValue;

        TimeSpan currentTimeValue;
        #endregion

        #region Local helpers
        public int CurrentKeyFrame;
        public int StartKeyFrame;
        public int EndKeyFrame;
        /// <summary>
        /// Set when playback passes EndKeyFrame; it is never cleared here, so the caller resets it.
        /// </summary>
        public bool LoopIsDone;
        /// <summary>
        /// the tweening values
        /// </summary>
        public float Tweening = 1.0f;

        // Current animation transform matrices.
        Matrix[] boneTransforms;
        Matrix[] worldTransforms;
        Matrix[] skinTransforms;

        // Backlink to the bind pose and skeleton hierarchy data.
        SkinningData skinningDataValue;
        #endregion

        #region Constructor and playing
        /// <summary>
        /// Constructs a new animation player.
        /// </summary>
        public AnimationPlayer(SkinningData skinningData)
        {
            if (skinningData == null)
                throw new ArgumentNullException("skinningData");

            skinningDataValue = skinningData;

            boneTransforms = new Matrix[skinningData.BindPose.Count];
            worldTransforms = new Matrix[skinningData.BindPose.Count];
            skinTransforms = new Matrix[skinningData.BindPose.Count];
        }


        /// <summary>
        /// Starts decoding the specified animation clip.
        /// </summary>
        public void StartClip(AnimationClip clip, bool relapsetiming)
        {
            if (clip == null)
                throw new ArgumentNullException("clip");

            currentClipValue = clip;
            currentTimeValue = TimeSpan.Zero;
            CurrentKeyFrame = StartKeyFrame;

            TimeSpan max = TimeSpan.Zero;
            TimeSpan r;
            foreach (var frame in currentClipValue.Keyframes)
            {
                if (relapsetiming)
                {
                    r = frame.Time.Add(frame.Time);
                    r = r.Add(frame.Time);
                    r = r.Add(r);
                    r = r.Add(r);
                    r = r.Add(r);
                    frame.TweenedTime = r;
                }
                else
                {
                    frame.TweenedTime = frame.Time;
                }
                if (frame.TweenedTime > max)
                {
                    max = frame.TweenedTime;
                }
            }

            currentClipValue.Duration = max;

            // Initialize bone transforms to the bind pose.
            skinningDataValue.BindPose.CopyTo(boneTransforms, 0);
        }
        #endregion
        #region Convenience methods

        public void Update(TimeSpan time, bool relativeToCurrentTime, Matrix rootTransform)
        {
            UpdateBoneTransforms(time, relativeToCurrentTime);
            UpdateWorldTransforms(rootTransform);
            UpdateSkinTransforms();
        }

        public void Play(TimeSpan elapsed, Matrix root)
        {
            UpdateBoneTransforms(elapsed, true);
            UpdateWorldTransforms(root);
            UpdateSkinTransforms();
        }
        #endregion
        #region Updating

        /// <summary>
        /// Updates the animation for the entire skeleton. Writes bone transforms into the
        /// local boneTransforms array.
        /// </summary>
        public void UpdateBoneTransforms(TimeSpan time, bool relativeToCurrentTime)
        {
            if (currentClipValue == null)
                throw new InvalidOperationException(
                            "AnimationPlayer.Update was called before StartClip");

            if (Tweening != 1.0f)
            {
                // Tweening scales elapsed time, so 0.5 plays at half speed.
                time = TimeSpan.FromMilliseconds(time.TotalMilliseconds * Tweening);
            }

            // Update the animation position.
            if (relativeToCurrentTime)
            {
                time += currentTimeValue;

                // If we reached the end, loop back to the start. A zero Duration does not loop, so
                // the check below throws.
                while (time >= currentClipValue.Duration && currentClipValue.Duration > TimeSpan.Zero)
                    time -= currentClipValue.Duration;
            }

            // With an absolute time this throws if time is outside [0, Duration); a zero Duration
            // makes every time throw.
            if ((time < TimeSpan.Zero) || (time >= currentClipValue.Duration))
                throw new ArgumentOutOfRangeException("time");

            // If the position moved backwards, reset the keyframe index.
            if (time < currentTimeValue)
            {
                CurrentKeyFrame = 0;
                skinningDataValue.BindPose.CopyTo(boneTransforms, 0);
            }


            currentTimeValue = time;

            // Read keyframe matrices.
            IList<Keyframe> keyframes = currentClipValue.Keyframes;

            while (CurrentKeyFrame < keyframes.Count)
            {
                Keyframe keyframe = keyframes[CurrentKeyFrame];

                // Stop when we've read up to the current time position.
                if (keyframe.TweenedTime > currentTimeValue)
                    break;

                // Use this keyframe.
                boneTransforms[keyframe.Bone] = keyframe.Transform;

                CurrentKeyFrame++;
            }

            // EndKeyFrame must be set before playback; at 0 every update jumps back to
            // StartKeyFrame and marks the loop as done.
            if (CurrentKeyFrame >= this.EndKeyFrame)
            {
                CurrentKeyFrame = StartKeyFrame;
                // The time jumps to the start keyframe, so looping a sub-range does not replay the
                // frames before it.
                currentTimeValue = keyframes[CurrentKeyFrame].TweenedTime;
                LoopIsDone = true;
            }
        }


        /// <summary>
        /// Updates the world space transforms for the entire skeleton.
        /// </summary>
        public void UpdateWorldTransforms(Matrix rootTransform)
        {
            // Root bone.
            worldTransforms[0] = boneTransforms[0] * rootTransform;

            // Child bones.
            for (int bone = 1; bone < worldTransforms.Length; bone++)
            {
                int parentBone = skinningDataValue.SkeletonHierarchy[bone];

                worldTransforms[bone] = boneTransforms[bone] *
                                        worldTransforms[parentBone];
            }
        }
        
        /// <summary>
        /// Updates the skin transforms for the entire skeleton.
        /// </summary>
        public void UpdateSkinTransforms()
        {
            for (int bone = 0; bone < skinTransforms.Length; bone++)
            {
                skinTransforms[bone] = skinningDataValue.InverseBindPose[bone] *
                                         worldTransforms[bone];
            }
        }
        #endregion
        #region Properties

        /// <summary>
        /// Gets the current bone transform matrices, relative to their parent bones.
        /// </summary>
        public Matrix[] GetBoneTransforms()
        {
            return boneTransforms;
        }


        /// <summary>
        /// Gets the current bone transform matrices, in absolute format.
        /// </summary>
        public Matrix[] GetWorldTransforms()
        {
            return worldTransforms;
        }


        /// <summary>
        /// Gets the current bone transform matrices,
        /// relative to the skinning bind pose.
        /// </summary>
        public Matrix[] GetSkinTransforms()
        {
            return skinTransforms;
        }


        /// <summary>
        /// Gets the clip currently being decoded.
        /// </summary>
        public AnimationClip CurrentClip
        {
            get { return currentClipValue; }
        }


        /// <summary>
        /// Gets the current play position.
        /// </summary>
        public TimeSpan CurrentTime
        {
            get { return currentTimeValue; }
        }
        #endregion

        /// <summary>
        /// Moves the play time to StartKeyFrame; frame 0 or an index outside the clip leaves the
        /// time unchanged.
        /// </summary>
        internal void GoToFrame()
        {
            if (StartKeyFrame != 0 && currentClipValue.Keyframes.Count > StartKeyFrame)
            {
                this.currentTimeValue = this.currentClipValue.Keyframes[StartKeyFrame].TweenedTime;
            }
        }
    }
}
