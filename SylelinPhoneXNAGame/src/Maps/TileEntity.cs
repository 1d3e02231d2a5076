/*
 * Models one map tile of a 3D room: its block type, group keys, lights, frame-based texture
 * animation, and a model that is loaded on first use with an optional rigid bone animation.
 * UpdateMatrices places the tile and links it to its Room. It must run before the first Animate3D,
 * which loads the model, derives wide-tile corners from V3Position and then advances the clip on
 * every call. When a clip completes, the tile raises OnAnimationIsOver and flips its TileType.
 * Trigger types then set Animated on each Room tile whose TileKey contains their TargetKey, so
 * those tiles flip in turn when their own clips finish. IsInViewPort tests distance and facing
 * against the stored positions.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sylelin.Phone.XNA.Game;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;
using Sylelin.Phone.XNA.Game.Modelling;

namespace Sylelin.Phone.XNA.Game.Maps
{
    public class TileEntity
    {
        /// <summary>
        /// Receives animation frames instead of CurrentTexture when AnimateOnShadow is set.
        /// </summary>
        public string ShadowTexture = string.Empty;
        public string CurrentTexture = string.Empty;
        public TileBlockType TileType = TileBlockType.Floor;
        /// <summary>
        /// Group membership key: OperateGroup fires this tile when its TileKey contains the group
        /// key being operated. A non-empty key also changes the state that OpenedDoor and
        /// WallTriggerOff turn into in OperateTile.
        /// </summary>
        public string TileKey = string.Empty;
        /// <summary>
        /// Group key that trigger tiles pass to OperateGroup when they flip.
        /// </summary>
        public string TargetKey = string.Empty;
        public string SpawnKey = string.Empty;
        public string OperatorKey = string.Empty;
        public string MessageKey = string.Empty;
        public bool FireOnce = true;

        public TDEntityLight Light0 = new TDEntityLight();
        public TDEntityLight Light1 = new TDEntityLight();
        public TDEntityLight Light2 = new TDEntityLight();

        public Vector3 V3Position = Vector3.Zero;
        /// <summary>
        /// Far corners of a wide tile, filled once by Animate3D. If V3Position2 stays at zero,
        /// IsInViewPort treats the tile as a single cell.
        /// </summary>
        public Vector3 V3Position2 = Vector3.Zero;
        public Vector3 V3Position3 = Vector3.Zero;
        public Vector3 V3Position4 = Vector3.Zero;

        public Matrix PositionMatrix = Matrix.Identity;

        /// <summary>
        /// specific model key for animated items and others
        /// </summary>
        public string SpecificModel = string.Empty;
        public Vector3 Direction = Vector3.Zero;

        /// <summary>
        /// Key into the assets manager's model table; a "_wx" segment in it marks a wide tile and
        /// carries its cell counts.
        /// </summary>
        public string RuntimeModel = string.Empty;

        public Rectangle BoundingRect = Rectangle.Empty;

        // editor properties
        public Vector2 Position = new Vector2(-1000, -1000);
        /// <summary>
        /// Starts on the -1000 marker value, which the Origin getter replaces with zero on first
        /// read.
        /// </summary>
        private Vector2 _origin = new Vector2(-1000, -1000);
        public Vector2 Origin
        {
            get
            {
                if (_origin.X == -1000)
                {
                    _origin = new Vector2(0, 0);
                }

                return _origin;
            }
        }

        public event EventHandler OnAnimationIsOver;
        /// <summary>
        /// Called once per update. The first call does the one-time loading, and later calls only
        /// advance the clip while Animated is set and clear the light flags.
        /// </summary>
        public void Animate3D(IAssetsManager manager, GameTime gametime)
        {
            if (ModelInstance == null)
            {
                // Transformations starts as the model's absolute bone pose and is replaced by the
                // player's bone transforms while the clip runs.
                ModelInstance = manager.Models[RuntimeModel];

                Transformations = new Matrix[ModelInstance.Bones.Count];
                ModelInstance.CopyAbsoluteBoneTransformsTo(Transformations);

                // load animations
                if (ModelInstance.Tag != null && ((ModelData)ModelInstance.Tag).ModelAnimationClips.Count > 0)
                {
                    AnimationPlayer = new RigidAnimationPlayer(ModelInstance.Bones.Count);
                    // Completion of the clip drives OperateTile through OnTileAnimationCompleted.
                    AnimationPlayer.Completed += new EventHandler(OnTileAnimationCompleted);

                    var pose = new Matrix[ModelInstance.Bones.Count];
                    ModelInstance.CopyAbsoluteBoneTransformsTo(pose);

                    // Only the clip named "Take 001" is read, together with the freshly copied
                    // absolute pose.
                    AnimationPlayer.ParseClip(((ModelData)ModelInstance.Tag).ModelAnimationClips["Take 001"], 1f, TimeSpan.Zero, pose, 1);                    
                }

                // set coherent light vectors
                if (RuntimeModel.IndexOf("_wx") != -1)
                {
                    // we have a wide tile
                    var widthpart = RuntimeModel.Substring(RuntimeModel.IndexOf("_wx") + 1).Replace("wx", string.Empty);
                    // A name holding "_wx2_wy3" leaves "2_3" here, giving wx=2 and wy=3, so
                    // the far corner is 50 along X and 75 along Z at 25 units per cell.
                    widthpart = widthpart.Replace("wy", string.Empty);

                    var wx = int.Parse(widthpart.Substring(0, widthpart.IndexOf("_")));
                    var wy = int.Parse(widthpart.Substring(widthpart.IndexOf("_") + 1));

                    // The corners follow from V3Position at the same height: one along X, the
                    // diagonally opposite one along X and Z, and one along Z.
                    V3Position2 = new Vector3(V3Position.X + wx * 25, V3Position.Y, V3Position.Z);
                    V3Position3 = new Vector3(V3Position.X + wx * 25, V3Position.Y, V3Position.Z + wy * 25);
                    V3Position4 = new Vector3(V3Position.X, V3Position.Y, V3Position.Z + wy * 25);
                }
            }

            // AnimationPlayer stays null for models without clips, so such tiles never advance a
            // clip here.
            if (Animated && AnimationPlayer != null)
            {
                AnimationPlayer.Update(gametime);
                Transformations = AnimationPlayer.GetBoneTransforms();
            }

            // These flags and IsBaseEmitter are cleared on every call, so a value set before
            // Animate3D does not survive it.
            Light0.IsLit = false;
            Light1.IsLit = false;
            Light2.IsLit = false;
            IsBaseEmitter = false;
        }

        /// <summary>
        /// Raises OnAnimationIsOver before OperateTile, so handlers still see the tile's TileType
        /// from before the flip.
        /// </summary>
        void OnTileAnimationCompleted(object sender, EventArgs e)
        {
            if (OnAnimationIsOver != null)
            {
                OnAnimationIsOver(this, null);
            }
            // do the actual animation =)
            OperateTile(this);
        }

        /// <summary>
        /// Handles only open doors and wall triggers that are on. It makes sure the model is
        /// loaded, runs one update between clip resets with 1 and then -1, and stores the resulting
        /// bone pose with Animated cleared. TileType is left unchanged.
        /// </summary>
        public void ReverseOperateTile(IAssetsManager manager, GameTime time)
        {
            if (TileType == TileBlockType.OpenedDoor || TileType == TileBlockType.WallTriggerOn)
            {
                Animate3D(manager, time);
                this.AnimationPlayer.ResetClip(1);
                this.AnimationPlayer.Update(time);
                this.AnimationPlayer.ResetClip(-1);

                Transformations = AnimationPlayer.GetBoneTransforms();
                Animated = false;
            }
        }

        /// <summary>
        /// State machine for a finished clip. Floor and Pit swap, and Door and ShutDoor both open.
        /// OpenedDoor closes to ShutDoor when TileKey is set and to Door otherwise. The four
        /// trigger types toggle and operate their TargetKey group. Every handled case clears
        /// Animated, and other types pass through unchanged. Changes toward pit, open or on reset
        /// the clip with -1, and changes back reset it with 1.
        /// </summary>
        void OperateTile(TileEntity tile)
        {
            Parent.LastFloodX = -1;
            switch (tile.TileType)
            {
                case TileBlockType.Floor:
                    tile.TileType = TileBlockType.Pit;
                    tile.AnimationPlayer.ResetClip(-1);
                    tile.Animated = false;
                    break;
                case TileBlockType.Pit:
                    tile.TileType = TileBlockType.Floor;
                    tile.AnimationPlayer.ResetClip(1);
                    tile.Animated = false;
                    break;
                case TileBlockType.Door:
                    tile.TileType = TileBlockType.OpenedDoor;
                    tile.AnimationPlayer.ResetClip(-1);
                    tile.Animated = false;
                    break;
                case TileBlockType.ShutDoor:
                    tile.TileType = TileBlockType.OpenedDoor;
                    tile.AnimationPlayer.ResetClip(-1);
                    tile.Animated = false;
                    break;
                case TileBlockType.OpenedDoor:
                    if (!string.IsNullOrEmpty(tile.TileKey))
                    {
                        tile.TileType = TileBlockType.ShutDoor;
                    }
                    else
                    {
                        tile.TileType = TileBlockType.Door;
                    }
                    tile.AnimationPlayer.ResetClip(1);
                    tile.Animated = false;
                    break;
                case TileBlockType.TriggerOff:
                    tile.TileType = TileBlockType.TriggerOn;
                    tile.AnimationPlayer.ResetClip(-1);
                    tile.Animated = false;
                    OperateGroup(tile.TargetKey);
                    break;
                case TileBlockType.WallTriggerOff:
                    if (tile.TileKey.Length > 0)
                    {
                        tile.TileType = TileBlockType.Floor;
                    }
                    else
                    {
                        tile.TileType = TileBlockType.WallTriggerOn;
                    }
                    tile.AnimationPlayer.ResetClip(-1);
                    tile.Animated = false;
                    OperateGroup(tile.TargetKey);
                    break;
                case TileBlockType.TriggerOn:
                    tile.TileType = TileBlockType.TriggerOff;
                    tile.AnimationPlayer.ResetClip(1);
                    tile.Animated = false;
                    OperateGroup(tile.TargetKey);
                    break;
                case TileBlockType.WallTriggerOn:
                    tile.TileType = TileBlockType.WallTriggerOff;
                    tile.AnimationPlayer.ResetClip(1);
                    tile.Animated = false;
                    OperateGroup(tile.TargetKey);
                    break;
            }
        }

        /// <summary>
        /// Matches by substring, so a group key "gate" also fires tiles keyed "gate2". Each match
        /// gets a sound request and is set Animated, which leads to its own OperateTile once its
        /// clip completes.
        /// </summary>
        void OperateGroup(string groupkey)
        {
            // Tiles never passed to UpdateMatrices have no Parent, so no group is operated for
            // them.
            if (Parent == null)
            {
                return;
            }


            for (int i = 0; i < Parent.Tiles.Length; i++)
            {
                if (Parent.Tiles[i].TileKey.IndexOf(groupkey) != -1)
                {
                    Parent.FireSoundRequired(Parent.Tiles[i]);
                    Parent.Tiles[i].Animated = true;
                }
            }
        }

        /// <summary>
        /// Frame-based texture animation with a countdown per call. With AnimationDelay 3 a new
        /// frame appears every third call, and wrapping past the last frame back to 0 raises
        /// OnAnimationIsOver.
        /// </summary>
        public void Animate()
        {

            if (!Animated)
            {
                // While idle, the current frame is applied to CurrentTexture again, even when
                // AnimateOnShadow is set.
                CurrentTexture = AnimationFrames[AnimationFrameIndex];
                return;
            }
            else
            {
                // An empty CurrentTexture marks a fresh start: frame 0 is shown and the countdown
                // begins without advancing on this call.
                if (CurrentTexture.Length == 0)
                {
                    CurrentTexture = AnimationFrames[0];
                    AnimationFrameIndex = 0;
                    AnimationLocalDelay = AnimationDelay;
                    return;
                }
            }

            AnimationLocalDelay--;
            if (AnimationLocalDelay <= 0)
            {
                AnimationFrameIndex++;
                if (AnimationFrameIndex == AnimationFrames.Length)
                {
                    AnimationFrameIndex = 0;
                    if (OnAnimationIsOver != null)
                    {
                        OnAnimationIsOver(this, null);
                    }
                }
                AnimationLocalDelay = AnimationDelay;
                if (AnimateOnShadow)
                {
                    ShadowTexture = AnimationFrames[AnimationFrameIndex];
                }
                else
                {
                    CurrentTexture = AnimationFrames[AnimationFrameIndex];
                }
            }
        }

        /// <summary>
        /// Only the frame index resets; the delay countdown keeps its value.
        /// </summary>
        public void ResetAnimation()
        {
            AnimationFrameIndex = 0;
        }

        /// <summary>
        /// Maps the tile type to a single-character code; any type not listed throws
        /// NotSupportedException.
        /// </summary>
        internal string GetTypeString()
        {
            switch (this.TileType)
            {
                case TileBlockType.Floor:
                    return "0";
                case TileBlockType.Wall:
                    return "1";
                case TileBlockType.Pit:
                    return "2";
                case TileBlockType.LevelEntrance:
                    return "5";
                case TileBlockType.LevelExit:
                    return "6";
                case TileBlockType.Shop:
                    return "7";
                case TileBlockType.SwitchOff:
                    return "8";
                case TileBlockType.SpawnPoint:
                    return "9";
                case TileBlockType.MessageTrigger:
                    return "A";
                case TileBlockType.Teleport:
                    return "B";
                case TileBlockType.Door:
                    return "D";
                case TileBlockType.Nothing:
                    return "N";
                case TileBlockType.BottomToTopBelt:
                    return "O";
                case TileBlockType.TopToBottomBelt:
                    return "P";
                case TileBlockType.RightToLeftBelt:
                    return "Q";
                case TileBlockType.LeftToRightBelt:
                    return "R";
                case TileBlockType.CheckPoint:
                    return "S";
                case TileBlockType.ShutDoor:
                    return "T";
                case TileBlockType.WallTriggerOff:
                    return "U";
                case TileBlockType.WallTriggerOn:
                    return "V";
                case TileBlockType.AltarOff:
                    return "W";
                case TileBlockType.AltarOn:
                    return "X";
                case TileBlockType.OpenedDoor:
                    return "Y";
                case TileBlockType.TriggerOff:
                    return "Z";
                case TileBlockType.TriggerOn:
                    return "?";
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// A single cell must pass both a distance test and a facing test. Wide tiles pass when any
        /// of their four corners lies within maxdistance, with no facing test.
        /// </summary>
        public bool IsInViewPort(Vector3 sourceposition, float sourcedirection, float maxdistance)
        {
            // my reference point
            if (V3Position2 == Vector3.Zero)
            {
                return CheckViewPortPoint(sourceposition, sourcedirection, maxdistance, V3Position);
            }
            else
            {
                return (
                            CheckJustDistance(sourceposition, maxdistance, V3Position) ||
                            CheckJustDistance(sourceposition, maxdistance, V3Position2) ||
                            CheckJustDistance(sourceposition, maxdistance, V3Position3) ||
                            CheckJustDistance(sourceposition, maxdistance, V3Position4)
                        );

            }
        }

        private bool CheckJustDistance(Vector3 sourceposition, float maxdistance, Vector3 testpoint)
        {
            var distance = Vector3.Distance(sourceposition, testpoint);
            if (distance > maxdistance)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Visible when within maxdistance and either at most 75 units away or within an arc
        /// strictly under 0.95 on either side of sourcedirection, as measured by GameMath.
        /// </summary>
        private bool CheckViewPortPoint(Vector3 sourceposition, float sourcedirection, float maxdistance, 
            Vector3 testpoint)
        {
            var distance = Vector3.Distance(sourceposition, testpoint);
            if (distance > maxdistance)
            {
                return false;
            }
            else
            {
                // Points this close count as visible whatever the facing.
                if (distance <= 75)
                {
                    return true;
                }
            }
            var angle = Helpers.GameMath.PointToPointAngle3(
                sourceposition,
                testpoint);

            var arc = Helpers.GameMath.ShortestArc(angle, sourcedirection);
            return (arc < 0.95f && arc > -0.95f);
        }

        public TileEntity()
        {
        }

        public int TileX;
        public int TileY;
        public int TileWidthX;
        public int TileWidthY;
        /// <summary>
        /// Texture keys cycled by Animate, which reads from the array on every call, so it must be
        /// filled before the first call.
        /// </summary>
        public string[] AnimationFrames;
        public int AnimationDelay;
        /// <summary>
        /// Position in AnimationFrames and the calls left before the next frame, both driven only
        /// by Animate.
        /// </summary>
        private int AnimationFrameIndex;
        private int AnimationLocalDelay;
        /// <summary>
        /// Set by OperateGroup to start an animation and cleared by OperateTile when the clip ends;
        /// it gates both Animate and the clip update in Animate3D.
        /// </summary>
        public bool Animated;
        public TileEntity FriendTile;
        public float Depth;
        public bool AnimateOnShadow;
        public bool CheckPointActivated;
        public int TileChaseValue;
        public bool IsBaseEmitter;

        public Model ModelInstance;
        public Matrix[] Transformations;
        public float BoundingRectShrink;
        public RigidAnimationPlayer AnimationPlayer;

        public Room Parent;

        /// <summary>
        /// inject the matrices in the terrain element =)
        /// </summary>
        public void UpdateMatrices(Room parent)
        {
            // Position maps to world X and Z, each shifted by -25. Direction.X is a rotation about
            // Y applied before the translation, so the model turns about its own origin. For
            // example, Position (100, 50) gives a translation of (75, 0, 25).
            if (Direction != Vector3.Zero)
            {
                this.PositionMatrix =
                    Matrix.CreateRotationY(Direction.X) *
                    Matrix.CreateTranslation(Position.X - 25, 0, Position.Y - 25);
            }
            else
            {
                this.PositionMatrix = Matrix.CreateTranslation(Position.X - 25, 0, Position.Y - 25);
            }

            // V3Position uses the same shifted point at height 20. Animate3D builds the wide-tile
            // corners from it, so this method has to run first.
            V3Position = new Vector3(Position.X - 25, 20f, Position.Y -25);

            Parent = parent;
        }
    }
}
