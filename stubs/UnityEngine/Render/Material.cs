// Stand-in for UnityEngine's Material and Shader (engine not available here): property and keyword store, built-in shader names.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        static readonly string[] _builtIn =
        {
            "Standard", "Standard (Specular setup)", "Diffuse", "Legacy Shaders/Diffuse", "Unlit/Color", "Unlit/Texture",
            "Unlit/Transparent", "Sprites/Default", "UI/Default", "GUI/Text Shader", "Hidden/Internal-Colored", "Skybox/Procedural",
            "Particles/Standard Unlit", "Particles/Standard Surface", "Particles/Additive", "Particles/Additive (Soft)",
            "Particles/Alpha Blended", "Mobile/Particles/Additive", "Mobile/Particles/Alpha Blended",
            "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)", "Legacy Shaders/Particles/Alpha Blended",
        };

        internal int _queue;

        Shader() { }

        public static Shader Find(string name)
        {
            // Only names in the fixed built-in list resolve here; Unity also finds project and
            // included shaders by name.
            if (name == null || Array.IndexOf(_builtIn, name) < 0) return null;
            lock (_shaders)
            {
                if (!_shaders.TryGetValue(name, out Shader s) || s == null)
                {
                    // The queue is guessed from the name, 3000 for transparent-looking names and
                    // 2000 otherwise, rather than taken from the shader's own queue as in Unity.
                    bool transparent = name.Contains("Particles") || name.StartsWith("Sprites") || name.StartsWith("UI/") || name.Contains("Transparent") || name.StartsWith("GUI");
                    s = new Shader { name = name, _queue = transparent ? 3000 : 2000 };
                    _shaders[name] = s;
                }
                return s;
            }
        }
    }

    public class Material : Object
    {
        static readonly HashSet<string> _known = new HashSet<string>
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap",
            "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength",
            "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale",
            "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_TintColor", "_InvFade",
        };

        Dictionary<string, object> _props = new Dictionary<string, object>();
        List<string> _keywords = new List<string>();
        int _queue = -1;
        internal Renderer _owner;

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
            _props = new Dictionary<string, object>(source._props);
            _keywords = new List<string>(source._keywords);
            _queue = source._queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        internal override void OnCloned()
        {
            _props = new Dictionary<string, object>(_props); _keywords = new List<string>(_keywords); _owner = null;
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get => _queue >= 0 ? _queue : (shader != null ? shader._queue : 2000); set => _queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        /// <summary>
        /// True for any name in the fixed set or already set, whatever the shader, whereas Unity
        /// answers from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string name) => name != null && (_props.ContainsKey(name) || _known.Contains(name));

        T Get<T>(string name, T fallback) => name != null && _props.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public void SetColor(string name, Color value) => _props[name] = value;
        /// <summary>
        /// An unset colour falls back to a fixed value (white for _Color, mid grey for _TintColor,
        /// clear black otherwise) rather than the shader's own default as in Unity.
        /// </summary>
        public Color GetColor(string name) => Get(name, name == "_Color" ? new Color(1f, 1f, 1f, 1f) : name == "_TintColor" ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : new Color(0f, 0f, 0f, 0f));
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }
}
