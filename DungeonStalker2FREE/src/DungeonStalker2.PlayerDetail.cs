/*
 * Fills the hero's detail screens from the current hero state and carries out the inventory
 * actions behind them: picking up, using, dropping, dragging and socketing items, plus resetting
 * the rune-casting screen. SetupDetailScreen reads _viewPortManager.ActiveScreenKey to decide
 * which page to fill, and OnInventoryDropCompleted calls it again after each successful drag so
 * the controls mirror the slot contents. Inventory state lives in the _Hero.Inventory and
 * _Hero.Equipment slot lists, which Pickup, Use, Drop and OnInventoryDropCompleted change directly
 * before the screen is refreshed or re-activated. Drop turns an item back into a world entity
 * placed in front of _playerEntity, loading its texture and model when they are not yet held by
 * the asset manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DungeonStalker2FREE.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.NPC;
using Sylelin.Phone.XNA.Game.RPG;

namespace DungeonStalker2FREE
{
    /// <summary>
    /// Main game class.
    /// </summary>
    public partial class DungeonStalker2 : Game
    {
        #region Screen methods
        /// <summary>
        /// Sets the screen data (optionnaly).
        /// </summary>
        /// <param name="screen">Screen to display</param>
        private void SetupDetailScreen(Screen screen)
        {
            // The header fields (name, health, mana, gold, skill points, portrait) are filled
            // before the page-specific switch below, so they stay current on whichever detail
            // screen is shown. Gold uses "#,##0", so 12345 shows as "12,345 coins" under a culture
            // with comma group separators.
            screen.SetControlText("NICKNAME", _Hero.NickName);
            screen.SetControlText("HEALTH_VALUE", _Hero.Health.ToString());
            screen.SetControlText("MANA_VALUE", _Hero.Mana.ToString());
            screen.SetProgressBarValues("HEALTH", _Hero.Health.Value, _Hero.Health.MaxValue);
            screen.SetProgressBarValues("MANA", _Hero.Mana.Value, _Hero.Mana.MaxValue);
            screen.SetControlText("GOLD", _Hero.Gold.ToString("#,##0") + " coins");
            screen.SetControlText("AVAILCOUNT", _Hero.SkillPoints.ToString());
            // Controls matched by "AVAIL" are shown only while unspent skill points remain; with
            // zero points they are all hidden.
            screen.SetWildcardControlVisibility("AVAIL", (_Hero.SkillPoints != 0));
            screen.SetControlFrame("PORTRAIT", _Hero.AvatarImage);

            // On the "map" screen the page title is moved to a fixed spot; on every other screen
            // it is hidden.
            if (_viewPortManager.ActiveScreenKey == "map")
            {
                screen.SetControlPosition("PAGE_TITLE", new Vector2(19f, 117f));
            }
            else
            {
                screen.SetControlVisibility("PAGE_TITLE", false);
            }

            switch (_viewPortManager.ActiveScreenKey)
            {
                // Each lock overlay is made transparent (alpha 0) once its gating quest is running
                // or completed, and fully opaque otherwise; the crypt lock alone needs REMAINS1 to
                // be completed, not merely running. These calls target
                // _viewPortManager.ActiveScreen rather than the screen argument.
                case "world_map":
                    if (_Hero.QuestRunningOrCompleted("ZOMBIE1"))
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha("GRAVEYARD_LOCK", 0f);
                    }
                    else
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha("GRAVEYARD_LOCK", 1f);
                    }

                    if (_Hero.QuestRunningOrCompleted("LPRISON"))
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha("LOWER_LOCK", 0f);
                    }
                    else
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha("LOWER_LOCK", 1f);
                    }

                    if (_Hero.QuestIsCompleted("REMAINS1"))
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha("CRYPT_LOCK", 0f);
                    }
                    else
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha("CRYPT_LOCK", 1f);
                    }

                    if (_Hero.QuestRunningOrCompleted("OVERLORD1"))
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha("MANOR_LOCK", 0f);
                    }
                    else
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha("MANOR_LOCK", 1f);
                    }

                    // The world map music is played through _soundManager each time this page is
                    // set up.
                    _soundManager.Play(@"worldmap", false);
                    break;

                case "quest_detail":
                    {
                        // This page needs _selectedQuest set before it is shown; the objective
                        // line is blanked for quests that hide their objective and otherwise built
                        // from the actor and item tables.
                        screen.SetControlText("QUEST_TITLE", _selectedQuest.Title);
                        screen.SetControlText("QUEST_TEXT", _selectedQuest.Text);
                        if (_selectedQuest.HideObjective)
                        {
                            screen.SetControlText("QUEST_OBJECTIVE", string.Empty);
                        }
                        else
                        {
                            screen.SetControlText("QUEST_OBJECTIVE", _selectedQuest.GetObjectiveString(_Actors, _gameItems));
                        }
                        screen.SetControlText("QUEST_REWARD", _selectedQuest.GetRewardString(_gameItems));
                    } break;

                case "quests":
                    {
                        // Rows from a previous fill carry keys starting with "QQ_", so they are
                        // removed first; without this, reopening the list would keep the old rows
                        // alongside the new ones.
                        screen.RemoveWildcardControl("QQ_");
                        screen.Scrolling = ScrollMode.EnabledVertical;
                        // With no quests the "none running" notice is shown and the method returns
                        // at once, so TopBound is left unchanged for an empty list.
                        if (_Hero.Quests.Count == 0)
                        {
                            screen.SetControlVisibility("NONERUNNING", true);
                            return;
                        }

                        screen.SetControlVisibility("NONERUNNING", false);

                        // yoffset grows by 70 per quest; each row's three controls are shifted
                        // down by it from the positions returned by GetWildcardControls("LIST_").
                        float yoffset = 0f;
                        foreach (RunningQuest quest in _Hero.Quests)
                        {
                            Dictionary<string, Control> controls = screen.GetWildcardControls("LIST_");

                            // The quest definition is looked up by key, and each of the row's
                            // three controls gets the key "QQ_" plus that quest key, which is what
                            // the next refresh removes.
                            Quest runningquest = QuestHelper.GetQuest(_Quests, quest.Key);
                            controls["LIST_NAME"].Text = runningquest.Title;
                            controls["LIST_NAME"].Key = "QQ_" + runningquest.Key;
                            controls["LIST_NAME"].Position = new Vector2(controls["LIST_NAME"].Position.X, controls["LIST_NAME"].Position.Y + yoffset);
                            controls["LIST_NAME"].Visible = true;
                            // The title tint compares quest level with hero level: more than 3
                            // above is red, more than 3 below is grey, at or below the hero's
                            // level is green. A quest 1 to 3 levels above matches no branch and
                            // keeps its existing tint; for a level-10 hero, a level-12 quest is
                            // untouched, level 14 red, level 7 green and level 5 grey.
                            if (runningquest.Level > _Hero.Level + 3)
                            {
                                controls["LIST_NAME"].Tint = new Color(255, 50, 50, 150);
                            }
                            else if (runningquest.Level < _Hero.Level - 3)
                            {
                                controls["LIST_NAME"].Tint = new Color(150, 150, 150, 150);
                            }
                            else if (runningquest.Level <= _Hero.Level)
                            {
                                controls["LIST_NAME"].Tint = new Color(50, 255, 50, 150);
                            }

                            controls["LIST_DESCRIPTION"].Text = runningquest.Abstract;
                            controls["LIST_DESCRIPTION"].Key = "QQ_" + runningquest.Key;
                            controls["LIST_DESCRIPTION"].Position = new Vector2(controls["LIST_DESCRIPTION"].Position.X, controls["LIST_DESCRIPTION"].Position.Y + yoffset);
                            controls["LIST_DESCRIPTION"].Visible = true;

                            controls["LIST_BOX"].Position = new Vector2(controls["LIST_BOX"].Position.X, controls["LIST_BOX"].Position.Y + yoffset);
                            controls["LIST_BOX"].Visible = true;
                            controls["LIST_BOX"].Key = "QQ_" + runningquest.Key;

                            // The positioned controls are added to the screen's control list so
                            // they are drawn and can later be removed by the "QQ_" wildcard.
                            screen.Controls.Add(controls["LIST_NAME"]);
                            screen.Controls.Add(controls["LIST_DESCRIPTION"]);
                            screen.Controls.Add(controls["LIST_BOX"]);

                            yoffset += 70f;
                        }

                        // TopBound limits upward scrolling to the list height minus 60: three
                        // quests make yoffset 210 and the bound (0, -150), while a single quest
                        // gives (0, -10).
                        screen.TopBound = new Vector2(0f, -(yoffset - 60f));
                        break;
                    }

                case "skills":
                    {
                        // All level-up buttons are first shown or hidden together by the skill
                        // point count; the loop below then hides the button of each skill already
                        // at its maximum level, so this call has to come first or it would re-show
                        // those buttons.
                        screen.SetWildcardControlVisibility("_LEVEL_UP", (_Hero.SkillPoints != 0));

                        foreach (SkillDefinition skill in _availableSkills)
                        {
                            // playerskill is null for a skill the hero has not learned; the
                            // description strings and the level label below take that case.
                            PlayerSkill playerskill = SkillsHelper.GetSkill(skill, _Hero.Skills);

                            string description = skill.GetDescriptionString(playerskill);
                            string upgrade = skill.GetNextLevelString(playerskill);
                            // The next-level text is kept only when points remain to spend and
                            // there is a next level to describe; otherwise it is cleared, so
                            // appending it below adds nothing.
                            if (_Hero.SkillPoints != 0 && upgrade.Length != 0)
                            {
                                upgrade = "Next upgrade : " + upgrade;
                            }
                            else
                            {
                                upgrade = string.Empty;
                            }

                            // A "|" splits the description across two lines at its first
                            // occurrence: "Strikes twice|Costs 5 mana" puts "Strikes twice" in
                            // _DESCRIPTION and "Costs 5 mana" followed by any upgrade text in
                            // _DESCRIPTION2. Without a "|", the upgrade text takes the second line
                            // on its own.
                            if (description.IndexOf("|") != -1)
                            {
                                screen.SetControlText(skill.EffectKey + "_DESCRIPTION", description.Substring(0, description.IndexOf("|")));
                                screen.SetControlText(skill.EffectKey + "_DESCRIPTION2", description.Substring(description.IndexOf("|") + 1) + upgrade);
                            }
                            else
                            {
                                screen.SetControlText(skill.EffectKey + "_DESCRIPTION", description);
                                screen.SetControlText(skill.EffectKey + "_DESCRIPTION2", upgrade);
                            }

                            // An unlearned skill reads as "0 /" plus the maximum, e.g. "0 /5"; a
                            // learned one as its level, e.g. "3 /5".
                            if (playerskill == null)
                            {
                                screen.SetControlText(skill.EffectKey + "_LEVEL", "0 /" + skill.MaxLevel.ToString());
                            }
                            else
                            {
                                screen.SetControlText(skill.EffectKey + "_LEVEL", playerskill.Level.ToString() + " /" + skill.MaxLevel.ToString());

                                if (playerskill.Level == skill.MaxLevel)
                                {
                                    screen.SetControlVisibility(skill.EffectKey + "_LEVEL_UP", false);
                                }
                            }

                            // The level label is visible only when no skill points remain, the
                            // opposite of the level-up button group.
                            screen.SetControlVisibility(skill.EffectKey + "_LEVEL", (_Hero.SkillPoints == 0));
                        }
                    }
                    break;

                case "profile":
                    // The experience line reads, for example, "Level 4 - 1,250 / 2,000", and the
                    // bar uses the same two numbers. Each stat row below shows the full value and,
                    // through SetStatText, how far it differs from the base stat, with a "%" unit
                    // for the three chance stats.
                    screen.SetControlText("EXPTEXT", "Level " + _Hero.Level.ToString() + " - " + _Hero.Experience.ToString("#,##0") + " / " + _Hero.ExpToNextLevel.ToString("#,##0"));
                    screen.SetProgressBarValues("EXP", _Hero.Experience, _Hero.ExpToNextLevel);
                    SetStatText(screen, "STA", _Hero.Stats.Stamina, _Hero.FullStats.Stamina, string.Empty);
                    SetStatText(screen, "STR", _Hero.Stats.Strength, _Hero.FullStats.Strength, string.Empty);
                    SetStatText(screen, "DEX", _Hero.Stats.Dexterity, _Hero.FullStats.Dexterity, string.Empty);
                    SetStatText(screen, "INT", _Hero.Stats.Intelligence, _Hero.FullStats.Intelligence, string.Empty);
                    SetStatText(screen, "SPI", _Hero.Stats.Spirit, _Hero.FullStats.Spirit, string.Empty);
                    SetStatText(screen, "WIS", _Hero.Stats.Wisdom, _Hero.FullStats.Wisdom, string.Empty);
                    SetStatText(screen, "CRIT", _Hero.Stats.CriticalStrike, _Hero.FullStats.CriticalStrike, "%");
                    SetStatText(screen, "DODGE", _Hero.Stats.Dodge, _Hero.FullStats.Dodge, "%");
                    SetStatText(screen, "PARRY", _Hero.Stats.Parry, _Hero.FullStats.Parry, "%");
                    SetStatText(screen, "ARMOR", _Hero.Stats.Armor, _Hero.FullStats.Armor, string.Empty);
                    break;

                case "inventory":
                    {
                        // Every bag slot is redrawn, either emptied or set to the item's icon,
                        // stack count and sockets, so the grid matches the slot list after any
                        // move.
                        foreach (InventorySlot slot in _Hero.Inventory)
                        {
                            if (slot.Item == null)
                            {
                                screen.SetEmptyInventorySlot(slot.Key);
                            }
                            else
                            {
                                screen.SetInventorySlotState(slot.Key, slot.Item.IconKey, slot.Item.Count, slot.Item.Slots);
                            }
                        }

                        // For equipment, an empty BUFF slot is hidden altogether, and an empty
                        // left hand shows a shadow of the right-hand item when that item needs two
                        // hands, so the left hand reads as taken. A filled slot is made visible
                        // again, undoing an earlier hiding.
                        foreach (InventorySlot slot in _Hero.Equipment)
                        {
                            if (slot.Item == null)
                            {
                                if (slot.Key.IndexOf("BUFF") == 0)
                                {
                                    screen.SetControlVisibility(slot.Key, false);
                                }

                                if (slot.Key == "LEFTHAND")
                                {
                                    InventorySlot handslot = InventoryHelper.GetSlot("RIGHTHAND", null, _Hero.Equipment);
                                    if (handslot.Item != null && handslot.Item.Hands == 2)
                                    {
                                        screen.SetShadowInventorySlot("LEFTHAND", handslot.Item.IconKey);
                                    }
                                    else
                                    {
                                        screen.SetEmptyInventorySlot(slot.Key);
                                    }
                                }
                                else
                                {
                                    screen.SetEmptyInventorySlot(slot.Key);
                                }
                            }
                            else
                            {
                                screen.SetInventorySlotState(slot.Key, slot.Item.IconKey, slot.Item.Count, slot.Item.Slots);
                                screen.SetControlVisibility(slot.Key, true);
                            }
                        }
                    } break;
                case "inventory_detail":
                    {
                        // The equipment part repeats the inventory page's logic so the item detail
                        // page shows the same worn gear.
                        foreach (InventorySlot slot in _Hero.Equipment)
                        {
                            if (slot.Item == null)
                            {
                                if (slot.Key.IndexOf("BUFF") == 0)
                                {
                                    screen.SetControlVisibility(slot.Key, false);
                                }

                                if (slot.Key == "LEFTHAND")
                                {
                                    InventorySlot handslot = InventoryHelper.GetSlot("RIGHTHAND", null, _Hero.Equipment);
                                    if (handslot.Item != null && handslot.Item.Hands == 2)
                                    {
                                        screen.SetShadowInventorySlot("LEFTHAND", handslot.Item.IconKey);
                                    }
                                    else
                                    {
                                        screen.SetEmptyInventorySlot(slot.Key);
                                    }
                                }
                                else
                                {
                                    screen.SetEmptyInventorySlot(slot.Key);
                                }
                            }
                            else
                            {
                                screen.SetInventorySlotState(slot.Key, slot.Item.IconKey, slot.Item.Count, slot.Item.Slots);
                                screen.SetControlVisibility(slot.Key, true);
                            }
                        }

                        // This page needs _selectedSlot holding an item; its icon, name and the
                        // text from GetItemDescription head the panel.
                        screen.SetInventorySlotState("ITEMDETAILICON", _selectedSlot.Item.IconKey, _selectedSlot.Item.Count, _selectedSlot.Item.Slots);
                        screen.SetControlText("ITEMNAME", _selectedSlot.Item.Name);
                        screen.SetControlText("ITEMTYPE", GetItemDescription(_selectedSlot.Item));
                        // Use is hidden by default and shown again only for MANA and HEAL items
                        // below; Drop is shown for everything except buffs and is labelled "Drop"
                        // here because the QUEST case may rename it.
                        screen.SetControlVisibility("USE_BUTTON", false);
                        screen.SetControlVisibility("USE_BUTTONTEXT", false);
                        screen.SetControlVisibility("DROP_BUTTON", (_selectedSlot.Item.EquipSlots != "BUFF"));
                        screen.SetControlVisibility("DROP_BUTTONTEXT", (_selectedSlot.Item.EquipSlots != "BUFF"));
                        screen.SetControlText("DROP_BUTTONTEXT", "Drop");
                        // EquipSlots holds either the slot keys an item fits, joined by "-", or a
                        // category such as "SLOT", "MANA", "HEAL", "QUEST" or "."; it chooses the
                        // two spec rows. A shield in a hand slot shows MaxDamage as armor instead
                        // of a damage range.
                        switch (_selectedSlot.Item.EquipSlots)
                        {
                            case "LEFTHAND-RIGHTHAND":
                            case "RIGHTHAND":
                            case "LEFTHAND":
                                if (_selectedSlot.Item.ItemType == "shield")
                                {
                                    screen.SetControlText("ITEMSPEC_ROW1", _selectedSlot.Item.MaxDamage.ToString() + " Armor.");
                                    screen.SetControlText("ITEMSPEC_ROW2", string.Empty);
                                }
                                else
                                {
                                    screen.SetControlText("ITEMSPEC_ROW1", _selectedSlot.Item.MinDamage.ToString() + " - " + _selectedSlot.Item.MaxDamage.ToString() + " Damage.");
                                    screen.SetControlText("ITEMSPEC_ROW2", (_selectedSlot.Item.Frequency / DEFAULT_VIEW_HEIGHT).ToString("0.0") + "s Cooldown.");
                                }
                                break;

                            case "SLOT":
                                // For socket items EffectDescription is a format string whose {0}
                                // receives MaxDamage, so "+{0} fire damage" with 4 gives "+4 fire
                                // damage".
                                screen.SetControlText("ITEMSPEC_ROW1", string.Format(_selectedSlot.Item.EffectDescription, _selectedSlot.Item.MaxDamage));
                                screen.SetControlText("ITEMSPEC_ROW2", "Drag on item with free slot to upgrade.");
                                break;

                            case "HEAD":
                            case "NECK":
                            case "BODY":
                            case "LEGS":
                            case "FEET":
                            case "LEFTRING":
                            case "LEFTRING-RIGHTRING":
                            case "BUFF":
                                if (_selectedSlot.Item.EquipSlots == "BUFF")
                                {
                                    screen.SetControlText("ITEMSPEC_ROW1", "Magical effect.");
                                }
                                else
                                {
                                    screen.SetControlText("ITEMSPEC_ROW1", _selectedSlot.Item.MaxDamage.ToString("#,##0") + " Armor.");
                                }
                                screen.SetControlText("ITEMSPEC_ROW2", string.Empty);
                                break;

                            case "MANA":
                                // Consumables show their MinDamage to MaxDamage range as the
                                // restore amount and are the only items that get the Use button.
                                screen.SetControlText("ITEMSPEC_ROW1", "Restore from " + _selectedSlot.Item.MinDamage.ToString() + " to " + _selectedSlot.Item.MaxDamage.ToString() + " Mana.");
                                screen.SetControlText("ITEMSPEC_ROW2", string.Empty);
                                screen.SetControlVisibility("USE_BUTTON", true);
                                screen.SetControlVisibility("USE_BUTTONTEXT", true);
                                break;

                            case "HEAL":
                                screen.SetControlText("ITEMSPEC_ROW1", "Heal from " + _selectedSlot.Item.MinDamage.ToString() + " to " + _selectedSlot.Item.MaxDamage.ToString() + " Damage.");
                                screen.SetControlText("ITEMSPEC_ROW2", string.Empty);
                                screen.SetControlVisibility("USE_BUTTON", true);
                                screen.SetControlVisibility("USE_BUTTONTEXT", true);
                                break;

                            case ".":
                                // In this category "|" in the effect text marks line breaks.
                                screen.SetControlText("ITEMSPEC_ROW1", _selectedSlot.Item.EffectDescription.Replace("|", Environment.NewLine));
                                screen.SetControlText("ITEMSPEC_ROW2", string.Empty);
                                break;
                            case "QUEST":
                                screen.SetControlText("ITEMSPEC_ROW1", _selectedSlot.Item.EffectDescription);
                                // A quest item whose quest is already running or completed can no
                                // longer be dropped; otherwise the Drop button is relabelled
                                // "Accept" for the quest it starts.
                                if (_Hero.QuestRunningOrCompleted(_selectedSlot.Item.EffectKey))
                                {
                                    screen.SetControlText("ITEMSPEC_ROW2", string.Empty);
                                    screen.SetControlVisibility("DROP_BUTTON", false);
                                    screen.SetControlVisibility("DROP_BUTTONTEXT", false);
                                }
                                else
                                {
                                    screen.SetControlText("ITEMSPEC_ROW2", "This item begins a quest.");
                                    screen.SetControlText("DROP_BUTTONTEXT", "Accept");
                                }
                                break;
                        }

                        // All socket rows are hidden first, then one row per socket is shown with
                        // a used or empty icon; an item without sockets leaves every row hidden. A
                        // filled socket shows its tint and GetDisplayValue text, an empty one
                        // white "Empty Slot".
                        screen.SetWildcardControlVisibility("EMPTYSLOT", false);
                        if (_selectedSlot.Item.Slots != null)
                        {
                            for (Int32 i = 0; i < _selectedSlot.Item.Slots.Length; i++)
                            {
                                screen.SetWildcardControlVisibility("EMPTYSLOT" + i.ToString(), true);
                                if (_selectedSlot.Item.Slots[i] != null)
                                {
                                    screen.SetControlFrame("EMPTYSLOT" + i.ToString() + "_ICON", "used_weapon_slot");
                                    screen.SetControlTint("EMPTYSLOT" + i.ToString() + "_DESC", _selectedSlot.Item.Slots[i].EffectTint);
                                    screen.SetControlText("EMPTYSLOT" + i.ToString() + "_DESC", _selectedSlot.Item.Slots[i].GetDisplayValue());
                                }
                                else
                                {
                                    screen.SetControlFrame("EMPTYSLOT" + i.ToString() + "_ICON", "empty_weapon_slot");
                                    screen.SetControlTint("EMPTYSLOT" + i.ToString() + "_DESC", Color.White);
                                    screen.SetControlText("EMPTYSLOT" + i.ToString() + "_DESC", "Empty Slot");
                                }
                            }
                        }
                    } break;
            }
        }

        private string GetItemDescription(InventoryItem item)
        {
            // Builds a prefix of level and handedness in front of the item's description:
            // ItemLevel 5, Hands 2 and description "sword" give "Level 5 two handed sword". Level
            // 0 and Hands 0 add nothing.
            string pretext = string.Empty;

            if (item.ItemLevel != 0)
            {
                pretext += "Level " + item.ItemLevel.ToString() + " ";
            }

            if (item.Hands != 0)
            {
                // A one-handed item names the hand only when EquipSlots is exactly one hand, so
                // "LEFTHAND-RIGHTHAND" reads "one handed". Any Hands value other than 0 or 1 reads
                // as two handed.
                if (item.Hands == 1)
                {
                    if (item.EquipSlots == "LEFTHAND")
                    {
                        pretext += "Left handed ";
                    }
                    else if (item.EquipSlots == "RIGHTHAND")
                    {
                        pretext += "Right handed ";
                    }
                    else
                    {
                        pretext += "one handed ";
                    }
                }
                else
                {
                    pretext += "two handed ";
                }
            }

            return pretext + item.Description;
        }

        private void SetStatText(Screen screen, string basecontrolkey, float basevalue, float fullvalue, string unit)
        {
            // The value control always shows the full value; the _BUFF control shows the
            // difference from the base value, green when positive, red when negative, and is
            // hidden when there is none. Base 10 and full 13 give "13" and a green "(+3)"; full 8
            // gives "8" and a red "(-2)", the minus coming from the number format. Fractional
            // stats keep up to two decimals, e.g. "12.5%".
            screen.SetControlText(basecontrolkey + "_VALUE", fullvalue.ToString("#,##0.##") + unit);
            if (fullvalue - basevalue > 0)
            {
                screen.SetControlTint(basecontrolkey + "_BUFF", new Color(100, 255, 100));
                screen.SetControlText(basecontrolkey + "_BUFF", "(+" + (fullvalue - basevalue).ToString("#,##0.##") + unit + ")");
            }
            else if (fullvalue - basevalue < 0)
            {
                screen.SetControlTint(basecontrolkey + "_BUFF", new Color(255, 100, 100));
                screen.SetControlText(basecontrolkey + "_BUFF", "(" + (fullvalue - basevalue).ToString("#,##0.##") + unit + ")");
            }

            screen.SetControlVisibility(basecontrolkey + "_BUFF", (fullvalue - basevalue) != 0);
        }
        #endregion

        #region Game methods
        /// <summary>
        /// Pickup an item to inventory.
        /// </summary>
        /// <param name="item">Item to pickup</param>
        /// <returns>True if item is pickedup and stored in inventory</returns>
        private Boolean Pickup(InventoryItem item)
        {
            // A null item is refused with false.
            if (item == null)
            {
                return false;
            }

            // Items with EquipSlots "magic" are never stored: reading one sets KnownsMagic,
            // appends its EffectKey to the KnownRunes string that PrepareRunes later searches,
            // refreshes the status and shows the magic message. It still counts as picked up.
            if (item.EquipSlots == "magic")
            {
                AddMessage("You read all '" + item.Name + "'...");
                _Hero.KnownsMagic = true;
                _Hero.KnownRunes += item.EffectKey;
                UpdatePlayerStatus();

                ShowMessage("magic_known");
                return true;
            }

            // A stackable item first adds its Count to any existing stack with the same ItemKey,
            // before an empty slot is used.
            if (item.Stackable)
            {
                // Only the first stack with the same ItemKey grows, by the picked-up Count; that
                // slot's EffectKey is then passed to RefreshQuestsStatus.
                foreach (InventorySlot slot in _Hero.Inventory)
                {
                    if (slot.Item != null)
                    {
                        if (slot.Item.ItemKey == item.ItemKey)
                        {
                            slot.Item.Count = slot.Item.Count + item.Count;
                            RefreshQuestsStatus(slot.Item.EffectKey);
                            return true;
                        }
                    }
                }
            }

            // Otherwise a Clone of the item goes into the first empty bag slot. Returns false when
            // every slot is full, leaving the item with the caller.
            foreach (InventorySlot slot in _Hero.Inventory)
            {
                if (slot.Item == null)
                {
                    slot.Item = item.Clone();
                    RefreshQuestsStatus(slot.Item.EffectKey);
                    return true;
                }
            }
            return false;
        }

        private void Use(InventorySlot slot)
        {
            // MANA and HEAL items restore an amount drawn from the random generator with MinDamage
            // and MaxDamage as bounds; any other item is only consumed.
            switch (slot.Item.EquipSlots)
            {
                case "MANA":
                    _Hero.RecoverMana(_randomGenerator.Next(slot.Item.MinDamage, slot.Item.MaxDamage));
                    break;

                case "HEAL":
                    _Hero.RecoverHealth(_randomGenerator.Next(slot.Item.MinDamage, slot.Item.MaxDamage));
                    break;
            }

            // One unit is used per call, and the slot is emptied once the stack reaches zero or
            // less.
            slot.Item.Count--;
            if (slot.Item.Count <= 0)
            {
                slot.Item = null;
            }

            // The inventory screen is re-activated only while the detail view is open, so using an
            // item in another game state does not switch screens.
            if (_gameState == GameState.PlayerDetail)
            {
                _viewPortManager.ActivateScreen("inventory");
            }
        }

        private void Drop(InventorySlot slot)
        {
            // Null or empty slots are ignored. The item is cloned before the slot is cleared, so
            // the world entity gets the copy while the slot becomes empty; the inventory screen is
            // then re-activated to show the change.
            if ((slot == null) || (slot.Item == null))
            {
                return;
            }

            InventoryItem itemtodrop = slot.Item.Clone();
            slot.Item = null;

            Drop(itemtodrop);
            _viewPortManager.ActivateScreen("inventory");
        }

        private void Drop(InventoryItem item)
        {
            // elevation starts as a small random lift in [0, 0.1), which is kept when the item
            // lands on flat ground.
            Single offsetx = 0f;
            Single offsetz = 0f;
            Single elevation = (Single)(_randomGenerator.NextDouble() / 10d);

            // The entity takes the item's map model and source key; a specific texture is loaded
            // from Models/art/ only when the asset manager does not hold it yet.
            TileEntity facingtile = _playerEntity.GetFacingTile(50f, _currentLevel);
            TDEntity itementity = GetDefaultItemEntity(item.MapEntity);
            itementity.SetSourceKey(item.ItemKey);
            if (item.SpecificTexture.Length != 0)
            {
                itementity.SpecificTexture = item.SpecificTexture;
                if (!_assetManager.Textures.ContainsKey(item.SpecificTexture))
                {
                    _assetManager.LoadNow(@"Models/art/", item.SpecificTexture);
                }
            }

            // The tile 50 units ahead decides placement: on a slide or stairs tile the item is set
            // at elevation 19.7 at the tile position offset by -25 on both axes, the tile's
            // Position.Y serving as world Z; on other non-wall tiles it lands 25 units ahead of
            // the player along Direction; with no tile or a wall, 75 units ahead.
            if ((facingtile != null) && (facingtile.TileType != TileBlockType.Wall))
            {
                if ((facingtile.TileType == TileBlockType.Slide) || (facingtile.TileType == TileBlockType.Stairs))
                {
                    elevation = 19.7f;
                    itementity.Position = new Vector3(facingtile.Position.X - 25f, elevation, facingtile.Position.Y - 25f);
                }
                else
                {
                    offsetx = (Single)Math.Cos(_playerEntity.Direction) * 25f;
                    offsetz = (Single)Math.Sin(_playerEntity.Direction) * 25f;
                    itementity.Position = new Vector3(_playerEntity.Position.X + offsetx, elevation, _playerEntity.Position.Z + offsetz);
                }
            }
            else
            {
                offsetx = (Single)Math.Cos(_playerEntity.Direction) * 75f;
                offsetz = (Single)Math.Sin(_playerEntity.Direction) * 75f;
                itementity.Position = new Vector3(_playerEntity.Position.X + offsetx, elevation, _playerEntity.Position.Z + offsetz);
            }

            // Facing is randomised in [0, 6.3) radians, about one full turn, and the item is
            // attached to the entity as its carried package.
            itementity.Direction = (Single)(_randomGenerator.NextDouble() * 6.3f);
            itementity.SetCarriedPackage(item);

            // The entity's model is loaded here when missing, before the entity is added to the
            // game.
            if (!_assetManager.Models.ContainsKey(itementity.ModelKey))
            {
                _assetManager.LoadNowModel(@"Models/" + itementity.ModelKey);
            }

            PlayItemEquipAndDropSound(item);
            AddEntityToGame(itementity);
        }

        /// <summary>
        /// Called when screen controls have been swaped.
        /// </summary>
        private void OnInventoryDropCompleted(Control source, Control destination)
        {
            // A drag that ends on no control only needs the screen rebuilt, so the controls again
            // match the unchanged slots.
            if (destination == null)
            {
                SetupDetailScreen(_viewPortManager.ActiveScreen);
                return;
            }

            // Control keys double as slot keys, so each side is looked up across both bag and
            // equipment. An empty source, a non-slot target or the same slot ends the call without
            // a refresh.
            InventorySlot sourceslot = InventoryHelper.GetSlot(source.Key, _Hero.Inventory, _Hero.Equipment);
            InventorySlot destinationslot = InventoryHelper.GetSlot(destination.Key, _Hero.Inventory, _Hero.Equipment);
            if ((sourceslot == null) || (sourceslot.Item == null) || (destinationslot == null) || (sourceslot.Key == destinationslot.Key))
            {
                return;
            }
            
            // A socket item ("SLOT") dropped on an item with sockets fills the first empty one,
            // using MaxDamage as value and the raw EffectValueDisplay, and the socket item is
            // consumed. This runs before GoesOnRightSlot, so it works on items in the bag as well
            // as worn ones; if every socket is taken, handling falls through to the move or swap
            // below.
            if ((sourceslot.Item.EquipSlots == "SLOT") && (destinationslot.Item != null) && (destinationslot.Item.Slots != null) && (destinationslot.Item.Slots.Length != 0))
            {
                Int32 i = 0;
                for (; i < destinationslot.Item.Slots.Length; i++)
                {
                    if (destinationslot.Item.Slots[i] == null)
                    {
                        break;
                    }
                }

                if (i < destinationslot.Item.Slots.Length)
                {
                    destinationslot.Item.Slots[i] = new Slot() { Key = sourceslot.Item.EffectKey, EffectTint = sourceslot.Item.EffectTintColor, Value = sourceslot.Item.MaxDamage, ValueDescription = sourceslot.Item.EffectDescription, ValueDisplay = sourceslot.Item.EffectValueDisplay };
                    sourceslot.Item = null;
                    _soundManager.PlayFX("hammer");

                    SetupDetailScreen(_viewPortManager.ActiveScreen);
                    UpdatePlayerStatus();
                    return;
                }
            }

            // Moves onto equipment must fit the item's EquipSlots; a bag slot accepts anything.
            if (!GoesOnRightSlot(destinationslot.Key, sourceslot.Item.EquipSlots))
            {
                return;
            }

            // Two stacks of the same stackable item merge into the destination, and the source
            // slot empties.
            if (sourceslot.Item.Stackable && destinationslot.Item != null && destinationslot.Item.Stackable 
                    && destinationslot.Item.ItemKey == sourceslot.Item.ItemKey)
            {
                destinationslot.Item.Count += sourceslot.Item.Count;
                sourceslot.Item = null;

                PlayItemEquipAndDropSound(destinationslot.Item);

                SetupDetailScreen(_viewPortManager.ActiveScreen);
                UpdatePlayerStatus();
                return;
            }

            // Exchange items !
            InventoryItem sourceitem = sourceslot.Item.Clone();
            InventoryItem destinationitem = null;
            if (destinationslot.Item != null)
            {
                destinationitem = destinationslot.Item.Clone();
            }

            // Both items were cloned before swapping, so an empty destination simply moves the
            // source item and leaves the source slot null.
            sourceslot.Item = destinationitem;
            destinationslot.Item = sourceitem;

            // Equipping a two-handed weapon in the right hand sends the left-hand item to the
            // first free bag slot by calling this handler again with the matching screen controls,
            // which takes the plain move path and refreshes the screen itself. Equipping the left
            // hand does the same for a right-hand item whose Hands is not 1.
            if ((sourceitem.Hands == 2) && (destinationslot.Key == "RIGHTHAND"))
            {
                InventorySlot leftslot = InventoryHelper.GetSlot("LEFTHAND", null, _Hero.Equipment);
                if (leftslot.Item != null)
                {
                    String freeslot = InventoryHelper.GetFirstFreeSlot(_Hero.Inventory);
                    if (freeslot != string.Empty)
                    {
                        OnInventoryDropCompleted(_viewPortManager.ActiveScreen.GetControl(leftslot.Key), _viewPortManager.ActiveScreen.GetControl(freeslot));
                    }
                    else
                    {
                        leftslot.Item = null;    // oups - but ok
                    }
                }
            }
            else if (destinationslot.Key == "LEFTHAND")
            {
                InventorySlot rightslot = InventoryHelper.GetSlot("RIGHTHAND", null, _Hero.Equipment);
                if (rightslot.Item != null && rightslot.Item.Hands != 1)
                {
                    String freeslot = InventoryHelper.GetFirstFreeSlot(_Hero.Inventory);
                    if (freeslot != string.Empty)
                    {
                        OnInventoryDropCompleted(_viewPortManager.ActiveScreen.GetControl(rightslot.Key), _viewPortManager.ActiveScreen.GetControl(freeslot));
                    }
                    else
                    {
                        rightslot.Item = null;    // oups - but ok
                    }
                }
            }

            // The final refresh and UpdatePlayerStatus bring screen and stats in line with the new
            // equipment.
            PlayItemEquipAndDropSound(destinationslot.Item);

            SetupDetailScreen(_viewPortManager.ActiveScreen);
            UpdatePlayerStatus();
        }

        private Boolean GoesOnRightSlot(String destination, String slottype)
        {
            // Keys starting with "INV" are bag slots and take any item. An equipment key must
            // appear inside the item's EquipSlots text: "LEFTRING" fits "LEFTRING-RIGHTRING",
            // while "HEAD" does not fit "BODY".
            if (destination.IndexOf("INV") == 0)
            {
                return true;
            }
            return (slottype.IndexOf(destination) != -1);
        }

        private Boolean UpgradeWeapon(InventoryItem upgrade, InventoryItem weapon)
        {
            // Fills the weapon's first empty socket from the upgrade item and returns true; false
            // when the weapon has no sockets or all are taken. Unlike the drag path in
            // OnInventoryDropCompleted, this uses MinDamage as value, substitutes it for "{0}" in
            // the display text and sets the socket icon.
            if ((weapon.Slots == null) || (weapon.Slots.Length == 0))
            {
                return false;
            }

            for (Int32 i = 0; i < weapon.Slots.Length; i++)
            {
                if (weapon.Slots[i] == null)
                {
                    weapon.Slots[i] = new Slot() { Key = upgrade.EffectKey, Icon = upgrade.IconKey, Value = upgrade.MinDamage, ValueDisplay = upgrade.EffectValueDisplay.Replace("{0}", upgrade.MinDamage.ToString()), ValueDescription = upgrade.EffectDescription, EffectTint = upgrade.EffectTintColor };
                    UpdatePlayerStatus();
                    return true;
                }
            }

            return false;
        }

        private void PrepareRunes()
        {
            // Clears the casting state and any "_TEMPORARY" controls, then puts both effect
            // circles back at their start positions at full opacity.
            _magicCasting.Reset();
            _viewPortManager.ActiveScreen.RemoveWildcardControl("_TEMPORARY");

            _viewPortManager.ActiveScreen.SetControlPosition("RUNE_EFFECT_CIRCLE", new Vector2(773f, 462f));
            _viewPortManager.ActiveScreen.SetControlPosition("RUNE_EFFECT_CIRCLE_ALT", new Vector2(1f, 3f));
            _viewPortManager.ActiveScreen.SetControlAlpha("RUNE_EFFECT_CIRCLE", 1f);
            _viewPortManager.ActiveScreen.SetControlAlpha("RUNE_EFFECT_CIRCLE_ALT", 1f);

            // A control whose key contains "_RUNE" is shown only if the rest of its key occurs in
            // KnownRunes, so "FIRE_RUNE" becomes visible once Pickup has appended "FIRE". Because
            // this is a substring search, a name contained in another known name also shows.
            foreach (Control control in _viewPortManager.ActiveScreen.Controls)
            {
                if (control.Key.IndexOf("_RUNE") != -1)
                {
                    control.Visible = (_Hero.KnownRunes.IndexOf(control.Key.Replace("_RUNE", string.Empty)) != -1);
                    control.Alpha = 1f;
                }
            }
        }
        #endregion
    }
}
