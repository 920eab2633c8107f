/*
 * Compares KdTree.GetNearest with a linear scan over every stored point, using radii just above
 * and just below the true distance. A second test builds a triangle soup from a box, giving each
 * triangle corner its own slightly shifted vertex, and expects VHACD.Compute to treat the soup as
 * one solid.
 */
using UnityEngine;
using Xunit;

namespace Convexify.Tests
{
    public class KdTreeTests
    {
        [Fact]
        public void GetNearest_FindsTheNearestPointWithinItsRadiusOnly()
        {
            var tree = new KdTree();
            var random = new System.Random(5);
            for (int i = 0; i < 300; i++)
            {
                tree.Add(new Vector3((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble()));
            }

            for (int i = 0; i < 300; i++)
            {
                var query = new Vector3((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble());
                int nearest = 0;
                // The scan replaces the candidate only on a strictly smaller squared distance, so
                // a tie keeps the lower index.
                for (int j = 1; j < tree.GetVCount(); j++)
                {
                    if ((tree.GetPosition(j) - query).sqrMagnitude < (tree.GetPosition(nearest) - query).sqrMagnitude)
                        nearest = j;
                }

                float distance = (tree.GetPosition(nearest) - query).magnitude;
                // A radius 0.1% above the true distance must find that same index, and a radius
                // 0.1% below must find nothing. The radius is passed as a double.
                int index = tree.GetNearest(query, distance * 1.001, out bool found);
                Assert.True(found);
                Assert.Equal(nearest, index);
                tree.GetNearest(query, distance * 0.999, out found);
                Assert.False(found);
            }
        }

        [Fact]
        public void Compute_WeldsASoupOfSeparateTriangleCornersIntoOneSolid()
        {
            var (vertices, indices) = Meshes.Box(Vector3.zero, Vector3.one);
            var soupVertices = new System.Collections.Generic.List<Vector3>();
            var soupIndices = new System.Collections.Generic.List<int>();
            // Corners at even positions in the index list move 0.0002 along x. Neighbouring copies
            // of a box corner therefore never coincide exactly, yet one hull of volume about 1 is
            // still expected.
            var nudge = new Vector3(0.0002f, 0f, 0f);
            for (int i = 0; i < indices.Count; i++)
            {
                soupIndices.Add(soupVertices.Count);
                soupVertices.Add(vertices[indices[i]] + (i % 2 == 0 ? nudge : Vector3.zero));
            }

            var hull = Assert.Single(new VHACD().Compute(soupVertices, soupIndices).ConvexHulls);
            Assert.Equal(1.0, hull.Volume, 0.02);
        }
    }
}
