/*
 * Tests NPC dialogue and quests in the live game. NewGame and ContinueToPlay reach play. TalkTo
 * moves the player in front of a named actor and opens the interaction screen, Pick taps a
 * numbered answer, and Question reads the numbered answer texts. Give and KillSkeleton call
 * private game methods by reflection, so items and kills arrive without playing for them. Several
 * tests write Hero.Quests or CompletedQuests directly to set up a quest state before talking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DungeonStalker2FREE;
using DungeonStalker2FREE.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.NPC;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class QuestJobTests
    {
        private readonly GameFixture _game;

        public QuestJobTests(GameFixture game)
        {
            _game = game;
        }

        private ViewportManager Screens { get { return _game.Field<ViewportManager>("_viewPortManager"); } }
        private Screen Active { get { return Screens.ActiveScreen; } }
        private string State { get { return _game.Field<object>("_gameState").ToString(); } }
        private Hero Hero { get { return _game.Field<Hero>("_Hero"); } }
        private TDEntitiesManager Entities { get { return _game.Field<TDEntitiesManager>("_Entities"); } }

        /// <summary>
        /// Forwards the arguments to a private game method and returns its result, which is null
        /// for a void method.
        /// </summary>
        private object Call(string method, params object[] args)
        {
            return typeof(DungeonStalker2).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_game.Game, args);
        }

        private void NewGame()
        {
            _game.NewCharacter("Hero");
            ContinueToPlay();
        }

        /// <summary>
        /// Taps Continue through the messages shown until the game plays.
        /// </summary>
        private void ContinueToPlay()
        {
            // At most 20 rounds of 30 frames and a tap; the last RunUntil fails the test if play
            // was still not reached.
            for (int i = 0; i < 20 && State != "Playing"; i++)
            {
                _game.Frames(30);
                _game.Tap(610, 412);
            }
            _game.RunUntil(() => State == "Playing");
        }

        /// <summary>
        /// Returns the first live entity with that actor name, or null; TalkTo would then fail at
        /// the actor's position.
        /// </summary>
        private TDEntity Actor(string name)
        {
            foreach (TDEntity e in Entities.Entities)
                if (e != null && !e.Trashed && e.ActorName == name)
                    return e;
            return null;
        }

        /// <summary>
        /// Stands the player one tile south of the actor, facing him, and taps USE once it shows.
        /// </summary>
        private void TalkTo(string name)
        {
            var player = _game.Field<TDEntity>("_playerEntity");
            TDEntity actor = Actor(name);
            player.Position = new Vector3(actor.Position.X, player.Position.Y, actor.Position.Z + 50);
            // The facing is computed after the move, so it points from the new spot to the actor.
            player.Direction = GameMath.PointToPointAngle3(player.Position, actor.Position);
            // USE is tapped only once the HUD shows it, and the wait for the interaction screen
            // then confirms the talk began.
            _game.RunUntil(() => _game.Field<Screen>("_mainHud").GetControl("USE").Visible);
            _game.Tap(470, 410);
            _game.RunUntil(() => Screens.ActiveScreenKey == "interaction");
            _game.Frames(30);
        }

        private void Pick(int question)
        {
            // Answers are 70 pixels apart: question 1 is tapped at y 280, question 2 at 350 and
            // question 3 at 420.
            _game.Tap(60, 280 + 70 * (question - 1));
            _game.Frames(5);
        }

        private string Question(int n)
        {
            return Active.GetControlText("QUESTION" + n);
        }

        /// <summary>
        /// Kills a skeleton in front of the player through the game's landed-blow path.
        /// </summary>
        private TDEntity KillSkeleton()
        {
            // Registers the stock skeleton and reads the public StockEntities dictionary by
            // reflection, so the clone matches what the game spawns.
            var assets = _game.Field<Sylelin.Phone.XNA.Game.IAssetsManager>("_assetManager");
            var player = _game.Field<TDEntity>("_playerEntity");
            assets.AddStockEntity("skeleton", "Enemies");
            var stock = (Dictionary<string, TDEntity>)assets.GetType().GetField("StockEntities").GetValue(assets);
            // The clone is placed at the player's own X and Z, and the fixed seed makes it the
            // same on every run.
            TDEntity skeleton = stock["skeleton"].Clone(new Vector2(player.Position.X, player.Position.Z), new Random(1), "skeleton");
            Call("AddEntityToGame", skeleton);
            // A single Hit of 10000 goes through DamageEntity, so the kill takes the game's own
            // path and quest tracking sees it.
            Call("DamageEntity", new Damage { Result = CombatResultType.Hit, Amount = 10000 }, skeleton, false);
            return skeleton;
        }

        [Fact]
        public void TalkingShowsValidQuestionsStepsLeavesAndRecordsTheActorAsMet()
        {
            NewGame();
            TalkTo("Elder");

            Assert.Equal("Elder", Active.GetControlText("ACTOR_NAME"));
            Assert.StartsWith("Welcome, stranger.\r\n", Active.GetControlText("ACTOR_TEXT"));
            // No cash-in, letter or second quest yet; level 1 reached.
            Assert.Equal("1. How can I help?", Question(1));
            Assert.Equal("2. Tell me about the town.", Question(2));
            // An empty text means no third question is shown.
            Assert.Equal(string.Empty, Question(3));

            Pick(2);
            Assert.StartsWith("A quiet place", Active.GetControlText("ACTOR_TEXT"));
            Assert.Equal("1. Lets start from the beginning...", Question(1));
            Assert.Equal("2. Leave.", Question(2));

            // The first answer returns to the opening questions; merely talking has not yet
            // recorded the Elder as met.
            Pick(1);
            Assert.Equal("1. How can I help?", Question(1));
            Assert.DoesNotContain("Elder", Hero.NPCMet);

            // The town answer and then Leave close the dialogue, and only leaving adds the Elder
            // to NPCMet.
            Pick(2);
            Pick(2);
            Assert.Equal("Playing", State);
            Assert.Equal("main_hud", Screens.ActiveScreenKey);
            Assert.Contains("Elder", Hero.NPCMet);
        }

        [Fact]
        public void AcceptedQuestIsListedDetailedAndAKillCompletesItStartsTheNextAndPays()
        {
            NewGame();
            TalkTo("Elder");
            Pick(1);
            Assert.Equal("1. I will do it.", Question(1));
            // Accepting shows the quest, starts ZOMBIE1 and gives a Healing Potion.
            Pick(1);

            Assert.Equal("The Risen Dead", Active.GetControlText("QUEST_NAME"));
            Assert.True(Hero.QuestIsRunning("ZOMBIE1"));
            Assert.NotNull(InventoryHelper.GetInventoryItemByName("Healing Potion", Hero.Inventory));
            _game.RunUntil(() => State == "Playing");

            // Opens the inventory and then its quests tab.
            _game.Tap(60, 30);
            _game.RunUntil(() => Screens.ActiveScreenKey == "inventory");
            _game.Frames(30);
            _game.Tap(480, 20);
            _game.RunUntil(() => Screens.ActiveScreenKey == "quests");
            _game.Frames(30);
            Control row = Active.GetControl("QQ_ZOMBIE1");
            Assert.Equal("The Risen Dead", row.Text);
            // A running quest's row is tinted green and half transparent.
            Assert.Equal(new Color(50, 255, 50, 150), row.Tint);
            _game.Tap(row.Position.X + 10, row.Position.Y + 10);
            _game.RunUntil(() => Screens.ActiveScreenKey == "quest_detail");
            Assert.Equal("The Risen Dead", Active.GetControlText("QUEST_TITLE"));
            Assert.Equal("Kill Skeleton.", Active.GetControlText("QUEST_OBJECTIVE"));
            Assert.Equal("50 gold, 40 experience", Active.GetControlText("QUEST_REWARD"));
            // Escape, up to four times and 10 frames each, backs out of the quest screens.
            for (int i = 0; i < 4 && State != "Playing"; i++)
                _game.Key(Keys.Escape, 10);
            _game.RunUntil(() => State == "Playing");

            float gold = Hero.Gold;
            TDEntity skeleton = KillSkeleton();

            Assert.True(Hero.QuestIsCompleted("ZOMBIE1"));
            Assert.True(Hero.QuestIsRunning("REMAINS1"));
            // The gold rises by the 50-gold reward plus the skeleton's own GoldValue, to one
            // decimal place.
            Assert.Equal(gold + 50 + skeleton.GoldValue, Hero.Gold, 1);
            Screen hud = _game.Field<Screen>("_mainHud");
            Assert.Equal("The Risen Dead", hud.GetControlText("QUEST_NAME"));
            Assert.True(hud.GetControlAlpha("QUEST_DONE") > 0);
        }
            /// <summary>
            /// Adds a game item, found by name, as if the player had picked it up.
            /// </summary>
            private void Give(string name)
        {
            Call("Pickup", InventoryHelper.GetItemByName(name, _game.Field<List<InventoryItem>>("_gameItems")));
        }

        [Fact]
        public void BringingTheItemsToTheirActorTakesThemAndPaysTheItemReward()
        {
            NewGame();
            // BONES1 is started directly, without talking to the Elder first.
            Hero.Quests.Add(new RunningQuest { Key = "BONES1" });
            Give("Skeleton Bone");
            Give("Skeleton Bone");
            TalkTo("Elder");
            // With only two bones the cash-in answer is not offered, so the usual first question
            // shows.
            Assert.Equal("1. How can I help?", Question(1));
            Pick(2);
            Pick(2);

            Give("Skeleton Bone");
            // Picking up the third bone does not complete the quest; only handing the bones to the
            // Elder does.
            Assert.True(Hero.QuestIsRunning("BONES1"));
            TalkTo("Elder");
            Assert.Equal("1. I have the bones you asked for.", Question(1));
            Pick(1);

            Assert.True(Hero.QuestIsCompleted("BONES1"));
            // Cashing in removes every bone and gives Elder's Blade as the item reward.
            Assert.Null(InventoryHelper.GetInventoryItemByName("Skeleton Bone", Hero.Inventory));
            Assert.NotNull(InventoryHelper.GetInventoryItemByName("Elder's Blade", Hero.Inventory));
        }

        [Fact]
        public void AQuestItemAcceptsItsQuestAndMeetingItsActorCompletesIt()
        {
            NewGame();
            Give("Sealed Letter");
            _game.Tap(60, 30);
            _game.RunUntil(() => Screens.ActiveScreenKey == "inventory");
            _game.Frames(30);
            // Finds the key of the slot that holds the letter; if several slots match, the last
            // one wins.
            string slot = null;
            foreach (InventorySlot s in Hero.Inventory)
                if (s.Item != null && s.Item.Name == "Sealed Letter")
                    slot = s.Key;
            Control letter = Active.GetControl(slot);
            _game.Tap(letter.Position.X + 10, letter.Position.Y + 10);
            _game.RunUntil(() => Screens.ActiveScreenKey == "inventory_detail");
            _game.Frames(30);
            // For a quest item, the detail screen's button reads Accept.
            Assert.Equal("Accept", Active.GetControlText("DROP_BUTTONTEXT"));
            _game.Tap(640, 395);
            _game.RunUntil(() => Screens.ActiveScreenKey == "quest_detail");
            Assert.Equal("The Sealed Letter", Active.GetControlText("QUEST_TITLE"));
            Assert.True(Hero.QuestIsRunning("LETTER1"));
            for (int i = 0; i < 4 && State != "Playing"; i++)
                _game.Key(Keys.Escape, 10);

            float gold = Hero.Gold;
            TalkTo("Elder");
            Assert.Equal("1. I bring you a letter.", Question(1));
            Pick(1);

            Assert.True(Hero.QuestIsCompleted("LETTER1"));
            // Delivering the letter pays exactly 20 gold.
            Assert.Equal(gold + 20, Hero.Gold);
        }

        [Fact]
        public void CashingInAQuestThatTurnsItsNpcHostileMakesItFightAndItsChainEndsWithItsDeath()
        {
            NewGame();
            Give("Short Sword");
            _game.Tap(60, 30);
            _game.RunUntil(() => Screens.ActiveScreenKey == "inventory");
            _game.Frames(30);
            // Touch plays a five-point drag across the inventory screen before the screen is
            // closed.
            _game.Touch(new Vector2(394, 108), new Vector2(380, 115), new Vector2(300, 140), new Vector2(200, 165), new Vector2(172, 170));
            _game.Key(Keys.Escape, 10);
            _game.RunUntil(() => State == "Playing");
            // Marking ZOMBIE1 completed directly unlocks the Elder's follow-up question.
            Hero.CompletedQuests.Add("ZOMBIE1");
            TalkTo("Elder");
            Assert.Equal("1. Is there anything else?", Question(1));
            Pick(1);
            Pick(1);
            Assert.True(Hero.QuestIsRunning("LPRISON"));
            _game.RunUntil(() => State == "Playing");

            Give("Ruby");
            // The level is switched by the private SwitchLevel method, and ContinueToPlay closes
            // the arrival messages.
            Call("SwitchLevel", "dungeon");
            ContinueToPlay();
            TalkTo("Prisoner");
            Assert.Equal("1. I found your ruby.", Question(1));
            Pick(1);

            TDEntity prisoner = Actor("Prisoner");
            Assert.True(Hero.QuestIsCompleted("LPRISON"));
            Assert.Null(InventoryHelper.GetInventoryItemByName("Ruby", Hero.Inventory));
            // Cashing in turns the prisoner hostile and sets him seeking a target, and the next
            // quest in the chain, OVERLORD1, starts.
            Assert.Equal(TDEntityType.Hostile, prisoner.EntityType);
            Assert.Equal(TDEntityMoveMode.SeekingTarget, prisoner.MoveMode);
            Assert.True(Hero.QuestIsRunning("OVERLORD1"));

            // On the cellar, a combat map, the hand fights him.
            var player = _game.Field<TDEntity>("_playerEntity");
            Screen hud = _game.Field<Screen>("_mainHud");
            // Up to 300 rounds: close any message, refill the hero's health so he survives, face
            // the prisoner and attack when the right hand's cooldown is zero.
            for (int i = 0; i < 300 && prisoner.Health.Value > 0; i++)
            {
                if (State != "Playing")
                    _game.Tap(610, 412);
                Hero.Health.Value = Hero.Health.MaxValue;
                player.Direction = GameMath.PointToPointAngle3(player.Position, prisoner.Position);
                if (hud.GetProgressValue("RIGHTHAND_COOLDOWN") == 0)
                    _game.Tap(740, 200);
                _game.Frames(5);
            }
            // The prisoner's death completes OVERLORD1.
            Assert.True(Hero.QuestIsCompleted("OVERLORD1"));
        }

        [Fact]
        public void QuestionsShowOnlyWhenTheirConditionAndHideListsHold()
        {
            NewGame();
            TalkTo("Elder");
            // Valid calls QuestionIsValid; cond builds a question that sets only a condition with
            // its string and number.
            Func<PlayerQuestion, bool> valid = q => (bool)Call("QuestionIsValid", q);
            Func<ConditionType, string, int, bool> cond = (c, s, n) =>
                valid(new PlayerQuestion { Condition = c, StringValue = s, IntValue = n });
            // The state is now REMAINS1 running, ZOMBIE1 completed and LPRISON neither.
            Hero.Quests.Add(new RunningQuest { Key = "REMAINS1" });
            Hero.CompletedQuests.Add("ZOMBIE1");

            Assert.True(cond(ConditionType.QuestRunning, "REMAINS1", 0));
            Assert.False(cond(ConditionType.QuestRunning, "ZOMBIE1", 0));
            Assert.True(cond(ConditionType.QuestCompleted, "ZOMBIE1", 0));
            Assert.False(cond(ConditionType.QuestCompleted, "REMAINS1", 0));
            // QuestNotDone holds only for LPRISON, which is neither running nor completed.
            Assert.True(cond(ConditionType.QuestNotDone, "LPRISON", 0));
            Assert.False(cond(ConditionType.QuestNotDone, "REMAINS1", 0));
            Assert.False(cond(ConditionType.QuestNotDone, "ZOMBIE1", 0));
            // A new hero is level 1.
            Assert.True(cond(ConditionType.IsLevel, "", 1));
            Assert.False(cond(ConditionType.IsLevel, "", 2));
            Assert.True(cond(ConditionType.NotIsLevel, "", 2));
            Assert.False(cond(ConditionType.NotIsLevel, "", 1));
            // BONES1 is not running here, so its cash-in question is not valid.
            Assert.False(cond(ConditionType.CashQuest, "BONES1", 0));

            // Each Hide list hides the question while its quest is undone, running or completed
            // respectively: LPRISON is undone, REMAINS1 is running and ZOMBIE1 is completed.
            Assert.True(valid(new PlayerQuestion { HideOnUndoneQuest = "ZOMBIE1" }));
            Assert.False(valid(new PlayerQuestion { HideOnUndoneQuest = "LPRISON" }));
            Assert.False(valid(new PlayerQuestion { HideOnRunningQuest = "REMAINS1" }));
            Assert.True(valid(new PlayerQuestion { HideOnRunningQuest = "LPRISON" }));
            Assert.False(valid(new PlayerQuestion { HideOnCompletedQuest = "ZOMBIE1" }));
            Assert.True(valid(new PlayerQuestion { HideOnCompletedQuest = "REMAINS1" }));
            // The town answer and then Leave close the dialogue that TalkTo opened.
            Pick(2);
            Pick(2);
        }
    }
}
