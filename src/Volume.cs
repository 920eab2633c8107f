using System;
using System.Collections.Generic;
using Convexify.Utils;
using UnityEngine;

namespace Convexify
{
    internal enum VoxelValue : byte
    {
        Undefined,
        Outside,
        Inside,
        Surface
    }

    /// <summary>
    /// Voxel grid over the conditioned mesh. Voxel (x, y, z) is the cube of side _scale centred on
    /// _origin + (x, y, z) * _scale; the first and last voxel along each axis are an empty margin.
    /// </summary>
    internal class Volume
    {
        internal readonly int[] _dims = new int[3];
        internal Vector3 _origin;
        internal float _scale;
        internal readonly List<Voxel> _surfaceVoxels = new List<Voxel>();
        internal readonly List<Voxel> _interiorVoxels = new List<Voxel>();
        private VoxelValue[] _data;

        /// <summary>
        /// Marks every voxel that a triangle touches as surface, then finds the inside by fillMode.
        /// resolution voxels span the longest side; the others follow in proportion.
        /// </summary>
        public void Voxelize(List<Vector3> vertices, List<Triangle> triangles, int resolution, FillMode fillMode,
                             AABBTree tree)
        {
            var bounds = BoundsExtensions.Bounds(vertices);
            var min = bounds.min;
            var size = bounds.size;
            _scale = Math.Max(size.x, Math.Max(size.y, size.z)) / resolution;
            // Each side lies the same fraction of a voxel off a voxel centre, so the voxels reach at
            // most half a voxel past the mesh.
            for (var i = 0; i < 3; i++)
            {
                var cells = size[i] / _scale;
                _dims[i] = (int)cells + 3;
                _origin[i] = min[i] + ((cells - (int)cells) * 0.5f - 1f) * _scale;
            }

            _data = new VoxelValue[_dims[0] * _dims[1] * _dims[2]];
            var lo = new int[3];
            var hi = new int[3];
            foreach (var t in triangles)
            {
                Vector3 a = vertices[t.mI0], b = vertices[t.mI1], c = vertices[t.mI2];
                var tMin = Vector3.Min(a, Vector3.Min(b, c));
                var tMax = Vector3.Max(a, Vector3.Max(b, c));
                for (var i = 0; i < 3; i++)
                {
                    lo[i] = Math.Max(0, (int)Math.Floor((tMin[i] - _origin[i]) / _scale - 0.5f));
                    hi[i] = Math.Min(_dims[i] - 1, (int)Math.Ceiling((tMax[i] - _origin[i]) / _scale + 0.5f));
                }

                for (var x = lo[0]; x <= hi[0]; x++)
                for (var y = lo[1]; y <= hi[1]; y++)
                for (var z = lo[2]; z <= hi[2]; z++)
                {
                    var voxel = new Voxel(x, y, z);
                    if (Get(voxel) == VoxelValue.Undefined &&
                        TriangleBoxOverlap(GetCenter(voxel), _scale * 0.5f, a, b, c))
                    {
                        Set(voxel, VoxelValue.Surface);
                        _surfaceVoxels.Add(voxel);
                    }
                }
            }

            if (fillMode == FillMode.SurfaceOnly)
            {
                return;
            }

            if (fillMode == FillMode.FloodFill)
            {
                FillOutside();
            }
            else
            {
                FillByRaycast(tree);
            }

            for (var i = 0; i < _data.Length; i++)
            {
                if (_data[i] == VoxelValue.Undefined)
                {
                    _data[i] = VoxelValue.Inside;
                    var z = i % _dims[2];
                    var y = i / _dims[2] % _dims[1];
                    _interiorVoxels.Add(new Voxel(i / (_dims[2] * _dims[1]), y, z));
                }
            }
        }

        /// <summary>
        /// Takes a triangle and a cube as separated when some axis parts their projections: the cube's
        /// three axes, the triangle's normal or the cross product of an edge with a cube axis.
        /// Touching counts as overlap.
        /// </summary>
        internal static bool TriangleBoxOverlap(Vector3 center, float halfSize, Vector3 a, Vector3 b, Vector3 c)
        {
            a -= center;
            b -= center;
            c -= center;
            Vector3[] edges = { b - a, c - b, a - c };
            var axes = new List<Vector3> { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
            axes.Add(Vector3.Cross(edges[0], edges[1]));
            for (var i = 0; i < 3; i++)
            {
                foreach (var edge in edges)
                {
                    axes.Add(Vector3.Cross(axes[i], edge));
                }
            }

            foreach (var axis in axes)
            {
                float pa = Vector3.Dot(a, axis), pb = Vector3.Dot(b, axis), pc = Vector3.Dot(c, axis);
                var radius = halfSize * (Math.Abs(axis.x) + Math.Abs(axis.y) + Math.Abs(axis.z));
                if (Math.Min(pa, Math.Min(pb, pc)) > radius || Math.Max(pa, Math.Max(pb, pc)) < -radius)
                {
                    return false;
                }
            }

            return true;
        }

        public VoxelValue Get(Voxel v)
        {
            return _data[(v.X * _dims[1] + v.Y) * _dims[2] + v.Z];
        }

        private void Set(Voxel v, VoxelValue value)
        {
            _data[(v.X * _dims[1] + v.Y) * _dims[2] + v.Z] = value;
        }

        public Vector3 GetCenter(Voxel v)
        {
            return _origin + new Vector3(v.X, v.Y, v.Z) * _scale;
        }

        /// <summary>
        /// Marks as outside all that the margin reaches through undefined voxels, one face step at a
        /// time; voxel 0, 0, 0 lies in the margin.
        /// </summary>
        private void FillOutside()
        {
            var queue = new Queue<Voxel>();
            var start = new Voxel(0, 0, 0);
            Set(start, VoxelValue.Outside);
            queue.Enqueue(start);
            var step = new int[3];
            while (queue.Count > 0)
            {
                var v = queue.Dequeue();
                for (var axis = 0; axis < 3; axis++)
                {
                    for (var sign = -1; sign <= 1; sign += 2)
                    {
                        step[0] = step[1] = step[2] = 0;
                        step[axis] = sign;
                        var n = new Voxel(v.X + step[0], v.Y + step[1], v.Z + step[2]);
                        if (n[axis] >= 0 && n[axis] < _dims[axis] && Get(n) == VoxelValue.Undefined)
                        {
                            Set(n, VoxelValue.Outside);
                            queue.Enqueue(n);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Casts the six axis rays from every voxel that is not surface: inside when three or more
        /// leave the mesh through a face and none enters it.
        /// </summary>
        private void FillByRaycast(AABBTree tree)
        {
            for (var x = 0; x < _dims[0]; x++)
            for (var y = 0; y < _dims[1]; y++)
            for (var z = 0; z < _dims[2]; z++)
            {
                var voxel = new Voxel(x, y, z);
                if (Get(voxel) != VoxelValue.Undefined)
                {
                    continue;
                }

                uint inside = 0, outside = 0;
                var start = GetCenter(voxel);
                for (var axis = 0; axis < 3; axis++)
                {
                    var dir = Vector3.zero;
                    dir[axis] = 1f;
                    tree.TraceRay(start, dir, ref inside, ref outside);
                    tree.TraceRay(start, -dir, ref inside, ref outside);
                }

                if (inside < 3 || outside > 0)
                {
                    Set(voxel, VoxelValue.Outside);
                }
            }
        }
    }
}
