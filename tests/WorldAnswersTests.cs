/*
 * Drives the running game through a fixture to check how the town and cellar answer the player:
 * doors and keys, levers and plates, picture messages, teleports, lava, exits and the world map,
 * one-time messages and the minimap screen. The game's private fields are read by name through the
 * fixture, so each property below reads live state on every use. Most tests start with NewGame or
 * ToCellar and then place the player with Stand, so their steps depend on that order. The last
 * four tests skip the game loop: MakeRoom builds a 60 by 60 room in memory and Run animates its
 * tiles against DoorAssets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DungeonStalker2FREE.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.NPC;
using Xunit;
using TB = Sylelin.Phone.XNA.Game.Maps.TileBlockType;

namespace Tests
{
    /// <summary>
    /// Doors, triggers, teleports, exits, messages and maps on the shipped town and cellar. Stand
    /// puts the player on a cell facing a way (turning is not walked), then steps with W.
    /// </summary>
    [Collection("Game")]
    public class WorldAnswersTests
    {
        /// <summary>
        /// Shared by every test in the Game collection, so one game instance carries on from test
        /// to test; each test rebuilds its own starting point through NewGame, ToCellar or
        /// MakeRoom.
        /// </summary>
        private readonly GameFixture _game;

        public WorldAnswersTests(GameFixture game)
        {
            _game = game;
        }

        /// <summary>
        /// The state is compared by its name as text, such as Playing, InteractingMessage or
        /// FadingOff.
        /// </summary>
        private string State => _game.Field<object>("_gameState").ToString();
        private ViewportManager Screens => _game.Field<ViewportManager>("_viewPortManager");
        private Screen Hud => _game.Field<Screen>("_mainHud");
        private Screen MessageScreen => _game.Field<Screen>("_MessageScreen");
        /// <summary>
        /// Each of these reads the field again on every use, so it follows new games and level
        /// switches without being refreshed.
        /// </summary>
        private Hero Hero => _game.Field<Hero>("_Hero");
        private TDEntity Player => _game.Field<TDEntity>("_playerEntity");
        private Room Level => _game.Field<Room>("_currentLevel");
        /// <summary>
        /// Tiles are stored column by column, 60 cells to a column, so Tile(8, 4) reads index 8 *
        /// 60 + 4 = 484; MinimapState is indexed the same way below.
        /// </summary>
        private TileEntity Tile(int x, int y) => Level.Tiles[x * 60 + y];
        /// <summary>
        /// The cell comes from the tile the room reports the player walking on, not from rounding
        /// Position.
        /// </summary>
        private Point Cell => new Point(Player.GetWalkingTile(Level).TileX, Player.GetWalkingTile(Level).TileY);
        /// <summary>
        /// Both checks are needed: a wait on InPlay ends only when the state is Playing and the
        /// main hud is also the top screen.
        /// </summary>
        private bool InPlay => State == "Playing" && Screens.ActiveScreenKey == "main_hud";

        private void NewGame()
        {
            _game.NewCharacter("Hero");
            // The wait ends on the first opening message; callers then dismiss it with Continue,
            // or read it as MessagesChainShowOnceAndRevealTheHud does.
            _game.RunUntil(() => State == "InteractingMessage", 3000);
        }

        /// <summary>
        /// Taps at most ten times and stops as soon as the state leaves InteractingMessage, so
        /// calling it when no message is up does nothing.
        /// </summary>
        private void Continue() { for (int i = 0; i < 10 && State == "InteractingMessage"; i++) _game.Tap(610, 413); }

        private void ToCellar()
        {
            NewGame();
            Continue();
            // Walks forward in 5-frame presses, clearing any message on the way, until the fade
            // starts or the hero's map index leaves 0; the cap of 100 presses ends the loop if the
            // path is blocked.
            for (int i = 0; i < 100 && State != "FadingOff" && Hero.MapIndex == 0; i++)
            {
                _game.Key(Keys.W, 5);
                Continue();
            }
            // Either state ends the wait because the cellar may open with a message; Continue then
            // clears it if one is up.
            _game.RunUntil(() => Hero.MapIndex == 1 && (State == "InteractingMessage" || State == "Playing"), 3000);
            Continue();
        }

        private void Stand(int x, int y, float direction)
        {
            // Cells are 50 units wide and the player is put at the centre of one, x * 50 - 25, at
            // height 30: Stand(7, 4, East) gives (325, 30, 175).
            Player.Position = new Vector3(x * 50 - 25, 30, y * 50 - 25);
            Player.Direction = direction;
            // One frame of W runs the game's movement update from the placed position; the
            // assertions after each Stand depend on that update having run.
            _game.Key(Keys.W, 1);
        }

        private void Use() { _game.Tap(470, 410); }
        /// <summary>
        /// Steps south onto (2, 7), then is placed on (2, 8) facing west and steps again; in the
        /// town that brings up the leave question with a MESSAGE_YES button.
        /// </summary>
        private void AskToLeave() { Stand(2, 7, South); Stand(2, 8, West); }

        /// <summary>
        /// Directions are angles in radians with East at 0 and a quarter turn between compass
        /// points; South is +π/2 and North −π/2.
        /// </summary>
        private const float East = 0f, South = MathHelper.PiOver2, West = MathHelper.Pi, North = -MathHelper.PiOver2;

        [Fact]
        public void UseOpensDoorsAndKeyDoorsOnlyWithTheirKey()
        {
            ToCellar();
            // Stepping east from (6, 4) or (15, 2) leaves the USE button hidden, so the button
            // depends on what is faced and not only on being in the cellar.
            Stand(6, 4, East);
            Assert.False(Hud.GetControlVisible("USE"));
            Stand(15, 2, East);
            Assert.False(Hud.GetControlVisible("USE"));

            Stand(7, 4, East);
            Assert.True(Hud.GetControlVisible("USE"));
            Use();
            // The door at (8, 4) takes the OpenedDoor type once its animation runs; 120 frames
            // later it is still open and the USE button is hidden for it.
            _game.RunUntil(() => Tile(8, 4).TileType == TB.OpenedDoor);
            _game.Frames(120);
            Assert.Equal(TB.OpenedDoor, Tile(8, 4).TileType);
            Assert.False(Hud.GetControlVisible("USE"));

            Stand(15, 6, East);
            Use();
            // Without the key, the fade message names the needed item and the door keeps its Door
            // type even after 120 frames.
            Assert.Equal("You need Iron Key.", Hud.GetControlText("FADEMESSAGE"));
            _game.Frames(120);
            Assert.Equal(TB.Door, Tile(16, 6).TileType);

            Stand(2, 5, South);
            // The step south to (2, 5) and the tap there come before the key door accepts the Iron
            // Key; afterwards no inventory slot holds item_key, so using the key consumes it.
            _game.Tap(290, 410);
            Stand(15, 6, East);
            Use();
            Assert.Equal("You used Iron Key.", Hud.GetControlText("FADEMESSAGE"));
            _game.RunUntil(() => Tile(16, 6).TileType == TB.OpenedDoor);
            Assert.DoesNotContain(Hero.Inventory, s => s.Item != null && s.Item.ItemKey == "item_key");
        }

        [Fact]
        public void WallLeverAndFloorPlateOpenTheirGroups()
        {
            ToCellar();
            // The wall lever at (12, 0), faced from (12, 1) northward, turns to WallTriggerOn and
            // opens the door at (16, 2), while the door at (12, 8) stays a Door.
            Stand(12, 1, North);
            Use();
            _game.RunUntil(() => Tile(16, 2).TileType == TB.OpenedDoor);
            Assert.Equal(TB.WallTriggerOn, Tile(12, 0).TileType);
            Assert.Equal(TB.Door, Tile(12, 8).TileType);

            // The floor plate at (12, 5) is faced from (12, 4) southward; it turns to TriggerOn
            // and opens (12, 8).
            Stand(12, 4, South);
            Use();
            _game.RunUntil(() => Tile(12, 8).TileType == TB.OpenedDoor);
            Assert.Equal(TB.TriggerOn, Tile(12, 5).TileType);
        }

        [Fact]
        public void PictureMessageTeleportAndLava()
        {
            ToCellar();
            // Stepping east from (4, 4) raises a message; after one tap it shows only the IMAGE
            // control, with cellar_drawing as its first frame.
            Stand(4, 4, East);
            _game.Tap(610, 413);
            Assert.True(MessageScreen.GetControlVisible("IMAGE"));
            Assert.False(MessageScreen.GetControlVisible("MESSAGE_TEXT"));
            Assert.Equal("cellar_drawing", MessageScreen.GetControlFirstFrame("IMAGE"));
            Continue();
            // The entity count is taken before the teleport: stepping east from (22, 2) lands the
            // player on (2, 3) and adds one entity to the manager.
            int entities = _game.Field<TDEntitiesManager>("_Entities").Count;
            Stand(22, 2, East);
            Assert.Equal(new Point(2, 3), Cell);
            Assert.Equal(entities + 1, _game.Field<TDEntitiesManager>("_Entities").Count);

            // From (21, 6) the player keeps walking east in 5-frame presses while the state is
            // Playing, at most 20 times; the hero ends dead with health exactly 0 and the death
            // screen then comes up.
            Stand(21, 6, East);
            for (int i = 0; i < 20 && State == "Playing"; i++)
                _game.Key(Keys.W, 5);
            Assert.True(Hero.Dead && Hero.Health.Value == 0);
            _game.RunUntil(() => Screens.ActiveScreenKey == "death", 1000);
        }

        [Fact]
        public void ExitsLeadToTheOtherMapAndToTheWorldMapWithItsLocks()
        {
            ToCellar();
            // The cellar is entered on cell (3, 1); two steps west from there lead back to map 0,
            // arriving on (9, 4).
            Assert.Equal(new Point(3, 1), Cell);
            Stand(3, 1, West);
            Stand(2, 1, West);
            _game.RunUntil(() => Hero.MapIndex == 0 && InPlay, 3000);
            Assert.Equal(new Point(9, 4), Cell);

            AskToLeave();
            Assert.True(MessageScreen.GetControlVisible("MESSAGE_YES"));
            // This answer to the leave question returns straight to Playing and keeps the west
            // facing the player had when asked.
            _game.Tap(635, 410);
            Assert.Equal("Playing", State);
            Assert.Equal(West, Player.Direction);

            AskToLeave();
            _game.Tap(440, 413);
            Assert.Equal("world_map", Screens.ActiveScreenKey);
            // On the world map the cellar's lock is drawn at full alpha and a tap on its place
            // leaves the world map up; the other place takes the player back into play on (2, 4).
            Assert.Equal(1f, Screens.ActiveScreen.GetControlAlpha("LOWER_LOCK"));
            _game.Tap(540, 200);
            Assert.Equal("world_map", Screens.ActiveScreenKey);
            _game.Tap(180, 200);
            _game.RunUntil(() => InPlay, 3000);
            Assert.Equal(new Point(2, 4), Cell);

            // The elder's quest running lifts the cellar's lock.
            Hero.Quests.Add(new RunningQuest { Key = "LPRISON" });
            // With the quest in the hero's list, the lock's alpha drops to 0 and the same tap now
            // enters play, on (3, 4).
            AskToLeave();
            _game.Tap(440, 413);
            Assert.Equal(0f, Screens.ActiveScreen.GetControlAlpha("LOWER_LOCK"));
            _game.Tap(540, 200);
            _game.RunUntil(() => InPlay, 3000);
            Assert.Equal(new Point(3, 4), Cell);
        }

        [Fact]
        public void MessagesChainShowOnceAndRevealTheHud()
        {
            NewGame();
            // The first message is about waking up while the status box is still hidden; one tap
            // moves to the health message and shows STATUSBOX, HEALTH and MANA, and a second tap
            // reaches Playing.
            Assert.StartsWith("You wake up", MessageScreen.GetControlText("MESSAGE_TEXT"));
            Assert.False(Hud.GetControlVisible("STATUSBOX"));
            _game.Tap(610, 413);
            Assert.StartsWith("Your health", MessageScreen.GetControlText("MESSAGE_TEXT"));
            Assert.True(Hud.GetControlVisible("STATUSBOX"));
            Assert.True(Hud.GetControlVisible("HEALTH"));
            Assert.True(Hud.GetControlVisible("MANA"));
            _game.Tap(610, 413);
            Assert.Equal("Playing", State);

            // Stepping east from (4, 4) raises a message the first time; once it is dismissed, the
            // same step leaves the state at Playing, so the message shows only once.
            Stand(4, 4, East);
            Assert.Equal("InteractingMessage", State);
            Continue();
            Stand(4, 4, East);
            Assert.Equal("Playing", State);
        }

        [Fact]
        public void MapScreenShowsRevealedCellsAndScrollsByDragging()
        {
            NewGame();
            Continue();
            // Five frames of W from the start reveal cell (3, 4), read at index 3 * 60 + 4 = 184.
            _game.Key(Keys.W, 5);
            Assert.Equal(1, Level.MinimapState[3 * 60 + 4]);
            // Two taps lead to the map screen; two frames run before the starting scroll is read.
            _game.Tap(100, 30);
            _game.Tap(630, 20);
            Assert.Equal("map", Screens.ActiveScreenKey);
            _game.Frames(2);
            float centre = _game.Field<float>("_minimapScrollY");
            // A 60-pixel drag upward, 300 to 240 in two moves, raises _minimapScrollY by exactly
            // 60, and dragging from 240 back to 300 returns it to the start, so the scroll follows
            // the finger one to one.
            _game.Touch(new Vector2(400, 300), new Vector2(400, 270), new Vector2(400, 240));
            Assert.Equal(centre + 60, _game.Field<float>("_minimapScrollY"));
            _game.Touch(new Vector2(400, 240), new Vector2(400, 300));
            Assert.Equal(centre, _game.Field<float>("_minimapScrollY"));
        }


        /// <summary>
        /// An IAssetsManager that loads nothing: its only content is the Models dictionary MakeRoom
        /// fills, so tile animation finds the prison_door model while every enqueue and load call
        /// does nothing and LoadNext reports nothing left.
        /// </summary>
        private class DoorAssets : IAssetsManager
        {
            public Dictionary<string, Texture2D> Textures { get; set; }
            public Dictionary<string, SpriteFont> Fonts { get; set; }
            public Dictionary<string, SoundEffect> SoundEffects { get; set; }
            public Dictionary<string, Song> Songs { get; set; }
            public Dictionary<string, Model> Models { get; set; }
            public void AddStockEntity(string name, string folder) { }
            public void EnqueueEntity(Sylelin.Phone.XNA.Game.Sprites.Entity e, string folder) { }
            public void EnqueueInterfaceAssets() { }
            public void EnqueueLevel(int level) { }
            public void EnqueueLevelEntities(int level) { }
            public void EnqueueAsset(string name) { }
            public bool LoadNext() { return false; }
            public void LoadNow(string folder, string name) { }
        }

        private DoorAssets _assets;

        /// <summary>
        /// Returns to the title first, then builds a 60 by 60 room from 3600 entries of "0|floor|"
        /// joined with '^', with the given entries overwriting the first ones; those tiles get
        /// prison_door as their runtime model, whose Take 001 clip the tests read.
        /// </summary>
        private Room MakeRoom(params string[] first)
        {
            _game.ToTitle();
            _assets = new DoorAssets { Models = new Dictionary<string, Model> { { "prison_door", _game.Game.Content.Load<Model>("Models/prison_door") } } };
            var entries = Enumerable.Repeat("0|floor|", 3600).ToArray();
            first.CopyTo(entries, 0);
            Room room = Sylelin.Phone.XNA.Game.Maps.Room.Load(new MemoryStream(Encoding.UTF8.GetBytes(string.Join("^", entries))));
            // Tile coordinates are set before any animation; the sound test compares against the
            // doors' V3Position.
            room.InitTileCoordinates();
            for (int i = 0; i < first.Length; i++)
                room.Tiles[i].RuntimeModel = "prison_door";
            return room;
        }

        /// <summary>
        /// Animates the first tiles 20 times each with 0.5 s of elapsed game time, 10 s in all,
        /// which the tests take as long enough for any opening or closing to finish.
        /// </summary>
        private void Run(Room room, int tiles)
        {
            for (int step = 0; step < 20; step++)
                for (int i = 0; i < tiles; i++)
                    room.Tiles[i].Animate3D(_assets, new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.5)));
        }

        [Fact]
        public void TriggerOperatesEveryTileOfItsGroupWithItsSoundBothWays()
        {
            // The trigger carries the group name gate in its fourth field; the doors carry gateA,
            // other and gateB in their fifth, and only gateA and gateB answer it.
            Room room = MakeRoom("Z|prison_door||gate", "D|prison_door|||gateA", "D|prison_door|||other", "D|prison_door|||gateB");
            var sounds = new List<Vector3>();
            // Every sound request is recorded by its position, so the list shows which tiles asked
            // for a sound and in what order.
            room.RoomSoundRequired += (frame, position) => sounds.Add(position);

            // Marking the trigger Animated and running the tiles switches it on, opens doors 1 and
            // 3, leaves door 2 a plain Door, and raises exactly one sound at each opened door's
            // position and none at the trigger.
            room.Tiles[0].Animated = true;
            Run(room, 4);
            Assert.Equal(TB.TriggerOn, room.Tiles[0].TileType);
            Assert.Equal(new[] { TB.OpenedDoor, TB.Door, TB.OpenedDoor }, room.Tiles.Skip(1).Take(3).Select(t => t.TileType));
            Assert.Equal(new[] { room.Tiles[1].V3Position, room.Tiles[3].V3Position }, sounds);

            // A second operation switches the trigger off and moves the two group doors to
            // ShutDoor, not back to Door.
            room.Tiles[0].Animated = true;
            Run(room, 4);
            Assert.Equal(TB.TriggerOff, room.Tiles[0].TileType);
            Assert.Equal(new[] { TB.ShutDoor, TB.Door, TB.ShutDoor }, room.Tiles.Skip(1).Take(3).Select(t => t.TileType));
        }

        [Fact]
        public void OpenedDoorRestsOpenUntilOperatedThenCloses()
        {
            Room room = MakeRoom("Y|prison_door|");
            TileEntity opened = room.Tiles[0];
            // A reverse operation with an hour elapsed puts the Y tile at the last keyframe of its
            // Take 001 clip; running it without Animated leaves it an OpenedDoor.
            opened.ReverseOperateTile(_assets, new GameTime(TimeSpan.Zero, TimeSpan.FromHours(1)));
            ModelAnimationClip clip = ((ModelData)opened.ModelInstance.Tag).ModelAnimationClips["Take 001"];
            Assert.Equal(clip.Keyframes.Last().Transform, opened.Transformations[0]);
            Run(room, 1);
            Assert.Equal(TB.OpenedDoor, opened.TileType);
            // Once operated it closes: its type becomes Door and its transform returns to the
            // clip's first keyframe.
            opened.Animated = true;
            Run(room, 1);
            Assert.Equal(TB.Door, opened.TileType);
            Assert.Equal(clip.Keyframes.First().Transform, opened.Transformations[0]);
        }

        [Fact]
        public void PitOpensFromTheFloorAndClosesBackToTheFloorPose()
        {
            Room room = MakeRoom("0|prison_door|");
            TileEntity pit = room.Tiles[0];
            // An operated floor tile becomes a Pit resting at the clip's last keyframe; operated
            // again, it returns to Floor at the first keyframe.
            pit.Animated = true;
            Run(room, 1);
            Assert.Equal(TB.Pit, pit.TileType);
            ModelAnimationClip clip = ((ModelData)pit.ModelInstance.Tag).ModelAnimationClips["Take 001"];
            Assert.Equal(clip.Keyframes.Last().Transform, pit.Transformations[0]);

            pit.Animated = true;
            Run(room, 1);
            Assert.Equal(TB.Floor, pit.TileType);
            Assert.Equal(clip.Keyframes.First().Transform, pit.Transformations[0]);
        }

        [Fact]
        public void MinimapRevealsTheSquareAroundTheFacedCellInsideTheMap()
        {
            Room room = MakeRoom();
            // A fresh all-zero state with a reveal size of 2 makes the counts exact: at (10, 10)
            // 16 cells are set, one of them index 8 * 60 + 11 = 491, x 8 and y 11, which fits a 4
            // by 4 block from two below to one above each coordinate, 8 to 11.
            room.MinimapState = new int[3600];
            room.AutomapSize = 2;
            room.UpdateMapState(10, 10);
            Assert.Equal(16, room.MinimapState.Sum());
            Assert.Equal(1, room.MinimapState[8 * 60 + 11]);
            // At (0, 0) that block is clipped at the map edge to 0 and 1 on each axis, so only 4
            // more cells are set.
            room.UpdateMapState(0, 0);
            Assert.Equal(16 + 4, room.MinimapState.Sum());
        }
    }
}
