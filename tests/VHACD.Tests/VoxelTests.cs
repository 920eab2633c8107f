/*
 * Tests voxelization and how it shapes the hulls of a 2 x 1 x 3 box of volume 6. Voxelize groups
 * an index list into triangles, builds an AABBTree over them and fills a Volume; SplitTests also
 * uses it. The tests cover shrink-wrap on and off, coarse and fine resolutions, the
 * MaxNumVerticesPerCH cap, each FillMode's voxel sets and total volume, and the triangle-box
 * overlap test.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Convexify.Tests
{
    public class VoxelTests
    {
        private static readonly Vector3 s_size = new Vector3(2f, 1f, 3f);

        private static ConvexDecomposition Compute(Parameters p, (List<Vector3>, List<int>) mesh)
        {
            return new VHACD(p).Compute(mesh.Item1, mesh.Item2);
        }

        internal static Volume Voxelize(List<Vector3> vertices, List<int> indices, FillMode fillMode, int resolution)
        {
            var triangles = new List<Triangle>();
            // The index count must be a multiple of three, since each step reads i + 2.
            for (int i = 0; i < indices.Count; i += 3)
                triangles.Add(new Triangle(indices[i], indices[i + 1], indices[i + 2]));
            var volume = new Volume();
            volume.Voxelize(vertices, triangles, resolution, fillMode, new AABBTree(vertices, triangles));
            return volume;
        }

        [Fact]
        public void Compute_ShrinkWrapBringsTheVoxelHullBackToTheBox()
        {
            var box = Meshes.Box(Vector3.zero, s_size);
            var wrapped = Assert.Single(Compute(new Parameters(), box).ConvexHulls);
            // With shrink-wrap the hull matches the box's volume within 0.01. Without it, the
            // voxels' hull exceeds 6.3.
            Assert.Equal(6.0, wrapped.Volume, 0.01);
            var loose = Assert.Single(Compute(new Parameters { ShrinkWrap = false }, box).ConvexHulls);
            Assert.True(loose.Volume > 6.3, loose.Volume.ToString());
        }

        [Fact]
        public void Compute_AFinerResolutionFitsTheVoxelsCloser()
        {
            var box = Meshes.Box(Vector3.zero, s_size);
            var coarse = Compute(new Parameters { Resolution = 16, ShrinkWrap = false }, box).ConvexHulls[0];
            var fine = Compute(new Parameters { Resolution = 64, ShrinkWrap = false }, box).ConvexHulls[0];
            // Coarser voxels overhang the box further, so the unwrapped hull at 16 is larger than
            // at 64 and both exceed 6. Shrink-wrap brings both back to 6.
            Assert.True(coarse.Volume > fine.Volume && fine.Volume > 6.0, $"{coarse.Volume} {fine.Volume}");
            Assert.Equal(6.0, Compute(new Parameters { Resolution = 16 }, box).ConvexHulls[0].Volume, 0.01);
            Assert.Equal(6.0, Compute(new Parameters { Resolution = 64 }, box).ConvexHulls[0].Volume, 0.01);
        }

        [Fact]
        public void Compute_MaxNumVerticesPerCHCapsEveryHull()
        {
            // A tilted box: its voxels form steps, whose hull has many corners.
            var (vertices, indices) = Meshes.Box(Vector3.zero, s_size);
            for (int i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                // A rotation about z by the angle with cosine 0.8 and sine 0.6 is followed by one
                // about x by the same angle. Since 0.8 squared plus 0.6 squared is 1, the box
                // keeps its size but no face stays axis-aligned.
                v = new Vector3(v.x * 0.8f - v.y * 0.6f, v.x * 0.6f + v.y * 0.8f, v.z);
                vertices[i] = new Vector3(v.x, v.y * 0.8f - v.z * 0.6f, v.y * 0.6f + v.z * 0.8f);
            }

            // An allowed error of 100 keeps the box whole, and shrink-wrap is off so the hull
            // follows the voxel steps.
            var p = new Parameters { ShrinkWrap = false, MinimumVolumePercentErrorAllowed = 100 };
            Assert.Contains(Compute(p, (vertices, indices)).ConvexHulls, h => h.Points.Count > 8);
            p.MaxNumVerticesPerCH = 8;
            var hulls = Compute(p, (vertices, indices)).ConvexHulls;
            Assert.NotEmpty(hulls);
            // Each hull must have between 4 points, the fewest that enclose a volume, and the cap
            // of 8.
            Assert.All(hulls, h => Assert.InRange(h.Points.Count, 4, 8));
        }

        [Theory]
        [InlineData(FillMode.FloodFill)]
        [InlineData(FillMode.SurfaceOnly)]
        [InlineData(FillMode.RaycastFill)]
        public void Compute_EveryFillModeCoversTheBox(FillMode fillMode)
        {
            var decomposition = Compute(new Parameters { FillMode = fillMode, Resolution = 16 },
                                        Meshes.Box(Vector3.zero, s_size));
            // SurfaceOnly takes the box as a hollow skin.
            Assert.InRange(Meshes.TotalVolume(decomposition), fillMode == FillMode.SurfaceOnly ? 0.5 : 5.7, 6.5);
        }

        [Fact]
        public void Voxelize_FillsTheInsideOfAClosedBoxOnlyAndByEachMode()
        {
            var (vertices, indices) = Meshes.Box(Vector3.zero, s_size);
            var flood = Voxelize(vertices, indices, FillMode.FloodFill, 16);
            var raycast = Voxelize(vertices, indices, FillMode.RaycastFill, 16);
            Assert.NotEmpty(flood._interiorVoxels);
            // Flood fill and raycast fill must produce the same voxels in the same order.
            Assert.Equal(flood._interiorVoxels, raycast._interiorVoxels);
            Assert.Equal(flood._surfaceVoxels, raycast._surfaceVoxels);
            Assert.Empty(Voxelize(vertices, indices, FillMode.SurfaceOnly, 16)._interiorVoxels);

            // 16 voxels span the longest side, 3: the box holds 11 x 6 x 17 voxel centres, the outer
            // layer of them surface.
            Assert.Equal(11 * 6 * 17 - 9 * 4 * 15, flood._surfaceVoxels.Count);
            // Removing one outer layer on each side leaves 9 x 4 x 15 = 540 interior centres out
            // of 11 x 6 x 17 = 1122, so the surface count above is 582.
            Assert.Equal(9 * 4 * 15, flood._interiorVoxels.Count);

            // The last six indices are the two triangles of the min-x face. With that face open
            // the fill escapes, and no voxel counts as interior.
            indices.RemoveRange(indices.Count - 6, 6);
            Assert.Empty(Voxelize(vertices, indices, FillMode.FloodFill, 16)._interiorVoxels);
        }

        [Fact]
        public void TriangleBoxOverlap_CountsATriangleThatOnlyClipsACorner()
        {
            // The three points sum to 1.4 in x + y + z and lie in that plane.
            var a = new Vector3(0.4f, 0.4f, 0.6f);
            var b = new Vector3(0.4f, 0.6f, 0.4f);
            var c = new Vector3(0.6f, 0.4f, 0.4f);
            // The unit cube around the origin reaches (0.5, 0.5, 0.5); the plane x + y + z = 1.4 cuts
            // its corner off, x + y + z = 1.6 passes it by though the triangle's box still overlaps.
            Assert.True(Volume.TriangleBoxOverlap(Vector3.zero, 0.5f, a, b, c));
            // Adding 0.2 / 3 on each axis raises x + y + z by 0.2, from 1.4 to 1.6, past the
            // corner's 1.5.
            var lift = Vector3.one * (0.2f / 3f);
            Assert.False(Volume.TriangleBoxOverlap(Vector3.zero, 0.5f, a + lift, b + lift, c + lift));
            // In the plane z = 0 through the cube, with its box over the cube's, but its edge
            // x + y = 1.1 keeps it off the corner.
            Assert.False(Volume.TriangleBoxOverlap(Vector3.zero, 0.5f, new Vector3(0.8f, 0.3f, 0f),
                                                   new Vector3(0.3f, 0.8f, 0f), new Vector3(2f, 2f, 0f)));
        }
    }
}
