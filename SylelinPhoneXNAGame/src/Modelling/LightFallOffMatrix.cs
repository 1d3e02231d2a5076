using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// Share of a light kept on a tile at grid offset (x, y) from the emitting tile, one square
    /// per light Intensity (Room.ApplyLights lights offsets -Intensity to +Intensity). The share
    /// is 1 - distance / (Intensity + 1), so it ends before the next ring of tiles; an offset
    /// outside the square keeps nothing.
    /// </summary>
    public static class LightFallOffMatrix
    {
        private static readonly float[,] Intensity1 =
        {
            { 0.29f, 0.50f, 0.29f },
            { 0.50f, 1.00f, 0.50f },
            { 0.29f, 0.50f, 0.29f }
        };

        private static readonly float[,] Intensity2 =
        {
            { 0.06f, 0.25f, 0.33f, 0.25f, 0.06f },
            { 0.25f, 0.53f, 0.67f, 0.53f, 0.25f },
            { 0.33f, 0.67f, 1.00f, 0.67f, 0.33f },
            { 0.25f, 0.53f, 0.67f, 0.53f, 0.25f },
            { 0.06f, 0.25f, 0.33f, 0.25f, 0.06f }
        };

        private static readonly float[,] Intensity3 =
        {
            { 0.00f, 0.10f, 0.21f, 0.25f, 0.21f, 0.10f, 0.00f },
            { 0.10f, 0.29f, 0.44f, 0.50f, 0.44f, 0.29f, 0.10f },
            { 0.21f, 0.44f, 0.65f, 0.75f, 0.65f, 0.44f, 0.21f },
            { 0.25f, 0.50f, 0.75f, 1.00f, 0.75f, 0.50f, 0.25f },
            { 0.21f, 0.44f, 0.65f, 0.75f, 0.65f, 0.44f, 0.21f },
            { 0.10f, 0.29f, 0.44f, 0.50f, 0.44f, 0.29f, 0.10f },
            { 0.00f, 0.10f, 0.21f, 0.25f, 0.21f, 0.10f, 0.00f }
        };

        public static Vector3 ApplyIntensity1FallOff(Vector3 direction, int x, int y)
        {
            return ApplyFallOff(Intensity1, direction, x, y);
        }

        public static Vector3 ApplyIntensity2FallOff(Vector3 direction, int x, int y)
        {
            return ApplyFallOff(Intensity2, direction, x, y);
        }

        public static Vector3 ApplyIntensity3FallOff(Vector3 direction, int x, int y)
        {
            return ApplyFallOff(Intensity3, direction, x, y);
        }

        /// <summary>
        /// Scales the light direction (whose length is the light's strength) by the share at
        /// the offset; the emitter sits at the centre of the matrix.
        /// </summary>
        private static Vector3 ApplyFallOff(float[,] matrix, Vector3 direction, int x, int y)
        {
            int centre = matrix.GetLength(0) / 2;
            int column = x + centre;
            int row = y + centre;
            if (column < 0 || row < 0 || column >= matrix.GetLength(0) || row >= matrix.GetLength(1))
            {
                return Vector3.Zero;
            }

            return direction * matrix[column, row];
        }
    }
}
