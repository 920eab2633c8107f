/*
 * Tests how decomposition splits a voxelized shape. Compute runs on the L and on boxes under
 * varied Parameters, checking hull counts and total volume. VoxelHull.Split and FindConcavity are
 * called directly on a root hull made from a flood-filled volume at resolution 32, which
 * VoxelTests.Voxelize builds.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Convexify.Tests
{
    public class SplitTests
    {
        private static ConvexDecomposition ComputeL(Parameters p)
        {
            var (vertices, indices) = Meshes.L();
            return new VHACD(p).Compute(vertices, indices);
        }

        private static VoxelHull Root((System.Collections.Generic.List<Vector3>, System.Collections.Generic.List<int>) mesh)
        {
            return new VoxelHull(VoxelTests.Voxelize(mesh.Item1, mesh.Item2, FillMode.FloodFill, 32));
        }

        [Fact]
        public void Compute_SplitsAnLIntoHullsThatFitItAndLeavesABoxWhole()
        {
            var decomposition = ComputeL(new Parameters());
            // The L must give between two and eight hulls, and their volumes must sum to the L's 6
            // within 0.2.
            Assert.InRange(decomposition.ConvexHulls.Count, 2, 8);
            Assert.Equal(6.0, Meshes.TotalVolume(decomposition), 0.2);

            var (vertices, indices) = Meshes.Box(Vector3.zero, new Vector3(4f, 1f, 1f));
            // A convex 4 x 1 x 1 box is left as one hull.
            Assert.Single(new VHACD().Compute(vertices, indices).ConvexHulls);
        }

        [Fact]
        public void Compute_EachStoppingRuleLimitsTheSplits()
        {
            int full = ComputeL(new Parameters()).ConvexHulls.Count;
            // Depth 0 allows exactly one split, giving two hulls. An allowed error of 100 percent
            // or a minimum edge of 40, longer than the L's 4-unit extent, stops splitting
            // entirely.
            Assert.Equal(2, ComputeL(new Parameters { MaxRecursionDepth = 0 }).ConvexHulls.Count);
            Assert.True(full > 2);
            Assert.Single(ComputeL(new Parameters { MinimumVolumePercentErrorAllowed = 100 }).ConvexHulls);
            Assert.Single(ComputeL(new Parameters { MinEdgeLength = 40 }).ConvexHulls);
        }

        [Fact]
        public void Compute_FindBestPlaneCutsAtTheNotch()
        {
            double middle = Meshes.TotalVolume(ComputeL(new Parameters { MaxRecursionDepth = 0 }));
            double best = Meshes.TotalVolume(ComputeL(new Parameters { MaxRecursionDepth = 0, FindBestPlane = true }));
            // With one split, cutting at the notch leaves less excess volume over the L's 6 than
            // cutting in the middle.
            Assert.True(middle > 6.5 && best < 6.3, $"{middle} {best}");
        }

        [Fact]
        public void Compute_SurfaceOnlyGivesHollowSkins()
        {
            var (vertices, indices) = Meshes.Box(Vector3.zero, new Vector3(2f, 1f, 3f));
            var p = new Parameters { FillMode = FillMode.SurfaceOnly, Resolution = 16 };
            var decomposition = new VHACD(p).Compute(vertices, indices);
            Assert.True(decomposition.ConvexHulls.Count > 6);
            Assert.True(Meshes.TotalVolume(decomposition) < 3.0);
        }

        [Fact]
        public void Split_OpensTheInteriorVoxelsNextToTheCut()
        {
            // The box is four times longer in x than in y or z, and the asserts that follow expect
            // the cut to fall on axis 0.
            var root = Root(Meshes.Box(Vector3.zero, new Vector3(4f, 1f, 1f)));
            root.Split(new Parameters(), out var lower, out var upper);

            Assert.Equal(root._max[0], upper._max[0]);
            // The lower child ends at the middle index and the upper child starts at the next, so
            // no layer is lost or shared.
            Assert.Equal(lower._max[0] + 1, upper._min[0]);
            Assert.Equal((root._min[0] + root._max[0]) / 2, lower._max[0]);
            // The interior voxels in the lower child's last layer become its new surface voxels.
            // The upper child's new surface lies in its first layer.
            int layer = root._interiorVoxels.Count(v => v.X == lower._max[0]);
            Assert.True(layer > 0);
            Assert.Equal(layer, lower._newSurfaceVoxels.Count);
            Assert.All(lower._newSurfaceVoxels, v => Assert.Equal(lower._max[0], v.X));
            Assert.All(upper._newSurfaceVoxels, v => Assert.Equal(upper._min[0], v.X));
            // Each root voxel ends up counted in exactly one set of one child.
            Assert.Equal(root._interiorVoxels.Count + root._surfaceVoxels.Count,
                         lower._interiorVoxels.Count + lower._surfaceVoxels.Count + lower._newSurfaceVoxels.Count +
                         upper._interiorVoxels.Count + upper._surfaceVoxels.Count + upper._newSurfaceVoxels.Count);
            Assert.True(lower._volumeError < 1 && upper._volumeError < 1);
        }

        [Fact]
        public void FindConcavity_CutsWhereTheDepthChangesButNotNearAnEnd()
        {
            // With 4 / 32 = 0.125 per index starting at index 1, the post's end at x = 1 falls at
            // index 1 + 8 = 9.
            var root = Root(Meshes.L());
            // The L's voxels run from x = 0 in steps of 4 / 32 from index 1; the post ends at x = 1.
            Assert.Equal(9, root.FindConcavity(0));

            // A box with a notch a voxel from its end is cut in the middle.
            var (vertices, indices) = Meshes.L();
            // Moving the post's right side from x = 1 to x = 0.05 makes the post narrower than one
            // 0.125 voxel, at the shape's end.
            for (int i = 0; i < vertices.Count; i++)
            {
                if (vertices[i].x == 1f)
                    vertices[i] = new Vector3(0.05f, vertices[i].y, vertices[i].z);
            }

            root = Root((vertices, indices));
            // Integer division gives the middle index between the root's min and max along x.
            Assert.Equal((root._min[0] + root._max[0]) / 2, root.FindConcavity(0));
        }
    }
}
