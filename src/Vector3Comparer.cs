using System.Collections.Generic;
using UnityEngine;

namespace Convexify.Utils
{
    /// <summary>
    /// Orders points by x, then y, then z, exactly, so that equal points sort next to each other.
    /// </summary>
    internal class Vector3Comparer : IComparer<Vector3>
    {
        public int Compare(Vector3 a, Vector3 b)
        {
            int result = a.x.CompareTo(b.x);
            if (result == 0)
            {
                result = a.y.CompareTo(b.y);
            }

            return result != 0 ? result : a.z.CompareTo(b.z);
        }
    }
}
