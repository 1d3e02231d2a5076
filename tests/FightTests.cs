/*
 * Plays real fights through the running game. A new character arms itself with the sword and
 * dagger and goes down into the cellar. Taps, touches and keys steer it there, while the game's
 * fields are read for the hero, the player entity, the entities and the HUD. Every helper runs
 * frames until its condition holds or a loop limit runs out, so a stuck game fails an assert
 * rather than hanging. The tests cover damage from both hands, loot pick-up, respawns, the
 * cooldown bar, automatic healing, death and reload.
 */
using System;
using System.Linq;
using DungeonStalker2FREE.Core;
using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.RPG;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class FightTests
    {
        private readonly GameFixture _game;
        /// <summary>
        /// Set by Kill once a blow reaches the hero, and never cleared. xUnit makes a new instance
        /// for each test, so it starts false in every test.
        /// </summary>
        private bool _hit;

        public FightTests(GameFixture game)
        {
            _game = game;
        }

        private string ScreenKey()
        {
            return _game.Field<ViewportManager>("_viewPortManager").ActiveScreenKey;
        }

        private string State()
        {
            return _game.Field<object>("_gameState").ToString();
        }

        private Hero Hero { get { return _game.Field<Hero>("_Hero"); } }
        private TDEntity Player { get { return _game.Field<TDEntity>("_playerEntity"); } }
        private TDEntitiesManager Entities { get { return _game.Field<TDEntitiesManager>("_Entities"); } }

        /// <summary>
        /// Turns with the look stick until the player faces the point.
        /// </summary>
        private void Face(Vector3 target)
        {
            Vector2 stick = _game.Field<Sylelin.Phone.XNA.Game.VRControl.Joystick>("_lookJoystick").ButtonPosition;
            // Both angles lie in the XZ plane, and WrapAngle keeps their difference between -pi
            // and pi so the turn goes the short way. Within 0.12 radians counts as facing. A
            // difference of 0.8 drags the stick 50 to the right, and one of -0.3 drags it 25 to
            // the left.
            for (int i = 0; i < 200; i++)
            {
                float want = (float)Math.Atan2(target.Z - Player.Position.Z, target.X - Player.Position.X);
                float diff = MathHelper.WrapAngle(want - Player.Direction);
                if (Math.Abs(diff) < 0.12f)
                    return;
                float push = Math.Abs(diff) > 0.5f ? 50 : 25;
                _game.Touch(stick, stick + new Vector2(diff > 0 ? push : -push, 0));
            }
        }

        /// <summary>
        /// Faces the point and walks to it (W) until within the distance.
        /// </summary>
        private void GoTo(Vector3 target, float distance)
        {
            // Distance is measured on the ground plane only. The walk stops when the hero is close
            // enough or the state leaves Playing, and W is held longer while more than 60 away.
            for (int i = 0; i < 60; i++)
            {
                float left = Vector2.Distance(new Vector2(target.X, target.Z), new Vector2(Player.Position.X, Player.Position.Z));
                if (left <= distance || State() != "Playing")
                    return;
                Face(target);
                _game.Key(Keys.W, left > 60 ? 5 : 2);
            }
        }

        private Screen Hud { get { return _game.Field<Screen>("_mainHud"); } }

        /// <summary>
        /// From the title screen: a new character, the sword picked up at the start and the
        /// dagger next to it, both in hand, then down the town's stairs into the cellar.
        /// </summary>
        private void ArmedInTheCellar(string name)
        {
            _game.NewCharacter(name);
            Continue();

            // The same tap picks up a drop in the loot test. Here it takes the sword, and after
            // the walk it takes the dagger.
            _game.Tap(297, 413);
            GoTo(Find("item_dagger").Position, 40);
            _game.Tap(297, 413);
            _game.Tap(100, 40);
            // The two touch paths drag items from the inventory onto the hand slots, which the
            // asserts then check by name.
            _game.Touch(new Vector2(394, 108), new Vector2(380, 115), new Vector2(300, 140), new Vector2(200, 165), new Vector2(172, 170));
            _game.Touch(new Vector2(456, 108), new Vector2(440, 115), new Vector2(300, 140), new Vector2(100, 165), new Vector2(48, 170));
            _game.Key(Keys.Escape);
            Assert.Equal("Short Sword", _game.Field<InventoryItem>("_mainHand").Name);
            Assert.Equal("Dagger", _game.Field<InventoryItem>("_offHand").Name);

            GoTo(new Vector3(125, 0, 160), 10);
            // Up to five tries at the stairs until the hero's map index is 1, answering any
            // message in between.
            for (int i = 0; i < 5 && Hero.MapIndex != 1; i++)
            {
                GoTo(new Vector3(480, 0, 150), 0);
                Continue();
            }
            _game.RunUntil(() => State() == "Playing" || State() == "InteractingMessage", 2000);
            Continue();
        }

        private void Continue()
        {
            // Each tap answers a message, and the ten frames give the next message time to appear.
            for (int i = 0; i < 10 && State() == "InteractingMessage"; i++)
            {
                _game.Tap(612, 413);
                _game.Frames(10);
            }
        }

        private TDEntity Find(string key)
        {
            TDEntity best = null;
            for (int i = 0; i < Entities.Count; i++)
            {
                TDEntity e = Entities.Entities[i];
                // Keeps the match nearest the player by straight-line distance. Trashed and dying
                // entities are skipped, and null comes back if none is left.
                if (!e.Trashed && e.GetSourceKey() == key && e.State != TDAnimationState.Dying &&
                    (best == null || Vector3.Distance(e.Position, Player.Position) < Vector3.Distance(best.Position, Player.Position)))
                    best = e;
            }
            return best;
        }

        /// <summary>
        /// Goes to the monster and taps each hand whenever its cooldown bar is empty until the
        /// monster dies; returns the hands that took health off it, and notes in _hit whether a blow
        /// landed on the hero (the red overlay, or health lost since it was last filled). The hero's
        /// health is filled before each round so that the fight cannot end in the hero's death.
        /// </summary>
        private string Kill(TDEntity mob)
        {
            string hands = "";
            for (int i = 0; i < 400 && mob.Health.Value > 0; i++)
            {
                // Health is refilled at the top of every round, so any loss seen after the frame
                // means a blow landed during that round.
                Hero.Health.Value = Hero.Health.MaxValue;
                Continue();
                GoTo(mob.Position, 45);
                Face(mob.Position);
                foreach (string hand in new[] { "RIGHTHAND", "LEFTHAND" })
                {
                    // A hand is tapped only when its cooldown bar reads 0, with 740 for the right
                    // hand and 64 for the left. Each hand is noted once, the first time its tap
                    // lowers the monster's health.
                    if (Hud.GetProgressValue(hand + "_COOLDOWN") != 0 || mob.Health.Value <= 0)
                        continue;
                    float before = mob.Health.Value;
                    _game.Tap(hand == "RIGHTHAND" ? 740 : 64, 200);
                    if (mob.Health.Value < before && !hands.Contains(hand))
                        hands += hand + " ";
                }
                _game.Frames(1);
                _hit |= Hero.Health.Value < Hero.Health.MaxValue || Hud.GetControlAlpha("SUFFER_OVERLAY") > 0;
            }
            return hands;
        }

        [Fact]
        public void BothHandsKillAMonsterThatHitsBackAndComesBackLater()
        {
            ArmedInTheCellar("Fighter");
            TDEntity skeleton = Find("skeleton");
            Assert.NotNull(skeleton);
            float gold = Hero.Gold;

            string hands = Kill(skeleton);
            Assert.Contains("RIGHTHAND", hands);
            Assert.Contains("LEFTHAND", hands);

            Assert.Equal(TDAnimationState.Dying, skeleton.State);
            // The kill pays exactly 5 gold.
            Assert.Equal(gold + 5, Hero.Gold);
            Assert.True(_hit);

            Continue();
            // The hit sprites fade out and are thrown away, so the fixed sprite list never fills.
            Sylelin.Phone.XNA.Game.Sprites.EntitiesManager sprites = _game.Field<Sylelin.Phone.XNA.Game.Sprites.EntitiesManager>("_Sprites");
            var shown = new System.Collections.Generic.List<Sylelin.Phone.XNA.Game.Sprites.Entity>();
            for (int i = 0; i < sprites.Count; i++)
                if (!sprites.Entities[i].Trashed)
                    shown.Add(sprites.Entities[i]);
            // The sprites still shown after the fight are listed first, then frames run until
            // every one of them is trashed.
            _game.RunUntil(() => shown.TrueForAll(e => e.Trashed));
            _game.RunUntil(() => Hud.GetProgressValue("RIGHTHAND_COOLDOWN") == 0);
            _game.Tap(740, 200);
            // One tap sets the cooldown bar's maximum to the main-hand weapon's Frequency and
            // leaves the bar above zero.
            Assert.Equal(_game.Field<InventoryItem>("_mainHand").Frequency, Hud.GetControl("RIGHTHAND_COOLDOWN").MaxValue);
            Assert.True(Hud.GetProgressValue("RIGHTHAND_COOLDOWN") > 0);

            var alive = Living("skeleton");
            // Waits up to 60 rounds of 30 frames for more living skeletons than were counted
            // before.
            for (int i = 0; i < 60 && Living("skeleton").Count <= alive.Count; i++)
            {
                Continue();
                _game.Frames(30);
            }
            // The new one comes from the killed one's spawn tile, and no two living ones share one.
            var after = Living("skeleton");
            Assert.True(after.Count > alive.Count);
            Assert.Equal(skeleton.SpawnTile, after.Find(e => !alive.Contains(e)).SpawnTile);
            Assert.Equal(after.Count, after.ConvertAll(e => e.SpawnTile).Distinct().Count());
        }

        private System.Collections.Generic.List<TDEntity> Living(string key)
        {
            var living = new System.Collections.Generic.List<TDEntity>();
            for (int i = 0; i < Entities.Count; i++)
                if (!Entities.Entities[i].Trashed && Entities.Entities[i].GetSourceKey() == key && Entities.Entities[i].Health.Value > 0)
                    living.Add(Entities.Entities[i]);
            return living;
        }
    
        [Fact]
        public void AKilledMonsterDropsItsBoneWhichAFullBagRefusesAndAStackTakes()
        {
            ArmedInTheCellar("Looter");
            Kill(Find("skeleton"));
            Continue();
            _game.RunUntil(() => Find("item_bone") != null);
            TDEntity bone = Find("item_bone");
            // Walks to the bone and faces it until the game selects an entity, at most ten tries.
            for (int i = 0; i < 10 && Entities.SelectedIndex == -1; i++)
            {
                Continue();
                GoTo(bone.Position, 20);
                Face(bone.Position);
                _game.Frames(2);
            }

            // The skeleton may drop a potion too: whichever drop lies in front is picked up.
            TDEntity drop = Entities.Entities[Entities.SelectedIndex];
            InventoryItem sword = _game.Field<InventoryItem>("_mainHand");
            // Every bag slot holds a copy of the sword, so the pick-up is refused with the
            // full-bag message and the drop stays.
            foreach (InventorySlot slot in Hero.Inventory)
                slot.Item = sword.Clone();
            _game.Tap(297, 413);
            Assert.Equal("Not enough inventory space.", Hud.GetControlText("FADEMESSAGE"));
            Assert.False(drop.Trashed);

            // A copy of the drop's own item in slot 5 lets the pick-up stack onto it: the count
            // rises to 2 and the drop is trashed.
            InventoryItem stack = drop.GetCarriedPackage().Clone();
            Hero.Inventory[5].Item = stack;
            _game.Tap(297, 413);
            Assert.Equal(2, stack.Count);
            Assert.True(drop.Trashed);
        }

        [Fact]
        public void DyingShowsTheDeathScreenWhereReloadContinuesTheSavedGame()
        {
            ArmedInTheCellar("Victim");
            // The fight lambda reads lostOrDead on every round, so assigning a new condition below
            // changes when later fights stop.
            Func<bool> lostOrDead = () => Hero.Inventory[5].Item == null || ScreenKey() == "death";
            System.Action fight = () =>
            {
                // Up to 400 rounds of 10 frames, closing in on the nearest skeleton whenever the
                // game is in Playing.
                for (int i = 0; i < 400 && !lostOrDead(); i++)
                {
                    Continue();
                    TDEntity mob = Find("skeleton");
                    if (mob != null && State() == "Playing")
                        GoTo(mob.Position, 45);
                    _game.Frames(10);
                }
            };

            InventoryItem potion = InventoryHelper.GetItemByName("Healing Potion", _game.Field<System.Collections.Generic.List<InventoryItem>>("_gameItems"));

            // With the option on, the blow that would kill drinks the healing potion instead.
            Options options = _game.Field<Options>("_gameOptions");
            options.AutoHealingPot = true;
            Hero.Inventory[5].Item = potion.Clone();
            // One point of health leaves no room for any blow. The round ends as soon as the
            // potion in slot 5 is gone, with no death screen.
            Hero.Health.Value = 1;
            fight();
            Assert.Null(Hero.Inventory[5].Item);
            Assert.NotEqual("death", ScreenKey());

            options.AutoHealingPot = false;
            Hero.Inventory[5].Item = potion.Clone();
            Hero.Health.Value = 1;
            // With the option off, only the death screen ends the fight.
            lostOrDead = () => ScreenKey() == "death";
            fight();
            Assert.Equal("death", ScreenKey());
            Assert.True(Hero.DeathCount > 0);

            // The tap on the death screen reloads the save. The hero comes back under the same
            // name with health above zero.
            _game.Tap(240, 370);
            _game.RunUntil(() => State() == "Playing" || State() == "InteractingMessage", 2000);
            Assert.Equal("Victim", Hero.NickName);
            Assert.True(Hero.Health.Value > 0);
        }
    }
}
