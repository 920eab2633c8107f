// Stand-in for the Unity engine's Bounds: an axis-aligned box, the members the library calls.
namespace UnityEngine
{
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }

        public Vector3 extents { get; set; }

        public Vector3 size => extents * 2f;

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        /// <summary>
        /// The point clamped into the box; a point inside is returned as it is.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 point)
        {
            return Vector3.Max(min, Vector3.Min(max, point));
        }
    }
}
