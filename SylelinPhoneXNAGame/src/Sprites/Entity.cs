/*
 * Runs one sprite per frame, either on a scrolling 800 by 480 screen or inside a tiled room.
 * Animate is the per-frame entry point: it advances the animation frame, then moves the entity
 * according to its MoveMode, then (outdoors only) recycles or flags it for removal at the screen
 * edges, and finally fires clones of its FireEntities templates. Moves inside a room are gated by
 * tile probes placed ahead of the entity and by distance tests against the occupants of its room
 * zone. Entities are meant to be prepared through Initialize or produced by Clone before
 * animating, because those calls capture the counters that Move and Fire later restore from.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.Display;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.RPG;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.Helpers;

namespace Sylelin.Phone.XNA.Game.Sprites
{
	/// <summary>
	/// Entity class, keeps all needed values and functions to animate sprites
	/// </summary>
	public class Entity : BasicSprite
	{
		/// <summary>
		/// Offset added to a parent's position by Initialize when a parent is passed.
		/// </summary>
		public Vector2 RelativeCenter = new Vector2();
		public bool DropShadow = false;
		public bool Hovering = false;
		public bool DynamicDepth = false;
		public string Text = String.Empty;
		public string Data = String.Empty;
		public string Name = null;
		public string Key = null;
		public string BaseTextureKey = null;
		public string CurrentTexture;

		public Vector2 Direction = new Vector2();
		/// <summary>
		/// Centre for the Circle modes; Vector2.Zero means not yet latched, so an entity sitting
		/// exactly at the origin re-latches on every frame.
		/// </summary>
		private Vector2 Origin = Vector2.Zero;
		
		public float Speed = 20f;
		/// <summary>
		/// Lowest speed that ChaseAndDesist will slow down to.
		/// </summary>
		public float FallBehind = 4f;
		/// <summary>
		/// Distance to main_reference below which ChaseAndDesist slows down and
		/// ChaseAndDesistProportional scales its speed.
		/// </summary>
		public float FallBehindDistance = 150f;
		/// <summary>
		/// LifeSpan in attempted frames asumming 60fps
		/// </summary>
		public float LifeSpan = float.MinValue;
		public Color TargetTint = Color.White;
		/// <summary>
		/// Amount added to Scale on each animation tick until DestinationScale is passed; 0 turns
		/// scaling off.
		/// </summary>
		public float ScaleFactor = 0.0f;
		public float AngleAdjust = 0.0f;
		/// <summary>
		/// Number of upcoming chase re-aims that point away from main_reference instead of toward
		/// it; set on zone collisions.
		/// </summary>
		private int InvertDirectionCounter = 0;
		public float DestinationScale = 1.0f;
		public float Depth = 1f;

		public bool ExplodesOnWalls = false;
		public bool DamagesOnContact = false;
		public float ExplosionDamage = 0f;
		public bool ExplodesOnContact = false;
		public bool IsExploding = false;

		public bool HittingSomething = false;
		public bool PlayerControlled = false;
		public bool ComputerControlled = false;
		public bool IsAMissile = false;
		public bool AutoReplace = false;
		public bool FullySpawned = true;

		/// <summary>
		/// 0 keeps the entity always active; otherwise movement, animation and firing pause while
		/// main_reference is farther away than this.
		/// </summary>
		public float ActivationRadius = 0;
		/// <summary>
		/// Position used by Fire for the no-firing-over-main_reference test; Animate copies
		/// Position into it unless NoCollision is set.
		/// </summary>
		public Vector2 CollisionSpot = new Vector2();
		public Vector2 Velocity = new Vector2();
		public float AlphaFactor = 1.0f;
		public Rectangle BoundingRect;
		/// <summary>
		/// Collision radius; when 0, MoveToPoint and Clone fill it in from Center.X.
		/// </summary>
		public float BoundingRadius = 0f;
		public bool RotateAspect = false;
		public AnimateMode AnimationMode;
		/// <summary>
		/// Ticks to wait between frames; AnimationDelayCount counts it down.
		/// </summary>
		public int AnimationDelay = 0;
		public int AnimationDelayCount = 0;
		public bool AutoAnimate = true;
		/// <summary>
		/// Divisor applied to the viewport scroll, giving parallax; it must not be 0.
		/// </summary>
		public float Distance = 1.0f;
		public bool Visible = true;
		public float Health = 1f;
		public int Score = 2;
		public float Power = 1f;
		public float AngleSpeed = 0f;
		/// <summary>
		/// Radius for the Circle modes, a countdown before ChaseAndExplode detonates, or the re-aim
		/// interval for the other chase modes.
		/// </summary>
		public float Hostility = 0;
		/// <summary>
		/// Copy of Hostility taken by Initialize; the chase modes reload Hostility from it after
		/// each re-aim.
		/// </summary>
		float HostilityCount = 0;
		public Entity Explosion = null;
		public Entity AltExplosion = null;
		public MoveMode MovementMode;
		public bool NoCollision = false;
		public bool OnlyMissileCollision = false;
		private bool ChaseStarted = false;
		public FlightPath[] FlightPathPoints;
		public int FlightPathIndex = 0;
		/// <summary>
		/// Current orbit angle for the Circle modes; for fired shots it is the half-width of the
		/// random spread.
		/// </summary>
		public float AngleThrottle = 0;
		public bool AutoFire = true;
		public Vector2 FireAngle = new Vector2();
		/// <summary>
		/// Countdown on a fire template; it shoots once the value read before decrementing is 0 or
		/// less.
		/// </summary>
		public int FireDelay = 0;
		/// <summary>
		/// Value FireDelay is reloaded with after each shot.
		/// </summary>
		public int FireDelayCounter = 0;
		public List<Entity> FireEntities = new List<Entity>();
		public EntitySounds Sounds= new EntitySounds();
		private TileEntity _hittingTile;
		/// <summary>
		/// Int32.MinValue means unlimited shots; otherwise MaxShots counts shots left and
		/// MaxShotsReset counts idle ticks before the magazine refills.
		/// </summary>
		public int MaxShots = Int32.MinValue, MaxShotsReset = Int32.MinValue;
		/// <summary>
		/// Starting values of MaxShots and MaxShotsReset, captured by InitCounters so that Fire can
		/// refill them.
		/// </summary>
		private int _maxShotsCounter = Int32.MinValue, _maxShotsResetCounter = Int32.MinValue;
		private TileEntity _Originator;
		public bool Trashed = false;
		/// <summary>
		/// ZoneId is the room zone the entity is registered in (-1 for none); PositionId is its
		/// occupant id inside that zone.
		/// </summary>
		public int ZoneId = -1, PositionId = -1000;
		/// <summary>
		/// Set when the entity should be removed, for example after leaving the play area or
		/// finishing a dying animation.
		/// </summary>
		public bool AutoTrashed = false;
		/// <summary>
		/// Distance to main_reference measured by Animate, only while ActivationRadius is non-zero.
		/// </summary>
		private float LastMainEntityDistance = 0;
		/// <summary>
		/// Probe points computed by MoveToPoint for the front and the two sides.
		/// </summary>
		public Vector2 LeftPoint = new Vector2(0f, 0f), RightPoint = new Vector2(0f, 0f), FrontPoint = new Vector2(0f, 0f);
		/// <summary>
		/// Scale divisor computed by ProjectToModel from the parent model's TargetDistance.
		/// </summary>
		private float _ratio = 1.0f;
		private Vector2 _projectedPosition = Vector2.Zero;
		/// <summary>
		/// Set by AddChild; while it is set, Move pins this entity to the parent's position and
		/// MoveToPoint skips collision checks.
		/// </summary>
		private Entity Parent = null;
		/// <summary>
		/// Children added through AddChild, marked by ExplodeChilds; Childs below is a separate
		/// array that Clone shares by reference.
		/// </summary>
		private List<Entity> InternalChilds = null;
		public ChildEntity[] Childs;
		private InventoryItem _carriedPackage;
		private TDEntity _parentModel = null;

		/// <summary>
		/// Instantiate a new entity class
		/// </summary>
		public Entity()
		{
		}

		/// <summary>
		/// Instantiate a new entity class
		/// </summary>
		public Entity(string basetexture)
		{
			// Both keys start out the same, so the first drawn texture is the base one.
			this.BaseTextureKey = this.CurrentTexture = basetexture;
		}

		/// <summary>
		/// Instantiate a new entity using angle to a base rotation set by it's name
		/// </summary>
		/// <param name="basetexture">Base texture key the sprite will use to rotate</param>
		/// <param name="angle">Current angle</param>
		/// <param name="tolerance">Angle step between frames</param>
		public Entity(string basetexture, float angle, float tolerance)
		{
			this.BaseTextureKey = basetexture;
			// The texture is picked from the angle, so BaseTextureKey must be set before this
			// call.
			this.UpdateToAngleFrame(angle, tolerance);
		}
		
		/// <summary>
		/// Records the tile entity credited with launching this entity.
		/// </summary>
		public void SetOriginator(TileEntity originator)
		{
			this._Originator = originator;
		}

		/// <summary>
		/// Originator of a missile entity
		/// </summary>
		/// <returns></returns>
		public TileEntity GetOriginator()
		{
			return this._Originator;
		}

		/// <summary>
		/// Animates the entity using the virewport, a number generator for bounce and fire angles and a reference to the main entity (player?)
		/// </summary>
		/// <param name="viewport"></param>
		/// <param name="random"></param>
		/// <param name="main_reference"></param>
		public List<Entity>Animate(ViewportManager viewport, Random random, Entity main_reference)
		{
			// The short overload runs as if outdoors (no room) and always allows shooting.
			return this.Animate(viewport, random, main_reference, null, true);
		}

		/// <summary>
		/// Order matters: the distance is measured first so that AnimateFrames, Move and Fire all
		/// see the same activation state, and CollisionSpot is refreshed after moving so that Fire
		/// tests the new position.
		/// </summary>
		public List<Entity> Animate(ViewportManager viewport, Random random, Entity main_reference, Room parentroom, bool shoot)
		{
			if ((main_reference != null) && (this.ActivationRadius != 0))
				this.LastMainEntityDistance = (main_reference.Position - this.Position).Length();
			this.AnimateFrames(main_reference);
			this.Move(viewport, random, main_reference, parentroom);
			if (parentroom == null) //outside
				this.CheckScreenView(viewport, random, parentroom);
			if (!NoCollision)
			{
				this.CollisionSpot.X = this.Position.X;
				this.CollisionSpot.Y = this.Position.Y;
			}
			if (shoot)
				return this.Fire(viewport, main_reference, (parentroom == null), random, parentroom);
			return null;
		}

		/// <summary>
		/// This method fires when called updating sprites position on the screen
		/// </summary>
		/// <param name="viewport"></param>
		/// <param name="main_reference"></param>
		/// <param name="keepinviewport">Whether the entity only fires while inside the screen</param>
		public List<Entity> Fire(ViewportManager viewport, Entity main_reference, bool keepinviewport, Random random, Room parentroom)
		{
			return this.Fire(viewport, main_reference, false, keepinviewport, random, parentroom);
		}

		/// <summary>
		/// This method fires when called updating sprites position on the screen
		/// </summary>
		/// <param name="viewport"></param>
		/// <param name="main_reference"></param>
		/// <param name="keepinviewport"></param>
		public List<Entity> Fire(ViewportManager viewport, Entity main_reference, bool friendly_fire, bool keepinviewport, Random random, Room currentroom)
		{
			// Fire gates are checked in order: autofire off, an occupied zone for missile-only
			// collision entities, activation radius, overlap with main_reference, and leaving the
			// 800 by 480 screen; any of them returns null.
			if (!AutoFire)
				return null;
			//----------------only missile collision case-------------
			if (this.OnlyMissileCollision && !this.CheckZonesCollision(currentroom, this.Position.X, this.Position.Y, random))
			{
				return null;
			}
			else
			{
				// A non-zero ActivationRadius with main_reference farther away suppresses firing.
				if (this.ActivationRadius != 0 && this.LastMainEntityDistance > this.ActivationRadius)
					return null;
				// Without friendly fire, nothing is fired while CollisionSpot lies within
				// main_reference's BoundingRadius of main_reference's CollisionSpot.
				if (!friendly_fire && ((main_reference != null) && (Vector2.Distance(this.CollisionSpot, main_reference.CollisionSpot) < main_reference.BoundingRadius)))
					return null; //do not fire over player
				if (keepinviewport)
					if (this.Position.X < 0 || this.Position.X > 800f || this.Position.Y < 0 || this.Position.Y > 480f)
						return null;
				// Each template in FireEntities keeps its own FireDelay, but MaxShots is shared by
				// all templates of this shooter.
				if (this.FireEntities.Count != 0)
				{
					List<Entity> fired_entities = new List<Entity>();
					foreach (Entity a in this.FireEntities)
					{
						// Post-decrement: with FireDelayCounter 2 the delay reads 2, 1, 0 and
						// fires on the third call, then reloads to 2. A shot skipped by the
						// MaxShots logic leaves FireDelay negative, so it fires as soon as
						// ammunition returns.
						if (a.FireDelay-- <= 0)
						{
							// Refill example: MaxShots 3 and MaxShotsReset 2 fire three shots;
							// then one eligible tick drops the reset to 1 and skips, the next
							// drops it to 0, both counters are restored to 3 and 2, and that tick
							// fires with MaxShots going to 2.
							if (this.MaxShots != Int32.MinValue)
							{
								if (this.MaxShots == 0)
								{
									if (this.MaxShotsReset != Int32.MinValue)
									{
										this.MaxShotsReset--;
										if (this.MaxShotsReset != 0)
											continue;
										else
										{
											this.MaxShots = this._maxShotsCounter;
											this.MaxShotsReset = this._maxShotsResetCounter;
										}
									}
									else
										continue;
								}
								this.MaxShots--;
							}
							// The template itself is moved and re-aimed before cloning, so each
							// clone carries the shooter's current position and angle.
							a.FireDelay = a.FireDelayCounter;
							// A non-zero AngleAdjust spawns the shot 30 units out at RenderAngle
							// minus AngleAdjust, rounded to whole units; with RenderAngle 0 and
							// AngleAdjust -1.5708 the offset is about (0, 30).
							if (a.AngleAdjust != 0)
							{
								float y = (this.Position.Y) + (int)Math.Round(30 * Math.Sin(this.RenderAngle - a.AngleAdjust));
								float x = (this.Position.X) + (int)Math.Round(30 * Math.Cos(this.RenderAngle - a.AngleAdjust));
								a.Position = new Vector2(x, y);
							}
							else
								a.Position = this.Position;
							a.AutoReplace = false;
							// The render angle comes from main_reference under friendly fire, from
							// the viewport angle plus Direction.X for most modes, or from this
							// shooter's velocity for the angle-direction modes.
							if (friendly_fire)
								a.RenderAngle = main_reference.RenderAngle;
							else if (viewport != null && a.MovementMode != MoveMode.RotationPulse && a.MovementMode != MoveMode.ToAngleDirection && a.MovementMode != MoveMode.ToAngleDirectionInverse)
								a.RenderAngle = viewport.Angle + a.Direction.X;
							else if (a.MovementMode == MoveMode.ToAngleDirection) //for missiles from this one to the point on last angle
								a.RenderAngle = GameMath.AngleRAD(this.Position, this.Position + this.Velocity);
							else if (a.MovementMode == MoveMode.ToAngleDirectionInverse) //for missiles from this one to the point on last angle
								a.RenderAngle = GameMath.AngleRAD(this.Position, this.Position - this.Velocity);

							// Uniform spread in the range minus to plus AngleThrottle; with
							// AngleThrottle 0.2 and NextDouble 0.25 the offset is 0.2 - 0.1 = 0.1.
							float random_angle = 0;
							if (a.AngleThrottle != 0)
								random_angle = (float)(a.AngleThrottle - random.NextDouble() * (a.AngleThrottle * 2));

							a.PlayerControlled = this.PlayerControlled;
							a.ComputerControlled = this.ComputerControlled;

							// Pulse fires a full ring in one go: with AngleSpeed 0.5 the angles 0,
							// 0.5 up to 6.0 give 13 clones, each moving outward at Speed.
							if (a.MovementMode == MoveMode.Pulse && a.AngleSpeed != 0)
							{
								for (float p = 0f; p <= 6.2; p += a.AngleSpeed)
								{
									a.Velocity.X = (float)Math.Cos(p) * a.Speed;
									a.Velocity.Y = (float)Math.Sin(p) * a.Speed;
									a.RenderAngle = GameMath.AngleRAD(a.Position, a.Position + a.Velocity);
									fired_entities.Add(a.Clone());
								}
							}
							else if (a.MovementMode == MoveMode.RotationPulse && a.AngleSpeed != 0)
							{
								// RotationPulse fires one shot per firing but advances the
								// template's angle by AngleSpeed each time, so successive shots
								// sweep around and wrap to 0 at 6.2 radians.
								a.Velocity.X = (float)Math.Cos(a.RenderAngle) * a.Speed;
								a.Velocity.Y = (float)Math.Sin(a.RenderAngle) * a.Speed;
								a.RenderAngle += a.AngleSpeed;
								Entity p = a.Clone();
								p.RenderAngle = GameMath.AngleRAD(a.Position, a.Position + a.Velocity);
								fired_entities.Add(p);
								if (a.RenderAngle >= 6.2) //360 degrees = 0 angle
									a.RenderAngle = 0.0f;
							}
							else if (a.MovementMode == MoveMode.ToInitialPointSalve && a.MaxShots != Int32.MinValue)
							{
								// A salvo adds the template's MaxShots identical clones; their
								// spread comes later, from Move's random angle for
								// ToInitialPointSalve.
								for (int p = a.MaxShots; p > 0; p--)
									fired_entities.Add(a.Clone());
							}
							else
							{
								// Each velocity component adds its own Direction offset, X from
								// Direction.X and Y from Direction.Y, to the base angle.
								if (a.MovementMode == MoveMode.ToDirection)
								{
									if (friendly_fire)
									{
										a.Velocity.X = (float)Math.Cos(RenderAngle + random_angle + a.Direction.X) * a.Speed;
										a.Velocity.Y = (float)Math.Sin(RenderAngle + random_angle + a.Direction.Y) * a.Speed;
									}
									else
									{
										a.Velocity.X = (float)Math.Cos(viewport.Angle + random_angle + a.Direction.X) * a.Speed;
										a.Velocity.Y = (float)Math.Sin(viewport.Angle + random_angle + a.Direction.Y) * a.Speed;
									}
								}
								// InLine shoots straight along this shooter's RenderAngle plus the
								// spread and turns the shot to match.
								if (a.MovementMode == MoveMode.InLine)
								{
									float shot_angle = RenderAngle + random_angle;
									a.RenderAngle = shot_angle;
									a.Velocity.X = (float)Math.Cos(shot_angle) * a.Speed;
									a.Velocity.Y = (float)Math.Sin(shot_angle) * a.Speed;
								}
								fired_entities.Add(a.Clone());
							}
						}
					}
					// Shots of a shooter placed in 3D space follow the same parent model, because
					// Clone does not copy it.
					if (this.IsFollowingAModel)
						foreach (Entity e in fired_entities)
						{
							e.SetParentModel(this._parentModel);
						}
					if (fired_entities.Count != 0)
						return fired_entities;
					return null;
				}
				else
					return null; //no fireable entities in chain
			}
		}

		/// <summary>
		/// Need to trash something? this method is better because it checks the boundaries for autocycling sprites
		/// </summary>
		private void CheckScreenView(ViewportManager viewport, Random random, Room parentroom)
		{
			// Path movers handle their own end of path in Move.
			if (this.MovementMode == MoveMode.Path)
				return;

			//check if sprite is moving pro in-game
			if ((this.Position.X > 0 && this.Position.Y > 0 && this.Position.X < 800f && this.Position.Y < 480f) || parentroom != null)
				if (!this.ChaseStarted)
				{
					if (this.MovementMode == MoveMode.RandomSpeedChase)
						this.Speed = random.Next(1, (int)this.Speed);
					// ChaseStarted is set the first time the entity is inside the 800 by 480
					// screen; RandomSpeedChase then draws a whole speed from 1 up to below the
					// configured Speed.
					this.ChaseStarted = true;
				}
			//check viewport for outside
			if (parentroom == null)
				if (this.Position.X < -2000f || this.Position.X > 2000f || this.Position.Y < -2000f || this.Position.Y > 2000f)
				{
					// Anything beyond 2000 units from the origin on either axis is flagged for
					// removal regardless of mode.
					this.AutoTrashed = true;
					return;
				}

			switch (this.MovementMode)
			{
				case MoveMode.AnyWhere:
					// AnyWhere entities are handled once they have left the screen after entering
					// it, or once they are past a wider margin (-200 to 1000 across, -100 to 580
					// down) even before entering.
					if ((this.ChaseStarted && (this.Position.X < 0 || this.Position.X > 800f || this.Position.Y < 0 || this.Position.Y > 480f)) || (this.Position.X > 1000f || this.Position.X < -200 || this.Position.Y > 580f || this.Position.Y < -100))
					{
						if (this.AutoReplace)
							this.MoveToRandomBound(random);
						else
							this.AutoTrashed = true;
					}
					break;
				case MoveMode.Chase:
				case MoveMode.ChaseAndExplode:
				case MoveMode.RandomSpeedChase:
				case MoveMode.ChaseAndDesist:
				case MoveMode.ToInitialPoint:
				case MoveMode.ToInitialPointSalve:
				case MoveMode.ChaseLoose:
					// Chase-type entities are only checked after entering the screen; leaving it
					// again either respawns them at a random edge at rest or flags them for
					// removal.
					if (this.ChaseStarted)
					{
						if (this.Position.X < 0 || this.Position.X > 800f || this.Position.Y < 0 || this.Position.Y > 480f)
						{
							if (this.AutoReplace)
							{
								this.MoveToRandomBound(random);
								this.Velocity.X = 0;
								this.Velocity.Y = 0;
							}
							else
								this.AutoTrashed = true;
						}
					}
					break;
				default:
					// Other modes wrap with the scroll: scrolling left with a BoundingRect width
					// of 64, an entity whose X drops below -64 is moved to ViewWidth + 64 or
					// flagged for removal.
					if (this.BoundingRadius == 0 || viewport == null)
						return;
					if (viewport.ScrollDirection.X != 0)
					{
						if (this.Position.X < -this.BoundingRect.Width && viewport.ScrollDirection.X < 0)
						{
							if (this.AutoReplace)
								this.Position.X = viewport.ViewWidth + this.BoundingRect.Width;
							else
								this.AutoTrashed = true;
						}
						if (this.Position.X > viewport.ViewWidth + this.BoundingRect.Width && viewport.ScrollDirection.X > 0f)
						{
							if (this.AutoReplace)
								this.Position.X = -this.BoundingRect.Width;
							else
								this.AutoTrashed = true;
						}
					}
					if (viewport.ScrollDirection.Y != 0)
					{
						if (this.Position.Y < -this.BoundingRect.Height && viewport.ScrollDirection.Y < 0)
						{
							if (this.AutoReplace)
								this.Position.Y = viewport.ViewHeight + this.BoundingRect.Height;
							else
								this.AutoTrashed = true;
						}
						if (this.Position.Y > viewport.ViewHeight + this.BoundingRect.Height && viewport.ScrollDirection.Y > 0f)
						{
							if (this.AutoReplace)
								this.Position.Y = -this.BoundingRect.Height;
							else
								this.AutoTrashed = true;
						}
					}
					break;
			}
		}

		/// <summary>
		/// Move the sprite accordingly to it's instructions and moving modes
		/// </summary>
		private void Move(ViewportManager viewport, Random random, Entity main_reference, Room currentroom)
		{
			// Working copies; every mode writes into these and the single MoveToPoint call at the
			// end commits them.
			float new_x = this.Position.X, new_y = this.Position.Y, angle = this.RenderAngle;
			float velocity_x = this.Velocity.X, velocity_y = this.Velocity.Y;

			// A child starts from its parent's position; in Chase mode its velocity acts as a
			// fixed offset from the parent.
			if (this.Parent != null)
			{
				new_x = this.Parent.Position.X;
				new_y = this.Parent.Position.Y;
				if (this.MovementMode == MoveMode.Chase)
				{
					new_x += Velocity.X;
					new_y += Velocity.Y;
				}
			}

			// Out of activation range the entity stays put, but its current position is still
			// committed through SetFinalPosition.
			if (this.ActivationRadius != 0 && this.LastMainEntityDistance > this.ActivationRadius)
			{
				this.SetFinalPosition(this.Position.X, this.Position.Y, this.Velocity.X, this.Velocity.Y, currentroom);
				return;
			}
			switch (this.MovementMode)
			{
				case MoveMode.Circle:
				case MoveMode.CircleAway:
					if (this.Origin == Vector2.Zero)
						this.Origin = this.Position;
					else
					{
						if (this.Parent != null)
							this.Origin = this.Parent.Position;
					}
					// Orbit position is Origin plus Hostility along AngleThrottle; with Hostility
					// 50 and AngleThrottle 0 the entity sits 50 units to the right of Origin.
					Vector2 v = new Vector2((float)(this.Hostility * Math.Cos(this.AngleThrottle)), (float)(this.Hostility * Math.Sin(this.AngleThrottle))) + this.Origin;
					new_x = v.X;
					new_y = v.Y;
					this.AngleThrottle += this.AngleSpeed;
					if (this.AngleThrottle > 6.3)
						this.AngleThrottle = 0.0f;

					angle = this.AngleThrottle;

					// CircleAway widens the radius by Speed each frame, turning the orbit into a
					// spiral.
					if (this.MovementMode == MoveMode.CircleAway)
						this.Hostility += this.Speed;
					break;
				case MoveMode.Path:
					// One path point per frame; an Angle of -1 keeps the previous angle.
					new_x = this.FlightPathPoints[this.FlightPathIndex].X;
					new_y = this.FlightPathPoints[this.FlightPathIndex].Y;
					if (this.FlightPathPoints[this.FlightPathIndex].Angle != -1)
						angle = this.FlightPathPoints[this.FlightPathIndex].Angle;
					this.FlightPathIndex++;
					// At the end the path restarts from index 0, and with AutoReplace set the
					// entity is also flagged for removal.
					if (this.FlightPathIndex == this.FlightPathPoints.Length)
					{
						this.FlightPathIndex = 0;
						if (this.AutoReplace)
							this.AutoTrashed = true;
					}
					break;
				case MoveMode.ToInitialPoint:
				case MoveMode.ToInitialPointSalve:
					
					if (!this.Trashed)
					{
						// Velocity is chosen only when it is zero, so the direction is fixed once
						// and then held.
						if (velocity_x == 0 && velocity_y == 0)
						{
							if (!this.IsAMissile)
								this.MoveToRandomBound(random);
							// The angle is taken from main_reference to this entity and the
							// velocity is subtracted below; main_reference and viewport must not
							// be null here.
							angle = GameMath.AngleRAD(main_reference.Position, Position);
							if (this.MovementMode == MoveMode.ToInitialPointSalve)
							{
								// Salvo shots get a random offset within plus or minus half of
								// AngleSpeed.
								angle += (float)random.NextDouble() * this.AngleSpeed - this.AngleSpeed / 2;
							}
							velocity_x = (float)Math.Cos(angle) * this.Speed;
							velocity_y = (float)Math.Sin(angle) * this.Speed;
						}
						new_x -= velocity_x;
						new_y -= velocity_y;
						// Scroll divided by Distance gives parallax: a scroll of 4 with Distance 2
						// moves the entity 2 units.
						new_x += viewport.ScrollDirection.X / this.Distance;
						new_y += viewport.ScrollDirection.Y / this.Distance;
					}
					break;
				case MoveMode.Chase:
				case MoveMode.ChaseAndExplode:
				case MoveMode.RandomSpeedChase:
				case MoveMode.ChaseAndDesist:
				case MoveMode.ChaseAndDesistProportional:
				case MoveMode.ChaseLoose:
					
					// Local speed for this frame; only ChaseAndDesist changes the Speed field
					// itself.
					float this_speed = this.Speed;

					//throttle speed down to catch up with viewport scroll speed
					if (this.MovementMode == MoveMode.ChaseAndDesist)
					{
						if (new_x > 0 && new_y > 0 && new_x < 800f && new_y < 480f)
						{
							// ChaseAndDesist loses one unit of Speed for each frame it spends on
							// screen within FallBehindDistance, never going below FallBehind; from
							// 20 with FallBehind 4 it reaches the floor after 16 such frames.
							if ((main_reference.Position - Position).Length() < this.FallBehindDistance)
							{
								this.Speed--;
								if (this.Speed < this.FallBehind)
									this.Speed = this.FallBehind;
							}
						}
					}
					else if (this.MovementMode == MoveMode.ChaseLoose)
					{
						// ChaseLoose turns by AngleSpeed per frame at half speed until it would
						// pass the target angle, then snaps to it at full speed; from 1.0 toward
						// 0.7 with AngleSpeed 0.2 it goes to 0.8, then snaps to 0.7.
						float target_angle = GameMath.AngleRAD(Position, main_reference.Position);
						angle = this.RenderAngle;
						if (angle != target_angle)
						{
							this_speed /= 2;
							if (angle > target_angle)
							{
								angle -= this.AngleSpeed;
								if (angle < target_angle)
								{
									angle = target_angle;
									this_speed = this.Speed;
								}
							}
							else if (angle < target_angle)
							{
								angle += this.AngleSpeed;
								if (angle > target_angle)
								{
									angle = target_angle;
									this_speed = this.Speed;
								}
							}
						}
					}
					else if (this.MovementMode == MoveMode.ChaseAndDesistProportional)
						if (new_x > 0 && new_y > 0 && new_x < 800f && new_y < 480f)
						{
							// Proportional slowdown: at distance 75 with FallBehindDistance 150
							// and Speed 20 the speed is 10.
							float distance = (main_reference.Position - Position).Length();
							if (distance < this.FallBehindDistance)
								this_speed = (distance / this.FallBehindDistance) * this.Speed;
							else
								this_speed = this.Speed;
						}
					if (!this.Trashed)
					{
						if (this.MovementMode == MoveMode.ChaseAndExplode)
						{
							// Post-decremented countdown: Hostility 3 steers toward main_reference
							// for three frames and sets IsExploding on the fourth.
							if (this.Hostility-- <= 0)
								this.IsExploding = true;
							else
								angle = GameMath.AngleRAD(Position, main_reference.Position);
						}
						else if (this.MovementMode != MoveMode.ChaseLoose)
						{
							// Other chase modes re-aim only when the countdown runs out, reloading
							// it from HostilityCount; between re-aims they keep the previous
							// RenderAngle.
							if (this.Hostility-- <= 0)
							{
								this.Hostility = this.HostilityCount;
								if (main_reference == null)
									angle = GameMath.AngleRAD(Position, Position);
								else
								{
									// After a zone collision, InvertDirectionCounter makes the
									// next few re-aims point away from main_reference.
									if (this.InvertDirectionCounter <= 0)
										angle = GameMath.AngleRAD(Position, main_reference.Position);
									else
									{
										angle = GameMath.AngleRAD(main_reference.Position, Position);
										this.InvertDirectionCounter--;
									}
								}
							}
						}
						//move
						if (this.Parent == null)
						{
							// Children skip this step, so their position stays pinned to the
							// parent.
							velocity_x = (float)Math.Cos(angle) * this_speed;
							velocity_y = (float)Math.Sin(angle) * this_speed;
							new_x += velocity_x;
							new_y += velocity_y;
							if (viewport != null)
							{
								new_x += viewport.ScrollDirection.X / this.Distance;
								new_y += viewport.ScrollDirection.Y / this.Distance;
							}
						}

						//test zone prior to moving, create new vector2 point, adjust new_x, new_y according to angle
						if (currentroom != null && !this.IsAMissile && !this.PlayerControlled)
						{
							// In a room, a computer-controlled walker that sees a blocked tile
							// ahead first tries a heading one Speed step sideways toward
							// main_reference at main_reference's height, then a heading at
							// main_reference's X with a vertical step; if both are blocked, the
							// original move is left for MoveToPoint to reject.
							Vector2 projected = ProjectToPoint(angle);
							if (!CheckPoint(projected, currentroom))
							{
								if (main_reference.Position.X > this.Position.X)
									angle = GameMath.AngleRAD(Position, new Vector2(Position.X + this.Speed, main_reference.Position.Y));
								else
									angle = GameMath.AngleRAD(Position, new Vector2(Position.X - this.Speed, main_reference.Position.Y));
								projected = ProjectToPoint(angle);
								if (!CheckPoint(projected, currentroom))
								{
									if (main_reference.Position.Y > this.Position.Y)
										angle = GameMath.AngleRAD(Position, new Vector2(main_reference.Position.X, Position.Y + this_speed));
									else
										angle = GameMath.AngleRAD(Position, new Vector2(main_reference.Position.X, Position.Y - this_speed));
									projected = ProjectToPoint(angle);
									if (CheckPoint(projected, currentroom))
									{
										velocity_x = (float)Math.Cos(angle) * this_speed;
										velocity_y = (float)Math.Sin(angle) * this_speed;
										new_x = this.Position.X + velocity_x;
										new_y = this.Position.Y + velocity_y;
									}
								}
								else
								{
									velocity_x = (float)Math.Cos(angle) * this_speed;
									velocity_y = (float)Math.Sin(angle) * this_speed;
									new_x = this.Position.X + velocity_x;
									new_y = this.Position.Y + velocity_y;
								}
							}
						}
					}
					break;
				case MoveMode.ToDirection:
				case MoveMode.BounceOnWalls:
				case MoveMode.BounceOnWallsRandom:
					// A random bounce velocity gets each component in the range 0 up to Speed with
					// a random sign, and Speed becomes the larger magnitude; with Speed 10 and
					// draws 0.3 and 0.8 the velocity is (±3, ±8) and Speed becomes 8.
					if (velocity_x == 0 && velocity_y == 0 && this.MovementMode == MoveMode.BounceOnWallsRandom)
					{
						velocity_x = (float)(random.NextDouble() * this.Speed);
						velocity_y = (float)(random.NextDouble() * this.Speed);
						if (random.Next(0, 2) == 0)
							velocity_x = -velocity_x;
						if (random.Next(0, 2) == 0)
							velocity_y = -velocity_y;
						if (Math.Abs(velocity_x) > Math.Abs(velocity_y))
							this.Speed = Math.Abs(velocity_x);
						else
							this.Speed = Math.Abs(velocity_y);
					}
					new_x += velocity_x;
					new_y += velocity_y;
					new_x += viewport.ScrollDirection.X / this.Distance;
					new_y += viewport.ScrollDirection.Y / this.Distance;
					// Face along the velocity.
					angle = GameMath.AngleRAD(new Vector2(new_x, new_y), new Vector2(new_x + velocity_x, new_y + velocity_y));
					break;
				case MoveMode.ToAngleDirection:
				case MoveMode.ToAngleDirectionInverse:
					// Moves Speed units along the current RenderAngle, ignoring the viewport
					// scroll.
					Vector2 pvec = this.ProjectDirection(angle);
					new_x += pvec.X;
					new_y += pvec.Y;
					break;
				default:
					// The default mode only moves missiles and computer-controlled entities;
					// player-controlled ones are moved from elsewhere through the public move
					// methods.
					if (this.IsAMissile || !this.PlayerControlled)
					{
						if (this.Parent != null)
						{
							new_x += velocity_x;
							new_y += velocity_y;
						}
						else
						{
							new_x += velocity_x;
							new_y += velocity_y;
							if (viewport != null)
							{
								new_x += viewport.ScrollDirection.X / this.Distance;
								new_y += viewport.ScrollDirection.Y / this.Distance;
							}
							if (currentroom == null)
							{
								// Outdoors, Health drains by 0.001 per frame while within 10 units
								// of the screen, and the entity is flagged for removal past 1500
								// across or 1000 down on either side.
								if ((new_x > -10 && new_x < 810f) && (new_y > -10 && new_y < 490f) && this.Health != 0)
									this.Health -= 0.001f;
								if (new_x > 1500f || new_x < -1500f || new_y > 1000f || new_y < -1000f)
									this.AutoTrashed = true;
							}
						}
					}
					break;
			}
			// A false result from MoveToPoint means the move was refused, which is recorded as
			// hitting something.
			this.HittingSomething = !this.MoveToPoint(new_x, new_y, velocity_x, velocity_y, angle, currentroom, main_reference, random, true);
			if (this.HittingSomething)
				if (this.MovementMode == MoveMode.BounceOnWalls || this.MovementMode == MoveMode.BounceOnWallsRandom)
				{
					// Bouncers flip each velocity component with even odds (either, both or
					// neither), keep the new velocity for the next frame and clear the hit flag.
					if (random.Next(0, 2) == 0)
						velocity_x = -velocity_x;
					if (random.Next(0, 2) == 0)
						velocity_y = -velocity_y;
					this.Velocity = new Vector2(velocity_x, velocity_y);
					this.HittingSomething = false;
				}
		}

		/// <summary>
		/// Move to a direction defined by a two component vector
		/// </summary>
		/// <param name="new_angle">Angle target in RAD units</param>
		/// <param name="currentroom">Whether a room is active, can be null</param>
		public bool MoveToDirection(float new_angle, Room currentroom, Random random)
		{
			return MoveToDirection(new_angle, currentroom, random, this.Speed, true);
		}

		/// <summary>
		/// Move to a direction defined by a two component vector
		/// </summary>
		/// <param name="new_angle">Angle target in RAD units</param>
		/// <param name="currentroom">Whether a room is active, can be null</param>
		/// <param name="firstrun">whether it's the first move after adjusting to collisions</param>
		public bool MoveToDirection(float new_angle, Room currentroom, Random random, bool firstrun)
		{
			return MoveToDirection(new_angle, currentroom, random, this.Speed, firstrun);
		}

		/// <summary>
		/// Move to a direction defined by a two component vector
		/// </summary>
		/// <param name="new_angle">Angle target in RAD units</param>
		/// <param name="currentroom">Whether a room is active, can be null</param>
		/// <param name="speed">Used to adjust move to point to variable speed</param>
		/// <param name="firstrun">whether it's the first move after adjusting to collisions</param>
		public bool MoveToDirection(float new_angle, Room currentroom, Random random, float speed, bool firstrun)
		{
			// Turns the angle into a velocity of the given speed and moves one step;
			// main_reference is not passed on.
			float new_velocity_x = (float)Math.Cos(new_angle) * speed;
			float new_velocity_y = (float)Math.Sin(new_angle) * speed;

			float new_x = this.Position.X + new_velocity_x;
			float new_y = this.Position.Y + new_velocity_y;
			return this.MoveToPoint(new_x, new_y, new_velocity_x, new_velocity_y, new_angle, currentroom, null, random, firstrun);
		}

		/// <summary>
		/// Move to an absolute point do not use for set pixels but for transversal motion
		/// </summary>
		/// <param name="addx">x amount to add</param>
		/// <param name="addy">y amount to add</param>
		/// <param name="new_angle">Angle target in RAD units</param>
		/// <param name="currentroom">Whether a room is active, can be null</param>
		public bool MoveToPointRelative(float addx, float addy, float new_angle, Room currentroom, Random random)
		{
			// Keeps the current velocity and only offsets the position.
			return this.MoveToPoint(this.Position.X + addx, this.Position.Y + addy, new_angle, currentroom, random, true);
		}

		/// <summary>
		/// Move to an absolute point do not use for set pixels but for transversal motion
		/// </summary>
		/// <param name="new_x">x amount to move, as position not velocity</param>
		/// <param name="new_y">y amount to move, as position not velocity</param>
		/// <param name="new_angle">Angle target in RAD units</param>
		/// <param name="currentroom">Whether a room is active, can be null</param>
		public bool MoveToPoint(float new_x, float new_y, float new_angle, Room currentroom, Random random, bool firstrun)
		{
			return this.MoveToPoint(new_x, new_y, this.Velocity.X, this.Velocity.Y, new_angle, currentroom, null, random, firstrun);
		}

		/// <summary>
		/// Move to an absolute point do not use for set pixels but for transversal motion
		/// </summary>
		/// <param name="new_x">x amount to move, as position not velocity</param>
		/// <param name="new_y">y amount to move, as position not velocity</param>
		/// <param name="new_velocity_x">x velocity to move</param>
		/// <param name="new_velocity_y">y velocity to move</param>
		/// <param name="new_angle">Angle target in RAD units</param>
		/// <param name="currentroom">Whether a room is active, can be null</param>
		/// <param name="main_reference">Main entity, can be null</param>
		public bool MoveToPoint(float new_x, float new_y, float new_velocity_x, float new_velocity_y, float new_angle, Room currentroom, Entity main_reference, Random random, bool firstrun)
		{
			// Only cycling sprites with RotateAspect turn to the move angle, and only on the first
			// attempt, so a sideways slide does not turn them.
			if (this.AnimationMode == AnimateMode.Cycle && this.RotateAspect)
				if (firstrun)
					this.RenderAngle = new_angle;
			

			// With no room, no collision or a parent, the move always succeeds without any checks.
			if (currentroom == null || this.NoCollision || this.Parent != null)
			{
				//Move, check position for trash
				this.Position = new Vector2(new_x, new_y);
				this.Velocity = new Vector2(new_velocity_x, new_velocity_y);
				return true;
			}
			else
			{
				if (this.BoundingRadius == 0)
					this.BoundingRadius = this.Center.X;
				// A stationary entity cannot probe ahead, so only zone occupants are checked.
				if (this.Speed == 0)
				{
					if (this.CheckZonesCollision(currentroom, new_x, new_y, random))
					{
						this.SetFinalPosition(new_x, new_y, new_velocity_x, new_velocity_y, currentroom);
						return true;
					}
					return false;
				}
				// Probe points: the front one reaches farther than Speed for non-missiles (see
				// ProjectToPoint), and the side ones reach Speed units out at plus and minus 1.5
				// radians.
				this.FrontPoint = ProjectToPoint(new_angle);
				this.LeftPoint = ProjectToPointSide(new_angle - 1.5F);
				this.RightPoint = ProjectToPointSide(new_angle + 1.5F);

				if (!this.CheckPoint(this.FrontPoint, currentroom))
				{
					// Only a player-controlled non-missile on its first attempt may slide; the
					// slide runs at half speed with firstrun false, so it cannot slide again.
					if (!firstrun || this.IsAMissile || !this.PlayerControlled)
						return false;
					// The tile recorded by the failed front probe decides this: a door stops
					// sliding entirely.
					if (this._hittingTile != null && this._hittingTile.TileType == TileBlockType.Door) //ignore doors when angling
						return false;
					//Try with the left point instead
					if (this.CheckPoint(this.LeftPoint, currentroom))
						return this.MoveToDirection(new_angle - 1.5F, currentroom, random, this.Speed / 2.0f, false);
					if (this.CheckPoint(this.RightPoint, currentroom))
						return this.MoveToDirection(new_angle + 1.5F, currentroom, random, this.Speed / 2.0f, false);
					return false;
				}
				else
				{
					// A clear front probe still requires a free spot among the zone occupants
					// before committing.
					if (this.IsAMissile || !this.PlayerControlled)
					{
						if (this.CheckZonesCollision(currentroom, new_x, new_y, random))
						{
							this.SetFinalPosition(new_x, new_y, new_velocity_x, new_velocity_y, currentroom);
							return true;
						}

						return false;
					}
					else
					{
						if (this.CheckZonesCollision(currentroom, new_x, new_y, random))
						{
							SetFinalPosition(new_x, new_y, new_velocity_x, new_velocity_y, currentroom);
							return true;
						}

						return false;
					}
				}
			}
		}

		/// <summary>
		/// Test if current entity collides with any other occupant of its zone
		/// </summary>
		/// <param name="currentroom">Room the entity's in</param>
		/// <param name="randomgenerator">number generator for direction inversion</param>
		/// <returns>true if the position is free, or if the player hits an enemy</returns>
		private bool CheckZonesCollision(Room currentroom, float new_x, float new_y, Random randomgenerator)
		{
			Vector2 v = new Vector2(new_x, new_y);
			// An entity that is not registered in any zone always finds its spot free.
			if (this.ZoneId != -1)
			{
				for (int a = 0; a < currentroom.Zones[this.ZoneId].Occupants.Length; a++)
				{
					// An occupant slot is skipped when it is empty (-1) or is this entity; items
					// only count against a player-controlled non-missile, and occupants flagged
					// for missiles only count only against missiles.
					if (currentroom.Zones[this.ZoneId].Occupants[a] != -1)
						if (currentroom.Zones[this.ZoneId].Occupants[a] != this.PositionId && (this.PlayerControlled && !this.IsAMissile || !currentroom.Zones[this.ZoneId].OccupantIsItem[a]) && !(currentroom.Zones[this.ZoneId].OccupantMissileOnlyCollision[a] && !this.IsAMissile))
						{
							float dist = (currentroom.Zones[this.ZoneId].OccupantsPos[a] - v).Length();
							// Overlap means the distance is within either radius, so the larger of
							// the two radii decides.
							if (dist <= this.BoundingRadius || dist <= currentroom.Zones[this.ZoneId].OccupantsRadius[a])
							{
								// Touching the occupant with id -1000 sets IsExploding for contact
								// exploders and still refuses the move; an entity whose own
								// PositionId is -1000 is let through instead.
								if (currentroom.Zones[this.ZoneId].Occupants[a] == -1000)
								{
									if (this.ExplodesOnContact)
										this.IsExploding = true;
								}
								else if (this.PositionId == -1000)
									return true; //if player hits enemy return true to notify hit to rooms
								// With non-negative ExplosionDamage, a draw of 61 to 99 out of 0
								// to 99 (39 in 100) makes the next 3 to 14 re-aims point away.
								if (this.ExplosionDamage >= 0)
									if (randomgenerator.Next(0, 100) > 60)
										this.InvertDirectionCounter = randomgenerator.Next(3, 15);
								// Only the first overlapping occupant is considered.
								return false;
							}
						}
				}
			}
			// No overlap found: the spot is free.
			return true;
		}

		/// <summary>
		/// Check tile against the currentroom.IsWall method and explode if this.ExplodesOnWalls
		/// </summary>
		/// <param name="point">Projected point from entity</param>
		/// <param name="currentroom">Room the entity's in</param>
		/// <returns></returns>
		private bool CheckPoint(Vector2 point, Room currentroom)
		{
			// Anything outside 0 to 3000 on either axis counts as blocked, even when a tile was
			// found.
			TileEntity c = currentroom.GetTileAtPosition(point.X, point.Y);
			if (point.X < 0.0f || point.Y < 0.0f || point.X > 3000f || point.Y > 3000f)
				return false;
			// Missiles fly over Nothing and Pit tiles; a missing tile counts as open for everyone.
			if (c != null)
				if (this.IsAMissile)
					if (c.TileType == TileBlockType.Nothing || c.TileType == TileBlockType.Pit)
						return true;
			if (c != null)
				if (c.TileType == TileBlockType.Nothing || c.TileType == TileBlockType.Door || c.TileType == TileBlockType.Wall || c.TileType == TileBlockType.Pit)
				{
					// A blocked non-missile with no zone yet is registered at its current
					// position, so it takes part in zone checks even if it never moves.
					if (!this.IsAMissile && this.ZoneId == -1)
						this.ZoneId = currentroom.UpdateOccupant(this.Position, this.PositionId, this.Position, this.BoundingRadius, this.OnlyMissileCollision, this.ExplodesOnContact && this.ExplosionDamage == 0);
					this._hittingTile = c;
					// Wall exploders detonate with zero damage and are flagged for removal on
					// their first blocked probe.
					if (this.ExplodesOnWalls)
					{
						this.ExplosionDamage = 0;
						this.AutoTrashed = true;
						this.IsExploding = true;
					}
					return false;
				}
			// Clear probes forget the last hit tile, so HittingTile reflects only the latest
			// probe.
			this._hittingTile = null;
			return true;
		}

		/// <summary>
		/// Update position and zones
		/// </summary>
		private void SetFinalPosition(float new_x, float new_y, float new_velocity_x, float new_velocity_y, Room currentroom)
		{
			// Missiles are never registered in zones; other entities are removed from their old
			// slot and registered again at the new position, which keeps the zone occupant data in
			// step with Position.
			if (!this.IsAMissile)
				currentroom.RemoveOccupant(this.ZoneId, this.PositionId);
			this.Position = new Vector2(new_x, new_y);
			this.Velocity = new Vector2(new_velocity_x, new_velocity_y);
			// The last argument is true for contact exploders with zero ExplosionDamage and for
			// SingleCycleAndInvisible sprites.
			if (!this.IsAMissile)
				this.ZoneId = currentroom.UpdateOccupant(this.Position, this.PositionId, this.Position, this.BoundingRadius, this.OnlyMissileCollision, ((this.ExplodesOnContact && this.ExplosionDamage == 0) || (this.AnimationMode == AnimateMode.SingleCycleAndInvisible)));
		}

		/// <summary>
		/// Vector of the current speed towards an angle
		/// </summary>
		/// <param name="angle">angle in RAD units</param>
		private Vector2 ProjectDirection(float angle)
		{
			// One step of Speed along the angle, as an offset rather than a point.
			return new Vector2((float)Math.Cos(angle) * Speed, (float)Math.Sin(angle) * Speed);
		}

		/// <summary>
		/// Projects the point in front of the entity used for collision checks
		/// </summary>
		/// <param name="adjust_angle">angle in RAD units</param>
		private Vector2 ProjectToPoint(float adjust_angle)
		{
			float x = 0, y = 0;
			// Probe distances: missiles look Speed / 1.5 ahead, computer-controlled walkers 2.5 ×
			// Speed and player-controlled walkers 1.5 × Speed; with Speed 20 at angle 0 that is
			// about 13.3, 50 and 30 units.
			if (!this.PlayerControlled)
				if (this.IsAMissile)
				{
					x = (float)Math.Cos(adjust_angle) * (this.Speed / 1.5f);
					y = (float)Math.Sin(adjust_angle) * (this.Speed / 1.5f);
				}
				else
				{
					x = (float)Math.Cos(adjust_angle) * (this.Speed * 2.5f);
					y = (float)Math.Sin(adjust_angle) * (this.Speed * 2.5f);
				}
			else
				if (this.IsAMissile)
				{
					x = (float)Math.Cos(adjust_angle) * (this.Speed / 1.5f);
					y = (float)Math.Sin(adjust_angle) * (this.Speed / 1.5f);
				}
				else
				{
					x = (float)Math.Cos(adjust_angle) * (this.Speed * 1.5f);
					y = (float)Math.Sin(adjust_angle) * (this.Speed * 1.5f);
				}

			return new Vector2(this.Position.X + x, this.Position.Y + y);
		}

		/// <summary>
		/// Projects a side point of the entity used for collision checks
		/// </summary>
		/// <param name="adjust_angle">angle in RAD units</param>
		private Vector2 ProjectToPointSide(float adjust_angle)
		{
			// Side probes sit exactly one Speed away.
			float x = (float)Math.Cos(adjust_angle) * this.Speed;
			float y = (float)Math.Sin(adjust_angle) * this.Speed;

			return new Vector2(this.Position.X + x, this.Position.Y + y);
		}

		/// <summary>
		/// Count Frames in default attempted speed
		/// </summary>
		public void AnimateFrames(Entity main_reference)
		{
			if (!string.IsNullOrEmpty(this.CurrentTexture))
			{
				// With a texture set, animation stops when AutoAnimate is off or main_reference is
				// beyond the activation radius; with ActivationRadius 0 the stored distance stays
				// 0, so that test never stops it.
				if (this.AutoAnimate == false || this.LastMainEntityDistance > this.ActivationRadius)
					return;
			}
			// A shooter that has used all its shots and has no refill shows its first frame and
			// stops animating, except in the two dying modes, which still play out.
			if (this.MaxShots == 0 && this.MaxShotsReset == Int32.MinValue)
			{
				if (AnimationMode != AnimateMode.SingleCycleAndDie && AnimationFrames != null)
					CurrentTexture = AnimationFrames[0];
				if (AnimationMode != AnimateMode.ScaleToSizeAndFadeAndDie && AnimationMode != AnimateMode.SingleCycleAndDie)
					return;
			}

			switch (this.AnimationMode)
			{
				case (AnimateMode.ReverseSingleCycle):
					// Frames change every AnimationDelay + 1 calls; with AnimationDelay 2 the
					// frame changes on every third call.
					if (this.AnimationDelayCount-- <= 0)
					{
						this.AnimationDelayCount = this.AnimationDelay;
						this.AnimationFrameIndex--;
						// Reverse playback stops at frame 0 and stays there.
						if (this.AnimationFrameIndex < 0)
							this.AnimationFrameIndex = 0;
					}
					if (this.AutoTrashed == false)
						this.CurrentTexture = this.AnimationFrames[this.AnimationFrameIndex];
					break;
				case (AnimateMode.SingleCycleAndInvisible):
					if (this.AnimationDelayCount-- <= 0)
					{
						this.AnimationDelayCount = this.AnimationDelay;
						this.AnimationFrameIndex++;
						if (this.AnimationFrameIndex == this.AnimationFrames.Length)
						{
							this.AnimationFrameIndex = 0;
							// At the end of each pass the sequence restarts and Visible toggles,
							// so the sprite alternates between a visible pass and a hidden one.
							this.Visible = !this.Visible;
						}
						if (this.AutoTrashed == false)
							this.CurrentTexture = this.AnimationFrames[this.AnimationFrameIndex];
					}
					break;
				case (AnimateMode.Cycle):
				case (AnimateMode.SingleCycle):
				case (AnimateMode.SingleCycleAndDie):
				case (AnimateMode.CycleAndRotate):
				case (AnimateMode.ScaleToSize):
				case (AnimateMode.ScaleToSizeAndDie):
				case (AnimateMode.ScaleToSizeAndFadeAndDie):
				case (AnimateMode.RotateToMain):
				case (AnimateMode.ScaleRotateFadeAndDie):
				case (AnimateMode.FadeAndDie):
					if (this.AnimationDelayCount-- <= 0)
					{
						this.AnimationDelayCount = this.AnimationDelay;
						this.AnimationFrameIndex++;
						// At the end, SingleCycleAndDie is flagged for removal (the texture is
						// then left unchanged), the cycling modes wrap to 0 and all others hold
						// their last frame.
						if (this.AnimationFrameIndex == this.AnimationFrames.Length)
						{
							if (AnimationMode == AnimateMode.SingleCycleAndDie)
								this.AutoTrashed = true;
							else
							{
								if (AnimationMode == AnimateMode.Cycle || AnimationMode == AnimateMode.CycleAndRotate)
									this.AnimationFrameIndex = 0;
								else
									this.AnimationFrameIndex--;
							}
						}
						if (this.AutoTrashed == false)
							this.CurrentTexture = this.AnimationFrames[this.AnimationFrameIndex];
					}
					// Scaling moves toward DestinationScale from either side, clamps on passing
					// it, and then flags the scale-and-die modes for removal.
					if (this.ScaleFactor != 0)
					{
						this.Scale += this.ScaleFactor;
						if ((this.Scale > this.DestinationScale && this.ScaleFactor > 0) || (this.Scale < this.DestinationScale && this.ScaleFactor < 0))
						{
							this.Scale = this.DestinationScale;
							if (this.AnimationMode == AnimateMode.ScaleToSizeAndDie || this.AnimationMode == AnimateMode.ScaleToSizeAndFadeAndDie || this.AnimationMode == AnimateMode.ScaleRotateFadeAndDie)
								this.AutoTrashed = true;
						}
					}
					// Fading subtracts AlphaFactor on every call, not only on frame changes; with
					// the default of 1.0 the sprite vanishes after one call.
					if (this.AnimationMode == AnimateMode.ScaleToSizeAndFadeAndDie || this.AnimationMode == AnimateMode.FadeAndDie || this.AnimationMode == AnimateMode.ScaleRotateFadeAndDie)
					{
						this.Alpha -= this.AlphaFactor;
						if (this.Alpha <= 0)
						{
							this.AutoTrashed = true;
							this.Alpha = 0.0f;
						}
					}
					// Spinning modes turn by AngleSpeed per call and wrap to 0 past 6.0 radians.
					if (this.AnimationMode == AnimateMode.CycleAndRotate || this.AnimationMode == AnimateMode.ScaleRotateFadeAndDie)
					{
						this.RenderAngle += this.AngleSpeed;
						if (this.RenderAngle > 6.0f)
							this.RenderAngle = 0;
					}
					// RotateToMain copies main_reference's facing exactly.
					if (this.AnimationMode == AnimateMode.RotateToMain && main_reference != null)
					{
						this.RenderAngle = main_reference.RenderAngle;
					}
					break;
			}
		}

		/// <summary>
		/// Treats the sprite as a circle whose radius is half its larger side times Scale; the
		/// halving is whole-number division, so a width of 65 gives 32 × Scale.
		/// </summary>
		public void CalculateBounds(Texture2D texture)
		{
			this.BoundingRect = new Rectangle(0, 0, texture.Width, texture.Height);
			//ignore the fact that it is a rectangle, ... and assume it is a circle
			if (texture.Width > texture.Height)
				this.BoundingRadius = (texture.Width / 2) * Scale;
			else
				this.BoundingRadius = (texture.Height / 2) * Scale;
		}

		public void UpdateToAngleFrame(float angle, float tolerance)
		{
			// Picks a frame suffix from the angle. Example: angle 1.0 with tolerance 0.25 gives 4
			// - 1 = 3, and any remainder past a whole step, or a negative index, raises it by one,
			// so angles above 0.75 up to 1.0 give 3.
			int frame = (int)(angle / tolerance) - 1;
			// A whole multiple of the tolerance, such as 1.0 with 0.25, leaves no remainder and
			// keeps the lower index.
			float remainder = angle % tolerance;
			if (remainder > 0 || frame < 0)
				frame++;
			// The index is appended as text to the base key.
			this.CurrentTexture = this.BaseTextureKey + frame;
		}

		public InventoryItem CarriedPackage
		{
			get
			{
				return this._carriedPackage;
			}
		}

		/// <summary>
		/// Replaces whatever package was held before; null clears it.
		/// </summary>
		public void SetCarriedPackage(InventoryItem item)
		{
			this._carriedPackage = item;
		}

		/// <summary>
		/// Tile that blocked the most recent failed probe, or null after a clear one.
		/// </summary>
		public TileEntity HittingTile
		{
			get
			{
				return this._hittingTile;
			}
		}

		/// <summary>
		/// Initializes with no parent, so RelativeCenter is not applied.
		/// </summary>
		public Entity Initialize(Random random)
		{
			return this.Initialize(random, null);
		}

		/// <summary>
		/// Set up entity
		/// </summary>
		/// <param name="random">number generator</param>
		public Entity Initialize(Random random, Entity parent)
		{
			//initialize entity
			this.CurrentTexture = this.BaseTextureKey;
			// Free-roaming and chasing entities start at a random screen edge.
			switch (this.MovementMode)
			{
				case (MoveMode.AnyWhere):
				case (MoveMode.Chase):
				case (MoveMode.ChaseAndDesist):
					this.MoveToRandomBound(random);
					break;
			}
			if (this.AnimationFrames != null)
				this.CurrentTexture = this.BaseTextureKey = this.AnimationFrames[0];
			// Placement is relative to the parent's current position only; this does not link the
			// two the way AddChild does.
			if (parent != null)
			{
				this.Position.X = parent.Position.X + RelativeCenter.X;
				this.Position.Y = parent.Position.Y + RelativeCenter.Y;
			}
			// Must run before chase movement, because re-aims reload Hostility from this copy.
			this.HostilityCount = this.Hostility;
			return this;
		}

		/// <summary>
		/// Respawns the entity 30 units outside a random edge of the 800 by 480 screen, heading
		/// inward at Speed, and clears ChaseStarted so that edge handling waits until it is back on
		/// screen. The crossing component is always positive, from 0.5 up to Speed / 2 + 0.5; with
		/// Speed 10 that is 0.5 to 5.5, so side entrants drift down and top or bottom entrants
		/// drift right.
		/// </summary>
		private void MoveToRandomBound(Random random)
		{
			this.ChaseStarted = false;
			this.Velocity.X = 0;
			this.Velocity.Y = 0;
			if (random.Next(0, 2) == 0)
			{
				//start by sides
				this.Position.Y = random.Next(0, 480);
				if (random.Next(0, 2) == 0)
				{
					this.Position.X = -30f;
					this.Velocity.X = this.Speed;
					this.Velocity.Y = (float)(random.NextDouble() * (this.Speed / 2)) + 0.5f;
				}
				else
				{
					this.Position.X = 830f;
					this.Velocity.X = -this.Speed;
					this.Velocity.Y = (float)(random.NextDouble() * (this.Speed / 2)) + 0.5f;
				}
			}
			else
			{
				//start from top or bottom
				this.Position.X = random.Next(0, 800);
				if (random.Next(0, 2) == 0)
				{
					this.Position.Y = -30f;
					this.Velocity.Y = this.Speed;
					this.Velocity.X = (float)(random.NextDouble() * (this.Speed / 2)) + 0.5f;
				}
				else
				{
					this.Position.Y = 510f;
					this.Velocity.Y = -this.Speed;
					this.Velocity.X = (float)(random.NextDouble() * (this.Speed / 2)) + 0.5f;
				}
			}
			// RotateAspect sprites face their new velocity.
			if (RotateAspect)
				this.RenderAngle = GameMath.AngleRAD(this.Position, this.Position + this.Velocity);

		}

		/// <summary>
		/// Screen position computed by the last ProjectToModel call.
		/// </summary>
		public Vector2 ProjectedPosition
		{
			get
			{
				return _projectedPosition;
			}
		}

		/// <summary>
		/// Set the parent model if embedded into 3d space
		/// </summary>
		/// <param name="parentmodel"></param>
		public void SetParentModel(TDEntity parentmodel)
		{
			this._parentModel = parentmodel;
		}

		/// <summary>
		/// Needs a parent model set first. The model's X and Z are projected at height 0; the ratio
		/// shrinks offsets with distance, so a TargetDistance of 128 gives a ratio of 2 and halves
		/// them. ToDirection sprites sit 320 / ratio above the projected point; others are offset
		/// by (Position.X - 400) / ratio and (Position.Y - 600) / ratio. The result is true when
		/// the projected depth is below 1.
		/// </summary>
		public bool ProjectToModel(GraphicsDevice device, TDEntity viewer, Matrix projection)
		{
			this._ratio = this._parentModel.TargetDistance / 64f;
			Vector3 proj = device.Viewport.Project(new Vector3(this._parentModel.Position.X, 0, this._parentModel.Position.Z), projection, viewer.View, Matrix.Identity);
			if (this.MovementMode == MoveMode.ToDirection)
				_projectedPosition = new Vector2(proj.X, proj.Y - 320f / this._ratio);
			else
				this._projectedPosition = new Vector2(proj.X - 400f / this._ratio + this.Position.X / this._ratio, proj.Y - 600f / this._ratio + this.Position.Y / this._ratio);
			return proj.Z < 1.0f;
		}

		/// <summary>
		/// True once SetParentModel has been given a model.
		/// </summary>
		public bool IsFollowingAModel
		{
			get
			{
				return (_parentModel != null);
			}
		}

		/// <summary>
		/// Scale divisor from the last ProjectToModel call.
		/// </summary>
		public float Ratio
		{
			get
			{
				return _ratio;
			}
		}

		/// <summary>
		/// Creates a new entity using the current as a base
		/// </summary>
		public Entity Clone(TDEntity parentmodel, Color bloodcolor)
		{
			Entity returned = this.Clone();
			returned.Tint = bloodcolor;
			returned.SetParentModel(parentmodel);
			return returned;
		}

		/// <summary>
		/// Like the two-argument version but also sets NoCollision on the copy.
		/// </summary>
		public Entity Clone(Entity parent, bool dynamicdepth, bool nocollision)
		{
			Entity returned = this.Clone();
			returned.Position = new Vector2(parent.Position.X, parent.Position.Y);
			returned.DynamicDepth = dynamicdepth;
			returned.NoCollision = nocollision;
			return returned;
		}

		/// <summary>
		/// Places the copy at the parent's current position without linking it to the parent.
		/// </summary>
		public Entity Clone(Entity parent, bool dynamicdepth)
		{
			Entity returned = this.Clone();
			returned.Position = new Vector2(parent.Position.X, parent.Position.Y);
			returned.DynamicDepth = dynamicdepth;
			return returned;
		}

		/// <summary>
		/// Creates a new entity using the current as a base
		/// </summary>
		public Entity Clone(float direction_x, float direction_y)
		{
			Entity returned = this.Clone();
			returned.Direction.X = direction_x;
			returned.Direction.Y = direction_y;
			return returned;
		}

		/// <summary>
		/// Creates a new entity using the current as a base
		/// </summary>
		public Entity Clone()
		{
			return this.Clone(true);
		}

		/// <summary>
		/// Creates a new entity using the current as a base
		/// </summary>
		public Entity Clone(bool autoaddboundingradius)
		{
			Entity returned = new Entity(this.BaseTextureKey);
			returned.LifeSpan = this.LifeSpan;
			returned.ExplodesOnWalls = this.ExplodesOnWalls;
			returned.MaxShots = this.MaxShots;
			returned.MaxShotsReset = this.MaxShotsReset;
			returned.ActivationRadius = this.ActivationRadius;
			returned.AngleThrottle = this.AngleThrottle;
			returned.Name = this.Name;
			returned.ExplosionDamage = this.ExplosionDamage;
			returned.DynamicDepth = this.DynamicDepth;
			returned.ExplodesOnContact = this.ExplodesOnContact;
			returned.DropShadow = this.DropShadow;
			returned.AngleAdjust = this.AngleAdjust;
			returned.Data = this.Data;
			returned.Hostility = this.Hostility;
			returned.CollisionSpot = this.CollisionSpot;
			returned.Direction = this.Direction;
			returned.PlayerControlled = this.PlayerControlled;
			returned.IsAMissile = this.IsAMissile;
			returned.ComputerControlled = this.ComputerControlled;
			returned.Position = this.Position;
			returned.Velocity = this.Velocity;
			returned.AutoReplace = this.AutoReplace;
			returned.BoundingRect = this.BoundingRect;
			returned.BoundingRadius = this.BoundingRadius;
			returned.Distance = this.Distance;
			returned.NoCollision = this.NoCollision;
			returned.OnlyMissileCollision = this.OnlyMissileCollision;
			returned.FireDelay = this.FireDelay;
			returned.FireDelayCounter = returned.FireDelay;
			returned.RotateAspect = this.RotateAspect;
			returned.RenderAngle = this.RenderAngle;
			returned.Center = this.Center;
			returned.AnimationDirection = this.AnimationDirection;
			returned.AnimationFrames = this.AnimationFrames;
			returned.AnimationMode = this.AnimationMode;
			returned.MovementMode = this.MovementMode;
			returned.AnimationDelay = this.AnimationDelay;
			returned.FlightPathPoints = this.FlightPathPoints;
			returned.RelativeCenter = this.RelativeCenter;
			returned.Health = this.Health;
			returned.Power = this.Power;
			returned.Speed = this.Speed;
			returned.AngleSpeed = this.AngleSpeed;
			returned.Score = this.Score;
			returned.FallBehind = this.FallBehind;
			returned.FallBehindDistance = this.FallBehindDistance;
			returned.Tint = this.Tint;
			returned.Scale = this.Scale;
			returned.ScaleFactor = this.ScaleFactor;
			returned.DestinationScale = this.DestinationScale;
			returned.AlphaFactor = this.AlphaFactor;
			returned.Alpha = this.Alpha;
			returned.Text = this.Text;
			returned.Depth = this.Depth;

			if (autoaddboundingradius && returned.BoundingRadius == 0)
				returned.BoundingRadius = returned.Center.X;
			if (this.Sounds != null)
				returned.Sounds = this.Sounds.Clone();
			if (this.Explosion != null)
				returned.Explosion = this.Explosion.Clone(autoaddboundingradius);
			if (this.AltExplosion != null)
				returned.AltExplosion = this.AltExplosion.Clone(autoaddboundingradius);
			if (this.FireEntities != null)
			{
				returned.FireEntities = new List<Entity>();
				foreach (Entity e in this.FireEntities)
					returned.FireEntities.Add(e.Clone(autoaddboundingradius));
			}
			returned.Childs = this.Childs;
			if (returned.AnimationFrames != null && returned.AnimationFrames.Length != 0)
				returned.CurrentTexture = returned.AnimationFrames[0];
			
			returned.InitCounters();
			return returned;
		}

		/// <summary>
		/// The refill values for MaxShots come from here, so only entities created through Clone
		/// can refill their magazine with their starting counts.
		/// </summary>
		private void InitCounters()
		{
			this._maxShotsCounter = this.MaxShots;
			this._maxShotsResetCounter = this.MaxShotsReset;
		}

		/// <summary>
		/// Marks every child added through AddChild, and their children in turn, as exploding; it
		/// does not touch Childs.
		/// </summary>
		public void ExplodeChilds()
		{
			if (this.InternalChilds == null)
				return;
			foreach (Entity e in this.InternalChilds)
			{
				e.IsExploding = true;
				e.ExplodeChilds();
			}
		}

		/// <summary>
		/// Links the child both ways: Move then pins it to this entity and MoveToPoint skips its
		/// collision checks.
		/// </summary>
		public void AddChild(Entity ent)
		{
			if (this.InternalChilds == null)
				this.InternalChilds = new List<Entity>();
			ent.Parent = this;
			this.InternalChilds.Add(ent);
		}

		/// <summary>
		/// Sets the scale and returns this entity so that calls can be chained.
		/// </summary>
		public Entity Resize(float scale)
		{
			Scale = scale;
			return this;
		}

		/// <summary>
		/// Subtracts the angle from the current facing, so positive values turn the other way from
		/// AngleSpeed, and returns this entity for chaining.
		/// </summary>
		public Entity Rotate(float angle)
		{
			RenderAngle -= angle;
			return this;
		}
	}
}
