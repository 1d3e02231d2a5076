namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// A spell read from spells.xml. It is cast when the runes drawn equal Sequence; EntityKey is
    /// the projectile entity and ExplosionEntityKey what it spawns when it bursts. Damage (or the
    /// heal of a HEAL spell) is rolled from MinDamage to MaxDamage and grows by LevelProjection
    /// for every caster level above 1. An Interval above 0 deals it as TickCount ticks instead.
    /// </summary>
    public class Spell
    {
        public string Name = string.Empty;
        public string Sequence = string.Empty;
        public string EntityKey = string.Empty;
        public string ExplosionEntityKey = string.Empty;
        public string EffectKey = string.Empty;
        public SpellCastType CastType;
        public int AreaSize;
        public float ManaCost;
        public int EffectChance;
        public int Interval;
        public int TickCount;

        public int MinDamage;
        public int MaxDamage;
        public float LevelProjection;
    }
}
