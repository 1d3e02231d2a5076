using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.Sprites;


namespace DungeonStalker2FREE
{
    public partial class DungeonStalker2 : Game
    {
        /// <summary>
        /// Pixels per map cell on the map screen; the map centring in UpdateInventoryScreen uses
        /// the same 9 per row.
        /// </summary>
        private const int MINIMAP_CELL = 9;

        /// <summary>
        /// Runs once the level's assets are queued or loaded, on both ways into a level (the
        /// loading screen from the titles and SwitchLevel). LoadMap has already placed the
        /// player; PlayGame later shows the start message and plays the music. Calling it again
        /// before PlayGame changes nothing.
        /// </summary>
        private void EnterLevel()
        {
            _mainHud = _viewPortManager.GetScreen("main_hud");
            _hudCtls = _mainHud.GetAllControls();
            _MessageScreen = _viewPortManager.GetScreen("message");

            // Camera projection, joystick sides and the four-way option.
            InitCameraView();
            _playerEntity.UpdateView();

            // Weapons in hand and the HUD buttons that go with them, and the HUD parts the
            // tutorial has already revealed.
            UpdatePlayerStatus();
            UpdateTutorial();

            _respawnCounter = 0;

            // Update finishes the asset queue in this state, then starts play with PlayGame.
            _gameState = GameState.Loading;
        }

        /// <summary>
        /// A new hero's entity: it stands at eye height and walks at WALK_SPEED; LoadMap then
        /// puts it on the level's entrance.
        /// </summary>
        private void CreateDefaultEntity()
        {
            _playerEntity = new TDEntity()
            {
                EntityType = TDEntityType.Player,
                Speed = WALK_SPEED,
                CameraY = DEFAULT_VIEW_HEIGHT,
                Position = new Vector3(0f, DEFAULT_VIEW_HEIGHT, 0f)
            };
        }

        /// <summary>
        /// A map read from the game's content gets an entity on every tile with a SpawnKey. A map
        /// read from the slot (mapFullName is its path there) gets back the entities SaveLevel
        /// stored under the same path, and their models are queued again.
        /// </summary>
        private void SpawnMobs(string mapFullName)
        {
            if (mapFullName.Length == 0)
            {
                foreach (TileEntity t in _currentLevel.Tiles)
                {
                    if (t.SpawnKey.Length != 0)
                    {
                        CreateEntity(t, t.SpawnKey);
                    }
                }
                return;
            }

            _Entities.Load(mapFullName);

            for (int i = 0; i < _Entities.Count; i++)
            {
                TDEntity e = _Entities.Entities[i];
                if (e.EntityType == TDEntityType.enemy || e.EntityType == TDEntityType.npc)
                {
                    // Monsters and people come from a stock entity, which also brings their
                    // sounds and lets them respawn.
                    _assetManager.AddStockEntity(e.GetSourceKey(), "Enemies");
                }
                else
                {
                    if (e.ModelKey.Length != 0)
                    {
                        _assetManager.AddStockEntityModel(e.ModelKey, "Enemies");
                    }
                    if (e.SpecificTexture.Length != 0)
                    {
                        _assetManager.EnqueueAsset("Models/art/" + e.SpecificTexture);
                    }
                }
            }
        }

        /// <summary>
        /// Brings back killed monsters: a spawn tile of an enemy gets a new one only when no living
        /// monster of its kind came from that tile. Only kinds already loaded for this level come
        /// back, since nothing loads during play.
        /// </summary>
        private void Respawn()
        {
            foreach (TileEntity t in _currentLevel.Tiles)
            {
                if (t.SpawnKey.Length == 0 || !_assetManager.StockEntities.ContainsKey(t.SpawnKey))
                    continue;

                TDEntity stock = _assetManager.StockEntities[t.SpawnKey];
                if (stock.EntityType != TDEntityType.enemy)
                    continue;

                bool living = false;
                for (int i = 0; i < _Entities.Count && !living; i++)
                {
                    TDEntity e = _Entities.Entities[i];
                    living = !e.Trashed && e.State != TDAnimationState.Dead
                        && e.SpawnTile == t.Position && e.GetSourceKey() == t.SpawnKey;
                }

                if (!living)
                {
                    CreateEntity(t, t.SpawnKey);
                }
            }
        }

        /// <summary>
        /// The splash picture, with splash_progress along its bottom edge revealed as far as the
        /// startup queue has loaded.
        /// </summary>
        private void DrawSplash()
        {
            float perc = 100 - (_assetManager.QueuedAssets.Count / (_assetManager.LoadCounterFlag / 100f));
            Texture2D progress = _assetManager.Textures["splash_progress"];

            GraphicsDevice.Clear(Color.Black);
            _drawBatch.Begin();
            _drawBatch.Draw(_assetManager.Textures["splash"], Vector2.Zero, Color.White);
            _drawBatch.Draw(progress,
                new Vector2(0f, _viewPortManager.ViewHeight - progress.Height),
                new Rectangle(0, 0, (int)(progress.Width * perc / 100f), progress.Height),
                Color.White);
            _drawBatch.End();
        }

        /// <summary>
        /// Full-page screens (titles, loading, detail pages, pause); the map page also gets the
        /// explored part of the level.
        /// </summary>
        private void DrawCurrentScreen()
        {
            GraphicsDevice.Clear(_viewPortManager.ActiveScreen.Background);
            _drawBatch.Begin();
            _viewPortManager.ActiveScreen.Draw(_drawBatch, _assetManager);
            if (_viewPortManager.ActiveScreenKey == "map")
            {
                DrawMinimap();
            }
            _drawBatch.End();
        }

        /// <summary>
        /// Over the 3D view: the HUD, the floating sprites, the joysticks while playing, and the
        /// screen that is open over the HUD (message, dialogue, spell casting), if any.
        /// </summary>
        private void DrawPlayCurrentScreen()
        {
            _drawBatch.Begin();
            _mainHud.Draw(_drawBatch, _assetManager);
            DrawSprites();
            if (_gameState == GameState.Playing)
            {
                _moveJoystick.DrawJoystick(_drawBatch, _assetManager);
                _lookJoystick.DrawJoystick(_drawBatch, _assetManager);
            }
            if (_viewPortManager.ActiveScreen != _mainHud)
            {
                _viewPortManager.ActiveScreen.Draw(_drawBatch, _assetManager);
            }
            _drawBatch.End();
        }

        private void DrawSprites()
        {
            for (int i = 0; i < _Sprites.Count; i++)
            {
                Entity sprite = _Sprites.Entities[i];
                if (sprite.Trashed || !sprite.Visible)
                    continue;

                Vector2 position = sprite.Position;
                if (sprite.IsFollowingAModel)
                {
                    // Sprites attached to a 3D entity are drawn where it shows on screen, and not
                    // at all when it is behind the far plane.
                    if (!sprite.ProjectToModel(GraphicsDevice, _playerEntity, _Projection))
                        continue;
                    position = sprite.ProjectedPosition;
                }

                Color tint = sprite.Tint * sprite.Alpha;
                if (sprite.Text.Length != 0)
                {
                    _drawBatch.DrawString(_assetManager.Fonts["gamefonts"], sprite.Text, position, tint, sprite.RenderAngle, sprite.Center, sprite.Scale, SpriteEffects.None, 0f);
                }
                else if (!string.IsNullOrEmpty(sprite.CurrentTexture))
                {
                    _drawBatch.Draw(_assetManager.Textures[sprite.CurrentTexture], position, null, tint, sprite.RenderAngle, sprite.Center, sprite.Scale, SpriteEffects.None, 0f);
                }
            }
        }

        /// <summary>
        /// Explored cells of the level, one map_ picture per cell, scrolled by _minimapScrollY,
        /// and the player's arrow turned to the way the player faces.
        /// </summary>
        private void DrawMinimap()
        {
            Vector2 origin = new Vector2((_viewPortManager.ViewWidth - 60 * MINIMAP_CELL) / 2, 150f - _minimapScrollY);

            for (int i = 0; i < _currentLevel.Tiles.Length; i++)
            {
                if (_currentLevel.MinimapState[i] == 0)
                    continue;

                TileEntity tile = _currentLevel.Tiles[i];
                string frame = GetMinimapFrame(tile.TileType);
                if (frame.Length != 0)
                {
                    _drawBatch.Draw(_assetManager.Textures[frame],
                        new Rectangle((int)origin.X + tile.TileX * MINIMAP_CELL, (int)origin.Y + tile.TileY * MINIMAP_CELL, MINIMAP_CELL, MINIMAP_CELL),
                        Color.White);
                }
            }

            TileEntity here = _playerEntity.GetWalkingTile(_currentLevel);
            Texture2D arrow = _assetManager.Textures["map_player_direction"];
            _drawBatch.Draw(arrow,
                origin + new Vector2(here.TileX * MINIMAP_CELL + MINIMAP_CELL / 2f, here.TileY * MINIMAP_CELL + MINIMAP_CELL / 2f),
                null, Color.White, _playerEntity.Direction, new Vector2(arrow.Width / 2f, arrow.Height / 2f), 1f, SpriteEffects.None, 0f);
        }

        private static string GetMinimapFrame(TileBlockType type)
        {
            switch (type)
            {
                case TileBlockType.Nothing:
                    return string.Empty;
                case TileBlockType.Wall:
                    return "map_wall";
                case TileBlockType.Door:
                case TileBlockType.ShutDoor:
                    return "map_closed_door";
                case TileBlockType.OpenedDoor:
                    return "map_opened_door";
                case TileBlockType.AltarOff:
                case TileBlockType.AltarOn:
                    return "map_altar";
                case TileBlockType.TriggerOff:
                case TileBlockType.WallTriggerOff:
                    return "map_off_trig";
                case TileBlockType.TriggerOn:
                case TileBlockType.WallTriggerOn:
                    return "map_on_trig";
                case TileBlockType.Pit:
                    return "map_pit";
                case TileBlockType.LevelExit:
                    return "map_exit";
                case TileBlockType.Teleport:
                    return "map_teleport";
                default:
                    return "map_floor";
            }
        }

        /// <summary>
        /// The device states the 3D pass needs; the sprite batch of the previous frame leaves its
        /// own.
        /// </summary>
        private void Set3DSettings()
        {
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
        }

        /// <summary>
        /// Skinned models take the skin matrices (bonesMatrix); any mesh without a skinning effect
        /// is placed by its bone in bonesTransform.
        /// </summary>
        private void DrawSkinnedModel(Matrix transform, Matrix[] bonesMatrix, Matrix[] bonesTransform, Model model, float alpha, Vector3 emissive, TDEntityLight light0, TDEntityLight light1, TDEntityLight light2, string specificTexture)
        {
            GraphicsDevice.BlendState = alpha < 1f ? BlendState.AlphaBlend : BlendState.Opaque;
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    SkinnedEffect skinned = effect as SkinnedEffect;
                    if (skinned != null)
                    {
                        skinned.SetBoneTransforms(bonesMatrix);
                        ApplyEffect(effect, transform, AMBIENT_LIGHT_UP, emissive, light0, light1, light2, specificTexture, alpha);
                    }
                    else
                    {
                        ApplyEffect(effect, bonesTransform[mesh.ParentBone.Index] * transform, AMBIENT_LIGHT_UP, emissive, light0, light1, light2, specificTexture, alpha);
                    }
                }
                mesh.Draw();
            }
        }

        private void DrawModel(Matrix transform, Matrix[] bones, Model model, Vector3 emissive, TDEntityLight light0, TDEntityLight light1, TDEntityLight light2, string specificTexture, float alpha)
        {
            GraphicsDevice.BlendState = alpha < 1f ? BlendState.AlphaBlend : BlendState.Opaque;
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    ApplyEffect(effect, bones[mesh.ParentBone.Index] * transform, AMBIENT_LIGHT_UP, emissive, light0, light1, light2, specificTexture, alpha);
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Map tiles: opaque, with their own textures.
        /// </summary>
        private void DrawModelFlat(Matrix transform, Matrix[] bones, Model model, Vector3 emissive, TDEntityLight light0, TDEntityLight light1, TDEntityLight light2)
        {
            GraphicsDevice.BlendState = BlendState.Opaque;
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    ApplyEffect(effect, bones[mesh.ParentBone.Index] * transform, AMBIENT_LIGHT, emissive, light0, light1, light2, string.Empty, 1f);
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Camera, lights, emissive colour, alpha and (when given) a texture that replaces the
        /// model's own.
        /// </summary>
        private void ApplyEffect(Effect effect, Matrix world, Vector3 ambient, Vector3 emissive, TDEntityLight light0, TDEntityLight light1, TDEntityLight light2, string specificTexture, float alpha)
        {
            IEffectMatrices matrices = (IEffectMatrices)effect;
            matrices.World = world;
            matrices.View = _playerEntity.View;
            matrices.Projection = _Projection;

            IEffectLights lights = (IEffectLights)effect;
            lights.LightingEnabled = true;
            lights.AmbientLightColor = ambient;
            SetLight(lights.DirectionalLight0, light0);
            SetLight(lights.DirectionalLight1, light1);
            SetLight(lights.DirectionalLight2, light2);

            Texture2D texture = string.IsNullOrEmpty(specificTexture) ? null : _assetManager.Textures[specificTexture];
            BasicEffect basic = effect as BasicEffect;
            if (basic != null)
            {
                basic.EmissiveColor = emissive;
                basic.Alpha = alpha;
                if (texture != null)
                {
                    basic.Texture = texture;
                    basic.TextureEnabled = true;
                }
            }
            else
            {
                SkinnedEffect skinned = (SkinnedEffect)effect;
                skinned.EmissiveColor = emissive;
                skinned.Alpha = alpha;
                if (texture != null)
                {
                    skinned.Texture = texture;
                }
            }
        }

        private static void SetLight(DirectionalLight target, TDEntityLight light)
        {
            target.Enabled = light.IsLit;
            target.DiffuseColor = light.DiffuseColor;
            target.Direction = light.Direction;
            target.SpecularColor = light.SpecularColor;
        }
    }
}
