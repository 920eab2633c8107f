using System;
using UnityEngine;

namespace Convexify.Utils
{
    internal static class AABBTreeUtils
    {
        /// <summary>
        /// Slab test. t is where the ray enters the box, in multiples of dir, and 0 when start is
        /// inside; false when the ray misses the box.
        /// </summary>
        public static bool IntersectRayAABB(Vector3 start, Vector3 dir, Bounds bounds, ref float t)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            float tMin = 0f;
            float tMax = float.MaxValue;

            for (int i = 0; i < 3; i++)
            {
                if (dir[i] == 0f)
                {
                    if (start[i] < min[i] || start[i] > max[i])
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (min[i] - start[i]) / dir[i];
                float t2 = (max[i] - start[i]) / dir[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
                if (tMin > tMax)
                {
                    return false;
                }
            }

            t = tMin;
            return true;
        }

        /// <summary>
        /// Ray against either side of triangle a, b, c. t is along dir; v and w weigh b and c, and u
        /// weighs a. normal is Cross(b - a, c - a), which points out of a closed mesh, and sign is
        /// Dot(dir, normal): positive for a ray that leaves the mesh through this face.
        /// </summary>
        public static bool IntersectRayTriTwoSided(Vector3 start, Vector3 dir, Vector3 a, Vector3 b, Vector3 c,
                                                   ref float t, ref float u, ref float v, ref float w,
                                                   ref float sign, ref Vector3 normal)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 p = Vector3.Cross(dir, ac);
            float det = Vector3.Dot(ab, p);
            if (det == 0f)
            {
                return false;
            }

            float invDet = 1f / det;
            Vector3 s = start - a;
            float hitV = Vector3.Dot(s, p) * invDet;
            if (hitV < 0f || hitV > 1f)
            {
                return false;
            }

            Vector3 q = Vector3.Cross(s, ab);
            float hitW = Vector3.Dot(dir, q) * invDet;
            if (hitW < 0f || hitV + hitW > 1f)
            {
                return false;
            }

            float hitT = Vector3.Dot(ac, q) * invDet;
            if (hitT < 0f)
            {
                return false;
            }

            t = hitT;
            v = hitV;
            w = hitW;
            u = 1f - hitV - hitW;
            normal = Vector3.Cross(ab, ac);
            sign = Vector3.Dot(dir, normal);
            return true;
        }

        /// <summary>
        /// The point of triangle a, b, c nearest to p, as a + v * (b - a) + w * (c - a): by the
        /// region of the triangle (corner, edge or face) that p projects into.
        /// </summary>
        public static Vector3 ClosestPointOnTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 p, out float v, out float w)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            v = w = 0f;
            if (d1 <= 0f && d2 <= 0f)
            {
                return a;
            }

            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
            {
                v = 1f;
                return b;
            }

            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                v = d1 / (d1 - d3);
                return a + ab * v;
            }

            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
            {
                w = 1f;
                return c;
            }

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                w = d2 / (d2 - d6);
                return a + ac * w;
            }

            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                v = 1f - w;
                return b + (c - b) * w;
            }

            float denom = 1f / (va + vb + vc);
            v = vb * denom;
            w = vc * denom;
            return a + ab * v + ac * w;
        }
    }
}
