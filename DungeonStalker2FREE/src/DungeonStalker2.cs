/*
 * Runs the main game loop: registers screens, loads data files, queues assets, then drives a state
 * machine that switches on _gameState in Update. Initialize builds the screens first, loads game
 * data second (the skills list is laid out onto an already registered screen) and queues assets
 * last (the queue takes screens from the viewport manager). LoadContent loads only the splash art
 * at once; the Splash state then pulls one queued asset per update until the queue is empty and
 * moves to the title screens. In the title states, touch input goes to HandleTitlesClick and
 * UpdateOption, which change options, select portraits and open or delete save slots.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

using DungeonStalker2FREE.Core;

using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Sprites;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.VRControl;
using Joystick = Sylelin.Phone.XNA.Game.VRControl.Joystick;
using Sylelin.Phone.XNA.Game.RPG;
using Sylelin.Phone.XNA.Game.NPC;

using Microsoft.Advertising.Mobile.Xna;
using AdDuplex.Xna;

namespace DungeonStalker2FREE
{
	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public partial class DungeonStalker2 : Microsoft.Xna.Framework.Game
	{
		/// <summary>
		/// Tuning constants for the first-person camera and movement.
		/// </summary>
		private const float DEFAULT_VIEW_HEIGHT = 30f;
		private const float WALK_SPEED = 1.7f;
		private const float TURN_SPEED = 0.04f;

		private const string APP_ID = "YOUR_PUBCENTER_APP_ID";
		private const string UNIT_ID = "YOUR_PUBCENTER_AD_UNIT_ID";

        private const string ADDUPLEX_UNIT_ID = "YOUR_ADDUPLEX_APP_ID";

		private GraphicsDeviceManager _graphicsDevice;
		private SpriteBatch _drawBatch;
		private string _currentMessageKey = string.Empty;

		private Matrix _World;
		private Matrix _Projection;

		private GameState _gameState;
		private AssetsManager _assetManager;
		private ViewportManager _viewPortManager;
		private Screen _mainHud;
		private Screen _MessageScreen;
		/// <summary>
		/// Warm orange tint, with full red, 200 green and 100 blue.
		/// </summary>
		private Color _commandTint = new Color(255, 200, 100);

		private Room _currentLevel;

		private InventoryItem _mainHand;
		private InventoryItem _offHand;
        private InventoryItem _Ranged;
		private Quest _selectedQuest;
		private Magic _magicCasting = new Magic();

		private Hero _Hero;
		private List<SkillDefinition> _availableSkills;
		private List<InventoryItem> _gameItems;
		private List<Spell> _availableSpells;
		private List<Quest> _Quests;
		private List<Message> _Messages;
		private List<Actor> _Actors;
		private List<int> _lootTable = new List<int>();
		private Actor _currentActor;
		private Interaction _currentInteraction;
		private List<Level> _MapList = new List<Level>();
		private Options _gameOptions;

		/// <summary>
		/// Seeded from the system tick count, so each run gets a different sequence.
		/// </summary>
		private Random _randomGenerator = new Random(Environment.TickCount);

		/// <summary>
		/// Thirty offsets forming one dip and return: three frames at each step from 0 down to
		/// -0.5, then back up to -0.1.
		/// </summary>
		private float[] HEIGHT_HEAD_BOBBING = new float[]{0.0f,                   
														0.0f,                   
														0.0f,                   
														-0.1f,                  
														-0.1f,                  
														-0.1f,           
														-0.2f,                  
														-0.2f,                  
														-0.2f,                                              
														-0.3f,                  
														-0.3f,                  
														-0.3f,  
														-0.4f,                  
														-0.4f,                  
														-0.4f,   
														-0.5f,                  
														-0.5f,                  
														-0.5f,   
														-0.4f,                                  
														-0.4f,                  
														-0.4f,                  
														-0.3f,                  
														-0.3f,                  
														-0.3f,        
														-0.2f,                                  
														-0.2f,                  
														-0.2f,                  
														-0.1f,                  
														-0.1f,                  
														-0.1f                 
														};

		private SoundManager _soundManager = new SoundManager("Dungeon Stalker 2");
		private Vector3 AMBIENT_LIGHT = new Vector3(0.9f, 0.9f, 0.9f);
		private Vector3 AMBIENT_LIGHT_UP = new Vector3(1f, 1f, 1f);
		private Joystick _moveJoystick = new Joystick(108, 54);
		private Joystick _lookJoystick = new Joystick(108, 54);

		private TDEntitiesManager _Entities = new TDEntitiesManager(128);
		private EntitiesManager _Sprites = new EntitiesManager(64);

		private TDEntity _playerEntity;
		private List<GameSlot> _savedGames;

		/// <summary>
		/// Counts updates in the Playing state; Update calls Respawn once it passes 800 and then
		/// resets it to zero.
		/// </summary>
		private int _inputDrops = 0;
		private int _respawnCounter = 0;
		private float _minimapScrollX;
		private float _minimapScrollY;

		private TileEntity _walkOver;
		private Dictionary<string, Control> _hudCtls;
		private bool _canInteract = false;
		private int _buffsCounter;
		private int _bobindex;
		private int _walkCounter;
		private float _walkPitch;
		private TileEntity _frontTile;
		private float _frontDistance;
		private int _holdTouchId;

		/// <summary>
		/// Last touch position seen by the title screens; drag scrolling only applies while its Y
		/// is non-zero.
		/// </summary>
		private Vector2 _previousDrag = Vector2.Zero;
		private bool _mapCentered = false;
		private TileBlockType _exFrontTile = TileBlockType.Altar;

		private InventorySlot _selectedSlot;
		private DrawableAd _drawableGameAd;
        private AdManager _adDuplexGameAd;
		private AdMode _gameAdsMode;

		private int _updateCounter = 0;

		private float red = 1f;
		private float redgo = -0.1f;

		private Vector2 _adDuplexPosition = new Vector2(320f, 0f);

		/// <summary>
		/// Requests full screen and a fixed frame time of 333333 ticks (100 ns each), about 33.3
		/// ms, which is roughly 30 updates per second.
		/// </summary>
		public DungeonStalker2()
		{
			_graphicsDevice = new GraphicsDeviceManager(this);
			_graphicsDevice.IsFullScreen = true;
			this.TargetElapsedTime = TimeSpan.FromTicks(333333);
			Content.RootDirectory = "Content";
		}

		/// <summary>
		/// Allows the game to perform any initialization it needs to before starting to run.
		/// This is where it can query for any required services and load any non-graphic
		/// related content.  Calling base.Initialize will enumerate through any components
		/// and initialize them as well.
		/// </summary>
		protected override void Initialize()
		{

			// Only taps and free drags are reported as gestures.
			TouchPanel.EnabledGestures = GestureType.Tap | GestureType.FreeDrag;

			// Order matters: the skills screen filled by InitGameData and the screens queued by
			// InitAssetsManager both come from the viewport manager created here.
			InitScreensData();
			InitGameData();			
			InitAssetsManager();

			InitializeAdvertising();

			base.Initialize();
		}

		private void InitGameData()
		{			
			
			// Data must be loaded before the skills screen is built and before sound flags are
			// copied from the options.
			LoadGameData();
			InitSkillsScreen();

			_soundManager.MusicIsEnabled = _gameOptions.PlayMusic;
			_soundManager.SoundFxEnabled = _gameOptions.PlaySoundFX;

		}

		/// <summary>
		/// Lays out one row per skill on the skills screen by copying the LIST_ template controls,
		/// then removes the template.
		/// </summary>
		private void InitSkillsScreen()
		{
			Screen skills = _viewPortManager.GetScreen("skills");

			int counter = 0;
			Dictionary<string, Control> fields;
			foreach (SkillDefinition skill in _availableSkills)
			{
				// The template controls are fetched again for each skill and then re-keyed and
				// moved, so each row gets its own set of controls.
				fields = skills.GetWildcardControls("LIST_");
				fields["LIST_NAME"].Text = skill.Name;
				fields["LIST_ICON"].Frames = new string[1] { skill.EffectKey };
				// A "|" in the description splits it over two lines. For example, "Hits
				// harder|Costs mana" gives "Hits harder" and "Costs mana"; without a "|", the
				// second line is cleared.
				if (skill.Description.IndexOf("|") == -1)
				{
					fields["LIST_DESCRIPTION"].Text = skill.Description;
					fields["LIST_DESCRIPTION2"].Text = string.Empty;
				}
				else
				{
					fields["LIST_DESCRIPTION"].Text = skill.Description.Substring(0, skill.Description.IndexOf("|"));
					fields["LIST_DESCRIPTION2"].Text = skill.Description.Substring(skill.Description.IndexOf("|") + 1).Trim();
				}
				
				foreach (string key in fields.Keys)
				{
					// Rekeys each control from the template name to the skill. For example,
					// LIST_NAME becomes EffectKey + "_NAME", so each row's keys stay distinct.
					fields[key].Key = skill.EffectKey + "_" + key.Replace("LIST_", string.Empty);
					// Rows are spaced 65 units apart: the third skill (counter 2) sits 130 units
					// below the template.
					fields[key].Position = new Vector2(fields[key].Position.X, fields[key].Position.Y + (65 * counter));
					skills.Controls.Add(fields[key]);
				}
				counter++;
			}

			// The original LIST_ template is dropped once all rows have been added.
			skills.RemoveWildcardControl("LIST_");
			skills.Scrolling = ScrollMode.Vertical;
			// Scroll limit grows by 60 units per skill. For example, five skills allow scrolling
			// up to -300.
			skills.TopBound = new Vector2(0f, -(counter * 60));
		}

		/// <summary>
		/// Points the camera from the player's position toward a point 90 units along -Z. It also
		/// places the two virtual joysticks according to the saved options, so control option
		/// changes only show up after this runs.
		/// </summary>
		private void InitCameraView()
		{
			Vector3 cameraPosition = _playerEntity.Position;
			Vector3 cameraTarget = new Vector3(_playerEntity.Position.X, _playerEntity.Position.Y, _playerEntity.Position.Z - 90);
			Vector3 cameraUp = Vector3.UnitY;
			float nearClip = 0.1f;
			float farClip = 1000f;
			float viewAngle = MathHelper.ToRadians(45f);

			_World = Matrix.CreateLookAt(cameraPosition, cameraTarget, cameraUp);
			// 45-degree field of view, aspect ratio 1.5, clipping between 0.1 and 1000 units.
			_Projection = Matrix.CreatePerspectiveFieldOfView(viewAngle, 1.5f, nearClip, farClip);

			// Inverted layout swaps the sides of the movement and look sticks.
			if (_gameOptions.ControlsPosition == ControlsDisplayPosition.Normal)
			{
				_moveJoystick.PlaceLowLeft();
				_lookJoystick.PlaceLowRight();
			}
			else
			{
				_moveJoystick.PlaceLowRight();
				_lookJoystick.PlaceLowLeft();
			}

			_moveJoystick.FourWayConstraint = _gameOptions.FourWayConstraint;
		}

		/// <summary>
		/// LoadContent will be called once per game and is the place to load
		/// all of your content.
		/// </summary>
		protected override void LoadContent()
		{			
			// Only the splash art is loaded at once so it can be drawn while the Splash state
			// loads the queued assets one per update.
			_assetManager.LoadNow("Screens/art/", "splash");
			_assetManager.LoadNow("Screens/art/", "splash_progress");

            _adDuplexGameAd = new AdManager(this, ADDUPLEX_UNIT_ID);
            _adDuplexGameAd.LoadContent();

			base.LoadContent();
		}

		/// <summary>
		/// Reads every data list from XML under Content. Options and saved slots use different
		/// Serialization calls from the other content files.
		/// </summary>
		private void LoadGameData()
		{
			_gameItems = Serialization.Load<List<InventoryItem>>("Content\\items.xml");
			_availableSpells = Serialization.Load<List<Spell>>("Content\\spells.xml");
			_availableSkills = Serialization.Load<List<SkillDefinition>>("Content\\skills.xml");			
			_Quests = Serialization.Load<List<Quest>>("Content\\quests.xml");
			_Actors = Serialization.Load<List<Actor>>("Content\\actors.xml");
            _Messages = Serialization.Load<List<Message>>("Content\\story.xml");
            _gameOptions = Serialization.LoadOrExtract<Options>(@"Content\options.xml", "options.xml");
            _savedGames = Serialization.LoadIfExistsFromStorage<List<GameSlot>>("slots.xml");

			_MapList = Serialization.Load<List<Level>>(@"Content\levels.xml");
		}

		/// <summary>
		/// Registers every screen lazily by its XML path, hooks the viewport events, and wires drag
		/// and drop on the inventory screen.
		/// </summary>
		private void InitScreensData()
		{
			_drawBatch = new SpriteBatch(GraphicsDevice);
			_viewPortManager = new ViewportManager();

			// Screens are later looked up by file name without extension, for example "inventory"
			// or "skills".
			_viewPortManager.AddLazyScreen("Content\\Screens\\about.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\ask_char_delete.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\home.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\options.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\options_controls.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\options_game.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\options_sound.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\select_slot.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\help.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\more_games.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\new_character.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\loading.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\game_loading.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\death.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\main_hud.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\pause.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\inventory.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\inventory_detail.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\map.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\profile.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\quests.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\skills.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\magic_casting.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\interaction.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\quest_detail.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\message.xml");
			_viewPortManager.AddLazyScreen("Content\\Screens\\world_map.xml");

			//Event Wiring
			_viewPortManager.BeforeScreenActivation += new EventHandler(OnBeforeScreenActivation);
			_viewPortManager.UnhandledControlTap += new EventHandler(OnUnhandledControlTap);

			//Drag & Drop Wiring
			_viewPortManager.GetScreen("inventory").DragDropFinished += new DropFinishedEventHandler(OnInventoryDropCompleted);
			_viewPortManager.GetScreen("inventory").SortDepth();
		}

		/// <summary>
		/// Creates the asset manager and queues fonts, map tiles, music, sounds, stock sprites and
		/// several screens for incremental loading.
		/// </summary>
		private void InitAssetsManager()
		{
			_assetManager = new AssetsManager(base.Content);
			// A second ContentManager on the same services; content loaded through it can be
			// unloaded without affecting base.Content.
			_assetManager.VolatileContent = new ContentManager(base.Services);
			_assetManager.VolatileContent.RootDirectory = "Content";
			

			_assetManager.EnqueueAsset(@"Screens/art/gamefonts");
			_assetManager.EnqueueAsset(@"Screens/art/vr_joystick_area");
			_assetManager.EnqueueAsset(@"Screens/art/vr_joystick_button");
			_assetManager.EnqueueAsset(@"Screens/art/used_slot");
			_assetManager.EnqueueAsset(@"Screens/art/unused_slot");
			_assetManager.EnqueueAsset(@"Screens/art/map_wall");
			_assetManager.EnqueueAsset(@"Screens/art/map_player_direction");
			_assetManager.EnqueueAsset(@"Screens/art/map_closed_door");
			_assetManager.EnqueueAsset(@"Screens/art/map_opened_door");
			_assetManager.EnqueueAsset(@"Screens/art/map_floor");
			_assetManager.EnqueueAsset(@"Screens/art/map_altar");
			_assetManager.EnqueueAsset(@"Screens/art/map_off_trig");
			_assetManager.EnqueueAsset(@"Screens/art/map_on_trig");
			_assetManager.EnqueueAsset(@"Screens/art/map_pit");
			_assetManager.EnqueueAsset(@"Screens/art/map_exit");
			_assetManager.EnqueueAsset(@"Screens/art/map_teleport");

			_assetManager.EnqueueAsset(@"Music/title");
			_assetManager.EnqueueAsset(@"Music/town");
			_assetManager.EnqueueAsset(@"Music/worldmap");

			_assetManager.EnqueueAsset("temp__Sounds/gui_click");
			_assetManager.EnqueueAsset("temp__Sounds/quest");

			_assetManager.AddStockSprite("slash_0", @"enemies/");
			_assetManager.AddStockSprite("slash_1", @"enemies/");
			_assetManager.AddStockSprite("level_up", @"enemies/");
			_assetManager.AddStockSprite("attackblood", @"enemies/");
			_assetManager.AddStockSprite("player_suffer", @"enemies/");
				
			
			_assetManager.EnqueueScreen(_viewPortManager.GetScreen("home"));
			_assetManager.EnqueueScreen(_viewPortManager.GetScreen("inventory"));
			_assetManager.EnqueueScreen(_viewPortManager.GetScreen("options"));
			_assetManager.EnqueueScreen(_viewPortManager.GetScreen("about"));
			_assetManager.EnqueueScreen(_viewPortManager.GetScreen("select_slot"));
			_assetManager.EnqueueScreen(_viewPortManager.GetScreen("magic_casting"));
			
			_soundManager.AssetManager = _assetManager;
			// Marks the queue ready; after this, each LoadNext call in Update loads the next
			// queued item.
			_assetManager.SetLoadStartFlag();
		}

		/// <summary>
		/// Allows the game to run logic such as updating the world,
		/// checking for collisions, gathering input, and playing audio.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Update(GameTime gameTime)
		{
			// Called every update before the state switch.
			HandlePause(false);

			switch (_gameState)
			{
				case GameState.Splash:
					// LoadNext returns false once nothing is left to load; only then does the game
					// go to the home screen.
					if (!_assetManager.LoadNext())
					{
						GoHome();
						// With a space as default character, text with glyphs the font lacks draws
						// a blank instead of throwing.
						_assetManager.Fonts["gamefonts"].DefaultCharacter = ' ';
						_assetManager.Fonts["title_fonts"].DefaultCharacter = ' ';
						_gameState = GameState.Titles;
					}
					break;
				case GameState.Loading:					
					// Keeps the black overlay fully opaque for as long as game assets are still
					// loading.
					_mainHud.SetControlAlpha("BLACKFADE", 1f);
					if (!_assetManager.LoadNext())
					{
						PlayGame();
					}
					break;
				case GameState.Titles:
					UpdateTitles();
					break;
				case GameState.InteractingMessage:
					UpdateMessageScreen();
					UpdateUnits(gameTime);
					break;
				case GameState.SpellCasting:
					UpdateSpellCastingScreen();
					break;
				case GameState.PlayerDetail:
				case GameState.Paused:
					UpdateInventoryScreen();
					break;
				case GameState.Interacting:
					UpdateInteractionScreen();
					UpdateMap(gameTime);
					UpdateUnits(gameTime);
					UpdateSprites();
					break;
				// Fades the screen to black. On death it fades at 0.01 per update (about 100
				// updates from zero) while lowering the camera by one unit each update; otherwise
				// it fades at 0.06 (about 17 updates).
				case GameState.FadingOff:					
					if (_Hero.Dead)
					{
						_mainHud.SetControlAlphaFadeIn("BLACKFADE", 0.01f);
						_playerEntity.Position = new Vector3(_playerEntity.Position.X, _playerEntity.Position.Y - 1.0f, _playerEntity.Position.Z);
						_playerEntity.UpdateView();
					}
					else
						_mainHud.SetControlAlphaFadeIn("BLACKFADE", 0.06f);

					if (_mainHud.GetControlAlpha("BLACKFADE") >= 1f)
					{
						// A dead hero gets the death screen and title input; otherwise the level
						// is saved and the one named by the HUD tag is loaded.
						if (_Hero.Dead)
						{
							_Hero.Dead = false;
							HideAds();
							_viewPortManager.ActivateScreen("death");							
							_viewPortManager.ActiveScreen.SetWildcardControlAlpha("SPLAT", 1f);
							_gameState = GameState.Titles;
						}
						else
						{
							SaveLevel();
							SwitchLevel(_mainHud.GetTag().ToString());
						}
					}
					break;				
				case GameState.Playing:
					_respawnCounter++;
					// At the 30-per-second target rate, 800 updates is roughly 27 seconds between
					// respawns.
					if (_respawnCounter > 800)
					{
						Respawn();
						_respawnCounter = 0;
					}
					UpdatePlayer();
					// UpdatePlayer can change the state; map, units and sprites only advance if
					// the game is still in Playing.
					if (_gameState == GameState.Playing)
					{
						UpdateMap(gameTime);
						UpdateUnits(gameTime);
						UpdateSprites();
					}
					break;
			}

			//Ads
			if (_gameState == GameState.Playing || _gameState == GameState.PlayerDetail && _viewPortManager.ActiveScreenKey != "world_map")
			{
				UpdateAds(gameTime);
			}

			// Pending removals are applied only after all updates for this frame.
			_Entities.TakeOutTrash(false);
			_Sprites.TakeOutTrash();

			base.Update(gameTime);
		}

		/// <summary>
		/// Drives the title, menu and death screens: advances fades, toggles the start button, and
		/// handles taps and scroll drags.
		/// </summary>
		private void UpdateTitles()
		{			
			_viewPortManager.ActiveScreen.SetControlAlphaFade("FADER", 0.07f);
			_viewPortManager.ActiveScreen.SetControlAlphaFade("FADER2", 0.07f);

			if (_viewPortManager.ActiveScreenKey == "new_character")
			{
				// START_GAME stays hidden until a portrait other than hero0 is chosen and the
				// placeholder name has been replaced.
				if ((_viewPortManager.ActiveScreen.GetControlFirstFrame("PORTRAIT") == "hero0") || _viewPortManager.ActiveScreen.GetControlText("NICKNAME") == "<Character Name>")
				{
					_viewPortManager.ActiveScreen.SetControlVisibility("START_GAME", false);
				}
				else
				{
					_viewPortManager.ActiveScreen.SetControlVisibility("START_GAME", true);
				}
			}
			else if (_viewPortManager.ActiveScreenKey == "death")
			{
				_viewPortManager.ActiveScreen.SetWildcardControlAlphaFade("SPLAT", 0.01f);
			}			

			//Input
			Control control;
			TouchCollection collection = TouchPanel.GetState();
			// Only the first new press in a frame is handled, because of the break below; moves on
			// other touches before it still scroll.
			foreach (TouchLocation item in collection)
			{
				if (item.State == TouchLocationState.Pressed)
				{
					control = _viewPortManager.Tap(item.Position, _assetManager);

					if (control != null)
					{
						_soundManager.PlayFX("gui_click", 1, -.5f, 0f);

						// Checkboxes are toggled by passing the opposite of their current checked
						// state.
						if (control.IsCheckBox)
						{
							UpdateOption(control.Key, !control.IsChecked);
						}
						else if (control.Key == "DELETE")
						{
							// The delete confirmation screen carries the slot ID in its tag, set
							// when CHAR_DELETE_ was tapped.
							DeleteSavedGame(_viewPortManager.ActiveScreen.GetTag().ToString());
						}
						else if (control.Key == "MAIN")
						{
							GoHome();
						}
						else if (control.Key == "RELOAD")
						{
							LoadSlot(_Hero.SlotID);
						}
						else
						{
							HandleTitlesClick(control);
						}

					}
					// Records where the press happened, so the next Moved touch scrolls by the
					// distance from this point.
					_previousDrag = item.Position;

					break;
				}
				else if (item.State == TouchLocationState.Moved)
				{
					if (_viewPortManager.ActiveScreen.Scrolling != ScrollMode.None)
					{
						if (_previousDrag.Y != 0)
						{
							// Scrolls by the finger's movement. For example, going from (100, 200)
							// to (100, 180) gives Scroll((0, -20)).
							_viewPortManager.ActiveScreen.Scroll(-(_previousDrag - item.Position));
                            _previousDrag = item.Position;
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles title screen taps that UpdateTitles does not handle itself; save slot keys are
		/// checked after the switch, since none of its cases match them.
		/// </summary>
		private void HandleTitlesClick(Control control)
		{
			int value;
			switch (control.Key)
			{
				case "PORTRAIT":
					// Cycles portraits hero1 to hero16: "hero16" becomes 17, which wraps to 1, and
					// the starting "hero0" becomes "hero1".
					value = int.Parse(control.Frames[0].Replace("hero",string.Empty));
					value++;
					if (value > 16)
						value = 1;
					control.Frames[0] = "hero" + value;
					// Sets FADER back to full alpha so the fade in UpdateTitles plays again for
					// the new portrait.
					_viewPortManager.ActiveScreen.SetControlAlpha("FADER",1f);
					break;

				case "RANDOM_STATS":
					RandomStartStats(_viewPortManager.ActiveScreen);
					break;
				case "START_GAME":
					// Repeats the visibility rules of UpdateTitles, so a tap on a hidden but
					// hit-tested button cannot start the game.
					if (_viewPortManager.ActiveScreen.GetControlFirstFrame("PORTRAIT") == "hero0")
						return;
					
					if (_viewPortManager.ActiveScreen.GetControlText("NICKNAME") == "<Character Name>")
						return;

					_Hero.AvatarImage = _viewPortManager.ActiveScreen.GetControlFirstFrame("PORTRAIT");
					_viewPortManager.ActivateScreen("loading");
					break;
                case "NICKNAME"://Name keyboard
                    try
                    {
                        // Shows the system keyboard asynchronously; the entered name arrives later
                        // in OnNicknameEntered. Exceptions from this call are caught and ignored,
                        // so no keyboard appears.
                        Guide.BeginShowKeyboardInput(
                         PlayerIndex.One,
                         "Dungeon Stalker 2",
                         "Please enter you character name.",
                         "",
                         OnNicknameEntered, null);
                    }
                    catch (Exception)
                    {
                    }
                    break;
			}
            // Slot keys look like CHAR_2 (load slot 2) or CHAR_DELETE_2 (ask before deleting slot
            // 2).
            if (control.Key.IndexOf("CHAR_") == 0) //Selection of a save slot to load or to erase
            {
                if (control.Key.IndexOf("DELETE") != -1)
                {
                    // The slot number is passed as the confirmation screen's tag and read back
                    // when DELETE is tapped.
                    _viewPortManager.ActivateScreen("ask_char_delete", control.Key.Replace("CHAR_DELETE_", string.Empty));
                }

				else
				{
					// int.Parse throws if what follows CHAR_ is not a number.
					LoadSlot(int.Parse(control.Key.Replace("CHAR_", string.Empty)));
				}
			}
		}

		/// <summary>
		/// Copies one checkbox change into the options and the sound manager, then redraws that
		/// checkbox on the active screen.
		/// </summary>
		private void UpdateOption(string key, bool ischecked)
		{
			switch (key)
			{
				case "ENABLE_FX":
					_gameOptions.PlaySoundFX = ischecked;
					_soundManager.SoundFxEnabled = ischecked;
					break;
				case "ENABLE_MUSIC":
					_gameOptions.PlayMusic = ischecked;
					_soundManager.MusicIsEnabled = ischecked;
					// Turning music off stops it at once; turning it on resumes the current track.
					if (!ischecked)
						_soundManager.Stop();
					else
						_soundManager.PlayCurrent(true);
					break;
				case "AUTOHEAL":
					_gameOptions.AutoHealingPot = ischecked;
					break;
				case "AUTOMANA":
					_gameOptions.AutoManaPotion = ischecked;
					break;
				case "AUTOSAVE":
					_gameOptions.AutosaveOnSuspend = ischecked;
					break;
				case "INVERT_LOOK":
					_gameOptions.InvertView = ischecked;
					break;
				// Joystick layout and the four-way setting are applied only in InitCameraView, not
				// here.
				case "FOUR_WAY":
					_gameOptions.FourWayConstraint = ischecked;
					break;
				case "INVERT_CONTROLS":
					if (ischecked)
						_gameOptions.ControlsPosition = ControlsDisplayPosition.Inverted;
					else
						_gameOptions.ControlsPosition = ControlsDisplayPosition.Normal;
					break;
			}
			// Redraws the checkbox with the checked or empty image to match the new value.
			_viewPortManager.ActiveScreen.SetControlChecked(key,ischecked,"checked_check_box","empy_check_box");
		}
	}
}
