/*
 * Triangle face of the convex hull: three indices into the hull vertex array, a mark used during
 * visibility flood fills, and the three neighbouring faces across its edges. Evalue gives an
 * orientation test against a point, with an exact fallback near zero, and GetPlaneEquation gives a
 * normalized plane; both read the vertex array passed in.
 */
using System;
using Convexify.Utils;
using UnityEngine;

namespace Convexify
{
    internal class ConvexHullFace : System.Collections.Generic.IEnumerable<ConvexHullFace>
    {
        public int _index0;
        public int _index1;
        public int _index2;
        public int _mark;


        internal ConvexHullFace _twin0;
        internal ConvexHullFace _twin1;
        internal ConvexHullFace _twin2;

        /// <summary>
        /// Returns the determinant of (v2 − v0, v1 − v0, point − v0), whose sign shows which side
        /// of the face the point lies on; the hull build treats a negative result as the point
        /// seeing the face.
        /// </summary>
        public double Evalue(Vector3[] pointArray, Vector3 point)
        {
            var vertex0 = pointArray[_index0];
            var vertex1 = pointArray[_index1];
            var a = pointArray[_index2] - vertex0;
            var b = vertex1 - vertex0;
            var c = point - vertex0;
            var det = VHACDUtils.Determinant3x3(a, b, c, out var error);
            // If |det| exceeds the error estimate times this fixed bound, the float result is
            // returned as is; otherwise the determinant is recomputed with Vector3Googol values.
            var errbound = 5.960464477539063E-08;
            var tol = error * errbound;
            if (Math.Abs(det) > tol)
            {
                return det;
            }

            var exactPoint0 = (Vector3Googol) pointArray[_index0];
            var exactPoint1 = (Vector3Googol) pointArray[_index1];
            var exactPoint2 = (Vector3Googol) pointArray[_index2];
            var exactPoint = (Vector3Googol) point;

            var eA = exactPoint2 - exactPoint0;
            var eB = exactPoint1 - exactPoint0;
            var eC = exactPoint - exactPoint0;

            return (double) VHACDUtils.Determinant3x3(eA, eB, eC, out _);
        }

        /// <summary>
        /// isvalid is set only when the plane's squared self dot product exceeds 1e-16, and only
        /// then is the plane rescaled by the reciprocal square root.
        /// </summary>
        public Plane GetPlaneEquation(Vector3[] pointArray, out bool isvalid)
        {
            var p0 = pointArray[_index0];
            var p1 = pointArray[_index1];
            var p2 = pointArray[_index2];

            var n = new Plane(p0, p1, p2);

            isvalid = false;

            var mag2 = n.Dot(n);
            if (mag2 > 1e-16)
            {
                isvalid = true;
                n = n.Scale(1f / Mathf.Sqrt(mag2));
            }
            return n;
        }

        /// <summary>
        /// Twin i is the face across the edge from Index(i) to Index((i+1) mod 3); for face
        /// (0,1,2), twin 1 shares edge 1–2.
        /// </summary>
        public ConvexHullFace Twin(int i)
        {
            if (i == 0)
            {
                return _twin0;
            }

            if (i == 1)
            {
                return _twin1;
            }

            if (i == 2)
            {
                return _twin2;
            }

            throw new System.IndexOutOfRangeException();
        }

        public void SetTwin(int i, ConvexHullFace face)
        {
            if (i == 0)
            {
                _twin0 = face;
                return;
            }

            if (i == 1)
            {
                _twin1 = face;
                return;
            }

            if (i == 2)
            {
                _twin2 = face;
                return;
            }

            throw new System.IndexOutOfRangeException();
        }

        public int Index(int i)
        {
            if (i == 0)
            {
                return _index0;
            }

            if (i == 1)
            {
                return _index1;
            }

            if (i == 2)
            {
                return _index2;
            }

            throw new System.IndexOutOfRangeException();
        }

        /// <summary>
        /// Yields the three neighbours in edge order, which lets the hull's flood fill walk
        /// adjacency with foreach.
        /// </summary>
        public System.Collections.Generic.IEnumerator<ConvexHullFace> GetEnumerator()
        {
            yield return _twin0;
            yield return _twin1;
            yield return _twin2;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
