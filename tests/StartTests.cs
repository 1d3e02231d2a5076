/*
 * Runs the shared game to the title screen and checks the screen key, the song key and that the
 * media player is playing. As part of the Game collection, it shares one GameFixture with the
 * other game tests.
 */
using Microsoft.Xna.Framework.Media;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Display;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture _game;

        public StartTests(GameFixture game)
        {
            _game = game;
        }

        [Fact]
        public void StartLoadsTheAssetsThenShowsTheTitleScreenWithItsMusic()
        {
            _game.ToTitle();

            Assert.Equal("home", _game.Field<ViewportManager>("_viewPortManager").ActiveScreenKey);

            Assert.Equal("title", _game.Field<SoundManager>("_soundManager").CurrentSongKey);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }
    }
}
