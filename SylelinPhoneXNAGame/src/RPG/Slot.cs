/*
 * One effect held in an item's slot; GetDisplayValue passes Value to string.Format with
 * ValueDisplay as the format string.
 */
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.RPG
{
    public class Slot
    {
        public string Key = string.Empty;
        public float Value;
        public string Icon = string.Empty;
        public string ValueDisplay = string.Empty;
        public string ValueDescription = string.Empty;
        public Color EffectTint = Color.Red;
        public string GetDisplayValue()
        {
           return string.Format(ValueDisplay, Value);
        }
    }
}
