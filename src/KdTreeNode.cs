using UnityEngine;

namespace Convexify
{
    internal enum Axes
    {
        X,
        Y,
        Z
    }

    /// <summary>
    /// Node of KdTree: holds a vertex index; smaller or equal coordinates on the node's axis go left.
    /// </summary>
    internal class KdTreeNode
    {
        private readonly int _index;
        private KdTreeNode _left;
        private KdTreeNode _right;

        public KdTreeNode(int index)
        {
            _index = index;
        }

        public int GetIndex()
        {
            return _index;
        }

        public void Add(KdTreeNode node, Axes dim, KdTree tree)
        {
            int axis = (int)dim;
            var next = NextAxis(dim);
            if (tree.GetPosition(node._index)[axis] <= tree.GetPosition(_index)[axis])
            {
                if (_left == null)
                    _left = node;
                else
                    _left.Add(node, next, tree);
            }
            else
            {
                if (_right == null)
                    _right = node;
                else
                    _right.Add(node, next, tree);
            }
        }

        /// <summary>
        /// Keeps in found the node nearest to pos within radius, with its distance, and counts the
        /// nodes within radius up to maxObjects.
        /// </summary>
        public void Search(Axes dim, Vector3 pos, double radius, ref int count, int maxObjects, ref KdTreeNode found,
                           ref double distance, KdTree tree)
        {
            Vector3 position = tree.GetPosition(_index);
            double d = (position - pos).magnitude;
            if (d <= radius)
            {
                if (found == null || d < distance)
                {
                    found = this;
                    distance = d;
                }

                if (count < maxObjects)
                    count++;
            }

            double diff = pos[(int)dim] - position[(int)dim];
            KdTreeNode near = diff <= 0 ? _left : _right;
            KdTreeNode far = diff <= 0 ? _right : _left;
            var next = NextAxis(dim);
            near?.Search(next, pos, radius, ref count, maxObjects, ref found, ref distance, tree);
            // The far side can only hold a point within radius when the splitting plane is.
            if (far != null && System.Math.Abs(diff) <= radius)
                far.Search(next, pos, radius, ref count, maxObjects, ref found, ref distance, tree);
        }

        private static Axes NextAxis(Axes dim)
        {
            return (Axes)(((int)dim + 1) % 3);
        }
    }
}
