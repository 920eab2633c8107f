using System.Collections.Generic;
using UnityEngine;

namespace Convexify
{
  /// <summary>
  ///   Convex hull representation of a mesh.
  /// </summary>
  public struct ConvexHull
  {
    /// <summary>
    ///   Hull mesh vertices.
    /// </summary>
    public List<Vector3> Points { get; internal set; }

    /// <summary>
    ///   Hull mesh indices.
    /// </summary>
    public List<int> Indices { get; internal set; }

    /// <summary>
    ///   Volume of the convex hull.
    /// </summary>
    public double Volume { get; internal set; }

    /// <summary>
    ///   Center of the convex hull.
    /// </summary>
    public Vector3 Center { get; internal set; }

    /// <summary>
    ///   Min bounding box coordinates.
    /// </summary>
    public Vector3 MinBounds { get; internal set; }

    /// <summary>
    ///   Max bounding box coordinates.
    /// </summary>
    public Vector3 MaxBounds { get; internal set; }

    /// <summary>
    /// Appears in ToString and in the name GenerateMesh gives the mesh.
    /// </summary>
    internal uint MeshId { get; set; }

    public override string ToString()
    {
      // Null lists count as zero. The triangle count is indices divided by 3, so 36 indices give
      // 12 triangles.
      return string.Format("CH {0} ({1} points, {2} triangles)", MeshId,
                           Points != null ? Points.Count : 0,
                           Indices != null ? Indices.Count / 3 : 0);
    }
  }
}
