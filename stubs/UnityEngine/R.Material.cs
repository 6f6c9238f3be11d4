// Stand-in for UnityEngine's Material and Shader: properties by name or id, keywords and render queue are kept; nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new();
        private static readonly Dictionary<string, int> s_ids = new();
        private static readonly List<string> s_idNames = new();

        public Shader() { }
        public Shader(IntPtr p) : base(p) { }

        /// <summary>One shader instance per name, made on first use.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gets a shader here, made on first request and made again if the
            // cached one was destroyed, while Unity returns null for a name that matches no
            // shader.
            if (!s_byName.TryGetValue(name, out var s) || !s) s_byName[name] = s = new Shader { name = name };
            return s;
        }

        /// <summary>Unique id per property name, as Unity hands out.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) { id = s_idNames.Count + 1; s_ids[name] = id; s_idNames.Add(name); }
                return id;
            }
        }
        internal static string IdToName(int id) { lock (s_ids) return id > 0 && id <= s_idNames.Count ? s_idNames[id - 1] : null; }

        /// <summary>
        /// This is fixed at true in this stub, while Unity reports false when the shader cannot run
        /// on the current hardware.
        /// </summary>
        public bool isSupported => true;
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public partial class Material : Object
    {
        internal Shader m_shader;
        private int m_renderQueue = -1;
        internal Dictionary<string, float> m_floats = new();
        internal Dictionary<string, Color> m_colors = new();
        internal Dictionary<string, Vector4> m_vectors = new();
        internal Dictionary<string, Texture> m_textures = new();
        internal Dictionary<string, Vector2> m_texOffsets = new();
        internal Dictionary<string, Vector2> m_texScales = new();
        internal List<string> m_keywords = new();
        /// <summary>The renderer that made this material as its own copy (Renderer.material).</summary>
        internal Renderer m_owner;

        public Material(IntPtr p) : base(p) { }
        public Material(Shader shader) { m_shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { CopyAll(source); name = source.name; }

        public Shader shader { get => m_shader; set => m_shader = value; }
        /// <summary>-1 means the shader's own queue (2000 here, Geometry).</summary>
        public int renderQueue { get => m_renderQueue < 0 ? 2000 : m_renderQueue; set => m_renderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// This is true only for names already set on this material, unlike Unity, which checks the
        /// properties its shader declares.
        /// </summary>
        public bool HasProperty(string n) => m_floats.ContainsKey(n) || m_colors.ContainsKey(n) || m_vectors.ContainsKey(n) || m_textures.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id) ?? "");

        public void SetFloat(string n, float v) => m_floats[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.IdToName(id), v);
        public float GetFloat(string n) => m_floats.TryGetValue(n, out var v) ? v : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id) ?? "");
        public void SetColor(string n, Color v) => m_colors[n] = v;
        public Color GetColor(string n) => m_colors.TryGetValue(n, out var v) ? v : m_vectors.TryGetValue(n, out var w) ? (Color)w : default;
        public void SetVector(string n, Vector4 v) => m_vectors[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.IdToName(id), v);
        public Vector4 GetVector(int id) { string n = Shader.IdToName(id) ?? ""; return m_vectors.TryGetValue(n, out var v) ? v : m_colors.TryGetValue(n, out var c) ? (Vector4)c : default; }
        public void SetTexture(string n, Texture t) => m_textures[n] = t;
        public Texture GetTexture(string n) => m_textures.TryGetValue(n, out var t) ? t : null;
        public void SetTextureOffset(string n, Vector2 v) { m_texOffsets[n] = v; if (!m_textures.ContainsKey(n)) m_textures[n] = null; }
        public void SetTextureScale(string n, Vector2 v) { m_texScales[n] = v; if (!m_textures.ContainsKey(n)) m_textures[n] = null; }
        /// <summary>The names of the texture slots this material has.</summary>
        public Il2CppStringArray GetTexturePropertyNames() => m_textures.Keys.ToArray();

        public void EnableKeyword(string k) { if (!m_keywords.Contains(k)) m_keywords.Add(k); }
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public Il2CppStringArray shaderKeywords
        {
            get => m_keywords.ToArray();
            set { m_keywords = new(); if (value != null) foreach (var k in value) EnableKeyword(k); }
        }

        /// <summary>Drawing is not rebuilt: selecting a pass succeeds and does nothing else.</summary>
        public bool SetPass(int pass) => true;

        public void CopyPropertiesFromMaterial(Material m)
        {
            var keepShader = m_shader; var keepName = name;
            CopyAll(m);
            m_shader = keepShader; name = keepName;
        }

        private void CopyAll(Material m)
        {
            m_shader = m.m_shader; m_renderQueue = m.m_renderQueue; globalIlluminationFlags = m.globalIlluminationFlags;
            m_floats = new(m.m_floats); m_colors = new(m.m_colors); m_vectors = new(m.m_vectors);
            m_textures = new(m.m_textures); m_texOffsets = new(m.m_texOffsets); m_texScales = new(m.m_texScales); m_keywords = new(m.m_keywords);
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyAll(this);
            copy.m_owner = null;
            return copy;
        }
    }
}
