using System;
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    public class RigidAnimationPlayer: ModelAnimationPlayerBase
    {
        /// <summary>
        /// The XNA implementation had a wierd thing where it interpolated between default setup or 
        /// identity rather than animation, which caused weird rigid motion
        /// 
        /// This is a rigid animation player that fixes this issue
        /// </summary>
        private Matrix[] boneTransforms;

        /// <summary>
        /// Constructs a new animation player.
        /// </summary>
        public RigidAnimationPlayer(int count)
        {
            // The bone count must be positive. It fixes the array size for the life of the player.
            if (count <= 0)
                throw new System.Exception("Bad arguments to model animation player");

            
            // Create an array large enough to hold the matrix for each bone.
            boneTransforms = new Matrix[count];
        }

        /// <summary>
        /// Resets every bone. When DefaultTransforms is set, it needs at least as many entries as
        /// the bone count.
        /// </summary>
        protected override void InitClip()
        {
            // If the skeleton has a default pose, initialize to it
            if (DefaultTransforms == null)
            {
                for (int bone = 0; bone < boneTransforms.Length; bone++)
                {
                    boneTransforms[bone] = Matrix.Identity;
                }
            }
            else
            {
                // copy default transforms so we can reset to it later
                for (int bone = 0; bone < boneTransforms.Length; bone++)
                {
                    boneTransforms[bone] = DefaultTransforms[bone];
                }
            }
        }

        protected override void SetKeyframe(ModelKeyframe keyframe)
        {
            // keyframe.Bone must be below the count passed to the constructor.
            boneTransforms[keyframe.Bone] = keyframe.Transform;
        }

        public Matrix[] GetBoneTransforms()
        {
            // Returns the internal array itself, so changes made by the caller alter the player's
            // pose.
            return boneTransforms;
        }

    }
}
