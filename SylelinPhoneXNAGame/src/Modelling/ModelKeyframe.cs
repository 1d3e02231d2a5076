using System;

using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// A class for serializing and deserializing keyframes for a AnimationClip
    /// </summary>
    public class ModelKeyframe
    {
        /// <summary>
        /// The bone that the keyframe is assigned to
        /// </summary>
        [Microsoft.Xna.Framework.Content.ContentSerializerAttribute]
        public int Bone
        {
            get;
            private set;
        }

        /// <summary>
        /// The time in the animation that this keyframe resides
        /// </summary>
        [Microsoft.Xna.Framework.Content.ContentSerializerAttribute]
        public TimeSpan Time
        {
            get;
            private set;
        }

        /// <summary>
        /// The transformation that is applied to the keyframes bone
        /// </summary>
        [Microsoft.Xna.Framework.Content.ContentSerializerAttribute]
        public Matrix Transform
        {
            get;
            private set;
        }

        /// <summary>
        /// Create a new animation keyframe object
        /// </summary>
        /// <param name="bone">The index of the bone within the model</param>
        /// <param name="time">The time within the animation clip</param>
        /// <param name="transform">The transformation to apply</param>
        public ModelKeyframe(int bone, TimeSpan time, Matrix transform)
        {
            Bone = bone;
            Time = time;
            Transform = transform;
        }

        /// <summary>
        /// Private constructor for deserialization
        /// </summary>
        private ModelKeyframe()
        {
        }
    }
}
