/*
 * Drives the whole running game through taps, drags and key presses to check the inventory screen
 * end to end. Each test starts a new character with EnterTown. It fills the bag either by walking
 * to the town's items with CollectTownItems or by putting spawned items straight into
 * Hero.Inventory. It then opens the screen with OpenInventory and acts on controls located by
 * Centre. Results are read back from the game's named fields through GameFixture.Field, so every
 * assertion sees the live hero, screen manager and entities.
 */
using System;
using System.Collections.Generic;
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
    /// The "Game" collection gives every class in it the same GameFixture, and xUnit runs such
    /// classes one after another. The one running game is therefore driven by one test at a time.
    /// </summary>
    [Collection("Game")]
    public class InventoryJobTests
    {
        private readonly GameFixture _game;

        public InventoryJobTests(GameFixture game)
        {
            _game = game;
        }

        private ViewportManager Screens { get { return _game.Field<ViewportManager>("_viewPortManager"); } }
        private string State { get { return _game.Field<object>("_gameState").ToString(); } }
        private Hero Hero { get { return _game.Field<Hero>("_Hero"); } }
        private TDEntity Player { get { return _game.Field<TDEntity>("_playerEntity"); } }

        private InventoryItem Slot(string key)
        {
            // Searches the bag before the equipment and returns that slot's item, which is null
            // when the slot is empty.
            return InventoryHelper.GetSlot(key, Hero.Inventory, Hero.Equipment).Item;
        }

        private InventoryItem Spawn(string key)
        {
            return InventoryHelper.SpawnItemByKey(key, _game.Field<List<InventoryItem>>("_gameItems"), 1, new Random(1));
        }

        /// <summary>
        /// A new character from the title screen, through the story messages, into the town,
        /// at its entrance facing the sword.
        /// </summary>
        private void EnterTown()
        {
            _game.NewCharacter("Hero");
            // Each tap at (610, 412) moves past one story message, and the loop ends once the game
            // is playing.
            while (State != "Playing")
                _game.Tap(610, 412);
        }

        /// <summary>
        /// Picks up the town's items in the order they lie: the sword ahead of the entrance, then
        /// two cells to the right the dagger, shield, potion, axe and gem one behind the other.
        /// </summary>
        private void CollectTownItems(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // The second item lies off the line of the first, so the player steps with D until
                // Z reaches 270.
                if (i == 1)
                    while (Player.Position.Z < 270)
                        _game.Key(Keys.D, 2);
                // From the third item on, W walks until X reaches 25 + 50 × i. For example, that
                // is 125 for the shield at i = 2 and 275 for the gem at i = 5.
                while (i > 1 && Player.Position.X < 25 + 50 * i)
                    _game.Key(Keys.W, 2);
                // Waits, with a limit of 60, until the entities manager has a selection. The tap
                // at (298, 412) then picks up the selected item.
                _game.RunUntil(() => _game.Field<TDEntitiesManager>("_Entities").SelectedIndex != -1, 60);
                _game.Tap(298, 412);
            }
        }

        private void OpenInventory()
        {
            _game.Tap(100, 40);
            Assert.Equal("inventory", Screens.ActiveScreenKey);
        }

        private Vector2 Centre(string key)
        {
            return Screens.ActiveScreen.GetControl(key).Position + new Vector2(28, 28);
        }

        /// <summary>
        /// A finger on the item, moved out and onto the target's centre, and lifted there.
        /// </summary>
        private void Drag(string from, string to)
        {
            Vector2 a = Centre(from);
            Vector2 b = Centre(to);
            _game.Touch(a, a + new Vector2(12, 12), Vector2.Lerp(a, b, 0.5f), b);
        }

        [Fact]
        public void StatusBoxOpensTheInventoryAndTheSwordIsEquippedOnlyInAHandThenShowsItsDetail()
        {
            EnterTown();
            CollectTownItems(1);
            OpenInventory();
            Assert.Equal("icon_sword", Screens.ActiveScreen.GetControl("INV0").Frames[0]);

            // The head slot refuses the sword and leaves it in the bag; only a hand slot takes it.
            Drag("INV0", "HEAD");
            Assert.Null(Slot("HEAD"));
            Drag("INV0", "RIGHTHAND");

            Assert.Null(Slot("INV0"));
            Assert.Equal("item_sword", Slot("RIGHTHAND").ItemKey);
            Assert.Same(Slot("RIGHTHAND"), _game.Field<InventoryItem>("_mainHand"));
            Assert.Equal("icon_sword", Screens.ActiveScreen.GetControl("RIGHTHAND").Frames[0]);
            Assert.Equal("square_slot", Screens.ActiveScreen.GetControl("INV0").Frames[0]);

            // Tapping a filled slot opens the detail screen for its item, and a sword has no use
            // button there.
            _game.Tap(Centre("RIGHTHAND").X, Centre("RIGHTHAND").Y);
            Assert.Equal("inventory_detail", Screens.ActiveScreenKey);
            Assert.Equal("Short Sword", Screens.ActiveScreen.GetControlText("ITEMNAME"));
            Assert.Equal("Level 1 one handed A plain iron sword.", Screens.ActiveScreen.GetControlText("ITEMTYPE"));
            Assert.Equal("3 - 6 Damage.", Screens.ActiveScreen.GetControlText("ITEMSPEC_ROW1"));
            Assert.False(Screens.ActiveScreen.GetControl("USE_BUTTON").Visible);
        }

        [Fact]
        public void APotionIsDrunkFromItsDetailWithinItsHealRange()
        {
            EnterTown();
            CollectTownItems(4);
            Hero.Health.Value = 5;
            OpenInventory();
            Assert.Equal("item_potion", Slot("INV3").ItemKey);

            _game.Tap(Centre("INV3").X, Centre("INV3").Y);
            Assert.Equal("Heal from 10 to 25 Damage.", Screens.ActiveScreen.GetControlText("ITEMSPEC_ROW1"));
            float before = Hero.Health.Value;
            // The tap at (450, 400) drinks the potion. Health rises by an amount from 10 to 25,
            // the slot empties and the bag screen returns.
            _game.Tap(450, 400);

            Assert.InRange(Hero.Health.Value - before, 10, 25);
            Assert.Null(Slot("INV3"));
            Assert.Equal("inventory", Screens.ActiveScreenKey);
        }

        [Fact]
        public void ADroppedItemLiesInFrontOfThePlayerAndIsPickedUpAgain()
        {
            EnterTown();
            CollectTownItems(1);
            OpenInventory();
            _game.Tap(Centre("INV0").X, Centre("INV0").Y);
            // (660, 400) is the drop button on the detail screen, and pressing it takes the sword
            // out of the bag.
            _game.Tap(660, 400);

            Assert.Null(Slot("INV0"));
            Assert.Equal("inventory", Screens.ActiveScreenKey);
            _game.Key(Keys.Escape);
            // After Escape, the item must be selectable in play again before the same pick-up tap
            // returns it to the first bag slot.
            _game.RunUntil(() => State == "Playing" && _game.Field<TDEntitiesManager>("_Entities").SelectedIndex != -1);
            _game.Tap(298, 412);
            Assert.Equal("item_sword", Slot("INV0").ItemKey);
        }

        [Fact]
        public void AGemFillsAFreeSocketAndATwoHandedAxeAndAShieldPushEachOtherToTheBag()
        {
            EnterTown();
            CollectTownItems(6);
            OpenInventory();
            // Six pick-ups fill INV0 to INV5 with the sword, dagger, shield, potion, axe and gem,
            // and the axe's first socket is empty.
            Assert.Equal("item_axe", Slot("INV4").ItemKey);
            Assert.Null(Slot("INV4").Slots[0]);
            Drag("INV2", "LEFTHAND");
            float strength = Hero.FullStats.Strength;

            Drag("INV5", "INV4");
            Assert.Null(Slot("INV5"));
            Assert.Equal("STR", Slot("INV4").Slots[0].Key);
            Drag("INV4", "RIGHTHAND");

            // The axe adds 2 strength through its STR socket. Being two-handed, it pushes the
            // shield to the free INV2 and shows its icon, with the socket count appended, in the
            // left hand too.
            Assert.Equal(strength + 2, Hero.FullStats.Strength);
            Assert.Null(Slot("LEFTHAND"));
            Assert.Equal("item_shield", Slot("INV2").ItemKey);
            Assert.Equal("icon_axe" + Slot("RIGHTHAND").Slots.Length, Screens.ActiveScreen.GetControl("LEFTHAND").Frames[0]);

            // The reverse also holds: putting the shield back in the left hand sends the axe to
            // the bag.
            Drag("INV2", "LEFTHAND");
            Assert.Null(Slot("RIGHTHAND"));
            Assert.Equal("item_axe", Slot("INV2").ItemKey);
            Assert.Equal("item_shield", Slot("LEFTHAND").ItemKey);
        }

        [Fact]
        public void EqualStacksMergeAndADropOutsideAnySlotPutsTheItemBack()
        {
            EnterTown();
            Hero.Inventory[0].Item = Spawn("item_potion");
            Hero.Inventory[1].Item = Spawn("item_potion");
            Hero.Inventory[2].Item = Spawn("item_mana");
            OpenInventory();

            // Mana dropped on a potion swaps the two, so INV2 now holds a potion.
            Drag("INV2", "INV0");
            Assert.Equal("item_mana", Slot("INV0").ItemKey);
            // Two equal potions merge into one stack of 2 and free the dragged slot.
            Drag("INV2", "INV1");
            Assert.Equal(2, Slot("INV1").Count);
            Assert.Null(Slot("INV2"));
            Drag("INV1", "NICKNAME");
            Assert.Equal(2, Slot("INV1").Count);
        }

        [Fact]
        public void AQuestItemReadsAcceptAndStartsItsQuest()
        {
            EnterTown();
            Hero.Inventory[0].Item = Spawn("item_letter");
            OpenInventory();
            _game.Tap(Centre("INV0").X, Centre("INV0").Y);
            Assert.Equal("Accept", Screens.ActiveScreen.GetControlText("DROP_BUTTONTEXT"));

            _game.Tap(660, 400);

            Assert.True(Hero.QuestRunningOrCompleted("LETTER1"));
            Assert.Equal("quest_detail", Screens.ActiveScreenKey);
            Assert.Equal("item_letter", Slot("INV0").ItemKey);
        }

        [Fact]
        public void ABuffCountsInTheStatsThenRunsOutAndItsSlotHides()
        {
            EnterTown();
            InventoryItem buff = Spawn("item_stoneskin");
            buff.Count = 2;
            float armor = Hero.FullStats.Armor;
            Hero.Equipment[10].Item = buff;
            OpenInventory();
            Assert.True(Screens.ActiveScreen.GetControl("BUFF0").Visible);
            // The stats are recomputed by hand before armour is compared, and the stoneskin adds
            // 5.
            Hero.UpdateStatsEffects();
            Assert.Equal(armor + 5, Hero.FullStats.Armor);

            _game.Key(Keys.Escape);
            // Back in play, frames run, with a limit of 200, until the buff has run out and left
            // its slot empty.
            _game.RunUntil(() => Slot("BUFF0") == null, 200);
            OpenInventory();
            Assert.False(Screens.ActiveScreen.GetControl("BUFF0").Visible);
        }
    }
}
