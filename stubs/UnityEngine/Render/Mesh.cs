// Stand-in for UnityEngine's Mesh and MeshFilter (engine not available here): real vertex, index and bounds data.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        List<int[]> _indices = new List<int[]> { new int[0] };
        Bounds _bounds;

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Read-only in this stub; Unity also lets bounds be assigned.
        /// </summary>
        public Bounds bounds { get => _bounds; }
        public int vertexCount => _vertices.Length;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Copy(value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < _indices.Count; i++) all.AddRange(_indices[i]);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetTriangles(value, 0, true); }
        }

        public int subMeshCount
        {
            get => _indices.Count;
            set
            {
                if (value < 0) value = 0;
                while (_indices.Count > value) _indices.RemoveAt(_indices.Count - 1);
                while (_indices.Count < value) _indices.Add(new int[0]);
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public void SetVertices(List<Vector3> v) => _vertices = v == null ? new Vector3[0] : v.ToArray();
        public void SetVertices(Vector3[] v) => _vertices = Copy(v);
        public void SetNormals(List<Vector3> v) => _normals = v == null ? new Vector3[0] : v.ToArray();
        public void SetNormals(Vector3[] v) => _normals = Copy(v);
        /// <summary>
        /// Channels other than 0 are silently ignored here, whereas Unity stores UVs for channels 0
        /// to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) _uv = v == null ? new Vector2[0] : v.ToArray(); }
        public void SetUVs(int channel, Vector2[] v) { if (channel == 0) _uv = Copy(v); }

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(_vertices); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(_normals); }

        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true) => SetIndices(tris, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetIndices(tris == null ? null : tris.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);

        /// <summary>
        /// Unlike Unity, no index is checked against the vertex count, so out-of-range indices are
        /// stored without an error.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _indices.Count)
                throw new System.IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + _indices.Count + ").");
            _indices[submesh] = Copy(indices);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])_indices[submesh].Clone();

        /// <summary>
        /// keepVertexLayout is ignored; all vertex data, submeshes and bounds are reset either way.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0];
            _indices = new List<int[]> { new int[0] };
            _bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity marks the mesh's buffers for frequent updates.
        /// </summary>
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            for (int i = 1; i < _vertices.Length; i++)
            {
                Vector3 v = _vertices[i];
                if (v.x < min.x) min.x = v.x; if (v.y < min.y) min.y = v.y; if (v.z < min.z) min.z = v.z;
                if (v.x > max.x) max.x = v.x; if (v.y > max.y) max.y = v.y; if (v.z > max.z) max.z = v.z;
            }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int s = 0; s < _indices.Count; s++)
            {
                int[] t = _indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        internal override void OnCloned() { _indices = new List<int[]>(_indices); }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;

        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
    }
}
