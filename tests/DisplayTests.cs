/*
 * Drives Screen, Storyboard and Control without a graphics device. Frames run through Screen.Draw
 * with no batch, the controls are Virtual, and assets come from a stub manager whose textures
 * carry only a size. The storyboard tests count frames to show when each action steps, ends and
 * raises its events. The scroll tests follow ShiftVector, and the drag tests call DragControl,
 * UpdateDrag and EndDrag in that order. The last class draws for real on the shared game's
 * graphics device and reads the pixels back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;
using Action = Sylelin.Phone.XNA.Game.Display.Action;

namespace Tests
{
    public class DisplayTests
    {
        // Screen.Draw with no batch: Virtual controls are not drawn, the rest of the frame runs.
        private static void Frame(Screen screen, int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                screen.Draw(null, null);
            }
        }

        private static Screen ScreenWith(params Control[] controls)
        {
            var screen = new Screen();
            foreach (var control in controls)
            {
                screen.AddControl(control);
            }
            return screen;
        }

        private static Control Label(string key)
        {
            // Virtual controls need no texture, so their position, alpha and visibility can be
            // checked frame by frame.
            return new Control { Key = key, ControlType = ControlDrawType.Virtual };
        }

        /// <summary>
        /// Builds a board with one story whose actions run side by side; tests append further
        /// stories themselves.
        /// </summary>
        private static Storyboard Board(string key, params Action[] actions)
        {
            var board = new Storyboard { Key = key };
            board.Stories.Add(new Story { Actions = actions.ToList() });
            return board;
        }

        [Fact]
        public void MoveStepsTheControlToItsEndAndCompletesTheStoryboard()
        {
            var title = Label("title");
            var screen = ScreenWith(title);
            var board = Board("intro", new Action { ActionType = ActionType.Move, TargetKey = "title", EndX = 10, XSpeed = 4, StartY = 20, EndY = 20 });
            board.AutoPlay = true;
            screen.Storyboards = new List<Storyboard> { board };
            var completed = new List<object>();
            screen.StoryboardCompleted += (sender, e) => completed.Add(sender);

            // Positions are taken after the second, third and fourth frames. X steps by XSpeed 4
            // to 4 and then 8, then stops at EndX 10 instead of 12, with y at 20.
            Frame(screen);
            var positions = new List<Vector2>();
            for (int i = 0; i < 3; i++)
            {
                Frame(screen);
                positions.Add(title.Position);
            }

            Assert.Equal(new[] { new Vector2(4, 20), new Vector2(8, 20), new Vector2(10, 20) }, positions);
            Assert.Empty(completed);
            // Reaching the end does not complete the board at once. Within three more frames
            // StoryboardCompleted fires once, with the board's key as its sender.
            Frame(screen, 3);
            Assert.Equal(new object[] { "intro" }, completed);
            Assert.Equal(StoryboardStatus.Ended, board.Status);
            Assert.Equal(new Vector2(10, 20), title.Position);
        }

        [Fact]
        public void FadeLowersTheControlAlphaAndStopsAtZero()
        {
            var title = Label("title");
            var screen = ScreenWith(title);
            screen.Storyboards = new List<Storyboard> { Board("fade", new Action { ActionType = ActionType.Fade, TargetKey = "title", StartAlpha = 1, AlphaStep = 0.25f }) };
            var completed = 0;
            screen.StoryboardCompleted += (sender, e) => completed++;

            // PlayStoryboard applies the first step at once, so alpha is already 0.75 before any
            // frame. Each frame then takes off 0.25 until alpha reaches 0 and holds there, and one
            // more frame completes the board exactly once.
            screen.PlayStoryboard("fade");
            var alphas = new List<float> { title.Alpha };
            for (int i = 0; i < 3; i++)
            {
                Frame(screen);
                alphas.Add(title.Alpha);
            }
            Frame(screen);

            Assert.Equal(new[] { 0.75f, 0.5f, 0.25f, 0f }, alphas);
            Assert.Equal(0f, title.Alpha);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void FullScreenFadesRunTheScreenAlphaToTheirEnds()
        {
            var screen = ScreenWith(Label("title"));
            screen.Carousel = CarouselStatus.Done;
            screen.Alpha = 0;
            screen.Storyboards = new List<Storyboard> { Board("in", new Action { ActionType = ActionType.FadeFullScreenIn, TargetKey = "title", AlphaStep = 0.4f, EndAlpha = 1 }) };

            // The fade-in also steps on play, from 0 to 0.4. It then goes to 0.8, and the next
            // step of 1.2 is held at EndAlpha 1.
            screen.PlayStoryboard("in");
            Assert.Equal(0.4f, screen.Alpha, 4);
            Frame(screen);
            Assert.Equal(0.8f, screen.Alpha, 4);
            Frame(screen);
            Assert.Equal(1f, screen.Alpha);

            // The fade-out is added to the same screen and starts from 1. Two frames bring the
            // alpha to 0 and end that board.
            screen.Storyboards.Add(Board("out", new Action { ActionType = ActionType.FadeFullScreenOut, TargetKey = "title", StartAlpha = 1, AlphaStep = 0.4f, EndAlpha = 0 }));
            screen.PlayStoryboard("out");
            Frame(screen, 2);
            Assert.Equal(0f, screen.Alpha);
            Assert.Equal(StoryboardStatus.Ended, screen.Storyboards[1].Status);
        }

        [Fact]
        public void EnginePlayRunsTheFirstStepOfAnAutoPlayStoryboard()
        {
            var title = Label("title");
            var screen = ScreenWith(title);
            var board = Board("hide", new Action { ActionType = ActionType.Hide, TargetKey = "title" });
            board.AutoPlay = true;

            // Play with an auto-play board runs its first step at once: the title is hidden with
            // no frame drawn, and the number passed becomes EngineState.
            screen.Play(board, 1);

            Assert.False(title.Visible);
            Assert.Equal(1, screen.EngineState);
        }

        [Fact]
        public void StoriesPlayOneAfterAnother()
        {
            var title = Label("title");
            var screen = ScreenWith(title);
            // PureCounter 1 keeps the idle action running through two frames, so the second
            // story's hide only shows after the third.
            var board = Board("seq", new Action { ActionType = ActionType.Idle, TargetKey = "title", PureCounter = 1 });
            board.Stories.Add(new Story { Actions = { new Action { ActionType = ActionType.Hide, TargetKey = "title" } } });
            screen.Storyboards = new List<Storyboard> { board };
            var progress = new List<object>();
            board.StoryboardProgressChanged += (sender, e) => progress.Add(sender);

            screen.PlayStoryboard("seq");
            Frame(screen, 2);
            Assert.True(title.Visible);
            Frame(screen);

            Assert.False(title.Visible);
            Assert.Equal(new object[] { 0, 1, 2 }, progress);
            Assert.Equal(StoryboardStatus.Ended, board.Status);
        }

        [Fact]
        public void AutoRewindStartsTheStoryboardOver()
        {
            var title = Label("title");
            var screen = ScreenWith(title);
            var board = Board("loop", new Action { ActionType = ActionType.Move, TargetKey = "title", EndX = 8, XSpeed = 4 });
            board.AutoRewind = true;
            screen.Storyboards = new List<Storyboard> { board };
            var completed = 0;
            screen.StoryboardCompleted += (sender, e) => completed++;

            // Two frames reach EndX 8. On the third the board starts over from x 0 and steps to 4,
            // and StoryboardCompleted never fires.
            screen.PlayStoryboard("loop");
            Frame(screen, 2);
            Assert.Equal(new Vector2(8, 0), title.Position);
            Frame(screen);

            Assert.Equal(new Vector2(4, 0), title.Position);
            Assert.Equal(0, completed);
        }

        [Fact]
        public void JustMoveRunsOnlyAlongsideAnotherRunningAction()
        {
            var title = Label("title");
            title.Position = new Vector2(100, 50);
            var screen = ScreenWith(title);
            screen.Storyboards = new List<Storyboard>
            {
                Board("drift",
                    new Action { ActionType = ActionType.JustMove, TargetKey = "title", XSpeed = 2 },
                    new Action { ActionType = ActionType.Idle, TargetKey = "title", PureCounter = 1 })
            };

            screen.PlayStoryboard("drift");
            // JustMove has no end of its own and steps 2 only while the idle action runs. Five
            // frames give three steps, from 100 to 106.
            Frame(screen, 5);

            Assert.Equal(new Vector2(106, 50), title.Position);
        }

        private static Screen Scrolling(ScrollMode mode)
        {
            // TopBound at -1000 lets the view shift down to -1000 on each axis.
            return new Screen { Scrolling = mode, Carousel = CarouselStatus.Done, TopBound = new Vector2(-1000, -1000) };
        }

        [Fact]
        public void ScrollMovesOnlyAlongTheAllowedAxes()
        {
            var none = Scrolling(ScrollMode.None);
            // With ScrollMode.None the shift stays zero even after a frame. The other modes apply
            // the drag at once: Vertical drops X, and Free keeps both.
            none.Scroll(new Vector2(-5, -20));
            Frame(none);
            Assert.Equal(Vector2.Zero, none.ShiftVector);

            var vertical = Scrolling(ScrollMode.Vertical);
            vertical.Scroll(new Vector2(-5, -20));
            Assert.Equal(new Vector2(0, -20), vertical.ShiftVector);

            var free = Scrolling(ScrollMode.Free);
            free.Scroll(new Vector2(-5, -20));
            Assert.Equal(new Vector2(-5, -20), free.ShiftVector);
        }

        [Fact]
        public void ScrollGlidesOnWhileItsSpeedDecays()
        {
            var screen = Scrolling(ScrollMode.Vertical);

            // Scroll moves by -2 at once, and the first frame glides by the same -2 again, giving
            // -4.
            screen.Scroll(new Vector2(0, -2));
            Frame(screen);
            Assert.Equal(-4f, screen.ShiftVector.Y, 4);
            Frame(screen, 20);

            // -2 - 2 - 1.7 - 1.4 - 1.1 - 0.8 - 0.5 - 0.2, then the speed is zero.
            Assert.Equal(-9.7f, screen.ShiftVector.Y, 3);
        }

        [Fact]
        public void ScrollStaysWithinTheBounds()
        {
            var screen = Scrolling(ScrollMode.Vertical);

            // A shift above zero is clamped back to 0, and one past TopBound stops at -1000, each
            // after a frame.
            screen.Scroll(new Vector2(0, 50));
            Frame(screen);
            Assert.Equal(0f, screen.ShiftVector.Y);

            screen.Scroll(new Vector2(0, -3000));
            Frame(screen);
            Assert.Equal(-1000f, screen.ShiftVector.Y);
        }

        [Fact]
        public void ResetPositionStopsTheGlide()
        {
            var screen = Scrolling(ScrollMode.Vertical);
            screen.Scroll(new Vector2(0, -10));

            // ResetPosition zeroes the shift and stops the glide, so later frames leave it at
            // zero.
            screen.ResetPosition();
            Frame(screen, 3);

            Assert.Equal(Vector2.Zero, screen.ShiftVector);
        }

        [Fact]
        public void TapsOnAScrolledScreenHitTheContentUnderThemAndFixedControlsStayPut()
        {
            var item = new Control { Key = "item", ControlType = ControlDrawType.Virtual, TapActiveRectangle = new Rectangle(100, 100, 50, 50) };
            var back = new Control { Key = "back", ControlType = ControlDrawType.Virtual, TapActiveRectangle = new Rectangle(0, 0, 50, 50), Fixed = true };
            var screen = ScreenWith(item, back);
            // Content is shifted 40 pixels up, so the item's rows 100 to 150 sit at 60 to 110 on
            // screen.
            screen.ShiftVector = new Vector2(0, -40);

            // Until the carousel is done, no tap hits anything.
            Assert.Equal(string.Empty, screen.TapTest(new Vector2(110, 70), null));
            screen.Carousel = CarouselStatus.Done;
            Assert.Equal("item", screen.TapTest(new Vector2(110, 70), null));
            // Screen y 130 is content y 170, which is outside the item. The fixed back control
            // ignores the shift and is hit at (10, 10).
            Assert.Equal(string.Empty, screen.TapTest(new Vector2(110, 130), null));
            Assert.Equal("back", screen.TapTest(new Vector2(10, 10), null));
        }

        /// <summary>
        /// Asset manager stub shared with ControlDrawingTests. Only the texture and font tables
        /// exist, the other tables are null, and every load call does nothing.
        /// </summary>
        internal class Assets : IAssetsManager
        {
            public Dictionary<string, Texture2D> Textures { get; set; } = new Dictionary<string, Texture2D>();
            public Dictionary<string, SpriteFont> Fonts { get; set; } = new Dictionary<string, SpriteFont>();
            public Dictionary<string, SoundEffect> SoundEffects { get; set; }
            public Dictionary<string, Song> Songs { get; set; }
            public Dictionary<string, Model> Models { get; set; }
            public void AddStockEntity(string entityname, string entityfolder) { }
            public void EnqueueEntity(Sylelin.Phone.XNA.Game.Sprites.Entity ent, string contentfolder) { }
            public void EnqueueInterfaceAssets() { }
            public void EnqueueLevel(int level) { }
            public void EnqueueLevelEntities(int level) { }
            public void EnqueueAsset(string name) { }
            public bool LoadNext() { return false; }
            public void LoadNow(string assetfolder, string assetname) { }
        }

        // Controls only read a texture's size; a Texture2D needs a graphics device, so its size
        // fields are set on an uninitialised one.
        private static Texture2D SizedTexture(int width, int height)
        {
            var texture = (Texture2D)RuntimeHelpers.GetUninitializedObject(typeof(Texture2D));
            typeof(Texture2D).GetField("width", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(texture, width);
            typeof(Texture2D).GetField("height", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(texture, height);
            // Keeps the finalizer from running on an object whose constructor never ran.
            System.GC.SuppressFinalize(texture);
            return texture;
        }

        private static Assets SlotAssets()
        {
            var assets = new Assets();
            // The slot frame and the sword are both 50 by 50, which sets each slot's size for taps
            // and drops.
            assets.Textures["slot"] = SizedTexture(50, 50);
            assets.Textures["sword"] = SizedTexture(50, 50);
            return assets;
        }

        private static Control Slot(string key, float x, float y)
        {
            // An inventory slot that can be dragged and dropped on, with the slot texture as its
            // frame.
            return new Control { Key = key, ControlType = ControlDrawType.InventorySlot, Frames = new[] { "slot" }, Position = new Vector2(x, y), AllowDrag = true, AllowDrop = true };
        }

        private static Screen Inventory(params Control[] slots)
        {
            var screen = ScreenWith(slots);
            screen.Carousel = CarouselStatus.Done;
            return screen;
        }

        [Fact]
        public void DroppingOnASlotReportsBothSlotsAndSendsTheDraggedOneHome()
        {
            var assets = SlotAssets();
            var from = Slot("SLOT0", 0, 0);
            var to = Slot("SLOT1", 100, 0);
            var screen = Inventory(from, to);
            var drops = new List<(Control, Control)>();
            screen.DragDropFinished += (source, destination) => drops.Add((source, destination));

            // The press at (10, 10) falls inside SLOT0, so that slot is picked up. While dragged
            // it follows the pointer: (160, 60) places it at (110, 10).
            Assert.True(screen.DragControl(new Vector2(10, 10), assets));
            screen.UpdateDrag(new Vector2(160, 60), assets);
            Assert.Equal(new Vector2(110, 10), from.Position);
            // Releasing over SLOT1 reports both slots. The dragged slot then goes back to where it
            // started, and the drag is cleared.
            screen.EndDrag(new Vector2(160, 60), assets);

            Assert.Equal(new[] { (from, to) }, drops);
            Assert.Equal(Vector2.Zero, from.Position);
            Assert.Null(screen.DraggedControl);
        }

        [Fact]
        public void DropGoesToTheOverlappedSlotWithTheNearestCentre()
        {
            var assets = SlotAssets();
            var from = Slot("SLOT0", 0, 0);
            var upper = Slot("SLOT1", 100, 0);
            var lower = Slot("SLOT2", 100, 40);
            var screen = Inventory(from, upper, lower);
            Control dropped = null;
            screen.DragDropFinished += (source, destination) => dropped = destination;

            // Following the pointer as before, the dragged slot sits at (110, 30) with its centre
            // at (135, 55), and both slots overlap it. The lower centre (125, 65) is about 14
            // away, against about 32 for the upper (125, 25), so the lower slot takes the drop.
            screen.DragControl(new Vector2(10, 10), assets);
            screen.UpdateDrag(new Vector2(160, 80), assets);
            screen.EndDrag(new Vector2(160, 80), assets);

            Assert.Same(lower, dropped);
        }

        [Fact]
        public void SlotsThatRefuseDropsOrAreHiddenGetNoDrop()
        {
            var assets = SlotAssets();
            var from = Slot("SLOT0", 0, 0);
            var closed = Slot("SLOT1", 100, 0);
            closed.AllowDrop = false;
            var hidden = Slot("SLOT2", 100, 20);
            hidden.Visible = false;
            var screen = Inventory(from, closed, hidden);
            var drops = 0;
            screen.DragDropFinished += (source, destination) => drops++;

            // Both the slot refusing drops and the hidden slot lie under the release, yet neither
            // takes it. No event is raised, and the dragged slot still goes home.
            screen.DragControl(new Vector2(10, 10), assets);
            screen.UpdateDrag(new Vector2(160, 60), assets);
            screen.EndDrag(new Vector2(160, 60), assets);

            Assert.Equal(0, drops);
            Assert.Equal(Vector2.Zero, from.Position);
        }

        [Fact]
        public void OnlyFilledSlotsCanBeDragged()
        {
            var assets = SlotAssets();
            var screen = Inventory(Slot("SLOT0", 0, 0));

            // An emptied slot cannot be picked up. Once SetInventorySlotState puts the sword in,
            // the slot's first frame becomes the item's texture and dragging works.
            screen.SetEmptyInventorySlot("SLOT0");
            Assert.False(screen.DragControl(new Vector2(10, 10), assets));

            screen.SetInventorySlotState("SLOT0", "sword", 1, null);
            Assert.Equal("sword", screen.GetControlFirstFrame("SLOT0"));
            Assert.True(screen.DragControl(new Vector2(10, 10), assets));
        }
    }

    /// <summary>
    /// Needs the running game's graphics device. The xUnit collection shares that fixture with the
    /// fight tests and keeps them from running in parallel.
    /// </summary>
    [Collection("Game")]
    public class ControlDrawingTests
    {
        private readonly GameFixture _game;

        public ControlDrawingTests(GameFixture game)
        {
            _game = game;
        }

        /// <summary>
        /// A solid texture of one colour, so any pixel it covers can be checked by value.
        /// </summary>
        private Texture2D Flat(int width, int height, Color color)
        {
            var texture = new Texture2D(_game.Game.GraphicsDevice, width, height);
            texture.SetData(Enumerable.Repeat(color, width * height).ToArray());
            return texture;
        }

        [Fact]
        public void TexturesCentreThemselvesAndSlotMarksFollowAScrolledView()
        {
            GraphicsDevice device = _game.Game.GraphicsDevice;
            var assets = new DisplayTests.Assets();
            assets.Textures["slot"] = assets.Textures["sword"] = Flat(50, 50, Color.White);
            assets.Textures["unused_slot"] = Flat(8, 8, Color.Red);
            var centred = new Control { ControlType = ControlDrawType.Texture, Frames = new[] { "slot" }, Position = new Vector2(0, 10) };
            // ReCenter moves the 50-pixel texture to x 375, which is half of 800 less half of 50,
            // and leaves y at 10.
            centred.ReCenter();
            var slot = new Control { Key = "SLOT0", ControlType = ControlDrawType.InventorySlot, Frames = new[] { "slot" }, Position = new Vector2(100, 100) };
            var screen = new Screen();
            screen.AddControl(slot);
            screen.SetInventorySlotState("SLOT0", "sword", 1, new Slot[1]);

            var target = new RenderTarget2D(device, 800, 480);
            var batch = new SpriteBatch(device);
            device.SetRenderTarget(target);
            // Untouched pixels stay Transparent, which the last assert relies on.
            device.Clear(Color.Transparent);
            batch.Begin();
            centred.Draw(batch, assets, 1, Vector2.Zero, false, screen);
            slot.Draw(batch, assets, 1, new Vector2(0, -40), false, screen);
            batch.End();
            device.SetRenderTarget(null);
            // Pixels are read row by row, so point (x, y) is at index y * 800 + x.
            var pixels = new Color[800 * 480];
            target.GetData(pixels);
            target.Dispose();
            batch.Dispose();

            Assert.Equal(new Vector2(375, 10), centred.Position);
            // The slot is drawn 40 pixels up, at (100, 60), and its free-slot mark with it.
            Assert.Equal(Color.White, pixels[70 * 800 + 110]);
            // The red mark shows at (140, 100) inside the shifted slot, while (140, 140) below the
            // slot stays clear.
            Assert.Equal(Color.Red, pixels[100 * 800 + 140]);
            Assert.Equal(Color.Transparent, pixels[140 * 800 + 140]);
        }
    }
}
