// Stand-in for UnityEngine's Renderer, MeshRenderer, LineRenderer and TrailRenderer (engine not available here):
// value holders; world bounds from the mesh; `material(s)` instance per renderer on first read like Unity.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, new Vector3(0.1f, 0.1f, 0.1f));

        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds;
                Transform t = transform;
                Vector3 c = lb.center, e = lb.extents;
                Vector3 min = default, max = default;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = t.TransformPoint(new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z)));
                    if (i == 0) { min = p; max = p; continue; }
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        Material Own(int i)
        {
            Material m = m_Materials[i];
            if (m is null || ReferenceEquals(m.m_Owner, this)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            copy.m_Owner = this;
            return m_Materials[i] = copy;
        }

        public Material material
        {
            get => m_Materials.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Own(i);
                return (Material[])m_Materials.Clone();
            }
        }

        internal override void OnCloned() { base.OnCloned(); m_Materials = (Material[])m_Materials.Clone(); }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Mesh m = f != null ? f.sharedMesh : null;
                return m != null ? m.bounds : base.LocalBounds;
            }
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set { var a = new Vector3[value < 0 ? 0 : value]; System.Array.Copy(m_Positions, a, System.Math.Min(a.Length, m_Positions.Length)); m_Positions = a; }
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        internal override void OnCloned() { base.OnCloned(); m_Positions = (Vector3[])m_Positions.Clone(); }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public bool autodestruct { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
    }
}
