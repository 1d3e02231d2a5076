/*
 * Unit-checks the pricing, cloning and lookup helpers of InventoryItem and InventoryHelper on
 * items built in memory, without the running game. Sword builds a priced item with a level
 * projection. World builds a three-item template list whose gem supplies the fire effect that the
 * other two reference by slot key. Bag wraps items in slots keyed SLOT0, SLOT1 and so on. Every
 * number in the assertions follows from these fixed inputs and a seeded Random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    public class InventoryTests
    {
        private static InventoryItem Sword(int level, int slots)
        {
            // Zero slots gives a null Slots array, not an empty one.
            return new InventoryItem { Price = 100, LevelProjection = 0.1f, ItemLevel = level, Slots = slots == 0 ? null : new Slot[slots] };
        }

        [Fact]
        public void SellPriceIsTheProjectedPriceLessTwentyPercent()
        {
            // A price of 100 projected by 0.1 per level over 3 levels gives 130, and 80% of that
            // is 104. With no projection the price stays 100 and sells for 80.
            Assert.Equal(104, Sword(3, 0).GetSellPrice());
            Assert.Equal(80, new InventoryItem { Price = 100, ItemLevel = 3 }.GetSellPrice());
        }

        [Fact]
        public void BuyPriceAddsFiftyPerLevelPerSlotThenMarksUp()
        {
            // Projected to level 2, the price is 120. Fifty per level per slot adds 50 × 2 × 3 =
            // 300, giving 420, and the expected 756 is 1.8 times that.
            Assert.Equal(756, Sword(2, 3).GetBuyPrice());
        }

        [Fact]
        public void DisenchantPriceIsSeventyPercentOfSellPlusOne()
        {
            // 70% of the 104 sell price is 72.8; adding one and rounding up matches the expected
            // 74.
            Assert.Equal(74, Sword(3, 0).GetDisenchantPrice());
        }

        [Fact]
        public void CloneKeepsTheShieldChancesAndTheDropLevel()
        {
            var shield = new InventoryItem { FullShieldChance = 0.1f, RevertDamageChance = 0.2f, DoubleDamageChance = 0.3f, MinLevelDrop = 4 };

            InventoryItem clone = shield.Clone();

            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, new[] { clone.FullShieldChance, clone.RevertDamageChance, clone.DoubleDamageChance });
            Assert.Equal(4, clone.MinLevelDrop);
        }

        [Fact]
        public void CloneToLevelScalesPriceAndDamage()
        {
            var item = new InventoryItem { Price = 100, MinDamage = 4, MaxDamage = 10, LevelProjection = 0.5f };

            // With projection 0.5, the level-3 clone doubles price and damage, a factor of 1 + 0.5
            // × (3 − 1). The source item keeps its price of 100.
            var clone = item.CloneToLevel(new List<InventoryItem>(), 3, new Random(1));

            Assert.Equal(3, clone.ItemLevel);
            Assert.Equal(200, clone.Price);
            Assert.Equal(8, clone.MinDamage);
            Assert.Equal(20, clone.MaxDamage);
            Assert.Equal(100, item.Price);
        }

        [Fact]
        public void CloneToLevelWithoutProjectionKeepsPriceAndDamage()
        {
            var item = new InventoryItem { Price = 100, MinDamage = 4, MaxDamage = 10 };

            // Without a LevelProjection the factor stays 1, so only the level changes.
            var clone = item.CloneToLevel(new List<InventoryItem>(), 3, new Random(1));

            Assert.Equal(3, clone.ItemLevel);
            Assert.Equal(100, clone.Price);
            Assert.Equal(10, clone.MaxDamage);
        }

        [Fact]
        public void CloneToLevelGivesFewerSlotsThanMaxAndPutsTheCountInTheIcon()
        {
            var ring = new InventoryItem { IconKey = "ring0", MinSlots = 1, MaxSlots = 4 };
            var random = new Random(7);

            // Thirty seeded draws all land between 1 and 3 slots, below MaxSlots. Each socket is
            // empty and the icon key ends in the slot count.
            for (int i = 0; i < 30; i++)
            {
                var clone = ring.CloneToLevel(new List<InventoryItem>(), 1, random);
                Assert.InRange(clone.Slots.Length, 1, 3);
                Assert.All(clone.Slots, Assert.Null);
                Assert.Equal("ring" + clone.Slots.Length, clone.IconKey);
            }
            // The template keeps its icon key and its null slots, so cloning leaves it untouched.
            Assert.Equal("ring0", ring.IconKey);
            Assert.Null(ring.Slots);
        }

        private static List<InventoryItem> World()
        {
            // The gem is the fire effect's template, carrying its value (MaxDamage 10),
            // projection, description and string tint. The blade cannot drop and the axe can, and
            // both hold a fire slot of value 1.
            return new List<InventoryItem>
            {
                new InventoryItem { ItemKey = "gem_fire", EffectKey = "fire", MaxDamage = 10, LevelProjection = 0.2f, EffectDescription = "Fire", EffectValueDisplay = "+{0}", EffectTint = "red" },
                new InventoryItem { ItemKey = "blade", DropChance = 0, Slots = new[] { new Slot { Key = "fire", Value = 1 } } },
                new InventoryItem { ItemKey = "axe", DropChance = 0.5f, Slots = new[] { new Slot { Key = "fire", Value = 1 } } },
            };
        }

        [Fact]
        public void CloneToLevelRebuildsSlotsFromTheWorldEffectAndProjectsUndroppableItems()
        {
            var world = World();

            // Clones rebuild each slot from the gem. The undroppable blade at level 4 gets 10 × (1
            // + 0.2 × (4 − 1)) = 16, while the droppable axe keeps the gem's unprojected 10.
            var blade = world[1].CloneToLevel(world, 4, new Random(1));
            var axe = world[2].CloneToLevel(world, 4, new Random(1));

            Assert.Equal("fire", blade.Slots[0].Key);
            Assert.Equal("Fire", blade.Slots[0].ValueDescription);
            Assert.Equal(world[0].EffectTintColor, blade.Slots[0].EffectTint);
            Assert.Equal(16, blade.Slots[0].Value);
            Assert.Equal(10, axe.Slots[0].Value);
        }

        [Fact]
        public void ClonesAtOtherLevelsKeepTheirOwnSlotValues()
        {
            var world = World();

            var high = world[1].CloneToLevel(world, 4, new Random(1));
            // Level 1 gives 10, and neither clone writes back into the template, whose slot still
            // holds 1.
            var low = world[1].CloneToLevel(world, 1, new Random(1));

            Assert.Equal(16, high.Slots[0].Value);
            Assert.Equal(10, low.Slots[0].Value);
            Assert.Equal(1, world[1].Slots[0].Value);
        }

        private static List<InventorySlot> Bag(params InventoryItem[] items)
        {
            return items.Select((item, i) => new InventorySlot { Key = "SLOT" + i, Item = item }).ToList();
        }

        [Fact]
        public void FirstFreeSlotIsTheFirstEmptyOneOrNone()
        {
            var bag = Bag(new InventoryItem(), null, null);
            Assert.Equal("SLOT1", InventoryHelper.GetFirstFreeSlot(bag));

            bag[1].Item = new InventoryItem();
            bag[2].Item = new InventoryItem();
            // A full bag gives the empty string, not null.
            Assert.Equal(string.Empty, InventoryHelper.GetFirstFreeSlot(bag));
        }

        [Fact]
        public void GetSlotSearchesInventoryBeforeEquipment()
        {
            var inventory = new List<InventorySlot> { new InventorySlot { Key = "BAG0" }, new InventorySlot { Key = "BUFF0" } };
            var equipment = new List<InventorySlot> { new InventorySlot { Key = "BUFF0" }, new InventorySlot { Key = "RIGHTHAND" } };

            // BUFF0 is in both lists, and the inventory copy is found first. A null list is
            // skipped rather than searched.
            Assert.Same(inventory[1], InventoryHelper.GetSlot("BUFF0", inventory, equipment));
            Assert.Same(equipment[0], InventoryHelper.GetSlot("BUFF0", null, equipment));
            Assert.Same(equipment[1], InventoryHelper.GetSlot("RIGHTHAND", inventory, equipment));
            Assert.Null(InventoryHelper.GetSlot("NECK", inventory, null));
        }

        [Fact]
        public void UseItemByKeyEmptiesTheFirstSlotWithTheKey()
        {
            var key = new InventoryItem { ItemKey = "item_key1" };
            var bag = Bag(new InventoryItem { ItemKey = "potion" }, key, new InventoryItem { ItemKey = "item_key1" });

            // Only the first slot holding the key is emptied, and true reports the find. An
            // unknown key returns false and changes nothing.
            Assert.True(InventoryHelper.UseItemByKey(bag, "item_key1"));
            Assert.Null(bag[1].Item);
            Assert.NotNull(bag[2].Item);
            Assert.False(InventoryHelper.UseItemByKey(bag, "item_key2"));
            Assert.NotNull(bag[0].Item);
        }

        [Fact]
        public void RemoveItemByNameEmptiesOnlyTheFirstCopy()
        {
            var bag = Bag(new InventoryItem { Name = "Bone" }, new InventoryItem { Name = "Bone" });

            InventoryHelper.RemoveItemByName(bag, "Bone");

            Assert.Null(bag[0].Item);
            Assert.Equal("Bone", bag[1].Item.Name);
        }

        [Fact]
        public void ItemLookupsFindByNameKeySlotTypeAndEffect()
        {
            var potion = new InventoryItem { Name = "Potion", ItemKey = "item_potion", EquipSlots = "HEAL" };
            var bag = Bag(null, potion);
            var world = World();

            Assert.Same(potion, InventoryHelper.GetInventoryItemByName("Potion", bag));
            Assert.Same(potion, InventoryHelper.GetInventoryItem("item_potion", bag));
            Assert.Same(potion, InventoryHelper.GetItemAtSlot("SLOT1", bag));
            Assert.Null(InventoryHelper.GetItemAtSlot("SLOT0", bag));
            // Matches on the item's EquipSlots value and returns the slot holding that item, or
            // null when none matches.
            Assert.Same(bag[1], InventoryHelper.GetInventorySlotByItemSlot(bag, "HEAL"));
            Assert.Null(InventoryHelper.GetInventorySlotByItemSlot(bag, "MANA"));
            Assert.Same(world[2], InventoryHelper.GetInventoryListItem(world, "axe"));
            Assert.Same(world[0], InventoryHelper.GetInventoryListItemByEffect(world, "fire"));
        }

        [Fact]
        public void SpawnItemByKeyClonesTheTemplateAtTheLevel()
        {
            var world = World();

            var spawned = InventoryHelper.SpawnItemByKey("blade", world, 4, new Random(1));

            Assert.NotSame(world[1], spawned);
            Assert.Equal(4, spawned.ItemLevel);
            Assert.Equal(16, spawned.Slots[0].Value);
            Assert.Equal(3, world.Count);
            // The world list keeps its three templates, and an unknown key throws
            // KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => InventoryHelper.SpawnItemByKey("nothing", world, 1, new Random(1)));
        }
    }
}
