using UnityEngine;

namespace WorldEventAnimControl;

// HUD camera effect: HudAmmoGlitch.TearImage draws the tear bands over each frame.
internal class HudTearEffect : MonoBehaviour
{
    public HudTearEffect(System.IntPtr ptr) : base(ptr)
    {
    }

    private void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        HudAmmoGlitch.TearImage(src, dst, this);
    }
}
