namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// Type de résultat d'attaque.
    /// </summary>
    public enum CombatResultType : int
    {
        /// <summary>
        /// Stored as int, so the order fixes each value's number: new members go at the end.
        /// None is not the default. Hit and Default are other names for Land, Blocked for Block.
        /// </summary>
        Land, // Touche
        Miss, // Rate
        Dodge,  // Esquive
        Parry,  // Parade
        Resist,  // Résiste
        Immune,  // Immunisé
        Absorb,  // Absorbe
        None,   // Ne rien modifier
        Block,  // Bloque (bouclier)
        Unarmed, // Sans arme
        Hit = Land,
        Default = Land,
        Blocked = Block,
    }
}
