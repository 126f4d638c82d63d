// Stand-in for UnityEngine's Material and Shader (engine not available here): property and keyword store, built-in shader names.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly string[] s_BuiltIn =
        {
            "Standard", "Standard (Specular setup)", "Diffuse", "Legacy Shaders/Diffuse", "Unlit/Color", "Unlit/Texture",
            "Unlit/Transparent", "Sprites/Default", "UI/Default", "GUI/Text Shader", "Hidden/Internal-Colored", "Skybox/Procedural",
            "Particles/Standard Unlit", "Particles/Standard Surface", "Particles/Additive", "Particles/Additive (Soft)",
            "Particles/Alpha Blended", "Mobile/Particles/Additive", "Mobile/Particles/Alpha Blended",
            "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)", "Legacy Shaders/Particles/Alpha Blended",
        };

        internal int m_Queue;

        Shader() { }

        public static Shader Find(string name)
        {
            if (name == null || Array.IndexOf(s_BuiltIn, name) < 0) return null;
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name, out Shader s) || s == null)
                {
                    bool transparent = name.Contains("Particles") || name.StartsWith("Sprites") || name.StartsWith("UI/") || name.Contains("Transparent") || name.StartsWith("GUI");
                    s = new Shader { name = name, m_Queue = transparent ? 3000 : 2000 };
                    s_Shaders[name] = s;
                }
                return s;
            }
        }
    }

    public class Material : Object
    {
        static readonly HashSet<string> s_Known = new HashSet<string>
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap",
            "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength",
            "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale",
            "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_TintColor", "_InvFade",
        };

        Dictionary<string, object> m_Props = new Dictionary<string, object>();
        List<string> m_Keywords = new List<string>();
        int m_Queue = -1;
        internal Renderer m_Owner;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            m_Props = new Dictionary<string, object>(source.m_Props);
            m_Keywords = new List<string>(source.m_Keywords);
            m_Queue = source.m_Queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        internal override void OnCloned()
        {
            m_Props = new Dictionary<string, object>(m_Props); m_Keywords = new List<string>(m_Keywords); m_Owner = null;
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get => m_Queue >= 0 ? m_Queue : (shader != null ? shader.m_Queue : 2000); set => m_Queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public bool HasProperty(string name) => name != null && (m_Props.ContainsKey(name) || s_Known.Contains(name));

        T Get<T>(string name, T fallback) => name != null && m_Props.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public void SetColor(string name, Color value) => m_Props[name] = value;
        public Color GetColor(string name) => Get(name, name == "_Color" ? new Color(1f, 1f, 1f, 1f) : name == "_TintColor" ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : new Color(0f, 0f, 0f, 0f));
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetInt(string name, int value) => m_Props[name] = (float)value;
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }
}
