/*
 * Loads the dungeon map for the hero's current map index, either from the player's save slot in
 * isolated storage or from the title content. It places the player on the matching entrance tile,
 * spawns entities, and queues the models, textures and sounds the level needs so the asset manager
 * can load them in a later loading cycle. CreateEntity turns a spawn tile into an item or creature
 * entity, and PlayGame puts the loaded level into play. The loot table, equipment HUD state and
 * skill level-ups are rebuilt from _gameItems, _Hero and the current map's entry in _MapList,
 * which every method here reads.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.RPG;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Display;

using DungeonStalker2FREE.Core;

namespace DungeonStalker2FREE
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public partial class DungeonStalker2 : Game
    {

        /// <summary>
        /// Builds one entity for a spawn tile and appends it to _Entities. Items get a fresh
        /// default entity carrying a spawned inventory package, while everything else is cloned
        /// from the stock entity stored under key. Positions subtract 25 from tile X and Y, so tile
        /// (100, 200) yields world X 75 and Z 175.
        /// </summary>
        private void CreateEntity(TileEntity tile, string key)
        {

            TDEntity newEntity = null;
            

            // The branch is chosen by the tile's own SpawnKey, but the lookup uses key, so
            // the two must agree on whether this is an item.
            if (tile.SpawnKey.IndexOf("item_") != -1)
            {
                // The lookup result is dereferenced straight away, so key must name an entry in
                // _gameItems.
                InventoryItem item = InventoryHelper.GetInventoryListItem(_gameItems, key);

                newEntity = GetDefaultItemEntity(item.MapEntity);

                newEntity.SetSourceKey(key);

                if (item.SpecificTexture.Length != 0)
                {
                    //This way we can specify a texture which is not defined in the source model
                    //Handy to differentiate coins.
                    newEntity.SpecificTexture = item.SpecificTexture;
                }

                // itemBelow and itemAbove tiles get a fixed height of 19.7, also recorded in
                // YAdjust. Other item tiles get a random height in [0, 0.1) from NextDouble()/10,
                // so a draw of 0.734 becomes 0.0734.
                if (tile.TileType == TileBlockType.itemBelow || tile.TileType == TileBlockType.itemAbove)
                {
                    //We need to center the Y on the point if we want it to non-solid ( items ).
                    newEntity.Position = new Vector3((tile.Position.X - 25.0f), 19.7f, (tile.Position.Y - 25.0f));
                    newEntity.YAdjust = 19.7f;
                }
                else
                {
                    newEntity.Position = new Vector3((tile.Position.X - 25.0f), (float)((_randomGenerator.NextDouble())/10), (tile.Position.Y - 25.0f));
                }
                

                //Chose a default internal item in it's stead.
                newEntity.SetCarriedPackage(InventoryHelper.SpawnItemByKey(item.ItemKey, _gameItems, _MapList[_Hero.MapIndex].BaseLevel, _randomGenerator));

                //Prepares the model to be loaded in the next loading cycle
                _assetManager.AddStockEntityModel(item.MapEntity, "Enemies");

                
                // and its texture nonetheless
                if (item.SpecificTexture.Length != 0)
                {
                    _assetManager.EnqueueAsset("Models/art/" + item.SpecificTexture);
                }
            }
            else
            {
                //Prepares the model to be loaded in the next loading cycle
                _assetManager.AddStockEntity(key, "Enemies");
                
                // The clone receives the tile centre shifted by 25 units and the shared random
                // generator. SpawnTile keeps the unshifted tile coordinates.
                newEntity = _assetManager.StockEntities[key].Clone(new Vector2((tile.Position.X - 25.0f), (tile.Position.Y - 25.0f)), _randomGenerator, key);
                newEntity.SpawnTile = tile.Position;

                // Only enemies and NPCs get stats scaled to the current map's BaseLevel; other
                // non-item entities keep their cloned stats.
                if (newEntity.EntityType == TDEntityType.enemy || newEntity.EntityType == TDEntityType.npc)
                {
                    newEntity.InitializeStats(_MapList[_Hero.MapIndex].BaseLevel);
                }
            }

            _Entities.Add(newEntity);

        }

        /// <summary>
        /// Items are non-solid and stationary, with an emissive colour of 0.2 on each channel;
        /// ModelKey is the item's MapEntity.
        /// </summary>
        private TDEntity GetDefaultItemEntity(string key)
        {
            return new TDEntity() { EntityType = TDEntityType.item, MoveMode = TDEntityMoveMode.still, Solid = false, EmissiveColor = new Vector3(0.2f, 0.2f, 0.2f), ModelKey = key };
        }

        
        /// <summary>
        /// Puts the loaded level into play by resetting every tile, refreshing the map and player,
        /// and positioning the HUD. It then switches to Playing and shows the map's start message.
        /// The town track plays only on non-combat maps, and sound is stopped on combat maps.
        /// </summary>
        private void PlayGame()
        {
            foreach (TileEntity t in _currentLevel.Tiles)
            {
                
                // Every tile is reverse-operated with a synthetic GameTime of zero elapsed and one
                // hour total time.
                t.ReverseOperateTile(_assetManager, new GameTime(TimeSpan.FromMilliseconds(0), TimeSpan.FromHours(1)));
                
            }

            UpdateMap(null);

            UpdatePlayer();

            //For position / visibility purposes
            HandleHudCommand("");

            _gameState = GameState.Playing;

            // The message key is the map name with ".START" appended, so a map named "Crypt" shows
            // "Crypt.START".
            ShowMessage(_MapList[_Hero.MapIndex].MapName + ".START");
            
            if (!_MapList[_Hero.MapIndex].Combat)
            {
                _soundManager.Play("town", false);
            }
            else
            {
                _soundManager.Stop();
            }
        }


        /// <summary>
        /// Rebuilds _currentLevel for _MapList[_Hero.MapIndex]. previousmap names the map just left
        /// and selects which roomInChange tile the player starts on. switchinglevel forces that
        /// placement even when a saved copy of the map exists. Volatile assets are unloaded first,
        /// and the method ends by setting the asset manager's load-start flag.
        /// </summary>
        private void LoadMap(string previousmap, bool switchinglevel)
        {
            
            
            string mapFullName = "";
            
            GameSlot slot = GetPlayerSlot();

            IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication();

            _assetManager.UnloadVolatile();

            _currentLevel = null;

            // A saved copy lives under "<slot ID>/<FullMapName>" with a companion ".minimap" file.
            // When it is present, mapFullName is set and the level loads from it. Otherwise the
            // level comes from Content/Levels and mapFullName stays empty.
            if (isf.FileExists(String.Format("{0}/{1}", slot.ID, _MapList[_Hero.MapIndex].FullMapName)))
            {

                mapFullName = String.Format("{0}/{1}", slot.ID, _MapList[_Hero.MapIndex].FullMapName);
                _currentLevel = Room.Load(isf.OpenFile(mapFullName, FileMode.Open), isf.OpenFile(mapFullName + ".minimap", FileMode.Open));
                
            }
            else
            {
                _currentLevel = Room.Load(TitleContainer.OpenStream("Content/Levels/" + _MapList[_Hero.MapIndex].MapName));

                // Levels loaded from content start with a new minimap state array of 3600 zeroed
                // entries.
                _currentLevel.MinimapState = new int[3600];
            }

           
            _currentLevel.AutomapSize = 2;
            

            // Tile coordinates are initialised before the room is queued and before any tile
            // position is read below.
            _currentLevel.InitTileCoordinates();

             
            _currentLevel.RoomSoundRequired += new SoundRequiredDelegate(OnRoomSoundRequired);

            
            _assetManager.EnqueueRoom(_currentLevel);

            if (_playerEntity == null)
            {
                CreateDefaultEntity();
            }

            string soundname = "";

            // Player placement happens only for a level loaded from content or an explicit level
            // switch. Reloading a saved map without switching leaves _playerEntity's position
            // unchanged. Both branches queue each non-empty tile's sound, found from its first
            // animation frame.
            if (mapFullName.Length == 0 || switchinglevel )
            {
                foreach (TileEntity t in _currentLevel.Tiles)
                {
                    if (t.TileType != TileBlockType.none)
                    {
                       
                        soundname = GetSoundName(t.AnimationFrames[0]);
                        
                        if (soundname.Length != 0)
                        {
                            _assetManager.EnqueueAsset("temp__Sounds/" + soundname);
                        }

                        if (t.TileType == TileBlockType.roomInChange)
                        {
                            // With no previous map, the entrance whose TileKey is empty is chosen;
                            // otherwise it is the entrance whose TileKey equals previousmap. If
                            // several match, the last one in Tiles wins, because each match
                            // overwrites the direction and position. For example, previousmap
                            // "town" picks the entrance keyed "town".
                            if ((t.TileKey.Length == 0 && previousmap.Length == 0) || (t.TileKey == previousmap && previousmap.Length != 0))
                            {

                                _playerEntity.Direction = t.Direction.X;

                                // Matrices are refreshed before the player is put on this tile.
                                t.UpdateMatrices(_currentLevel);

                                // The player stands at the tile centre shifted by 25 on X and Z,
                                // at DEFAULT_VIEW_HEIGHT, facing the tile's Direction.X.
                                _playerEntity.Position = new Vector3((t.Position.X - 25.0f), DEFAULT_VIEW_HEIGHT, (t.Position.Y - 25.0f));

                            }
                            
                        }
                    }
                }
            }
            else
            {
                foreach (TileEntity t in _currentLevel.Tiles)
                {
                    if (t.TileType != TileBlockType.none)
                    {
                        soundname = GetSoundName(t.AnimationFrames[0]);

                        if (soundname.Length != 0)
                        {
                            _assetManager.EnqueueAsset("temp__Sounds/" + soundname);
                        }
                    }
                }
            }

        
            
            if (_MapList[_Hero.MapIndex].Background.Length != 0)
            {
                //This is likely to be a 2d surface behind the player for the purpose of an underground lake or something similar
                _assetManager.AddStockEntity(_MapList[_Hero.MapIndex].Background, "Enemies");
            }

            


            // SpawnMobs receives mapFullName, which is empty when the level came from content
            // rather than from a save.
            SpawnMobs(mapFullName);

            foreach (Spell sp in _availableSpells)
            {

                // Any exception while registering a spell's models is swallowed inside the loop,
                // so the remaining spells are still registered. A key of "." skips that
                // registration.
                try
                {
                    if (sp.EntityKey != ".")
                    {
                        //Preload the spell relevant model/texture
                        _assetManager.AddStockEntity(sp.EntityKey, "Enemies");
                        
                    }

                    if (sp.ExplosionEntityKey != ".")
                    {
                        //Preload the explosion entity relevant model/texture
                        _assetManager.AddStockEntity(sp.ExplosionEntityKey, "Enemies");
                    }
                }
                catch
                {

                }
            }

            _assetManager.AddStockEntity("teleport_pulse", "Enemies");

            // Diagonal movement for the entity list follows the map's FreeMove setting.
            _Entities.SetDiagonalMovement(_MapList[_Hero.MapIndex].FreeMove);

            isf.Dispose();
            isf = null;

                      

            // These shared sound effects are queued for every map. Alongside them go the map's
            // move sound and any non-empty ambient keys, all with the "temp__Sounds/" prefix.
            _assetManager.EnqueueAsset("temp__Sounds/" + "stairs");
            _assetManager.EnqueueAsset("temp__Sounds/" + "hammer");
            _assetManager.EnqueueAsset("temp__Sounds/" + "trumpet");                        
            _assetManager.EnqueueAsset("temp__Sounds/" + "weapon_hit1");
            _assetManager.EnqueueAsset("temp__Sounds/" + "weapon_hit2");
            _assetManager.EnqueueAsset("temp__Sounds/" + "weapon_hit3");
            _assetManager.EnqueueAsset("temp__Sounds/" + "weapon_swing");
            _assetManager.EnqueueAsset("temp__Sounds/" + "weapon_parry");            
            _assetManager.EnqueueAsset("temp__Sounds/" + "suffer1");
            _assetManager.EnqueueAsset("temp__Sounds/" + "suffer2");
            _assetManager.EnqueueAsset("temp__Sounds/" + "player_death");
            _assetManager.EnqueueAsset("temp__Sounds/" + "levelled_up");
            _assetManager.EnqueueAsset("temp__Sounds/" + "teleport");
            _assetManager.EnqueueAsset("temp__Sounds/" + "magic_loop");
            _assetManager.EnqueueAsset("temp__Sounds/" + "quest");
            _assetManager.EnqueueAsset("temp__Sounds/" + "level_up");
            _assetManager.EnqueueAsset("temp__Sounds/" + "quest_writing");

            _assetManager.EnqueueAsset("temp__Sounds/" + _MapList[_Hero.MapIndex].MoveSoundkey);

            if (_MapList[_Hero.MapIndex].AmbientSoundKeyA.Length != 0)
            {
                _assetManager.EnqueueAsset("temp__Sounds/" + _MapList[_Hero.MapIndex].AmbientSoundKeyA);
            }
            if (_MapList[_Hero.MapIndex].AmbientSoundKeyB.Length != 0)
            {
                _assetManager.EnqueueAsset("temp__Sounds/" + _MapList[_Hero.MapIndex].AmbientSoundKeyB);
            }
            

            _assetManager.EnqueueAsset("temp__Sounds/" + "gui_click");
            _assetManager.EnqueueAsset("temp__Sounds/" + "paper_turn");
            _assetManager.EnqueueAsset("temp__Sounds/" + "iron");
            _assetManager.EnqueueAsset("temp__Sounds/" + "leather");
            _assetManager.EnqueueAsset("temp__Sounds/" + "bottle");
            _assetManager.EnqueueAsset("temp__Sounds/" + "small_click");
            _assetManager.EnqueueAsset("temp__Sounds/" + "disappoint");
            
            // The load-start flag is set only after every asset above has been queued.
            _assetManager.SetLoadStartFlag();
        
        }

        /// <summary>
        /// Rebuilds _lootTable as a weighted list of indices into _gameItems. An item qualifies
        /// when MinLevelDrop is non-zero and at most the hero's level, and DropChance is non-zero;
        /// its index is then added DropChance times, truncated to int. For example, item 4 with
        /// DropChance 3 and MinLevelDrop 2, at hero level 5, adds 4, 4, 4; an item with
        /// MinLevelDrop 0 is never added.
        /// </summary>
        public void UpdateLootTable()
        {
            _lootTable.Clear();
            for (int i = 0; i < _gameItems.Count; i++)
            {
                if (_gameItems[i].MinLevelDrop != 0 && _gameItems[i].MinLevelDrop <= _Hero.Level && _gameItems[i].DropChance != 0)
                {
                    for (int j = 0; j < (int)_gameItems[i].DropChance; j++)
                    {
                        _lootTable.Add(i);
                    }

                }
            }
        }


        /// <summary>
        /// Refreshes the cached _mainHand and _offHand from the hero's equipment. Each hand's
        /// cooldown bar is reset to 0, with its maximum set to the item's Frequency. The hand,
        /// cooldown and magic controls show only on combat maps, and the method finishes by
        /// recomputing the hero's stat effects.
        /// </summary>
        private void UpdatePlayerStatus()
        {

            _mainHand = InventoryHelper.GetItemAtSlot("RIGHTHAND", _Hero.Equipment);

            if (_mainHand != null)
            {
                _hudCtls["RIGHTHAND_COOLDOWN"].Value = 0.0f;
                _hudCtls["RIGHTHAND_COOLDOWN"].MaxValue = _mainHand.Frequency;
                
                _hudCtls["RIGHTHAND"].Visible = _hudCtls["RIGHTHAND_COOLDOWN"].Visible = _MapList[_Hero.MapIndex].Combat;
            }
            else
            {
                _hudCtls["RIGHTHAND"].Visible = _hudCtls["RIGHTHAND_COOLDOWN"].Visible = false;
            }

            _offHand = InventoryHelper.GetItemAtSlot("LEFTHAND", _Hero.Equipment);

            // The off-hand controls show only for an item with Hands equal to 1. An empty slot or
            // any other Hands value hides them, so the else-if test always holds when it is
            // reached.
            if(_offHand == null || _offHand.Hands != 1)
            {
                _hudCtls["LEFTHAND"].Visible = _hudCtls["LEFTHAND_COOLDOWN"].Visible = false;
            }
            else if (_offHand.Hands == 1)
            {
                _hudCtls["LEFTHAND_COOLDOWN"].Value = 0.0f;
                _hudCtls["LEFTHAND_COOLDOWN"].MaxValue = _offHand.Frequency;

                _hudCtls["LEFTHAND"].Visible = _hudCtls["LEFTHAND_COOLDOWN"].Visible = _MapList[_Hero.MapIndex].Combat;

            }

            // The magic control needs both a hero who knows magic and a combat map.
            _hudCtls["MAGIC"].Visible = _Hero.KnownsMagic && _MapList[_Hero.MapIndex].Combat;
            
            _Hero.UpdateStatsEffects();

        }

        /// <summary>
        /// Opens the inventory screen, fills its details, plays the page-turn effect and switches
        /// the state to PlayerDetail.
        /// </summary>
        private void DisplayPlayerDetail()
        {
            _viewPortManager.ActivateScreen("inventory");
            SetupDetailScreen(_viewPortManager.GetScreen("inventory"));
            _soundManager.PlayFX("paper_turn");
            _gameState = GameState.PlayerDetail;
        }
        
        /// <summary>
        /// Strips every "_LEVEL_UP" from the command to get a skill effect key, so
        /// "FIREBALL_LEVEL_UP" becomes "FIREBALL". The first matching SkillDefinition either adds a
        /// new level-1 skill or raises the existing one, recomputes both values for the new level
        /// and spends one skill point. With no match nothing is spent, but the detail screen and
        /// player status are still refreshed.
        /// </summary>
        private void HandleSkillLevelUp(string skill_up)
        {
            skill_up = skill_up.Replace("_LEVEL_UP", "" );

            foreach (SkillDefinition sd in _availableSkills)
            {
                if (sd.EffectKey == skill_up)
                {
                    PlayerSkill skill = SkillsHelper.GetSkill(skill_up, _Hero.Skills);

                    if (skill == null)
                    {
                        skill = new PlayerSkill() { EffectKey = skill_up, Level = 1 };
                        _Hero.Skills.Add(skill);
                    }
                    else
                    {
                        skill.Level++;
                    }
                    
                    skill.Value  = sd.GetFirstValue(skill.Level);
                    skill.SecondaryValue = sd.GetSecondValue(skill.Level);
                    _Hero.SkillPoints--;
                    _soundManager.PlayFX("quest_writing", 1f, 0f, 0f);
                    break;
                }
            }

            SetupDetailScreen(_viewPortManager.ActiveScreen);
            UpdatePlayerStatus();
        }
    }
}
