using System;
using System.Collections.Generic;
using UnityEngine;

namespace Convexify
{
    /// <summary>
    /// The decomposition pipeline behind VHACD: conditions the input mesh, builds its hulls and hands
    /// them out in _convexHulls.
    /// </summary>
    internal class VHACDImpl
    {
        /// <summary>
        /// Conditioned points closer than this are welded into one.
        /// </summary>
        private const double WeldDistance = 0.001;

        /// <summary>
        /// Relative distance below which ConvexHullInternal takes a point as lying on the hull.
        /// </summary>
        private const double HullDistanceTolerance = 0.0001;

        /// <summary>
        /// The result of the last Compute, a new list each time.
        /// </summary>
        internal List<ConvexHull> _convexHulls = new List<ConvexHull>();

        private List<Vector3> _vertices;
        private List<Triangle> _indices;
        private Vector3 _center;
        private float _scale;

        public void Compute(List<Vector3> vertices, List<int> indices, Parameters p)
        {
            _convexHulls = new List<ConvexHull>();
            CopyInputMesh(vertices, indices);
            if (_indices.Count == 0)
            {
                return;
            }

            var hull = new ConvexHullInternal(_vertices, HullDistanceTolerance, p.MaxNumVerticesPerCH);
            AddOutputHull(hull);
        }

        /// <summary>
        /// Moves the mesh so that its bounds are centred on the origin with a largest side of 1,
        /// welds points closer than WeldDistance and drops the triangles that welding collapses.
        /// </summary>
        private void CopyInputMesh(List<Vector3> vertices, List<int> indices)
        {
            var min = Vector3.one * float.MaxValue;
            var max = Vector3.one * float.MinValue;
            foreach (var v in vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }

            var size = max - min;
            _center = (min + max) * 0.5f;
            _scale = Math.Max(size.x, Math.Max(size.y, size.z));
            _indices = new List<Triangle>();

            var kdTree = new KdTree();
            _vertices = kdTree.GetVertices();
            if (!(_scale > 0f))
            {
                return;
            }

            var welded = new int[vertices.Count];
            for (var i = 0; i < vertices.Count; i++)
            {
                var p = (vertices[i] - _center) / _scale;
                welded[i] = kdTree.GetNearest(p, WeldDistance, out var found);
                if (!found)
                {
                    welded[i] = kdTree.Add(p);
                }
            }

            for (var i = 0; i + 2 < indices.Count; i += 3)
            {
                var t = new Triangle(welded[indices[i]], welded[indices[i + 1]], welded[indices[i + 2]]);
                if (t.mI0 != t.mI1 && t.mI1 != t.mI2 && t.mI2 != t.mI0)
                {
                    _indices.Add(t);
                }
            }
        }

        /// <summary>
        /// Scales the hull back to the input's space and adds it to the output, numbered in order.
        /// </summary>
        private void AddOutputHull(ConvexHullInternal hull)
        {
            var result = MakeHull(hull, _scale, _center);
            if (result.Points != null)
            {
                result.MeshId = (uint)_convexHulls.Count;
                _convexHulls.Add(result);
            }
        }

        /// <summary>
        /// The hull's points mapped to p * scale + offset, with its faces as indices, its volume, the
        /// centroid of that volume and its bounds; Points stays null when there is no hull.
        /// </summary>
        internal static ConvexHull MakeHull(ConvexHullInternal hull, float scale, Vector3 offset)
        {
            var result = new ConvexHull();
            var pool = hull.GetVertexPool();
            var faces = hull.GetList();
            if (pool == null || pool.Length < 4 || faces.Count == 0)
            {
                return result;
            }

            var points = new List<Vector3>(pool.Length);
            var min = Vector3.one * float.MaxValue;
            var max = Vector3.one * float.MinValue;
            foreach (var p in pool)
            {
                var point = p * scale + offset;
                points.Add(point);
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }

            // Each face and the first point span a tetrahedron whose signed volume is positive where
            // the face's outward normal points away from that point.
            var indices = new List<int>(faces.Count * 3);
            var apex = points[0];
            double volume = 0;
            double cx = 0, cy = 0, cz = 0;
            foreach (var face in faces)
            {
                indices.Add(face._index0);
                indices.Add(face._index1);
                indices.Add(face._index2);

                var a = points[face._index0];
                var b = points[face._index1];
                var c = points[face._index2];
                double tetVolume = Vector3.Dot(a - apex, Vector3.Cross(b - apex, c - apex)) / 6.0;
                volume += tetVolume;
                var centroid = (apex + a + b + c) * 0.25f;
                cx += tetVolume * centroid.x;
                cy += tetVolume * centroid.y;
                cz += tetVolume * centroid.z;
            }

            result.Points = points;
            result.Indices = indices;
            result.Volume = volume;
            result.Center = volume > 0 ? new Vector3((float)(cx / volume), (float)(cy / volume), (float)(cz / volume)) : apex;
            result.MinBounds = min;
            result.MaxBounds = max;
            return result;
        }
    }
}
