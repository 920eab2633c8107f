using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Convexify.Utils;

namespace Convexify
{
  // see: https://code.google.com/p/v-hacd/

  /// <summary>
  ///   Interface for VHACD (Volumetric Hierarchical Approximate Convex Decomposition) which calculates a convex
  ///   decomposition of a mesh by recursive clipping.
  /// </summary>
  public class VHACD
  {
    /// <summary>
    /// Set and cleared only inside Lock/Unlock while holding _lock; only the async compute path
    /// checks it.
    /// </summary>
    private bool _isComputing;

    public Parameters Parameters { get; set; } = new Parameters();

    /// <summary>
    /// One implementation instance per VHACD object. Each Compute reads its _convexHulls
    /// afterwards, so the result always reflects the most recent computation on this object.
    /// </summary>
    private readonly VHACDImpl _vhacdImpl = new VHACDImpl();

    private readonly object _lock = new object();

    public VHACD()
    {
    }

    /// <summary>
    ///   Initialize VHACD with parameters
    /// </summary>
    /// <param name="p"></param>
    public VHACD(Parameters p)
    {
      Parameters = p;
    }

    /// <summary>
    ///   Computes convex decomposition of a mesh.
    /// </summary>
    /// <param name="mesh">Mesh</param>
    /// <param name="subMesh">Sub-mesh index</param>
    public ConvexDecomposition Compute(Mesh mesh, int subMesh)
    {
      if (mesh == null)
      {
        throw new ArgumentNullException("mesh");
      }

      // The vertex and index data cannot be read from a mesh whose isReadable is false, so it is
      // rejected before any reading.
      if (!mesh.isReadable)
      {
        throw new ArgumentException("VHACD is not allowed to access vertices on mesh '" + mesh.name +
                                    "' (isReadable is false)");
      }

      // Valid sub-mesh indices run from 0 to subMeshCount - 1.
      if (subMesh >= mesh.subMeshCount || subMesh < 0)
      {
        throw new ArgumentException(
          "Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
      }

      var vertices = new List<Vector3>();
      var indices = new List<int>();

      mesh.GetVertices(vertices);
      mesh.GetIndices(indices, subMesh);

      return Compute(vertices, indices);
    }

    /// <summary>
    ///   Computes convex decomposition of a mesh.
    /// </summary>
    /// <param name="vertices">Mesh vertices</param>
    /// <param name="indices">Mesh indices</param>
    public ConvexDecomposition Compute(List<Vector3> vertices, List<int> indices)
    {
      if (vertices == null)
      {
        throw new ArgumentNullException("vertices");
      }

      if (indices == null)
      {
        throw new ArgumentNullException("indices");
      }

      // The synchronous path does not take the Lock/Unlock guard.
      _vhacdImpl.Compute(vertices, indices, Parameters);

      return new ConvexDecomposition(_vhacdImpl._convexHulls);
    }

    /// <summary>
    ///   Computes convex decomposition of a mesh.
    /// </summary>
    /// <param name="mesh">The mesh</param>
    /// <param name="subMesh">sub-mesh index</param>
    public async Task<ConvexDecomposition> ComputeAsync(Mesh mesh, int subMesh)
    {
      if (!SupportsAsync())
        throw new InvalidOperationException("The async API is not supported on this platform.");

      if (mesh == null)
      {
        throw new ArgumentNullException("mesh");
      }

      if (!mesh.isReadable)
      {
        throw new ArgumentException("VHACD is not allowed to access vertices on mesh '" + mesh.name +
                                    "' (isReadable is false)");
      }

      if (subMesh >= mesh.subMeshCount || subMesh < 0)
      {
        throw new ArgumentException(
          "Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
      }


      var vertices = new List<Vector3>();
      var indices = new List<int>();

      mesh.GetVertices(vertices);
      mesh.GetIndices(indices, subMesh);

      return await ComputeAsync(vertices, indices);
    }

    /// <summary>
    ///   Computes convex decomposition of a mesh.
    /// </summary>
    /// <param name="vertices">Mesh vertices</param>
    /// <param name="indices">Mesh indices</param>
    public async Task<ConvexDecomposition> ComputeAsync(List<Vector3> vertices, List<int> indices)
    {
      if (!SupportsAsync())
        throw new InvalidOperationException("The async API is not supported on this platform.");

      if (vertices == null)
      {
        throw new ArgumentNullException("vertices");
      }

      if (indices == null)
      {
        throw new ArgumentNullException("indices");
      }

      // Taken before Task.Run, so a second overlapping async call throws instead of running on the
      // same _vhacdImpl at the same time.
      Lock();

      try
      {
        await Task.Run(() => { _vhacdImpl.Compute(vertices, indices, Parameters); });

        // Read before Unlock, so a computation that starts right after cannot replace the hulls.
        return new ConvexDecomposition(_vhacdImpl._convexHulls);
      }
      finally
      {
        // Runs even when Compute throws, so a failed run does not leave the object locked for
        // good.
        Unlock();
      }
    }

    /// <summary>
    ///   Bakes convex hulls of a mesh to mesh colliders.
    /// </summary>
    /// <param name="convexDecomp">Convex hull decomposition</param>
    /// <param name="target">Target GameObject</param>
    public List<Collider> GenerateColliders(ConvexDecomposition convexDecomp, GameObject target = null)
    {
      List<Collider> colliders = new List<Collider>();

      List<ConvexHull> chs = convexDecomp.ConvexHulls;
      for (var i = 0; i < chs.Count; i++)
      {
        // Hulls with volume below double.Epsilon get no collider. The name still uses the original
        // index i, so names can skip numbers, for example Collider-0 then Collider-2.
        if (chs[i].Volume < double.Epsilon)
          continue;

        string name = target
          ? $"{target.name}-Collider-{i}"
          : $"Collider-{i}";

        MeshCollider col = chs[i].GenerateCollider(name);
        var go = col.gameObject;

        if (target)
        {
          // Passing false keeps the new object's local position, rotation and scale, so the
          // collider sits at the target's origin.
          go.transform.SetParent(target.transform, false);
        }

        colliders.Add(col);
      }

      return colliders;
    }

    /// <summary>
    ///   Bakes convex hulls of a mesh to mesh colliders asynchronously.
    /// </summary>
    /// <param name="convexDecomp">Convex hull decomposition</param>
    /// <param name="target">Target GameObject</param>
    public async Task<List<Collider>> GenerateCollidersAsync(ConvexDecomposition convexDecomp, GameObject target = null)
    {
      if (!SupportsAsync())
        throw new InvalidOperationException("The async API is not supported on this platform.");

      List<Collider> result = new List<Collider>();
      List<ConvexHull> chs = convexDecomp.ConvexHulls;

      // Local to each call, so calls that overlap on this object do not share them. Kept in step:
      // entry i of tmpMeshes is the mesh whose bake task is entry i of bakeMeshTasks.
      var bakeMeshTasks = new List<Task>(chs.Count);
      var tmpMeshes = new List<Mesh>(chs.Count);
      for (int i = 0; i < chs.Count; i++)
      {
        var mesh = chs[i].GenerateMesh();
        // The instance ID is read here on the calling thread because Unity objects are accessed
        // there. Physics.BakeMesh takes only the ID, so it can run on a worker thread.
        int meshID = mesh.GetInstanceID();
        var task = Task.Run(() => UnityEngine.Physics.BakeMesh(meshID, true));
        bakeMeshTasks.Add(task);
        tmpMeshes.Add(mesh);
      }

      // Every bake finishes before any collider is created, so each sharedMesh assignment below
      // uses an already baked mesh.
      await Task.WhenAll(bakeMeshTasks);

      // Loops over the same hull indices as the bake loop, so tmpMeshes[i] belongs to hull i.
      // Zero-volume hulls are not skipped here.
      for (int i = 0; i < chs.Count; i++)
      {
        string name = target
          ? $"{target.name}-Collider-{i}"
          : $"Collider-{i}";

        MeshCollider col = GenerateCollider(tmpMeshes[i], name);
        var go = col.gameObject;

        if (target)
        {
          go.transform.SetParent(target.transform, false);
        }

        result.Add(col);
      }

      return result;
    }

    /// <summary>
    /// Unlike ConvexHullExtensions.GenerateCollider, this leaves isTrigger at its default value.
    /// </summary>
    private static MeshCollider GenerateCollider(Mesh mesh, string name)
    {
      GameObject go = new GameObject(name);
      MeshCollider col = go.AddComponent<MeshCollider>();
      col.name = go.name;
      col.sharedMesh = mesh;
      col.convex = true;
      return col;
    }

    private static bool SupportsAsync()
    {
      return true;
    }

    /// <summary>
    /// Throws when another async computation on this object has not yet reached Unlock.
    /// </summary>
    private void Lock()
    {
      lock (_lock)
      {
        if (_isComputing)
        {
          throw new InvalidOperationException(
            "An async calculation is already in progress on this object." +
            "Wait until the operation has returned, or use a separate VHACD object if you intend" +
            "to run multiple calculations in parallel.");
        }

        _isComputing = true;
      }
    }

    private void Unlock()
    {
      lock (_lock)
      {
        _isComputing = false;
      }
    }
  }
}
