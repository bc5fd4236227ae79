// Stand-in for Unity's Mesh and MeshFilter: geometry kept as plain data (vertices, triangles, UVs,
// bounds); nothing is uploaded or drawn from it here except its bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[] _triangles = new int[0];
        readonly Dictionary<int, List<Vector2>> _uvs = new Dictionary<int, List<Vector2>>();

        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set => _triangles = value == null ? new int[0] : (int[])value.Clone();
        }

        public int vertexCount => _vertices.Length;

        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0];
            Vector3 max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // No lighting is computed, so normals and tangents are not kept.
        public void RecalculateNormals()
        {
        }

        public void RecalculateTangents()
        {
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        // One submesh is kept: the triangles of the last call.
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles?.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs == null ? null : new List<Vector2>(uvs);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
