// Stand-in for UnityEngine's Renderer, MeshRenderer, LineRenderer and TrailRenderer (engine not available here):
// value holders; world bounds from the mesh; `material(s)` instance per renderer on first read like Unity.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>
        /// Every renderer except a MeshRenderer with a mesh reports a fixed 0.1 m box at its
        /// origin. So a LineRenderer's bounds ignore its points, unlike Unity.
        /// </summary>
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
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        Material Own(int i)
        {
            Material m = _materials[i];
            if (m is null || ReferenceEquals(m._owner, this)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            copy._owner = this;
            return _materials[i] = copy;
        }

        public Material material
        {
            get => _materials.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Own(i);
                return (Material[])_materials.Clone();
            }
        }

        internal override void OnCloned() { base.OnCloned(); _materials = (Material[])_materials.Clone(); }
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
        Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set { var a = new Vector3[value < 0 ? 0 : value]; System.Array.Copy(_positions, a, System.Math.Min(a.Length, _positions.Length)); _positions = a; }
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        internal override void OnCloned() { base.OnCloned(); _positions = (Vector3[])_positions.Clone(); }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        /// <summary>
        /// Stored only: nothing ever destroys the object when the trail ends, unlike Unity with
        /// autodestruct set.
        /// </summary>
        public bool autodestruct { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
    }
}
