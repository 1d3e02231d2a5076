using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// A keyframe in an animation.
    /// </summary>
    public class Keyframe
    {
        /// <summary>
        /// Tweened time kept apart from Time; AnimationPlayer.StartClip sets it.
        /// </summary>
        public TimeSpan TweenedTime = TimeSpan.Zero; //TWEENING


        public Keyframe(int bone, TimeSpan time, Matrix transform)
        {
            Bone = bone;
            Time = time;
            Transform = transform;
        }

        /// <summary>
        /// Parameterless constructor for content deserialization.
        /// </summary>
        private Keyframe() { }


        /// <summary>
        /// Gets the index into the Skeleton bones collection to identify which bone this
        /// key frame corresponds to.
        /// </summary>
        [ContentSerializer()]
        public int Bone
        {
            get;
            private set;
        }


        /// <summary>
        /// Gets time of this keyframe within its animation clip.
        /// </summary>
        [ContentSerializer()]
        public TimeSpan Time
        {
            get;
            set;
        }


        /// <summary>
        /// The transform of the model relative to its parent bone (instead of the absolute
        /// transform on this model relative to the root)
        /// </summary>
        [ContentSerializer()]
        public Matrix Transform
        {
            get;
            private set;
        }
    }

}
