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
        /// Grows these bounds to hold other as well.
        /// </summary>
        public static void Union(ref this Bounds bounds, Bounds other)
        {
            bounds = Bounds(Vector3.Min(bounds.min, other.min), Vector3.Max(bounds.max, other.max));
        }

        public static float SurfaceArea(this Bounds bounds)
        {
            Vector3 size = bounds.size;
            return 2f * (size.x * size.y + size.y * size.z + size.z * size.x);
        }
    }
}
