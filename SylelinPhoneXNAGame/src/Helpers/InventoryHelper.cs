/*
 * Static helpers that search inventory data by linear scan. Slot lists hold keyed InventorySlot
 * entries whose Item is null when the slot is empty, and item lists hold InventoryItem
 * definitions. Each lookup walks its list in order and takes the first match. On no match it
 * returns null, or an empty string for a free slot key, except SpawnItemByKey, which throws
 * KeyNotFoundException. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game.RPG;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    public class InventoryHelper
    {
        /// <summary>
        /// Only the first slot holding an item with that exact name is emptied; later slots with
        /// the same name keep their items, and the slot itself stays in the list.
        /// </summary>
        public static void RemoveItemByName(List<InventorySlot> list, string itemname)
        {
            foreach (InventorySlot slot in list)
            {
                if (slot.Item != null && slot.Item.Name == itemname)
                {
                    slot.Item = null;
                    break;
                }
            }
        }
        /// <summary>
        /// Slots fill in list order because the earliest empty slot wins; an empty string means the
        /// list is empty or every slot is occupied.
        /// </summary>
        public static string GetFirstFreeSlot(List<InventorySlot> list)
        {
            foreach (InventorySlot slot in list)
            {
                if (slot.Item == null)
                {
                    return slot.Key;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// The matched slot's item may itself be null, so a null result does not distinguish a
        /// missing key from an empty slot.
        /// </summary>
        public static InventoryItem GetItemAtSlot(string slotkey, List<InventorySlot> slots)
        {
            foreach (InventorySlot slot in slots)
            {
                if (slot.Key == slotkey)
                {
                    return slot.Item;
                }
            }
            return null;
        }
        public static InventoryItem GetInventoryItemByName(string itemname, List<InventorySlot> slots)
        {
            foreach (InventorySlot slot in slots)
            {
                if (slot.Item != null && slot.Item.Name == itemname)
                {
                    return slot.Item;
                }
            }
            return null;
        }
        public static InventoryItem GetItemByName(string itemname, List<InventoryItem> items)
        {
            foreach (InventoryItem item in items)
            {
                if (item.Name == itemname)
                {
                    return item;
                }
            }
            return null;
        }
        public static InventoryItem GetInventoryItem(string itemkey, List<InventorySlot> slots)
        {
            foreach (InventorySlot slot in slots)
            {
                if (slot.Item != null && slot.Item.ItemKey == itemkey)
                {
                    return slot.Item;
                }
            }
            return null;
        }
        public static InventoryItem SpawnItemByKey(string itemkey, List<InventoryItem> worlditems, int clonelevel, Random randomgenerator)
        {
            foreach (InventoryItem item in worlditems)
            {
                if (item.ItemKey == itemkey)
                {
                    // The caller gets whatever CloneToLevel returns, not the world item found by
                    // the scan; the whole world list, level and random generator are passed
                    // through.
                    return item.CloneToLevel(worlditems, clonelevel, randomgenerator);
                }
            }
            throw new KeyNotFoundException();
        }
        /// <summary>
        /// Inventory is searched before equipment, so a key present in both resolves to the
        /// inventory slot; a null list is skipped.
        /// </summary>
        public static InventorySlot GetSlot(string slotkey, List<InventorySlot> inventory, List<InventorySlot> equipment)
        {
            if (inventory != null)
            {
                foreach (InventorySlot slot in inventory)
                {
                    if (slot.Key == slotkey)
                    {
                        return slot;
                    }
                }
            }
            if (equipment != null)
            {
                foreach (InventorySlot slot in equipment)
                {
                    if (slot.Key == slotkey)
                    {
                        return slot;
                    }
                }
            }
            return null;
        
        }
        /// <summary>
        /// The slot is returned rather than the item, so the caller can empty or replace the slot
        /// whose item's EquipSlots string equals slottype.
        /// </summary>
        public static InventorySlot GetInventorySlotByItemSlot(List<InventorySlot> slots, string slottype)
        {
            foreach (InventorySlot slot in slots)
            {
                if (slot.Item != null && slot.Item.EquipSlots == slottype)
                {
                    return slot;
                }
            }
            return null;
        }
        public static InventoryItem GetInventoryListItem(List<InventoryItem> items, string itemkey)
        {
            foreach (InventoryItem item in items)
            {
                if (item.ItemKey == itemkey)
                {
                    return item;
                }
            }
            return null;
        }
        public static InventoryItem GetInventoryListItemByEffect(List<InventoryItem> items, string effectkey)
        {
            foreach (InventoryItem item in items)
            {
                if (item.EffectKey == effectkey)
                {
                    return item;
                }
            }
            return null;
        }
        /// <summary>
        /// Clears the first slot whose item has this ItemKey, and reports whether any slot was
        /// cleared.
        /// </summary>
        public static bool UseItemByKey(List<InventorySlot> list, string key)
        {
            for (int slotindex = 0; slotindex < list.Count; slotindex++)
            {
                if (list[slotindex].Item != null && list[slotindex].Item.ItemKey == key)
                {
                    list[slotindex].Item = null;
                    return true;
                }
            }
            return false;
        }
    }
}
