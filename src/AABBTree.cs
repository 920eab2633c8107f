/*
 * Builds a bounding-box hierarchy over a triangle mesh and answers ray-cast and nearest-point
 * queries against it. The constructor stores the vertex and triangle lists and builds the tree at
 * once. Each triangle gets an entry in a face-index list. Nodes are then split recursively at the
 * median along their box's longest axis until six or fewer faces remain. Inner nodes keep their
 * two children side by side in one node list, and each leaf owns a contiguous range of the
 * reordered face-index list. Queries start at root node 0, visit the nearer child first and skip
 * any child that is no closer than the best result found so far.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Convexify.Utils;

namespace Convexify
{
  internal class AABBTree
  {
    /// <summary>
    /// A node is either a leaf, with _childIndex -1 and a range into _faces, or an inner node,
    /// whose children sit at _childIndex and _childIndex + 1 and whose face fields are -1 and 0.
    /// </summary>
    struct Node
    {
      internal int _childIndex;

      internal int _faceStartIndex;

      internal int _numFaces;

      /// <summary>
      /// Box around every vertex of the faces below this node, used to order and prune children
      /// during queries.
      /// </summary>
      internal Bounds _extents;

      internal Node(int faceStartIndex, int numFaces, Bounds extents)
      {
        _childIndex = -1;
        _faceStartIndex = faceStartIndex;
        _numFaces = numFaces;
        _extents = extents;
      }

      internal Node(int childIndex, Bounds extents)
      {
        _childIndex = childIndex;
        _faceStartIndex = -1;
        _numFaces = 0;
        _extents = extents;
      }

      public bool IsLeafNode()
      {
        return (_childIndex == -1);
      }

      public bool IsInnerNode()
      {
        return (_childIndex != -1);
      }
    }

    /// <summary>
    /// Next unused node slot. It starts at 1 because the root takes slot 0, and each inner node
    /// reserves two consecutive slots from it.
    /// </summary>
    private int _freeNode;

    private List<Vector3> _vertices;

    private List<Triangle> _indices;

    /// <summary>
    /// Face ids reordered in place during partitioning, so that every node's faces form the
    /// contiguous range [_faceStartIndex, _faceStartIndex + _numFaces).
    /// </summary>
    private List<int> _faces;

    private List<Node> _nodes;

    /// <summary>
    /// One box per face, stored in face-id order.
    /// </summary>
    private List<Bounds> _faceBounds;

    private uint _treeDepth;

    private uint _innerNodes;

    private uint _leafNodes;

    /// <summary>
    /// Current recursion depth while building; _treeDepth records its maximum.
    /// </summary>
    private uint _depth;

    private FaceComparer _faceComparer;

    public AABBTree(List<Vector3> vertices, List<Triangle> indices)
    {
      _vertices = vertices;
      _indices = indices;
      _faceComparer = new FaceComparer(vertices, indices);
      Build();
    }

    /// <summary>
    /// Traces the segment from start toward to. Because dir is normalized, t is a distance. For
    /// example, with start (0,0,0), to (0,0,10) and a hit at t = 12, hitLocation is set to (0,0,12)
    /// but false is returned.
    /// </summary>
    public bool TraceRay(Vector3 start, Vector3 to, ref float t, ref float faceSign, ref Vector3 hitLocation)
    {
      Vector3 dir = to - start;
      float targetDst = dir.magnitude;
      dir = dir.normalized;

      float w, v, u;
      w = v = u = faceSign = 0f;
      int hitFaceIndex = -1;

      bool hit = TraceRay(start, dir, ref t, ref u, ref v, ref w, ref faceSign, ref hitFaceIndex);
      if (hit)
      {
        hitLocation = start + dir * t;
      }

      if (hit && t > targetDst)
        hit = false;

      return hit;
    }

    /// <summary>
    /// Casts one ray and tallies the sign of the nearest face hit: a sign of zero or more counts as
    /// inside, a negative sign as outside. Nothing is counted on a miss.
    /// </summary>
    public bool TraceRay(Vector3 start, Vector3 dir, ref uint insideCount, ref uint outsideCount)
    {
      float w, v, u, faceSign;
      w = v = u = faceSign = 0f;
      float t = 0f;
      int hitFaceIndex = -1;

      bool hit = TraceRay(start, dir, ref t, ref u, ref v, ref w, ref faceSign, ref hitFaceIndex);
      if (hit)
      {
        if (faceSign >= 0f)
          insideCount++;
        else
          outsideCount++;
      }

      return hit;
    }

    public bool TraceRay(Vector3 start, Vector3 dir, ref float t, ref float u, ref float v, ref float w,
                         ref float faceSign, ref int faceIndex)
    {
      // Starting at float.MaxValue means any real hit lowers t. If t is still approximately that
      // value after the descent, it is reported as a miss.
      t = float.MaxValue;

      TraceRecursive(0, start, dir, ref t, ref u, ref v, ref w, ref faceSign, ref faceIndex);

      return !Mathf.Approximately(t, float.MaxValue);
    }

    /// <summary>
    /// The root box covers every face, so these three getters give the whole mesh's bounds.
    /// </summary>
    public Vector3 GetCenter()
    {
      Node n = _nodes[0];
      return n._extents.center;
    }

    public Vector3 GetMinExtents()
    {
      Node n = _nodes[0];
      return n._extents.min;
    }

    public Vector3 GetMaxExtents()
    {
      Node n = _nodes[0];
      return n._extents.max;
    }

    /// <summary>
    /// Returns true only if some face lies strictly closer than maxDistance. The distance and
    /// barycentric outputs are discarded.
    /// </summary>
    public bool GetClosestPointWithinDistance(Vector3 point, float maxDistance, ref Vector3 closestPoint)
    {
      float dis, v, w;
      dis = v = w = 0f;
      int faceIndex = -1;
      return GetClosestPointWithinDistance(point, maxDistance, ref dis, ref v, ref w, ref faceIndex, ref closestPoint);
    }

    private int PartitionMedian(Node n, int startIndex, int numFaces)
    {
      // Use the longest axis of the node
      _faceComparer.Axis = n._extents.size.LongestAxis();

      // Splits at the middle position of this node's range of _faces, compared on the longest
      // axis. For example, 13 faces give 6 on the left and 7 on the right.
      _faces.nth_element(startIndex, startIndex + numFaces / 2, startIndex + numFaces - 1, _faceComparer);

      return numFaces / 2;
    }

    private int PartitionSAH(List<int> faces, int numFaces)
    {
      int minAxis = 0;
      float minCost = float.MaxValue;

      for (int a = 0; a < 3; a++)
      {
        _faceComparer.Axis = a;

        faces.Sort(0, numFaces, _faceComparer);

        List<float> costA = new List<float>(numFaces);
        List<float> costB = new List<float>(numFaces);

        Bounds boundsA = new Bounds();
        Bounds boundsB = new Bounds();

        for (int i = 0; i < numFaces; i++)
        {
          boundsA.Union(_faceBounds[faces[i]]);
          boundsB.Union(_faceBounds[faces[numFaces - i - 1]]);

          costA[i] = boundsA.SurfaceArea();
          costB[numFaces - i - 1] = boundsB.SurfaceArea();
        }

        float invTotalSA = 1.0f / costB[0];

        for (int i = 0; i < numFaces - 1; i++)
        {
          float pA = costA[i] * invTotalSA;
          float pB = costB[i] * invTotalSA;

          float sah = 0.125f + (pA * i + pB * (numFaces - i));
          if (sah <= minCost)
          {
            minCost = sah;
            minAxis = i;
          }
        }
      }

      faces.Sort(0, numFaces, _faceComparer);
      return minAxis + 1;
    }

    private void Build()
    {
      int numFaces = _indices.Count;

      _faces = new List<int>(numFaces);
      _faceBounds = new List<Bounds>(numFaces);

      // Construct initial list of faces
      for (int i = 0; i < numFaces; i++)
      {
        _faces.Add(i);

        Bounds bounds = CalculateFaceBounds(i);
        _faceBounds.Add(bounds);
      }

      // Allocate space for all nodes upfront so that we don't need to worry about reallocation
      _nodes = new List<Node>((int)(numFaces * 1.5f));
      // The root occupies slot 0, so the first pair of children goes to slots 1 and 2.
      _freeNode = 1;

      BuildRecursive(0, 0, numFaces);
    }

    private void BuildRecursive(int nodeIndex, int faceStartIndex, int numFaces)
    {
      // allocate more nodes on demand
      if (nodeIndex >= _nodes.Count)
      {
        // The node list starts empty (capacity is not count), so the first call grows it to 512
        // entries. After that, each growth reaches 1.5 times the current count; for example, 512
        // becomes 768.
        int growAmount = Math.Max((int)(1.5f * _nodes.Count), 512) - _nodes.Count;
        for (int i = 0; i < growAmount; i++)
        {
          _nodes.Add(new Node());
        }
      }

      // track max tree depth
      ++_depth;

      _treeDepth = Math.Max(_treeDepth, _depth);

      // Six faces or fewer make a leaf. Larger sets are split, so every leaf holds between 0 and 6
      // faces.
      Bounds bounds = CalculateFaceBounds(faceStartIndex, numFaces);

      // Either add a set of faces to leaf of recurse if above threshold
      if (numFaces <= 6)
      {
        // Create leaf node.
        _nodes[nodeIndex] = new Node(faceStartIndex, numFaces, bounds);

        _leafNodes++;
      }
      else
      {
        _innerNodes++;

        _nodes[nodeIndex] = new Node(_freeNode, bounds);

        // Reserves both child slots before recursing, so grandchildren take later slots and
        // siblings stay adjacent.
        _freeNode += 2;

        int mid = PartitionMedian(_nodes[nodeIndex], faceStartIndex, numFaces);

        int numLeft = mid;
        int numRight = numFaces - mid;

        // Allocate two nodes.
        BuildRecursive(_nodes[nodeIndex]._childIndex, faceStartIndex, numLeft);
        // The right half starts mid entries after the left in _faces, matching the order the
        // partition left them in.
        BuildRecursive(_nodes[nodeIndex]._childIndex + 1, (faceStartIndex + mid), numRight);
      }

      --_depth;
    }

    private void TraceRecursive(int nodeIndex, Vector3 start, Vector3 dir, ref float outT, ref float outU,
                                ref float outV, ref float outW, ref float faceSign, ref int faceIndex)
    {
      Node node = _nodes[nodeIndex];

      if (node.IsInnerNode())
      {
        // find closest node and intersect that first
        Node leftChild = _nodes[node._childIndex];
        Node rightChild = _nodes[node._childIndex + 1];
        Span<float> distances = stackalloc float[2];

        // If the box test leaves a distance unset, it stays float.MaxValue, and that child fails
        // the < outT test below.
        distances[0] = distances[1] = float.MaxValue;

        AABBTreeUtils.IntersectRayAABB(start, dir, leftChild._extents, ref distances[0]);
        AABBTreeUtils.IntersectRayAABB(start, dir, rightChild._extents, ref distances[1]);

        int closestChild = 0;
        int furthestChild = 1;

        // Ties favour the left child, because only a strictly smaller right distance swaps the
        // order.
        if (distances[1] < distances[0])
        {
          closestChild = 1;
          furthestChild = 0;
        }

        // Recurse into children nodes
        if (distances[closestChild] < outT)
          TraceRecursive(node._childIndex + closestChild, start, dir, ref outT, ref outU, ref outV, ref outW, ref faceSign, ref faceIndex);

        // Checked again after the nearer child returns, since a hit found there may lower outT
        // below this box's distance and prune the farther subtree.
        if (distances[furthestChild] < outT)
          TraceRecursive(node._childIndex + furthestChild, start, dir, ref outT, ref outU, ref outV, ref outW, ref faceSign, ref faceIndex);

      }
      else
      {
        float u, v, w, t, sign;
        u = v = w = t = sign = 0f;
        Vector3 n = Vector3.zero;
        // Intersect against leaf faces
        for (int i = node._faceStartIndex; i < (node._faceStartIndex + node._numFaces); i++)
        {
          int face = _faces[i];
          Vector3 vi0 = _vertices[_indices[face].mI0];
          Vector3 vi1 = _vertices[_indices[face].mI1];
          Vector3 vi2 = _vertices[_indices[face].mI2];

          // Two-sided test, so triangles are hit whichever way they face. The sign output carries
          // the facing used by the inside/outside tally.
          if (AABBTreeUtils.IntersectRayTriTwoSided(start, dir, vi0, vi1, vi2, ref t, ref u, ref v, ref w, ref sign, ref n))
          {
            // Keeps only the nearest hit across all leaves visited, along with its barycentrics,
            // sign and original face id.
            if (t < outT)
            {
              outT = t;
              outU = u;
              outV = v;
              outW = w;
              faceSign = sign;
              faceIndex = _faces[i];
            }
          }
        }
      }
    }

    private bool GetClosestPointWithinDistance(Vector3 point, float maxDis, ref float dis, ref float v, ref float w,
                                               ref int faceIndex, ref Vector3 closest)
    {
      dis = maxDis;
      faceIndex = -1;

      // The search compares squared distances throughout to avoid square roots. The root is taken
      // only at the end.
      float disSq = dis * dis;
      GetClosestPointWithinDistanceSqRecursive(0, point, ref disSq, ref v, ref w, ref faceIndex, ref closest);

      dis = Mathf.Sqrt(disSq);
      // faceIndex stays -1 unless some face came strictly closer than maxDis.
      return faceIndex > -1;
    }

    void GetClosestPointWithinDistanceSqRecursive(int nodeIndex, Vector3 point, ref float outDisSq, ref float outV,
                                                  ref float outW, ref int faceIndex, ref Vector3 closestPoint)
    {
      Node node = _nodes[nodeIndex];

      if (node.IsInnerNode())
      {
        // find closest node and intersect that first
        Node leftChild = _nodes[node._childIndex];
        Node rightChild = _nodes[node._childIndex + 1];

        Vector3 leftChildPoint = leftChild._extents.ClosestPoint(point);
        Vector3 rightChildPoint = rightChild._extents.ClosestPoint(point);

        int closestChild = 0;
        int furthestChild = 1;

        float disLeftSq = (point - leftChildPoint).sqrMagnitude;
        float disRightSq = (point - rightChildPoint).sqrMagnitude;
        // After this swap, disLeftSq holds the nearer child's distance and disRightSq the farther
        // one, whichever side they are on.
        if (disRightSq < disLeftSq)
        {
          closestChild = 1;
          furthestChild = 0;
          float temp = disRightSq;
          disRightSq = disLeftSq;
          disLeftSq = temp;
        }

        if (disLeftSq < outDisSq)
        {
          GetClosestPointWithinDistanceSqRecursive(node._childIndex + closestChild, point, ref outDisSq, ref outV,
                                                   ref outW, ref faceIndex, ref closestPoint);
        }

        // Re-tested after the nearer subtree may have shrunk outDisSq. A box farther than the best
        // point so far cannot contain a closer triangle.
        if (disRightSq < outDisSq)
        {
          GetClosestPointWithinDistanceSqRecursive(node._childIndex + furthestChild, point, ref outDisSq, ref outV,
                                                   ref outW, ref faceIndex, ref closestPoint);
        }
      }
      else
      {
        // Intersect against leaf faces
        for (int i = node._faceStartIndex; i < (node._faceStartIndex + node._numFaces); i++)
        {
          int face = _faces[i];
          Vector3 vi0 = _vertices[_indices[face].mI0];
          Vector3 vi1 = _vertices[_indices[face].mI1];
          Vector3 vi2 = _vertices[_indices[face].mI2];

          float v, w;

          Vector3 closest = AABBTreeUtils.ClosestPointOnTriangle(vi0, vi1, vi2, point, out v, out w);
          float disSq = (closest - point).sqrMagnitude;

          // The strict comparison keeps the first face found at equal distance.
          if (disSq < outDisSq)
          {
            closestPoint = closest;
            outDisSq = disSq;
            outV = v;
            outW = w;
            faceIndex = _faces[i];
          }
        }
      }
    }

    private Bounds CalculateFaceBounds(int startIndex, int numFaces)
    {
      // Extremes chosen so the first vertex replaces both. With numFaces 0, min and max keep these
      // start values.
      Vector3 min = Vector3.one * float.MaxValue;
      Vector3 max = Vector3.one * float.MinValue;

      for (int i = startIndex; i < startIndex + numFaces; i++)
      {
        Vector3 v0 = _vertices[_indices[_faces[i]].mI0];
        Vector3 v1 = _vertices[_indices[_faces[i]].mI1];
        Vector3 v2 = _vertices[_indices[_faces[i]].mI2];

        min = Vector3.Min(v0, min);
        max = Vector3.Max(v0, max);
        min = Vector3.Min(v1, min);
        max = Vector3.Max(v1, max);
        min = Vector3.Min(v2, min);
        max = Vector3.Max(v2, max);
      }

      return BoundsExtensions.Bounds(min, max);
    }

    private Bounds CalculateFaceBounds(int index)
    {
      Vector3 min = Vector3.one * float.MaxValue;
      Vector3 max = Vector3.one * float.MinValue;

      Vector3 v0 = _vertices[_indices[_faces[index]].mI0];
      Vector3 v1 = _vertices[_indices[_faces[index]].mI1];
      Vector3 v2 = _vertices[_indices[_faces[index]].mI2];

      min = Vector3.Min(v0, min);
      max = Vector3.Max(v0, max);
      min = Vector3.Min(v1, min);
      max = Vector3.Max(v1, max);
      min = Vector3.Min(v2, min);
      max = Vector3.Max(v2, max);

      return BoundsExtensions.Bounds(min, max);
    }
  }
}
