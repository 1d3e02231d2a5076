namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// Type de résultat d'attaque.
    /// </summary>
    public enum CombatResultType : int
    {
        /// <summary>
        /// Stored as int, so the order fixes each value's number. None is last, not the default.
        /// </summary>
        Land, // Touche
        Miss, // Rate
        Dodge,  // Esquive
        Parry,  // Parade
        Resist,  // Résiste
        Immune,  // Immunisé
        Absorb,  // Absorbe
        None,   // Ne rien modifier
    }
}
