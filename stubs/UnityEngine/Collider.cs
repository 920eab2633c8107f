// Stand-in for the Unity engine's Collider: a plain component, nothing simulated.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }
}
