/*
 * Plays the game from the title screen through the fixture and checks the way into the world and
 * back out: creating a character, loading the town, moving and looking, pausing, saving on pause
 * or deactivation, continuing and deleting. Private fields and methods of DungeonStalker2 are
 * reached by reflection, through the fixture's Field and the Call helper here. The helpers chain
 * in order: OpenSlots reaches the slot list, NewCharacter starts loading, Play clears messages
 * until Playing, and Pause opens the pause screen before a tap picks an entry. The asset test
 * builds its own AssetsManager by reflection without entering a level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using DungeonStalker2FREE;
using DungeonStalker2FREE.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Into the world: entering a level, moving and looking, Back and pause, saving, continuing
    /// and deleting a character, each from the title screen.
    /// </summary>
    [Collection("Game")]
    public class WorldTests
    {
        /// <summary>
        /// Shared across the Game collection, so slots saved by earlier tests can still be listed;
        /// the first test derives the new slot id from them.
        /// </summary>
        private readonly GameFixture _game;

        public WorldTests(GameFixture game)
        {
            _game = game;
        }

        private ViewportManager Screens { get { return _game.Field<ViewportManager>("_viewPortManager"); } }
        private string State { get { return _game.Field<object>("_gameState").ToString(); } }
        private TDEntity Player { get { return _game.Field<TDEntity>("_playerEntity"); } }
        private Hero Hero { get { return _game.Field<Hero>("_Hero"); } }
        private Room Level { get { return _game.Field<Room>("_currentLevel"); } }
        /// <summary>
        /// Counts every non-zero minimap cell, so it grows as the player reveals more of the level.
        /// </summary>
        private int Revealed { get { return Level.MinimapState.Count(c => c != 0); } }

        private void Call(string method, params object[] args)
        {
            // Finds a non-public instance method by name on DungeonStalker2 and invokes it on the
            // running game; a wrong name makes GetMethod return null and the call throw.
            typeof(DungeonStalker2).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_game.Game, args);
        }

        private void OpenSlots()
        {
            _game.ToTitle();
            // Thirty frames run before the first tap and again once the slot list is up, so each
            // screen has run some frames before it is tapped.
            _game.Frames(30);
            _game.Tap(100, 203);
            _game.RunUntil(() => Screens.ActiveScreenKey == "select_slot");
            _game.Frames(30);
        }

        /// <summary>
        /// Play, new character, a name typed, a portrait, Start: the loading screen comes up.
        /// </summary>
        private void NewCharacter(string name)
        {
            OpenSlots();
            _game.Tap(200, 90);
            _game.RunUntil(() => Screens.ActiveScreenKey == "new_character");
            _game.Frames(30);
            // The name is put on Console.In before the tap on the name field; the wait then checks
            // that NICKNAME shows it before a portrait and Start are tapped.
            Console.SetIn(new StringReader(name + "\n"));
            _game.Tap(300, 85);
            _game.RunUntil(() => Screens.ActiveScreen.GetControlText("NICKNAME") == name);
            _game.Tap(100, 130);
            _game.Tap(540, 412);
        }

        /// <summary>
        /// Taps Continue through the messages until the player is in play.
        /// </summary>
        private void Play()
        {
            // At most 20 rounds of 20 frames; each round returns on Playing and otherwise taps
            // once, and the final assertion reports the state reached if play never started.
            for (int i = 0; i < 20; i++)
            {
                _game.Frames(20);
                if (State == "Playing")
                    return;
                _game.Tap(610, 412);
            }
            Assert.Equal("Playing", State);
        }

        /// <summary>
        /// Back for one update: a frame that catches up on time runs several updates, and the
        /// stand-in's Back key would be seen in each of them.
        /// </summary>
        private void Back()
        {
            _game.Key(Keys.Escape);
        }

        private void Pause(float x, float y)
        {
            // Back must bring up the pause screen; 20 frames then run before the menu entry is
            // tapped.
            Back();
            Assert.Equal("pause", Screens.ActiveScreenKey);
            _game.Frames(20);
            _game.Tap(x, y);
        }

        [Fact]
        public void NewCharacterLoadsTheTownWithPercentThenStandsAtItsEntranceWithItsMessageAndMusic()
        {
            List<GameSlot> slots = _game.Field<List<GameSlot>>("_savedGames");
            // The new slot id is one past the highest saved id, or 1 when none is saved, so the
            // hero's SlotID can be predicted.
            int nextId = slots.Count == 0 ? 1 : slots.Max(s => s.ID) + 1;
            NewCharacter("Walker");

            List<string> percents = new List<string>();
            // Each polled frame records the loading screen's PERCENT text while it is up; the wait
            // ends at the first message.
            _game.RunUntil(() =>
            {
                if (Screens.ActiveScreenKey == "loading")
                    percents.Add(Screens.ActiveScreen.GetControlText("PERCENT"));
                return State == "InteractingMessage";
            });
            // At least one value between 0% and 100% must have shown, and the last one read is
            // 100%.
            Assert.Contains(percents, p => p != "0%" && p != "100%");
            Assert.Equal("100%", percents.Last());
            Assert.Equal("town.dat.START", _game.Field<string>("_currentMessageKey"));
            Assert.Equal(nextId, Hero.SlotID);
            // The start is the centre of cell (2, 4) with cells 50 wide: 2 * 50 - 25 = 75 and 4 *
            // 50 - 25 = 175, at height 30.
            Assert.Equal(new Vector3(75f, 30f, 175f), Player.Position);
            Assert.Equal("town", _game.Field<SoundManager>("_soundManager").CurrentSongKey);
            Play();

            // A combat map stops the music; back in town the player stands at the entrance kept
            // for the map just left, facing its way.
            Call("SwitchLevel", "dungeon");
            _game.RunUntil(() => State == "Playing" || State == "InteractingMessage");
            // The dungeon entrance is the centre of cell (3, 1), and MediaPlayer is no longer
            // playing there.
            Assert.Equal(new Vector3(125f, 30f, 25f), Player.Position);
            Assert.NotEqual(MediaState.Playing, MediaPlayer.State);
            Play();
            Call("SwitchLevel", "town");
            _game.RunUntil(() => State == "Playing");
            // Back in town the player stands at the centre of cell (9, 4), facing about π, checked
            // to three places, and the music plays again.
            Assert.Equal(new Vector3(425f, 30f, 175f), Player.Position);
            Assert.Equal(3.1416f, Player.Direction, 3);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }

        [Fact]
        public void AssetsAreQueuedOnceByNameAndUnloadedVolatileTexturesLoadAgain()
        {
            _game.ToTitle();
            Type type = typeof(DungeonStalker2).Assembly.GetType("DungeonStalker2FREE.Core.AssetsManager");
            // AssetsManager is created by reflection with its own ContentManager, and a separate
            // ContentManager is set as its VolatileContent.
            object assets = Activator.CreateInstance(type, new ContentManager(_game.Game.Services, "Content"));
            type.GetField("VolatileContent").SetValue(assets, new ContentManager(_game.Game.Services, "Content"));
            Func<string, object[], object> call = (method, args) => type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(assets, args);
            // LoadNext is called until it returns false, which drains the whole queue at once.
            System.Action load = () => { while ((bool)call("LoadNext", new object[0])) { } };
            var textures = (Dictionary<string, Texture2D>)type.GetProperty("Textures").GetValue(assets);

            // A room tile and a stock entity with the same model load it once.
            call("EnqueueRoom", new object[] { RoomTests.LoadText(string.Join("^", Enumerable.Repeat("0|pulse_model|", 3600))) });
            call("AddStockEntity", new object[] { "teleport_pulse", "Enemies" });
            load();
            Assert.Contains("pulse_model", ((Dictionary<string, Model>)type.GetProperty("Models").GetValue(assets)).Keys);

            // A volatile texture comes back after the unload that disposed it.
            call("EnqueueAsset", new object[] { "temp__Screens/art/splash_progress" });
            load();
            // The temp__ name is stored under the part after the last slash, splash_progress.
            Texture2D first = textures["splash_progress"];
            call("UnloadVolatile", new object[0]);
            Assert.True(first.IsDisposed);
            call("EnqueueAsset", new object[] { "temp__Screens/art/splash_progress" });
            load();
            // Enqueuing the same name again after the unload puts an undisposed texture back under
            // that key.
            Assert.False(textures["splash_progress"].IsDisposed);
        }

        [Fact]
        public void KeysAndJoysticksMoveTurnAndTiltThePlayerWhomWallsStop()
        {
            NewCharacter("Mover");
            Play();
            Vector3 start = Player.Position;
            int revealed = Revealed;

            HashSet<float> heights = new HashSet<float>();
            // Twenty-two single-frame W presses; the height is collected each time, and more than
            // one distinct height shows the view bobbing.
            for (int i = 0; i < 22; i++)
            {
                _game.Key(Keys.W, 1);
                heights.Add(Player.Position.Y);
            }
            Assert.True(Player.Position.X > start.X + 10f);
            Assert.True(heights.Count > 1, "the head bobs");
            Assert.True(Revealed > revealed, "cells ahead are revealed");

            // Backwards into the wall west of the entrance: the player stays in the first cell.
            _game.Key(Keys.S, 90);
            // Ninety frames of S back the player west into the wall, and the walking tile stays at
            // x 1.
            Assert.Equal(1, Player.GetWalkingTile(Level).TileX);

            // The left joystick pushed up walks forward as W does.
            float x = Player.Position.X;
            // A drag from (84, 392) held at (84, 340) works as pushing the left stick up, which
            // moves the player further east, the way W did.
            _game.Touch(new Vector2(84, 392), new Vector2(84, 350), new Vector2(84, 340), new Vector2(84, 340), new Vector2(84, 340));
            Assert.True(Player.Position.X > x);

            // The right joystick turns to the right, tilts the view down, and the view centres
            // again once it is let go.
            float direction = Player.Direction;
            // A drag to the right from (722, 392) raises Direction; a downward drag from the same
            // point lowers CameraY below 30, read right after the touch, and after 30 frames
            // without touch CameraY is back to exactly 30.
            _game.Touch(new Vector2(722, 392), new Vector2(760, 392), new Vector2(770, 392));
            Assert.True(Player.Direction > direction);
            _game.Touch(new Vector2(722, 392), new Vector2(722, 430), new Vector2(722, 440));
            float tilt = Player.CameraY;
            _game.Frames(30);
            Assert.True(tilt < 30f);
            Assert.Equal(30f, Player.CameraY);
        }

        [Fact]
        public void BackPausesAndThePauseMenuResumesSavesAndLeaves()
        {
            NewCharacter("Pauser");
            Play();

            // (360, 135) resumes play on the main hud; (360, 205) saves and shows Game Saved. as
            // the hud's fade message while play goes on.
            Pause(360, 135);
            Assert.Equal("Playing", State);
            Assert.Equal("main_hud", Screens.ActiveScreenKey);

            Pause(360, 205);
            Assert.Equal("Playing", State);
            Assert.Equal("Game Saved.", _game.Field<Screen>("_mainHud").GetControlText("FADEMESSAGE"));

            // Back on the pause screen plays again; Back on a top detail screen too.
            Back();
            Back();
            Assert.Equal("Playing", State);
            // A tap at (130, 40) opens the inventory from the hud; Back from it returns to
            // Playing.
            _game.Tap(130, 40);
            Assert.Equal("inventory", Screens.ActiveScreenKey);
            Back();
            Assert.Equal("Playing", State);

            // Losing the window pauses the game and saves where the player stands.
            _game.Key(Keys.W, 10);
            Vector3 at = Player.Position;
            // OnDeactivated is invoked with the game as sender; it brings up the pause screen and
            // writes playerentity.xml in the slot's folder, whose saved position matches where the
            // player stood.
            Call("OnDeactivated", _game.Game, EventArgs.Empty);
            Assert.Equal("pause", Screens.ActiveScreenKey);
            TDEntity saved = Serialization.LoadFromStorage<TDEntity>(Hero.SlotID + "/playerentity.xml");
            Assert.Equal(at, saved.Position);

            _game.Frames(20);
            // From the pause screen this entry leaves to the title: state Titles, screen home.
            _game.Tap(360, 345);
            Assert.Equal("Titles", State);
            Assert.Equal("home", Screens.ActiveScreenKey);
        }

        [Fact]
        public void SavedCharacterIsListedFirstAndContinuesWithItsMapEntitiesHeroAndPlace()
        {
            NewCharacter("Keeper");
            Play();
            _game.Key(Keys.W, 12);
            Hero.Gold = 123f;
            int id = Hero.SlotID;
            Vector3 at = Player.Position;
            int revealed = Revealed;
            // Gold, position, revealed count and entity count are noted before leaving, so the
            // continue can be compared against them.
            int entities = _game.Field<TDEntitiesManager>("_Entities").Count;

            Pause(360, 275);
            Assert.Equal("home", Screens.ActiveScreenKey);

            OpenSlots();
            // The first CHAR_ row belongs to the character just left, keyed CHAR_ plus its slot
            // id; the list scrolls in Soft_FreeRoam mode, and a control in that row reads Town,
            // just now.
            Control row = Screens.ActiveScreen.Controls.First(c => c.Key.StartsWith("CHAR_"));
            Assert.Equal("CHAR_" + id, row.Key);
            Assert.Equal(ScrollMode.Soft_FreeRoam, Screens.ActiveScreen.Scrolling);
            Assert.Equal("Town, just now", Screens.ActiveScreen.Controls.First(c => c.Key == row.Key && c.Text.StartsWith("Town")).Text);

            // Tapping the first row continues that character and restores its slot id, gold,
            // position, revealed cells and entity count.
            _game.Tap(200, 190);
            _game.RunUntil(() => State == "Playing");
            Assert.Equal(id, Hero.SlotID);
            Assert.Equal(123f, Hero.Gold);
            Assert.Equal(at, Player.Position);
            Assert.Equal(revealed, Revealed);
            Assert.Equal(entities, _game.Field<TDEntitiesManager>("_Entities").Count);
        }

        [Fact]
        public void DeletingACharacterAsksFirstThenRemovesItsFolderAndRow()
        {
            NewCharacter("Doomed");
            Play();
            int id = Hero.SlotID;
            Pause(360, 345);

            OpenSlots();
            // A tap at (745, 235) asks before deleting: the ask_char_delete screen names the
            // character, and after 30 frames the confirming tap returns to select_slot.
            _game.Tap(745, 235);
            Assert.Equal("ask_char_delete", Screens.ActiveScreenKey);
            Assert.Equal("Doomed", Screens.ActiveScreen.GetControlText("CHAR_NAME"));
            _game.Frames(30);
            _game.Tap(150, 272);

            Assert.Equal("select_slot", Screens.ActiveScreenKey);
            Assert.DoesNotContain(Screens.ActiveScreen.Controls, c => c.Key == "CHAR_" + id);
            // The deletion reaches three places: the listed rows, the slots.xml list in storage,
            // and the isolated storage folder named by the slot id.
            Assert.DoesNotContain(Serialization.LoadFromStorage<List<GameSlot>>("slots.xml"), s => s.ID == id);
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                Assert.False(store.DirectoryExists(id.ToString()));
            }
        }
    }
}
