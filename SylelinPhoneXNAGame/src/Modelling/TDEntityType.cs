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
        FiringEnemy,
        /// <summary>
        /// The game's names: Mob, Critter and Hostile (an NPC turned against the player) are the
        /// monsters, which melee and magic both hit. Projectiles and the player's spells are their
        /// own kinds; None is an entity of no side that melee can still hit.
        /// </summary>
        PlayerProjectil,
        EnemyProjectil,
        MagicalAttack,
        None,
        enemy = Enemy,
        npc = NPC,
        item = Item,
        Mob = Enemy,
        Critter = Enemy,
        Hostile = Enemy
    }
}
