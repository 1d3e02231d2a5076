namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// One bag or equipment place, named by Key (INV0, HEAD, LEFTHAND, BUFF0, ...); Item is null
    /// while the place is empty. A stack lives in the item's own Count.
    /// </summary>
    public class InventorySlot
    {
        public string Key = string.Empty;
        public InventoryItem Item;

        /// <summary>
        /// A copy of the item, or null when the slot is empty, so an empty slot can be copied too.
        /// </summary>
        public InventoryItem SafeItemClone()
        {
            if (Item == null)
                return null;

            return Item.Clone();
        }
    }
}
