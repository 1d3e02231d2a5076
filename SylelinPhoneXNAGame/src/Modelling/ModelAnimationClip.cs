using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// A rigid animation: its length and its bone keyframes in time order.
    /// </summary>
    public class ModelAnimationClip
    {
        public ModelAnimationClip(TimeSpan duration, List<ModelKeyframe> keyframes)
        {
            Duration = duration;
            Keyframes = keyframes;
        }

        /// <summary>
        /// Parameterless constructor for content deserialization.
        /// </summary>
        private ModelAnimationClip()
        {
        }

        /// <summary>
        /// Total length of the clip.
        /// </summary>
        [ContentSerializer]
        public TimeSpan Duration
        {
            get;
            private set;
        }

        /// <summary>
        /// Keyframes of every bone, sorted by time.
        /// </summary>
        [ContentSerializer]
        public List<ModelKeyframe> Keyframes
        {
            get;
            private set;
        }
    }
}
