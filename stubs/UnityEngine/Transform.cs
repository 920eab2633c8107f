// Stand-in for the Unity engine's Transform: only the parent link, no positions.
namespace UnityEngine
{
    public class Transform : Component
    {
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent = parent;
        }
    }
}
