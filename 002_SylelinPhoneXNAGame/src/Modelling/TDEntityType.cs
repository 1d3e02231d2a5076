namespace Sylelin.Phone.XNA.Game.Modelling
{
    public enum TDEntityType
    {
        /// <summary>
        /// Gizmo is the default value, with int 0.
        /// </summary>
        Gizmo,
        Enemy,
        InteractiveNPC,
        PlayerGenerated,
        NPC,
        Item,
        Player,
        Generator,
        FiringEnemy
    }
}
