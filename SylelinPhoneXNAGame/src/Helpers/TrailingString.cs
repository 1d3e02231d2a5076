/*
 * Text helpers for names shown on screen. One shortens a string with a trailing ellipsis to fit a
 * pixel width, and the other strips characters outside a small ASCII set.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    public class TrailingString
    {
        /// <summary>
        /// Drops one character at a time and measures again. If "Warrior" is too wide it tries
        /// "Warrio...", then "Warri...", until the width is within maxwidth; text that already fits
        /// comes back unchanged.
        /// </summary>
        public static string GetString(SpriteFont font, string text, float maxwidth)
        {
            Vector2 tsize = font.MeasureString(text);
            string txt = text;

            int index = text.Length;
            while (tsize.X > maxwidth)
            {
                txt = text.Substring(0, index - 1) + "...";
                index--;
                tsize = font.MeasureString(txt);
            }
            return txt;
        }

        public static string NoStrangeChars(string name)
        {
            // Keeps only ASCII letters, digits, hyphen, apostrophe and space, so "Zoë!" becomes
            // "Zo".
            string cs = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-' ";
            string tmp = string.Empty;
            for (int i = 0; i < name.Length; i++)
            {
                if (cs.IndexOf(name[i]) != -1)
                {
                    tmp += name[i].ToString();
                }
            }
            return tmp;
        }
    }
}
