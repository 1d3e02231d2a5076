using System;

namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// A pool such as health or mana: the current Value and its MaxValue. Regenerate is called
    /// once a frame and gives back a small share of the maximum.
    /// </summary>
    public class Regen
    {
        /// <summary>
        /// Share of MaxValue given back per call: 0.05% a frame is 1.5% a second at 30 frames a
        /// second, so an empty pool fills in about 67 seconds.
        /// </summary>
        private const float RegenerationRate = 0.0005f;

        public float Value;
        public float MaxValue;

        /// <summary>
        /// Value as a percent of MaxValue (0 to 100); 0 while there is no maximum.
        /// </summary>
        public float Percent
        {
            get
            {
                if (MaxValue == 0)
                    return 0;

                return (Value / MaxValue) * 100f;
            }
        }

        public void Regenerate()
        {
            if (Value < MaxValue)
            {
                Value += MaxValue * RegenerationRate;
                if (Value > MaxValue)
                    Value = MaxValue;
            }
        }

        /// <summary>
        /// The HUD text, whole numbers: "52 / 64". The value is rounded up, so a pool that is
        /// not empty never shows 0.
        /// </summary>
        public override string ToString()
        {
            return Math.Ceiling(Value).ToString("0") + " / " + Math.Round(MaxValue, 0).ToString("0");
        }
    }
}
