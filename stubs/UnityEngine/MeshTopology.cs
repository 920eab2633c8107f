// Stand-in for the Unity engine's MeshTopology: the one value the library uses.
namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0
    }
}
