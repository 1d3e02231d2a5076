/*
 * Delegate for a finished drop, given the source control and the destination control.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sylelin.Phone.XNA.Game.Display
{
    public delegate void DropFinishedEventHandler(Control source, Control destination);
}
