/*
 * Holds the game's quest rewards, the message and question dialogs with the tutorial HUD reveal,
 * save and load of per-slot data in isolated storage, map switching, room trigger sounds, ad
 * handling and nickname entry. Messages are looked up by key in _Messages; _currentMessageKey
 * holds the key on screen, and the hero's ReadMessages list records what has been shown. Saving
 * gets or creates a GameSlot first, so the slot folder exists and _Hero.SlotID is set before any
 * file is written. Ads switch between the PubCenter component and the AdDuplex ad according to the
 * refresh and error events.
 */
namespace DungeonStalker2FREE
{
	using System;
	using System.IO;
	using System.IO.IsolatedStorage;
	using System.Threading;
	using System.Globalization;

	using System.Collections.Generic;
	using System.Linq;
	using Microsoft.Advertising.Mobile.Xna;
	using AdDuplex.Xna;

	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.GamerServices;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Input;
	using Microsoft.Xna.Framework.Input.Touch;
	using Sylelin.Phone.XNA.Game.Display;
	using Sylelin.Phone.XNA.Game.Modelling;
	using Sylelin.Phone.XNA.Game.Maps;
	using Sylelin.Phone.XNA.Game.Sprites;
	using Sylelin.Phone.XNA.Game.Audio;
	using Sylelin.Phone.XNA.Game.RPG;
	using Sylelin.Phone.XNA.Game.NPC;
	using Sylelin.Phone.XNA.Game.Helpers;
	using Sylelin.Phone.XNA.Game;


	using DungeonStalker2FREE.Core;

	/// <summary>
	/// The game's current mode; in this file, message dialogs set InteractingMessage, map changes
	/// set Loading, and closing a message sets Playing.
	/// </summary>
	public enum GameState
	{
		Splash,
		Titles,
		Loading,
		Playing,
		PlayerDetail,
		Interacting,
		InteractingMessage,
		Shop,
		SpellCasting,
		Paused,
		FadingOff,
		FadingIn
	}

	/// <summary>
	/// Only PubCenter and AdDuplex are tested in this file; InHouse takes the same branches as
	/// PubCenter in UpdateAds.
	/// </summary>
	public enum AdMode
	{
		PubCenter,
		AdDuplex,
		InHouse
	}

	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public partial class DungeonStalker2 : Game
	{
		/// <summary>
		/// Records the quest as completed, pays out gold, experience and an optional item, shows
		/// the quest HUD, chains to the next quest, can turn the quest giver hostile, then plays
		/// the quest sound.
		/// </summary>
		private void QuestCompleted(Quest quest)
		{
			this._Hero.CompletedQuests.Add(quest.Key);

			if (quest.RewardGold > 0) this._Hero.Gold += quest.RewardGold;
			if (quest.RewardExp > 0) this._Hero.Experience += quest.RewardExp;

			// A RewardItem of -1 means no item; otherwise the item at that index in _gameItems is
			// cloned at the quest's level and picked up.
			if (quest.RewardItem != -1)
				this.Pickup(_gameItems[quest.RewardItem].CloneToLevel(_gameItems, quest.Level, this._randomGenerator));

			// For EntityGained quests that have a cash-in actor, the item named by StringValue is
			// taken from the inventory.
			if (quest.WinCondition == ConditionType.EntityGained && quest.CashInActor.Length != 0)
				InventoryHelper.RemoveItemByName(this._Hero.Inventory, quest.StringValue);

			this._mainHud.SetControlText("QUEST_NAME", quest.Title);

			if (quest.RewardItem != -1)
			{
				this._mainHud.SetControlText("QUEST_REWARD", "You received " + this._gameItems[quest.RewardItem].Name + ".");
				this._mainHud.SetControlAlpha("QUEST_REWARD", 1f);
			}
			else
			{
				this._mainHud.SetControlText("QUEST_REWARD", string.Empty);
			}

			this._mainHud.SetControlAlpha("QUEST_DONE", 1f);
			this._mainHud.SetControlAlpha("QUEST_NAME", 1f);

			// The next quest in the chain is accepted at once, and its ImmediateItem, if any, goes
			// straight into the hero's inventory.
			if (quest.NextInChain.Length != 0)
			{
				// now accept the next quest in the chain
				this._Hero.AcceptQuest(quest.NextInChain);
				var nextquest = QuestHelper.GetQuest(this._Quests, quest.NextInChain);

				if (nextquest.ImmediateItem.Length != 0)
				{
					Pickup(InventoryHelper.GetItemByName(nextquest.ImmediateItem, this._gameItems));
				}
			}

			if (quest.TurnsToEnemy)
			{
				// The entity at _playerEntity.InteractEntity becomes a hostile seeker with light
				// and transparency reset, and its stats are rebuilt from the current map's
				// BaseLevel.
				this._Entities.Entities[this._playerEntity.InteractEntity].EntityType = TDEntityType.Hostile;
				this._Entities.Entities[this._playerEntity.InteractEntity].MoveMode = TDEntityMoveMode.SeekingTarget;
				this._Entities.Entities[this._playerEntity.InteractEntity].EmittingLight = false;
				this._Entities.Entities[this._playerEntity.InteractEntity].Alpha = 1f;
				this._Entities.Entities[this._playerEntity.InteractEntity].EmissiveColor = new Vector3(0.5f, 0.5f, 0.5f);

				this._Entities.Entities[this._playerEntity.InteractEntity].InitializeStats(this._MapList[this._Hero.MapIndex].BaseLevel);
			}

			this._soundManager.PlayFX("quest");

		}

		private void AddMessage(string text)
		{
			_mainHud.SetControlText("FADEMESSAGE", text);
			_mainHud.SetControlAlpha("FADEMESSAGE", 1f);
		}

		private void ShowMessage(string messagekey)
		{
			ShowMessage(messagekey, true);
		}

		/// <summary>
		/// Shows the message with this key on the message screen and marks it read. If oneshot is
		/// set and the message was read before, or no message has the key, the game returns to the
		/// main HUD and Playing instead.
		/// </summary>
		private void ShowMessage(string messagekey, bool oneshot)
		{
			if (oneshot && _Hero.ReadMessages.Contains(messagekey))
			{
				this._viewPortManager.ActivateScreen("main_hud");
				this._gameState = GameState.Playing;
				return;
			}

			// Cleared first, so after the loop an empty key means no message matched.
			this._currentMessageKey = string.Empty;

			foreach (Message message in _Messages)
			{
				if (message.Key == messagekey)
				{
					// save the message
					this._currentMessageKey = messagekey;

					// set frame and icon
					if (message.FullText.IndexOf(".png") == -1)
					{
						_MessageScreen.SetControlText("MESSAGE_TEXT", message.FullText);
						_MessageScreen.SetControlVisibility("MESSAGE_TEXT", true);
						_MessageScreen.SetControlVisibility("IMAGE", false);
					}
					else
					{
						// A FullText containing ".png" names an image: "map_hint.png" sets the
						// IMAGE frame to "map_hint" and hides the text.
						_MessageScreen.SetControlFrame("IMAGE", message.FullText.Replace(".png", string.Empty).Trim());
						_MessageScreen.SetControlVisibility("MESSAGE_TEXT", false);
						_MessageScreen.SetControlVisibility("IMAGE", true);
					}

					_MessageScreen.SetControlVisibility("MESSAGE_NO", false);
					_MessageScreen.SetControlVisibility("MESSAGE_YES", false);
					_MessageScreen.SetControlVisibility("MESSAGE_CONTINUE", true);

					_MessageScreen.SetControlFrame("MESSAGE_ICON", message.ActorPortrait + "_icon");

					// mark read
					_Hero.ReadMessages.Add(messagekey);

					break;
				}
			}

			UpdateTutorial();

			if (_currentMessageKey == string.Empty)
			{
				this._viewPortManager.ActivateScreen("main_hud");
				this._gameState = GameState.Playing;
				// Two input updates are dropped, so the touch that closed the dialog does not
				// carry into play.
				this._inputDrops = 2;
				return;
			}

			// When a chained message follows another, the screen is already active, so only its
			// contents change and the trumpet and state change are not repeated.
			if (this._viewPortManager.ActiveScreenKey != "message")
			{
				this._viewPortManager.ActivateScreen("message");

				_soundManager.PlayFX("trumpet");

				// set state
				this._gameState = GameState.InteractingMessage;
			}
		}

		private void AskQuestion(string gamekey, string text)
		{
			// The question's game key shares the field used for message keys, so answer handling
			// can tell which question is open.
			_currentMessageKey = gamekey;

			_MessageScreen.SetControlVisibility("IMAGE", false);
			_MessageScreen.SetControlText("MESSAGE_TEXT", text);
			_MessageScreen.SetControlVisibility("MESSAGE_NO", true);
			_MessageScreen.SetControlVisibility("MESSAGE_YES", true);
			_MessageScreen.SetControlVisibility("MESSAGE_CONTINUE",false);

			_MessageScreen.SetControlFrame("MESSAGE_ICON", "game_icon");

			this._viewPortManager.ActivateScreen("message");

			this._gameState = GameState.InteractingMessage;
		}

		/// <summary>
		/// Advances to the current message's NextKey with oneshot set, so a next message that was
		/// already read ends the dialog.
		/// </summary>
		private void NextMessage()
		{
			if (_currentMessageKey == string.Empty)
				return;

			foreach (Message message in _Messages)
			{
				if (message.Key == _currentMessageKey)
				{
					this.ShowMessage(message.NextKey);
					break;
				}
			}
		}

		/// <summary>
		/// Marks the current message read and walks its chain within one pass over _Messages.
		/// </summary>
		private void FinishMessageQueue()
		{
			// mark the current message read
			if (_currentMessageKey == string.Empty)
				return;

			foreach (Message message in _Messages)
			{
				if (message.Key == _currentMessageKey)
				{
					if (!_Hero.ReadMessages.Contains(message.Key))
						_Hero.ReadMessages.Add(message.Key);

					// Because the key advances inside the loop, a following message that comes
					// later in _Messages is also marked read; one placed earlier is not reached in
					// this pass.
					_currentMessageKey = message.NextKey;
				}
			}

			this._currentMessageKey = string.Empty;

			UpdateTutorial();
		}

		private void UpdateTutorial()
		{
			// Reading this message ends tutorial step 0 and reveals the status, health and mana
			// HUD; a hero who has not read it (a new game after another) sees them hidden.
			bool revealed = _Hero.ReadMessages.Contains("prison_item.1.1");
			if (revealed)
				_Hero.TutorialStep = 1;
			_mainHud.SetControlVisibility("STATUSBOX", revealed);
			_mainHud.SetControlVisibility("HEALTH", revealed);
			_mainHud.SetControlVisibility("MANA", revealed);
			_mainHud.SetControlVisibility("MANA_VALUE", revealed);
			_mainHud.SetControlVisibility("HEALTH_VALUE", revealed);
		}

		/// <summary>
		/// Writes the current map, its minimap and its entities under the slot folder, then the
		/// player entity, the hero and the slot list.
		/// </summary>
		private void SaveLevel()
		{
			var store = IsolatedStorageFile.GetUserStoreForApplication();

			// Must run before any path is built, since for a new game it creates the slot and
			// assigns _Hero.SlotID.
			var slot = GetPlayerSlot();
			slot.LastAccess = DateTime.Now;

			var slotfolder = slot.ID.ToString();

			if (!store.DirectoryExists(slotfolder))
				store.CreateDirectory(slotfolder);

			var fullpath = slotfolder + "/" + this._MapList[_Hero.MapIndex].FullMapName;

			// save the current maze data
			this._currentLevel.Save(
				store.CreateFile(fullpath),
				store.CreateFile(fullpath + ".minimap"));

			// save the current entities
			this._Entities.Save(fullpath);

			// save props
			Serialization.Save<TDEntity>(slot.ID.ToString() + "/playerentity.xml", this._playerEntity);

			// The store is disposed before the Serialization calls that follow.
			store.Dispose();
			store = null;

			// save the game itself
			Serialization.Save<Hero>(slot.ID.ToString() + "/hero.xml", this._Hero);
			Serialization.Save<List<GameSlot>>("slots.xml", this._savedGames);
		}

		/// <summary>
		/// Finds the level whose Key matches, saves the current one, then loads the matching map.
		/// </summary>
		private void SwitchMap(string source_location)
		{
			foreach (Level lev in this._MapList)
			{
				if (lev.Key == source_location)
				{
					SaveLevel();

					// Setting -1 makes SwitchLevel see no previous level, so LoadMap receives an
					// empty name.
					_Hero.MapIndex = -1;

					SwitchLevel(lev.MapName.Replace(".dat", string.Empty));
					break;
				}
			}
		}

		/// <summary>
		/// Selects the map whose MapName is nextlevel plus ".dat", clears sprites and entities,
		/// loads the map and shows the loading screen. If no name matches, MapIndex keeps its old
		/// value.
		/// </summary>
		private void SwitchLevel(string nextlevel)
		{
			string previousLevel = string.Empty;

			// The previous map name is read before MapIndex changes, so LoadMap still receives
			// where the hero came from.
			if (_Hero.MapIndex != -1)
				previousLevel = this._MapList[_Hero.MapIndex].MapName;

			if (!_Hero.VisitedMaps.Contains(nextlevel))
				_Hero.VisitedMaps.Add(nextlevel);

			for (int n = 0; n < _MapList.Count; n++)
			{
				if (this._MapList[n].MapName == nextlevel + ".dat")
				{
					this._Hero.MapIndex = n;
					break;
				}
			}

			_Sprites.Clear();
			_Entities.Clear();

			LoadMap(previousLevel.Replace(".dat", string.Empty), true);

			EnterLevel();
			this._viewPortManager.ActivateScreen("game_loading");
			this._gameState = GameState.Loading;
		}

		/// <summary>
		/// Loads the hero and player entity for the slot with this id and shows the loading screen;
		/// an unknown id does nothing.
		/// </summary>
		private void LoadSlot(int id)
		{
			foreach (var slot in this._savedGames)
			{
				if (slot.ID == id)
				{
					this._Hero = Serialization.LoadFromStorage<Hero>(slot.ID.ToString() + "/hero.xml");
					this._playerEntity = Serialization.LoadFromStorage<TDEntity>(slot.ID.ToString() + "/playerentity.xml");
					UpdateLootTable();
					this._viewPortManager.ActivateScreen("loading");
					return;
				}
			}
		}

		/// <summary>
		/// Creates and registers a slot when _Hero.SlotID is -1, then returns the slot matching
		/// SlotID after refreshing its location, or null if none matches.
		/// </summary>
		private GameSlot GetPlayerSlot()
		{
			// if the slot id is -1, this is a new game
			if (_Hero.SlotID == -1)
			{
				var newslot = new GameSlot();
				newslot.Name = _Hero.NickName;
				newslot.Icon = _Hero.AvatarImage;
				newslot.LastAccess = DateTime.Now;
				newslot.Location = this._MapList[_Hero.MapIndex].Name;
				// The new id ends one above the highest existing id: with slots 1 and 4 it becomes
				// 5, and with no slots it stays 1.
				newslot.ID = 1;
				foreach (GameSlot slot in _savedGames)
				{
					if (slot.ID >= newslot.ID)
						newslot.ID = slot.ID + 1;
				}

				_Hero.SlotID = newslot.ID;
				_savedGames.Add(newslot);

				// create the directory for this game
				var store = IsolatedStorageFile.GetUserStoreForApplication();
				store.CreateDirectory(newslot.ID.ToString());
				store.Dispose();

				// save the current slot list
				Serialization.Save<List<GameSlot>>("slots.xml", this._savedGames);
			}

			foreach (var slot in this._savedGames)
			{
				if (slot.ID == _Hero.SlotID)
				{
					slot.Location = _MapList[_Hero.MapIndex].Name;
					return slot;
				}
			}

			return null;
		}

		/// <summary>
		/// An item plays its spawn sound unless the key is "none" or the sound is missing.
		/// </summary>
		private void PlayItemEquipAndDropSound(InventoryItem item)
		{
			if (item.UseSound != null && item.UseSound.Spawn != null)
			{
				if(item.UseSound.Spawn.Key != "none")
					_soundManager.PlayFX(item.UseSound.Spawn);
			}
		}

		/// <summary>
		/// Plays the sound mapped to a room frame, quieter with distance from the player.
		/// </summary>
		private void OnRoomSoundRequired(string framename, Vector3 source_position)
		{
			// play a sound
			var soundname = GetSoundName(framename);

			if (soundname.Length == 0) return;

			// The volume is 1 minus distance/300: at 150 units it is 0.5, it reaches 0 at 300 and
			// goes below zero beyond that.
			float vol = 1f - (Vector3.Distance(_playerEntity.Position, source_position) * 100f / 300f) / 100f;

			_soundManager.PlayFX(soundname, vol, 0, 0f);
		}

		/// <summary>
		/// Maps trigger, wall and door frame names to sound keys; any other frame returns an empty
		/// string, which plays nothing.
		/// </summary>
		private string GetSoundName(string framename)
		{
			switch (framename)
			{
				case "cemetery_hole_wall_door":
				case "prison_wall_lever":
				case "crypt_chain_trigger_wall":
				case "castle_wall_lever_trigger":
				case "castle_valve_trigger_wall":
				case "castle_chain_trigger_wall":
				case "prison_round_lever_wall":
					return "lever_use";

				case "cemetery_small_altar_wall":
				case "crypt_button_wall":
				case "castle_button_wall":
				case "prison_pressure_plate_wall":
				case "prison_animated_wall":
				case "crypt_animated_wall":
				case "castle_animated_wall":
				case "cemetery_pillar_wall":
					return "concrete_move";
				
				case "prison_door":
				case "castle_door":
				case "prison_door_alt":
				case "castle_door3":
				case "crypt_door3":
					return "normal_door";
				
				case "castle_door2":
				case "bunhat_grass_floor":
				case "crypt_door":
					return "grate_door2";

				case "prison_door_bars":
				case "crypt_door2":
				case "prison_turn_door":
					return "grate_door1";

				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Returns when called with true; with false the game exits.
		/// </summary>
		private void HandleMango(bool deactivated)
		{
			if (deactivated) return;

			Exit();
		}

		private void DisplayAds()
		{
			if (this._gameAdsMode == AdMode.PubCenter)
			{
				AdGameComponent.Current.Visible = true;
			}
		}

		private void HideAds()
		{
			if (this._gameAdsMode == AdMode.PubCenter)
			{
				AdGameComponent.Current.Visible = false;
			}
		}

		/// <summary>
		/// The AdDuplex ad is updated only in AdDuplex mode; in the other modes the PubCenter ad is
		/// created once, on the first update where it is null.
		/// </summary>
		private void UpdateAds(GameTime gameTime)
		{
			if (this._gameAdsMode == AdMode.AdDuplex)
			{
				this._adDuplexGameAd.Update(gameTime);
			}
			else
			{
				if (this._drawableGameAd == null)
				{
					//force pubcenter
					CreateAd();
				}
			}

			this.TryUpdatePubcenter();
		}

		private void TryUpdatePubcenter()
		{
			// The counter is post-incremented, so the ad refreshes once the stored value passes
			// 1550 and the count then restarts from 0.
			if (this._updateCounter++ > 1550)
			{
				this._updateCounter = 0;

				if (this._drawableGameAd != null)
				{
					this._drawableGameAd.Refresh();
				}
			}
		}

		private void InitializeAdvertising()
		{
			AdGameComponent.Initialize(this, DungeonStalker2.APP_ID);
		}

		private void CreateAd()
		{
			int AD_WIDTH = 480;
			int AD_HEIGHT = 80;
			int AD_LEFT = 320;
			int AD_TOP = 0;

			// Both thread cultures stay en-US for the rest of the thread, not just for this call.
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
			Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

			// A 480 by 80 ad placed at x 320, y 0.
			this._drawableGameAd = AdGameComponent.Current.CreateAd(
					DungeonStalker2.UNIT_ID,
					new Rectangle(AD_LEFT, AD_TOP, AD_WIDTH, AD_HEIGHT),
					false);

			this._drawableGameAd.BorderEnabled = true;
			this._drawableGameAd.DropShadowEnabled = false;

			this._drawableGameAd.ErrorOccurred += new EventHandler<Microsoft.Advertising.AdErrorEventArgs>(OnAdvertisingError);
			this._drawableGameAd.AdRefreshed += new EventHandler(OnAdvertisingRefreshed);

			// Add the game component for the entire ad framework to work!
			this.Components.Add(AdGameComponent.Current);

			// Finally, enable the game component so the framework is unpaused
			AdGameComponent.Current.Enabled = true;
		}

		/// <summary>
		/// A successful refresh switches the mode back to PubCenter and shows the component.
		/// </summary>
		private void OnAdvertisingRefreshed(object sender, EventArgs e)
		{
			this._gameAdsMode = AdMode.PubCenter;
			AdGameComponent.Current.Visible = true;
		}

		/// <summary>
		/// Any ad error switches to AdDuplex, which UpdateAds then updates each frame.
		/// </summary>
		private void OnAdvertisingError(object sender, Microsoft.Advertising.AdErrorEventArgs e)
		{
			this._gameAdsMode = AdMode.AdDuplex;
		}

		private void OnNicknameEntered(IAsyncResult result)
		{
			string text = Guide.EndShowKeyboardInput(result);
			// Empty or cancelled input leaves the nickname unchanged; longer text is cut to 21
			// characters and then passed through NoStrangeChars.
			if (!string.IsNullOrEmpty(text))
			{
				// nickname
				if(text.Length > 21) text = text.Substring(0, 21);
				_Hero.NickName = TrailingString.NoStrangeChars(text);
				this._viewPortManager.ActiveScreen.SetControlText("NICKNAME", _Hero.NickName);
			}
		}
	}
}
