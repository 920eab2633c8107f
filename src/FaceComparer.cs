/*
 * Compares triangles by the mean of their vertices' coordinates on Axis, so a caller can reset
 * Axis between sorts. Equal centroids fall back to the face index, keeping the order total.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Convexify
{
    /// <summary>
    /// Orders face indices by their centroid's coordinate on Axis, ties by index.
    /// </summary>
    internal class FaceComparer : IComparer<int>
    {
        private readonly List<Vector3> _vertices;
        private readonly List<Triangle> _indices;

        public FaceComparer(List<Vector3> vertices, List<Triangle> indices)
        {
            _vertices = vertices;
            _indices = indices;
        }

        public int Axis { get; set; }

        public int Compare(int a, int b)
        {
            int result = Centroid(a).CompareTo(Centroid(b));
            return result != 0 ? result : a.CompareTo(b);
        }

        private float Centroid(int face)
        {
            Triangle t = _indices[face];
            // Axis 0, 1 or 2 picks x, y or z through the Vector3 indexer.
            return (_vertices[t.mI0][Axis] + _vertices[t.mI1][Axis] + _vertices[t.mI2][Axis]) / 3f;
        }
    }
}
