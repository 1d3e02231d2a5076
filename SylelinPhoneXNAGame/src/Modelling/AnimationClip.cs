using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// A skinned animation: its length and its bone keyframes in time order.
    /// </summary>
    public class AnimationClip
    {
        /// <summary>
        /// Parameterless constructor for content deserialization.
        /// </summary>
        private AnimationClip()
        {
        }

        /// <summary>
        /// Total length of the clip; AnimationPlayer.StartClip sets it to the last tweened time.
        /// </summary>
        [ContentSerializer]
        public TimeSpan Duration
        {
            get;
            set;
        }

        /// <summary>
        /// Keyframes of every bone, sorted by time.
        /// </summary>
        [ContentSerializer]
        public List<Keyframe> Keyframes
        {
            get;
            private set;
        }
    }
}
