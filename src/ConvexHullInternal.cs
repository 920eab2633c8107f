/*
 * Builds a 3D convex hull incrementally from one or two vertex lists. Input points are sorted and
 * deduplicated, then indexed by a bounding-box tree that answers support queries: it returns the
 * farthest unmarked point along a direction, pruning subtrees and dropping marked points.
 * Directions from a tessellated octahedron choose four spread-out points forming the starting
 * tetrahedron. Hull growth then repeatedly takes a face, fetches the farthest point along its
 * normal, flood-fills the faces that point can see, and replaces them with a fan of new faces
 * around the horizon. Results are read from the hull vertex array and the face list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Convexify.Utils;
using UnityEngine;

namespace Convexify
{
    internal class ConvexHullInternal
    {
        /// <summary>
        /// Maximum number of point indices per tree leaf; subsets at or below this size become
        /// leaves.
        /// </summary>
        internal const int VHACD_CONVEXHULL_3D_VERTEX_CLUSTER_SIZE = 8;
        /// <summary>
        /// Fixed capacity of the explicit stack used by the support-vertex search.
        /// </summary>
        private const int VHACD_STACK_DEPTH_3D = 64;

        /// <summary>
        /// Length of the bounding-box diagonal of the deduplicated points; the distance tolerances
        /// below are scaled by it or by its square.
        /// </summary>
        private double _diag;
        /// <summary>
        /// Hull vertices in the order they were added; the first four form the starting
        /// tetrahedron.
        /// </summary>
        private Vector3[] _points;

        /// <summary>
        /// Per-point flag over the sorted, deduplicated input, set once a point becomes a hull
        /// vertex so that support queries skip it.
        /// </summary>
        private bool[] _mark;

        /// <summary>
        /// Tree over the sorted input points; support queries with removal can replace its root.
        /// </summary>
        internal ConvexHullAABBTreeNode _tree;

        /// <summary>
        /// Live hull faces; faces that become visible to a new point are removed, so after the
        /// build it holds the final surface.
        /// </summary>
        private List<ConvexHullFace> _list = new List<ConvexHullFace>();

        /// <summary>
        /// Fixed set of 128 unit directions used to probe for well-separated starting points.
        /// </summary>
        private class ndNormalMap
        {
            public Vector3[] _normal = new Vector3[128];
            public int _count = 128;

            public ndNormalMap()
            {
                var p0 = new Vector3(1.0f, 0.0f, 0.0f);
                var p1 = new Vector3(-1.0f, 0.0f, 0.0f);
                var p2 = new Vector3(0.0f, 1.0f, 0.0f);
                var p3 = new Vector3(0.0f, -1.0f, 0.0f);
                var p4 = new Vector3(0.0f, 0.0f, 1.0f);
                var p5 = new Vector3(0.0f, 0.0f, -1.0f);

                var count = 0;
                // Each of the 8 octant triangles is split twice into 4, giving 8 × 16 = 128 leaf
                // triangles with one normal each, which exactly fills the array.
                var level = 2;
                TessellateTriangle(level, p4, p0, p2, ref count);
                TessellateTriangle(level, p0, p5, p2, ref count);
                TessellateTriangle(level, p5, p1, p2, ref count);
                TessellateTriangle(level, p1, p4, p2, ref count);
                TessellateTriangle(level, p0, p4, p3, ref count);
                TessellateTriangle(level, p5, p0, p3, ref count);
                TessellateTriangle(level, p1, p5, p3, ref count);
                TessellateTriangle(level, p4, p1, p3, ref count);
            }

            public static ndNormalMap GetNormalMap()
            {
                return new ndNormalMap();
            }


            /// <summary>
            /// Splits a spherical triangle at its edge midpoints, pushed back onto the unit sphere,
            /// and recurses into the four children; at level zero it stores the triangle's face
            /// normal.
            /// </summary>
            private void TessellateTriangle(int level, Vector3 p0, Vector3 p1, Vector3 p2, ref int count)
            {
                if (level != 0)
                {
                    var p01 = p0 + p1;
                    var p12 = p1 + p2;
                    var p20 = p2 + p0;

                    p01 *= 1.0f / p01.magnitude;
                    p12 *= 1.0f / p12.magnitude;
                    p20 *= 1.0f / p20.magnitude;

                    TessellateTriangle(level - 1, p0, p01, p20, ref count);
                    TessellateTriangle(level - 1, p1, p12, p01, ref count);
                    TessellateTriangle(level - 1, p2, p20, p12, ref count);

                    TessellateTriangle(level - 1, p01, p12, p20, ref count);
                }
                else
                {
                    var n = new Plane(p0, p1, p2);
                    // The storage slot comes from BitUtils.BitReversal of the running count over
                    // the array length, rather than from the count itself.
                    var i = BitUtils.BitReversal(count, _normal.Length);

                    _normal[i] = n.normal.normalized;
                    count++;
                }
            }
        }

        /// <summary>
        /// With fewer than four input vertices nothing is built, and the vertex pool stays null.
        /// </summary>
        public ConvexHullInternal(List<Vector3> inputVertices, double distTol, int maxVertexCount)
        {
            if (inputVertices.Count >= 4)
            {
                BuildHull(inputVertices, distTol, maxVertexCount);
            }
        }

        /// <summary>
        /// Same as above for the concatenation of two lists; the four-vertex check uses the
        /// combined count.
        /// </summary>
        public ConvexHullInternal(List<Vector3> verts1, List<Vector3> verts2, double distTol, int maxVertexCount)
        {
            if (verts1.Count + verts2.Count >= 4)
            {
                BuildMergedHull(verts1, verts2, distTol, maxVertexCount);
            }
        }

        /// <summary>
        /// Returns null if no build ran, an empty array if the points were degenerate, and the hull
        /// vertices otherwise.
        /// </summary>
        public Vector3[] GetVertexPool()
        {
            return _points;
        }

        /// <summary>
        /// Face indices refer to positions in the array returned by GetVertexPool.
        /// </summary>
        public List<ConvexHullFace> GetList()
        {
            return _list;
        }

        readonly Vector3Comparer _comparer = new Vector3Comparer();

        /// <summary>
        /// Leaves an empty, non-null vertex array, which the build reads as a degenerate result.
        /// </summary>
        private void ClearPoints()
        {
            if (_points == null)
            {
                _points = new Vector3[0];
            }

            ResizePoints(0);
        }

        /// <summary>
        /// Array.Resize keeps the leading elements, so shrinking to 4 and growing later preserves
        /// the tetrahedron vertices.
        /// </summary>
        private void ResizePoints(int newlength)
        {
            Array.Resize(ref _points, newlength);
        }

        /// <summary>
        /// Works on a copy of the input, which tree construction sorts and reorders in place; the
        /// hull step runs only when initialization left at least four vertices.
        /// </summary>
        private void BuildHull(List<Vector3> inputVertices, double distTol, int maxVertexCount)
        {
            var points = inputVertices.ToArray();

            var uniqueCount = InitVertexArray(points);

            if (_points.Length >= 4)
            {
                CalculateConvexHull3D(_tree, points, uniqueCount, distTol, maxVertexCount);
            }
        }

        private void BuildMergedHull(List<Vector3> verts1, List<Vector3> verts2, double distTol, int maxVertexCount)
        {
            var count = verts1.Count + verts2.Count;

            var points = new Vector3[count];
            verts1.CopyTo(points, 0);
            verts2.CopyTo(points, verts1.Count);

            var uniqueCount = InitVertexArray(points);

            if (_points.Length >= 4)
            {
                CalculateConvexHull3D(_tree, points, uniqueCount, distTol, maxVertexCount);
            }
        }

        /// <summary>
        /// Sorts with the Vector3 comparer and compacts in place, keeping the first of each run of
        /// equal points; for sorted a,a,b,c,c the front slots become a,b,c and 3 is returned.
        /// Entries past the returned count are ignored afterwards.
        /// </summary>
        private int GetUniquePoints(Vector3[] points)
        {
            var count = points.Length;

            Array.Sort(points, _comparer);

            var head = 0;
            for (var i = 1; i < count; i++)
            {
                if (_comparer.Compare(points[head], points[i]) != 0)
                {
                    head++;
                    points[head] = points[i];
                }
            }
            return head + 1;
        }

        /// <summary>
        /// Returns the unique point count and fills _points with the starting tetrahedron; on
        /// degenerate input it clears _points, and with fewer than four unique points it also
        /// returns 0.
        /// </summary>
        private int InitVertexArray(Vector3[] points)
        {
            // Building the tree sorts, deduplicates and partitions points, so every later index,
            // including those into _mark, refers to this reordered array.
            _tree = BuildTree(points, out var uniqueCount);

            if (uniqueCount < 4)
            {
                ClearPoints();
                return 0;
            }

            _mark = new bool[uniqueCount];

            ResizePoints(uniqueCount);

            var boxSize = (_tree._box1 - _tree._box0);
            _diag = boxSize.magnitude;

            var normalMap = ndNormalMap.GetNormalMap();

            // Each query here removes marked points from their leaves and may restructure _tree.
            var i0 = SupportVertex(ref _tree, points, normalMap._normal[0]);
            _points[0] = points[i0];
            _mark[i0] = true;

            bool valid = false;
            var e1 = Vector3.zero;

            // Takes the first probe direction whose support point lies more than 1% of the
            // diagonal from the first point: a sqrMagnitude above 1e-4·diag² means a distance
            // above 0.01·diag, e.g. above 0.1 for a diagonal of 10.
            for (var i = 1; i < normalMap._count; i++)
            {
                var i1 = SupportVertex(ref _tree, points, normalMap._normal[i]);
                e1 = points[i1] - _points[0];
                if (e1.sqrMagnitude > 1.0e-4 * _diag * _diag)
                {
                    _points[1] = points[i1];
                    _mark[i1] = true;
                    valid = true;
                    break;
                }
            }

            if (!valid)
            {
                ClearPoints();
                return uniqueCount;
            }

            valid = false;
            var e2 = Vector3.zero;
            var normal = Vector3.zero;

            // The third point must make the cross product magnitude exceed 1e-4·diag², so the
            // three points are not nearly collinear.
            for (var i = 2; i < normalMap._count; i++)
            {
                var i2 = SupportVertex(ref _tree, points, normalMap._normal[i]);
                e2 = points[i2] - _points[0];
                normal = Vector3.Cross(e1, e2);
                if (normal.magnitude > 1.0e-4 * _diag * _diag)
                {
                    _points[2] = points[i2];
                    _mark[i2] = true;
                    valid = true;
                    break;
                }
            }

            if (!valid)
            {
                ClearPoints();
                return uniqueCount;
            }

            valid = false;
            var e3 = Vector3.zero;

            // The fourth point is sought first along the triangle normal, then along its opposite,
            // then along the remaining probes, and is accepted once its offset along the normal
            // exceeds 1e-6·diag².
            i0 = SupportVertex(ref _tree, points, normal);
            e3 = points[i0] - _points[0];

            if (Math.Abs(Vector3.Dot(normal, e3)) > 1.0e-6 * _diag * _diag)
            {
                _points[3] = points[i0];
                _mark[i0] = true;
                valid = true;
            }

            if (!valid)
            {
                // check the supporting point on the opposite direction.
                var oppDirection = -normal;
                var i1 = SupportVertex(ref _tree, points, oppDirection);
                e3 = points[i1] - _points[0];

                if (Math.Abs(Vector3.Dot(normal, e3)) > 1.0e-6 * _diag * _diag)
                {
                    _points[3] = points[i1];
                    _mark[i1] = true;
                    valid = true;
                }
            }

            if (!valid)
            {
                for (var i = 3; i < normalMap._count; i++)
                {
                    var i2 = SupportVertex(ref _tree, points, normalMap._normal[i]);
                    e3 = points[i2] - _points[0];

                    if (Math.Abs(Vector3.Dot(normal, e3)) > 1.0e-6 * _diag * _diag)
                    {
                        _points[3] = points[i2];
                        _mark[i2] = true;
                        valid = true;
                        break;
                    }
                }
            }

            if (!valid)
            {
                ClearPoints();
                return uniqueCount;
            }

            // Drops the trailing slots sized for all unique points; the hull step grows the array
            // again.
            ResizePoints(4);

            // Swapping points 2 and 3 flips the sign, so the stored tetrahedron never has a
            // positive triple product.
            if (TetrahedronVolume(_points[0], _points[1], _points[2], _points[3]) > 0.0)
            {
                _points.Swap(2, 3);
            }

            return uniqueCount;
        }

        /// <summary>
        /// Returns null when fewer than four unique points remain, leaving uniqueCount for the
        /// caller's check.
        /// </summary>
        private ConvexHullAABBTreeNode BuildTree(Vector3[] points, out int uniqueCount)
        {
            uniqueCount = GetUniquePoints(points);

            if (uniqueCount < 4)
            {
                return null;
            }

            return BuildTreeRecurse(null, points, uniqueCount, 0);
        }

        /// <summary>
        /// Recursively builds the tree over points[startIndex, startIndex + count), reordering that
        /// range so each child covers a contiguous subrange; leaves store indices into it.
        /// </summary>
        internal static ConvexHullAABBTreeNode BuildTreeRecurse(ConvexHullAABBTreeNode parent, Vector3[] points, int count,
            int startIndex)
        {
            ConvexHullAABBTreeNode node;

            var endIndex = startIndex + count;

            // Bounds start far outside any expected coordinate so the first point sets both.
            var boundMin = Vector3.one * 1e+15f;
            var boundMax = Vector3.one * -1e+15f;

            if (count <= VHACD_CONVEXHULL_3D_VERTEX_CLUSTER_SIZE)
            {
                node = new ConvexHullAABBTreeNode(true);
                node._count = count;

                for (int i = 0, index = startIndex; i < count; i++, index++)
                {
                    node._indices[i] = index;

                    var p = points[index];
                    boundMin = Vector3.Min(boundMin, p);
                    boundMax = Vector3.Max(boundMax, p);
                }

                node._left = null;
                node._right = null;
            }
            else
            {
                var centroid = Vector3.zero;
                var covariance = Vector3.zero;

                for (var i = startIndex; i < endIndex; ++i)
                {
                    var p = points[i];
                    boundMin = Vector3.Min(boundMin, p);
                    boundMax = Vector3.Max(boundMax, p);

                    centroid += p;
                    covariance += p.CWiseMul(p);
                }

                // Per axis this gives count·Σp² − (Σp)², which is count² times the variance; for x
                // values 0, 2, 4 it is 3·20 − 36 = 24. The axis with the largest value is split.
                covariance = covariance * count - centroid.CWiseMul(centroid);

                var index = 0;
                var maxVar = -1.0e10;

                for (var i = 0; i < 3; i++)
                {
                    if (covariance[i] > maxVar)
                    {
                        index = i;
                        maxVar = covariance[i];
                    }
                }

                centroid /= count;
                var x = centroid[index];

                // Two-pointer partition around the mean on that axis: values above it move right,
                // values below it move left, and values equal to it can stay on either side.
                var i0 = startIndex;
                var i1 = endIndex - 1;
                for (; i0 <= i1;)
                {
                    for (; i0 <= i1; ++i0)
                    {
                        if (points[i0][index] > x)
                        {
                            break;
                        }
                    }

                    for (; i0 <= i1; --i1)
                    {
                        if (points[i1][index] < x)
                        {
                            break;
                        }
                    }

                    if (i0 < i1)
                    {
                        points.Swap(i0, i1);
                        i0++;
                        i1--;
                    }
                }

                // If the partition leaves the left side empty or the right side with at most one
                // point, the range is split at its midpoint instead; with count 20 the children
                // get 10 and 10.
                if (i0 == startIndex)
                {
                    i0 = startIndex + count / 2;
                }

                if (i0 >= endIndex - 1)
                {
                    i0 = startIndex + count / 2;
                }

                node = new ConvexHullAABBTreeNode(false);

                var firstPart = i0 - startIndex;
                var secondPart = endIndex - i0;

                node._left = BuildTreeRecurse(node, points, firstPart, startIndex);
                node._right = BuildTreeRecurse(node, points, secondPart, startIndex + firstPart);
            }

            node._parent = parent;

            // Boxes are widened by 1e-3 on every side, so a box never has zero extent.
            var padding = Vector3.one * 1e-3f;

            node._box0 = boundMin - padding;
            node._box1 = boundMax + padding;

            return node;
        }

        /// <summary>
        /// Creates a face with the given winding and registers it in the live face list.
        /// </summary>
        private ConvexHullFace AddFace(int i0, int i1, int i2)
        {
            var face = new ConvexHullFace();

            face._index0 = i0;
            face._index1 = i1;
            face._index2 = i2;

            _list.Add(face);

            return face;
        }

        /// <summary>
        /// Branch-and-bound search for the unmarked point with the largest projection on dir.
        /// The stack holds each subtree's upper bound, so subtrees that cannot beat the current
        /// best are skipped. Returns -1 when no unmarked point remains. When removeEntry is set,
        /// marked indices are dropped from their leaves, and an emptied leaf is unlinked; that can
        /// replace the root through treePointer.
        /// </summary>
        private int SupportVertex(ref ConvexHullAABBTreeNode treePointer, Vector3[] points,
            Vector3 dir, bool removeEntry = true)
        {
            var stackPool = new float[VHACD_STACK_DEPTH_3D];
            var stackNode = new ConvexHullAABBTreeNode[VHACD_STACK_DEPTH_3D];

            var maxIndex = -1;
            var stackIndex = 1;

            stackNode[0] = treePointer;
            // The root gets an unbeatable bound, so it is always expanded.
            stackPool[0] = 1e+20f;

            var maxProjection = -1e+20f;

            // For each axis, the box maximum is used when the direction component is positive and
            // the minimum otherwise; that corner has the largest projection on dir, an upper bound
            // for every point in the box.
            var i_d0 = dir[0] > 0.0 ? 1 : 0;
            var i_d1 = dir[1] > 0.0 ? 1 : 0;
            var i_d2 = dir[2] > 0.0 ? 1 : 0;

            while (stackIndex != 0)
            {
                stackIndex--;

                // Entries whose bound cannot beat the best projection found so far are discarded
                // without visiting their subtrees.
                if (stackPool[stackIndex] > maxProjection)
                {
                    var node = stackNode[stackIndex];

                    if (node.IsInnerNode())
                    {
                        var cornerProject0 = Vector3.Dot(
                            new Vector3(node._left.BBox(i_d0).x,
                                node._left.BBox(i_d1).y,
                                node._left.BBox(i_d2).z),
                            dir);

                        var cornerProject1 = Vector3.Dot(
                            new Vector3(node._right.BBox(i_d0).x,
                                node._right.BBox(i_d1).y,
                                node._right.BBox(i_d2).z),
                            dir);

                        // The child with the larger bound is pushed last, so it is popped and
                        // searched first, which tends to raise maxProjection early and prune more.
                        if (cornerProject1 >= cornerProject0)
                        {
                            stackPool[stackIndex] = cornerProject0;
                            stackNode[stackIndex] = node._left;
                            stackIndex++;

                            stackPool[stackIndex] = cornerProject1;
                            stackNode[stackIndex] = node._right;
                            stackIndex++;
                        }
                        else
                        {
                            stackPool[stackIndex] = cornerProject1;
                            stackNode[stackIndex] = node._right;
                            stackIndex++;

                            stackPool[stackIndex] = cornerProject0;
                            stackNode[stackIndex] = node._left;
                            stackIndex++;
                        }
                    }
                    else
                    {
                        var leaf = node;

                        // Marked indices are removed by moving the last index into their slot and
                        // shrinking the count; i is decremented so the moved index is examined
                        // too.
                        for (var i = 0; i < leaf._count; i++)
                        {
                            var p = points[leaf._indices[i]];

                            if (_mark[leaf._indices[i]] == false)
                            {
                                var dist = Vector3.Dot(p, dir);

                                if (dist > maxProjection)
                                {
                                    maxProjection = dist;
                                    maxIndex = leaf._indices[i];
                                }
                            }
                            else if (removeEntry)
                            {
                                leaf._indices[i] = leaf._indices[leaf._count - 1];
                                leaf._count--; 
                                i--;
                            }
                        }

                        // An emptied leaf is unlinked by letting its sibling take its parent's
                        // place; if the parent was the root, the sibling becomes the new root
                        // through treePointer. An emptied root leaf has no parent and stays in
                        // place.
                        if (leaf._count == 0)
                        {
                            var parent = leaf._parent;
                            if (parent != null)
                            {
                                var leafSibling = parent._left != leaf ? parent._left : parent._right;
                                var parentSibling = parent._parent;

                                if (parentSibling != null)
                                {
                                    leafSibling._parent = parentSibling;
                                    if (parentSibling._right == parent)
                                    {
                                        parentSibling._right = leafSibling;
                                    }
                                    else
                                    {
                                        parentSibling._left = leafSibling;
                                    }
                                }
                                else
                                {
                                    leafSibling._parent = null;
                                    treePointer = leafSibling;
                                }
                            }
                        }
                    }
                }
            }

            return maxIndex;
        }

        /// <summary>
        /// Scalar triple product, six times the signed volume; for p0 at the origin and p1, p2, p3
        /// on the x, y and z unit axes it is 1.
        /// </summary>
        private float TetrahedronVolume(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            return Vector3.Dot(p3 - p0, Vector3.Cross(p1 - p0, p2 - p0));
        }

        /// <summary>
        /// Grows the hull from the tetrahedron in _points[0..3] until no faces remain to test, no
        /// candidate points remain, or the vertex budget is used up.
        /// </summary>
        private void CalculateConvexHull3D(ConvexHullAABBTreeNode vertexTree, Vector3[] points, int count, double distTol,
            int maxVertexCount)
        {
            // The tolerance is relative to the box diagonal: 0.001 with a diagonal of 10 requires
            // a point to lie 0.01 beyond a face.
            distTol = Math.Abs(distTol) * _diag;

            // faceArray is the work list of faces still to test, separate from _list, which keeps
            // every live face.
            var faceArray = new List<ConvexHullFace>()
            {
                AddFace(0, 1, 2),
                AddFace(0, 2, 3),
                AddFace(2, 1, 3),
                AddFace(1, 0, 3),
            };

            var f0 = faceArray[0];
            var f1 = faceArray[1];
            var f2 = faceArray[2];
            var f3 = faceArray[3];

            // Twin j is the face across the edge from vertex j to vertex j+1, wrapping around; f0
            // = (0,1,2) meets f3 on edge 0–1, f2 on edge 1–2 and f1 on edge 2–0.
            f0._twin0 = f3;
            f0._twin1 = f2;
            f0._twin2 = f1;

            f1._twin0 = f0;
            f1._twin1 = f2;
            f1._twin2 = f3;

            f2._twin0 = f0;
            f2._twin1 = f3;
            f2._twin2 = f1;

            f3._twin0 = f0;
            f3._twin1 = f1;
            f3._twin2 = f2;

            // Restores room for every unique point while keeping the four tetrahedron vertices at
            // the front.
            ResizePoints(count);

            // count now equals the number of unmarked points and maxVertexCount the number of
            // vertices still allowed; each accepted point lowers both by one, so the support
            // search finds an unmarked point whenever count is nonzero.
            count -= 4;
            maxVertexCount -= 4;
            const int start = 4;
            var activeCount = start;

            var stack = new Stack<ConvexHullFace>(1024 + count);
            var visibleFaces = new List<ConvexHullFace>(1024 + count);
            var newFaces = new List<ConvexHullFace>(1024 + count);

            while ((faceArray.Count != 0) && count != 0 && maxVertexCount > 0)
            {
                // The last face is tested next, while new faces go to the front, so they wait
                // until older faces are processed.
                var face = faceArray[faceArray.Count - 1];

                var plane = face.GetPlaneEquation(_points, out var isValid);
                var i = 0;
                var dist = 0.0;
                var p = Vector3.zero;
                if (isValid)
                {
                    // vertexTree is this method's own reference, so any root replacement during
                    // the search updates it and not _tree.
                    i = SupportVertex(ref vertexTree, points, plane.normal);
                    p = points[i];
                    dist = plane.GetDistanceToPoint(p);
                }

                // The point is used only if it lies at least distTol above the face plane and the
                // determinant test, with its exact fallback, also puts it on the negative side.
                if (isValid && dist >= distTol && face.Evalue(_points, p) < 0)
                {
                    stack.Push(face);

                    visibleFaces.Clear();

                    // Flood-fills from the starting face through twins, collecting every connected
                    // face for which the point evaluates negative; setting _mark to 1 keeps a face
                    // from being collected twice.
                    while (stack.Count != 0)
                    {
                        var faceTop = stack.Pop();

                        if (faceTop._mark == 0 && faceTop.Evalue(_points, p) < 0.0)
                        {
                            visibleFaces.Add(faceTop);
                            faceTop._mark = 1;

                            foreach (var link in faceTop)
                            {
                                if (link._mark == 0)
                                {
                                    stack.Push(link);
                                }
                            }
                        }
                    }

                    // The new point becomes hull vertex activeCount and is marked so that later
                    // support queries skip it.
                    _points[activeCount] = points[i];
                    _mark[i] = true;

                    newFaces.Clear();

                    // Each edge of a visible face whose twin is not visible lies on the horizon; a
                    // new face (apex, Index(j), Index(j+1)) is built on it, keeping the visible
                    // face's edge direction.
                    foreach (var visibleFace in visibleFaces)
                    {
                        for (var j = 0; j < 3; j++)
                        {
                            var adjFace = visibleFace.Twin(j);

                            if (adjFace._mark == 0)
                            {
                                var i0 = j;
                                var i1 = j == 2 ? 0 : j + 1;

                                var newFace = AddFace(activeCount, visibleFace.Index(i0), visibleFace.Index(i1));

                                faceArray.Insert(0, newFace);

                                // Edge 1 of the new face is the horizon edge, so its twin is the
                                // outside neighbour, whose link back to the removed face is
                                // redirected to the new face.
                                newFace._twin1 = adjFace;

                                for (var k = 0; k < 3; k++)
                                {
                                    if (adjFace.Twin(k) == visibleFace)
                                    {
                                        adjFace.SetTwin(k, newFace);
                                    }
                                }

                                newFaces.Add(newFace);
                            }
                        }
                    }

                    // New faces are stitched along edges through the apex: for A = (a, u, v) and B
                    // = (a, v, w), A's edge v–a is B's edge a–v, so A.twin2 = B and B.twin0 = A;
                    // the second loop covers the mirrored match. The work is quadratic in the
                    // horizon length.
                    for (var j = 0; j < newFaces.Count - 1; j++)
                    {
                        var faceA = newFaces[j];

                        for (var k = j + 1; k < newFaces.Count; k++)
                        {
                            var faceB = newFaces[k];

                            if (faceA.Index(2) == faceB.Index(1))
                            {
                                faceA._twin2 = faceB;
                                faceB._twin0 = faceA;
                                break;
                            }
                        }

                        for (var k = j + 1; k < newFaces.Count; k++)
                        {
                            var faceB = newFaces[k];
                            if (faceA.Index(1) == faceB.Index(2))
                            {
                                faceA._twin0 = faceB;
                                faceB._twin2 = faceA;
                                break;
                            }
                        }
                    }

                    // Visible faces leave both the work list and the live face list; the linear
                    // searches make each removal proportional to the list sizes.
                    foreach (var node in visibleFaces)
                    {
                        var i0 = faceArray.FindIndex(f => f == node);
                        if (i0 != -1)
                        {
                            faceArray.RemoveAt(i0);
                        }

                        _list.Remove(node);
                    }

                    maxVertexCount--;
                    activeCount++;
                    count--;
                }
                else
                {
                    // A face with no point far enough beyond it is final: it leaves the work list
                    // but stays in _list.
                    var i0 = faceArray.FindIndex(f => f == face);
                    if (i0 != -1)
                    {
                        faceArray.RemoveAt(i0);
                    }
                }
            }

            // Trims the vertex array to the vertices actually added.
            ResizePoints(activeCount);
        }
    }
}
