/*
 * Holds skinning data for an animated model: named animation clips, the bind pose, its inverse and
 * each bone's parent index. AnimationPlayer sizes its arrays from BindPose, reads
 * SkeletonHierarchy to chain world transforms and multiplies by InverseBindPose. All three lists
 * therefore need one entry per bone, in the same order.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;
using Sylelin.Phone.XNA.Game.Modelling;


namespace SkinnedModel
{
    /// <summary>
    /// Custom content type used by the SkinnedModelProcessor.
    /// </summary>
    public class SkinningData
    {
        /// <summary>
        /// Stores the given collections as they are, without copying them.
        /// </summary>
        public SkinningData(Dictionary<string, AnimationClip> animationClips,
                            List<Matrix> bindPose, List<Matrix> inverseBindPose,
                            List<int> skeletonHierarchy)
        {
            AnimationClips = animationClips;
            BindPose = bindPose;
            InverseBindPose = inverseBindPose;
            SkeletonHierarchy = skeletonHierarchy;
        }

        private SkinningData()
        {
        }


		[ContentSerializer]
        public Dictionary<string, AnimationClip> AnimationClips { get; private set; }


		[ContentSerializer]
		public List<Matrix> BindPose { get; private set; }


		[ContentSerializer]
		public List<Matrix> InverseBindPose { get; private set; }


		/// <summary>
		/// Each parent must come before its children, because AnimationPlayer computes world
		/// transforms in index order and takes bone 0 as the root.
		/// </summary>
		[ContentSerializer]
		public List<int> SkeletonHierarchy { get; private set; }
    }
}
