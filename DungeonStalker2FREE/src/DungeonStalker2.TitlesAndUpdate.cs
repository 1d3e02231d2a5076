/*
 * Runs the title screens and the per-frame game update for this partial Game class.
 * SetupTitlesScreen fills each title screen when it becomes active: it saves options and slots,
 * loads the hero's map, rolls a new hero or lists save slots. UpdateMap, UpdateUnits,
 * UpdateSprites and UpdatePlayer step the level, the entities, the sprites, and the HUD with
 * input. UpdateUnits passes exploding entities to HandleExplosion and hero hits to SufferDamage,
 * and new entities enter through AddEntityToGame. These methods share state through the class
 * fields _Hero, _playerEntity, _Entities, _Sprites, _currentLevel and _gameOptions, so UpdateMap
 * and UpdatePlayer need _playerEntity to be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;

using Microsoft.Advertising.Mobile.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.RPG;
using Sylelin.Phone.XNA.Game.Sprites;
using Sylelin.Phone.XNA.Game.VRControl;

using DungeonStalker2FREE.Core;

namespace DungeonStalker2FREE
{
    public partial class DungeonStalker2 : Game
    {
        /// <summary>
        /// Chooses its work from the viewport manager's active screen key, not from the screen
        /// argument, and edits the passed screen's controls. A key with no case leaves the screen
        /// unchanged.
        /// </summary>
        private void SetupTitlesScreen(Screen screen)
        {
            switch (_viewPortManager.ActiveScreenKey)
            {
                case "home":

                    //persist game state & settings
                    Serialization.Save<Options>("options.xml", _gameOptions);
                    // Each visit to "home" writes both the options and the slot list to storage
                    // under these two file names.
                    Serialization.Save<List<GameSlot>>("slots.xml", _savedGames);
                    break;

                case "loading":

                    // Resets the load display to 0 on a 0 to 100 scale before the map load starts.
                    screen.SetControlText("PERCENT", "0%");
                    screen.SetProgressBarValues("LOADPERC", 0.0f, 100.0f);

                    // A game left for the titles keeps its monsters and sprites until here.
                    _Sprites.Clear();
                    // Sprites and entities are cleared before LoadMap, so nothing from an earlier
                    // game is carried into the new map.
                    _Entities.Clear();

                    // A MapIndex of -1 marks a hero not yet placed on any map. It is set to map 0,
                    // loaded with an empty map name and saved at once. Any other index loads the
                    // map name stored at that index in _MapList.
                    if (_Hero.MapIndex == -1)
                    {
                        _Hero.MapIndex = 0;
                        LoadMap(string.Empty, false);
                        SaveLevel();
                    }
                    else
                        LoadMap(_MapList[_Hero.MapIndex].MapName, false);

                    break;

                case "new_character":

                    // The player entity is dropped here and a new Hero is initialized, so creating
                    // a character always starts from a clean hero.
                    _playerEntity = null;

                    _Hero = new Hero();
                    _Hero.Initialize();
                    screen.SetControlFrame("PORTRAIT", "hero0");
                    screen.SetControlText("NICKNAME", "<Character Name>");
                    // Rolls the starting stats and writes them into this screen's value controls.
                    RandomStartStats(screen);
                    screen.SetControlAlpha("FADER", 0.0f);
                    break;

                case "ask_char_delete":

                    // The tag has the form "CHAR_DELETE_<id>", so "CHAR_DELETE_12" gives 12.
                    // int.Parse throws if anything other than digits is left.
                    int id = int.Parse(screen.GetTag().ToString().Replace("CHAR_DELETE_", string.Empty));

                    // Every slot is checked with no break. If IDs repeat, the last match sets the
                    // name.
                    foreach (GameSlot slot in _savedGames)
                    {
                        if (slot.ID == id)
                        {
                            // Shortens the slot name to fit 500 pixels, measured with the font
                            // named by the control's first frame.
                            screen.SetControlText("CHAR_NAME", TrailingString.GetString(_assetManager.Fonts[screen.GetControl("CHAR_NAME").Frames[0]], slot.Name, 500.0f));
                        }
                    }

                    break;
                case "select_slot":

                    // Removes the rows built on a previous visit. Each row's controls are rekeyed
                    // with the "CHAR_" prefix below, so reopening the screen does not stack
                    // duplicate rows.
                    screen.RemoveWildcardControl("CHAR_");

                    // The first row is placed 100 below the template and each later row another
                    // 100 below the one before.
                    int posOffset = 100;
                    // Sorts so the most recently accessed game is listed first, and stores that
                    // order back in _savedGames.
                    _savedGames = _savedGames.OrderByDescending(item => item.LastAccess).ToList();

                    foreach (GameSlot slot in _savedGames)
                    {
                        // The "SLOT_" template controls are fetched again for each slot, then
                        // positioned, rekeyed and added as that slot's row.
                        Dictionary<string, Control> ctls = screen.GetWildcardControls("SLOT_");

                        ctls["SLOT_NAME_NEW"].Text = TrailingString.GetString(_assetManager.Fonts[ctls["SLOT_NAME_NEW"].Frames[0]], slot.Name, 650.0f);
                        // The name, icon and state controls all share the key "CHAR_<id>", so a
                        // tap on any of them identifies the same slot.
                        ctls["SLOT_NAME_NEW"].Key = "CHAR_" + slot.ID.ToString();
                        // Clears the template's click target so tapping the row does not switch
                        // screens on its own.
                        ctls["SLOT_NAME_NEW"].TargetScreenOnClick = string.Empty;

                        ctls["SLOT_ICON_NEW"].Frames[0] = slot.Icon;
                        ctls["SLOT_ICON_NEW"].Alpha = 1.0f;
                        ctls["SLOT_ICON_NEW"].Key = "CHAR_" + slot.ID.ToString();
                        ctls["SLOT_ICON_NEW"].TargetScreenOnClick = string.Empty;

                        // Shows the saved location followed by the friendly time elapsed since the
                        // slot was last accessed.
                        ctls["SLOT_STATE_NEW"].Text = slot.Location + ", " + FriendlyDates.FriendlyElapsed(slot.LastAccess);
                        ctls["SLOT_STATE_NEW"].Key = "CHAR_" + slot.ID.ToString();
                        ctls["SLOT_STATE_NEW"].TargetScreenOnClick = string.Empty;

                        // This key uses the same "CHAR_DELETE_<id>" form that ask_char_delete and
                        // DeleteSavedGame parse back into an ID.
                        ctls["SLOT_DELETE_NEW"].Key = "CHAR_DELETE_" + slot.ID.ToString();
                        ctls["SLOT_DELETE_NEW"].Visible = true;

                        foreach (string ctlKey in ctls.Keys)
                        {
                            // Moves each control down by the running offset, so the first slot
                            // lands 100 below the template and the second 200 below. Fixed is
                            // cleared before the control is added to the screen.
                            ctls[ctlKey].Position = new Vector2(ctls[ctlKey].Position.X, ctls[ctlKey].Position.Y + posOffset);
                            ctls[ctlKey].Fixed = false;
                            screen.Controls.Add(ctls[ctlKey]);
                        }

                        posOffset += 100;
                    }

                    //set scroll limits
                    if (_savedGames.Count > 1)
                    {
                        // Example: with three slots posOffset ends at 400, so the top bound is y =
                        // -200. With one slot or none, scrolling settings are left unchanged.
                        screen.TopBound = new Vector2(0.0f, -(posOffset - 200));
                        screen.Scrolling = ScrollMode.Soft_FreeRoam;
                    }

                    break;

                case "options_sound":

                    // Each checkbox shows the checked frame when its option is true and the empty
                    // frame otherwise.
                    screen.SetControlChecked("ENABLE_FX", _gameOptions.PlaySoundFX, "checked_check_box", "empy_check_box");
                    screen.SetControlChecked("ENABLE_MUSIC", _gameOptions.PlayMusic, "checked_check_box", "empy_check_box");
                    break;

                case "options_game":

                    screen.SetControlChecked("AUTOHEAL", _gameOptions.AutoHealingPot, "checked_check_box", "empy_check_box");
                    screen.SetControlChecked("AUTOMANA", _gameOptions.AutoManaPotion, "checked_check_box", "empy_check_box");
                    screen.SetControlChecked("AUTOSAVE", _gameOptions.AutosaveOnSuspend, "checked_check_box", "empy_check_box");
                    break;

                case "options_controls":

                    // This box is checked only when the controls position is Inverted.
                    screen.SetControlChecked("INVERT_CONTROLS", _gameOptions.ControlsPosition == ControlsDisplayPosition.Inverted, "checked_check_box", "empy_check_box");
                    screen.SetControlChecked("INVERT_LOOK", _gameOptions.InvertView, "checked_check_box", "empy_check_box");
                    screen.SetControlChecked("FOUR_WAY", _gameOptions.FourWayConstraint, "checked_check_box", "empy_check_box");
                    break;

            }
        }

        /// <summary>
        /// Gives out six extra points among seven buckets. Index 6 is never read, so any point that
        /// lands there is lost. Each stat ends between 5 and 11, and the six stats sum to between
        /// 30 and 36.
        /// </summary>
        private void RandomStartStats(Screen screen)
        {
            int[] rndStats = new int[7];

            // Runs six times, for i = 6 down to 1. Next(0, 7) returns a value from 0 to 6.
            for (int i = 6; i > 0; i--)
            {
                int rndResult = _randomGenerator.Next(0, 7);
                rndStats[rndResult] += 1;
            }

            // Example: rolls 2, 2, 6, 0, 4, 2 give Dexterity 8, Stamina 6, Spirit 6, the other
            // three stats 5, and one point lost to bucket 6.
            _Hero.Stats.Stamina = 5 + rndStats[0];
            _Hero.Stats.Strength = 5 + rndStats[1];
            _Hero.Stats.Dexterity = 5 + rndStats[2];
            _Hero.Stats.Intelligence = 5 + rndStats[3];
            _Hero.Stats.Spirit = 5 + rndStats[4];
            _Hero.Stats.Wisdom = 5 + rndStats[5];

            screen.SetControlText("STA_VALUE", _Hero.Stats.Stamina.ToString());
            screen.SetControlText("STR_VALUE", _Hero.Stats.Strength.ToString());
            screen.SetControlText("DEX_VALUE", _Hero.Stats.Dexterity.ToString());
            screen.SetControlText("INT_VALUE", _Hero.Stats.Intelligence.ToString());
            screen.SetControlText("SPI_VALUE", _Hero.Stats.Spirit.ToString());
            screen.SetControlText("WIS_VALUE", _Hero.Stats.Wisdom.ToString());

            screen.SetControlAlpha("FADER2", 1.0f);
        }

        /// <summary>
        /// Takes a key of the form "CHAR_DELETE_&lt;id&gt;", deletes the storage folder named by
        /// that ID and removes the matching slot. It then returns to the slot list and saves the
        /// list. If no slot matches, storage is left alone but the screen change and save still
        /// happen.
        /// </summary>
        private void DeleteSavedGame(string slotname)
        {
            int id = int.Parse(slotname.Replace("CHAR_DELETE_", string.Empty));

            for (int i = 0; i < _savedGames.Count; i++)
            {
                if (_savedGames[i].ID == id)
                {
                    IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();

                    // GetFileNames returns bare file names, so the folder prefix is added again
                    // when each file is deleted.
                    string[] fNames = storage.GetFileNames(id.ToString() + "/" + "*.*");

                    foreach (string fName in fNames)
                    {
                        storage.DeleteFile(id.ToString() + "//" + fName);
                    }

                    // The folder's files are deleted first, because isolated storage only deletes
                    // an empty directory.
                    storage.DeleteDirectory(id.ToString());

                    _savedGames.RemoveAt(i);
                    // Stops after the first match, so only one slot with a given ID is removed.
                    break;
                }
            }

            _viewPortManager.ActivateScreen("select_slot");

            Serialization.Save<List<GameSlot>>("slots.xml", _savedGames);
        }

        private void UpdateMap(GameTime gametime)
        {
            // Finds the tile under the player and runs the level's flood search from that tile
            // before the tiles are animated.
            _walkOver = _playerEntity.GetWalkingTile(_currentLevel);
            _currentLevel.FloodSearch(_walkOver.TileX, _walkOver.TileY);

            for (int i = 0; i < _currentLevel.Tiles.Length; i++)
            {
                // Only tiles whose type is not none are animated.
                if (_currentLevel.Tiles[i].TileType != TileBlockType.none)
                {
                    _currentLevel.Tiles[i].Animate3D(_assetManager, gametime);
                }
            }
        }

        /// <summary>
        /// Steps every entity once per frame. The count is taken at the start, so entities added
        /// during the loop, which go to the end of the list, wait until the next frame.
        /// </summary>
        private void UpdateUnits(GameTime gametime)
        {
            int count = _Entities.Count;

            TDEntity ent = null;

            for (int i = 0; i < count; i++)
            {
                ent = _Entities.Entities[i];

                // Trashed entities stay in the list but are skipped.
                if (ent.Trashed)
                    continue;

                if (ent.IsExploding)
                {
                    // The entity is marked trashed before HandleExplosion runs, so it is handled
                    // only once. The count that HandleExplosion returns is ignored here.
                    ent.Trashed = true;
                    HandleExplosion(ent);

                    continue;
                }

                if (ent.EntityType == TDEntityType.PlayerProjectil || ent.EntityType == TDEntityType.EnemyProjectil)
                {
                    // Only projectiles return a value. A non-null array names in its first element
                    // a stock entity to spawn where the projectile was.
                    string[] explosion = ent.Update(_assetManager, _currentLevel, _playerEntity, _randomGenerator, gametime, i, _Entities, _soundManager);

                    if (explosion != null)
                    {
                        TDEntity subent = _assetManager.StockEntities[explosion[0]].Clone(new Vector2(ent.Position.X, ent.Position.Z), _randomGenerator, explosion[0]);

                        // A player projectile's spawn keeps the projectile's direction. An enemy
                        // projectile's spawn gets 1.57 minus that direction, so a direction of 0.5
                        // gives 1.07.
                        if (ent.EntityType == TDEntityType.PlayerProjectil)
                            subent.Direction = ent.Direction;
                        else
                            subent.Direction = 1.57f - ent.Direction;

                        // The spawned entity is made a Mob with a combat radius of 35. Because it
                        // is added at the end of the list, this frame's loop does not reach it.
                        subent.CombatRadius = 35.0f;
                        subent.EntityType = TDEntityType.Mob;

                        AddEntityToGame(subent);
                    }
                }
                else
                {
                    ent.Update(_assetManager, _currentLevel, _playerEntity, _randomGenerator, gametime, i, _Entities, _soundManager);
                }

                if (ent.EmittingLight)
                {
                    _currentLevel.ApplyLights(ent);
                }

                if (ent.LastDamage != null)
                {
                    // A hit recorded on this entity is first passed through the hero's defence,
                    // using both hands' equipment, full stats and skills. The result is then
                    // applied to the hero.
                    Damage attack = Combat.PhysicalDefend(ent.LastDamage, _mainHand, _offHand, _Hero.FullStats, _Hero.Skills, null, _randomGenerator);

                    SufferDamage(attack);
                }

                // Effects are skipped on dying entities.
                if (ent.State != TDAnimationState.Dying && ent.Effects.Count > 0)
                {
                    for (int t = 0; t < ent.Effects.Count; t++)
                    {
                        // ApplyEffect runs for every effect before the type test, but only a
                        // bleeding wound that applied this tick shows a damage number and can kill
                        // or stagger.
                        if (ent.Effects[t].ApplyEffect(ent.Health, null) && ent.Effects[t].Effect == EffectType.BleedingWound)
                        {
                            DisplayDamage(new Damage() { Amount = ent.Effects[t].Amount, Result = CombatResultType.Default }, ent, true);
                            if (ent.Health.Value <= 0)
                            {
                                MobDeath(ent);
                            }
                            else
                            {
                                // A stagger does not cut short an attack or a stagger already in
                                // progress.
                                if (ent.State != TDAnimationState.SufferingDamage && ent.State != TDAnimationState.Attacking)
                                {
                                    ent.State = TDAnimationState.SufferingDamage;
                                }
                            }

                            if (ent.Effects[t].TickCount <= 0)
                            {
                                // Removal shifts the later effects down one place, so the loop
                                // stops and those effects wait until the next frame.
                                ent.Effects.RemoveAt(t);
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void AddEntityToGame(TDEntity entity)
        {
            _Entities.Add(entity);

            if (entity.SpawnSound != null)
            {
                // Passes the distance from the player to the spawn point along with the sound.
                // This needs _playerEntity to be set whenever an entity with a spawn sound is
                // added.
                entity.SpawnSound.Play(_soundManager, Vector3.Distance(_playerEntity.Position, entity.Position));
            }
        }

        private void SufferDamage(Damage attack)
        {
            // A fresh copy of the floating-number sprite is made for each hit and added to
            // _Sprites at the end.
            Entity floatingNumber = _assetManager.StockSprites["player_suffer"].Clone();

            _Hero.SufferDamage(attack);

            // On a lethal hit with auto-heal on, the first inventory slot matched by item slot
            // "HEAL" is used. Health is checked again, so only a heal that fails to lift health
            // above zero kills the hero.
            if (_Hero.Health.Value <= 0.0f)
            {
                if (_gameOptions.AutoHealingPot == true)
                {
                    InventorySlot pot = InventoryHelper.GetInventorySlotByItemSlot(_Hero.Inventory, "HEAL");

                    if (pot != null)
                    {
                        AddMessage("You used " + pot.Item.Name + ".");
                        Use(pot);
                    }
                }

                if (_Hero.Health.Value <= 0.0f)
                {
                    _soundManager.PlayFX("player_death");
                    _Hero.Dead = true;
                    _Hero.DeathCount++;

                    // Death plays its sound, counts the death and starts the fade-out state.
                    _gameState = GameState.FadingOff;
                }
            }

            if (attack.Result == CombatResultType.Default)
            {
                // A critical hit shows a stronger overlay and the blood splat, and doubles the
                // number's size to 2.5 scale at a higher position (y 18 instead of 33).
                if (attack.Critical == true)
                {
                    _mainHud.SetControlAlpha("SUFFER_OVERLAY", 0.7f);
                    _mainHud.SetControlAlpha("BLOOD_SPLAT", 1.0f);
                    _mainHud.GetControl("BLOOD_SPLAT").Angle = 0.0f;
                    floatingNumber.DestinationScale = 2.5f;
                    floatingNumber.Position = new Vector2(250.0f, 18f);
                }
                else
                {
                    _mainHud.SetControlAlpha("SUFFER_OVERLAY", 0.5f);
                    floatingNumber.Position = new Vector2(250.0f, 33f);
                }
                // The amount is shown with thousands separators, so 1234 reads "1,234".
                floatingNumber.Text = attack.Amount.ToString("#,##0");
            }
            else
            {
                // Any non-default result shows its name between asterisks in green, for example
                // "*Blocked*".
                floatingNumber.Text = "*" + attack.Result.ToString() + "*";
                floatingNumber.Tint = new Color(100, 255, 100);
            }

            if (!_Hero.Dead)
            {
                if (attack.Result == CombatResultType.Default)
                {
                    // Next(1, 3) picks "suffer1" or "suffer2". The last argument runs from -0.3 to
                    // 0.2 in steps of 0.1.
                    _soundManager.PlayFX("suffer" + _randomGenerator.Next(1, 3).ToString(), 1f, ((_randomGenerator.Next(0, 6) / 10f) - 0.3f));
                }
                else if (attack.Result == CombatResultType.Blocked)
                {
                    _soundManager.PlayFX("weapon_parry", 1f, ((_randomGenerator.Next(0, 6) / 10f) - 0.3f));
                }
            }

            _Sprites.Add(floatingNumber);
        }

        /// <summary>
        /// Resolves what an exploding entity hits and returns the number of entities added to
        /// _Entities. An InteractEntity of -2 casts the spell named by the source key, -3 uses the
        /// spell stored in the tag, -1 means no target, and any other value is an index into
        /// _Entities.
        /// </summary>
        private int HandleExplosion(TDEntity ent)
        {
            Spell spell;

            if (ent.InteractEntity == -2)
            {
                MagicAttack(GetSpell(ent.GetSourceKey()), null);
            }
            else if (ent.InteractEntity == -3)
            {
                spell = (Spell)ent.GetTag();

                // An area spell hits every live, non-dying mob strictly inside a square around the
                // explosion's tile, measured in 50-unit tiles.
                if (spell.CastType == SpellCastType.Area)
                {
                    TileEntity tile = ent.GetWalkingTile(_currentLevel);

                    // Example: at tile (4, 6) with AreaSize 1 the box is left 100, right 300, up
                    // 200, down 400.
                    float left = ((tile.TileX - spell.AreaSize) * 50) - 50;
                    float right = ((tile.TileX + spell.AreaSize) * 50) + 50;
                    float up = ((tile.TileY - spell.AreaSize) * 50) - 50;
                    float down = ((tile.TileY + spell.AreaSize) * 50) + 50;

                    for (int i = 0; i < _Entities.Count; i++)
                    {
                        if (_Entities.Entities[i].Trashed == false &&
                            _Entities.Entities[i].State != TDAnimationState.Dying &&
                            _Entities.Entities[i].EntityType == TDEntityType.Mob &&
                            _Entities.Entities[i].Position.X > left &&
                            _Entities.Entities[i].Position.X < right &&
                            _Entities.Entities[i].Position.Z > up &&
                            _Entities.Entities[i].Position.Z < down)
                        {
                            MagicAttack(spell, _Entities.Entities[i]);
                        }
                    }
                }
                else if (spell.CastType == SpellCastType.Self)
                {
                    MagicUse(spell);
                }
            }
            else if (ent.InteractEntity != -1)
            {
                // An index target is hit only if it is an enemy projectile or a mob, and only when
                // the exploding entity carries a spell in its tag.
                if (_Entities.Entities[ent.InteractEntity].EntityType == TDEntityType.EnemyProjectil ||
                  _Entities.Entities[ent.InteractEntity].EntityType == TDEntityType.Mob)
                {
                    if (ent.GetTag() != null)
                    {
                        MagicAttack((Spell)ent.GetTag(), _Entities.Entities[ent.InteractEntity]);
                    }
                }
            }

            // With no explosion key, the spell effects above still happen, but nothing is spawned.
            if (ent.ExplosionEntityKey.Length == 0)
                return 0;

            TDEntity subent = _assetManager.StockEntities[ent.ExplosionEntityKey].Clone(new Vector2(ent.Position.X, ent.Position.Z), _randomGenerator, string.Empty);

            if (ent.InteractEntity >= 0)
            {
                // When the explosion had an entity target, the spawned effect is moved onto that
                // target.
                subent.Position = _Entities.Entities[ent.InteractEntity].Position;
            }

            AddEntityToGame(subent);

            return 1;
        }

        private void UpdateSprites()
        {
            // The count is taken first, so sprites that Animate appends are not animated until the
            // next call.
            int count = _Sprites.Count;
            Entity sprite;

            for (int i = 0; i < count; i++)
            {
                sprite = _Sprites.Entities[i];

                if (sprite.AutoTrashed)
                {
                    // An auto-trashed sprite is trashed before the visibility check, so it is
                    // never animated.
                    sprite.Trashed = true;
                }

                if (!sprite.Trashed && sprite.Visible)
                {
                    List<Entity> result = sprite.Animate(_viewPortManager, _randomGenerator, null);

                    if (result != null && result.Count > 0)
                    {
                        _Sprites.AddRange(result.ToArray());
                    }
                }
            }
        }

        private void UpdatePlayer()
        {
            _Hero.Regenerate();

            // A level-up refreshes the loot table and plays the level-up sprite, sound and
            // message.
            if (_Hero.LevelUp())
            {
                UpdateLootTable();
                _Sprites.Add(_assetManager.StockSprites["level_up"].Clone());
                _soundManager.PlayFX("levelled_up");
                ShowMessage("level_up");
            }

            if (_Hero.Health.Percent <= DEFAULT_VIEW_HEIGHT)
            {
                // Example: at 20% health the overlay alpha is 1 - (0.2 + 0.3) = 0.5. It reaches 0
                // at 70%.
                _hudCtls["SCREENDAMAGE"].Alpha = 1f - ((_Hero.Health.Percent / 100f) + 0.3f);
                _hudCtls["SCREENDAMAGE"].Visible = true;
            }
            else
            {
                _hudCtls["SCREENDAMAGE"].Visible = false;
            }

            _hudCtls["HEALTH_VALUE"].Text = _Hero.Health.ToString();
            _hudCtls["MANA_VALUE"].Text = _Hero.Mana.ToString();
            _mainHud.SetWildcardControlAlphaFade("QUEST_", 0.005f);

            if (_hudCtls["BLACKFADE"].Alpha > 0.0f)
            {
                // BLACKFADE fades by 0.06 each call until its alpha is no longer above zero.
                _hudCtls["BLACKFADE"].Alpha -= 0.06f;
            }

            _hudCtls["HEALTH"].MaxValue = _Hero.Health.MaxValue;
            _hudCtls["HEALTH"].Value = _Hero.Health.Value;

            _hudCtls["MANA"].MaxValue = _Hero.Mana.MaxValue;
            _hudCtls["MANA"].Value = _Hero.Mana.Value;

            // These three alphas go down every call, with no lower limit set here.
            _hudCtls["FADEMESSAGE"].Alpha -= 0.015f;
            _hudCtls["SUFFER_OVERLAY"].Alpha -= 0.01f;
            _hudCtls["BLOOD_SPLAT"].Alpha -= 0.015f;

            // Both hand cooldowns count down by one per call until they reach zero.
            if (_hudCtls["RIGHTHAND_COOLDOWN"].Value > 0.0f)
            {
                _hudCtls["RIGHTHAND_COOLDOWN"].Value -= 1;
            }
            if (_hudCtls["LEFTHAND_COOLDOWN"].Value > 0.0f)
            {
                _hudCtls["LEFTHAND_COOLDOWN"].Value -= 1;
            }

            _hudCtls["PICKUP"].Visible = (_Entities.SelectedIndex != -1);
            // The USE button appears when interaction is possible or the player entity has an
            // interaction target.
            _hudCtls["USE"].Visible = ((_canInteract || _playerEntity.InteractEntity != -1));

            JoystickReading result;
            KeyboardState kbState = Keyboard.GetState();

            // Each of W, S, A and D feeds the move joystick a fixed point relative to its
            // Position, then sends an empty HUD command. Only the first key held, checked in W, S,
            // A, D order, takes effect.
            if (kbState.IsKeyDown(Keys.W))
            {
                HandleMoveJoystick(new Vector2(_moveJoystick.Position.X + _moveJoystick.MaxExtents, _moveJoystick.Position.Y));
                HandleHudCommand(string.Empty);
            }
            else if (Keyboard.GetState().IsKeyDown(Keys.S))
            {
                HandleMoveJoystick(new Vector2(_moveJoystick.Position.X + _moveJoystick.MaxExtents, _moveJoystick.Position.Y + _moveJoystick.Size));
                HandleHudCommand(string.Empty);
            }
            else if (Keyboard.GetState().IsKeyDown(Keys.A))
            {
                HandleMoveJoystick(new Vector2(_moveJoystick.Position.X, _moveJoystick.Position.Y + _moveJoystick.MaxExtents));
                HandleHudCommand(string.Empty);
            }
            else if (Keyboard.GetState().IsKeyDown(Keys.D))
            {
                HandleMoveJoystick(new Vector2(_moveJoystick.Position.X + _moveJoystick.Size, _moveJoystick.Position.Y + _moveJoystick.MaxExtents));
                HandleHudCommand(string.Empty);
            }
            else if (Keyboard.GetState().IsKeyUp(Keys.W) ||
                    Keyboard.GetState().IsKeyUp(Keys.S) ||
                    Keyboard.GetState().IsKeyUp(Keys.A) ||
                    Keyboard.GetState().IsKeyUp(Keys.D))
            {
                _moveJoystick.Recenter();
            }

            // The keyboard and HUD steps above run in every state, but touch input and view
            // autocentering run only while the state is Playing.
            if (_gameState != GameState.Playing)
                return;

            // result keeps the look reading from the last pressed or moved touch handled this
            // frame. If no touch reaches the look step, it stays the reading built here.
            result = new JoystickReading(true);
            TouchCollection touchCollection = TouchPanel.GetState();

            foreach (TouchLocation tl in touchCollection)
            {
                switch (tl.State)
                {
                    case TouchLocationState.Moved:
                    case TouchLocationState.Pressed:

                        // _inputDrops counts touch events still to ignore, and each ignored event
                        // lowers it by one. The continue moves on to the next touch, not out of
                        // the switch.
                        if (_inputDrops > 0)
                        {
                            _inputDrops--;
                            continue;
                        }

                        HandleMoveJoystick(tl.Position);

                        result = HandleLookJoystick(tl.Position);

                        if (tl.State == TouchLocationState.Pressed)
                        {
                            // HUD taps are tested only on a new press, so holding or dragging a
                            // finger does not repeat a command.
                            HandleHudCommand(_mainHud.TapTest(tl.Position, _assetManager));
                        }
                        break;

                    case TouchLocationState.Released:

                        if (_inputDrops > 0)
                        {
                            _inputDrops--;
                            continue;                            
                        }

                        // Any release recenters both joysticks, even when another finger is still
                        // down.
                        _lookJoystick.Recenter();
                        _moveJoystick.Recenter();
                        break;
                }
            }

            // CameraY moves toward DEFAULT_VIEW_HEIGHT by Speed each frame and is clamped so it
            // never overshoots. The view is rebuilt only when CameraY changed.
            if (result.IsEmpty() && _gameOptions.AutocenterView)
            {
                if (_playerEntity.CameraY < DEFAULT_VIEW_HEIGHT)
                {
                    _playerEntity.CameraY += _playerEntity.Speed;

                    if (_playerEntity.CameraY > DEFAULT_VIEW_HEIGHT)
                    {
                        _playerEntity.CameraY = DEFAULT_VIEW_HEIGHT;
                    }

                    _playerEntity.UpdateView();
                }
                else if (_playerEntity.CameraY > DEFAULT_VIEW_HEIGHT)
                {
                    _playerEntity.CameraY -= _playerEntity.Speed;

                    if (_playerEntity.CameraY < DEFAULT_VIEW_HEIGHT)
                    {
                        _playerEntity.CameraY = DEFAULT_VIEW_HEIGHT;
                    }

                    _playerEntity.UpdateView();
                }
            }
        }

        /// <summary>
        /// An empty reading recenters the look joystick. Readings under 20 units from the centre
        /// are a dead zone that changes nothing. Otherwise the dominant axis either turns the
        /// player or tilts the camera, and the angle is normalized before the view is rebuilt.
        /// </summary>
        private JoystickReading HandleLookJoystick(Vector2 position)
        {
            JoystickReading result = _lookJoystick.TapAndDragChecked(position.X, position.Y);

            if (result.IsEmpty())
            {
                _lookJoystick.Recenter();
            }
            else
            {
                if (result.Distance < 20f)
                {
                    //Center
                }
                else
                {
                    Vector2 reading = result.TapPoint - result.ButtonCenter;

                    // Horizontal wins unless the vertical part exceeds the horizontal part by 10
                    // or more. For example, a reading of (15, 20) turns right because 15 > 10.
                    if (Math.Abs(reading.X) > Math.Abs(reading.Y) - 10f)
                    {
                        if (reading.X < 0)
                        {
                            // The turn step uses Speed divided by DEFAULT_VIEW_HEIGHT, scaled by
                            // the joystick's ApplyPercent of this reading.
                            _playerEntity.Direction -= _lookJoystick.ApplyPercent(result, _playerEntity.Speed / DEFAULT_VIEW_HEIGHT);
                        }
                        else
                        {
                            _playerEntity.Direction += _lookJoystick.ApplyPercent(result, _playerEntity.Speed / DEFAULT_VIEW_HEIGHT);
                        }
                    }
                    else
                    {
                        if (reading.Y < 0)
                        {
                            // Dragging up raises CameraY unless InvertView is set, in which case
                            // it lowers it. Limits are checked before each step, so CameraY can
                            // pass -10 or 50 by at most one step.
                            if (_gameOptions.InvertView == true)
                            {
                                if (_playerEntity.CameraY > -10)
                                {
                                    _playerEntity.CameraY -= _lookJoystick.ApplyPercent(result, _playerEntity.Speed);
                                }
                            }
                            else
                            {
                                if (_playerEntity.CameraY < 50)
                                {
                                    _playerEntity.CameraY += _lookJoystick.ApplyPercent(result, _playerEntity.Speed);
                                }
                            }
                        }
                        else
                        {
                            if (_gameOptions.InvertView == true)
                            {
                                if (_playerEntity.CameraY < 50)
                                {
                                    _playerEntity.CameraY += _lookJoystick.ApplyPercent(result, _playerEntity.Speed);
                                }
                            }
                            else
                            {
                                if (_playerEntity.CameraY > -10)
                                {
                                    _playerEntity.CameraY -= _lookJoystick.ApplyPercent(result, _playerEntity.Speed);
                                }
                            }
                        }
                    }

                    // Normalized after every non-dead-zone reading, including pure tilts, then the
                    // view is rebuilt.
                    _playerEntity.Direction = GameMath.FixAngle(_playerEntity.Direction);

                    _playerEntity.UpdateView();
                }
            }

            return result;
        }
    }
}
