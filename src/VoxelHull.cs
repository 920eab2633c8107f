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
