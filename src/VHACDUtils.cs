using System;
using UnityEngine;

namespace Convexify.Utils
{
    internal static class VHACDUtils
    {
        /// <summary>
        /// Determinant of the matrix with rows a, b and c. error is the sum of the magnitudes of the
        /// six products the expansion adds, the scale of its rounding error.
        /// </summary>
        public static double Determinant3x3(Vector3 a, Vector3 b, Vector3 c, out double error)
        {
            double p0 = (double)a.x * b.y * c.z;
            double p1 = (double)a.x * b.z * c.y;
            double p2 = (double)a.y * b.z * c.x;
            double p3 = (double)a.y * b.x * c.z;
            double p4 = (double)a.z * b.x * c.y;
            double p5 = (double)a.z * b.y * c.x;
            error = Math.Abs(p0) + Math.Abs(p1) + Math.Abs(p2) + Math.Abs(p3) + Math.Abs(p4) + Math.Abs(p5);
            return p0 - p1 + p2 - p3 + p4 - p5;
        }

        /// <summary>
        /// The same expansion in exact arithmetic.
        /// </summary>
        public static Googol Determinant3x3(Vector3Googol a, Vector3Googol b, Vector3Googol c, out double error)
        {
            Googol p0 = a.x * b.y * c.z;
            Googol p1 = a.x * b.z * c.y;
            Googol p2 = a.y * b.z * c.x;
            Googol p3 = a.y * b.x * c.z;
            Googol p4 = a.z * b.x * c.y;
            Googol p5 = a.z * b.y * c.x;
            error = Math.Abs((double)p0) + Math.Abs((double)p1) + Math.Abs((double)p2) + Math.Abs((double)p3) +
                    Math.Abs((double)p4) + Math.Abs((double)p5);
            return p0 - p1 + p2 - p3 + p4 - p5;
        }
    }
}
