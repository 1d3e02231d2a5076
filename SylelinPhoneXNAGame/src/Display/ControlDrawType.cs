/*
 * Five ways to draw a control, with Text as 0 and the default.
 */
namespace Sylelin.Phone.XNA.Game.Display
{
    public enum ControlDrawType : int
    {
        Text,
        Texture,
        Virtual,
        ProgressBar,
        InventorySlot
    }
}
