// Stand-in for the Unity engine's Physics: Unity cooks collision data in BakeMesh, which nothing
// here reads, so it does nothing.
namespace UnityEngine
{
    public static class Physics
    {
        public static void BakeMesh(int meshID, bool convex)
        {
        }
    }
}
