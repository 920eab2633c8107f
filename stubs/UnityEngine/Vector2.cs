// Stand-in for the Unity engine's Vector2: the library only names it in a using alias.
namespace UnityEngine
{
    public struct Vector2
    {
    }
}
