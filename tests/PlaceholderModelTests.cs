/*
 * Checks that the 3D view really draws something. A new character is taken by taps from the title
 * screen into town. Then the game's private DrawEnvironment runs alone, and again followed by
 * DrawEntities, into an offscreen target of screen size. Finally the two pixel arrays are
 * compared.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DungeonStalker2FREE;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sylelin.Phone.XNA.Game.Display;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The 3D view draws the placeholder models of the tiles and entities in sight.
    /// </summary>
    [Collection("Game")]
    public class PlaceholderModelTests
    {
        private readonly GameFixture _game;

        public PlaceholderModelTests(GameFixture game)
        {
            _game = game;
        }

        private string State { get { return _game.Field<object>("_gameState").ToString(); } }

        /// <summary>
        /// Invokes a private parameterless method on the fixture's game instance.
        /// </summary>
        private void Call(string method)
        {
            typeof(DungeonStalker2).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_game.Game, null);
        }

        private static Color[] Pixels(RenderTarget2D target)
        {
            // GetData copies the whole target into an array of width times height colours, row by
            // row.
            var pixels = new Color[target.Width * target.Height];
            target.GetData(pixels);
            return pixels;
        }

        [Fact]
        public void TheTownViewShowsItsTilesAndEntities()
        {
            // New character into town, through the opening messages.
            _game.ToTitle();
            _game.Frames(30);
            _game.Tap(100, 203);
            var screens = _game.Field<ViewportManager>("_viewPortManager");
            _game.RunUntil(() => screens.ActiveScreenKey == "select_slot");
            _game.Frames(30);
            _game.Tap(200, 90);
            _game.RunUntil(() => screens.ActiveScreenKey == "new_character");
            _game.Frames(30);
            // The nickname is fed through standard input before its field is tapped; the wait
            // below confirms it reached the NICKNAME control.
            Console.SetIn(new StringReader("Viewer\n"));
            _game.Tap(300, 85);
            _game.RunUntil(() => screens.ActiveScreen.GetControlText("NICKNAME") == "Viewer");
            _game.Tap(100, 130);
            _game.Tap(540, 412);
            // Up to 20 rounds of 20 frames each, tapping to go on whenever the game is not yet
            // playing.
            for (int i = 0; i < 20 && State != "Playing"; i++)
            {
                _game.Frames(20);
                if (State != "Playing")
                    _game.Tap(610, 412);
            }
            Assert.Equal("Playing", State);

            // The game's own 3D pass, tiles then entities, into a target of the screen's size.
            GraphicsDevice device = _game.Game.GraphicsDevice;
            // The depth buffer lets nearer geometry hide what lies behind it, as it does on
            // screen.
            using (var target = new RenderTarget2D(device, 800, 480, false, SurfaceFormat.Color, DepthFormat.Depth24))
            {
                device.SetRenderTarget(target);
                Call("DrawEnvironment");
                // The target is unbound before its pixels are read, since a target still set on
                // the device cannot be read back.
                device.SetRenderTarget(null);
                Color[] tiles = Pixels(target);

                device.SetRenderTarget(target);
                Call("DrawEnvironment");
                Call("DrawEntities");
                device.SetRenderTarget(null);
                Color[] all = Pixels(target);

                // Floor and walls fill most of the lower half; the elder and the items add to it.
                Assert.True(tiles.Skip(tiles.Length / 2).Count(p => p.R > 40 || p.G > 40 || p.B > 40) > tiles.Length / 4, "the tiles draw nothing");
                // More than 1000 pixels must change once the entities are drawn over the same
                // tiles.
                Assert.True(Enumerable.Range(0, all.Length).Count(i => all[i] != tiles[i]) > 1000, "the entities draw nothing");
            }
        }
    }
}
