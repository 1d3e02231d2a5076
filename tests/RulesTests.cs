/*
 * Checks hero progression, gear and skill effects, rune spells, quest cash-in, and player movement
 * against doors and facing. Heroes come from NewHero, which runs Initialize and then
 * UpdateStatsEffects. Each later change to gear or skills is followed by another
 * UpdateStatsEffects before its effect is asserted. Movement and facing use the default room and a
 * fresh entities manager, with entities placed at tile centres.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DungeonStalker2FREE.Core;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.NPC;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    public class RulesTests
    {
        private static Hero NewHero()
        {
            var hero = new Hero();
            hero.Initialize();
            hero.UpdateStatsEffects();
            return hero;
        }

        // Magic's rune rules are internal to the game.
        private static object Call(Magic magic, string name, object arg)
        {
            // Finds the non-public instance method by name. If the method is renamed, GetMethod
            // returns null and the call throws, and Invoke wraps any exception thrown by the
            // method in a TargetInvocationException.
            return typeof(Magic).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(magic, new[] { arg });
        }

        private static Vector3 Centre(int x, int y)
        {
            // Tile (10, 10) has its centre at (475, 0, 475).
            return new Vector3(x * 50 - 25, 0, y * 50 - 25);
        }

        [Fact]
        public void NewHeroStartsFullAndEachLevelGivesASkillPointAndRefills()
        {
            Hero hero = NewHero();
            // Level 1, Stamina and Intelligence 5: 35 + 4 + 25.
            Assert.Equal(64, hero.Health.Value);
            Assert.Equal(64, hero.Mana.Value);

            hero.Health.Value = 1;
            hero.Experience = 25;
            // Level 1 needs 20 experience, so 25 gives one level and the 5 left over carries into
            // level 2.
            Assert.True(hero.LevelUp());
            Assert.Equal(2, hero.Level);
            Assert.Equal(1, hero.SkillPoints);
            Assert.Equal(5, hero.Experience);
            Assert.Equal(80, hero.ExpToNextLevel);
            // Each level adds 4 to maximum health, taking it from 64 to 68, and the level-up
            // refills health from 1 to the new maximum, and mana too.
            Assert.Equal(68, hero.Health.MaxValue);
            Assert.Equal(68, hero.Health.Value);
            Assert.Equal(68, hero.Mana.Value);
            // 5 of the 80 needed for level 3 is not enough, so there is no second level.
            Assert.False(hero.LevelUp());
        }

        [Fact]
        public void EquippedGearRaisesStatsAndUnequippingLowersThemAgain()
        {
            Hero hero = NewHero();
            hero.Equipment[1].Item = new InventoryItem { ItemType = "body", MaxDamage = 10, Slots = new[] { new Slot { Key = "STA", Value = 6 } } };

            hero.UpdateStatsEffects();
            // For a body item MaxDamage counts as armor, and the STA slot adds 6 to the base
            // stamina of 5.
            Assert.Equal(10, hero.FullStats.Armor);
            Assert.Equal(11, hero.FullStats.Stamina);
            // Six more stamina raise maximum health by 30, five per point, from 64 to 94; current
            // health stays at 64, as equipping does not heal.
            Assert.Equal(94, hero.Health.MaxValue);
            Assert.Equal(64, hero.Health.Value);

            hero.Health.Value = 94;
            hero.Equipment[1].Item = null;
            // Removing the item brings maximum health back to 64 and cuts current health from 94
            // down to it.
            hero.UpdateStatsEffects();
            Assert.Equal(0, hero.FullStats.Armor);
            Assert.Equal(5, hero.FullStats.Stamina);
            Assert.Equal(64, hero.Health.MaxValue);
            Assert.Equal(64, hero.Health.Value);
        }

        [Fact]
        public void SkillPercentsRaiseMaximaAndArmorAndCutCosts()
        {
            Hero hero = NewHero();
            hero.Equipment[1].Item = new InventoryItem { ItemType = "body", MaxDamage = 20 };
            hero.Skills.Add(new PlayerSkill { EffectKey = "SURV", Value = 10 });
            hero.Skills.Add(new PlayerSkill { EffectKey = "ARMOR", Value = 15 });
            hero.Skills.Add(new PlayerSkill { EffectKey = "EFFC", Value = 15 });

            hero.UpdateStatsEffects();

            // SURV 10 raises maximum health by ten percent, 64 to 70 with the fraction dropped,
            // and leaves mana at 64.
            Assert.Equal(70, hero.Health.MaxValue);
            Assert.Equal(64, hero.Mana.MaxValue);
            // ARMOR 15 adds fifteen percent to the body item's 20, giving 23; EFFC 15 takes
            // fifteen percent off a cost, so 20 becomes 17.
            Assert.Equal(23, hero.FullStats.Armor);
            // A mana cost of 20 with EFFC at 15.
            Assert.Equal(17, SkillsHelper.RemoveSkillPercent("EFFC", 20, hero.Skills));
        }

        [Fact]
        public void RunesBuildASpellWhileTheyStartOneAndNeverRepeat()
        {
            var spells = new List<Spell> { new Spell { Name = "Fire", Sequence = "ABC" }, new Spell { Name = "Ice", Sequence = "BD" } };
            var magic = new Magic();

            Assert.True((bool)Call(magic, "AddRune", "A"));
            // A rune already in the sequence is refused.
            Assert.False((bool)Call(magic, "AddRune", "A"));
            Assert.True((bool)Call(magic, "AddRune", "B"));
            // AB is the start of Fire's ABC, so the sequence is still possible but is not yet a
            // spell and not done.
            Assert.False((bool)Call(magic, "CheckIfItsImpossible", spells));
            Assert.False(magic.CheckIfIsASpell(spells));
            Assert.False(magic.Done);

            Call(magic, "AddRune", "C");
            // ABC matches Fire in full: CheckIfIsASpell returns true and sets Done and IsASpell,
            // and GetSpell gives that spell.
            Assert.True(magic.CheckIfIsASpell(spells));
            Assert.True(magic.Done && magic.IsASpell);
            Assert.Equal("Fire", ((Spell)Call(magic, "GetSpell", spells)).Name);

            magic.Reset();
            Call(magic, "AddRune", "A");
            Call(magic, "AddRune", "D");
            // After Reset, AD starts neither ABC nor BD, so these runes can no longer make a
            // spell.
            Assert.True((bool)Call(magic, "CheckIfItsImpossible", spells));
        }

        [Fact]
        public void QuestIsCashedInOnlyWithItsItemsAtItsActor()
        {
            Hero hero = NewHero();
            // Only the key, item name, count and cash-in actor are set, and the checks below test
            // each of them in turn.
            var quest = new Quest { Key = "bones", StringValue = "Bone", IntValue = 3, CashInActor = "old_guard" };
            hero.Inventory[4].Item = new InventoryItem { Name = "Bone", Count = 2 };

            // The quest is not among the hero's running quests yet, so the check fails.
            Assert.False(hero.QuestCanBeCashedIn(quest, "old_guard"));
            hero.Quests.Add(new RunningQuest { Key = "bones" });
            // The quest is running now, but two bones are one short of the three asked.
            Assert.False(hero.QuestCanBeCashedIn(quest, "old_guard"));

            hero.Inventory[4].Item.Count = 3;
            Assert.True(hero.QuestCanBeCashedIn(quest, "old_guard"));
            // The right items at a different actor still fail.
            Assert.False(hero.QuestCanBeCashedIn(quest, "smith"));

            hero.Inventory[4].Item = null;
            // With the slot emptied, the check returns false and does not throw.
            Assert.False(hero.QuestCanBeCashedIn(quest, "old_guard"));
        }

        [Fact]
        public void ClosedDoorsStopThePlayerAndAnOpenedOneLetsHimThrough()
        {
            var room = Room.GetDefaultRoom();
            var entities = new TDEntitiesManager(8);
            var player = new TDEntity { EntityType = TDEntityType.Player };

            foreach (TileBlockType door in new[] { TileBlockType.Door, TileBlockType.ShutDoor })
            {
                // Each blocking door type goes on the tile east of the player, who is put back at
                // the centre of (10, 10) for each run.
                room.GetTile(11, 10).TileType = door;
                player.Position = Centre(10, 10);
                // Angle 0 moves along +X, and the player must stop more than 10 units before x =
                // 500, where tile 11 begins.
                player.MoveToDirection(0f, Vector3.Zero, room, entities, 100, 1f);
                Assert.True(player.Position.X < 500 - 10, door + " stops the player");
            }

            // The player is not moved back: from where the shut door stopped him, he walks on past
            // x = 550, the far edge of the door tile.
            room.GetTile(11, 10).TileType = TileBlockType.OpenedDoor;
            player.MoveToDirection(0f, Vector3.Zero, room, entities, 100, 1f);
            Assert.True(player.Position.X > 550, "through the opened door");
        }

        [Fact]
        public void PlayerFacesTheTileAheadAndTheMonsterInFront()
        {
            var room = Room.GetDefaultRoom();
            var entities = new TDEntitiesManager(8);
            var player = new TDEntity { EntityType = TDEntityType.Player, Position = Centre(10, 10), Direction = MathHelper.PiOver2 };
            var behind = new TDEntity { EntityType = TDEntityType.Mob, Position = Centre(10, 9) };
            var dead = new TDEntity { EntityType = TDEntityType.Mob, Position = Centre(10, 11) };
            var ahead = new TDEntity { EntityType = TDEntityType.Mob, Position = Centre(10, 11) + new Vector3(0, 0, 10) };
            behind.InitializeStats(1);
            ahead.InitializeStats(1);
            entities.Add(behind);
            entities.Add(dead);
            entities.Add(ahead);

            // PiOver2 faces +Z, so the tile ahead is (10, 11); angle 0 faces +X and gives (11,
            // 10).
            Assert.Same(room.GetTile(10, 11), player.GetFacingTile(room));
            // Index 0 is behind the player and index 1 never had InitializeStats, so the enemy
            // found is index 2, though it stands further off than index 1.
            Assert.Equal(2, player.GetFacingEnemy(entities));

            player.Direction = 0f;
            Assert.Same(room.GetTile(11, 10), player.GetFacingTile(room));
            // Facing +X, no mob lies ahead, and -1 means none.
            Assert.Equal(-1, player.GetFacingEnemy(entities));
        }
    }
}
