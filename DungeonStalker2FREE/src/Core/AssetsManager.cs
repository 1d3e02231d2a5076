/*
 * Keeps a queue of content paths, loads them one call at a time, and caches the results by file
 * name in separate dictionaries for textures, fonts, sound effects, songs and models. The Add and
 * Enqueue methods read entity, level, room and screen descriptions, mostly from XML, and turn each
 * referenced file into a queued path; EnqueueAsset drops duplicates and anything already cached.
 * LoadNext then takes one path, picks the asset type from substrings in the path, and chooses
 * between the long-lived content manager and VolatileContent. UnloadVolatile releases the volatile
 * side between loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylelin.Phone.XNA.Game;
using Microsoft.Xna.Framework.Content;
using System.Collections;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Sprites;
using Sylelin.Phone.XNA.Game.Modelling;

namespace DungeonStalker2FREE.Core
{
	class AssetsManager : IAssetsManager
	{
		private ContentManager _Manager;
		/// <summary>
		/// Every cache below is keyed by the file name with its folders removed by GetFile, so two
		/// assets that share a file name in different folders map to the same key.
		/// </summary>
		private Dictionary<string, Texture2D> _Textures = new Dictionary<string,Texture2D>();
		private Dictionary<string, SpriteFont> _Fonts = new Dictionary<string,SpriteFont>();
		private Dictionary<string, SoundEffect> _SoundEffects = new Dictionary<string, SoundEffect>();
		private Dictionary<string, Song> _Songs = new Dictionary<string, Song>();
		private Dictionary<string, Microsoft.Xna.Framework.Graphics.Model> _Models = new Dictionary<string, Microsoft.Xna.Framework.Graphics.Model>();
		public LevelsCollection Levels = new LevelsCollection();
		/// <summary>
		/// Holds full content paths, which may start with "temp__" to route the load through
		/// VolatileContent.
		/// </summary>
		public Queue<string> QueuedAssets = new Queue<string>();
		/// <summary>
		/// Holds the queue length captured by SetLoadStartFlag; this class never updates it
		/// afterwards.
		/// </summary>
		public float LoadCounterFlag;

		public Dictionary<string, Microsoft.Xna.Framework.Graphics.Model> Models
		{
			get { return _Models; }
			set { _Models = value; }
		}

		public Dictionary<string, Microsoft.Xna.Framework.Audio.SoundEffect> SoundEffects
		{
			get { return _SoundEffects; }
			set { _SoundEffects = value; }
		}

		public Dictionary<string, Texture2D> Textures
		{
			get { return _Textures; }
			set { _Textures = value; }
		}

		public Dictionary<string, SpriteFont> Fonts
		{
			get { return _Fonts; }
			set { _Fonts = value; }
		}

		public Dictionary<string, Song> Songs
		{
			get { return _Songs; }
			set { _Songs = value; }
		}

		public Dictionary<string, Entity> StockSprites = new Dictionary<string, Entity>();
		/// <summary>
		/// Must be assigned before the first temp__ asset, model or UnloadVolatile call, because
		/// the constructor only sets the long-lived manager.
		/// </summary>
		public ContentManager VolatileContent;
		public Dictionary<string, TDEntity> StockEntities = new Dictionary<string, TDEntity>();


		public AssetsManager(ContentManager manager)
		{
			_Manager = manager;
		}

		/// <summary>
		/// Loads at most one queued asset per call and returns false only when the queue was
		/// already empty. The tests run in a fixed order and the first match wins, so a path such
		/// as "Sounds/fonts_click" would be treated as a font.
		/// </summary>
		public bool LoadNext()
		{
			if (QueuedAssets.Count == 0)
			{
				return false;
			}

			string asset = QueuedAssets.Dequeue();
			// This test is case-sensitive, unlike the tests below it.
			if (asset.IndexOf("fonts") != -1)
			{
				Fonts.Add(GetFile(asset), _Manager.Load<SpriteFont>(asset));
				return true;
			}

			if (asset.ToLower().IndexOf("sound") != -1)
			{
				// For "temp__Sounds/hit" the prefix is stripped, VolatileContent loads
				// "Sounds/hit", and the cache key becomes "hit".
				if (asset.IndexOf("temp__") != -1)
				{
					SoundEffects.Add(GetFile(asset.Replace("temp__", string.Empty)),
						this.VolatileContent.Load<SoundEffect>(asset.Replace("temp__", string.Empty)));
				}
				else
				{
					SoundEffects.Add(GetFile(asset), _Manager.Load<SoundEffect>(asset));
				}
				return true;
			}

			if (asset.ToLower().IndexOf("music") != -1)
			{
				Songs.Add(GetFile(asset), _Manager.Load<Song>(asset));
				return true;
			}

			// "Models/orc" loads as a model through VolatileContent, while "Models/art/orc_skin"
			// falls through to the texture branch and goes through the long-lived manager.
			if (asset.ToLower().IndexOf("models") != -1 && asset.ToLower().IndexOf("/art/") == -1)
			{
				Models.Add(GetFile(asset), this.VolatileContent.Load<Microsoft.Xna.Framework.Graphics.Model>(asset));
				return true;
			}

			// A texture whose file name is already cached is skipped, but the call still returns
			// true, so the caller keeps draining the queue.
			if (!Textures.ContainsKey(GetFile(asset)))
			{
				if (asset.IndexOf("temp__") != -1)
				{
					Textures.Add(GetFile(asset.Replace("temp__", string.Empty)),
						this.VolatileContent.Load<Texture2D>(asset.Replace("temp__", string.Empty)));
				}
				else
				{
					Textures.Add(GetFile(asset), _Manager.Load<Texture2D>(asset));
				}
				
				return true;
			}
			return true;
		}

		/// <summary>
		/// Loads right away through the long-lived manager; Dictionary.Add throws if the file name
		/// is already cached.
		/// </summary>
		public void LoadNowModel(string file)
		{
			Models.Add(GetFile(file), _Manager.Load<Microsoft.Xna.Framework.Graphics.Model>(file));
		}

		/// <summary>
		/// Unlike the queued path, the key here is the asset argument as given, not a GetFile
		/// result, and a null folder falls back to "Screens/art/".
		/// </summary>
		public void LoadNow(string folder, string asset)
		{
			if (folder == null)
			{
				folder = "Screens/art/";
			}

			if (!Textures.ContainsKey(asset))
			{
				Textures.Add(asset, _Manager.Load<Texture2D>(folder + asset));
				return;
			}
		}

		/// <summary>
		/// Splits only on forward slashes: "Models/art/wall" gives "wall", and a name with no slash
		/// comes back unchanged.
		/// </summary>
		private string GetFile(string resname)
		{
			if (resname.IndexOf("/") != -1) {
				return resname.Substring(resname.LastIndexOf("/") + 1);
			}

			return resname;
		}

		/// <summary>
		/// Clears only volatile caches: models and sound effects go even when they were loaded
		/// through the long-lived manager, while textures and fonts stay, except the textures
		/// loaded through VolatileContent, which the unload disposes.
		/// </summary>
		public void UnloadVolatile()
		{
			this.VolatileContent.Unload();
			foreach (string key in _Textures.Where(t => t.Value.IsDisposed).Select(t => t.Key).ToList())
				_Textures.Remove(key);
			this.StockEntities.Clear();
			this._Models.Clear();
			this._SoundEffects.Clear();
			this.VolatileContent.RootDirectory = "Content";
		}

		public void EnqueueLevelEntities(int level)
		{
			
		}

		/// <summary>
		/// Reads Content\folder\name.xml once per entity name, queues every frame and sound it
		/// references, then registers it; a name that is already registered is ignored.
		/// </summary>
		public void AddStockSprite(string entityname, string entityfolder)
		{
			if (StockSprites.ContainsKey(entityname))
			{
				return;
			}

			var asset = Serialization.Load<Entity>("Content\\" + entityfolder + "\\" + entityname + ".xml");
			this.EnqueueEntity(asset, entityfolder);
			this.StockSprites.Add(entityname, asset);
		}

		/// <summary>
		/// Queues the model under "Models/", the specific texture under "Models/art/" so LoadNext
		/// treats it as a texture, and each non-null sound with the temp__ prefix so it goes
		/// through VolatileContent. ModelKey and SpecificTexture are read without a null check, so
		/// the XML must supply both.
		/// </summary>
		public void AddStockEntity(string entityname, string entityfolder)
		{
			if (StockEntities.ContainsKey(entityname))
			{
				return;
			}

			// load the entity asset from XML
			var asset = Serialization.Load<TDEntity>("Content\\" + entityfolder + "\\" + entityname + ".xml");
			
			// queue required assets for the entity
			// model first
			if(asset.ModelKey.Length != 0)
				this.EnqueueAsset("Models/" + asset.ModelKey);

			// now add the asset to the stock entity list
			this.StockEntities.Add(entityname, asset);

			// finally, check for a special tex2d
			if(asset.SpecificTexture.Length != 0)
				this.EnqueueAsset("Models/art/" + asset.SpecificTexture);

			// and sounds
			if(asset.SpawnSound != null)
				if(asset.SpawnSound.Key.Length != 0)
					this.EnqueueAsset("temp__Sounds/" + asset.SpawnSound.Key);

			if (asset.AttackSound != null)
				if (asset.AttackSound.Key.Length != 0)
					this.EnqueueAsset("temp__Sounds/" + asset.AttackSound.Key);

			if (asset.DeathSound != null)
				if (asset.DeathSound.Key.Length != 0)
					this.EnqueueAsset("temp__Sounds/" + asset.DeathSound.Key);

			if (asset.MoveSound != null)
				if (asset.MoveSound.Key.Length != 0)
					this.EnqueueAsset("temp__Sounds/" + asset.MoveSound.Key);
			
		}

		/// <summary>
		/// Only queues "Models/" plus the name; it does not add the name to StockEntities.
		/// </summary>
		public void AddStockEntityModel(string entityname, string entityfolder)
		{
			if (StockEntities.ContainsKey(entityname)) return;

			// hardcoded "models/"
			this.EnqueueAsset("Models/" + entityname);
		}

		/// <summary>
		/// Levels already in Levels are skipped; level 3 reads "Content\Levels\level3.xml" and
		/// queues its four textures from "levels/art/".
		/// </summary>
		public void EnqueueLevel(int level)
		{
			if (this.Levels.ContainsKey(level))
			{
				return;
			}

			this.Levels.Add(level, Serialization.Load<Level>("Content\\Levels\\level" + level + ".xml"));

			this.EnqueueAsset("levels/art/" + this.Levels[level].Background);
			this.EnqueueAsset("levels/art/" + this.Levels[level].NearTexture);
			this.EnqueueAsset("levels/art/" + this.Levels[level].MidTexture);
			this.EnqueueAsset("levels/art/" + this.Levels[level].FarTexture);

			this.EnqueueLevelEntities(level);
		}

		/// <summary>
		/// Entities with Text take their frames from "Screens/art/"; the others take them from
		/// contentfolder + "art/", so contentfolder should end with a slash, e.g. "Sprites/" gives
		/// "Sprites/art/".
		/// </summary>
		public void EnqueueEntity(Entity ent, string contentfolder)
		{
			if (ent.Text.Length == 0)
			{
				this.EnqueueFrames(ent.AnimationFrames, contentfolder + "art/");
			}
			else
			{
				EnqueueFrames(ent.AnimationFrames, "Screens/art/");
			}

			// do its explosion if it has one
			if (ent.Explosion != null)
			{
				EnqueueFrames(ent.Explosion.AnimationFrames, contentfolder + "art/");
				this.EnqueueSounds(ent.Explosion);
			}

			if (ent.AltExplosion != null)
			{
				EnqueueFrames(ent.AltExplosion.AnimationFrames, contentfolder + "art/");
				this.EnqueueSounds(ent.AltExplosion);
			}

			this.EnqueueSounds(ent);

			if (ent.FireEntities != null)
			{
				foreach (Entity fireEnt in ent.FireEntities)
				{
					// Projectile entities are queued recursively with the same content folder.
					this.EnqueueEntity(fireEnt, contentfolder);
				}
			}
		}

		/// <summary>
		/// entity.Sounds and its Spawn and Periodic entries must be non-null; only their keys may
		/// be empty. The "Sound/" prefix matches LoadNext's sound branch without temp__, so these
		/// load through the long-lived manager.
		/// </summary>
		private void EnqueueSounds(Entity entity)
		{
			// sounds come with the sprite
			if (!string.IsNullOrEmpty(entity.Sounds.Spawn.Key))
				this.EnqueueAsset("Sound/" + entity.Sounds.Spawn.Key);

			if (!string.IsNullOrEmpty(entity.Sounds.Periodic.Key))
				this.EnqueueAsset("Sound/" + entity.Sounds.Periodic.Key);
		}

		private void EnqueueFrames(string[] frames, string basefolder)
		{
			if (frames == null || frames.Length == 0)
			{
				return;
			}

			foreach (string frame in frames)
			{
				EnqueueAsset(basefolder + frame);
			}
		}

		/// <summary>
		/// Rejects empty names, names already waiting in the queue, and names whose file part is
		/// cached in any dictionary, so each asset is loaded at most once while it stays cached.
		/// </summary>
		public void EnqueueAsset(string name)
		{
			if (QueuedAssets.Contains(name) || 
				name.Length == 0 ||
				Textures.ContainsKey(GetFile(name)) ||
				Songs.ContainsKey(GetFile(name)) ||
				SoundEffects.ContainsKey(GetFile(name)) ||
				Fonts.ContainsKey(GetFile(name)) ||
				Models.ContainsKey(GetFile(name)))
			{
				return;
			}

			QueuedAssets.Enqueue(name);
		}

		internal void EnqueueRoom(Sylelin.Phone.XNA.Game.Maps.Room room)
		{
			// there's only sprite tiles and model tiles
			foreach (var tile in room.Tiles)
			{
				// Nothing tiles are skipped; every other tile takes its first animation frame
				// as its model name, so AnimationFrames must not be empty.
				if (tile.TileType != Sylelin.Phone.XNA.Game.Maps.TileBlockType.Nothing)
				{
					this.EnqueueAsset("Models/" + tile.AnimationFrames[0]);
					// The stored frame name equals the key LoadNext gives the model, provided the
					// frame name itself contains no slash.
					tile.RuntimeModel = tile.AnimationFrames[0];
				}
			}
		}

		internal void EnqueueScreen(Sylelin.Phone.XNA.Game.Display.Screen screen)
		{
			// Every control frame is queued as a texture path under "Screens/art/".
			foreach (Sylelin.Phone.XNA.Game.Display.Control control in screen.Controls)
			{
				foreach (string frame in control.Frames)
				{
					this.EnqueueAsset("Screens/art/" + frame);
				}
			}
		}

		/// <summary>
		/// Should be called after queuing and before LoadNext, since it records the queue length at
		/// that moment.
		/// </summary>
		public void SetLoadStartFlag()
		{
			this.LoadCounterFlag = this.QueuedAssets.Count;
		}

		public void EnqueueInterfaceAssets()
		{
		}
	}
}
