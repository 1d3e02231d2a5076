/*
 * Turns touch input into game actions and draws each frame, branching on the shared _gameState and
 * on the key of the screen the viewport manager has active. In play, the move joystick walks the
 * player, plays footsteps and head bobbing, and checks the tile ahead for interaction, messages,
 * teleports and exits, and the tile underfoot for damage. HUD command keys start attacks, spell
 * casting, pickups and tile use. Each overlay screen (spell casting, inventory and detail pages,
 * dialogs, messages, pause) has its own update method that polls TouchPanel. HandlePause moves
 * between states on Back or deactivation, and Draw picks either the 2D screen path, which also
 * steps asset loading, or the 3D scene path.
 */
using System;
using System.Linq;
using System.Resources;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Advertising;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.VRControl;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.RPG;
using Sylelin.Phone.XNA.Game.NPC;

namespace DungeonStalker2FREE
{
    public partial class DungeonStalker2 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Walks the player when the joystick is deflected, then checks the tile in front and the
        /// tile underfoot on every call, moving or not. Returns the joystick reading, or a new
        /// JoystickReading built with true when a message tile or a keyed exit has taken over the
        /// frame.
        /// </summary>
        private JoystickReading HandleMoveJoystick(Vector2 position)
        {            
            //Joystick controls
            JoystickReading result = _moveJoystick.TapAndDragChecked(position.X, position.Y);
            if (!result.IsEmpty())
            {
                // A footstep plays once every 15 non-empty readings: the counter goes up on each
                // one and resets when it reaches 15, so the 15th, 30th and later readings play the
                // sound.
                _walkCounter++;
                if(_walkCounter >= 15)
                {
                   _walkCounter = 0;
                   // The footstep sound comes from the current map entry, so each map can have its
                   // own walking sound.
                   _soundManager.PlayFX(_MapList[_Hero.MapIndex].MoveSoundkey, 1,_walkPitch,0);
                   // The pitch alternates between 0 and 0.3 on each step, so two steps in a row
                   // sound slightly different.
                   if(_walkPitch == 0)
                   {
                       _walkPitch = 0.3f;
                   }
                   else
                   {
                       _walkPitch = 0;
                   }
                }
                // The base speed starts at the entity's Speed. It is only cut when the reading's
                // angle is near 0 (below 0.5 or above 5.5) or between 2.8 and 3.8. In those cases
                // Speed / 1.5 is scaled by ApplyPercent, so a Speed of 3 becomes 2 before the
                // joystick percentage is applied. Other angles move at the full Speed without that
                // scaling.
                float finalSpeed = _playerEntity.Speed;
                if ((result.Angle < 3.8f && result.Angle > 2.8f) || (result.Angle > 5.5f || result.Angle < 0.5f)) finalSpeed = _moveJoystick.ApplyPercent(result, finalSpeed / 1.5f);
                // The heading is the player's current Direction plus the joystick angle plus a
                // fixed 1.5 offset.
                _playerEntity.MoveToDirection(_playerEntity.Direction + result.Angle + 1.5f, Vector3.Zero, _currentLevel, _Entities, 1, finalSpeed);
               // Head bobbing sets the view height from the table, doubled. The index moves one
               // entry per moving frame and wraps to 0 after the last entry, so the bob cycle
               // repeats while walking.
               _playerEntity.Position.Y = DEFAULT_VIEW_HEIGHT + HEIGHT_HEAD_BOBBING[_bobindex++] * 2;
               if (_bobindex >= HEIGHT_HEAD_BOBBING.Length) _bobindex = 0;
            }

            // Saves the previous frame's front tile type before refreshing it. The Exit branch
            // below compares against it, so an exit fires only on the frame it first comes into
            // view.
            if (_frontTile != null) _exFrontTile = _frontTile.TileType;
            _frontTile = _playerEntity.GetFacingTile(_currentLevel);
            // Distance is measured in the X/Z plane, against the tile position shifted by 25 on
            // both axes. Interaction below requires this distance to be greater than 35.
            _frontDistance = Vector2.Distance(new Vector2(_playerEntity.Position.X, _playerEntity.Position.Z), new Vector2(_frontTile.Position.X - 25, _frontTile.Position.Y - 25));
            // Cleared on every call, so interaction stays possible only while one of the branches
            // below keeps setting it.
            _canInteract = false;

            // The level's map state is refreshed with the facing tile's grid coordinates on every
            // call.
            _currentLevel.UpdateMapState(_frontTile.TileX, _frontTile.TileY);

            if (_frontTile.TileType == TileBlockType.PathPoint ||
                _frontTile.TileType == TileBlockType.Ambient ||
                _frontTile.TileType == TileBlockType.Collectible)
            {
                // Interaction needs distance, an empty TileKey and a tile at rest. A tile still
                // carrying a key stays non-interactive, even when the related item is not in the
                // inventory.
                _canInteract = (_frontDistance > 35 && _frontTile.TileKey.Length == 0 && !_frontTile.Animated); //There are times - for example - when the operator key
                //has been setted but the item is not in the player inventory
            }
            else if (_frontTile.TileType == TileBlockType.Message)
            {
                // Message tiles show their message and return at once, so the damage check at the
                // end is skipped for this frame.
                ShowMessage(_frontTile.MessageKey);
                return new JoystickReading(true);
            }
            else if (_frontTile.TileType == TileBlockType.Entity)
            {
                // Entity tiles can be used only when they carry a non-empty ShadowTexture. The USE
                // command shows that same string as a message.
                _canInteract = (_frontTile.ShadowTexture.Length != 0);
            }
            else if (_frontTile.TileType == TileBlockType.Teleport)
            {
                // Teleports scan all tiles in order and stop at the first non-null tile whose
                // TileKey equals the front tile's TargetKey. The player moves to that tile and a
                // pulse effect is spawned there. When no tile matches, nothing happens.
                for (int i = 0; i < _currentLevel.Tiles.Length; i++)
                {
                    if (_currentLevel.Tiles[i] != null)
                    {
                        if (_currentLevel.Tiles[i].TileKey == _frontTile.TargetKey)
                        {
                            _playerEntity.Position = _currentLevel.Tiles[i].V3Position;
                            AddEntityToGame(_assetManager.StockEntities["teleport_pulse"].Clone(_currentLevel.Tiles[i].Position, _randomGenerator, "buff_pulse"));
                            break;
                        }
                    }
                }
            } else if(_frontTile.TileType == TileBlockType.Exit && _exFrontTile != TileBlockType.Exit) //If I do not check for the exFrontTile
                                                                                                       //the game would start an endless cicle of map loading
            {
                // An empty TargetKey asks the player about leaving to the world map. The answer is
                // handled in UpdateMessageScreen under the "LEAVEMAP" key. A non-empty key tags
                // the HUD with the target and starts the fade-off, then returns early.
                if (_frontTile.TargetKey.Length == 0)
                {
                    AskQuestion("LEAVEMAP", "You are going to leave the current area and access the world map. Continue?");
                }
                else
                {
                    _mainHud.SetTag(_frontTile.TargetKey);
                    _gameState = GameState.FadingOff;

                    // The stairs sound plays only when the name of the exit tile's first animation
                    // frame contains "stair".
                    if (_frontTile.AnimationFrames[0].IndexOf("stair") != -1) _soundManager.PlayFX("stairs");

                    return new JoystickReading(true);
                }
            }

            //I could have checked facingTile and triggered the death when there was 1 tile advance, so
            //the player would look into the lava, but is more realistic this way (poor man)
            if (_playerEntity.GetWalkingTile(_currentLevel).TileType == TileBlockType.Damage) //Player is in Lava or some other damaging element
            {
                // The tile the player stands on is checked, not the facing tile. Standing on a
                // Damage tile sets health to 0, marks the hero dead, counts the death and starts
                // the fade-off.
                _Hero.Health.Value = 0;
                _Hero.Dead = true;
                _soundManager.PlayFX("player_death");
                _Hero.DeathCount++; //increment the death counter for the endless battle quest check.
                _gameState = GameState.FadingOff;
            }

            return result; //Return the reading so far so there is some input that can be used for view tilt purposes
        }
        /// <summary>
        /// Dispatches a HUD control key to its action. Keys not listed in the switch do nothing.
        /// The two hand attacks return early while their cooldown bar is above zero.
        /// </summary>
        private void HandleHudCommand(string commandkey)
        {
            Damage damage = null;
            switch (commandkey)
            {
                case "MAGIC":
                    // Set to 1 so that UpdateSpellCastingScreen, which decrements the counter and
                    // acts only below zero, ignores the first pressed or moved touch on the
                    // casting screen and handles the second.
                    _inputDrops = 1;
                    _viewPortManager.ActivateScreen("magic_casting");
                    _soundManager.PlayLooping("magic_loop");
                    PrepareRunes();
                    _gameState = GameState.SpellCasting;
                    break;
                case "RIGHTHAND":
                    // After an attack, the cooldown bar's MaxValue and Value are both set to the
                    // weapon's Frequency, or to 0 for an instant recharge.
                    if (_mainHud.GetProgressValue("RIGHTHAND_COOLDOWN") != 0) return;
                    damage = Attack(_mainHand, _offHand);
                    // Two-handed weapons: only a damage result of Hit can roll the DOUBLE skill.
                    // For example, a DOUBLE value of 20 gives about a 20% chance that a hit leaves
                    // a zero cooldown. A null damage or any other result gets the full Frequency.
                    if (_mainHand.Hands == 2) //Two-handed weapon
                    {//A hit may deliver a double attack
                        if (damage == null || damage.Result != CombatResultType.Hit)//It missed, just continue the normal way
                            _hudCtls["RIGHTHAND_COOLDOWN"].MaxValue = _hudCtls["RIGHTHAND_COOLDOWN"].Value = _mainHand.Frequency;
                        else //It hit, so take this into account
                            if (_randomGenerator.NextDouble() * 100 < SkillsHelper.GetSkillValue("DOUBLE", _Hero.Skills))
                                _hudCtls["RIGHTHAND_COOLDOWN"].MaxValue = _hudCtls["RIGHTHAND_COOLDOWN"].Value = 0;
                            else
                                _hudCtls["RIGHTHAND_COOLDOWN"].MaxValue = _hudCtls["RIGHTHAND_COOLDOWN"].Value = _mainHand.Frequency;
                    }
                    else
                    {
                        // One-handed weapons: only critical damage rolls against the FLURRY skill.
                        // A null or non-critical result gets the full Frequency.
                        if (damage == null) _hudCtls["RIGHTHAND_COOLDOWN"].MaxValue = _hudCtls["RIGHTHAND_COOLDOWN"].Value = _mainHand.Frequency;
                        else if (damage.Critical)
                        {
                            if ( _randomGenerator.NextDouble() * 100 < SkillsHelper.GetSkillValue("FLURRY", _Hero.Skills))
                                _hudCtls["RIGHTHAND_COOLDOWN"].MaxValue = _hudCtls["RIGHTHAND_COOLDOWN"].Value = 0;//Instant Recharge on critical hit
                            else
                                _hudCtls["RIGHTHAND_COOLDOWN"].MaxValue = _hudCtls["RIGHTHAND_COOLDOWN"].Value = _mainHand.Frequency;
                        }else
                            _hudCtls["RIGHTHAND_COOLDOWN"].MaxValue = _hudCtls["RIGHTHAND_COOLDOWN"].Value = _mainHand.Frequency;
                    }
                    // Next(0, 2) picks "slash_0" or "slash_1". The sprite is placed at 400, 240
                    // and rotated by a random amount in the range -0.2 to 0.2.
                    _Sprites.Add(_assetManager.StockSprites["slash_" + _randomGenerator.Next(0, 2).ToString()].Clone(400f, 240f).Rotate(0.2f - (float)(_randomGenerator.NextDouble() * 0.4)));
                    PlayAttackFX(damage);
                    break;
                case "LEFTHAND":
                    if (_mainHud.GetProgressValue("LEFTHAND_COOLDOWN") != 0) return;
                    // The off hand attacks with the two weapons swapped in the call. It has no
                    // DOUBLE roll; only critical damage can win an instant recharge through
                    // FLURRY.
                    damage = Attack(_offHand, _mainHand);
                    if (damage == null) _hudCtls["LEFTHAND_COOLDOWN"].MaxValue = _hudCtls["LEFTHAND_COOLDOWN"].Value = _offHand.Frequency;
                    else if (damage.Critical && _randomGenerator.NextDouble() * 100 < SkillsHelper.GetSkillValue("FLURRY", _Hero.Skills))
                        _hudCtls["LEFTHAND_COOLDOWN"].MaxValue = _hudCtls["LEFTHAND_COOLDOWN"].Value = 0;//Instant Recharge on critical hit
                    else
                        _hudCtls["LEFTHAND_COOLDOWN"].MaxValue = _hudCtls["LEFTHAND_COOLDOWN"].Value = _offHand.Frequency;

                    _Sprites.Add(_assetManager.StockSprites["slash_" + _randomGenerator.Next(0, 2).ToString()].Clone(400f, 240f).Rotate(0.2f - (float)(_randomGenerator.NextDouble() * 0.4)));
                    PlayAttackFX(damage);
                    break;

                case "PICKUP":
                    // If no entity is selected, the pickup button is hidden and nothing is taken.
                    if (_Entities.SelectedIndex == -1)
                    {
                        _mainHud.SetControlVisibility("PICKUP", false);
                        break;
                    }

                    if (!_mainHud.IsWhiteTint(commandkey)) break;//Alpha verification

                    // Pickup returns false when the carried package does not fit, and the player
                    // is told so. On success, the announcement reads the package name through
                    // SelectedIndex before the index is reset to -1. The facing entity is then
                    // checked again, since the picked-up body is now trashed.
                    if (Pickup(_Entities.Entities[_Entities.SelectedIndex].GetCarriedPackage()))
                    {
                        _Entities.Entities[_Entities.SelectedIndex].Trashed = true;//Clean this dead body for assets
                        _mainHud.SetControlVisibility("PICKUP", false);
                        AddMessage("You pick up " + _Entities.Entities[_Entities.SelectedIndex].GetCarriedPackage().Name + ".");
                        _Entities.SelectedIndex = -1;
                        _playerEntity.CheckFacingEntity(_playerEntity.Direction, _playerEntity.Position, _Entities);
                    }
                    else
                    {
                        AddMessage("Not enough inventory space.");
                    }
                    break;

                case "USE": 
                    // USE tries, in order: an interactive entity in front, then an entity tile's
                    // ShadowTexture message, then operating the facing tile itself.
                    if (_playerEntity.InteractEntity != -1)
                    {
                        StartInteraction(_Entities.Entities[_playerEntity.InteractEntity]);
                    }
                    else
                    {
                        if (_frontTile.TileType == TileBlockType.Entity && _frontTile.ShadowTexture.Length != 0)
                        {
                            ShowMessage(_frontTile.ShadowTexture, false);
                        }
                        else
                        {
                            if ((_frontTile.TileType == TileBlockType.Floor ||
                                    _frontTile.TileType == TileBlockType.PathPoint)
                                    && _frontTile.Animated) break;//As safeguardI block this call in case the tiles
                            //are still in animation

                            if (_frontTile.OperatorKey.Length == 0)
                            {
                                _currentLevel.FireSoundRequired(_frontTile);
                                _frontTile.Animated = true;
                                _canInteract = false;
                            }
                            else
                            {
                                //Lock opening part
                                if (InventoryHelper.UseItemByKey(_Hero.Inventory, _frontTile.OperatorKey))
                                {
                                    // The item's display name is looked up from the game item list
                                    // by the tile's OperatorKey.
                                    AddMessage("You used " + InventoryHelper.GetInventoryListItem(_gameItems, _frontTile.OperatorKey).Name + ".");
                                    UseTile(_frontTile);
                                }
                                else
                                {
                                    AddMessage("You need " + InventoryHelper.GetInventoryListItem(_gameItems, _frontTile.OperatorKey).Name + ".");
                                    _soundManager.PlayFX("disappoint");
                                }
                            }
                        }
                    }
                    break;
                case "STATUSBOX":
                    DisplayPlayerDetail(); 
                    break;
            }        
        }
        ///Generic Attack Sound FX
        private void PlayAttackFX(Damage attack)
        {
            float pitch = ((float)_randomGenerator.Next(0, 6) / 10) - 0.3f;
            if (attack == null || attack.Result == CombatResultType.Miss || attack.Result == CombatResultType.Unarmed)
            {
                _soundManager.PlayFX("weapon_swing", 1, pitch, 0);
            }
            else if (attack != null)
            {
                if (attack.Result == CombatResultType.Hit)
                {
                    // Next(1, 4) gives 1, 2 or 3, choosing "weapon_hit1" to "weapon_hit3".
                    _soundManager.PlayFX("weapon_hit" + (_randomGenerator.Next(1, 4).ToString()), 1, pitch, 0);
                }
                else if (attack.Result == CombatResultType.Block)
                {
                    _soundManager.PlayFX("weapon_parry", 1, pitch, 0);
                }
            }
        }

        /// <summary>
        /// Starts the tile's animation and sound and clears the interaction flag, so the tile can't
        /// be used again until HandleMoveJoystick re-evaluates it.
        /// </summary>
        private void UseTile(TileEntity tile)
        {
            tile.Animated = true;
            _currentLevel.FireSoundRequired(tile);
            _canInteract = false;
        }

        /// <summary>
        /// Once casting is Done, each frame fades every rune control by 0.05, keeps the runes
        /// spelled in RuneString fully visible, and slides the two effect circles apart. When the
        /// main circle's alpha reaches zero, control returns to the HUD and, for a spell,
        /// CastSelectedSpell runs. Until casting is done, pressed and moved touches are passed to
        /// HandleRuneSelection.
        /// </summary>
        private void UpdateSpellCastingScreen()
        {
            //Spell Casting Screen
            if (_magicCasting.Done)
            {
                if (_viewPortManager.ActiveScreen.GetControlAlpha("RUNE_EFFECT_CIRCLE") <= 0)
                {
                    _viewPortManager.ActivateScreen("main_hud");
                    _gameState = GameState.Playing;
                    if (_magicCasting.IsASpell) CastSelectedSpell();
                    return;
                }
                else
                {
                    // The wildcard fade lowers all "RUNE" controls, then each character of
                    // RuneString restores its own control to alpha 1. For example, a RuneString of
                    // "AB" keeps "A_RUNE" and "B_RUNE" visible while the others fade.
                    _viewPortManager.ActiveScreen.SetWildcardControlAlphaFade("RUNE", 0.05f);
                    for(int r = 0;r < _magicCasting.RuneString.Length;r++)
                    {
                        _viewPortManager.ActiveScreen.SetControlAlpha(_magicCasting.RuneString[r].ToString() + "_RUNE", 1);
                    }
                    // The two circles move 3 units a frame in opposite horizontal directions.
                    _viewPortManager.ActiveScreen.MoveControl("RUNE_EFFECT_CIRCLE", 3,0);
                    _viewPortManager.ActiveScreen.MoveControl("RUNE_EFFECT_CIRCLE_ALT", -3,0);
                }
            }

            TouchCollection screencollection = TouchPanel.GetState();
            foreach (TouchLocation tl in screencollection)
            {
                if (tl.State == TouchLocationState.Pressed || tl.State == TouchLocationState.Moved)//Just count pressed and dragged
                {
                    //Useful for drop incoming controls so there are no artifact clicks from the previous
                    //screen (like battle)
                    _inputDrops--;
                    // Rune selection needs the drop counter below zero and a cast that is not yet
                    // a complete spell.
                    if (_inputDrops < 0 && !_magicCasting.IsASpell)
                        HandleRuneSelection(_viewPortManager.ActiveScreen.TapTest(tl.Position, _assetManager));
                }
            }
        }

        /// <summary>
        /// Handles touch for several menu screens, chosen by the active screen key. A press acts at
        /// once on skills, world map and pause buttons; otherwise it starts tracking that touch id.
        /// Moves scroll the map or the skills and quests lists, or start and update an item drag
        /// after 10 pixels. A release of the tracked touch either ends the drag or opens detail
        /// pages for inventory slots and quests.
        /// </summary>
        private void UpdateInventoryScreen()
        {
            //dragging ListItem to slots controls and viceversa
            TouchCollection screencollection = TouchPanel.GetState();
            foreach (TouchLocation tl in screencollection)
            {
                switch (tl.State)
                {
                    case TouchLocationState.Pressed:
                        Control c = _viewPortManager.Tap(tl.Position, _assetManager);
                        if (c != null)
                        {
                            if (_viewPortManager.ActiveScreenKey == "skills")
                            {
                                HandleSkillLevelUp(c.Key);
                            }
                            else if (_viewPortManager.ActiveScreenKey == "world_map" && c.Alpha == 0)//Only teleport when nothing blocks the map position
                            {
                                _soundManager.PlayFX("quest");
                                SwitchMap(c.Key);
                            }
                            else if (_viewPortManager.ActiveScreenKey == "pause")
                            {
                                if (c.Key == "RESUME")
                                {
                                    _viewPortManager.ActivateScreen("main_hud");
                                    DisplayAds();
                                    _gameState = GameState.Playing;
                                    // Each pause action breaks out of the switch before the hold
                                    // id is recorded, so the touch that chose it is not tracked
                                    // further.
                                    break;
                                }
                                else if (c.Key == "SAVE")
                                {
                                    SaveLevel();
                                    _viewPortManager.ActivateScreen("main_hud");
                                    _gameState = GameState.Playing;
                                    DisplayAds();
                                    AddMessage("Game Saved.");
                                    break;
                                }
                                else if (c.Key == "MAIN")
                                {
                                    // "MAIN" saves the level before going home; "LEAVE" goes home
                                    // without saving.
                                    SaveLevel();
                                    GoHome();
                                    _gameState = GameState.Titles;
                                    break;
                                }
                                else if (c.Key == "LEAVE")
                                {
                                    GoHome();
                                    _gameState = GameState.Titles;
                                    break;
                                }
                            }
                        }
                        _holdTouchId = tl.Id;//Use Id, tl is a Token of the circular chained buffer and could 
                        //be discarded anytime by the system
                        _previousDrag = tl.Position;

                        break;

                    case TouchLocationState.Moved:

                        if (_viewPortManager.ActiveScreenKey == "map")
                        {
                            // A previous Y of 0 is treated as having no drag start, so no scroll
                            // happens. Scrolling adds the upward movement: from Y 300 to Y 280 the
                            // scroll grows by 20. The result is clamped to the range -400 to 400.
                            if (_previousDrag.Y != 0)
                            {
                                _minimapScrollY += _previousDrag.Y - tl.Position.Y;
                                _previousDrag = tl.Position;
                            }
                            if (_minimapScrollY > 400)
                                _minimapScrollY = 400;
                            else if (_minimapScrollY < -400)
                                _minimapScrollY = -400;
                        }
                        else if (_viewPortManager.ActiveScreenKey == "skills" || _viewPortManager.ActiveScreenKey == "quests")
                        {
                            if (_previousDrag.Y != 0)
                            {
                                // Scroll receives the current position minus the previous one, the
                                // reverse of the delta the map uses.
                                _viewPortManager.ActiveScreen.Scroll(-(_previousDrag - tl.Position));
                                _previousDrag = tl.Position;
                            }

                        }
                        else if (tl.Id == _holdTouchId)
                        {
                            // The 10-pixel threshold on either axis is measured from the press
                            // position, since _previousDrag is not updated in this branch. Once a
                            // control is being dragged, every move past the threshold updates it.
                            if (Math.Abs(tl.Position.X - _previousDrag.X) >= 10 || Math.Abs(tl.Position.Y - _previousDrag.Y) >= 10)
                            {
                                if (_viewPortManager.ActiveScreen.DraggedControl == null)
                                {
                                    // Only a control under the finger can start a drag. A
                                    // "square_slot" control, or a failed DragControl, clears the
                                    // hold id, so the later release does nothing.
                                    Control t = _viewPortManager.ActiveScreen.ControlTapTest(tl.Position, _assetManager);
                                    if (t != null)
                                    {
                                        // Setting _holdTouchId to 0 ends tracking for this touch.
                                        // The release then neither taps nor ends a drag.
                                        if(t.Frames[0] == "square_slot")
                                        {//protection for the EnchantCrystal slot
                                            _holdTouchId = 0;//Just stop the drag if we don't tap directly on an item
                                        }
                                        else if (!_viewPortManager.ActiveScreen.DragControl(tl.Position, _assetManager))
                                        {
                                            _holdTouchId = 0;//Just stop the drag if we don't tap directly on an item
                                        }
                                    }
                                }
                                else
                                {
                                    _viewPortManager.ActiveScreen.UpdateDrag(tl.Position, _assetManager);
                                }
                            }
                        }

                        break;

                    case TouchLocationState.Released:

                        // Releasing the tracked touch always stops tracking. With no drag in
                        // progress it counts as a tap; otherwise the drag is ended at the release
                        // point.
                        if (tl.Id == _holdTouchId)
                        {
                            _holdTouchId = 0;
                            if (_viewPortManager.ActiveScreen.DraggedControl == null)
                            {
                                Control r = _viewPortManager.Tap(tl.Position, _assetManager);
                                if (r != null)
                                {
                                    if (_viewPortManager.ActiveScreenKey == "inventory" || _viewPortManager.ActiveScreenKey == "inventory_detail")
                                    {
                                        // The control key is resolved to a slot across both
                                        // inventory and equipment. The detail page opens only when
                                        // that slot holds an item.
                                        _selectedSlot = InventoryHelper.GetSlot(r.Key, _Hero.Inventory, _Hero.Equipment);
                                        if (_selectedSlot != null)
                                        {
                                            if (_selectedSlot.Item != null)
                                            {
                                                _viewPortManager.ActivateScreen("inventory_detail");
                                            }
                                        }
                                    }
                                    else if (_viewPortManager.ActiveScreenKey == "quests")
                                    {
                                        // Quest controls carry a "QQ_" prefix before the quest
                                        // key, so the prefix is removed before the lookup.
                                        _selectedQuest = QuestHelper.GetQuest(_Quests, r.Key.Replace("QQ_",string.Empty));
                                        if (_selectedQuest != null)
                                        {
                                            _viewPortManager.ActivateScreen("quest_detail");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                _viewPortManager.ActiveScreen.EndDrag(tl.Position, _assetManager);
                            }
                        }

                        break;
                }
            }

            // The map is centered once per activation, because OnBeforeScreenActivation clears
            // _mapCentered. The scroll becomes the player's tile row times MINIMAP_CELL, minus 90.
            // This value is not clamped, because the ±400 clamp applies only while dragging.
            if (_viewPortManager.ActiveScreenKey == "map" && !_mapCentered)
            {
                //Map center
                TileEntity currentTile = _currentLevel.GetTileAtPosition(_playerEntity.Position);
                _viewPortManager.ActiveScreen.SetControlText("PAGE_TITLE", _MapList[_Hero.MapIndex].Name + " - " + _MapList[_Hero.MapIndex].Description);
                _minimapScrollY = currentTile.TileY * MINIMAP_CELL;
                _minimapScrollY -= 90;
                _mapCentered = true;
            }
        }

        /// <summary>
        /// While the quest-name banner is visible, it and the top and bottom fades lose 0.02 alpha
        /// per frame. Once the banner is gone with no current interaction, the dialog closes. Taps
        /// are matched on the tapped control's text: leave, restart with the facing entity, or
        /// follow the question whose text matches.
        /// </summary>
        private void UpdateInteractionScreen()
        {
            TouchCollection screencollection = TouchPanel.GetState();

            if (_viewPortManager.ActiveScreen.GetControlAlpha("QUEST_NAME") != 0)
            {//This way the quest name would float over the black background
                _viewPortManager.ActiveScreen.SetWildcardControlAlphaFade("QUEST_", 0.02f);
                _viewPortManager.ActiveScreen.SetControlAlphaFade("TOPFADE", 0.02f);
                _viewPortManager.ActiveScreen.SetControlAlphaFade("BOTTOMFADE", 0.02f);
            }

            if (_viewPortManager.ActiveScreen.GetControlAlpha("QUEST_NAME") == 0 && _currentInteraction == null)
            {
                LeaveInteraction(string.Empty);
                return;
            }

            foreach (TouchLocation tl in screencollection)
            {
                if (tl.State == TouchLocationState.Pressed)
                {
                    Control c = _viewPortManager.Tap(tl.Position, _assetManager);
                    if (c != null)
                    {
                        if (c.Text.IndexOf("Leave.") != -1)//It is coded to go to the parent interaction without running this
                        {//code, but just in case...
                            LeaveInteraction(string.Empty);
                        }
                        else if (c.Text.IndexOf("Lets start from the beginning") != -1)
                        {
                            StartInteraction(_Entities.Entities[_playerEntity.InteractEntity]);
                        }
                        else
                        {
                            foreach (PlayerQuestion k in _currentInteraction.Questions)
                            {
                                // A control text such as "1. Hello" is compared as "Hello" against
                                // each question of the current interaction. The first match moves
                                // to its child interaction.
                                if (k.Text == c.Text.Substring(3))//the item starts with an enumeration, so skip 3 first
                                {
                                    UpdateInteraction(k.ChildInteraction, _viewPortManager.ActiveScreen, false);
                                    break;
                                }
                            }
                        }                  
                    }
                }
            }
        }
        /// <summary>
        /// Each frame fades the HUD's BLACKFADE by 0.06, and every tapped control plays the page
        /// sound. "YES" acts on _currentMessageKey: "LEAVEMAP" opens the world map in the
        /// PlayerDetail state, and "TRIALMODE" opens the marketplace. The key is cleared after
        /// either answer.
        /// </summary>
        private void UpdateMessageScreen()
        {
            _mainHud.SetControlAlphaFade("BLACKFADE", 0.06f);
            TouchCollection screencollection = TouchPanel.GetState();
            foreach (TouchLocation tl in screencollection)
            {
                if (tl.State == TouchLocationState.Pressed)
                {
                    Control c = _viewPortManager.Tap(tl.Position, _assetManager);
                    if (c != null)
                    {
                        _soundManager.PlayFX("paper_turn", 0.4f, 0.3f, 0.0f);
                        if (c.Key == "MESSAGE_CONTINUE")
                        {
                            NextMessage();
                        }
                        else if (c.Key == "MESSAGE_NO")
                        {
                            _viewPortManager.ActivateScreen("main_hud");
                            _currentMessageKey = string.Empty;
                            _gameState = GameState.Playing;
                            // Sets the shared drop counter to 2 when returning to play after a
                            // "no" answer.
                            _inputDrops = 2;
                        }
                        else if (c.Key == "MESSAGE_YES")
                        {
                            if (_currentMessageKey == "LEAVEMAP")
                            {
                                HideAds();
                                _viewPortManager.ActivateScreen("world_map");
                                SetupDetailScreen(_viewPortManager.ActiveScreen);
                                _gameState = GameState.PlayerDetail;
                            }
                            else if (_currentMessageKey == "TRIALMODE")
                            {
                                //Show Marketplace
                                Guide.ShowMarketplace(PlayerIndex.One);
                            }
                            _currentMessageKey = string.Empty;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Runs before a screen is activated, with the screen as sender. In PlayerDetail it plays a
        /// page sound, softer and higher-pitched for the two detail pages, and sets up the screen.
        /// In Titles it sets up the title screen. Other states only reset map centering.
        /// </summary>
        private void OnBeforeScreenActivation(Object sender, EventArgs e)
        {
            _mapCentered = false; //for the map to be re-centered if needed
            if (_gameState == GameState.PlayerDetail)
            {//Be sure the game is neither in splash mode or menu mode or new game starting
                if (_viewPortManager.ActiveScreenKey == "inventory_detail" || _viewPortManager.ActiveScreenKey == "quest_detail")
                    _soundManager.PlayFX("paper_turn", 0.5f, 0.7f, 0);
                else _soundManager.PlayFX("paper_turn");

                SetupDetailScreen((Screen)sender);
            }
            else if(_gameState == GameState.Titles)
            {//Setting up click-methods is neccessary to include new characters every time is created

                SetupTitlesScreen((Screen)sender);
            }
        }

        /// <summary>
        /// The current song key is cleared before the title song is started looping, then the home
        /// screen is shown.
        /// </summary>
        private void GoHome()
        {
            _soundManager.CurrentSongKey = string.Empty;
            _soundManager.Play("title",true);
            _viewPortManager.ActivateScreen("home");
        }

        /// <summary>
        /// Passes pressed touches to the viewport's Tap and ignores the returned control.
        /// </summary>
        private void UpdatePause()
        {
            TouchCollection screencollection = TouchPanel.GetState();
            foreach (TouchLocation tl in screencollection)
            {
                if (tl.State == TouchLocationState.Pressed)
                {
                    _viewPortManager.Tap(tl.Position, _assetManager);
                }
            }
        }

        /// <summary>
        /// Generic utility function
        /// </summary>
        /// <param name="deactivated">Indicates if the pause is invoked by the 
        /// deactivation of the game rather than by the Back button</param>
        private void HandlePause(bool deactivated)
        {
            // Acts only when the Back button is pressed or the game is being deactivated.
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back != ButtonState.Pressed && !deactivated) return;
            switch (_gameState)
            {
                case GameState.Paused:
                    _viewPortManager.ActivateScreen("main_hud");
                    DisplayAds();
                    _gameState = GameState.Playing;
                    break;
                case GameState.Playing:
                    _viewPortManager.ActivateScreen("pause");
                    _gameState = GameState.Paused;
                    // Autosave happens only when pausing because of deactivation, and only if the
                    // option is on.
                    if (deactivated && _gameOptions.AutosaveOnSuspend) SaveLevel();//Autosave on suspend
                    break;
                case GameState.InteractingMessage:
                    //just fake the last click directly in the screen
                    FinishMessageQueue();
                    _viewPortManager.ActivateScreen("main_hud");
                    _gameState = GameState.Playing;
                    break;
                // Interaction and spell casting both stop the looping sound, which covers the
                // "magic_loop" started by the MAGIC command, and return to the HUD.
                case GameState.Interacting:
                case GameState.SpellCasting:
                    _soundManager.StopLooping();
                    LeaveInteraction(string.Empty);
                    _viewPortManager.ActivateScreen("main_hud");
                    _gameState = GameState.Playing;
                    break;
                case GameState.PlayerDetail:
                    // Sub-pages go back to their parent screen. Top-level pages refresh the player
                    // status and return to play.
                    if (!string.IsNullOrEmpty(_viewPortManager.ActiveScreen.ParentScreenKey))
                    {
                        _viewPortManager.ActivateScreen(_viewPortManager.ActiveScreen.ParentScreenKey);
                    }
                    else
                    {
                        UpdatePlayerStatus();
                        
                        //World map closing sound
                        if (_viewPortManager.ActiveScreenKey == "world_map")
                        {
                            // Closing the world map plays the "town" song on non-combat maps and
                            // stops music on combat maps.
                            if (!_MapList[_Hero.MapIndex].Combat)
                                _soundManager.Play("town");
                            else
                                _soundManager.Stop();
                        }
                        
                        _viewPortManager.ActivateScreen("main_hud");
                        _gameState = GameState.Playing;

                        //For the new quest alert to clean
                        RefreshQuestsStatus("--ALL--");
                    }
                    break;
                case GameState.Titles:
                    // On the new character screen, a deactivation returns at once, skipping the
                    // ads and click sound below.
                    if (_viewPortManager.ActiveScreenKey == "new_character")//No escape from here, windows back will exit the app
                    {//this way will avoid users to press back button on new character screens
                        if (deactivated) return;//In case of deactivated event, dont exit, it hapeens when the new character
                        //dialog gets active
                    }

                    if (_viewPortManager.ActiveScreen != null)
                    {
                        if (!string.IsNullOrEmpty(_viewPortManager.ActiveScreen.ParentScreenKey))
                        {
                            _viewPortManager.ActivateScreen(_viewPortManager.ActiveScreen.ParentScreenKey);
                        }
                        else
                        {
                            HandleMango(deactivated);
                        }
                    }
                    else
                    {
                        HandleMango(deactivated);
                    }
                    break;
            }

            // Ads follow the state after the transition. For example, resuming from pause ends in
            // Playing, so ads show and no click plays; pausing ends in Paused, so ads hide and the
            // click plays.
            if (_gameState == GameState.Playing || _gameState == GameState.PlayerDetail)
            {
                DisplayAds();
            }
            else
            {
                HideAds();
            }

            if (_gameState != GameState.Loading && _gameState != GameState.Playing)//playing needed to avoid noise when a monster touches the player
                _soundManager.PlayFX("gui_click");            
        }

        /// <summary>
        /// Same screen and state change as pausing from Playing in HandlePause, but without the
        /// ads, autosave or click sound.
        /// </summary>
        private void SetPaused()
        {
            _viewPortManager.ActivateScreen("pause");
            _gameState = GameState.Paused;
        }

        protected override void OnActivated(object sender, EventArgs args)
        {
            base.OnActivated(sender, args);
        }

        protected override void BeginRun()
        {
            base.BeginRun();
        }

        protected override void OnDeactivated(object sender, EventArgs args)
        {
            // Deactivation during Loading leaves the state unchanged; otherwise it goes through
            // the pause logic.
            if (_gameState != GameState.Loading)
            {
                HandlePause(true); //Handle pause for deactivation scenario
            }
            base.OnDeactivated(sender, args);
        }

        /// <summary>
        /// Menu and loading states draw the active 2D screen. Play-related states draw the 3D scene
        /// first, then the screen layer over it. While a loading screen is active, each Draw call
        /// loads one queued asset; when LoadNext returns false, EnterLevel is called.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            switch (_gameState)
            {
                case GameState.Splash:
                    DrawSplash();
                    break;
                case GameState.Titles:
                case GameState.Loading:
                case GameState.PlayerDetail:
                case GameState.Paused:
                    if (_viewPortManager.ActiveScreenKey == "loading" || _viewPortManager.ActiveScreenKey == "game_loading")
                    {//Update percent counter
                        if(_assetManager.LoadNext())
                        {
                            // Progress is 100 minus the queued count divided by one hundredth of
                            // LoadCounterFlag. For example, 50 queued out of a flag of 200 gives
                            // 100 - 50 / 2 = 75%.
                            float perc = 100 - (_assetManager.QueuedAssets.Count / (_assetManager.LoadCounterFlag / 100f));
                            _viewPortManager.ActiveScreen.SetControlText("PERCENT", perc.ToString("0") + "%");
                            _viewPortManager.ActiveScreen.SetProgressBarValues("LOADPERC", perc, 100);
                        }
                        else
                        {
                            EnterLevel();
                        }
                    }
                    DrawCurrentScreen();
                    break;

                case GameState.Playing:
                case GameState.Interacting:
                case GameState.InteractingMessage:
                case GameState.SpellCasting:
                case GameState.FadingOff:
                    // The environment clears the screen and draws the tiles, the entities are
                    // drawn over them, and the current screen is drawn last on top.
                    DrawEnvironment();
                    DrawEntities();
                    DrawPlayCurrentScreen();
                    break;
            }

            if(_gameState == GameState.Playing || _gameState == GameState.PlayerDetail)
            {
                // The ad banner is drawn after the scene, in Playing and PlayerDetail only, and
                // only for this ad mode.
                if (_gameAdsMode == AdMode.AdDuplex)
                {
                    _adDuplexGameAd.Draw(_drawBatch, _adDuplexPosition);
                }
            }

            base.Draw(gameTime);
        }
        /// <summary>
        /// Skips trashed entities and those without a model. Entities flying up are drawn without
        /// the view test; others must pass it within the map's view distance. Entities that don't
        /// emit light take the three lights of the tile they stand on. The draw call depends on the
        /// animation mode: Cycle uses the skinned path, BonesChain passes BonesMatrix, and any
        /// other mode passes BonesTransform.
        /// </summary>
        private void DrawEntities()
        {
            // The entity count is read once before the loop.
            int count = _Entities.Count;
            TDEntity e = null;
            for (int i = 0; i < count; i++)
            {
                e = _Entities.Entities[i];
                if (!e.Trashed && e.CurrentModel != null)
                {
                    if (e.MoveMode == TDEntityMoveMode.FlyingUp || e.IsInViewPort(_playerEntity.Position, _playerEntity.Direction, _MapList[_Hero.MapIndex].MaxViewDistance))
                    {
                        if (!e.EmittingLight)
                        {
                            TileEntity t = e.GetWalkingTile(_currentLevel);
                            e.Light0 = t.Light0;
                            e.Light1 = t.Light1;
                            e.Light2 = t.Light2;
                        }
                        if (e.AnimationMode == TDAnimationMode.Cycle)
                        {
                            DrawSkinnedModel(
                                e.Transform,
                                e.BonesMatrix,
                                e.BonesTransform,
                                e.CurrentModel,
                                e.Alpha,
                                e.EmissiveColor,
                                e.Light0,
                                e.Light1,
                                e.Light2,
                                e.SpecificTexture);
                        }
                        else if (e.AnimationMode == TDAnimationMode.BonesChain)
                        {
                            DrawModel(e.Transform, e.BonesMatrix, e.CurrentModel, e.EmissiveColor, e.Light0, e.Light1, e.Light2, e.SpecificTexture, e.Alpha);
                        }
                        else
                        {
                            DrawModel(e.Transform, e.BonesTransform, e.CurrentModel, e.EmissiveColor, e.Light0, e.Light1, e.Light2, e.SpecificTexture, e.Alpha);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the 3D device state and clears to black before any tile is drawn. Invisible tiles
        /// and tiles without a model are skipped, and the rest must be in view within the map's
        /// maximum view distance. Tiles are drawn with no emissive color and their own three
        /// lights.
        /// </summary>
        private void DrawEnvironment()
        {
            Set3DSettings();
            GraphicsDevice.Clear(Microsoft.Xna.Framework.Color.Black);

            for (int i = 0; i < _currentLevel.Tiles.Length; i++)
            {
                if (_currentLevel.Tiles[i].TileType != TileBlockType.Invisible && _currentLevel.Tiles[i].ModelInstance != null)
                {
                    if (_currentLevel.Tiles[i].IsInViewPort(_playerEntity.Position, _playerEntity.Direction, _MapList[_Hero.MapIndex].MaxViewDistance))
                    {
                        DrawModelFlat(
                                _currentLevel.Tiles[i].PositionMatrix,
                                _currentLevel.Tiles[i].Transformations,
                                _currentLevel.Tiles[i].ModelInstance,
                                Vector3.Zero,
                                _currentLevel.Tiles[i].Light0,
                                _currentLevel.Tiles[i].Light1,
                                _currentLevel.Tiles[i].Light2);
                    }
                }
            }

        }
    }
}
