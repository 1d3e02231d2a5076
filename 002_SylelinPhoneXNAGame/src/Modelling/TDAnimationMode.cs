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
        None
    }
}
