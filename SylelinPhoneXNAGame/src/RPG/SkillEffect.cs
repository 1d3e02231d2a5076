using System;

namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// An effect over time on an entity: every Interval calls of ApplyEffect it moves Amount of
    /// health or mana, TickCount times in all.
    /// </summary>
    public class SkillEffect
    {
        public float Amount;
        public int Interval;
        public EffectType Effect;
        public int TickCount;

        private int _elapsed;

        /// <summary>
        /// Counts one call and returns true when a tick falls on it: Dot takes Amount from health,
        /// Hot gives it (up to the maximum), ManaDot and ManaHot do the same to mana. A pool that
        /// is null is left alone. Once TickCount reaches 0 it does nothing and returns false.
        /// </summary>
        public bool ApplyEffect(Regen health, Regen mana)
        {
            if (TickCount <= 0)
                return false;

            _elapsed++;
            if (_elapsed < Interval)
                return false;

            _elapsed = 0;
            TickCount--;

            switch (Effect)
            {
                case EffectType.Dot:
                    if (health != null)
                        health.Value -= Amount;
                    break;
                case EffectType.Hot:
                    if (health != null)
                        health.Value = Math.Min(health.Value + Amount, health.MaxValue);
                    break;
                case EffectType.ManaDot:
                    if (mana != null)
                        mana.Value -= Amount;
                    break;
                case EffectType.ManaHot:
                    if (mana != null)
                        mana.Value = Math.Min(mana.Value + Amount, mana.MaxValue);
                    break;
            }

            return true;
        }
    }
}
