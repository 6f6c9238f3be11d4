// Stand-in for TextMesh Pro (TMPro): texts keep their settings; the mesh is a plain one-quad-per-character layout.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, BottomLeft = 1025, Bottom = 1026 }

    [Flags]
    public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }

    public partial class TMP_CharacterInfo : Il2CppSystem.Object
    {
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public partial class TMP_MeshInfo : Il2CppSystem.Object
    {
        public Il2CppStructArray<Vector3> vertices = new Vector3[0];
        public Il2CppStructArray<Color32> colors32 = new Color32[0];
    }

    public partial class TMP_TextInfo : Il2CppSystem.Object
    {
        public int characterCount;
        public Il2CppReferenceArray<TMP_CharacterInfo> characterInfo = new TMP_CharacterInfo[0];
        public Il2CppReferenceArray<TMP_MeshInfo> meshInfo = new TMP_MeshInfo[] { new() };
    }

    public partial class TMP_Text : MaskableGraphic
    {
        private string m_text = "";
        private Material m_sharedMaterial, m_instanceMaterial;

        public TMP_Text() { }
        public TMP_Text(IntPtr p) : base(p) { }

        public string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new(0, 0, 0, 255);

        /// <summary>The font's material; TMP's default SDF shader when none was given.</summary>
        public Material fontSharedMaterial
        {
            get => m_sharedMaterial ??= new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
            set => m_sharedMaterial = value;
        }
        /// <summary>A copy of the shared material for this text, made the first time it is read.</summary>
        public Material fontMaterial
        {
            get
            {
                if (m_instanceMaterial == null || m_sharedMaterial != m_instanceMaterial)
                    m_sharedMaterial = m_instanceMaterial = new Material(fontSharedMaterial) { name = fontSharedMaterial.name + " (Instance)" };
                return m_instanceMaterial;
            }
            set { m_sharedMaterial = value; m_instanceMaterial = null; }
        }

        /// <summary>Filled by ForceMeshUpdate.</summary>
        public TMP_TextInfo textInfo { get; private set; } = new();
        /// <summary>Box of the visible characters of the last layout, in local space.</summary>
        public Bounds textBounds { get; private set; }
        /// <summary>Box of the text mesh (here the same quads as textBounds).</summary>
        public Bounds bounds => textBounds;

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        /// <summary>
        /// Lays the text out in a plain monospace way: each character a quad of 0.5 x 1 font size,
        /// lines going down by one font size. Quad vertices run bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            string s = m_text;
            var chars = new TMP_CharacterInfo[s.Length];
            var verts = new List<Vector3>();
            float adv = fontSize * 0.5f, h = fontSize, x = 0f, y = 0f;
            Vector3 min = Vector3.zero, max = Vector3.zero; bool any = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                var ci = new TMP_CharacterInfo { vertexIndex = verts.Count, isVisible = !char.IsWhiteSpace(c) };
                chars[i] = ci;
                if (c == '\n') { x = 0f; y -= h; continue; }
                if (ci.isVisible)
                {
                    Vector3 bl = new(x, y, 0f), tr = new(x + adv, y + h, 0f);
                    verts.Add(bl); verts.Add(new(x, y + h, 0f)); verts.Add(tr); verts.Add(new(x + adv, y, 0f));
                    if (!any) { min = bl; max = tr; any = true; } else { min = Vector3.Min(min, bl); max = Vector3.Max(max, tr); }
                }
                x += adv;
            }
            Color32 col = color;
            var mesh = new TMP_MeshInfo { vertices = verts.ToArray(), colors32 = Enumerable.Repeat(col, verts.Count).ToArray() };
            textInfo = new TMP_TextInfo { characterCount = s.Length, characterInfo = chars, meshInfo = new[] { mesh } };
            textBounds = any ? new Bounds((min + max) * 0.5f, max - min) : new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>Nothing is drawn, so there is nothing to upload.</summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
    }

    public partial class TextMeshPro : TMP_Text
    {
        public TextMeshPro() { }
        public TextMeshPro(IntPtr p) : base(p) { }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr p) : base(p) { }
    }

    public partial class TMP_SubMesh : MonoBehaviour
    {
        public TMP_SubMesh() { }
        public TMP_SubMesh(IntPtr p) : base(p) { }
    }

    public partial class TMP_SubMeshUI : MaskableGraphic
    {
        public TMP_SubMeshUI() { }
        public TMP_SubMeshUI(IntPtr p) : base(p) { }
    }
}
