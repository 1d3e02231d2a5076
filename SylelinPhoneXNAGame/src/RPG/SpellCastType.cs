using System;

namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// Type de sort.
    /// </summary>
    public enum SpellCastType : int
    {
        /// <summary>
        /// Missile is the default value, with int 0. None is last.
        /// </summary>
        Missile,    // Sort de missile.
        Area,       // Sort de zone.
        Instant,    // Sort instantané.
        Self,       // Sort auto-cible.
        None        // Aucun sort.
    }
}
