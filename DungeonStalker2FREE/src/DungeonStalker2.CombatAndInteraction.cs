/*
 * Runs rune-based spell casting, magical and physical combat, mob death with loot, and NPC
 * dialogue with quest acceptance and completion. Rune taps feed _magicCasting and draw selection
 * markers and connecting beams on the active screen, while CastSelectedSpell charges mana and
 * spawns a magical-attack entity that carries its Spell as a tag. MagicAttack and Attack compute a
 * Damage through Combat and hand it to DamageEntity, which subtracts health on a hit, calls
 * MobDeath at zero or below, and always shows a floating damage sprite. StartInteraction picks the
 * Actor and opens the interaction screen, UpdateInteraction fills up to three question slots
 * filtered by QuestionIsValid, and LeaveInteraction restores the HUD and checks quest completion.
 * These methods share _currentActor, _currentInteraction, _gameState and the active screen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input.Touch;
using System.Linq;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.NPC;
using Sylelin.Phone.XNA.Game.RPG;
using Sylelin.Phone.XNA.Game.Helpers;

namespace DungeonStalker2FREE
{
    public partial class DungeonStalker2 : Game
    {
        /// <summary>
        /// Takes the key of a tapped rune control, which ends in "_RUNE"; the suffix is stripped
        /// before AddRune and added back later to find the rune controls again.
        /// </summary>
        private void HandleRuneSelection(string runekey)
        {
            if(string.IsNullOrEmpty(runekey))
                return;

            // When AddRune refuses the rune, nothing is drawn and no spell check runs.
            if (!_magicCasting.AddRune(runekey.Replace("_RUNE", string.Empty)))
                return;

            // Both selection markers are placed at the rune control's position shifted by 28 on
            // each axis, so they overlap exactly.
            var xpos = _viewPortManager.ActiveScreen.GetControl(runekey).Position.X + 28.0f;
            var ypos = _viewPortManager.ActiveScreen.GetControl(runekey).Position.Y + 28.0f;
            var cloneSelection = _viewPortManager.ActiveScreen.GetControl("SELECTION_TEMPLATE").Clone();
            var cloneSelectionAlt =
                _viewPortManager.ActiveScreen.GetControl("SELECTION_TEMPLATE_ALT").Clone();
            // Each clone gets a key made of a random number from 0 to 999 followed by
            // "_TEMPORARY".
            cloneSelection.Key = _randomGenerator.Next(0, 1000) + "_TEMPORARY";
            cloneSelectionAlt.Key = _randomGenerator.Next(0, 1000) + "_TEMPORARY";
            cloneSelection.Position = cloneSelectionAlt.Position = new Vector2(xpos, ypos);
            cloneSelection.Visible = true;
            cloneSelectionAlt.Visible = true;
            _viewPortManager.ActiveScreen.Controls.Add(cloneSelection);
            _viewPortManager.ActiveScreen.Controls.Add(cloneSelectionAlt);

            //no beams for the first rune
            if (_magicCasting.RuneString.Length == 1)
                return;

            // From the second rune on, CheckIfItsImpossible is asked about the current sequence
            // against _availableSpells; when it returns true the cast ends here with Done set and
            // the looping sound stopped, so no beam is drawn for that rune.
            if(_magicCasting.CheckIfItsImpossible(_availableSpells))
            {
                AddMessage("You mumble some meaningless words...");
                _magicCasting.Done = true;
                _soundManager.StopLooping();
                return;
            }

            //beam between previous rune and new rune                               
            var cloneBeam = _viewPortManager.ActiveScreen.GetControl("BEAM_TEMPLATE").Clone();
            cloneBeam.Key = _randomGenerator.Next(0, 1000) + "_TEMPORARY";
            // The previous and latest runes are looked up by adding "_RUNE" back to the keys
            // _magicCasting holds.
            var prev = _viewPortManager.ActiveScreen.GetControl(_magicCasting.PreviousLastRune + "_RUNE");
            var last = _viewPortManager.ActiveScreen.GetControl(_magicCasting.LastRune + "_RUNE");
            // The beam starts at the previous rune shifted by 28 across and 16 down, then moves 36
            // right when the new rune lies to the right or 116 left when it lies to the left. For
            // example, prev at (100,200) and last at (200,200) gives (164,216) and keeps the
            // template's horizontal frame.
            float xbeampos = prev.Position.X + 28.0f;
            float ybeampos = prev.Position.Y + 16.0f;
            if(prev.Position.X < last.Position.X)
                xbeampos += 36.0f;
            else if (prev.Position.X > last.Position.X)
                xbeampos -= 116.0f;
            // When the rows differ, the beam moves 61 up or 48 down and 12 left, and the frame is
            // chosen: vertical for the same column, "diagonal_right" when the new rune is both
            // up-left or both down-right, and the "_rev" frame for the other two diagonals, which
            // also shifts 6 further left.
            if(prev.Position.Y != last.Position.Y)
            {
                if (last.Position.Y < prev.Position.Y)
                    ybeampos -= 61.0f;
                else ybeampos += 48.0f;

                xbeampos -= 12.0f;

                if (prev.Position.X == last.Position.X)
                {
                    cloneBeam.Frames[0] = "selection_beam_vertical";
                }
                else if((last.Position.Y < prev.Position.Y && last.Position.X < prev.Position.X) || (last.Position.Y > prev.Position.Y && last.Position.X > prev.Position.X))
                {
                    cloneBeam.Frames[0] = "diagonal_right_selection_beam";
                    // Both diagonal frames are raised by DEFAULT_VIEW_HEIGHT on top of the row
                    // adjustment.
                    ybeampos -= DEFAULT_VIEW_HEIGHT;
                }
                else
                {
                    cloneBeam.Frames[0] = "diagonal_right_selection_beam_rev";
                    ybeampos -= DEFAULT_VIEW_HEIGHT;
                    xbeampos -= 6.0f;
                }
            }
            cloneBeam.Position = new Vector2(xbeampos, ybeampos);
            cloneBeam.Visible = true;
            _viewPortManager.ActiveScreen.Controls.Add(cloneBeam);

            // Runs only after a beam has been added; its return value is not used here.
            _magicCasting.CheckIfIsASpell(_availableSpells);
        }

        private void CastSelectedSpell()
        {
            // A null spell means the selected runes match no available spell; the player goes back
            // to the HUD and normal play with no mana charged.
            var spell = _magicCasting.GetSpell(_availableSpells);
            _soundManager.StopLooping();
            if(spell == null)
            {
                _viewPortManager.ActivateScreen("main_hud");
                _gameState = GameState.Playing;
                return;
            }

            // EnoughMana both checks and deducts the cost, so it must run exactly once per cast;
            // on failure the method returns without changing the screen or game state.
            if (!EnoughMana(spell))
                return;

            // A spell name is added to CastedSpells only the first time it is cast, which is also
            // the only time the discovery message appears.
            if (!_Hero.CastedSpells.Contains(spell.Name))
            {
                AddMessage("You just discovered '" + spell.Name + "'!!");
                _Hero.CastedSpells.Add(spell.Name);
            }

            // The stock entity is cloned at the player's X and Z, the two ground coordinates of
            // the 3D position.
            var newentity = _assetManager.StockEntities[spell.EntityKey].Clone(new Vector2(_playerEntity.Position.X, _playerEntity.Position.Z), _randomGenerator, spell.EntityKey);
            newentity.Direction = _playerEntity.Direction;
            newentity.ExplosionEntityKey = spell.ExplosionEntityKey;            
            newentity.EntityType = TDEntityType.MagicalAttack;
            // The Spell stored as the tag is what the collision handling can read back to know
            // which spell hit.
            newentity.SetTag(spell);
            //we need to move the new entity in a place
            //where it will not collide with anyone
            newentity.MoveForward(2);
            AddEntityToGame(newentity);
        }

        /// <summary>
        /// Applies a spell's effect to the hero, chosen by EffectKey: "HEAL", "INFIRE", or any
        /// other key read as the name of a buff item.
        /// </summary>
        private void MagicUse(Spell spell)
        {
            Damage spelldamage;
            float health;

            switch (spell.EffectKey)
            {
                case "HEAL":
                    // Healing reuses the magical attack formula with the hero's own stats, skills
                    // and level, and the amount is truncated to an int before being recovered.
                    spelldamage = Combat.MagicalAttack(spell, _Hero.Stats,
                                                           _Hero.Skills,
                                                           _randomGenerator,
                                                           _Hero.Level);
                    _Hero.RecoverHealth((int)spelldamage.Amount);
                    break;
                case "INFIRE":
                    // Refused below 30% health. Otherwise 60% of current health, rounded, moves to
                    // mana; for example health 85 loses 51, leaving 34, and 51 mana is recovered.
                    if (_Hero.Health.Percent < 30f)
                    {
                        AddMessage("Your health is too low");
                        return;
                    }
                    health = (float)Math.Round((_Hero.Health.Value * 0.6), 0);
                    _Hero.Health.Value -= health;
                    _Hero.RecoverMana((int)health);
                    break;
                default:
                    // An effect key that matches no game item makes the spell do nothing; mana has
                    // already been spent by then.
                    var item = InventoryHelper.GetInventoryListItem(_gameItems, spell.EffectKey);
                    if (item == null)
                        return;
                    //moves the current BUFFn till BUFF3
                    //then adds the new one to the BUFF0 slot
                    var buff0 = InventoryHelper.GetSlot("BUFF0", null, _Hero.Equipment);
                    var buff1 = InventoryHelper.GetSlot("BUFF1", null, _Hero.Equipment);
                    var buff2 = InventoryHelper.GetSlot("BUFF2", null, _Hero.Equipment);
                    var buff3 = InventoryHelper.GetSlot("BUFF3", null, _Hero.Equipment);
                    // The slots are copied from BUFF3 downward so each one is read before it is
                    // overwritten; whatever was in BUFF3 is lost.
                    buff3.Item = buff2.SafeItemClone();
                    buff2.Item = buff1.SafeItemClone();
                    buff1.Item = buff0.SafeItemClone();
                    // The new buff is cloned at the hero's level into BUFF0 and its Count is set
                    // to 60.
                    buff0.Item = item.CloneToLevel(_gameItems, _Hero.Level, _randomGenerator);
                    buff0.Item.Count = 60;
                    // UpdatePlayerStatus runs after the slots change so the new buff set is taken
                    // into account.
                    UpdatePlayerStatus();
                    break;

            }
        }

        /// <summary>
        /// Returns whether the hero can pay for the spell and, when true, takes the mana. The cost
        /// is ManaCost plus ManaCost times Level/50, rounded, then reduced by the "EFFC" skill
        /// percent; for example ManaCost 20 where Level/50 is 1 gives 40 before "EFFC".
        /// </summary>
        private bool EnoughMana(Spell spell)
        {
            float cost = (float)Math.Round(spell.ManaCost + (spell.ManaCost * (_Hero.Level / 50)), 0);
            cost = SkillsHelper.RemoveSkillPercent("EFFC", cost, _Hero.Skills);
            if (_Hero.Mana.Value < cost)
            {
                // When mana is short, one potion from the inventory slot whose item slot is "MANA"
                // is used automatically if the AutoManaPotion option is on, and the check is
                // repeated afterwards.
                InventorySlot s = InventoryHelper.GetInventorySlotByItemSlot(_Hero.Inventory, "MANA");
                if (s != null && _gameOptions.AutoManaPotion)
                {
                    AddMessage("You used " + s.Item.Name + ".");
                    Use(s);
                }
                if (_Hero.Mana.Value < cost)
                {
                    AddMessage("Not enough mana");
                    return false;
                }
            }
            // Mana is deducted only on success.
            _Hero.Mana.Value -= cost;
            return true;
        }

        /// <summary>
        /// A null target means the hero is the one hit: the attack uses no attacker stats and the
        /// map's BaseLevel as level, the hero's stats defend, and only a Hit reaches SufferDamage.
        /// Otherwise the hero casts at the target.
        /// </summary>
        private void MagicAttack(Spell spell, TDEntity target)
        {   
            Damage result = null;
            if (target == null)
            {
                //attack
                result = Combat.MagicalAttack(spell, null, null, _randomGenerator, _MapList[_Hero.MapIndex].BaseLevel);
                //defend
                result = Combat.MagicalDefend(result, spell, _Hero.Stats, _Hero.Skills, null, _randomGenerator);
                if (result.Result == CombatResultType.Hit)
                    SufferDamage(result);
            }
            else
            {
                //attack
                result = Combat.MagicalAttack(spell, _Hero.FullStats, _Hero.Skills, _randomGenerator, _Hero.Level);
                // At or below 30% health the "NEVER" skill percent is applied to the outgoing
                // amount.
                if (_Hero.Health.Percent <= 30f)
                    result.Amount = SkillsHelper.ApplySkillPercent("NEVER", result.Amount, _Hero.Skills);
                //defend
                result = Combat.MagicalDefend(result, spell, target.Stats, _Hero.Skills, null, _randomGenerator);
                // On a hit, a percent roll against "RETRI" refunds part of the spell's cost,
                // calculated as in EnoughMana but without the "EFFC" reduction, times the
                // secondary "RETRI" value as a percent.
                if (result.Result == CombatResultType.Hit && _randomGenerator.NextDouble() * 100 < SkillsHelper.GetSkillValue("RETRI", _Hero.Skills))
                {
                    float cost = (float)Math.Round(spell.ManaCost + (spell.ManaCost * (_Hero.Level / 50)), 0);
                    _Hero.RecoverMana((int)(cost * (SkillsHelper.GetSecondarySkillValue("RETRI", _Hero.Skills) / 100f)));
                }

                bool didEffect = false;
                // Next(0,100) gives 0 to 99 and the test is "<=", so EffectChance 10 succeeds on
                // 11 of 100 values and 100 always succeeds; 0 is skipped. The roll does not depend
                // on result.Result.
                if (spell.EffectChance != 0 && _randomGenerator.Next(0, 100) <= spell.EffectChance)
                {
                    switch (spell.EffectKey)
                    {
                        case "DAMAGE":
                            if (target.Stats.Strength != 0)
                                target.Stats.Strength /= 2;
                            didEffect = true;
                            break;
                        case "SPEED":
                            target.AttackDelay += 15;
                            didEffect = true;
                            break;
                        case "DEATH":
                            // "DEATH" sets the amount to the target's whole current health, which
                            // DamageEntity subtracts only if the result is a Hit.
                            result.Amount = target.Health.Value;
                            didEffect = true;
                            break;

                    }
                }
                // With Interval 0 the damage lands at once; otherwise a damage-over-time effect is
                // queued on the target with the computed amount, and no damage or display happens
                // here.
                if (spell.Interval == 0)
                    DamageEntity(result, target, didEffect);
                else
                    target.Effects.Add(new SkillEffect() { Amount = result.Amount, 
                                                                     Interval = spell.Interval,
                                                                     Effect = EffectType.DOT,
                                                                     TickCount = spell.TickCount});
            }
        }

        /// <summary>
        /// Returns the first available spell whose EntityKey equals the given key, or null when
        /// none matches.
        /// </summary>
        private Spell GetSpell(string entitykey)
        {
            foreach (Spell spell in _availableSpells)
                if (spell.EntityKey == entitykey)
                    return spell;
            return null;
        }

        /// <summary>
        /// Marks the entity dead, pays its gold and experience, plays its death sound scaled by
        /// distance from the player, and rolls for loot.
        /// </summary>
        private void MobDeath(TDEntity entity)
        {
            entity.State = TDAnimationState.Dead;
            _Hero.Gold += entity.GoldValue;
            _Hero.Experience += entity.ExperienceGain;

            if (entity.DeathSound != null)
                entity.DeathSound.Play(_soundManager, Vector3.Distance(_playerEntity.Position, entity.Position));

            // Named actors also show their ".DEATH" message, animate every tile whose TileKey
            // equals the actor name, and can complete a kill quest.
            if (entity.ActorName.Length != 0)
            {
                ShowMessage(entity.ActorName + ".DEATH");                        
                
                for (int t = 0; t < _currentLevel.Tiles.Length; t++)
                {
                    if (_currentLevel.Tiles[t].TileKey == entity.ActorName)
                    {
                        _currentLevel.Tiles[t].Animated = true;
                    }
                }
                RefreshQuestsStatusByKill(entity.ActorName);
            }

            // One roll from 0 to 99 serves both loot paths.
            var roll = _randomGenerator.Next(0, 100);
            // Entities with their own drop list never use the generic loot table, and here roll <
            // 40 gives a 40% chance when the table has entries; the item is scaled to the map's
            // BaseLevel.
            if (entity.DroppableItems == null || entity.DroppableItems.Length == 0)
            {
                // The generic loot table is used only for mobs with no drop list.
                if (roll < 40 && _lootTable.Count > 0)//40 is here to avoid too many loot
                {                    
                    //looting system... pick up a random item from the loot table.
                    var item = _gameItems[_lootTable[_randomGenerator.Next(0, _lootTable.Count)]].CloneToLevel(_gameItems, _MapList[_Hero.MapIndex].BaseLevel, _randomGenerator);
                    Drop(item);
                    AddMessage(item.Name + " drops.");
                }
                return;
            }
            // Example: chances [100, 30, 50] with roll 25 drop entry 0 (chance 100), then entry 1
            // (30 >= 25), then stop, so entry 2 is never checked.
            for (int i = 0; i < entity.DroppableItems.Length; i++)
            {
                // An item whose EquipSlots is "QUEST" is considered only while the quest named by
                // its EffectKey is running; every other item is always considered.
                if (!(InventoryHelper.GetInventoryListItem(_gameItems, entity.DroppableItems[i]).EquipSlots == "QUEST") || _Hero.QuestIsRunning(InventoryHelper.GetInventoryListItem(_gameItems, entity.DroppableItems[i]).EffectKey))
                {
                    // One roll is shared by every drop entry. The first entry that passes
                    // and whose chance is not 100 ends the loop, so at most one such item drops,
                    // while every chance-100 entry that comes before it also drops.
                    if (entity.DroppableChances[i] >= roll || entity.DroppableChances[i] == 100)
                    {
                        var item = InventoryHelper.GetInventoryListItem(_gameItems, entity.DroppableItems[i]).CloneToLevel(_gameItems, _MapList[_Hero.MapIndex].BaseLevel, _randomGenerator);
                        Drop(item);
                        AddMessage(item.Name + " drops.");
                        if (entity.DroppableChances[i] != 100)
                        {
                            break;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Performs a melee swing at the enemy the player faces. It returns null when there is no
        /// valid target or the final amount is 0; otherwise it applies the damage and returns it.
        /// </summary>
        private Damage Attack(InventoryItem mainweapon, InventoryItem offweapon)
        {
            float skillpercent = 0;
            int facing = _playerEntity.GetFacingEnemy(_Entities);
            // GetFacingEnemy gives -1 when nothing is faced; a faced entity must also be
            // untrashed, still alive, and of type Critter or None to be hit.
            if (facing != -1 && !_Entities.Entities[facing].Trashed && _Entities.Entities[facing].Health.Value > 0)
            {
                if (_Entities.Entities[facing].EntityType == TDEntityType.Critter || _Entities.Entities[facing].EntityType == TDEntityType.None)
                {
                    //attack
                    Damage result = Combat.PhysicalAttack(mainweapon, offweapon,_Hero.FullStats, _Hero.Skills, _randomGenerator);
                    // With mana exactly full, "PURE" adds its percent to the amount and rounds it;
                    // for example 40 with PURE 25 becomes 50.
                    if (_Hero.Mana.Value == _Hero.Mana.MaxValue)
                    {
                        skillpercent = SkillsHelper.GetSkillValue("PURE", _Hero.Skills);
                        if (skillpercent != 0f)
                        {
                            result.Amount += result.Amount * (skillpercent / 100f);
                            result.Amount = (float)Math.Round(result.Amount, 0);
                        }
                    }
                    if (_Hero.Health.Percent <= 30f)
                        result.Amount = SkillsHelper.ApplySkillPercent("NEVER", result.Amount, _Hero.Skills);
                    //defend
                    result = Combat.PhysicalDefend(result, null,
                                                           null,
                                                           _Entities.Entities[facing].Stats, _Hero.Skills, _Entities.Entities[facing].Effects,
                                                           _randomGenerator);
                    // On a hit, two-handed weapons roll "BATH" to heal a percentage of the hero's
                    // current health, not maximum, and one-handed weapons roll "PREC" to add a
                    // 3-tick damage-over-time effect at interval 80.
                    if (mainweapon != null && result.Result == CombatResultType.Hit)
                    {
                        if (mainweapon.Hands == 2)
                        {
                            if (_randomGenerator.NextDouble() * 100 < SkillsHelper.GetSkillValue("BATH", _Hero.Skills))
                            {
                                _Hero.RecoverHealth((int)(_Hero.Health.Value * (SkillsHelper.GetSecondarySkillValue("BATH", _Hero.Skills) / 100f)));
                            }
                        }
                        else if (mainweapon.Hands == 1)
                            if (_randomGenerator.NextDouble() * 100 < SkillsHelper.GetSkillValue("PREC", _Hero.Skills))
                            {
                                _Entities.Entities[facing].Effects.Add(new SkillEffect()
                                {
                                    Amount = result.Amount * (SkillsHelper.GetSecondarySkillValue("PREC", _Hero.Skills) / 100f),
                                    Interval = 80,
                                    Effect = EffectType.DOT,
                                    TickCount = 3
                                });
                            }
                    }
                    else if (result.Result == CombatResultType.Parry || result.Result == CombatResultType.Dodge)
                    {
                        // A parry or dodge against a two-handed weapon becomes a Hit when "UNSTO"
                        // is nonzero, at that percent of the amount; for example 60 with UNSTO 40
                        // lands 24.
                        if (mainweapon != null && mainweapon.Hands == 2)
                        {
                            skillpercent = SkillsHelper.GetSkillValue("UNSTO", _Hero.Skills);
                            if (skillpercent != 0f)
                            {
                                result.Result = CombatResultType.Hit;
                                result.Amount = result.Amount * (skillpercent / 100f);
                            }
                        }
                    }

                    // A zero amount, such as a miss, returns null before DamageEntity, so no
                    // damage sprite is shown for it.
                    if (result.Amount == 0)
                        return null;

                    DamageEntity(result, _Entities.Entities[facing], false);
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Health drops only on a Hit; at zero or below MobDeath runs, otherwise the target enters
        /// Suffer unless it is already attacking or suffering, and RelapseAttack is called. The
        /// damage display runs for every result.
        /// </summary>
        private void DamageEntity(Damage result, TDEntity target, bool fx)
        {
            if (result.Result == CombatResultType.Hit)
            {
                //damage!
                target.Health.Value -= result.Amount;
                if (target.Health.Value <= 0)
                {
                    MobDeath(target);
                }
                else
                {
                    if (target.State != TDAnimationState.Attack && target.State != TDAnimationState.Suffer)
                        target.State = TDAnimationState.Suffer;
                    target.RelapseAttack();
                }
            }
            //visual effect.                
            DisplayDamage(result, target, fx);
        }

        /// <summary>
        /// Clones the "attackblood" sprite for the target in its blood colour and writes the
        /// outcome on its first fire entity.
        /// </summary>
        private void DisplayDamage(Damage result, TDEntity target, bool isdot)
        {
            Sylelin.Phone.XNA.Game.Sprites.Entity damageentity = _assetManager.StockSprites["attackblood"].Clone(target, target.BloodColor);
            damageentity.FireEntities[0].SetParentModel(target);
            if (result.Result == CombatResultType.Hit)
            {
                // "#,##0" shows no decimals with thousands separators, so 1234.6 reads "1,235";
                // criticals are drawn at double scale and damage-over-time hits are tinted green.
                damageentity.FireEntities[0].Text = result.Amount.ToString("#,##0");
                if (result.Critical)
                    damageentity.FireEntities[0].Scale = 2f;
                if (isdot)
                    damageentity.FireEntities[0].Tint = new Color(10, 255, 10);
            }
            else
            {
                // Non-hits show the enum member name between asterisks, such as "*Dodge*".
                damageentity.FireEntities[0].Text = "*" + result.Result.ToString() + "*";
                damageentity.FireEntities[0].Tint = new Color(100, 255, 100);
            }
            _Sprites.Add(damageentity);
        }
            
        /// <summary>
        /// Handles taps only while "inventory_detail" is active; taps on other screens are ignored.
        /// </summary>
        private void OnUnhandledControlTap(object sender, EventArgs e)
        {
            var key = ((Control)sender).Key;
            switch (_viewPortManager.ActiveScreenKey)
            {
                case "inventory_detail":
                    if (key == "DROP_BUTTON")
                    {
                        // The same button drops the item when its label reads "Drop"; any other
                        // label makes it accept the quest named by the item's EffectKey.
                        if (_viewPortManager.ActiveScreen.GetControlText("DROP_BUTTONTEXT") == "Drop")
                            Drop(_selectedSlot);
                        else
                        {
                            //accepts the quest...                            
                            _Hero.AcceptQuest(_selectedSlot.Item.EffectKey);
                            _selectedQuest = QuestHelper.GetQuest(_Quests, _selectedSlot.Item.EffectKey);
                            // A quest with an ImmediateItem gives that item at once on acceptance.
                            if (_selectedQuest.ImmediateItem.Length != 0)
                            {
                                Pickup(InventoryHelper.GetItemByName(_selectedQuest.ImmediateItem, _gameItems));
                            }
                            _soundManager.PlayFX("quest");
                            _viewPortManager.ActivateScreen("quest_detail");
                        }
                    }
                    if (key == "USE_BUTTON")
                    {
                        Use(_selectedSlot);
                    }
                    break;
            }
        }

        /// <summary>
        /// Does nothing for a null npc. Otherwise the npc and the player face each other before the
        /// matching Actor is looked up.
        /// </summary>
        private void StartInteraction(TDEntity npc)
        {
            if (npc == null)
                return;

            npc.FaceEntity(_playerEntity);
            npc.State = TDAnimationState.Interacting;
            _playerEntity.Direction = GameMath.PointToPointAngle3(_playerEntity.Position, npc.Position);
            _playerEntity.UpdateView();
            foreach (Actor actor in _Actors)
            {
                // Actor names are compared without regard to case, and the first match wins.
                if (npc.ActorName.ToLower() == actor.Name.ToLower())
                {
                    _currentActor = actor;
                    break;
                }
            }
            // Without a matching Actor the interaction screen is never opened.
            if (_currentActor == null)
                return;
            _soundManager.PlayFX("trumpet", 1, -0.5f, 0);
            var iscreen = _viewPortManager.GetScreen("interaction");
            iscreen.SetControlText("ACTOR_NAME", _currentActor.GetFixedName());
            // The quest labels start hidden and are shown only when UpdateInteraction accepts a
            // quest.
            iscreen.SetControlAlpha("QUEST_ACCEPTED", 0);
            iscreen.SetControlAlpha("QUEST_NAME", 0);
            iscreen.SetControlAlpha("TOPFADE", 0.7f);
            iscreen.SetControlAlpha("BOTTOMFADE", 0.7f);
            UpdateInteraction(_currentActor.Welcome, iscreen, true);
            _viewPortManager.ActivateScreen("interaction");
            _gameState = GameState.Interacting;
        }

        /// <summary>
        /// Shows one step of a conversation. A null interaction ends the conversation with an empty
        /// quest key, so RefreshQuestsStatus does nothing.
        /// </summary>
        private void UpdateInteraction(Interaction interaction, Screen interactionscreen, bool isfirst)
        {
            _currentInteraction = interaction;
            if (_currentInteraction == null)
            {
                LeaveInteraction(string.Empty);
                return;
            }
            if (interaction.AcceptQuest.Length != 0)
            {
                // When the quest is already running, the conversation closes with that quest key,
                // which lets RefreshQuestsStatus cash it in.
                if (_Hero.QuestIsRunning(interaction.AcceptQuest))
                {
                    LeaveInteraction(interaction.AcceptQuest);
                    return;
                }
                _Hero.AcceptQuest(interaction.AcceptQuest);
                var questAccepted = QuestHelper.GetQuest(_Quests, interaction.AcceptQuest);
                if (questAccepted.ImmediateItem.Length != 0)
                {
                    Pickup(InventoryHelper.GetItemByName(questAccepted.ImmediateItem, _gameItems));
                }

                // After accepting a quest, all dialogue texts are cleared so only the quest title
                // and accepted label show, and _currentInteraction becomes null.
                interactionscreen.SetControlText("ACTOR_NAME", string.Empty);
                interactionscreen.SetControlText("QUESTION1", string.Empty);
                interactionscreen.SetControlText("QUESTION2", string.Empty);
                interactionscreen.SetControlText("QUESTION3", string.Empty);
                interactionscreen.SetControlText("ACTOR_TEXT", string.Empty);
                interactionscreen.SetControlText("QUEST_NAME", QuestHelper.GetQuest(_Quests, interaction.AcceptQuest).Title);                
                interactionscreen.SetControlAlpha("QUEST_ACCEPTED", 1);
                interactionscreen.SetControlAlpha("QUEST_NAME", 1);
                _currentInteraction = null;
                _soundManager.PlayFX("quest");
                return;
            }
            // A "|" in the dialogue text marks a line break.
            interactionscreen.SetControlText("ACTOR_TEXT", _currentInteraction.Text.Replace("|", "\r\n"));
            _soundManager.PlayFX("quest_writing");
            // i is the next free question slot number, starting at 1, and only valid questions
            // take a slot.
            int i = 1;
            if (_currentInteraction.Questions != null && _currentInteraction.Questions.Count != 0)
            {
                foreach (PlayerQuestion q  in _currentInteraction.Questions)
                {
                    if (QuestionIsValid(q))
                    {
                        interactionscreen.SetControlText("QUESTION" + i, i + ". " + q.Text);
                        i++;
                    }
                }
            }
            // With no valid question, later steps offer "Lets start from the beginning..." and
            // then "Leave."; the first step offers only "Leave." in slot 1.
            if (i == 1)
            {
                if (!isfirst)
                {
                    interactionscreen.SetControlText("QUESTION" + i, i + ". Lets start from the beginning...");
                    i++;
                }
                interactionscreen.SetControlText("QUESTION" + i, i + ". Leave.");
                i++;
            }
            // Empty slots up to QUESTION3 are cleared; for example two valid questions fill slots
            // 1 and 2 and blank slot 3.
            for (; i < 4; i++)
                interactionscreen.SetControlText("QUESTION" + i, string.Empty);
        }

        /// <summary>
        /// Decides whether a question is shown. The three hide fields use substring matching, so a
        /// single field can list several quest keys.
        /// </summary>
        private bool QuestionIsValid(PlayerQuestion question)
        {
            // Hidden unless some completed quest's key occurs in HideOnUndoneQuest.
            if (question.HideOnUndoneQuest.Length != 0)
            {
                bool success = true;
                foreach (string s in _Hero.CompletedQuests)
                {
                    if (question.HideOnUndoneQuest.IndexOf(s) != -1)
                    {
                        success = false;
                        break;
                    }
                }
                if (success)
                    return false;
            }
            // Hidden when any running quest's key occurs in HideOnRunningQuest.
            if (question.HideOnRunningQuest.Length != 0)
            {
                bool success = false;
                foreach (RunningQuest s in _Hero.Quests)
                {
                    if (question.HideOnRunningQuest.IndexOf(s.Key) != -1)
                    {
                        success = true;
                        break;
                    }
                }
                if (success)
                    return false;
            }

            // Hidden when any completed quest's key occurs in HideOnCompletedQuest.
            if (question.HideOnCompletedQuest.Length != 0)
            {
                bool success = false;
                foreach (string s in _Hero.CompletedQuests)
                {
                    if (question.HideOnCompletedQuest.IndexOf(s) != -1)
                    {
                        success = true;
                        break;
                    }
                }
                if (success)
                    return false;
            }
            // A question that passes the hide filters is then tested by its Condition; conditions
            // not listed here always pass.
            switch (question.Condition)
            {
                case ConditionType.QuestRunning:
                    return _Hero.QuestIsRunning(question.StringValue);
                case ConditionType.QuestCompleted:
                    return _Hero.QuestIsCompleted(question.StringValue);
                case ConditionType.QuestNotDone:
                    return !_Hero.QuestRunningOrCompleted(question.StringValue);
                case ConditionType.CashQuest:
                    // Cash-in questions are checked against the actor currently being talked to,
                    // so _currentActor must be set.
                    return _Hero.QuestCanBeCashedIn(QuestHelper.GetQuest(_Quests, question.StringValue), _currentActor.Name);
                case ConditionType.IsLevel:
                    return _Hero.Level >= question.IntValue;
                case ConditionType.NotIsLevel:
                    return _Hero.Level < question.IntValue;
            }
            return true;
        }

        /// <summary>
        /// Ends a conversation: records the actor as met, returns every Interacting entity to Idle,
        /// restores the HUD and play state, then checks quests.
        /// </summary>
        private void LeaveInteraction(string questkey)
        {
            if (_currentActor == null)
                return;
            // Each actor's name is added to NPCMet only once.
            if (!_Hero.NPCMet.Contains(_currentActor.Name))
                _Hero.NPCMet.Add(_currentActor.Name);
            for (int i = 0; i < _Entities.Count; i++)
            {
                if (_Entities.Entities[i].State == TDAnimationState.Interacting)
                {
                    _Entities.Entities[i].State = TDAnimationState.Idle;
                }
            }
            _viewPortManager.ActivateScreen("main_hud");
            _gameState = GameState.Playing;
            // This must run before _currentActor is cleared, because RefreshQuestsStatus reads the
            // actor's name for cash-in checks.
            RefreshQuestsStatus(questkey);
            _currentActor = null;
            _currentInteraction = null;
        }
        
        /// <summary>
        /// Completes the first running quest whose win condition is killing an entity with this
        /// actor name, compared without regard to case; the break means at most one quest finishes
        /// per kill.
        /// </summary>
        private void RefreshQuestsStatusByKill(string actor)
        {
            for (int i = 0; i < _Hero.Quests.Count; i++)
            {
                RunningQuest rq = _Hero.Quests[i];                
                var q = QuestHelper.GetQuest(_Quests, rq.Key);
                if (q.WinCondition == ConditionType.EntityKilled && q.StringValue.ToLower() == actor.ToLower())
                {                        
                    _Hero.Quests.RemoveAt(i);
                    QuestCompleted(q);
                    break;
                }
            }
        }

        /// <summary>
        /// An empty key skips every check, and "--ALL--" matches every quest won by gaining items.
        /// </summary>
        private void RefreshQuestsStatus(string questkey)
        {
            if (questkey.Length == 0)
                return;
            string actorname = string.Empty;
            // With no current actor, cash-in checks receive an empty name.
            if (_currentActor != null)
                actorname = _currentActor.Name;
            for (int i = 0; i < _Hero.Quests.Count; i++)
            {
                RunningQuest rq = _Hero.Quests[i];                
                var q = QuestHelper.GetQuest(_Quests, rq.Key);
                switch (q.WinCondition)
                {
                    case ConditionType.EntityGained:     
                        if((questkey == q.Key || questkey == "--ALL--") && _Hero.QuestCanBeCashedIn(q, actorname))
                        {
                            _Hero.Quests.RemoveAt(i);
                            // The index steps back after each removal so the next quest is not
                            // skipped; for example removing quest 0 from [A, B] sets i to -1 and
                            // the loop then checks B at index 0.
                            i--;
                            QuestCompleted(q);                            
                        }
                        break;
                    case ConditionType.NPCMet:                        
                        // NPC-met quests complete whenever the named NPC is in NPCMet, whatever
                        // the quest key, as long as the key is not empty.
                        if (_Hero.NPCMet.Contains(q.StringValue))
                        {
                            _Hero.Quests.RemoveAt(i);
                            i--;
                            QuestCompleted(q);
                        }
                        break;
                }                       
            }
        }
    }
}
