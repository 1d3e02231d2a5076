using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Helpers;
using Microsoft.Xna.Framework.Graphics;

namespace Sylelin.Phone.XNA.Game.VRControl
{
    public struct JoystickReading
    {
        public bool IsOutside;
        public Vector2 TapPoint;
        public Vector2 ButtonCenter;
        public float Distance;
        public float Angle;
        public float DegreesAngle;

        /// <summary>
        /// If move ping is not zero, a gameloop pings
        /// after every apropriate amount of cycles
        /// </summary>
        public bool MovePinged;

        /// <summary>
        /// All values are zeroed; only IsOutside comes from the argument.
        /// </summary>
        public JoystickReading(bool isoutside)
        {
            IsOutside = isoutside;
            TapPoint = new Vector2(0f, 0f);
            ButtonCenter = new Vector2(0f, 0f);
            Distance = 0f;
            Angle = 0f;
            DegreesAngle = 0f;
            MovePinged = false;
        }


        /// <summary>
        /// Ignores IsOutside, ButtonCenter and MovePinged.
        /// </summary>
        public bool IsEmpty()
        {
            return Angle == 0 && DegreesAngle == 0 && TapPoint.X == 0 && TapPoint.Y == 0 && Distance == 0;
        }
    }

    /// <summary>
    /// Joystick is a form of virtual way of user input
    /// The main idea here is to output a combonation of radius/angle
    /// where distance decides speed, and Angle decides direction
    /// As it will mainly be used as an influence
    /// with configurable button size
    /// max extent and positioning
    /// </summary>
    public class Joystick
    {
        public Joystick()
        {
            
        }

        public Joystick(int size, int maxextent)
        {
            MaxExtents = maxextent;
            Size = size;
        }

        public Joystick(string buttontexture, string shapetexture, int moveping, int maxextent)
        {
            ButtonTexture = buttontexture;
            ShapeTexture = shapetexture;
            MaxExtents = maxextent;
            MovePing = moveping;
        }

        public Joystick(string buttontexture, string shapetexture, int moveping)
        {
            ButtonTexture = buttontexture;
            ShapeTexture = shapetexture;
            MovePing = moveping;
        }

        public bool FourWayConstraint = false;
        
        public JoystickReading LastReading = new JoystickReading(true);

        /// <summary>
        /// Number of game loops after which joystick sends a movePing in JoystickReading
        /// </summary>
        public int MovePing;
        private int MovePingDelay;

        /// <summary>
        /// Upper left corner position of the joystick area
        /// </summary>
        public Vector2 Position = new Vector2(620,300);
        /// <summary>
        /// The resting button centre is Position plus MaxExtents on each axis: 620 + 83 = 703.
        /// </summary>
        public Vector2 ButtonPosition = new Vector2(703, 383);
        public Vector2 CurrentButtonPosition = new Vector2(703, 383);
        public bool Enabled = true;
        /// <summary>
        /// Max extent of the button image
        /// </summary>
        public int MaxExtents = 83;
        /// <summary>
        /// Max extend of the joystick background picture
        /// </summary>
        public int DefaultExtent = 83;
        /// <summary>
        /// Default size of the joystick background picture
        /// </summary>
        public int DefaultSize = 166;
        /// <summary>
        /// Apparent size of the joystick background picture
        /// </summary>
        public int Size = 166; 
        /// <summary>
        /// The area of which the joystick will fall off (no reaction)
        /// </summary>
        public int FallOffTolerance = 48;
        public string ShapeTexture = "vr_joystick_area";
        public string ButtonTexture = "vr_joystick_button";
        public bool AllowOverExtend = true;

        public void DrawJoystick(SpriteBatch batch, IAssetsManager manager)
        {
            if (!Enabled) return;
            batch.Draw(manager.Textures[ShapeTexture], 
                Position, null, 
                Microsoft.Xna.Framework.Color.White * 0.5f, 
                0, new Vector2(0,0), 
                1.0f,
                SpriteEffects.None,
                0.99f);        
            // Both texture keys must exist in manager.Textures. Origin (24, 24) places that point
            // of the button texture at CurrentButtonPosition.
            batch.Draw(manager.Textures[ButtonTexture],
                    CurrentButtonPosition, null,
                    Microsoft.Xna.Framework.Color.White * 0.6f,
                    0, new Vector2(24,24),
                    1.0f,
                    SpriteEffects.None,
                    1f);
        }

        public void Recenter()
        {
            LastReading = new JoystickReading( true );
            CurrentButtonPosition = ButtonPosition;
        }
        
        public void PlaceLowRight()
        {
            // A smaller Size moves the joystick toward the corner by the difference: Size 126
            // gives toShift 40 and Position (650, 320). The button centre lands at Position plus
            // MaxExtents, which is the middle of the area only when MaxExtents is half of Size.
            float toShift = (DefaultSize - Size);
            Position = new Vector2(610 + toShift, 280 + toShift);
            CurrentButtonPosition = ButtonPosition = new Vector2(Position.X + MaxExtents, Position.Y + MaxExtents);
        }

        public void PlaceLowLeft()
        {
            float toShift = (DefaultSize - Size);
            Position = new Vector2(30, 280 + toShift);
            CurrentButtonPosition = ButtonPosition = new Vector2(Position.X + MaxExtents, Position.Y + MaxExtents);
        }

        /// <summary>
        /// All three positions shift together so the button stays aligned with its area.
        /// </summary>
        public void Move(float xadd, float yadd)
        {
            Position = new Vector2(Position.X + xadd, Position.Y + yadd);
            ButtonPosition = new Vector2(ButtonPosition.X + xadd, ButtonPosition.Y + yadd);
            CurrentButtonPosition = new Vector2(CurrentButtonPosition.X + xadd, CurrentButtonPosition.Y + yadd);
        }

        public JoystickReading TapAndDragChecked(float x, float y)
        {
            // The accepted box is the area grown by FallOffTolerance on every side. With X 620,
            // Size 166 and tolerance 48, x from 572 to 834 passes. Rejected taps leave LastReading
            // and the button untouched.
            if (x < Position.X - FallOffTolerance || x > Position.X + Size + FallOffTolerance) return new JoystickReading(true);
            if (y < Position.Y - FallOffTolerance || y > Position.Y + Size + FallOffTolerance) return new JoystickReading(true);
            return TapAndDrag(x, y);
        }

        public JoystickReading TapAndDrag(float x, float y)
        {
            // Every call starts from a fresh outside reading, and when disabled that reading is
            // what is returned.
            LastReading = new JoystickReading(true);
            if (!Enabled) return LastReading;
            LastReading.TapPoint = new Vector2(x, y);
            LastReading.ButtonCenter = ButtonPosition;
            LastReading.Distance = (LastReading.TapPoint - LastReading.ButtonCenter).Length();
            // The button snaps back to rest first. A rejected over-extended tap therefore leaves
            // it centred, with Distance set but IsOutside still true.
            CurrentButtonPosition = ButtonPosition;
            if (LastReading.Distance > MaxExtents && AllowOverExtend==false) 
                return LastReading;
            // Within 0.7 rad of 1.57 or 4.71, the tap is pinned to the vertical line through the
            // centre; otherwise it is pinned to the horizontal line. Distance was measured before
            // this, so it keeps the diagonal length.
            if (FourWayConstraint)
            {
                float angle = GameMath.AngleRAD(LastReading.ButtonCenter, LastReading.TapPoint);
                if (GameMath.IsNear(angle, 4.71f, 0.7f) || GameMath.IsNear(angle, 1.57f, 0.7f))
                {
                    LastReading.TapPoint = new Vector2(LastReading.ButtonCenter.X, LastReading.TapPoint.Y);
                }
                else
                {
                    LastReading.TapPoint = new Vector2(LastReading.TapPoint.X, LastReading.ButtonCenter.Y);
                }
            }
            LastReading.Angle = GameMath.AngleRAD(LastReading.ButtonCenter, LastReading.TapPoint);
            LastReading.DegreesAngle = GameMath.AngleDEG(LastReading.ButtonCenter, LastReading.TapPoint);
            LastReading.IsOutside = false;

            // The counter moves only on accepted drags and starts at 0, so the first drag pings.
            // With MovePing 3, the next pings come on calls 4, 7 and so on.
            if (MovePing != 0)
            {
                MovePingDelay--;
                if (MovePingDelay <= 0)
                {
                    MovePingDelay = MovePing;
                    LastReading.MovePinged = true;
                }
            }

            if (LastReading.Distance < MaxExtents)
            {
                CurrentButtonPosition = LastReading.TapPoint;
            }
            else
            {
                // Beyond MaxExtents the button sits on the circle of radius MaxExtents along
                // Angle. The two negations cancel, giving the centre plus cos and sin times
                // MaxExtents.
                float xv = -(float)Math.Cos(LastReading.Angle) * MaxExtents;
                float yv = -(float)Math.Sin(LastReading.Angle) * MaxExtents;
                CurrentButtonPosition = new Vector2(ButtonPosition.X-xv, ButtonPosition.Y-yv);
            }

            return LastReading;
        }

        /// <summary>
        /// Calculates percentage amount of value
        /// based on distance of joystick button
        /// from its center
        /// </summary>
        /// <param name="read"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public float ApplyPercent(JoystickReading read, float value)
        {
            // Scales value by Distance / MaxExtents: Distance 41.5 with MaxExtents 83 turns 10
            // into 5. The result is not clamped, so an over-extended drag returns more than value.
            float percent = read.Distance * 100 / MaxExtents;
            return value * (percent / 100);
        }
    }
}
