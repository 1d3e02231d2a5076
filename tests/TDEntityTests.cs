/*
 * Drives single entities through Update and MoveToDirection in the default room to check chasing,
 * collision, projectiles and attack timing, then the entity manager's trash removal and its save
 * and load. Step calls Update once with a seeded Random and a fresh GameTime, and the string array
 * it returns names entities to spawn. The chase and attack tests run FloodSearch on the player's
 * tile before stepping.
 */
using System;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    public class TDEntityTests
    {
        // Tile (x, y) has its centre at (x * 50 - 25, y * 50 - 25).
        private static Vector3 Centre(int x, int y)
        {
            return new Vector3(x * 50 - 25, 0, y * 50 - 25);
        }

        private static TDEntity PlayerAt(int x, int y)
        {
            return new TDEntity { EntityType = TDEntityType.Player, Position = Centre(x, y) };
        }

        private static string[] Step(TDEntity ent, Room room, TDEntity player, int index, TDEntitiesManager entities)
        {
            // Random(1) gives the same sequence on every run, so any random choice inside Update
            // repeats; the first and last arguments are passed as null.
            return ent.Update(null, room, player, new Random(1), new GameTime(), index, entities, null);
        }

        [Fact]
        public void ChasingMonsterWalksRoundTheWallTowardsThePlayer()
        {
            var room = Room.GetDefaultRoom();
            // The wall sits on the diagonal between the monster at (12, 12) and the player at (10,
            // 10).
            room.GetTile(11, 11).TileType = TileBlockType.Wall;
            room.FloodSearch(10, 10);
            var player = PlayerAt(10, 10);
            var monster = new TDEntity { EntityType = TDEntityType.Mob, MoveMode = TDEntityMoveMode.Chase, Position = Centre(12, 12) };
            var entities = new TDEntitiesManager(8);
            entities.Add(monster);

            // The straight way crosses the wall tile: the monster steps along one side of it
            // instead, to the centre of a free tile nearer the player.
            for (int i = 0; i < 10; i++)
                Step(monster, room, player, 0, entities);
            Vector3 start = Centre(12, 12);
            // After ten steps exactly one coordinate has changed, toward the player, so the
            // monster went straight along x or z and did not cut diagonally through the wall.
            Assert.True((monster.Position.X == start.X && monster.Position.Z < start.Z) || (monster.Position.Z == start.Z && monster.Position.X < start.X));

            for (int i = 0; i < 70; i++)
                Step(monster, room, player, 0, entities);
            // After eighty steps in all, it is off the wall tile, on a tile with a lower chase
            // value than its start, and still walking.
            Assert.NotSame(room.GetTile(11, 11), monster.GetWalkingTile(room));
            Assert.True(monster.GetWalkingTile(room).TileChaseValue < room.GetTile(12, 12).TileChaseValue);
            Assert.Equal(TDAnimationState.Walk, monster.State);
        }

        [Fact]
        public void WallsAndSolidEntitiesStopThePlayerWhoSlidesAlongWalls()
        {
            var room = Room.GetDefaultRoom();
            room.GetTile(11, 10).TileType = TileBlockType.Wall;
            var entities = new TDEntitiesManager(8);
            var player = PlayerAt(10, 10);

            // Angle 0 walks east into the wall at (11, 10): the player must end between x 480 and
            // 490, more than 10 units short of the wall's edge at 500.
            player.MoveToDirection(0f, Vector3.Zero, room, entities, 100, 1f);
            Assert.True(player.Position.X > 480 && player.Position.X < 500 - 10, "stopped before the wall");

            // A small angle off east pushes into the wall; the X part is blocked but the Z part
            // goes on, so Z grows by more than 5 while X stays short of the wall.
            player.MoveToDirection(0.3f, Vector3.Zero, room, entities, 30, 1f);
            Assert.True(player.Position.Z > Centre(10, 10).Z + 5, "slid along the wall");
            Assert.True(player.Position.X < 500 - 10);

            // A plain TDEntity two tiles north blocks the way, and -PiOver2 walks toward it along
            // -Z; the player must stop at least 49 units from its centre.
            entities.Add(new TDEntity { Position = Centre(10, 8) });
            player.Position = Centre(10, 10);
            player.MoveToDirection(-MathHelper.PiOver2, Vector3.Zero, room, entities, 100, 1f);
            Assert.True(player.Position.Z >= Centre(10, 8).Z + 50 - 1, "stopped at the monster's radius");
        }

        [Fact]
        public void ProjectilesExplodeOnWhatTheyHit()
        {
            var room = Room.GetDefaultRoom();
            room.GetTile(14, 10).TileType = TileBlockType.Wall;
            var player = PlayerAt(2, 2);
            var entities = new TDEntitiesManager(8);
            var monster = new TDEntity { EntityType = TDEntityType.Mob, MoveMode = TDEntityMoveMode.still, Position = Centre(12, 10) };
            // The spell starts two tiles west of the monster, and the monster is what it meets
            // first on its way east.
            var spell = new TDEntity { EntityType = TDEntityType.MagicalAttack, MoveMode = TDEntityMoveMode.ToDirection, Speed = 5, CombatRadius = 10, Solid = false, Position = Centre(10, 10) };
            spell.SetTag(new Spell { CastType = SpellCastType.Missile });
            entities.Add(monster);
            entities.Add(spell);

            // Stepping stops as soon as the spell starts exploding, with 30 steps as the upper
            // bound.
            for (int i = 0; i < 30 && !spell.IsExploding; i++)
                Step(spell, room, player, 1, entities);
            Assert.True(spell.IsExploding);
            // InteractEntity holds the index of what was hit, here the monster at 0.
            Assert.Equal(0, spell.InteractEntity);

            // Past the monster, a wall: a spell goes off with no target, another projectile is
            // removed and names its explosion for the game to spawn.
            monster.Trashed = true;
            // Clearing IsExploding lets the same spell fly on; the trashed monster is not hit, and
            // the wall at (14, 10) sets the spell off with -1.
            spell.IsExploding = false;
            for (int i = 0; i < 30 && !spell.IsExploding; i++)
                Step(spell, room, player, 1, entities);
            Assert.Equal(-1, spell.InteractEntity);

            var bolt = new TDEntity { EntityType = TDEntityType.EnemyProjectil, MoveMode = TDEntityMoveMode.ToDirection, Speed = 5, Position = Centre(13, 10), ExplosionEntityKey = "spider" };
            string[] spawned = null;
            for (int i = 0; i < 30 && spawned == null; i++)
                spawned = Step(bolt, room, player, 2, entities);
            Assert.Equal(new[] { "spider" }, spawned);
            Assert.True(bolt.Trashed);
        }

        [Fact]
        public void MonstersInReachAttackEveryAttackDelayFrames()
        {
            var room = Room.GetDefaultRoom();
            var player = PlayerAt(10, 10);
            // AttackDelay 5, with the monster one tile east of the player.
            var monster = new TDEntity { EntityType = TDEntityType.Mob, MoveMode = TDEntityMoveMode.Chase, AttackDelay = 5, Position = Centre(11, 10) };
            monster.InitializeStats(1);
            var entities = new TDEntitiesManager(8);
            entities.Add(monster);
            room.FloodSearch(10, 10);

            int attacks = 0;
            for (int i = 0; i < 20; i++)
            {
                Step(monster, room, player, 0, entities);
                // A step that attacks leaves LastDamage set, and the test counts those steps.
                if (monster.LastDamage != null)
                    attacks++;
            }
            // One attack every 5 frames over 20 frames gives 4.
            Assert.Equal(4, attacks);

            // A hit puts the next attack back by a full delay.
            monster.RelapseAttack();
            // After RelapseAttack, none of the next four steps attacks.
            for (int i = 0; i < 4; i++)
            {
                Step(monster, room, player, 0, entities);
                Assert.Null(monster.LastDamage);
            }
        }

        [Fact]
        public void TakingOutTheTrashKeepsIndexesPointingAtTheirEntities()
        {
            // Starting capacity 2 with 5 entities added, so the manager grows past it.
            var entities = new TDEntitiesManager(2);
            var dead = new TDEntity { Trashed = true };
            var target = new TDEntity();
            var item = new TDEntity();
            // bolt points at target, index 1; lost points at the dead entity, index 0.
            var bolt = new TDEntity { InteractEntity = 1 };
            var lost = new TDEntity { InteractEntity = 0 };
            entities.Add(dead);
            entities.Add(target);
            entities.Add(item);
            entities.Add(bolt);
            entities.Add(lost);
            entities.SelectedIndex = 2;

            // Removing entry 0 moves each later entity down one, target from 1 to 0 and item from
            // 2 to 1. Indexes held by entities and SelectedIndex move with them, and a pointer to
            // the removed entity becomes -1.
            entities.TakeOutTrash(false);

            Assert.Equal(4, entities.Count);
            Assert.Same(target, entities.Entities[bolt.InteractEntity]);
            Assert.Same(item, entities.Entities[entities.SelectedIndex]);
            Assert.Equal(-1, lost.InteractEntity);
        }

        [Fact]
        public void SavedEntitiesComeBackWithTheirItems()
        {
            var entities = new TDEntitiesManager(8);
            var item = new TDEntity { EntityType = TDEntityType.item, MoveMode = TDEntityMoveMode.still, Position = Centre(3, 4) };
            // The source key and carried package are what the reload must give back.
            item.SetSourceKey("item_potion");
            item.SetCarriedPackage(new InventoryItem { Name = "Potion", ItemKey = "item_potion" });
            entities.Add(item);
            entities.Add(new TDEntity { EntityType = TDEntityType.MagicalAttack });
            // Only the item should come back: the magical attack and the trashed hostile are
            // dropped.
            entities.Add(new TDEntity { EntityType = TDEntityType.Hostile, Trashed = true });

            // A GUID in the name keeps this file apart from any other run's.
            string path = "tdentitytests_" + Guid.NewGuid().ToString("N");
            entities.Save(path);
            var loaded = new TDEntitiesManager(8);
            loaded.Load(path);
            // Save stores the data under the path plus ".entities" in isolated storage, and that
            // is the file removed here.
            System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(path + ".entities");

            Assert.Equal(1, loaded.Count);
            Assert.Equal(TDEntityType.Item, loaded.Entities[0].EntityType);
            Assert.Equal(Centre(3, 4), loaded.Entities[0].Position);
            Assert.Equal("item_potion", loaded.Entities[0].GetSourceKey());
            Assert.Equal("Potion", loaded.Entities[0].GetCarriedPackage().Name);
        }
    }
}
