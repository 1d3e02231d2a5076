/*
 * Static angle helpers for game movement and aiming, all in radians except the degree converters.
 * The point-to-point functions turn the offset between two points into an angle in [0, 2π) using
 * atan with a quadrant correction. AngleDEG builds on AngleRAD, and IsNear compares such angles
 * within a tolerance.
 */
using System;
using Microsoft.Xna.Framework;
namespace Sylelin.Phone.XNA.Game.Helpers
{
	public class GameMath
	{
		/// <summary>
		/// Wraps by a single 6.28 only: 7 becomes 0.72 and -1 becomes 5.28, but 13 stays out of
		/// range at 6.72.
		/// </summary>
		public static float FixAngle( float angle ) {
			if (angle > 6.28) {
				angle -= 6.28f;
			} else if (angle < 0) {
				angle = 6.28f + angle;
			}
			return angle;
		}
		
		/// <summary>
		/// Axis-aligned offsets are handled first so that atan never divides by zero. For example,
		/// dx -1 and dy 1 give atan(-1) + π = 3π/4, and dx 1 and dy -1 give -π/4 + 2π = 7π/4. Equal
		/// points give 0.
		/// </summary>
		public static float PointToPointAngleCoords( float p1x, float p1y, float p2x, float p2y ) {
			float dx = p2x - p1x;
			float dy = p2y - p1y;
			float output = 0;
			float PI = (float)Math.PI;
			
			if (dx == 0) {
				if( dy == 0 ) {
					output = 0;
				} else if (dy > 0) { 
					output = PI/2;
				} else { 
					output = PI*3/2;
				}
			} else if (dy == 0) {
				if( dx > 0 ) {
					output = 0;
				} else { 
					output = PI;
				}
			} else if (dx < 0) {
				output = (float)Math.Atan(dy/dx) + PI;
			} else if (dy < 0) {
				output = (float)Math.Atan(dy/dx) + 2*PI;
			} else { 
				output = (float)Math.Atan(dy/dx);
			}
			
			return output;
		}
		
		/// <summary>
		/// Returns the signed turn from angle1 to angle2 that is less than π in size. For example,
		/// from 0.1 to 6.2 the raw difference of 6.1 becomes 6.1 - 2π ≈ -0.18.
		/// </summary>
		public static float ShortestArc( float angle1, float angle2 ) {
			float PI = (float)Math.PI;
			if (Math.Abs(angle2-angle1) < PI) {
				return (angle2-angle1);
			} else if (angle2>angle1) {
				return (angle2-angle1) - PI*2;
			} else {
				return (angle2-angle1) + PI*2;
			}
		}

		/// <summary>
		/// Measures the angle in the X-Z plane; Y is ignored.
		/// </summary>
		public static float PointToPointAngle3( Vector3 p1, Vector3 p2 ) {
			float dx = p2.X - p1.X;
			float dz = p2.Z - p1.Z;
			float output = 0;
			float PI = (float)Math.PI;
			
			if (dx == 0) {
				if( dz == 0 ) {
					output = 0;
				} else if (dz > 0) { 
					output = PI/2;
				} else { 
					output = PI*3/2;
				}
			} else if (dz == 0) {
				if( dx > 0 ) {
					output = 0;
				} else { 
					output = PI;
				}
			} else if (dx < 0) {
				output = (float)Math.Atan(dz/dx) + PI;
			} else if (dz < 0) {
				output = (float)Math.Atan(dz/dx) + 2*PI;
			} else { 
				output = (float)Math.Atan(dz/dx);
			}
			
			return output;
		}

		public static float PointToPointAngle2( Vector2 point1, Vector2 point2 ) {
			return 0.0f;
		}

		/// <summary>
		/// The result points opposite to the angle: angle 0 with speed 5 gives (-5, 0).
		/// </summary>
		public static Vector2 ScrollToDirection( float angle, float speed ) {
			float xv = (float)Math.Cos(angle) * speed;
			float yv = (float)Math.Sin(angle) * speed;
			Vector2 turn = new Vector2();
			turn.X -= xv;
			turn.Y -= yv;
			return turn;
		}

        public static float AngleRAD(Vector2 p1, Vector2 p2)
        {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            float output = 0;
			float PI = (float)Math.PI;
			
			if (dx == 0) {
				if( dy == 0 ) {
					output = 0;
				} else if (dy > 0) { 
					output = PI/2;
				} else { 
					output = PI*3/2;
				}
			} else if (dy == 0) {
				if( dx > 0 ) {
					output = 0;
				} else { 
					output = PI;
				}
			} else if (dx < 0) {
				output = (float)Math.Atan(dy/dx) + PI;
			} else if (dy < 0) {
				output = (float)Math.Atan(dy/dx) + 2*PI;
			} else { 
				output = (float)Math.Atan(dy/dx);
			}
			

			return output;
        }

        public static float AngleToDEG(float value)
        {
            return (value * 180 / (float)Math.PI);
        }

        public static float DegreesToRadians(float value)
        {
            return value * 0.01745329252f;
        }

        public static float AngleDEG(Vector2 p1, Vector2 p2)
        {
            return AngleToDEG(AngleRAD(p1, p2));
        }

        /// <summary>
        /// A strict open interval with no wrap-around, so 6.2 and 0.05 are not near each other at
        /// any tolerance below about 6.15.
        /// </summary>
        internal static bool IsNear(float angle, float target_angle, float tolerance)
        {
            return (angle - target_angle) > -tolerance && (angle - target_angle) < tolerance;
        }
    }
}
