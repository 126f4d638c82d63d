// Stand-in for GameObject.CreatePrimitive's built-in meshes (engine not available here): Unity's primitive shapes built through the public Mesh API.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        static readonly Mesh[] _meshes = new Mesh[4];

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = MeshOf(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Each primitive gets its own new material in this stub, whereas Unity gives every
            // primitive the same built-in Default-Material as its shared material.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>().size = Vector3.one; break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>().radius = 0.5f; break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    var cc = go.AddComponent<CapsuleCollider>();
                    cc.radius = 0.5f; cc.height = 2f; cc.direction = 1;
                    break;
            }
            return go;
        }

        static Mesh MeshOf(PrimitiveType type)
        {
            var m = _meshes[(int)type];
            if (m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Box(); break;
                case PrimitiveType.Sphere: b.Lathe(24, 16, a => 0.5f * (float)Math.Sin(a), a => -0.5f * (float)Math.Cos(a), (float)Math.PI); break;
                case PrimitiveType.Capsule: b.Capsule(24, 8); break;
                case PrimitiveType.Cylinder: b.Cylinder(20); break;
            }
            m = new Mesh();
            m.name = type.ToString();
            m.vertices = b.V.ToArray();
            m.uv = b.UV.ToArray();
            m.triangles = b.T.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            _meshes[(int)type] = m;
            return m;
        }

        sealed class Builder
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            int Add(Vector3 v, Vector2 uv) { V.Add(v); UV.Add(uv); return V.Count - 1; }
            // Triangle whose front face (Unity: clockwise, normal = Cross(b-a, c-a)) points along `outward`.
            void Tri(int a, int b, int c, Vector3 outward)
            {
                var n = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
                if (Vector3.Dot(n, outward) < 0f) { int t = b; b = c; c = t; }
                T.Add(a); T.Add(b); T.Add(c);
            }
            void Quad(int a, int b, int c, int d, Vector3 outward) { Tri(a, b, c, outward); Tri(a, c, d, outward); }

            public void Box()
            {
                Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (var n in normals)
                {
                    Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 w = Vector3.Cross(n, u);
                    Vector3 c = n * 0.5f;
                    int a = Add(c - u * 0.5f - w * 0.5f, new Vector2(0, 0));
                    int b = Add(c + u * 0.5f - w * 0.5f, new Vector2(1, 0));
                    int d = Add(c + u * 0.5f + w * 0.5f, new Vector2(1, 1));
                    int e = Add(c - u * 0.5f + w * 0.5f, new Vector2(0, 1));
                    Quad(a, b, d, e, n);
                }
            }

            // Sphere-like surface of revolution around Y centred on the origin: radius(a), height(a) for a in [0, span].
            public void Lathe(int seg, int rings, Func<float, float> radius, Func<float, float> height, float span)
            {
                int start = V.Count;
                for (int r = 0; r <= rings; r++)
                {
                    float a = span * r / rings, rad = radius(a), y = height(a);
                    for (int s = 0; s <= seg; s++)
                    {
                        float phi = 2f * (float)Math.PI * s / seg;
                        Add(new Vector3(rad * (float)Math.Cos(phi), y, rad * (float)Math.Sin(phi)), new Vector2((float)s / seg, (float)r / rings));
                    }
                }
                Stitch(start, seg, rings);
            }
            void Stitch(int start, int seg, int rings)
            {
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < seg; s++)
                    {
                        int a = start + r * (seg + 1) + s, b = a + 1, c = a + seg + 1, d = c + 1;
                        Vector3 mid = (V[a] + V[b] + V[c] + V[d]) * 0.25f;
                        Vector3 outward = mid;
                        if (V[a] == V[b]) Tri(a, d, c, outward);
                        else if (V[c] == V[d]) Tri(a, b, c, outward);
                        else Quad(a, b, d, c, outward);
                    }
            }

            public void Capsule(int seg, int cap)
            {
                int start = V.Count, rings = cap * 2 + 1;
                for (int r = 0; r <= rings; r++)
                {
                    float y, rad;
                    if (r <= cap) { float a = (float)Math.PI * 0.5f * r / cap; rad = 0.5f * (float)Math.Sin(a); y = -0.5f - 0.5f * (float)Math.Cos(a); }
                    else { float a = (float)Math.PI * 0.5f * (r - cap - 1) / cap; rad = 0.5f * (float)Math.Cos(a); y = 0.5f + 0.5f * (float)Math.Sin(a); }
                    for (int s = 0; s <= seg; s++)
                    {
                        float phi = 2f * (float)Math.PI * s / seg;
                        Add(new Vector3(rad * (float)Math.Cos(phi), y, rad * (float)Math.Sin(phi)), new Vector2((float)s / seg, (y + 1f) * 0.5f));
                    }
                }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < seg; s++)
                    {
                        int a = start + r * (seg + 1) + s, b = a + 1, c = a + seg + 1, d = c + 1;
                        Vector3 mid = (V[a] + V[b] + V[c] + V[d]) * 0.25f;
                        Vector3 centre = new Vector3(0f, Math.Max(-0.5f, Math.Min(0.5f, mid.y)), 0f);
                        Vector3 outward = mid - centre;
                        if (V[a] == V[b]) Tri(a, d, c, outward);
                        else if (V[c] == V[d]) Tri(a, b, c, outward);
                        else Quad(a, b, d, c, outward);
                    }
            }

            public void Cylinder(int seg)
            {
                for (int s = 0; s < seg; s++)
                {
                    float p0 = 2f * (float)Math.PI * s / seg, p1 = 2f * (float)Math.PI * (s + 1) / seg;
                    Vector3 e0 = new Vector3(0.5f * (float)Math.Cos(p0), 0f, 0.5f * (float)Math.Sin(p0));
                    Vector3 e1 = new Vector3(0.5f * (float)Math.Cos(p1), 0f, 0.5f * (float)Math.Sin(p1));
                    float u0 = (float)s / seg, u1 = (float)(s + 1) / seg;
                    int a = Add(e0 + Vector3.down, new Vector2(u0, 0)), b = Add(e1 + Vector3.down, new Vector2(u1, 0));
                    int c = Add(e1 + Vector3.up, new Vector2(u1, 1)), d = Add(e0 + Vector3.up, new Vector2(u0, 1));
                    Quad(a, b, c, d, (e0 + e1) * 0.5f);
                }
                foreach (float y in new[] { 1f, -1f })
                {
                    int centre = Add(new Vector3(0f, y, 0f), new Vector2(0.5f, 0.5f));
                    int first = V.Count;
                    for (int s = 0; s <= seg; s++)
                    {
                        float p = 2f * (float)Math.PI * s / seg;
                        float x = (float)Math.Cos(p), z = (float)Math.Sin(p);
                        Add(new Vector3(0.5f * x, y, 0.5f * z), new Vector2(0.5f + 0.5f * x, 0.5f + 0.5f * z));
                    }
                    for (int s = 0; s < seg; s++) Tri(centre, first + s, first + s + 1, new Vector3(0f, y, 0f));
                }
            }
        }
    }
}
