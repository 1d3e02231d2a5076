/*
 * Drives the running game through a shared fixture to check rune learning, spell casting, mana
 * costs, area damage and skill upgrades. The private properties read game fields by name on every
 * access, so they always show the current state rather than a snapshot. Tests build on NewGame and
 * LearnRunesInTheCellar, which press keys and tap until the hero is playing. Cast then opens the
 * casting screen, taps the runes and waits for play to resume. EnoughMana and HandleExplosion are
 * private game methods, invoked by reflection so their arithmetic is checked without the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DungeonStalker2FREE;
using DungeonStalker2FREE.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Classes in the same xUnit collection run one after another, not in parallel, so these tests
    /// never drive the game at the same time as the other game tests.
    /// </summary>
    [Collection("Game")]
    public class MagicSkillsTests
    {
        private readonly GameFixture _game;

        public MagicSkillsTests(GameFixture game)
        {
            _game = game;
        }

        /// <summary>
        /// Each property looks its field up again on every read, so a value replaced by the game,
        /// such as a new hero, is still seen.
        /// </summary>
        private ViewportManager Screens { get { return _game.Field<ViewportManager>("_viewPortManager"); } }
        private Screen Active { get { return Screens.ActiveScreen; } }
        private string State { get { return _game.Field<object>("_gameState").ToString(); } }
        private Hero Hero { get { return _game.Field<Hero>("_Hero"); } }
        private TDEntitiesManager Entities { get { return _game.Field<TDEntitiesManager>("_Entities"); } }
        /// <summary>
        /// The fading HUD message is the text of the main HUD's FADEMESSAGE control; the casting
        /// and mana checks compare against it.
        /// </summary>
        private string HudMessage { get { return _game.Field<Screen>("_mainHud").GetControlText("FADEMESSAGE"); } }

        private void ContinueMessages()
        {
            // Taps at most 20 times, five frames apart, and only while the state is
            // InteractingMessage; the cap stops a message that never closes from hanging the test.
            for (int i = 0; i < 20 && State == "InteractingMessage"; i++)
            {
                _game.Tap(612, 413);
                _game.Frames(5);
            }
        }

        /// <summary>
        /// A new character from the title screen, through the story, into the town.
        /// </summary>
        private void NewGame()
        {
            _game.NewCharacter("Mage");
            ContinueMessages();
        }

        /// <summary>
        /// East through the town to the cellar stairs; the rune book lies ahead of its entrance.
        /// </summary>
        private void LearnRunesInTheCellar()
        {
            NewGame();
            // Up to 200 presses of W, five frames each, until the hero is on map index 1 and the
            // game is playing; messages met on the way are closed each round.
            for (int i = 0; i < 200 && !(Hero.MapIndex == 1 && State == "Playing"); i++)
            {
                _game.Key(Keys.W, 5);
                ContinueMessages();
            }
            // Then walks on in two-frame steps until some entity is selected, meaning
            // SelectedIndex has left -1, giving up after 60 steps.
            for (int i = 0; i < 60 && Entities.SelectedIndex == -1; i++)
                _game.Key(Keys.W, 2);
            // The touches right after a closed message are dropped, as on the phone.
            for (int i = 0; i < 3 && Hero.KnownRunes.Length == 0; i++)
                _game.Tap(298, 412);
        }

        private void TapRune(string rune)
        {
            // Taps 28 pixels right of and below the top-left corner of the control named after the
            // rune, for example "A_RUNE".
            _game.Tap(Active.GetControl(rune + "_RUNE").Position.X + 28, Active.GetControl(rune + "_RUNE").Position.Y + 28);
        }

        private void Cast(string runes)
        {
            // Needs the game to be playing with the MAGIC button shown; the assert fails early if
            // the tap did not open the casting screen.
            _game.Tap(740, 40);
            Assert.Equal("magic_casting", Screens.ActiveScreenKey);
            foreach (char rune in runes)
                TapRune(rune.ToString());
            // Waits, with a limit of 300, for the spell to resolve and play to resume.
            _game.RunUntil(() => State == "Playing", 300);
        }

        [Fact]
        public void TheBookTeachesRunesAndATracedSpellCostsManaAndFlies()
        {
            LearnRunesInTheCellar();
            // The book teaches all nine runes, A to I, in order.
            Assert.Equal("ABCDEFGHI", Hero.KnownRunes);
            Assert.Equal("message", Screens.ActiveScreenKey);
            ContinueMessages();
            Assert.True(_game.Field<Dictionary<string, Control>>("_hudCtls")["MAGIC"].Visible);

            _game.Tap(740, 40);
            Assert.Equal("SpellCasting", State);
            Assert.True(Active.GetControl("A_RUNE").Visible);
            TapRune("A");
            TapRune("B");
            // Two selection marks a rune and one beam between them.
            Assert.Equal(5, Active.Controls.Count(c => c.Key.EndsWith("_TEMPORARY")));
            // A third rune, D, completes a pattern that matches no spell, so the HUD shows the
            // meaningless-words message instead of casting.
            TapRune("D");
            Assert.Equal("You mumble some meaningless words...", HudMessage);
            _game.RunUntil(() => State == "Playing", 300);

            float mana = Hero.Mana.Value;
            Cast("ABC");
            Assert.Equal("You just discovered 'Fire Bolt'!!", HudMessage);
            // Precision 0 compares the values after rounding, so Fire Bolt must have taken 5 mana.
            Assert.Equal(mana - 5, Hero.Mana.Value, 0);
            // Looks at slots 0 to Count-1 for a live MagicalAttack entity, which is the bolt in
            // flight.
            Assert.Contains(Enumerable.Range(0, Entities.Count).Select(i => Entities.Entities[i]),
                e => !e.Trashed && e.EntityType == TDEntityType.MagicalAttack);
        }

        [Fact]
        public void SelfSpellsHealTurnHealthToManaAndPutTheirBuffInTheSlots()
        {
            LearnRunesInTheCellar();
            ContinueMessages();

            // From 20 health, BEH must heal at least 10 within the 60-step wait.
            Hero.Health.Value = 20;
            Cast("BEH");
            _game.RunUntil(() => Hero.Health.Value >= 30, 60);

            // At 20% of maximum health, DEF is refused with "Your health is too low", and the
            // unchanged mana shows nothing was spent.
            Hero.Health.Value = Hero.Health.MaxValue * 0.2f;
            float mana = Hero.Mana.Value;
            Cast("DEF");
            _game.RunUntil(() => HudMessage == "Your health is too low", 60);
            Assert.Equal(mana, Hero.Mana.Value, 0);

            // ADG must place item_stoneskin in the equipment's BUFF0 slot; the wait allows the
            // item to arrive a few frames after the cast.
            Cast("ADG");
            _game.RunUntil(() => InventoryHelper.GetSlot("BUFF0", null, Hero.Equipment).Item != null, 60);
            Assert.Equal("item_stoneskin", InventoryHelper.GetSlot("BUFF0", null, Hero.Equipment).Item.ItemKey);
        }

        [Fact]
        public void WithoutManaTheSpellFailsOrTheAutoManaPotionIsDrunk()
        {
            LearnRunesInTheCellar();
            ContinueMessages();

            // Two mana is below Fire Bolt's cost of 5, so the cast fails and the mana stays at 2.
            Hero.Mana.Value = 2;
            Cast("ABC");
            Assert.Equal("Not enough mana", HudMessage);
            Assert.Equal(2, Hero.Mana.Value, 0);

            // Puts a mana potion in inventory slot 5; the fixed seed makes the spawned item the
            // same on every run.
            Hero.Inventory[5].Item = InventoryHelper.SpawnItemByKey("item_mana", _game.Field<List<InventoryItem>>("_gameItems"), 1, new Random(1));
            // The option is set back after the cast, since later tests use the same game.
            _game.Field<Options>("_gameOptions").AutoManaPotion = true;
            Cast("ABC");
            _game.Field<Options>("_gameOptions").AutoManaPotion = false;
            // The potion's message gives way at once to the cast's own.
            Assert.Equal("You just discovered 'Fire Bolt'!!", HudMessage);
            Assert.Null(Hero.Inventory[5].Item);
            // The range runs from 2 + 10 - 5 = 7 to 2 + 20 - 5 = 17, allowing the potion to
            // restore between 10 and 20 mana before the bolt costs 5.
            Assert.InRange(Hero.Mana.Value, 2 + 10 - 5, 2 + 20 - 5);
        }

        [Fact]
        public void ManaCostDoublesFromLevelFiftyAndEfficiencyCutsIt()
        {
            NewGame();
            MethodInfo enoughMana = typeof(DungeonStalker2).GetMethod("EnoughMana", BindingFlags.Instance | BindingFlags.NonPublic);
            var spell = new Spell { ManaCost = 10 };
            Hero.Mana.MaxValue = Hero.Mana.Value = 100;

            // At level 49 the full cost applies: 100 - 10 = 90.
            Hero.Level = 49;
            enoughMana.Invoke(_game.Game, new object[] { spell });
            Assert.Equal(90, Hero.Mana.Value);

            // At level 50 the cost doubles to 20 and an EFFC skill of 10 cuts it by a tenth to 18,
            // so 90 - 18 = 72.
            Hero.Level = 50;
            Hero.Skills.Add(new PlayerSkill { EffectKey = "EFFC", Value = 10 });
            enoughMana.Invoke(_game.Game, new object[] { spell });
            Assert.Equal(72, Hero.Mana.Value);
        }

        [Fact]
        public void AnAreaSpellPoisonsEveryMonsterInItsBoxUntilItsTicksEnd()
        {
            NewGame();
            var spell = new Spell { CastType = SpellCastType.Area, AreaSize = 1, MinDamage = 4, MaxDamage = 4, Interval = 2, TickCount = 3 };
            // Exploding on tile 4,4: the box runs from 100 to 300 on both axes.
            var blast = new TDEntity { EntityType = TDEntityType.MagicalAttack, Position = new Vector3(175, 0, 175), InteractEntity = -3 };
            blast.SetTag(spell);
            // Near stands at 290,110, inside the 100 to 300 box; far stands at x 310, just outside
            // it.
            var near = new TDEntity { EntityType = TDEntityType.Mob, Position = new Vector3(290, 0, 110) };
            var far = new TDEntity { EntityType = TDEntityType.Mob, Position = new Vector3(310, 0, 175) };
            near.InitializeStats(1);
            far.InitializeStats(1);
            // Both mobs get a Spirit of 0, so their position is the only thing that differs
            // between them.
            near.Stats.Spirit = far.Stats.Spirit = 0;
            Entities.Add(near);
            Entities.Add(far);
            float health = near.Health.Value;

            // The explosion is handled directly, without a spell flying first.
            typeof(DungeonStalker2).GetMethod("HandleExplosion", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_game.Game, new object[] { blast });
            Assert.Single(near.Effects);
            Assert.Empty(far.Effects);

            // Once the three ticks, two apart, have run out, the effect is gone and the damage has
            // landed.
            _game.RunUntil(() => near.Effects.Count == 0, 60);
            Assert.True(near.Health.Value < health);
            Assert.Equal(health, far.Health.Value);
            // Trashing both mobs keeps them out of the shared game's entities for the next test.
            near.Trashed = far.Trashed = true;
        }

        [Fact]
        public void ASkillPointRaisesTheSkillOncePerTapAndShowsInPlayAndProfile()
        {
            NewGame();
            // Raising experience to the threshold triggers a level-up and its message.
            Hero.Experience = Hero.ExpToNextLevel;
            _game.RunUntil(() => State == "InteractingMessage", 60);
            ContinueMessages();
            // The level-up message is shown once only.
            Hero.Experience = Hero.ExpToNextLevel;
            // Two level-ups give two skill points.
            _game.RunUntil(() => Hero.SkillPoints == 2, 60);

            _game.Tap(100, 40);
            _game.Tap(340, 16);
            Assert.Equal("skills", Screens.ActiveScreenKey);
            Assert.Equal("2", Active.GetControlText("AVAILCOUNT"));
            Assert.True(Active.GetControl("ROUGH_LEVEL_UP").Visible);
            Assert.Equal("Next upgrade : Strength +2", Active.GetControlText("ROUGH_DESCRIPTION2"));

            Control rough = Active.GetControl("ROUGH_LEVEL_UP");
            // Taps 12 pixels inside the ROUGH level-up button; each tap spends one point.
            _game.Tap(rough.Position.X + 12, rough.Position.Y + 12);
            Assert.Equal(1, Hero.SkillPoints);
            Assert.Equal(1, SkillsHelper.GetSkill("ROUGH", Hero.Skills).Level);
            // Full stats include skill bonuses on top of the base stats: base Strength + 2 after
            // one rank.
            Assert.Equal(Hero.Stats.Strength + 2, Hero.FullStats.Strength);
            Assert.Equal("Strength +2", Active.GetControlText("ROUGH_DESCRIPTION"));

            // The second tap uses the last point, so the button hides and the level text shows 2
            // of 3.
            _game.Tap(rough.Position.X + 12, rough.Position.Y + 12);
            Assert.Equal(0, Hero.SkillPoints);
            Assert.False(Active.GetControl("ROUGH_LEVEL_UP").Visible);
            Assert.True(Active.GetControl("ROUGH_LEVEL").Visible);
            Assert.Equal("2 /3", Active.GetControlText("ROUGH_LEVEL"));

            _game.Tap(200, 16);
            Assert.Equal("profile", Screens.ActiveScreenKey);
            // Two level-ups from level 1 give level 3.
            Assert.StartsWith("Level 3 - ", Active.GetControlText("EXPTEXT"));
            // Two ranks of Strength +2 make a bonus of 4, shown in green; Dexterity has no bonus,
            // so its label is hidden.
            Assert.Equal("(+4)", Active.GetControlText("STR_BUFF"));
            Assert.Equal(new Color(100, 255, 100), Active.GetControl("STR_BUFF").Tint);
            Assert.False(Active.GetControl("DEX_BUFF").Visible);
        }
    }
}
