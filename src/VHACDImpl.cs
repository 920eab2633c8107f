using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Convexify.Utils;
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
        internal const double HullDistanceTolerance = 0.0001;

        /// <summary>
        /// Hulls whose bounds, grown by this much on every side, do not meet are costed by their
        /// joint bounding box.
        /// </summary>
        private const float MergeBoundsMargin = 0.1f;

        private static readonly Comparer<(double Cost, HullPair Pair)> s_lowestCostFirst =
            Comparer<(double Cost, HullPair Pair)>.Create((x, y) =>
                x.Cost != y.Cost ? x.Cost.CompareTo(y.Cost)
                : x.Pair._hullA != y.Pair._hullA ? x.Pair._hullA.CompareTo(y.Pair._hullA)
                : x.Pair._hullB.CompareTo(y.Pair._hullB));

        /// <summary>
        /// The result of the last Compute, a new list each time.
        /// </summary>
        internal List<ConvexHull> _convexHulls = new List<ConvexHull>();

        private List<Vector3> _vertices;
        private List<Triangle> _indices;
        private Vector3 _center;
        private float _scale;
        private AABBTree _aabbTree;

        public void Compute(List<Vector3> vertices, List<int> indices, Parameters p)
        {
            _convexHulls = new List<ConvexHull>();
            CopyInputMesh(vertices, indices);
            if (_indices.Count == 0)
            {
                return;
            }

            _aabbTree = new AABBTree(_vertices, _indices);
            var volume = new Volume();
            volume.Voxelize(_vertices, _indices, p.Resolution, p.FillMode, _aabbTree);
            var root = new VoxelHull(volume);

            var hulls = new List<ConvexHull>();
            var pending = new Stack<VoxelHull>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var voxelHull = pending.Pop();
                if (!voxelHull.IsComplete(p))
                {
                    voxelHull.Split(p, out var lower, out var upper);
                    pending.Push(lower);
                    pending.Push(upper);
                }
                else if (voxelHull._convexHull.Points != null)
                {
                    hulls.Add(voxelHull._convexHull);
                }
            }

            foreach (var hull in MergeHulls(hulls, p.MaxConvexHulls, root._convexHull.Volume))
            {
                AddOutputHull(hull, p, volume._scale);
            }
        }

        /// <summary>
        /// Moves the mesh so that its bounds are centred on the origin with a largest side of 1,
        /// welds points closer than WeldDistance and drops the triangles that welding collapses.
        /// </summary>
        private void CopyInputMesh(List<Vector3> vertices, List<int> indices)
        {
            var bounds = BoundsExtensions.Bounds(vertices);
            var size = bounds.size;
            _center = bounds.center;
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
        /// Joins the pair of hulls with the lowest cost until no more than maxConvexHulls remain.
        /// Pairs are named by mesh id; a pair that names a hull merged away is skipped.
        /// </summary>
        internal static List<ConvexHull> MergeHulls(List<ConvexHull> hulls, int maxConvexHulls, double rootVolume)
        {
            var live = new Dictionary<uint, ConvexHull>();
            var queue = new SortedSet<(double Cost, HullPair Pair)>(s_lowestCostFirst);
            uint nextId = 0;
            foreach (var hull in hulls)
            {
                var numbered = hull;
                numbered.MeshId = nextId++;
                QueueCosts(numbered, live.Values, queue, rootVolume);
                live.Add(numbered.MeshId, numbered);
            }

            while (live.Count > maxConvexHulls && queue.Count > 0)
            {
                var pair = queue.Min.Pair;
                queue.Remove(queue.Min);
                if (!live.TryGetValue(pair._hullA, out var a) || !live.TryGetValue(pair._hullB, out var b))
                {
                    continue;
                }

                live.Remove(a.MeshId);
                live.Remove(b.MeshId);
                var merged = MakeHull(new ConvexHullInternal(a.Points, b.Points, HullDistanceTolerance, int.MaxValue));
                merged.MeshId = nextId++;
                QueueCosts(merged, live.Values, queue, rootVolume);
                live.Add(merged.MeshId, merged);
            }

            return new List<ConvexHull>(live.Values);
        }

        /// <summary>
        /// Costs hull against each of others on worker threads and queues the pairs.
        /// </summary>
        private static void QueueCosts(ConvexHull hull, IEnumerable<ConvexHull> others,
                                       SortedSet<(double Cost, HullPair Pair)> queue, double rootVolume)
        {
            var tasks = new List<CostTask>();
            foreach (var other in others)
            {
                var task = new CostTask { _hullA = hull, _hullB = other };
                task._task = Task.Run(() => task._concavity = Cost(task._hullA, task._hullB, rootVolume));
                tasks.Add(task);
            }

            foreach (var task in tasks)
            {
                task._task.Wait();
                queue.Add((task._concavity, new HullPair(task._hullA.MeshId, task._hullB.MeshId)));
            }
        }

        /// <summary>
        /// The volume that joining a and b adds to them, over rootVolume: by their joint hull, or by
        /// their joint bounding box where their grown bounds do not meet.
        /// </summary>
        internal static double Cost(ConvexHull a, ConvexHull b, double rootVolume)
        {
            var meet = true;
            for (var i = 0; i < 3; i++)
            {
                meet &= a.MinBounds[i] - MergeBoundsMargin <= b.MaxBounds[i] + MergeBoundsMargin &&
                        b.MinBounds[i] - MergeBoundsMargin <= a.MaxBounds[i] + MergeBoundsMargin;
            }

            double joint;
            if (meet)
            {
                joint = MakeHull(new ConvexHullInternal(a.Points, b.Points, HullDistanceTolerance, int.MaxValue)).Volume;
            }
            else
            {
                var size = Vector3.Max(a.MaxBounds, b.MaxBounds) - Vector3.Min(a.MinBounds, b.MinBounds);
                joint = (double)size.x * size.y * size.z;
            }

            return Math.Abs(a.Volume + b.Volume - joint) / rootVolume;
        }

        /// <summary>
        /// Rebuilds the hull with at most MaxNumVerticesPerCH points where it has more or where
        /// ShrinkWrap first moves its points onto the input surface within one voxel, scales it back
        /// to the input's space and adds it to the output, numbered in order.
        /// </summary>
        private void AddOutputHull(ConvexHull hull, Parameters p, float voxelScale)
        {
            var points = hull.Points;
            var indices = hull.Indices;
            if (p.ShrinkWrap || points.Count > p.MaxNumVerticesPerCH)
            {
                if (p.ShrinkWrap)
                {
                    points = new List<Vector3>(points.Count);
                    foreach (var point in hull.Points)
                    {
                        var closest = point;
                        _aabbTree.GetClosestPointWithinDistance(point, voxelScale, ref closest);
                        points.Add(closest);
                    }
                }

                var rebuilt = MakeHull(new ConvexHullInternal(points, HullDistanceTolerance, p.MaxNumVerticesPerCH));
                if (rebuilt.Points == null)
                {
                    return;
                }

                points = rebuilt.Points;
                indices = rebuilt.Indices;
            }

            var scaled = new List<Vector3>(points.Count);
            foreach (var point in points)
            {
                scaled.Add(point * _scale + _center);
            }

            var result = MakeHull(scaled, indices);
            result.MeshId = (uint)_convexHulls.Count;
            _convexHulls.Add(result);
        }

        /// <summary>
        /// The hull's vertex pool as points and its faces as indices; Points stays null when there is
        /// no hull.
        /// </summary>
        internal static ConvexHull MakeHull(ConvexHullInternal hull)
        {
            var pool = hull.GetVertexPool();
            var faces = hull.GetList();
            if (pool == null || pool.Length < 4 || faces.Count == 0)
            {
                return new ConvexHull();
            }

            var indices = new List<int>(faces.Count * 3);
            foreach (var face in faces)
            {
                indices.Add(face._index0);
                indices.Add(face._index1);
                indices.Add(face._index2);
            }

            return MakeHull(new List<Vector3>(pool), indices);
        }

        /// <summary>
        /// A hull of the given points and faces with its volume, the centroid of that volume and its
        /// bounds.
        /// </summary>
        private static ConvexHull MakeHull(List<Vector3> points, List<int> indices)
        {
            var bounds = BoundsExtensions.Bounds(points);
            // Each face and the first point span a tetrahedron whose signed volume is positive where
            // the face's outward normal points away from that point.
            var apex = points[0];
            double volume = 0;
            double cx = 0, cy = 0, cz = 0;
            for (var i = 0; i < indices.Count; i += 3)
            {
                var a = points[indices[i]];
                var b = points[indices[i + 1]];
                var c = points[indices[i + 2]];
                double tetVolume = Vector3.Dot(a - apex, Vector3.Cross(b - apex, c - apex)) / 6.0;
                volume += tetVolume;
                var centroid = (apex + a + b + c) * 0.25f;
                cx += tetVolume * centroid.x;
                cy += tetVolume * centroid.y;
                cz += tetVolume * centroid.z;
            }

            return new ConvexHull
            {
                Points = points,
                Indices = indices,
                Volume = volume,
                Center = volume > 0 ? new Vector3((float)(cx / volume), (float)(cy / volume), (float)(cz / volume)) : apex,
                MinBounds = bounds.min,
                MaxBounds = bounds.max,
            };
        }
    }
}
