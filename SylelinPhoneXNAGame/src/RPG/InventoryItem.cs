/*
 * Defines a game item: its stats, effect text and tint, and slots, plus price formulas and copies.
 * GetSellPrice, GetBuyPrice and GetDisenchantPrice scale Price by LevelProjection times ItemLevel
 * and round the result. Clone copies every field. CloneToLevel builds on it: it rolls a slot
 * count, or rebuilds existing slots from world items matched by effect key, and then projects
 * price and damage to the requested level.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Sprites;


namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// Plain data holder; every field is public and callers write them directly.
    /// </summary>
    public class InventoryItem
    {

        public int Id;
        public string ItemType = string.Empty;
        public string EquipSlots = string.Empty;
        public string IconKey = string.Empty;
        public string Name = string.Empty;
        public string Description = string.Empty;
        public float Frequency;
        public int MaxSlots;
        public int MinSlots;
        /// <summary>
        /// Null means no slots. The pricing and CloneToLevel code check for null before using it.
        /// </summary>
        public Slot[] Slots;
        public float FireThrottle;
        public string GameEntity = string.Empty;
        public string MapEntity = string.Empty;
        public string ItemKey = string.Empty;
        public float DropChance;
        public int MinLevelDrop = 1;

        /// <summary>
        /// Fraction added per level by the pricing methods and CloneToLevel; zero turns projection
        /// off.
        /// </summary>
        public float LevelProjection;
        /// <summary>
        /// Maps the lower-cased EffectTint name to a fixed colour, so "Red" and "red" match. Any
        /// unknown or empty name gives gray (150,150,150).
        /// </summary>
        public Color EffectTintColor
        {
            get
            {
                switch (this.EffectTint.ToLower())
                {
                    case "red": return new Color(255, 150, 150, 255);
                    case "dred": return new Color(180, 0, 0, 255);
                    case "green": return new Color(0, 255, 0, 255);
                    case "gray": return new Color(180, 180, 180, 255);
                    case "dgray": return new Color(100, 100, 100, 255);
                    case "blue": return new Color(100, 100, 255, 255);
                    case "orange": return new Color(255, 150, 0, 255);
                    case "yellow": return new Color(255, 255, 0, 255);
                    case "dyellow": return new Color(180, 180, 0, 255);
                    case "purple": return new Color(255, 0, 255, 255);
                    case "lightblue": return new Color(150, 150, 255, 255);
                    case "lightgreen": return new Color(150, 255, 150, 255);
                    case "lightorange": return new Color(255, 180, 100, 255);

                    default: return new Color(150, 150, 150, 255);
                }
            }
        }


        public string EffectKey = string.Empty;
        public string EffectDescription =string.Empty;
        public string EffectValueDisplay = string.Empty;
        public string EffectTint = string.Empty;

        //For Weapon Only
        public int MinDamage;
        public int MaxDamage;

        //For shields only
        public float CriticalStrike;
        public float DamageAbsorb;
        public float FullShieldChance;
        public float RevertDamageChance;
        public float DoubleDamageChance;
        public string SpecificTexture = string.Empty;

        //As reference
        public int Hands = 1;
        /// <summary>
        /// Base price before level projection; the price methods and CloneToLevel scale from it.
        /// </summary>
        public float Price=100;

        public int ItemLevel =1;

        public bool Stackable = false;
        public int Count =1;

        public EntitySounds UseSound;
        public EntitySounds EquipSound;
        
        /// <summary>
        /// With Price 100, LevelProjection 0.1 and ItemLevel 3, the price is 100 × 1.3 = 130, times
        /// 0.8 = 104. Math.Round with no mode rounds halves to even.
        /// </summary>
        public float GetSellPrice()
        {
            float value = this.Price;

            if (LevelProjection != 0)
                value *= (1 + (LevelProjection * ItemLevel));

            value *= 0.8f;

            return (float)Math.Round(value, 0);
        }

        /// <summary>
        /// With the same item and two slots: 130 + 50 × 3 × 2 = 430, times 1.8 = 774.
        /// </summary>
        public float GetBuyPrice()
        {
            float value = this.Price;

            if (LevelProjection != 0)
                value *= (1 + (LevelProjection * ItemLevel));

            if (Slots != null)
                value += (50 * ItemLevel) * this.Slots.Length;


            value *= 1.8f;

            return (float)Math.Round(value, 0);
        }

        /// <summary>
        /// Sell price 104 gives 104 × 0.7 = 72.8, rounded to 73, plus 1 = 74; a sell price of 0
        /// still yields 1.
        /// </summary>
        public float GetDisenchantPrice()
        {
            return (float)Math.Round(GetSellPrice() * 0.7, 0) + 1;

        }

        /// <summary>
        /// Copies every field. Slots is the same array object, so editing a slot through either
        /// item shows in both.
        /// </summary>
        public InventoryItem Clone()
        {
            InventoryItem item = new InventoryItem();
            item.SpecificTexture = this.SpecificTexture;
            item.ItemType = this.ItemType;
            item.ItemKey = this.ItemKey;
            item.Hands = this.Hands;
            item.Stackable = this.Stackable;
            item.Id = this.Id;
            item.EquipSlots = this.EquipSlots;
            item.IconKey = this.IconKey;
            item.Name = this.Name;
            item.Description = this.Description;
            item.Frequency = this.Frequency;
            item.MaxSlots = this.MaxSlots;
            item.MinSlots = this.MinSlots;
            item.Slots = this.Slots;
            item.FireThrottle = this.FireThrottle;
            item.DropChance = this.DropChance;
            item.LevelProjection = this.LevelProjection;
            item.MapEntity = this.MapEntity;
            item.GameEntity = this.GameEntity;
            item.Price = this.Price;
            item.MinDamage = this.MinDamage;
            item.MaxDamage = this.MaxDamage;
            item.UseSound = this.UseSound;
            item.EquipSound = this.EquipSound;
            item.EffectKey = this.EffectKey;
            item.EffectDescription = this.EffectDescription;
            item.EffectTint = this.EffectTint;
            item.EffectValueDisplay = this.EffectValueDisplay;
            item.CriticalStrike = this.CriticalStrike;
            item.DamageAbsorb = this.DamageAbsorb;
            item.FullShieldChance = this.FullShieldChance;
            item.RevertDamageChance = this.RevertDamageChance;
            item.DoubleDamageChance = this.DoubleDamageChance;
            item.MinLevelDrop = this.MinLevelDrop;
            item.ItemLevel = this.ItemLevel;
            item.Count = this.Count;



            return item;
        }

        //Clones it, and move it to a higher level
        //Use it in Inventory for dropping AND in planets to generate new items (Using Level Projection)
        public InventoryItem CloneToLevel(List<InventoryItem> worlditems, int projectionlevel, Random randomgenerator)
        {
            // Clone shares the Slots array; both branches below give the clone its own.
            InventoryItem cloneditem = this.Clone();

            //If is an item that needs slots
            if (cloneditem.MaxSlots != 0)
            {
                // Random.Next excludes its upper bound, so MinSlots 1 and MaxSlots 4 give 1 to 3
                // slots; it throws if MinSlots exceeds MaxSlots. The new array's entries start
                // null.
                int slotnumber = randomgenerator.Next(this.MinSlots, this.MaxSlots);

                if (slotnumber == 0)
                    cloneditem.Slots = null;
                else
                {
                    cloneditem.Slots = new Slot[slotnumber];
                    // Every "0" in the icon key becomes the slot count, so "ring0" with 3 slots
                    // becomes "ring3".
                    cloneditem.IconKey = cloneditem.IconKey.Replace("0", slotnumber.ToString());
                }
            }
            else
            {
                //Adjust the item Slots to a projected Level (Item Level)
                //World Slots Values Are the minimum
                //I may project initially Zero Projected items. But if I drop it, I need to calculate values also. Actualy, dropping items hold already OLD slot values. Even in equip time, need to calculate values.
                if (cloneditem.Slots != null)
                {
                    // The array is cloned before entries are replaced, so the source item's slots
                    // stay untouched. Each slot is rebuilt from the world item whose effect
                    // matches its key, taking that item's MaxDamage as the value.
                    cloneditem.Slots = (Slot[])cloneditem.Slots.Clone();
                    for (int cc = 0; cc < cloneditem.Slots.Length; cc++)
                    {
                        InventoryItem effectitem = InventoryHelper.GetInventoryListItemByEffect(worlditems, cloneditem.Slots[cc].Key);


                        cloneditem.Slots[cc] = new Slot()
                        {
                            Key = effectitem.EffectKey,
                            EffectTint = effectitem.EffectTintColor,
                            Value = effectitem.MaxDamage,
                            ValueDescription = effectitem.EffectDescription,
                            ValueDisplay = effectitem.EffectValueDisplay
                        };

                        //Just Projects on sword, god and wear/buff items
                        if (cloneditem.EquipSlots == "BUFF" || cloneditem.DropChance == 0)
                        {
                            // A value of 10 with effect LevelProjection 0.2 at level 4 becomes 10
                            // + 10 × 0.6 = 16; at level 1 nothing is added.
                            cloneditem.Slots[cc].Value += (cloneditem.Slots[cc].Value * (effectitem.LevelProjection * (projectionlevel - 1)));
                            cloneditem.Slots[cc].Value = (float)Math.Round(cloneditem.Slots[cc].Value, 0);

                        }
                    }
                }
            }

            // The level is set even when no projection follows, so the pricing methods see the new
            // ItemLevel.
            cloneditem.ItemLevel = projectionlevel;



            //No projection? Get Out
            if (this.LevelProjection == 0)
                return cloneditem;



            //Project to a new Level -- Strict Item Levels: Can't buy items that are higher than documented level.
            cloneditem.Price = cloneditem.Price + (float)Math.Round((this.Price * (this.LevelProjection * (projectionlevel - 1))), 0);

            // Projection uses the source item's values. With Price 100, LevelProjection 0.1 and
            // level 3, the price becomes 100 + 20 = 120, and MinDamage 5 becomes 5 + 1 = 6.
            cloneditem.MinDamage = cloneditem.MinDamage + (int)Math.Round((this.MinDamage * (this.LevelProjection * (projectionlevel - 1))), 0);

            cloneditem.MaxDamage = cloneditem.MaxDamage + (int)Math.Round((this.MaxDamage * (this.LevelProjection * (projectionlevel - 1))), 0);

            return cloneditem;
        }


    }
}
