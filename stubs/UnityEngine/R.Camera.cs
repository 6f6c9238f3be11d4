// Stand-in for UnityEngine's Camera, Graphics, GL and QualitySettings: cameras keep their settings and project points; drawing does nothing.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        private static Camera s_main;

        public Camera() { }
        public Camera(IntPtr p) : base(p) { }

        /// <summary>Settable by the host; when unset (or destroyed), the first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get => s_main ? s_main : FindAll(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
            set => s_main = value;
        }
        /// <summary>The camera now rendering; set by the host around a render.</summary>
        public static Camera current { get; set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>Not read by the plugins, but set by the host for orthographic cameras (the map camera) so projection is right.</summary>
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        internal int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        internal int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        internal float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>Viewport x/y in 0..1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            Vector3 p = Quaternion.Inverse(t.rotation) * (position - t.position);
            float halfH = orthographic ? orthographicSize : Mathf.Abs(p.z) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfW = halfH * aspect;
            if (halfH <= 0f) return new Vector3(0.5f, 0.5f, p.z);
            return new Vector3(0.5f + 0.5f * p.x / halfW, 0.5f + 0.5f * p.y / halfH, p.z);
        }
    }

    /// <summary>A plane as normal and distance: points p on it satisfy Dot(normal, p) + distance = 0.</summary>
    public partial struct Plane
    {
        public Vector3 normal;
        public float distance;
        internal Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
    }

    public static class GeometryUtility
    {
        /// <summary>The six planes of the camera's view volume (left, right, bottom, top, near, far), normals pointing inward.</summary>
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Plane> CalculateFrustumPlanes(Camera camera)
        {
            var t = camera.transform;
            Quaternion r = t.rotation; Vector3 o = t.position;
            float n = camera.nearClipPlane, f = camera.farClipPlane;
            Plane P(Vector3 normal, Vector3 point) => new(r * normal, o + r * point);
            if (camera.orthographic)
            {
                float h = camera.orthographicSize, w = h * camera.aspect;
                return new[] { P(Vector3.right, new(-w, 0, 0)), P(Vector3.left, new(w, 0, 0)), P(Vector3.up, new(0, -h, 0)), P(Vector3.down, new(0, h, 0)),
                               P(Vector3.forward, new(0, 0, n)), P(Vector3.back, new(0, 0, f)) };
            }
            float tv = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), th = tv * camera.aspect;
            return new[] { P(new(1, 0, th), Vector3.zero), P(new(-1, 0, th), Vector3.zero), P(new(0, 1, tv), Vector3.zero), P(new(0, -1, tv), Vector3.zero),
                           P(Vector3.forward, new(0, 0, n)), P(Vector3.back, new(0, 0, f)) };
        }
    }

    public static class Graphics
    {
        /// <summary>Render output is not rebuilt: copying between render targets does nothing.</summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    /// <summary>Immediate-mode drawing: accepted and dropped, as nothing is rendered.</summary>
    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => s_level;
        private static int s_level;
    }
}
