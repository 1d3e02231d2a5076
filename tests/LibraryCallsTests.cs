/*
 * Checks the ad handling of the running game and several library pieces it uses: memory and timing
 * reports, room tiles, storyboards, sprite animation and the skinned AnimationPlayer. AdsTests
 * walks the game from the title screen into play. It then calls the ad refresh handler and forces
 * the periodic refresh by setting a counter field, reading the ad mode and component visibility at
 * each step. LibraryCallsTests builds each object directly and steps it by hand, so every expected
 * number follows from the inputs in the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DungeonStalker2FREE;
using Microsoft.Advertising.Mobile.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using SkinnedModel;
using Sylelin.Phone.XNA.Game.Sprites;
using Xunit;
using Action = Sylelin.Phone.XNA.Game.Display.Action;

namespace Tests
{
    /// <summary>
    /// Shares the running game with the other "Game" classes, which xUnit runs one after another.
    /// </summary>
    [Collection("Game")]
    public class AdsTests
    {
        private readonly GameFixture _game;

        public AdsTests(GameFixture game)
        {
            _game = game;
        }

        private string State
        {
            get { return _game.Field<object>("_gameState").ToString(); }
        }

        private void SetField(string name, object value)
        {
            FieldInfo field = typeof(DungeonStalker2).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            // A string value is parsed into the field's enum type, so enum fields can be set by
            // name.
            field.SetValue(_game.Game, value is string ? Enum.Parse(field.FieldType, (string)value) : value);
        }

        private void TapUntil(float x, float y, Func<bool> condition)
        {
            // At most 20 taps, each followed by 10 frames, stop as soon as the condition holds.
            // The final assert fails the test if the condition never held.
            for (int i = 0; i < 20 && !condition(); i++)
            {
                _game.Tap(x, y);
                _game.Frames(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void PlayFallsBackFromTheUnservedAdAndShowsAdsOnlyInPlay()
        {
            _game.ToTitle();
            ViewportManager screens = _game.Field<ViewportManager>("_viewPortManager");
            // The title, slot selection and new character screens follow one another, each reached
            // by tapping until its key is active.
            TapUntil(100, 200, () => screens.ActiveScreenKey == "select_slot");
            TapUntil(200, 85, () => screens.ActiveScreenKey == "new_character");
            _game.Tap(80, 120);
            // The line "Ads" placed on standard input is what the name entry takes as the
            // nickname.
            Console.SetIn(new StringReader("Ads\n"));
            TapUntil(250, 80, () => screens.ActiveScreen.GetControlText("NICKNAME") == "Ads");
            TapUntil(560, 410, () => State != "Titles");
            // Waits, with a limit of 3000, for story messages or play, then taps through any
            // messages.
            _game.RunUntil(() => State == "InteractingMessage" || State == "Playing", 3000);
            while (State != "Playing")
                _game.Tap(610, 412);

            // In play the ad exists, is run by the game's components, and its error left the
            // game in the other mode.
            _game.Frames(2);
            Assert.NotNull(_game.Field<DrawableAd>("_drawableGameAd"));
            // The ad component is registered among the game's components exactly once.
            Assert.Equal(1, _game.Game.Components.Count(c => c == AdGameComponent.Current));
            Assert.Equal("AdDuplex", _game.Field<object>("_gameAdsMode").ToString());

            // A served ad brings the first mode back, shown in play, hidden on the pause screen.
            typeof(DungeonStalker2).GetMethod("OnAdvertisingRefreshed", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(_game.Game, new object[] { null, EventArgs.Empty });
            // Ten frames follow the handler call, so the game runs with the refreshed mode before
            // the pause checks.
            _game.Frames(10);
            while (State == "InteractingMessage")
                _game.Tap(610, 412);
            // Escape toggles between play and pause, and the ad's visibility follows.
            _game.Key(Keys.Escape);
            Assert.Equal("Paused", State);
            Assert.False(AdGameComponent.Current.Visible);
            _game.Key(Keys.Escape);
            Assert.Equal("Playing", State);
            Assert.True(AdGameComponent.Current.Visible);

            // The periodic refresh asks again; the stand-in says no and the other mode returns.
            TextWriter output = Console.Out;
            StringWriter log = new StringWriter();
            // Console output is captured to read the refresh's message, and it is restored in
            // finally even if the frames throw.
            Console.SetOut(log);
            try
            {
                // Setting the counter to this value makes the next two frames reach the periodic
                // refresh.
                SetField("_updateCounter", 1551);
                _game.Frames(2);
            }
            finally
            {
                Console.SetOut(output);
            }
            Assert.Contains("no ad can be served", log.ToString());
            Assert.Equal("AdDuplex", _game.Field<object>("_gameAdsMode").ToString());
        }
    }

    public class LibraryCallsTests
    {
        [Fact]
        public void MemoryStringShowsUsedAndPeakBytes()
        {
            // The pattern accepts digits with the group separators of any culture: comma, dot,
            // plain space, no-break space or narrow no-break space.
            Match match = Regex.Match(Memory.MemoryString(), @"^USED : ([\d,.\u00a0\u202f ]+) // PEAK : ([\d,.\u00a0\u202f ]+)$");
            Assert.True(match.Success);
            // Removing every non-digit turns a figure such as "1,234,567" into 1234567 bytes.
            Func<int, long> bytes = group => long.Parse(Regex.Replace(match.Groups[group].Value, @"\D", ""));
            Assert.True(bytes(1) > 1000000 && bytes(2) >= bytes(1));
        }

        /// <summary>
        /// Keeps each whole line written through Trace and ignores partial writes.
        /// </summary>
        private class Lines : TraceListener
        {
            public readonly List<string> Written = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { Written.Add(message); }
        }

        [Fact]
        public void PerformanceMonitorWritesTheTimeSinceTheMarkAndResets()
        {
            Lines lines = new Lines();
            Trace.Listeners.Add(lines);
            try
            {
                PerformanceMonitor.Instance.SetMark();
                System.Threading.Thread.Sleep(60);
                // After a 60 ms sleep the first report is at least 60. Because that report resets
                // the mark, the one right after it is below 60.
                PerformanceMonitor.Instance.WriteElapsedAndReset();
                PerformanceMonitor.Instance.WriteElapsed();
            }
            finally
            {
                Trace.Listeners.Remove(lines);
            }
            // Each timing line is the millisecond count, a tab, then "mSec elapsed."; the count is
            // the part before the tab.
            List<long> times = lines.Written.Where(l => l.EndsWith("\tmSec elapsed.")).Select(l => long.Parse(l.Split('\t')[0])).ToList();
            Assert.Equal(2, times.Count);
            Assert.InRange(times[0], 60, 5000);
            Assert.InRange(times[1], 0, 59);
        }

        [Fact]
        public void DefaultRoomTemplatesAndTileChecks()
        {
            Room room = Room.GetDefaultRoom();
            // 3600 tiles make a 60 by 60 grid, with tile (0, 0) as the spawn point. At 50 pixels
            // per tile, (3, 2) sits at (150, 100).
            Assert.Equal(3600, room.Tiles.Length);
            Assert.Equal(TileBlockType.SpawnPoint, room.GetTile(0, 0).TileType);
            Assert.Equal(TileBlockType.Floor, room.GetTile(59, 59).TileType);
            Assert.Equal(new Vector2(150, 100), room.GetTile(3, 2).Position);

            // Two rows of a template fit the block; the third entry is left out.
            using (var reader = new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("1|wall|^2|pit|^1|wall|^"))))
                room.AddTemplateBlock(2, 3, 1, 2, reader);
            // Entries are separated by ^. The block at (2, 3), one tile wide and two high, takes
            // the wall and the pit, and (2, 5) stays floor.
            Assert.Equal(TileBlockType.Wall, room.GetTile(2, 3).TileType);
            Assert.Equal(TileBlockType.Pit, room.GetTile(2, 4).TileType);
            Assert.Equal(TileBlockType.Floor, room.GetTile(2, 5).TileType);
            Assert.Equal(new Vector2(100, 150), room.GetTile(2, 3).Position);

            // A rectangle reports every tile type it overlaps, on top of Empty.
            room.InitTileCoordinates();
            // A 50 × 10 rectangle from (110, 160) spans x 110 to 160, reaching the wall at (2, 3)
            // and the floor at (3, 3). Turned to 10 × 50, it spans y 160 to 210 and reaches down
            // to the pit at (2, 4).
            Assert.Equal(TileBlockType.Empty | TileBlockType.Wall | TileBlockType.Floor,
                room.TilesCheck(110, 160, new Rectangle(110, 160, 50, 10)));
            Assert.Equal(TileBlockType.Empty | TileBlockType.Wall | TileBlockType.Pit,
                room.TilesCheck(110, 160, new Rectangle(110, 160, 10, 50)));
        }

        [Fact]
        public void FinishStoryboardEndsTheRunningOneAndTellsTheScreen()
        {
            var screen = new Screen();
            screen.AddControl(new Control { Key = "title", ControlType = ControlDrawType.Virtual });
            var board = new Storyboard { Key = "slow" };
            // The control moves one pixel per step towards x = 1000, so the story is still running
            // after a single draw.
            board.Stories.Add(new Story { Actions = new List<Action> { new Action { ActionType = ActionType.Move, TargetKey = "title", EndX = 1000, XSpeed = 1 } } });
            screen.Storyboards = new List<Storyboard> { board };
            var completed = new List<object>();
            screen.StoryboardCompleted += (sender, e) => completed.Add(sender);

            screen.PlayStoryboard("slow");
            screen.Draw(null, null);
            Assert.Empty(completed);
            // Finishing ends the board at once and raises StoryboardCompleted with the board's key
            // as sender.
            screen.FinishStoryboard();
            Assert.Equal(StoryboardStatus.Ended, board.Status);
            Assert.Equal(new object[] { "slow" }, completed);
            float x = screen.GetControl("title").Position.X;
            // An ended board no longer moves the control.
            screen.Draw(null, null);
            Assert.Equal(x, screen.GetControl("title").Position.X);
        }

        [Fact]
        public void SpriteCyclesItsFramesAndMovesAlongItsVelocity()
        {
            Room room = Room.GetDefaultRoom();
            room.InitZones();
            var viewport = new ViewportManager();
            var sprite = new Entity
            {
                AnimationFrames = new[] { "a", "b", "c" },
                AnimationMode = AnimateMode.Cycle,
                MovementMode = MoveMode.ToDirection,
                Position = new Vector2(500, 500),
                Velocity = new Vector2(5, 0)
            };
            var shown = new List<string>();
            // Each Animate call shows the next frame, wrapping after the last, and adds the
            // velocity, so four calls move x by 4 × 5 = 20.
            for (int i = 0; i < 4; i++)
            {
                sprite.Animate(viewport, new Random(1), null, room, false);
                shown.Add(sprite.CurrentTexture);
            }
            Assert.Equal(new[] { "a", "b", "c", "a" }, shown);
            Assert.Equal(new Vector2(520, 500), sprite.Position);

            // A single cycle that dies is trashed after its last frame.
            sprite.AnimationMode = AnimateMode.SingleCycleAndDie;
            // From frame 1, two more calls pass the last frame, and the sprite is marked as
            // trashed.
            sprite.AnimationFrameIndex = 1;
            sprite.Animate(viewport, new Random(1), null, room, false);
            sprite.Animate(viewport, new Random(1), null, room, false);
            Assert.True(sprite.AutoTrashed);
        }

        [Fact]
        public void SpritesKeepTheirStateUntilTheyAct()
        {
            var viewport = new ViewportManager();
            var random = new Random(1);

            // A chaser draws its random speed once, as it comes into view, not while it waits.
            var chaser = new Entity { AnimationFrames = new[] { "a" }, MovementMode = MoveMode.RandomSpeedChase, Position = new Vector2(-300, 240), Speed = 10 };
            var player = new Entity { Position = new Vector2(400, 240) };
            // The chaser starts at x = −300, outside the view, so five updates leave its speed at
            // 10.
            for (int i = 0; i < 5; i++)
                chaser.Animate(viewport, random, player, null, false);
            Assert.Equal(10f, chaser.Speed);

            // A sprite with no frames that has spent its shots just stops animating.
            var spent = new Entity { MaxShots = 0 };
            spent.AnimateFrames(null);
            Assert.Null(spent.AnimationFrames);

            // A clone plays the same periodic sound.
            var bell = new Entity();
            bell.Sounds.Periodic.Key = "bell";
            Assert.Equal("bell", bell.Clone().Sounds.Periodic.Key);
        }

        [Fact]
        public void AnimationPlayerPosesAChildBoneFromTheClipOnItsParent()
        {
            // Keyframes at 0, 1 and 2 seconds place bone 1 at x = 1, 2 and 3. Bone 1's parent is
            // bone 0, and its inverse bind pose shifts x by −1.
            var keyframes = new List<Keyframe>
            {
                new Keyframe(1, TimeSpan.Zero, Matrix.CreateTranslation(1, 0, 0)),
                new Keyframe(1, TimeSpan.FromSeconds(1), Matrix.CreateTranslation(2, 0, 0)),
                new Keyframe(1, TimeSpan.FromSeconds(2), Matrix.CreateTranslation(3, 0, 0))
            };
            // Clips come from content: made and filled the way the content reader does.
            var clip = (AnimationClip)Activator.CreateInstance(typeof(AnimationClip), true);
            typeof(AnimationClip).GetProperty("Keyframes").SetValue(clip, keyframes);
            var data = new SkinningData(new Dictionary<string, AnimationClip> { { "Take 001", clip } },
                new List<Matrix> { Matrix.Identity, Matrix.Identity },
                new List<Matrix> { Matrix.Identity, Matrix.CreateTranslation(-1, 0, 0) },
                new List<int> { -1, 0 });
            var player = new AnimationPlayer(data) { EndKeyFrame = 3 };

            player.StartClip(data.AnimationClips["Take 001"], false);
            // The clip lasts until its last keyframe, at 2 seconds.
            Assert.Equal(TimeSpan.FromSeconds(2), clip.Duration);
            Matrix root = Matrix.CreateTranslation(0, 10, 0);
            player.Update(TimeSpan.FromSeconds(1.5), true, root);
            // At 1.5 s the pose is the 1 s keyframe, x = 2, not a blend. The root adds y = 10, and
            // the inverse bind pose brings the skin x back to 1.
            Assert.Equal(new Vector3(2, 10, 0), player.GetWorldTransforms()[1].Translation);
            Assert.Equal(new Vector3(1, 10, 0), player.GetSkinTransforms()[1].Translation);
            Assert.False(player.LoopIsDone);

            // Past its end the time wraps and the bones start again from the bind pose.
            player.Update(TimeSpan.FromSeconds(0.6), true, root);
            // 1.5 + 0.6 = 2.1 passes the 2 s end and leaves 0.1 s, where only the first keyframe,
            // x = 1, has been applied.
            Assert.Equal(TimeSpan.FromSeconds(0.1), player.CurrentTime);
            Assert.Equal(new Vector3(1, 10, 0), player.GetWorldTransforms()[1].Translation);

            // Reading the end keyframe of a range jumps back to its start and marks the loop.
            player.EndKeyFrame = 2;
            player.Update(TimeSpan.FromSeconds(1), true, root);
            Assert.True(player.LoopIsDone);
            Assert.Equal(TimeSpan.Zero, player.CurrentTime);

            // A clip with no length cannot be played.
            typeof(AnimationClip).GetProperty("Keyframes").SetValue(clip, keyframes.Take(1).ToList());
            player.StartClip(clip, false);
            // A single keyframe at time zero gives a duration of zero, and Update then throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => player.Update(TimeSpan.FromSeconds(0.1), true, root));
        }
    }
}
