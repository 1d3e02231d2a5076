using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// The Tag of an animated tile model: its rigid animation clips by name.
    /// </summary>
    public class ModelData
    {
        /// <summary>
        /// Parameterless constructor for content deserialization.
        /// </summary>
        private ModelData()
        {
        }

        /// <summary>
        /// The clips of the model, keyed by their exported name (tiles play "Take 001").
        /// </summary>
        [ContentSerializer]
        public Dictionary<string, ModelAnimationClip> ModelAnimationClips
        {
            get;
            private set;
        }
    }
}
