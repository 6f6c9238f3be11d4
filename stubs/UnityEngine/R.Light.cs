// Stand-in for UnityEngine.Light: a component that keeps its light settings; nothing is lit.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public partial class Light : Behaviour
    {
        public Light() { }
        public Light(IntPtr p) : base(p) { }
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowNearPlane { get; set; } = 0.2f;
        public Texture cookie { get; set; }
    }
}
