using UnityEngine;

namespace Convexify
{
  public static class ConvexHullExtensions
  {
    /// <summary>
    ///   Creates a mesh from the convex hull.
    /// </summary>
    public static Mesh GenerateMesh(this ConvexHull convexHull, string name = "ConvexHull")
    {
      Mesh mesh = new Mesh();
      mesh.SetVertices(convexHull.Points);
      // Reads the indices as a triangle list for sub-mesh 0, so their count must be a multiple of
      // 3.
      mesh.SetIndices(convexHull.Indices, MeshTopology.Triangles, 0);
      mesh.name = $"{name}-Mesh-{convexHull.MeshId}";
      return mesh;
    }

    /// <summary>
    ///   Creates a collider from the convex hull.
    /// </summary>
    public static MeshCollider GenerateCollider(this ConvexHull convexHull, string name)
    {
      GameObject go = new GameObject(name);
      Mesh mesh = convexHull.GenerateMesh();
      MeshCollider col = go.AddComponent<MeshCollider>();
      col.name = go.name;
      col.sharedMesh = mesh;
      col.convex = true;
      // Colliders made by this path are always triggers.
      col.isTrigger = true;
      return col;
    }
  }
}
