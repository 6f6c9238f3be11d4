// Stand-in for UnityEngine's Canvas components and UnityEngine.UI graphics: they keep the state they are given; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public Canvas() { }
        public Canvas(IntPtr p) : base(p) { }
        /// <summary>A canvas lives on a RectTransform, as Unity's RequireComponent gives it.</summary>
        private void Awake() { if (transform is not RectTransform) gameObject.AddComponent(typeof(RectTransform)); }
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }

    public partial class CanvasRenderer : Component
    {
        public CanvasRenderer() { }
        public CanvasRenderer(IntPtr p) : base(p) { }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Graphic() { }
        public Graphic(IntPtr p) : base(p) { }
        /// <summary>A graphic lives on a RectTransform, as Unity's RequireComponent gives it.</summary>
        private void Awake() { if (transform is not RectTransform) gameObject.AddComponent(typeof(RectTransform)); }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(IntPtr p) : base(p) { }
    }

    public partial class RawImage : MaskableGraphic
    {
        public RawImage() { }
        public RawImage(IntPtr p) : base(p) { }
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);
    }
}
