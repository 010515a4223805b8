namespace PelbeTro.Math
{
    /// <summary>
    /// Small numeric helpers.
    /// </summary>
    public static class MathHelper
    {
        /// <summary>
        /// Returns <paramref name="value"/> limited to the range <paramref name="min"/>..<paramref name="max"/>.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Converts an angle in degrees to radians.
        /// </summary>
        public static double Radians(double degrees)
        {
            return degrees * System.Math.PI / 180.0;
        }

        /// <summary>
        /// Eases a progress from 0 to 1 so that it starts and ends slowly: 3t² - 2t³, with t
        /// clamped to 0..1 first.
        /// </summary>
        public static double Smoothstep(double t)
        {
            t = Clamp(t, 0.0, 1.0);
            return t * t * (3.0 - 2.0 * t);
        }
    }
}
