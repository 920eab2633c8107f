/*
 * Tests the public VHACD API on a box from (-1, 0, 2) to (1, 1, 5), with volume 2 x 1 x 3 = 6.
 * Compute and ComputeAsync run from lists and from a Mesh, with their argument checks. Async
 * computing is one call at a time per object, and an earlier result is unchanged by later calls.
 * Colliders and meshes come from hulls with set names, parents and trigger and convex flags.
 * AssertIsBox holds each result to one hull with the box's volume, bounds and centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Convexify.Tests
{
    public class VHACDTests
    {
        /// <summary>
        /// The centre of this box is (0, 0.5, 3.5), which AssertIsBox compares against.
        /// </summary>
        private static readonly Vector3 s_min = new Vector3(-1f, 0f, 2f);
        private static readonly Vector3 s_max = new Vector3(1f, 1f, 5f);

        private static void AssertIsBox(ConvexDecomposition decomposition)
        {
            var hull = Assert.Single(decomposition.ConvexHulls);
            Assert.Equal(6.0, hull.Volume, 0.06);
            Assert.True((hull.MinBounds - s_min).magnitude < 0.01f, hull.MinBounds.ToString());
            Assert.True((hull.MaxBounds - s_max).magnitude < 0.01f, hull.MaxBounds.ToString());
            Assert.True((hull.Center - (s_min + s_max) * 0.5f).magnitude < 0.01f, hull.Center.ToString());
        }

        /// <summary>
        /// A 10 x 10 grid of boxes, slow enough to still be running when a second call comes.
        /// </summary>
        private static (List<Vector3>, List<int>) ManyBoxes()
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            for (int i = 0; i < 100; i++)
            {
                // Unit boxes start every 2 units in x and y, leaving gaps of 1. Index i = 37 gives
                // the box starting at (14, 6, 0).
                var min = new Vector3(i % 10 * 2, i / 10 * 2, 0);
                Meshes.AddBox(vertices, indices, min, min + Vector3.one);
            }

            return (vertices, indices);
        }

        [Fact]
        public void Compute_BoxGivesOneHullOfItsVolumeAndCorners()
        {
            var (vertices, indices) = Meshes.Box(s_min, s_max);
            var vhacd = new VHACD();
            AssertIsBox(vhacd.Compute(vertices, indices));
            Assert.Throws<ArgumentNullException>(() => vhacd.Compute(null, indices));
            Assert.Throws<ArgumentNullException>(() => vhacd.Compute(vertices, null));
        }

        [Fact]
        public void Compute_FromMeshChecksTheMeshAndSubMesh()
        {
            var (vertices, indices) = Meshes.Box(s_min, s_max);
            var mesh = Meshes.ToMesh(vertices, indices);
            var vhacd = new VHACD();
            AssertIsBox(vhacd.Compute(mesh, 0));
            Assert.Throws<ArgumentNullException>(() => vhacd.Compute(null, 0));
            // The mesh has a single submesh at index 0, so both 1 and -1 are out of range.
            Assert.Throws<ArgumentException>(() => vhacd.Compute(mesh, 1));
            Assert.Throws<ArgumentException>(() => vhacd.Compute(mesh, -1));
            // UploadMeshData(true) makes the mesh's data unreadable from script, so Compute must
            // reject it even for submesh 0.
            mesh.UploadMeshData(true);
            Assert.Throws<ArgumentException>(() => vhacd.Compute(mesh, 0));
        }

        [Fact]
        public async Task ComputeAsync_BothFormsGiveTheSameResultAndRunOneAtATime()
        {
            var (vertices, indices) = Meshes.Box(s_min, s_max);
            var vhacd = new VHACD();
            AssertIsBox(await vhacd.ComputeAsync(vertices, indices));
            AssertIsBox(await vhacd.ComputeAsync(Meshes.ToMesh(vertices, indices), 0));

            var (manyVertices, manyIndices) = ManyBoxes();
            // The first task is not awaited, so it is still running when the second call arrives
            // and is refused.
            var first = vhacd.ComputeAsync(manyVertices, manyIndices);
            await Assert.ThrowsAsync<InvalidOperationException>(() => vhacd.ComputeAsync(vertices, indices));
            Assert.NotEmpty((await first).ConvexHulls);

            // Index 99 is beyond the box's eight vertices. The successful call after the failure
            // shows that the failure does not leave the object refusing further work.
            var badIndices = new List<int>(indices) { 0, 1, 99 };
            await Assert.ThrowsAnyAsync<Exception>(() => vhacd.ComputeAsync(vertices, badIndices));
            AssertIsBox(await vhacd.ComputeAsync(vertices, indices));
        }

        [Fact]
        public void Compute_AnEarlierResultStaysWhenTheObjectComputesAgain()
        {
            var vhacd = new VHACD();
            var (vertices, indices) = Meshes.Box(s_min, s_max);
            var first = vhacd.Compute(vertices, indices);
            var (otherVertices, otherIndices) = Meshes.Box(Vector3.zero, Vector3.one);
            vhacd.Compute(otherVertices, otherIndices);
            AssertIsBox(first);
        }

        [Fact]
        public void GenerateColliders_NamesParentsAndFlagsOneColliderPerHull()
        {
            var (vertices, indices) = Meshes.Box(s_min, s_max);
            var vhacd = new VHACD();
            var decomposition = vhacd.Compute(vertices, indices);

            // Without a target the collider is named Collider-0 and has no parent. With a target,
            // its name is prefixed by the target's name and it is parented to it.
            var collider = (MeshCollider)Assert.Single(vhacd.GenerateColliders(decomposition));
            Assert.Equal("Collider-0", collider.name);
            Assert.Null(collider.transform.parent);

            var target = new GameObject("Target");
            collider = (MeshCollider)Assert.Single(vhacd.GenerateColliders(decomposition, target));
            Assert.Equal("Target-Collider-0", collider.name);
            Assert.Same(target.transform, collider.transform.parent);
            // Colliders from the synchronous call are both convex and triggers.
            Assert.True(collider.convex);
            Assert.True(collider.isTrigger);
            Assert.Equal(decomposition.ConvexHulls[0].Points.Count, MeshVertices(collider.sharedMesh).Count);

            // An empty hull added to the decomposition yields no collider, so the count stays at
            // one.
            decomposition.ConvexHulls.Add(new ConvexHull());
            Assert.Single(vhacd.GenerateColliders(decomposition));
        }

        [Fact]
        public async Task GenerateCollidersAsync_GivesBakedCollidersThatAreNotTriggers()
        {
            var (vertices, indices) = Meshes.Box(s_min, s_max);
            var vhacd = new VHACD();
            var decomposition = vhacd.Compute(vertices, indices);
            var target = new GameObject("Target");

            var collider = (MeshCollider)Assert.Single(await vhacd.GenerateCollidersAsync(decomposition, target));
            Assert.Equal("Target-Collider-0", collider.name);
            Assert.Same(target.transform, collider.transform.parent);
            Assert.True(collider.convex);
            // Unlike the synchronous form, the async form leaves isTrigger off.
            Assert.False(collider.isTrigger);
            Assert.Equal(decomposition.ConvexHulls[0].Points.Count, MeshVertices(collider.sharedMesh).Count);

            // Two calls on one object overlap; each builds its colliders from its own meshes. The
            // overlap is a race, so it is tried a few times.
            var manyHulls = new ConvexDecomposition(Enumerable.Repeat(decomposition.ConvexHulls[0], 32).ToList());
            for (int i = 0; i < 3; i++)
            {
                var both = await Task.WhenAll(vhacd.GenerateCollidersAsync(manyHulls), vhacd.GenerateCollidersAsync(decomposition));
                // Counts of 32 and 1 show that neither overlapping call picked up the other's
                // meshes.
                Assert.Equal(32, both[0].Count);
                Assert.Single(both[1]);
            }
        }

        [Fact]
        public void ConvexHull_GeneratesItsMeshAndColliderAndNamesItself()
        {
            var (vertices, indices) = Meshes.Box(s_min, s_max);
            var hull = new VHACD().Compute(vertices, indices).ConvexHulls[0];

            var mesh = hull.GenerateMesh();
            Assert.Equal("ConvexHull-Mesh-0", mesh.name);
            // The mesh keeps the hull's points and indices in the same order, not just the same
            // sets.
            Assert.Equal(hull.Points, MeshVertices(mesh));
            var meshIndices = new List<int>();
            mesh.GetIndices(meshIndices, 0);
            Assert.Equal(hull.Indices, meshIndices);

            var collider = hull.GenerateCollider("Hull");
            Assert.Equal("Hull", collider.name);
            Assert.True(collider.convex);
            Assert.True(collider.isTrigger);

            // The triangle count is Indices.Count / 3, and an empty hull prints 0 for both counts.
            Assert.Equal($"CH 0 ({hull.Points.Count} points, {hull.Indices.Count / 3} triangles)", hull.ToString());
            Assert.Equal("CH 0 (0 points, 0 triangles)", new ConvexHull().ToString());
        }

        /// <summary>
        /// Copies a mesh's vertices into a new list so it can be compared with a hull's Points.
        /// </summary>
        private static List<Vector3> MeshVertices(Mesh mesh)
        {
            var result = new List<Vector3>();
            mesh.GetVertices(result);
            return result;
        }
    }
}
