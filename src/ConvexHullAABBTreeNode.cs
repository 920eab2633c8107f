/*
 * Node of an axis-aligned bounding-box tree over point indices. Leaves hold up to a fixed cluster
 * of indices into a point array, and inner nodes hold two children. Every node keeps its padded
 * box corners and a parent link so emptied leaves can be unlinked.
 */
using UnityEngine;

namespace Convexify
{
    internal class ConvexHullAABBTreeNode
    {

        public Vector3 _box0;
        public Vector3 _box1;

        public ConvexHullAABBTreeNode _left;
        public ConvexHullAABBTreeNode _right;
        public ConvexHullAABBTreeNode _parent;

        public int _count;
        public int[] _indices;

        public ConvexHullAABBTreeNode(bool leaf = false)
        {
            if (leaf)
            {
                _indices = new int[ConvexHullInternal.VHACD_CONVEXHULL_3D_VERTEX_CLUSTER_SIZE];
            }
        }

        /// <summary>
        /// Index 0 is the minimum corner and 1 the maximum; support searches pick one per axis by
        /// the sign of the direction.
        /// </summary>
        public Vector3 BBox(int i)
        {
            if (i == 0)
            {
                return _box0;
            }

            if (i == 1)
            {
                return _box1;
            }

            throw new System.IndexOutOfRangeException();
        }

        public bool IsLeafNode()
        {
            return _left == null && _right == null;
        }

        public bool IsInnerNode()
        {
            return _left != null && _right != null;
        }
    }

}
