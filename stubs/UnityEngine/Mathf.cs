// Stand-in for the Unity engine's Mathf: the members the library calls.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Sqrt(float f)
        {
            return (float)Math.Sqrt(f);
        }

        /// <summary>
        /// As in Unity: equal within a millionth of the larger magnitude, or eight float epsilons.
        /// </summary>
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }
    }
}
