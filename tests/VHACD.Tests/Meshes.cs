/*
 * Builds the closed meshes the tests share. AddBox lays out eight corners of an axis-aligned box
 * and indexes them through a fixed triangle table. L extrudes a six-corner outline from z = 0 to z
 * = 1, ToMesh turns vertex and index lists into a Unity Mesh, and TotalVolume sums a
 * decomposition's hull volumes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Convexify.Tests
{
    /// <summary>
    /// Closed test meshes wound as Unity winds them: Cross(b - a, c - a) points out.
    /// </summary>
    internal static class Meshes
    {
        /// <summary>
        /// Twelve triangles over the corners AddBox makes: 0 to 3 go round the min-z square as
        /// (min.x, min.y), (max.x, min.y), (max.x, max.y), (min.x, max.y), and 4 to 7 repeat this
        /// at max z. For example, 0, 2, 1 gives Cross((1, 1, 0), (1, 0, 0)) = (0, 0, -1), pointing
        /// out of the bottom face.
        /// </summary>
        private static readonly int[] s_boxTriangles =
        {
            0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
            1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7,
        };

        /// <summary>
        /// Appends the box from min to max.
        /// </summary>
        public static void AddBox(List<Vector3> vertices, List<int> indices, Vector3 min, Vector3 max)
        {
            int first = vertices.Count;
            for (int i = 0; i < 8; i++)
            {
                // i & 3 picks the corner of the square and i >= 4 picks max z, so i = 6 gives
                // (max.x, max.y, max.z).
                int corner = i & 3;
                vertices.Add(new Vector3(corner == 1 || corner == 2 ? max.x : min.x, corner >= 2 ? max.y : min.y,
                                         i >= 4 ? max.z : min.z));
            }

            foreach (int index in s_boxTriangles)
            {
                // Offsetting by the vertex count before the call keeps each appended box's
                // triangles on its own eight vertices.
                indices.Add(first + index);
            }
        }

        public static (List<Vector3>, List<int>) Box(Vector3 min, Vector3 max)
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            AddBox(vertices, indices, min, max);
            return (vertices, indices);
        }

        /// <summary>
        /// A 4 x 1 x 1 foot with a 1 x 2 x 1 post on its left end: volume 6, notch at x = 1.
        /// </summary>
        public static (List<Vector3>, List<int>) L()
        {
            var vertices = new List<Vector3>();
            // Six x, y pairs trace the outline counter-clockwise. The z = 0 layer becomes vertices
            // 0 to 5 and the z = 1 layer becomes vertices 6 to 11.
            float[] xy = { 0, 0, 4, 0, 4, 1, 1, 1, 1, 3, 0, 3 };
            for (int z = 0; z < 2; z++)
            {
                for (int i = 0; i < 12; i += 2)
                {
                    vertices.Add(new Vector3(xy[i], xy[i + 1], z));
                }
            }

            // Four triangles cover the outline at z = 0, wound to face down, and four at z = 1,
            // wound to face up.
            var indices = new List<int>
            {
                0, 2, 1, 0, 3, 2, 0, 5, 3, 3, 5, 4, 6, 7, 8, 6, 8, 9, 6, 9, 11, 9, 10, 11,
            };
            for (int i = 0; i < 6; i++)
            {
                int next = (i + 1) % 6;
                // Each outline edge becomes a side quad of two triangles joining the two layers.
                // The modulo wraps the last edge back to corner 0.
                indices.AddRange(new[] { i, next, next + 6, i, next + 6, i + 6 });
            }

            return (vertices, indices);
        }

        public static Mesh ToMesh(List<Vector3> vertices, List<int> indices)
        {
            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            return mesh;
        }

        /// <summary>
        /// An empty decomposition gives 0.
        /// </summary>
        public static double TotalVolume(ConvexDecomposition decomposition)
        {
            double volume = 0;
            foreach (var hull in decomposition.ConvexHulls)
            {
                volume += hull.Volume;
            }

            return volume;
        }
    }
}
