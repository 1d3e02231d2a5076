using System;

namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// Type d'effet.
    /// </summary>
    public enum EffectType : int
    {
        /// <summary>
        /// None is the default value. The dot and hot kinds differ only in whether health or mana
        /// is lost or gained. DOT and BleedingWound are other names for Dot.
        /// </summary>
        None,   // Aucun effet.
        Buff,   // Gain temporaire/durable de stats.
        Dot,    // Perte temporaire de vie.
        Hot,    // Gain temporaire de vie.
        ManaDot, // Perte temporaire de mana.
        ManaHot, // Gain temporaire de mana.
        DOT = Dot,
        BleedingWound = Dot,
    }
}
