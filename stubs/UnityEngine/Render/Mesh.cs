// Stand-in for UnityEngine's Mesh and MeshFilter (engine not available here): real vertex, index and bounds data.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_Indices = new List<int[]> { new int[0] };
        Bounds m_Bounds;

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get => m_Bounds; }
        public int vertexCount => m_Vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = Copy(value); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = Copy(value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < m_Indices.Count; i++) all.AddRange(m_Indices[i]);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetTriangles(value, 0, true); }
        }

        public int subMeshCount
        {
            get => m_Indices.Count;
            set
            {
                if (value < 0) value = 0;
                while (m_Indices.Count > value) m_Indices.RemoveAt(m_Indices.Count - 1);
                while (m_Indices.Count < value) m_Indices.Add(new int[0]);
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public void SetVertices(List<Vector3> v) => m_Vertices = v == null ? new Vector3[0] : v.ToArray();
        public void SetVertices(Vector3[] v) => m_Vertices = Copy(v);
        public void SetNormals(List<Vector3> v) => m_Normals = v == null ? new Vector3[0] : v.ToArray();
        public void SetNormals(Vector3[] v) => m_Normals = Copy(v);
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) m_Uv = v == null ? new Vector2[0] : v.ToArray(); }
        public void SetUVs(int channel, Vector2[] v) { if (channel == 0) m_Uv = Copy(v); }

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(m_Vertices); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(m_Normals); }

        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true) => SetIndices(tris, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetIndices(tris == null ? null : tris.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= m_Indices.Count)
                throw new System.IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + m_Indices.Count + ").");
            m_Indices[submesh] = Copy(indices);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])m_Indices[submesh].Clone();

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Colors = new Color[0];
            m_Indices = new List<int[]> { new int[0] };
            m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                Vector3 v = m_Vertices[i];
                if (v.x < min.x) min.x = v.x; if (v.y < min.y) min.y = v.y; if (v.z < min.z) min.z = v.z;
                if (v.x > max.x) max.x = v.x; if (v.y > max.y) max.y = v.y; if (v.z > max.z) max.z = v.z;
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_Indices.Count; s++)
            {
                int[] t = m_Indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        internal override void OnCloned() { m_Indices = new List<int[]>(m_Indices); }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }
}
