/*
 * Builds axis-aligned bounds from two corners or from a point list, grows them and measures their
 * surface area. The list overload and Union both pass corners to the corner overload.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Convexify.Utils
{
    internal static class BoundsExtensions
    {
        public static Bounds Bounds(Vector3 min, Vector3 max)
        {
            return new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// The bounds of the points.
        /// </summary>
        public static Bounds Bounds(List<Vector3> points)
        {
            // The corners start inverted so that the first point sets both of them; an empty list
            // returns bounds built from these inverted corners.
            var min = Vector3.one * float.MaxValue;
            var max = Vector3.one * float.MinValue;
            foreach (var point in points)
            {
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }

            return Bounds(min, max);
        }

        /// <summary>
        /// Grows these bounds to hold other as well.
        /// </summary>
        public static void Union(ref this Bounds bounds, Bounds other)
        {
            bounds = Bounds(Vector3.Min(bounds.min, other.min), Vector3.Max(bounds.max, other.max));
        }

        public static float SurfaceArea(this Bounds bounds)
        {
            Vector3 size = bounds.size;
            // For a 1 by 2 by 3 box: 2 * (2 + 6 + 3) = 22.
            return 2f * (size.x * size.y + size.y * size.z + size.z * size.x);
        }
    }
}
