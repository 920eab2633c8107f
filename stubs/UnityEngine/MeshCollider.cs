// Stand-in for the Unity engine's MeshCollider: holds its mesh and flags, nothing simulated.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }
    }
}
