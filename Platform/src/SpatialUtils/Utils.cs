/*
 * Absolute-difference comparison of doubles with an inclusive bound, so Equals(1, 1.5, 0.5) is
 * true.
 */
using System;

namespace SpatialUtils
{
    public static class Utils
    {
        public static bool Equals(double a, double b, double precision)
        {
            return Math.Abs(a - b) <= precision;
        }
    }
}
