/*
 * Walks the title menus of the shared game by tapping screen coordinates and pressing Escape,
 * reading screen keys, controls and options from the game's private fields. Covers the option
 * check boxes and their storage, the help, about and more-games pages with their link tasks, and
 * creating a new character through to loading a game. Each test begins with ToTitle.
 */
using System;
using System.IO;
using System.Linq;
using DungeonStalker2FREE.Core;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class TitleMenuTests
    {
        private readonly GameFixture _game;

        public TitleMenuTests(GameFixture game)
        {
            _game = game;
        }

        private ViewportManager Screens
        {
            // Read on every use, so it gives the screen manager the game holds at that moment.
            get { return _game.Field<ViewportManager>("_viewPortManager"); }
        }

        // The check boxes of each options screen, top to bottom, 70 px apart from y 124.
        private static readonly string[][] Boxes =
        {
            new[] { "options_sound", "ENABLE_FX", "ENABLE_MUSIC" },
            new[] { "options_game", "AUTOHEAL", "AUTOMANA", "AUTOSAVE" },
            new[] { "options_controls", "INVERT_CONTROLS", "INVERT_LOOK", "FOUR_WAY" },
        };

        /// <summary>
        /// Maps a box key to its option; any key not listed, INVERT_CONTROLS here, reads whether
        /// the controls are on the inverted side.
        /// </summary>
        private static bool Value(Options options, string key)
        {
            switch (key)
            {
                case "ENABLE_FX": return options.PlaySoundFX;
                case "ENABLE_MUSIC": return options.PlayMusic;
                case "AUTOHEAL": return options.AutoHealingPot;
                case "AUTOMANA": return options.AutoManaPotion;
                case "AUTOSAVE": return options.AutosaveOnSuspend;
                case "INVERT_LOOK": return options.InvertView;
                case "FOUR_WAY": return options.FourWayConstraint;
                default: return options.ControlsPosition == ControlsDisplayPosition.Inverted;
            }
        }

        /// <summary>
        /// Options, then each of its screens: every box shows the option, a click flips both, the
        /// music stops or plays; Back to the title screen, which saves them.
        /// </summary>
        private void ClickEveryBox()
        {
            // The options object the game holds, read again after each tap to see the change.
            Options options = _game.Field<Options>("_gameOptions");
            // Opens Options from the title screen; each options screen button is 60 px below the
            // last, starting at y 120.
            _game.Tap(120, 255);
            for (int s = 0; s < Boxes.Length; s++)
            {
                _game.Tap(100, 120 + 60 * s);
                Assert.Equal(Boxes[s][0], Screens.ActiveScreenKey);
                for (int b = 1; b < Boxes[s].Length; b++)
                {
                    Control box = Screens.ActiveScreen.GetControl(Boxes[s][b]);
                    bool before = Value(options, box.Key);
                    // Before the tap, the box already shows the option's value.
                    Assert.Equal(before, box.IsChecked);
                    // The third box of a screen, for example, is tapped at y 124 + 70 * 2 = 264.
                    _game.Tap(104, 124 + 70 * (b - 1));
                    Assert.Equal(!before, Value(options, box.Key));
                    Assert.Equal(!before, box.IsChecked);
                    // The music box also drives the media player, which must now be playing
                    // exactly when the option is on.
                    if (box.Key == "ENABLE_MUSIC")
                        Assert.Equal(!before, MediaPlayer.State == MediaState.Playing);
                }
                // Escape leaves each options screen for Options, and the second Escape goes back
                // to the title.
                _game.Key(Keys.Escape);
            }
            _game.Key(Keys.Escape);
            Assert.Equal("home", Screens.ActiveScreenKey);

            // What the next start reads: the stored file wins over the packaged one.
            Options stored = Serialization.LoadOrExtract<Options>(@"Content\options.xml", "options.xml");
            // LoadOrExtract is given the packaged path and the stored name. Each value read back
            // must equal the one in memory, so the options were written on the way back to the
            // title.
            foreach (string key in Boxes.SelectMany(row => row.Skip(1)))
                Assert.Equal(Value(options, key), Value(stored, key));
        }

        [Fact]
        public void OptionsShowTheirValueChangeOnAClickAndAreStoredWhenTheTitleScreenOpens()
        {
            _game.ToTitle();
            ClickEveryBox();
            // Once more, so every option is back as it was (and each stored value was seen both ways).
            ClickEveryBox();
        }

        [Fact]
        public void AboutHelpAndMoreGamesOpenFromTheTitleAndTheirLinksGoToThePhoneTasks()
        {
            _game.ToTitle();
            // The title buttons at y 305, 355 and 405 open help, about and more games, and Escape
            // brings each back to home.
            foreach (var page in new[] { ("help", 305), ("about", 355), ("more_games", 405) })
            {
                _game.Tap(100, page.Item2);
                Assert.Equal(page.Item1, Screens.ActiveScreenKey);
                _game.Key(Keys.Escape);
                Assert.Equal("home", Screens.ActiveScreenKey);
            }

            // Reopens more games to tap its two links.
            _game.Tap(100, 405);
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            // The link tasks print to the console, so Console.Out is swapped for a StringWriter;
            // the finally puts the real writer back even if a tap throws.
            Console.SetOut(printed);
            try
            {
                _game.Tap(150, 160);
                _game.Tap(150, 222);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("WebBrowserTask: would open https://", printed.ToString());
            Assert.Contains("MarketplaceDetailTask: would open marketplace item 00000000-", printed.ToString());
            // Tapping a link leaves the more games screen open, and the last Escape returns to the
            // title.
            Assert.Equal("more_games", Screens.ActiveScreenKey);
            _game.Key(Keys.Escape);
        }

        private Screen OpenNewCharacter()
        {
            _game.ToTitle();
            // From the title, this tap opens slot selection and the next one opens character
            // creation.
            _game.Tap(100, 205);
            _game.Tap(200, 85);
            Assert.Equal("new_character", Screens.ActiveScreenKey);
            return Screens.ActiveScreen;
        }

        private void TypeName(Screen screen, string line)
        {
            // The name box reads a line from the console, so the line goes into Console.In before
            // the tap at (300, 85) opens it.
            Console.SetIn(new StringReader(line + "\n"));
            _game.Tap(300, 85);
            // RunUntil steps frames until the placeholder text is replaced, and then one more
            // frame is run.
            _game.RunUntil(() => screen.GetControlText("NICKNAME") != "<Character Name>");
            _game.Frames(1);
        }

        [Fact]
        public void ANewCharacterGetsAPortraitRolledStatsAndANameThenStarts()
        {
            Screen screen = OpenNewCharacter();
            Hero hero = _game.Field<Hero>("_Hero");
            Control start = screen.GetControl("START_GAME");

            _game.Tap(100, 130);
            // The first portrait tap shows hero1, and start stays hidden while the name is
            // missing.
            Assert.Equal("hero1", screen.GetControlFirstFrame("PORTRAIT"));
            Assert.False(start.Visible);

            Func<string> shown = () => string.Join(",", new[] { "STA", "STR", "DEX", "INT", "SPI", "WIS" }
                .Select(stat => screen.GetControlText(stat + "_VALUE")));
            string first = shown();
            // A reroll can give the same numbers, so the reroll at (580, 165) is tapped up to five
            // times until the shown values change.
            for (int i = 0; i < 5 && shown() == first; i++)
                _game.Tap(580, 165);
            Assert.NotEqual(first, shown());
            CombatStats stats = hero.Stats;
            // The shown values are the hero's Stats in the order STA, STR, DEX, INT, SPI, WIS.
            Assert.Equal(string.Join(",", stats.Stamina, stats.Strength, stats.Dexterity, stats.Intelligence, stats.Spirit, stats.Wisdom), shown());
            // The six stats must sum to between 30 and 36.
            Assert.InRange(shown().Split(',').Sum(int.Parse), 30, 36);

            // Cut to 21 characters, then what the fonts cannot show is dropped.
            TypeName(screen, "Zoë! Bravest of the North");
            // The first 21 characters are "Zoë! Bravest of the N"; dropping ë and ! leaves "Zo
            // Bravest of the N".
            Assert.Equal("Zo Bravest of the N", screen.GetControlText("NICKNAME"));
            Assert.Equal("Zo Bravest of the N", hero.NickName);
            Assert.True(start.Visible);

            _game.Tap(545, 415);
            // Start at (545, 415) shows the loading screen; RunUntil, with a limit of 3000, waits
            // until both the game state and the screen have left loading.
            Assert.Equal("loading", Screens.ActiveScreenKey);
            _game.RunUntil(() => _game.Field<object>("_gameState").ToString() != "Loading" && Screens.ActiveScreenKey != "loading", 3000);
            Assert.Equal("hero1", hero.AvatarImage);
            // The joysticks are placed by the stored side of the controls.
            bool normal = _game.Field<Options>("_gameOptions").ControlsPosition == ControlsDisplayPosition.Normal;
            // With Normal controls, the move joystick must sit on the left, at x under 400;
            // otherwise it must not.
            Assert.Equal(normal, _game.Field<Sylelin.Phone.XNA.Game.VRControl.Joystick>("_moveJoystick").Position.X < 400);
        }

        [Fact]
        public void StartShowsOnlyOnceBothAPortraitAndANameAreChosen()
        {
            Screen screen = OpenNewCharacter();
            Control start = screen.GetControl("START_GAME");
            Assert.False(start.Visible);

            TypeName(screen, "Ann");
            // A name alone keeps start hidden.
            Assert.False(start.Visible);

            // hero1 .. hero16, then round again to hero1.
            for (int i = 0; i < 17; i++)
                _game.Tap(100, 130);
            Assert.Equal("hero1", screen.GetControlFirstFrame("PORTRAIT"));
            // With both a portrait and a name chosen, start shows.
            Assert.True(start.Visible);

            _game.Key(Keys.Escape);
            // Escape from character creation goes back to slot selection, not the title.
            Assert.Equal("select_slot", Screens.ActiveScreenKey);
        }
    }
}
