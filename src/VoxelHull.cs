using System;
using System.Collections.Generic;
using UnityEngine;

namespace Convexify
{
    /// <summary>
    /// A region of the voxel grid with its voxels, the convex hull of their boxes and how far that
    /// hull's volume is from theirs.
    /// </summary>
    internal class VoxelHull
    {
        private readonly Volume _volume;
        internal readonly int _depth;

        /// <summary>
        /// The region's first and last voxel along each axis.
        /// </summary>
        internal readonly int[] _min = new int[3];
        internal readonly int[] _max = new int[3];

        internal readonly List<Voxel> _surfaceVoxels = new List<Voxel>();

        /// <summary>
        /// Interior voxels that a cut laid open: they bound this hull like surface voxels.
        /// </summary>
        internal readonly List<Voxel> _newSurfaceVoxels = new List<Voxel>();

        internal readonly List<Voxel> _interiorVoxels = new List<Voxel>();

        /// <summary>
        /// The hull of the voxel boxes in conditioned space; Points is null when they span no volume.
        /// </summary>
        internal ConvexHull _convexHull;

        /// <summary>
        /// |hull volume - voxel volume| as a percentage of the voxel volume.
        /// </summary>
        internal double _volumeError;

        /// <summary>
        /// The root hull: all voxels of the volume.
        /// </summary>
        public VoxelHull(Volume volume)
        {
            _volume = volume;
            _surfaceVoxels.AddRange(volume._surfaceVoxels);
            _interiorVoxels.AddRange(volume._interiorVoxels);
            for (var i = 0; i < 3; i++)
            {
                _min[i] = int.MaxValue;
                _max[i] = int.MinValue;
                foreach (var v in _surfaceVoxels)
                {
                    _min[i] = Math.Min(_min[i], v[i]);
                    _max[i] = Math.Max(_max[i], v[i]);
                }
            }

            BuildHull();
        }

        /// <summary>
        /// One half of parent cut after voxel splitLoc along axis: the lower half keeps that voxel
        /// and those before it, the upper half the rest. Interior voxels in the layer next to the cut
        /// become surface voxels of their half.
        /// </summary>
        private VoxelHull(VoxelHull parent, int axis, int splitLoc, bool lower)
        {
            _volume = parent._volume;
            _depth = parent._depth + 1;
            Array.Copy(parent._min, _min, 3);
            Array.Copy(parent._max, _max, 3);
            if (lower)
            {
                _max[axis] = splitLoc;
            }
            else
            {
                _min[axis] = splitLoc + 1;
            }

            var cutLayer = lower ? splitLoc : splitLoc + 1;
            _surfaceVoxels.AddRange(parent._surfaceVoxels.FindAll(InRegion));
            _newSurfaceVoxels.AddRange(parent._newSurfaceVoxels.FindAll(InRegion));
            foreach (var v in parent._interiorVoxels.FindAll(InRegion))
            {
                (v[axis] == cutLayer ? _newSurfaceVoxels : _interiorVoxels).Add(v);
            }

            BuildHull();
        }

        /// <summary>
        /// Complete when there is no hull, it is close enough to its voxels, it lies deeper than
        /// MaxRecursionDepth or its region is no longer than MinEdgeLength along any axis.
        /// </summary>
        public bool IsComplete(Parameters p)
        {
            return _convexHull.Points == null || _volumeError < p.MinimumVolumePercentErrorAllowed ||
                   _depth > p.MaxRecursionDepth ||
                   (_max[0] - _min[0] < p.MinEdgeLength && _max[1] - _min[1] < p.MinEdgeLength &&
                    _max[2] - _min[2] < p.MinEdgeLength);
        }

        /// <summary>
        /// Cuts the region across its longest axis: at the middle, or with FindBestPlane at the
        /// sharpest concavity.
        /// </summary>
        public void Split(Parameters p, out VoxelHull lower, out VoxelHull upper)
        {
            var axis = 0;
            for (var i = 1; i < 3; i++)
            {
                if (_max[i] - _min[i] > _max[axis] - _min[axis])
                {
                    axis = i;
                }
            }

            var splitLoc = p.FindBestPlane ? FindConcavity(axis) : (_min[axis] + _max[axis]) / 2;
            lower = new VoxelHull(this, axis, splitLoc, true);
            upper = new VoxelHull(this, axis, splitLoc, false);
        }

        /// <summary>
        /// Casts rays across each layer of the region along axis, from both ends of the two other
        /// axes, against the boxes of the surface voxels, and sums how deep each enters. The cut
        /// goes before the layer whose depth changes most from the one before, unless that lies
        /// within 4 voxels of an end; then, and where nothing changes, at the middle.
        /// </summary>
        internal int FindConcavity(int axis)
        {
            var vertices = GetBoxCorners();
            var triangles = new List<Triangle>(vertices.Count / 8 * 12);
            for (var first = 0; first < vertices.Count; first += 8)
            {
                foreach (var quad in s_boxFaces)
                {
                    triangles.Add(new Triangle(first + quad[0], first + quad[1], first + quad[2]));
                    triangles.Add(new Triangle(first + quad[0], first + quad[2], first + quad[3]));
                }
            }

            var tree = new AABBTree(vertices, triangles);
            var depth = new double[_max[axis] - _min[axis] + 1];
            var from = new int[3];
            var to = new int[3];
            for (var layer = _min[axis]; layer <= _max[axis]; layer++)
            {
                for (var k = 1; k < 3; k++)
                {
                    var across = (axis + k) % 3;
                    var along = (axis + 3 - k) % 3;
                    for (var q = _min[along]; q <= _max[along]; q++)
                    {
                        for (var end = 0; end < 2; end++)
                        {
                            from[axis] = to[axis] = layer;
                            from[along] = to[along] = q;
                            from[across] = end == 0 ? _min[across] - 1 : _max[across] + 1;
                            to[across] = end == 0 ? _max[across] + 1 : _min[across] - 1;
                            var start = _volume.GetCenter(new Voxel(from[0], from[1], from[2]));
                            var stop = _volume.GetCenter(new Voxel(to[0], to[1], to[2]));
                            float t = 0f, faceSign = 0f;
                            var hit = Vector3.zero;
                            depth[layer - _min[axis]] += tree.TraceRay(start, stop, ref t, ref faceSign, ref hit)
                                ? t
                                : (stop - start).magnitude;
                        }
                    }
                }
            }

            var splitLoc = (_min[axis] + _max[axis]) / 2;
            double sharpest = 0;
            for (var i = 4; i < depth.Length - 4; i++)
            {
                var change = Math.Abs(depth[i] - depth[i - 1]);
                if (change > sharpest)
                {
                    sharpest = change;
                    splitLoc = _min[axis] + i - 1;
                }
            }

            return splitLoc;
        }

        private bool InRegion(Voxel v)
        {
            return v.X >= _min[0] && v.X <= _max[0] && v.Y >= _min[1] && v.Y <= _max[1] && v.Z >= _min[2] &&
                   v.Z <= _max[2];
        }

        /// <summary>
        /// The six faces of a voxel box as quads of the corner numbers GetBoxCorners gives, wound so
        /// that Cross(b - a, c - a) points out.
        /// </summary>
        private static readonly int[][] s_boxFaces =
        {
            new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
            new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 },
        };

        /// <summary>
        /// The corners of every surface voxel's box, the points that bound the voxels.
        /// </summary>
        private List<Vector3> GetBoxCorners()
        {
            var corners = new List<Vector3>((_surfaceVoxels.Count + _newSurfaceVoxels.Count) * 8);
            var half = _volume._scale * 0.5f;
            foreach (var list in new[] { _surfaceVoxels, _newSurfaceVoxels })
            {
                foreach (var v in list)
                {
                    var center = _volume.GetCenter(v);
                    for (var i = 0; i < 8; i++)
                    {
                        corners.Add(center + new Vector3((i & 1) != 0 ? half : -half, (i & 2) != 0 ? half : -half,
                                                         (i & 4) != 0 ? half : -half));
                    }
                }
            }

            return corners;
        }

        private void BuildHull()
        {
            var hull = new ConvexHullInternal(GetBoxCorners(), VHACDImpl.HullDistanceTolerance, int.MaxValue);
            _convexHull = VHACDImpl.MakeHull(hull);
            double voxelCount = _surfaceVoxels.Count + _newSurfaceVoxels.Count + _interiorVoxels.Count;
            double voxelVolume = voxelCount * _volume._scale * _volume._scale * _volume._scale;
            _volumeError = voxelVolume > 0 ? Math.Abs(_convexHull.Volume - voxelVolume) * 100 / voxelVolume : 0;
        }
    }
}
