/*
 * Stores a light's colors, direction and intensity, and makes copies whose direction is reshaped
 * by a falloff chosen from the intensity. Attenuate then pulls that direction toward zero.
 */
using Microsoft.Xna.Framework;
using System;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    public class TDEntityLight
    {
        #region Fields
        public Vector3 DiffuseColor = Vector3.Zero;
        public Vector3 Direction = Vector3.Zero;
        public int Intensity;
        public bool IsLit;
        public Vector3 SpecularColor = Vector3.Zero;
        public float FallOffFactor;
        #endregion

        #region Public Methods
        /// <summary>
        /// Intensity 1 and 2 each select their own falloff, and every other value, including 0,
        /// uses the intensity-3 falloff. The copy's falloff factor is 1 plus the absolute Y of the
        /// new direction, so Y = -0.5 gives 1.5.
        /// </summary>
        public TDEntityLight Clone(int x, int y)
        {
            TDEntityLight anotherLight = Clone();
            if (Intensity == 1)
            {
                anotherLight.Direction = LightFallOffMatrix.ApplyIntensity1FallOff(anotherLight.Direction, x, y);
            }
            else if (Intensity == 2)
            {
                anotherLight.Direction = LightFallOffMatrix.ApplyIntensity2FallOff(anotherLight.Direction, x, y);
            }
            else
            {
                anotherLight.Direction = LightFallOffMatrix.ApplyIntensity3FallOff(anotherLight.Direction, x, y);
            }

            anotherLight.FallOffFactor = 1 + Math.Abs(anotherLight.Direction.Y);

            return anotherLight;
        }

        /// <summary>
        /// Shallow member copy. The Vector3 fields are structs, so changing the copy's colors or
        /// direction leaves this light unchanged.
        /// </summary>
        public TDEntityLight Clone()
        {
            return (TDEntityLight)MemberwiseClone();
        }

        /// <summary>
        /// Moves each nonzero component of Direction toward zero by add and leaves zero components
        /// alone. A step larger than the component crosses zero, so X = 0.3 with add 0.5 becomes
        /// -0.2.
        /// </summary>
        internal void Attenuate(float add)
        {
            float xValue = Direction.X;
            float yValue = Direction.Y;
            float zValue = Direction.Z;

            if (xValue != 0)
            {
                if (xValue < 0)
                {
                    xValue += add;
                }
                else
                {
                    xValue -= add;
                }
            }

            if (yValue != 0)
            {
                if (yValue < 0)
                {
                    yValue += add;
                }
                else
                {
                    yValue -= add;
                }
            }

            if (zValue != 0)
            {
                if (zValue < 0)
                {
                    zValue += add;
                }
                else
                {
                    zValue -= add;
                }
            }

            Direction = new Vector3(xValue, yValue, zValue);
        }
        #endregion
    }
}
