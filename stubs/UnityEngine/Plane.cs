// Stand-in for the Unity engine's Plane: the members the library calls, doing real math.
namespace UnityEngine
{
    public struct Plane
    {
        public Vector3 normal { get; set; }

        public float distance { get; set; }

        /// <summary>
        /// The normal is the normalized Cross(b - a, c - a), zero for a degenerate triangle.
        /// </summary>
        public Plane(Vector3 a, Vector3 b, Vector3 c)
        {
            normal = Vector3.Cross(b - a, c - a).normalized;
            distance = -Vector3.Dot(normal, a);
        }

        public float GetDistanceToPoint(Vector3 point)
        {
            return Vector3.Dot(normal, point) + distance;
        }
    }
}
