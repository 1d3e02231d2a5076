using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.RPG;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// A 3D entity of the tile world: monster, NPC, item, projectile, effect or the player's own
    /// body and camera. Stock entities are read from XML and cloned into the world.
    /// </summary>
    /// <remarks>
    /// World X/Z: the tile at (x, y) has its centre at (x * 50 - 25, y * 50 - 25) and covers 25
    /// units around it, so a point belongs to the tile at GetTileAtPosition(X + 50, Z + 50).
    /// Direction d faces (cos d, sin d) on X/Z.
    /// </remarks>
    public class TDEntity
    {
        // Tile types the player and projectiles cannot enter. Pits (Damage) can be walked into.
        private const TileBlockType BLOCKING_TILES = TileBlockType.Wall | TileBlockType.Door | TileBlockType.ShutDoor |
            TileBlockType.Nothing | TileBlockType.WallTriggerOff | TileBlockType.WallTriggerOn |
            TileBlockType.AltarOff | TileBlockType.AltarOn | TileBlockType.Shop;
        // Monsters keep to the tiles the room's flood search goes through.
        private const TileBlockType MONSTER_TILES = TileBlockType.Floor | TileBlockType.OpenedDoor |
            TileBlockType.LevelEntrance | TileBlockType.LevelExit | TileBlockType.MessageTrigger | TileBlockType.SpawnPoint;

        private const float WALL_MARGIN = 12f;
        private const float FACING_DISTANCE = 35f;
        private const float FACING_ARC = 0.6f;
        private const float UNDERFOOT = 20f;
        private const float PICKUP_REACH = 60f;
        private const float TALK_MARGIN = 25f;
        private const float MELEE_MARGIN = 20f;
        private const float ATTACK_MARGIN = 10f;
        private const float FLY_HEIGHT = 50f;
        private const float VIEW_DISTANCE = 90f;
        private const int ACTION_FRAMES = 20;
        private const int DEATH_FRAMES = 20;
        private const float DEATH_FADE = 0.05f;

        #region Stock fields (entity XML)
        public TDEntityType EntityType;
        public TDEntityMoveMode MoveMode;
        public TDAnimationMode AnimationMode;
        /// <summary>
        /// Keyframe range of the skinned clip for each state, indexed by the state's value.
        /// </summary>
        public TDEntityAnimation[] Animations;
        public string ModelKey = string.Empty;
        public string SpecificTexture = string.Empty;
        public string ActorName = string.Empty;
        public Sound SpawnSound;
        public Sound AttackSound;
        public Sound DeathSound;
        public Sound MoveSound;
        public bool Solid = true;
        public Vector3 EmissiveColor = Vector3.Zero;
        public bool EmittingLight;
        public TDEntityLight Light0 = new TDEntityLight();
        public TDEntityLight Light1 = new TDEntityLight();
        public TDEntityLight Light2 = new TDEntityLight();
        public float CombatRadius = 25f;
        public float Speed = 1f;
        public float Alpha = 1f;
        public Color BloodColor = Color.Red;
        /// <summary>
        /// Height a clone is placed at.
        /// </summary>
        public float YAdjust;
        public Regen Health = new Regen();
        public CombatStats Stats = new CombatStats();
        /// <summary>
        /// Frames between two attacks.
        /// </summary>
        public int AttackDelay = 30;
        public float GoldValue;
        public float ExperienceGain;
        public string[] DroppableItems;
        public int[] DroppableChances;
        public string ExplosionEntityKey = string.Empty;
        #endregion

        #region World state
        public Vector3 Position = Vector3.Zero;
        public float Direction;
        public float CameraY;
        /// <summary>
        /// For the player, the NPC in front of it; for a projectile, what it hit: an entity
        /// index, -1 nothing, -2 the player, -3 the spot where its area or self spell goes off.
        /// </summary>
        public int InteractEntity = -1;
        public bool IsExploding;
        public bool Trashed;
        public TDAnimationState State = TDAnimationState.Idle;
        public List<SkillEffect> Effects = new List<SkillEffect>();
        /// <summary>
        /// Saved with the entity, so an item lying on a map keeps its item.
        /// </summary>
        public InventoryItem CarriedPackage;
        public string SourceKey = string.Empty;
        /// <summary>
        /// Position of the map tile a monster was spawned on, so that tile gets no new one while
        /// it lives.
        /// </summary>
        public Vector2 SpawnTile;
        /// <summary>
        /// The attack made on the player this frame, null on the others.
        /// </summary>
        [XmlIgnore]
        public Damage LastDamage;
        [XmlIgnore]
        public float TargetDistance;
        [XmlIgnore]
        public Model CurrentModel;
        [XmlIgnore]
        public Matrix Transform = Matrix.Identity;
        [XmlIgnore]
        public Matrix[] BonesMatrix;
        [XmlIgnore]
        public Matrix[] BonesTransform;
        [XmlIgnore]
        public Matrix View = Matrix.Identity;
        #endregion

        private object _tag;
        private AnimationPlayer _skinnedPlayer;
        private RigidAnimationPlayer _rigidPlayer;
        private TDAnimationState _shownState = TDAnimationState.None;
        private int _stateTimer;
        private int _attackCounter;
        private int _deathFrames;
        private bool _deathDone;
        private bool _hasWaypoint;
        private Vector3 _waypoint;

        public TDEntity()
        {
        }

        #region Keys, tag and package
        public string GetSourceKey()
        {
            return SourceKey;
        }

        public void SetSourceKey(string key)
        {
            SourceKey = key;
        }

        public object GetTag()
        {
            return _tag;
        }

        public void SetTag(object tag)
        {
            _tag = tag;
        }

        public InventoryItem GetCarriedPackage()
        {
            return CarriedPackage;
        }

        public void SetCarriedPackage(InventoryItem item)
        {
            CarriedPackage = item;
        }
        #endregion

        #region Cloning and stats
        /// <summary>
        /// A fresh copy of this stock entity standing at (position.X, YAdjust, position.Y) with a
        /// random facing. Health, stats, lights and sounds are its own; the model is resolved again
        /// on its first Update.
        /// </summary>
        public TDEntity Clone(Vector2 position, Random random, string sourcekey)
        {
            TDEntity clone = (TDEntity)MemberwiseClone();
            clone.Position = new Vector3(position.X, YAdjust, position.Y);
            clone.Direction = (float)(random.NextDouble() * 6.28);
            clone.SourceKey = sourcekey;
            clone.Health = new Regen() { Value = Health.Value, MaxValue = Health.MaxValue };
            clone.Stats = CopyStats(Stats);
            clone.Effects = new List<SkillEffect>();
            clone.Light0 = Light0.Clone();
            clone.Light1 = Light1.Clone();
            clone.Light2 = Light2.Clone();
            clone.SpawnSound = CloneSound(SpawnSound);
            clone.AttackSound = CloneSound(AttackSound);
            clone.DeathSound = CloneSound(DeathSound);
            clone.MoveSound = CloneSound(MoveSound);
            clone.State = TDAnimationState.Idle;
            clone.InteractEntity = -1;
            clone.IsExploding = false;
            clone.Trashed = false;
            clone.LastDamage = null;
            clone.CarriedPackage = null;
            clone._tag = null;
            clone.CurrentModel = null;
            clone.BonesMatrix = null;
            clone.BonesTransform = null;
            clone._skinnedPlayer = null;
            clone._rigidPlayer = null;
            clone._shownState = TDAnimationState.None;
            clone._stateTimer = 0;
            clone._attackCounter = AttackDelay;
            clone._deathFrames = 0;
            clone._deathDone = false;
            clone._hasWaypoint = false;
            clone.UpdateTransform();
            return clone;
        }

        private static Sound CloneSound(Sound sound)
        {
            return sound == null ? null : sound.Clone();
        }

        private static CombatStats CopyStats(CombatStats stats)
        {
            return new CombatStats()
            {
                Strength = stats.Strength,
                Stamina = stats.Stamina,
                Intelligence = stats.Intelligence,
                Dexterity = stats.Dexterity,
                Wisdom = stats.Wisdom,
                Spirit = stats.Spirit,
                CriticalStrike = stats.CriticalStrike,
                Dodge = stats.Dodge,
                Parry = stats.Parry,
                Armor = stats.Armor,
                PDamage = stats.PDamage,
                MDamage = stats.MDamage
            };
        }

        /// <summary>
        /// Sets stats and full health for a creature of the given level: 5 + level in every
        /// attribute, 1% critical strike, dodge and parry like a new hero, level in armor, 3 + 2 per
        /// level in damage (its blows have no weapon), and health 10 + 10 per level + 2 per
        /// Stamina. Calling it again resets them.
        /// </summary>
        public void InitializeStats(int level)
        {
            Stats = new CombatStats()
            {
                Strength = 5 + level,
                Stamina = 5 + level,
                Intelligence = 5 + level,
                Dexterity = 5 + level,
                Wisdom = 5 + level,
                Spirit = 5 + level,
                CriticalStrike = 1,
                Dodge = 1,
                Parry = 1,
                Armor = level,
                PDamage = 3 + (level * 2),
                MDamage = 3 + (level * 2)
            };

            Health.MaxValue = 10 + (level * 10) + (Stats.Stamina * 2);
            Health.Value = Health.MaxValue;
        }
        #endregion

        #region Tiles, view and facing
        public TileEntity GetWalkingTile(Room room)
        {
            return room.GetTileAtPosition(Position.X + 50f, Position.Z + 50f);
        }

        public TileEntity GetFacingTile(Room room)
        {
            return GetFacingTile(FACING_DISTANCE, room);
        }

        /// <summary>
        /// The tile under the point the given distance ahead.
        /// </summary>
        public TileEntity GetFacingTile(float distance, Room room)
        {
            return room.GetTileAtPosition(
                Position.X + (float)Math.Cos(Direction) * distance + 50f,
                Position.Z + (float)Math.Sin(Direction) * distance + 50f);
        }

        /// <summary>
        /// The camera of the player's entity: from Position towards the facing 90 units ahead, at
        /// height CameraY.
        /// </summary>
        public void UpdateView()
        {
            Vector3 target = new Vector3(
                Position.X + (float)Math.Cos(Direction) * VIEW_DISTANCE,
                CameraY,
                Position.Z + (float)Math.Sin(Direction) * VIEW_DISTANCE);

            View = Matrix.CreateLookAt(Position, target, Vector3.Up);
        }

        /// <summary>
        /// Same test as a tile's: out past maxdistance is hidden, within 75 units is always shown,
        /// and otherwise the entity must lie less than 0.95 radians off the viewer's facing.
        /// </summary>
        public bool IsInViewPort(Vector3 sourceposition, float sourcedirection, float maxdistance)
        {
            float distance = Vector3.Distance(sourceposition, Position);
            if (distance > maxdistance)
                return false;

            if (distance <= 75)
                return true;

            float arc = GameMath.ShortestArc(GameMath.PointToPointAngle3(sourceposition, Position), GameMath.FixAngle(sourcedirection));
            return (arc < 0.95f && arc > -0.95f);
        }

        public void FaceEntity(TDEntity target)
        {
            Direction = GameMath.PointToPointAngle3(Position, target.Position);
        }

        /// <summary>
        /// From the given place and facing, finds the nearest item to pick up (the manager's
        /// SelectedIndex) and the nearest NPC to talk to (this entity's InteractEntity); -1 when
        /// there is none.
        /// </summary>
        public void CheckFacingEntity(float direction, Vector3 position, TDEntitiesManager entities)
        {
            float bestItem = float.MaxValue;
            float bestNpc = float.MaxValue;
            entities.SelectedIndex = -1;
            InteractEntity = -1;

            for (int i = 0; i < entities.Count; i++)
            {
                TDEntity e = entities.Entities[i];
                float distance = XZDistance(position, e.Position);

                if (e.IsPickable() && distance < bestItem && IsInFront(position, direction, e.Position, PICKUP_REACH))
                {
                    bestItem = distance;
                    entities.SelectedIndex = i;
                }

                if (e.IsTalkable() && distance < bestNpc && IsInFront(position, direction, e.Position, CombatRadius + e.CombatRadius + TALK_MARGIN))
                {
                    bestNpc = distance;
                    InteractEntity = i;
                }
            }
        }

        /// <summary>
        /// Index of the nearest living monster (or entity of no side) within weapon reach in front
        /// of this entity, or -1.
        /// </summary>
        public int GetFacingEnemy(TDEntitiesManager entities)
        {
            int result = -1;
            float best = float.MaxValue;

            for (int i = 0; i < entities.Count; i++)
            {
                TDEntity e = entities.Entities[i];
                if (e.Trashed || e.State == TDAnimationState.Die || e.Health.Value <= 0)
                    continue;
                if (e.EntityType != TDEntityType.Enemy && e.EntityType != TDEntityType.FiringEnemy && e.EntityType != TDEntityType.None)
                    continue;

                float distance = XZDistance(Position, e.Position);
                if (distance < best && IsInFront(Position, Direction, e.Position, CombatRadius + e.CombatRadius + MELEE_MARGIN))
                {
                    best = distance;
                    result = i;
                }
            }

            return result;
        }

        private bool IsPickable()
        {
            return !Trashed && CarriedPackage != null;
        }

        private bool IsTalkable()
        {
            return !Trashed && State != TDAnimationState.Die && ActorName.Length != 0 &&
                (EntityType == TDEntityType.NPC || EntityType == TDEntityType.InteractiveNPC);
        }

        private bool IsFighter()
        {
            return EntityType == TDEntityType.Enemy || EntityType == TDEntityType.FiringEnemy;
        }

        private static bool IsInFront(Vector3 viewer, float direction, Vector3 target, float reach)
        {
            float distance = XZDistance(viewer, target);
            if (distance > reach)
                return false;
            if (distance < UNDERFOOT)
                return true;

            float arc = GameMath.ShortestArc(GameMath.PointToPointAngle3(viewer, target), GameMath.FixAngle(direction));
            return (arc < FACING_ARC && arc > -FACING_ARC);
        }

        private static float XZDistance(Vector3 a, Vector3 b)
        {
            return Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z));
        }
        #endregion

        #region Moving
        /// <summary>
        /// Moves the given number of steps of speed towards angle, plus drift each step. Walls and
        /// solid entities stop the move; a blocked step slides along X or Z alone. Refreshes the
        /// view, since this is how the player walks.
        /// </summary>
        public void MoveToDirection(float angle, Vector3 drift, Room room, TDEntitiesManager entities, int steps, float speed)
        {
            for (int i = 0; i < steps; i++)
            {
                Move((float)Math.Cos(angle) * speed + drift.X, (float)Math.Sin(angle) * speed + drift.Z, room, entities, null, ~BLOCKING_TILES);
            }

            UpdateView();
        }

        /// <summary>
        /// Puts the entity the given number of its own radii ahead, with no checks, so that a
        /// spawned spell starts clear of its caster.
        /// </summary>
        public void MoveForward(int steps)
        {
            Position.X += (float)Math.Cos(Direction) * CombatRadius * steps;
            Position.Z += (float)Math.Sin(Direction) * CombatRadius * steps;
            UpdateTransform();
        }

        private bool Move(float dx, float dz, Room room, TDEntitiesManager entities, TDEntity player, TileBlockType walkable)
        {
            return TryStep(dx, dz, room, entities, player, walkable) ||
                (dx != 0 && TryStep(dx, 0, room, entities, player, walkable)) ||
                (dz != 0 && TryStep(0, dz, room, entities, player, walkable));
        }

        private bool TryStep(float dx, float dz, Room room, TDEntitiesManager entities, TDEntity player, TileBlockType walkable)
        {
            Vector3 target = new Vector3(Position.X + dx, Position.Y, Position.Z + dz);

            if (!IsWalkable(room, target.X - WALL_MARGIN, target.Z - WALL_MARGIN, walkable) ||
                !IsWalkable(room, target.X + WALL_MARGIN, target.Z - WALL_MARGIN, walkable) ||
                !IsWalkable(room, target.X - WALL_MARGIN, target.Z + WALL_MARGIN, walkable) ||
                !IsWalkable(room, target.X + WALL_MARGIN, target.Z + WALL_MARGIN, walkable))
                return false;

            for (int i = 0; i < entities.Count; i++)
            {
                if (Blocks(entities.Entities[i], target))
                    return false;
            }

            if (player != null && Blocks(player, target))
                return false;

            Position = target;
            return true;
        }

        /// <summary>
        /// A solid entity blocks a step that ends inside both radii and nearer than before, so
        /// entities that overlap can still move apart.
        /// </summary>
        private bool Blocks(TDEntity other, Vector3 target)
        {
            if (other == this || other.Trashed || !other.Solid)
                return false;

            float next = XZDistance(target, other.Position);
            return next < CombatRadius + other.CombatRadius && next < XZDistance(Position, other.Position);
        }

        private static bool IsWalkable(Room room, float x, float z, TileBlockType walkable)
        {
            TileEntity tile = room.GetTileAtPosition(x + 50f, z + 50f);
            return tile != null && (tile.TileType & walkable) != 0;
        }

        /// <summary>
        /// One step of the chase. The room floods chase values out from the player's tile every
        /// frame; the entity walks to the centre of the neighbouring tile with the lowest value,
        /// so walls (never flooded) are walked around. Next to the player's tile it walks straight
        /// at the player. A tile the flood did not reach means the player is out of range.
        /// </summary>
        private bool Chase(Room room, TDEntity player, TDEntitiesManager entities)
        {
            TileEntity here = GetWalkingTile(room);
            if (here == null || here.TileChaseValue == int.MaxValue)
            {
                _hasWaypoint = false;
                return false;
            }

            if (_hasWaypoint && XZDistance(Position, _waypoint) <= Speed)
                _hasWaypoint = false;

            if (!_hasWaypoint && here.TileChaseValue > 1)
            {
                TileEntity next = GetChaseStep(room, here, entities.DiagonalMovement);
                if (next == null)
                    return false;

                _waypoint = new Vector3(next.Position.X - 25f, Position.Y, next.Position.Y - 25f);
                _hasWaypoint = true;
            }

            Direction = GameMath.PointToPointAngle3(Position, _hasWaypoint ? _waypoint : player.Position);
            return Move((float)Math.Cos(Direction) * Speed, (float)Math.Sin(Direction) * Speed, room, entities, player, MONSTER_TILES);
        }

        private static TileEntity GetChaseStep(Room room, TileEntity here, bool diagonal)
        {
            TileEntity best = null;
            int bestValue = here.TileChaseValue;

            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    int x = here.TileX + dx;
                    int y = here.TileY + dy;
                    if ((dx == 0 && dy == 0) || x < 0 || y < 0 || x >= 60 || y >= 60)
                        continue;

                    if (dx != 0 && dy != 0)
                    {
                        // A diagonal step may not cut the corner of a wall.
                        if (!diagonal ||
                            room.GetTile(here.TileX + dx, here.TileY).TileChaseValue == int.MaxValue ||
                            room.GetTile(here.TileX, here.TileY + dy).TileChaseValue == int.MaxValue)
                            continue;
                    }

                    TileEntity tile = room.GetTile(x, y);
                    if (tile.TileChaseValue < bestValue)
                    {
                        best = tile;
                        bestValue = tile.TileChaseValue;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Now and then picks a free neighbouring tile and walks to its centre.
        /// </summary>
        private bool Wander(Room room, TDEntity player, TDEntitiesManager entities, Random random)
        {
            if (_hasWaypoint && XZDistance(Position, _waypoint) <= Speed)
                _hasWaypoint = false;

            if (!_hasWaypoint)
            {
                if (random.Next(0, 60) != 0)
                    return false;

                TileEntity here = GetWalkingTile(room);
                if (here == null)
                    return false;

                int side = random.Next(0, 4);
                int x = here.TileX + (side == 0 ? -1 : side == 1 ? 1 : 0);
                int y = here.TileY + (side == 2 ? -1 : side == 3 ? 1 : 0);
                if (x < 0 || y < 0 || x >= 60 || y >= 60 || (room.GetTile(x, y).TileType & MONSTER_TILES) == 0)
                    return false;

                TileEntity next = room.GetTile(x, y);
                _waypoint = new Vector3(next.Position.X - 25f, Position.Y, next.Position.Y - 25f);
                _hasWaypoint = true;
            }

            Direction = GameMath.PointToPointAngle3(Position, _waypoint);
            if (!Move((float)Math.Cos(Direction) * Speed, (float)Math.Sin(Direction) * Speed, room, entities, player, MONSTER_TILES))
            {
                _hasWaypoint = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Straight ahead by Speed; false when a wall is in the way, and the entity stays put.
        /// </summary>
        private bool Fly(Room room)
        {
            float x = Position.X + (float)Math.Cos(Direction) * Speed;
            float z = Position.Z + (float)Math.Sin(Direction) * Speed;

            if (!IsWalkable(room, x, z, ~BLOCKING_TILES))
                return false;

            Position.X = x;
            Position.Z = z;
            return true;
        }
        #endregion

        #region Fighting
        /// <summary>
        /// Being hit puts the next attack back by a full AttackDelay.
        /// </summary>
        public void RelapseAttack()
        {
            _attackCounter = AttackDelay;
        }

        /// <summary>
        /// Spells that go off where they land: area and self spells.
        /// </summary>
        private bool IsSpreadSpell()
        {
            Spell spell = _tag as Spell;
            return spell != null && (spell.CastType == SpellCastType.Area || spell.CastType == SpellCastType.Self);
        }

        private void Explode(int target)
        {
            InteractEntity = target;
            IsExploding = true;
        }

        /// <summary>
        /// What a projectile or spell hits this frame. A hit marks it exploding with its target
        /// in InteractEntity. A projectile stopped by a wall is removed and gives back its
        /// explosion key, which the game spawns in its place.
        /// </summary>
        private string[] CheckHits(TDEntity player, int index, TDEntitiesManager entities, bool hitwall)
        {
            if (EntityType == TDEntityType.MagicalAttack && _tag is Spell && ((Spell)_tag).CastType == SpellCastType.Self)
            {
                Explode(-3);
                return null;
            }

            if (EntityType == TDEntityType.EnemyProjectil && XZDistance(Position, player.Position) < CombatRadius + player.CombatRadius)
            {
                Explode(-2);
                return null;
            }

            for (int i = 0; i < entities.Count; i++)
            {
                TDEntity e = entities.Entities[i];
                if (i == index || e.Trashed || !e.Solid || e.State == TDAnimationState.Die)
                    continue;
                if (EntityType == TDEntityType.EnemyProjectil && e.IsFighter())
                    continue;

                if (XZDistance(Position, e.Position) < CombatRadius + e.CombatRadius)
                {
                    Explode(IsSpreadSpell() ? -3 : i);
                    return null;
                }
            }

            if (!hitwall)
                return null;

            if (EntityType == TDEntityType.MagicalAttack)
            {
                Explode(IsSpreadSpell() ? -3 : -1);
                return null;
            }

            Trashed = true;
            if (ExplosionEntityKey.Length == 0)
                return null;

            return new string[] { ExplosionEntityKey };
        }
        #endregion

        #region Update
        /// <summary>
        /// One frame of the entity: model and animation, its move mode, attacks on the player,
        /// hits of projectiles, and whether the player faces it to talk or pick it up. Returns
        /// the key of an entity to spawn where a projectile ended, or null.
        /// </summary>
        public string[] Update(IAssetsManager manager, Room room, TDEntity player, Random random, GameTime gametime, int index, TDEntitiesManager entities, SoundManager soundmanager)
        {
            string[] result = null;
            LastDamage = null;

            if (CurrentModel == null && ModelKey.Length != 0 && manager.Models.ContainsKey(ModelKey))
                InitModel(manager.Models[ModelKey]);

            TargetDistance = Vector3.Distance(Position, player.Position);

            if (State != _shownState)
                StartState();

            if (IsTalkable() && IsInFront(player.Position, player.Direction, Position, CombatRadius + player.CombatRadius + TALK_MARGIN))
                player.InteractEntity = index;
            else if (player.InteractEntity == index)
                player.InteractEntity = -1;

            if (IsPickable() && IsInFront(player.Position, player.Direction, Position, PICKUP_REACH))
                entities.SelectedIndex = index;
            else if (entities.SelectedIndex == index)
                entities.SelectedIndex = -1;

            if (State == TDAnimationState.Die)
            {
                UpdateDeath();
            }
            else
            {
                bool moved = false;
                bool hitwall = false;

                if (_stateTimer > 0 && --_stateTimer == 0)
                    State = TDAnimationState.Idle;

                if (IsFighter() && Health.Value > 0 && XZDistance(Position, player.Position) <= CombatRadius + player.CombatRadius + ATTACK_MARGIN)
                {
                    FaceEntity(player);
                    if (--_attackCounter <= 0)
                    {
                        _attackCounter = AttackDelay;
                        LastDamage = Combat.PhysicalAttack(null, null, Stats, null, random);
                        State = TDAnimationState.Attack;
                        StartState();
                        if (AttackSound != null)
                            AttackSound.Play(soundmanager, TargetDistance);
                    }
                }
                else if (State != TDAnimationState.Attack && State != TDAnimationState.Suffer && State != TDAnimationState.Interacting)
                {
                    switch (MoveMode)
                    {
                        case TDEntityMoveMode.Chase:
                        case TDEntityMoveMode.SmartChase:
                            moved = Chase(room, player, entities);
                            break;
                        case TDEntityMoveMode.Wander:
                        case TDEntityMoveMode.WanderToKeys:
                            moved = Wander(room, player, entities, random);
                            break;
                        case TDEntityMoveMode.ToDirection:
                            moved = Fly(room);
                            hitwall = !moved;
                            break;
                        case TDEntityMoveMode.TargetFixed:
                            FaceEntity(player);
                            break;
                        case TDEntityMoveMode.FlyingUp:
                            Position.Y += Speed;
                            moved = true;
                            if (Position.Y > YAdjust + FLY_HEIGHT)
                                Trashed = true;
                            break;
                    }
                }

                if (EntityType == TDEntityType.PlayerProjectil || EntityType == TDEntityType.EnemyProjectil || EntityType == TDEntityType.MagicalAttack)
                    result = CheckHits(player, index, entities, hitwall);

                if (State == TDAnimationState.Idle || State == TDAnimationState.Walk || State == TDAnimationState.None)
                    State = moved ? TDAnimationState.Walk : TDAnimationState.Idle;

                if (moved && MoveSound != null)
                    MoveSound.Play(soundmanager, TargetDistance);
            }

            if (State != _shownState)
                StartState();

            Animate(gametime);
            UpdateTransform();

            return result;
        }

        /// <summary>
        /// The death animation plays once, then the body fades out and is removed.
        /// </summary>
        private void UpdateDeath()
        {
            Solid = false;

            if (!_deathDone)
            {
                if (_skinnedPlayer == null && ++_deathFrames >= DEATH_FRAMES)
                    _deathDone = true;
            }
            else
            {
                Alpha -= DEATH_FADE;
                if (Alpha <= 0)
                    Trashed = true;
            }
        }

        private void UpdateTransform()
        {
            Transform = Matrix.CreateRotationY(-Direction) * Matrix.CreateTranslation(Position);
        }
        #endregion

        #region Animation
        /// <summary>
        /// Bones at rest, then the model's animation: Cycle plays the first skinned clip through
        /// BonesMatrix; RigidLoop, RidigSingle and BonesChain play the rigid "Take 001" clip,
        /// BonesChain chaining the bones into BonesMatrix, the others into BonesTransform.
        /// </summary>
        private void InitModel(Model model)
        {
            CurrentModel = model;
            BonesTransform = new Matrix[model.Bones.Count];
            model.CopyAbsoluteBoneTransformsTo(BonesTransform);
            BonesMatrix = BonesTransform;

            SkinningData skinning = model.Tag as SkinningData;
            ModelData data = model.Tag as ModelData;

            if (AnimationMode == TDAnimationMode.Cycle && skinning != null)
            {
                foreach (AnimationClip clip in skinning.AnimationClips.Values)
                {
                    _skinnedPlayer = new AnimationPlayer(skinning);
                    _skinnedPlayer.StartClip(clip, false);
                    _shownState = TDAnimationState.None;
                    break;
                }
            }
            else if (data != null && data.ModelAnimationClips.ContainsKey("Take 001") &&
                (AnimationMode == TDAnimationMode.RigidLoop || AnimationMode == TDAnimationMode.RidigSingle || AnimationMode == TDAnimationMode.BonesChain))
            {
                Matrix[] pose = new Matrix[model.Bones.Count];
                if (AnimationMode == TDAnimationMode.BonesChain)
                {
                    model.CopyBoneTransformsTo(pose);
                    BonesMatrix = new Matrix[model.Bones.Count];
                }
                else
                {
                    model.CopyAbsoluteBoneTransformsTo(pose);
                }

                _rigidPlayer = new RigidAnimationPlayer(model.Bones.Count);
                _rigidPlayer.Completed += new EventHandler(OnRigidAnimationCompleted);
                _rigidPlayer.ParseClip(data.ModelAnimationClips["Take 001"], 1f, TimeSpan.Zero, pose, 1);
            }
        }

        /// <summary>
        /// RidigSingle plays its clip once: such entities are one-off effects and are removed when
        /// it ends. The other rigid modes loop.
        /// </summary>
        private void OnRigidAnimationCompleted(object sender, EventArgs e)
        {
            if (AnimationMode == TDAnimationMode.RidigSingle)
                Trashed = true;
            else
                _rigidPlayer.ResetClip(1);
        }

        /// <summary>
        /// Entering a state: attacks and suffering last a moment, and the skinned clip moves to
        /// the state's keyframe range.
        /// </summary>
        private void StartState()
        {
            _shownState = State;
            _stateTimer = (State == TDAnimationState.Attack || State == TDAnimationState.Suffer) ? ACTION_FRAMES : 0;

            if (_skinnedPlayer == null)
                return;

            int state = (int)State;
            TDEntityAnimation animation = (Animations != null && state < Animations.Length) ? Animations[state] : null;

            _skinnedPlayer.StartKeyFrame = animation == null ? 0 : animation.StartIndex;
            _skinnedPlayer.EndKeyFrame = animation == null ? _skinnedPlayer.CurrentClip.Keyframes.Count : animation.EndIndex;
            _skinnedPlayer.Tweening = animation == null ? 1f : animation.Tweening;
            _skinnedPlayer.CurrentKeyFrame = _skinnedPlayer.StartKeyFrame;
            _skinnedPlayer.GoToFrame();
            _skinnedPlayer.LoopIsDone = false;
        }

        private void Animate(GameTime gametime)
        {
            if (_skinnedPlayer != null)
            {
                if (State == TDAnimationState.Die && _deathDone)
                    return;

                _skinnedPlayer.Play(gametime.ElapsedGameTime, Matrix.Identity);
                BonesMatrix = _skinnedPlayer.GetSkinTransforms();

                if (State == TDAnimationState.Die && _skinnedPlayer.LoopIsDone)
                    _deathDone = true;
            }
            else if (_rigidPlayer != null)
            {
                _rigidPlayer.Update(gametime);
                Matrix[] bones = _rigidPlayer.GetBoneTransforms();

                if (AnimationMode == TDAnimationMode.BonesChain)
                {
                    for (int i = 0; i < bones.Length; i++)
                    {
                        ModelBone parent = CurrentModel.Bones[i].Parent;
                        BonesMatrix[i] = parent == null ? bones[i] : bones[i] * BonesMatrix[parent.Index];
                    }
                }
                else
                {
                    BonesTransform = bones;
                }
            }
        }
        #endregion
    }
}
