/*
 * Splits the camera image into horizontal bands while ScreenTear.Strength is positive, shifting
 * each band sideways and sometimes squeezing it. OnRenderImage draws the bands as textured quads
 * into a temporary texture and then copies that texture to the output. It calls Shuffle to re-roll
 * the layout every 0.04 to 0.18 seconds. Band state and the material are static, so all instances
 * share one layout. Once strength is zero or below and ScreenTear.Until has passed, the component
 * disables itself.
 */
using UnityEngine;

namespace WorldEventAnimControl;

// Horizontal band-tearing screen effect.
internal class ScreenTearEffect : MonoBehaviour
{
    private const int MAX_BANDS = 24;
    private static readonly float[] m_y = new float[MAX_BANDS + 1];
    private static readonly float[] m_shift = new float[MAX_BANDS];
    private static readonly float[] m_stretch = new float[MAX_BANDS];
    private static readonly System.Random m_rnd = new System.Random();
    private static Material s_mat;
    private static bool s_loggedRender;

    private static int m_bands;
    private static float m_nextShuffle;

    public ScreenTearEffect(System.IntPtr ptr) : base(ptr)
    {
    }

    private void Shuffle(float s)
    {
        // Next(17) returns 0 to 16, which gives 8 to 24 bands, within MAX_BANDS.
        m_bands = 8 + m_rnd.Next(17);
        float y = 0f;
        m_y[0] = 0f;
        for (int i = 1; i < m_bands; i++)
        {
            // Each step is 0.2/n to 2.0/n of the screen height, so with n=10 a step is 0.02 to
            // 0.2. The steps can add up to more than 1. The clamp then pins the later edges at 1,
            // which gives those bands zero height, and OnRenderImage skips them.
            y += (float)(0.2 + m_rnd.NextDouble() * 1.8) / m_bands;
            m_y[i] = System.Math.Min(y, 1f);
        }
        m_y[m_bands] = 1f;

        for (int i = 0; i < m_bands; i++)
        {
            bool moved = m_rnd.Next(100) < 55;
            m_shift[i] = moved ? (float)((m_rnd.NextDouble() - 0.5) * 0.18 * s) : 0f;
            m_stretch[i] = m_rnd.Next(100) < 30 ? 1f - (float)(m_rnd.NextDouble() * 0.45 * s) : 1f;
        }
        m_nextShuffle = Time.time + (m_rnd.Next(100) < 20 ? 0.18f : 0.04f + (float)m_rnd.NextDouble() * 0.05f);
    }

    private void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        float s = ScreenTear.Strength();
        if (s <= 0f || src == null)
        {
            Graphics.Blit(src, dst);
            // Once the tear has expired, switch the effect off.
            if (Time.time >= ScreenTear.Until)
            {
                enabled = false;
            }
            return;
        }
        if (!s_loggedRender)
        {
            s_loggedRender = true;
            EntryPoint.L.LogInfo("TEAR OnRenderImage 동작 확인");
        }
        if (s_mat == null)
        {
            // Fall back to Unlit/Texture, then to a plain offset Blit.
            Shader sh = Shader.Find("Hidden/BlitCopy");
            if (sh == null) sh = Shader.Find("Unlit/Texture");
            if (sh == null)
            {
                // With no shader found, each frame only offsets the whole image sideways by up to
                // 0.025 of its width either way, scaled by strength. s_mat stays null, so the
                // shader lookup runs again next frame.
                Graphics.Blit(src, dst, new Vector2(1, 1), new Vector2((((float)m_rnd.NextDouble() - 0.5f) * 0.05f) * s, 0f));
                return;
            }
            s_mat = new Material(sh);
            s_mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        // Re-randomise the bands periodically.
        if (Time.time >= m_nextShuffle)
        {
            Shuffle(s);
        }

        RenderTexture tmp = RenderTexture.GetTemporary(src.width, src.height, 0, src.format);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = tmp;

        // Each band draws its rows with a horizontal shift and stretch. Clamp keeps
        // stretched bands from wrapping around.
        src.wrapMode = TextureWrapMode.Clamp;
        s_mat.mainTexture = src;
        s_mat.SetPass(0);
        GL.PushMatrix();
        GL.LoadOrtho();
        GL.Begin(GL.QUADS);
        for (int k = 0; k < m_bands; k++)
        {
            float y0 = m_y[k];
            float y1 = m_y[k + 1];
            if (y1 <= y0) continue;
            float w = m_stretch[k];
            // Centres a slice of width w in texture space and then moves it by the shift. For
            // example, w=0.8 and shift=0.05 give u0=0.05 and u1=0.85, so that source slice is
            // stretched across the full screen width.
            float u0 = (1f - w) * 0.5f - m_shift[k];
            float u1 = u0 + w;
            GL.TexCoord2(u0, y0); GL.Vertex3(0f, y0, 0f);
            GL.TexCoord2(u0, y1); GL.Vertex3(0f, y1, 0f);
            GL.TexCoord2(u1, y1); GL.Vertex3(1f, y1, 0f);
            GL.TexCoord2(u1, y0); GL.Vertex3(1f, y0, 0f);
        }
        GL.End();
        GL.PopMatrix();

        RenderTexture.active = prev;
        Graphics.Blit(tmp, dst);
        RenderTexture.ReleaseTemporary(tmp);
    }
}
