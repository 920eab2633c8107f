/*
 * Tests the joining of convex hulls. Hull builds a box hull from the box's eight corner points
 * through ConvexHullInternal and VHACDImpl.MakeHull. Cost and MergeHulls are called directly on
 * such hulls, and Compute is run with MaxConvexHulls caps on the L mesh and on three separate
 * boxes.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Convexify.Tests
{
    public class MergeTests
    {
        private static ConvexHull Hull(Vector3 min, Vector3 max)
        {
            var points = Meshes.Box(min, max).Item1;
            // Only the corner points are used; the box's index list is dropped and the hull is
            // rebuilt from the points.
            return VHACDImpl.MakeHull(new ConvexHullInternal(points, VHACDImpl.HullDistanceTolerance, 64));
        }

        [Fact]
        public void Compute_MergesDownToMaxConvexHulls()
        {
            var (vertices, indices) = Meshes.L();
            // The default parameters split the L into more than two hulls, so the later caps
            // really force merging.
            Assert.True(new VHACD().Compute(vertices, indices).ConvexHulls.Count > 2);
            var two = new VHACD(new Parameters { MaxConvexHulls = 2 }).Compute(vertices, indices);
            Assert.Equal(2, two.ConvexHulls.Count);
            Assert.Equal(6.0, Meshes.TotalVolume(two), 0.2);

            var one = Assert.Single(new VHACD(new Parameters { MaxConvexHulls = 1 }).Compute(vertices, indices).ConvexHulls);
            // A single hull must span the L's bounds from the origin to (4, 3, 1). Its volume of 9
            // is the L's 6 plus the triangle (4, 1), (1, 1), (1, 3) of area 3, times depth 1.
            Assert.True((one.MinBounds - Vector3.zero).magnitude < 0.01f && (one.MaxBounds - new Vector3(4f, 3f, 1f)).magnitude < 0.01f);
            Assert.Equal(9.0, one.Volume, 0.05);
        }

        [Fact]
        public void Compute_KeepsAFarBoxApartFromAClosePair()
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            Meshes.AddBox(vertices, indices, Vector3.zero, Vector3.one);
            Meshes.AddBox(vertices, indices, new Vector3(1.2f, 0f, 0f), new Vector3(2.2f, 1f, 1f));
            Meshes.AddBox(vertices, indices, new Vector3(9f, 0f, 0f), new Vector3(10f, 1f, 1f));

            // The close pair sits 0.2 apart and the third box 6.8 beyond. With a cap of two, the
            // pair joins and the far box stays alone, and sorting by min x puts the pair first.
            var hulls = new VHACD(new Parameters { MaxConvexHulls = 2 }).Compute(vertices, indices).ConvexHulls;
            Assert.Equal(2, hulls.Count);
            hulls.Sort((a, b) => a.MinBounds.x.CompareTo(b.MinBounds.x));
            Assert.True((hulls[0].MaxBounds - new Vector3(2.2f, 1f, 1f)).magnitude < 0.02f, hulls[0].MaxBounds.ToString());
            Assert.True((hulls[1].MinBounds - new Vector3(9f, 0f, 0f)).magnitude < 0.02f, hulls[1].MinBounds.ToString());
            Assert.Equal(1.0, hulls[1].Volume, 0.02);
        }

        [Fact]
        public void Cost_IsTheVolumeAJoinAddsByHullNearAndByBoundingBoxFar()
        {
            var a = Hull(Vector3.zero, Vector3.one);
            // Cubes that share a face have a joint hull of volume 2, exactly their sum, so the
            // join adds nothing.
            Assert.Equal(0.0, VHACDImpl.Cost(a, Hull(new Vector3(1f, 0f, 0f), new Vector3(2f, 1f, 1f)), 2.0), 4);
            // Diagonal neighbours: their joint hull adds a wedge, which their joint box would exceed.
            Assert.Equal(0.5, VHACDImpl.Cost(a, Hull(new Vector3(1f, 1f, 0f), new Vector3(2f, 2f, 1f)), 2.0), 4);
            // Far apart: the joint box 5 x 1 x 1 less both volumes.
            Assert.Equal(1.5, VHACDImpl.Cost(a, Hull(new Vector3(4f, 0f, 0f), new Vector3(5f, 1f, 1f)), 2.0), 4);
        }

        [Fact]
        public void MergeHulls_SkipsPairsOfHullsAlreadyMergedAway()
        {
            // Three cubes in a row: after the first join the other zero-cost pair names a hull gone.
            var hulls = new List<ConvexHull>
            {
                Hull(Vector3.zero, Vector3.one),
                Hull(new Vector3(1f, 0f, 0f), new Vector3(2f, 1f, 1f)),
                Hull(new Vector3(2f, 0f, 0f), new Vector3(3f, 1f, 1f)),
            };
            // Capped at one, the three cubes in a row end as a single hull of volume 3. Capped at
            // three, all three are left as they are.
            var merged = Assert.Single(VHACDImpl.MergeHulls(hulls, 1, 3.0));
            Assert.Equal(3.0, merged.Volume, 4);
            Assert.Equal(3, VHACDImpl.MergeHulls(hulls, 3, 3.0).Count);
        }
    }
}
