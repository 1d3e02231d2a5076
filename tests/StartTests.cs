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
            ViewportManager screens = null;
            _game.RunUntil(() => (screens = _game.Field<ViewportManager>("_viewPortManager")) != null
                && screens.ActiveScreenKey == "home");

            Assert.Equal("title", _game.Field<SoundManager>("_soundManager").CurrentSongKey);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }
    }
}
