namespace Sylelin.Phone.XNA.Game.Modelling
{
    public enum TDAnimationMode
    {
        /// <summary>
        /// Rigid modes loop or play once.
        /// </summary>
        Skinned,
        RigidLoop,
        RidigSingle,
        None,
        /// <summary>
        /// Cycle plays the skinned clip of the model (drawn as a skinned model); BonesChain plays
        /// the rigid clip on the bones relative to their parents, chained down the skeleton.
        /// </summary>
        Cycle,
        BonesChain
    }
}
