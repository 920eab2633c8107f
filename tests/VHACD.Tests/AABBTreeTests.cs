/*
 * Checks an AABBTree built over triangle lists against brute-force loops over every triangle. Ray
 * tracing must agree with the two-sided ray-triangle test on whether anything is hit and on the
 * nearest hit parameter. The closest-point query must find the same nearest surface distance,
 * accepting a radius just above it and rejecting one just below. A closed box then checks the
 * inside and outside hit counters and the segment form of TraceRay. Each random test seeds
 * System.Random, so every run draws the same points.
 */
using System.Collections.Generic;
using Convexify.Utils;
using UnityEngine;
using Xunit;

namespace Convexify.Tests
{
    public class AABBTreeTests
    {
        /// <summary>
        /// Each coordinate is drawn from [0, 1) and the vector is scaled, so size 10 gives points
        /// in [0, 10) on every axis.
        /// </summary>
        private static Vector3 RandomPoint(System.Random random, float size)
        {
            return new Vector3((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble()) * size;
        }

        /// <summary>
        /// Small scattered triangles, so the tree has many levels and most rays cross a child's box
        /// without hitting its faces.
        /// </summary>
        private static (List<Vector3>, List<Triangle>) Scatter(System.Random random)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<Triangle>();
            // Each triangle gets three new vertices at 3i, 3i + 1 and 3i + 2, none shared. Its two
            // later corners lie within one unit of the first along each positive axis, so the 300
            // triangles spread over the 10-unit cube.
            for (int i = 0; i < 300; i++)
            {
                var corner = RandomPoint(random, 10f);
                vertices.Add(corner);
                vertices.Add(corner + RandomPoint(random, 1f));
                vertices.Add(corner + RandomPoint(random, 1f));
                triangles.Add(new Triangle(3 * i, 3 * i + 1, 3 * i + 2));
            }

            return (vertices, triangles);
        }

        [Fact]
        public void TraceRay_FindsTheNearestHitOfEveryFace()
        {
            var random = new System.Random(7);
            var (vertices, triangles) = Scatter(random);
            var tree = new AABBTree(vertices, triangles);
            int hits = 0;
            for (int r = 0; r < 500; r++)
            {
                var start = RandomPoint(random, 10f);
                // Subtracting Vector3.one from a point in [0, 2) gives components in [-1, 1), so
                // the normalised directions reach every octant.
                var dir = (RandomPoint(random, 2f) - Vector3.one).normalized;

                // float.MaxValue stands for no hit, and comparing against it below turns the
                // brute-force result into the expected hit flag.
                float nearest = float.MaxValue;
                foreach (var t in triangles)
                {
                    float ht = 0, u = 0, v = 0, w = 0, sign = 0;
                    var n = Vector3.zero;
                    if (AABBTreeUtils.IntersectRayTriTwoSided(start, dir, vertices[t.mI0], vertices[t.mI1],
                                                              vertices[t.mI2], ref ht, ref u, ref v, ref w, ref sign, ref n)
                        && ht < nearest)
                        nearest = ht;
                }

                float tt = 0, uu = 0, vv = 0, ww = 0, faceSign = 0;
                int face = -1;
                bool hit = tree.TraceRay(start, dir, ref tt, ref uu, ref vv, ref ww, ref faceSign, ref face);
                Assert.Equal(nearest < float.MaxValue, hit);
                if (hit)
                {
                    hits++;
                    // The distances must agree to four decimal places, so the tree has to report
                    // the nearest face, not just any face it reaches.
                    Assert.Equal(nearest, tt, 4);
                }
            }

            // More than 50 of the 500 rays must hit, so the loop cannot pass just because almost
            // every ray misses.
            Assert.True(hits > 50);
        }

        [Fact]
        public void GetClosestPointWithinDistance_FindsTheNearestSurfacePointInRange()
        {
            var random = new System.Random(11);
            var (vertices, triangles) = Scatter(random);
            var tree = new AABBTree(vertices, triangles);
            for (int r = 0; r < 300; r++)
            {
                var point = RandomPoint(random, 10f);
                float nearest = float.MaxValue;
                foreach (var t in triangles)
                {
                    var p = AABBTreeUtils.ClosestPointOnTriangle(vertices[t.mI0], vertices[t.mI1], vertices[t.mI2],
                                                                 point, out _, out _);
                    nearest = System.Math.Min(nearest, (p - point).magnitude);
                }

                var closest = Vector3.zero;
                // The radius is 1% above the true distance plus 1e-4. The added term keeps the
                // radius positive when the point lies on a face. A radius 1% below the distance
                // must find no point.
                Assert.True(tree.GetClosestPointWithinDistance(point, nearest * 1.01f + 1e-4f, ref closest));
                Assert.Equal(nearest, (closest - point).magnitude, 3);
                Assert.False(tree.GetClosestPointWithinDistance(point, nearest * 0.99f, ref closest));
            }
        }

        [Fact]
        public void TraceRay_CountsHitsFromInsideAndOutsideAClosedMesh()
        {
            var (vertices, indices) = Meshes.Box(Vector3.zero, Vector3.one);
            var triangles = new List<Triangle>();
            for (int i = 0; i < indices.Count; i += 3)
                triangles.Add(new Triangle(indices[i], indices[i + 1], indices[i + 2]));
            var tree = new AABBTree(vertices, triangles);

            // The counters are passed by ref and never reset, so the totals cover all three calls.
            // One ray starts at the box centre, one starts below the box, and the ray starting
            // above the box points away and returns false.
            uint inside = 0, outside = 0;
            Assert.True(tree.TraceRay(new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0f, 1f, 0f), ref inside, ref outside));
            Assert.True(tree.TraceRay(new Vector3(0.5f, -1f, 0.5f), new Vector3(0f, 1f, 0f), ref inside, ref outside));
            Assert.False(tree.TraceRay(new Vector3(0.5f, 2f, 0.5f), new Vector3(0f, 1f, 0f), ref inside, ref outside));
            Assert.Equal(1u, inside);
            Assert.Equal(1u, outside);

            // A segment hits only faces between its ends, and t is a distance.
            float t = 0, faceSign = 0;
            var hit = Vector3.zero;
            // The segment runs from z = -0.4 to z = 0.1 and crosses the face z = 0 after 0.4
            // units. As a fraction of the 0.5-long segment the hit would be at 0.8, so the
            // expected 0.4 shows that t is a distance.
            Assert.True(tree.TraceRay(new Vector3(0.5f, 0.5f, -0.4f), new Vector3(0.5f, 0.5f, 0.1f), ref t, ref faceSign, ref hit));
            Assert.Equal(0.4f, t, 4);
            Assert.True((hit - new Vector3(0.5f, 0.5f, 0f)).magnitude < 1e-4f);
            // This segment lies wholly below z = 0, so the box lying ahead of it on the same line
            // is beyond its far end.
            Assert.False(tree.TraceRay(new Vector3(0.5f, 0.5f, -3f), new Vector3(0.5f, 0.5f, -1f), ref t, ref faceSign, ref hit));
        }
    }
}
