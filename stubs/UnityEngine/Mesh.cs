// Stand-in for the Unity engine's Mesh: holds vertices and per-sub-mesh indices, nothing rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();

        private readonly List<List<int>> _subMeshes = new List<List<int>> { new List<int>() };

        /// <summary>
        /// True until UploadMeshData(true) frees the data that scripts could read.
        /// </summary>
        public bool isReadable { get; private set; } = true;

        public int subMeshCount => _subMeshes.Count;

        /// <summary>
        /// Unlike Unity, reading still works after isReadable turns false.
        /// </summary>
        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(_vertices);
        }

        public void GetIndices(List<int> indices, int submesh)
        {
            indices.Clear();
            indices.AddRange(_subMeshes[submesh]);
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices.Clear();
            _vertices.AddRange(inVertices);
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh)
        {
            if (topology == MeshTopology.Triangles && indices.Count % 3 != 0)
            {
                throw new ArgumentException("Triangle index count must be a multiple of 3.");
            }

            // Unity rejects a submesh index past the last sub-mesh. This stub instead adds empty
            // sub-meshes up to that index.
            while (_subMeshes.Count <= submesh)
            {
                _subMeshes.Add(new List<int>());
            }

            _subMeshes[submesh] = new List<int>(indices);
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                isReadable = false;
            }
        }
    }
}
