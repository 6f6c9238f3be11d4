using System;
using System.Collections.Generic;
using System.IO;
using GameData;
using GTFO.API;
using UnityEngine;
using UnityEngine.UI;

namespace WorldEventAnimControl;

/// <summary>
/// Draws an image over the whole screen (a draw-only full-screen overlay).
/// The image is loaded from WorldEventAnimControl/Overlays next to this mod; if it is missing a cracked glass is drawn in code.
/// A transparent picture shows up as see-through, so "break only the middle part" just means making that part see-through.
/// WorldEventObjectFilter is the image file name, Duration the hold seconds, FogTransitionDuration the fade time.
/// The name 'static' is special: drives a CRT static / old-TV noise overlay (grain + scanlines + rolling interference).
/// </summary>
internal static class ScreenOverlay
{
    public const uint EVENT_ID = 8656;
    private const string DEFAULT_NAME = "crack";
    private const string STATIC_NAME = "static";
    /// <summary>
    /// Tick steps 1 + Next(NOISE_FRAMES - 1), so with at least 2 frames the same grain never shows
    /// twice in a row.
    /// </summary>
    private const int NOISE_FRAMES = 6;
    private static GameObject? s_root;
    private static RawImage? s_image;
    private static RawImage? s_scan;
    private static RawImage? s_band;
    /// <summary>
    /// Keyed by the trimmed name, case-sensitively. A missing file caches the drawn crack under
    /// that name, so disk is checked once per name until Clear.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> s_textures = new();
    // Generated-on-demand static textures (see EnsureStaticTextures).
    private static readonly List<Texture2D> s_noise = new();
    private static Texture2D? s_scanTex;
    private static Texture2D? s_bandTex;
    /// <summary>
    /// Unseeded, for per-frame jitter; the texture builders use their own fixed seeds.
    /// </summary>
    private static readonly System.Random s_rnd = new();
    private static bool s_static;
    private static int s_noiseFrame;
    private static float s_scanOffset;
    private static float s_bandPos;
    private static float s_holdUntil;
    private static float s_fadeTime;
    private static float s_fadeStart;
    private static bool s_visible;

    private static string OverlayDir
    {
        get
        {
            // A null directory falls back to a path relative to the working directory.
            var dir = Path.GetDirectoryName(typeof(ScreenOverlay).Assembly.Location) ?? "";
            return Path.Combine(dir, "WorldEventAnimControl", "Overlays");
        }
    }

    public static void OnEvent(WardenObjectiveEventData e)
    {
        try
        {
            // A disabled event hides at once and skips the fade.
            if (!e.Enabled) { Hide(); return; }
            // Trimmed so the name matches both the file name and the cache key.
            var name = string.IsNullOrWhiteSpace(e.WorldEventObjectFilter) ? DEFAULT_NAME : e.WorldEventObjectFilter.Trim();
            // Non-positive values fall back to a 1 s hold and a 0.5 s fade.
            var hold = e.Duration > 0f ? e.Duration : 1f;
            var fade = e.FogTransitionDuration > 0f ? e.FogTransitionDuration : 0.5f;
            Show(name, hold, fade);
        }
        catch (System.Exception ex) { EntryPoint.L.LogError($"ScreenOverlay 실패: {ex.Message}"); }
    }

    private static void Show(string name, float hold, float fade)
    {
        EnsureCanvas();
        // "static" matches case-insensitively, unlike image names, which are cache keys.
        s_static = string.Equals(name, STATIC_NAME, StringComparison.OrdinalIgnoreCase);
        if (s_static)
        {
            EnsureStaticTextures();
            // Relies on EnsureCanvas and EnsureStaticTextures having just built these.
            s_image!.texture = s_noise![0];
            s_scan!.texture = s_scanTex!;
            s_band!.texture = s_bandTex!;
            s_bandPos = 1.1f;   // start above the screen so the first band pass enters cleanly
        }
        else
        {
            s_image!.texture = GetTexture(name);
        }
        // The scanline and band layers only show in static mode, so a picture is never covered by
        // them.
        s_scan!.gameObject.SetActive(s_static);
        s_band!.gameObject.SetActive(s_static);
        // Reset to opaque so the frame before the next Tick does not keep the last fade's alpha.
        s_image.color = Color.white;
        s_root!.SetActive(true);
        // Showing again restarts the hold and cancels any fade in progress.
        s_holdUntil = Time.time + hold;
        s_fadeTime = fade;
        // -1 marks the fade as not started; Tick stamps it on the first frame after the hold.
        s_fadeStart = -1f;
        s_visible = true;
    }

    private static void Hide()
    {
        s_visible = false;
        // Only the canvas is deactivated; textures stay cached.
        if (s_root != null) s_root.SetActive(false);
    }

    public static void Clear()
    {
        Hide();
        // Only loaded or drawn pictures are destroyed; the static textures and the canvas remain.
        foreach (var t in s_textures.Values) if (t != null) UnityEngine.Object.Destroy(t);
        s_textures.Clear();
    }

    // ---- CRT static ------------------------------------------------------
    // Every texture here is built in code (nothing is loaded from disk).

    /// <summary>
    /// Build the static pieces once: a few grayscale grain textures (one is swapped in per
    /// frame at random), a 4px scanline mask drawn over the whole screen, and the white
    /// rolling interference band. Fixed seed so the grain is the same run to run.
    /// </summary>
    private static void EnsureStaticTextures()
    {
        // Returns early only when every piece exists; otherwise the grain frames are rebuilt from
        // scratch.
        if (s_noise.Count == NOISE_FRAMES && s_scanTex != null && s_bandTex != null) return;

        foreach (var t in s_noise) if (t != null) UnityEngine.Object.Destroy(t);
        s_noise.Clear();

        var rnd = new System.Random(2202);
        for (int f = 0; f < NOISE_FRAMES; f++)
        {
            // Low-res grain stretched over the screen: at 1920x1080 each texel covers 6x6 pixels.
            var px = new UnityEngine.Color32[320 * 180];
            for (int y = 0; y < 180; y++)
            {
                // Some whole rows get a higher alpha, so brighter streaks run across a line.
                bool bright = rnd.Next(100) < 3;
                for (int x = 0; x < 320; x++)
                {
                    byte g = (byte)rnd.Next(256);
                    // Bright rows get alpha 150..229, the rest 60..149, so the value always fits a
                    // byte.
                    byte a = (byte)(bright ? 150 + rnd.Next(80) : 60 + rnd.Next(90));
                    px[y * 320 + x] = new UnityEngine.Color32(g, g, g, a);
                }
            }
            var noise = new Texture2D(320, 180, TextureFormat.RGBA32, false)
            {
                // Point filtering keeps the grain hard and pixellated instead of smoothing
                // it into nondescript mist.
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
            };
            // Keeps Unity's unused-asset unloading from freeing textures held only by these
            // managed lists.
            noise.hideFlags = HideFlags.DontUnloadUnusedAsset;
            noise.SetPixels32(px);
            // No mipmaps are generated, and the pixel data stays readable.
            noise.Apply(false, false);
            s_noise.Add(noise);
        }

        // Scanlines: a 4px pattern, dark on the first two rows and clear on the other two.
        s_scanTex = new Texture2D(1, 4, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Repeat,
        };
        s_scanTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        s_scanTex.SetPixels32(new UnityEngine.Color32[]
        {
            new(0, 0, 0, 120), new(0, 0, 0, 60), new(0, 0, 0, 0), new(0, 0, 0, 0),
        });
        s_scanTex.Apply(false, false);

        // Rolling interference: one pixel wide, 32 tall. A vertical bell profile falling off
        // toward the top and bottom edges of the band, so the bar has a brighter core and
        // soft ends instead of a hard edge.
        s_bandTex = new Texture2D(1, 32, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        s_bandTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var bp = new UnityEngine.Color32[32];
        for (int i = 0; i < 32; i++)
        {
            // Worked: i=15 gives t≈0.97 and alpha≈103, while i=0 gives t≈0.03 and alpha 0.
            float t = 1f - Math.Abs(i - 15.5f) / 16f;   // 1 at the centre, 0 at both ends
            bp[i] = new UnityEngine.Color32(220, 230, 235, (byte)(t * t * 110));
        }
        s_bandTex.SetPixels32(bp);
        s_bandTex.Apply(false, false);
    }

    internal static void Tick()
    {
        // Nothing runs until Show, and s_image is null until the canvas is built.
        if (!s_visible || s_image == null) return;
        float now = Time.time;
        float alpha;
        if (now < s_holdUntil) alpha = 1f;
        else
        {
            if (s_fadeStart < 0f) s_fadeStart = now;
            // The 0.01 floor avoids dividing by zero. With a 0.5 s fade, alpha is 0.5 after 0.25
            // s.
            alpha = 1f - (now - s_fadeStart) / Math.Max(0.01f, s_fadeTime);
            // Hiding clears s_visible, so later ticks return at the top.
            if (alpha <= 0f) { Hide(); return; }
        }
        // Per-frame flicker keeps the overlay from sitting perfectly still.
        float flicker = 0.75f + 0.25f * (float)s_rnd.NextDouble();
        if (s_static)
        {
            // Jump to a different grain frame every frame.
            s_noiseFrame = (s_noiseFrame + 1 + s_rnd.Next(NOISE_FRAMES - 1)) % NOISE_FRAMES;
            s_image.texture = s_noise![s_noiseFrame];
            // Capped below full so the static shimmers over the scene rather than masking it.
            s_image.color = new Color(1f, 1f, 1f, alpha * flicker * 0.55f);
            // A random UV offset per frame makes the grain translate, which sells it as a
            // moving field instead of a fixed texture.
            s_image.uvRect = new Rect((float)s_rnd.NextDouble(), (float)s_rnd.NextDouble(), 1f, 1f);

            // Scanlines: one 4px pattern per 4 screen rows, scrolling slowly with an
            // occasional random jump.
            float dt = Time.unscaledDeltaTime;
            // 3 UV/s scrolls 3 patterns, or 12 screen rows, per second. About 8% of frames add a
            // jump of up to one pattern.
            s_scanOffset += dt * 3f + (s_rnd.Next(100) < 8 ? (float)s_rnd.NextDouble() : 0f);
            // Worked: 1080 rows give 270 repeats, so each 4-texel pattern spans 4 screen rows. The
            // floor keeps at least one repeat.
            float lines = Math.Max(1f, Screen.height / 4f);
            s_scan!.uvRect = new Rect(0f, s_scanOffset, 1f, lines);
            s_scan.color = new Color(1f, 1f, 1f, alpha * (0.6f + 0.4f * (float)s_rnd.NextDouble()));

            // Interference band: sweeps from the top of the screen to the bottom and
            // wraps back to the top once it has left the screen.
            const float bandSpeed = 2.2f;
            // Anchor y 0 is the bottom, so decreasing moves the band down. From 1.1 to -0.15 is
            // 1.25 units, about 0.57 s per sweep.
            s_bandPos -= dt * bandSpeed;
            if (s_bandPos < -0.15f)
            {
                s_bandPos = 1.1f;
            }
            // The band covers 12% of the screen height.
            const float h = 0.12f;
            var rt = s_band!.rectTransform;
            rt.anchorMin = new Vector2(0f, s_bandPos);
            rt.anchorMax = new Vector2(1f, s_bandPos + h);
            s_band.color = new Color(1f, 1f, 1f, alpha * flicker);
            return;
        }
        s_image.color = new Color(1f, 1f, 1f, alpha * flicker);
        // Small jitter of the UVs every frame.
        float jx = ((float)s_rnd.NextDouble() - 0.5f) * 0.01f;
        float jy = ((float)s_rnd.NextDouble() - 0.5f) * 0.01f;
        s_image.uvRect = new Rect(jx, jy, 1f, 1f);
    }

    private static void EnsureCanvas()
    {
        // Built once and kept across scene loads.
        if (s_root != null) return;
        s_root = new GameObject("Bridetia_ScreenOverlay");
        UnityEngine.Object.DontDestroyOnLoad(s_root);
        var canvas = s_root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sort order draws it above overlay canvases with a lower order.
        canvas.sortingOrder = 32000;
        s_image = AddLayer("Image");
        s_scan = AddLayer("Scanlines");
        s_band = AddLayer("Band");
        // Starts hidden until Show.
        s_root.SetActive(false);
    }

    private static RawImage AddLayer(string name)
    {
        var go = new GameObject(name);
        // worldPositionStays false so the layer takes its layout from the canvas.
        go.transform.SetParent(s_root!.transform, false);
        var img = go.AddComponent<RawImage>();
        // Never takes pointer input, so UI underneath stays clickable.
        img.raycastTarget = false;
        var rt = go.GetComponent<RectTransform>();
        // Stretched over the whole canvas with no margins.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        return img;
    }

    private static Texture2D GetTexture(string name)
    {
        // Unity's null check treats destroyed textures as null, so a destroyed cached entry is
        // reloaded.
        if (s_textures.TryGetValue(name, out var cached) && cached != null) return cached;
        Texture2D? tex = null;
        var file = Path.Combine(OverlayDir, name + ".png");
        if (File.Exists(file))
        {
            // The 2x2 size is a placeholder; LoadImage resizes it to the file's dimensions.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // A file that fails to decode falls back to the drawn crack, the same as a missing
            // one.
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file)))
            {
                UnityEngine.Object.Destroy(tex);
                tex = null;
            }
            else EntryPoint.L.LogInfo($"ScreenOverlay: '{name}.png' 불러옴 ({tex.width}x{tex.height})");
        }
        if (tex == null)
        {
            tex = DrawCrack();
            EntryPoint.L.LogInfo($"ScreenOverlay: '{name}.png' 없음 → 코드로 그린 금 간 유리 사용");
        }
        // Clamp makes the UV jitter stretch edge pixels instead of wrapping the opposite edge in.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        s_textures[name] = tex;
        return tex;
    }

    // A simple cracked-glass image: mostly see-through, white crack lines with a dark rim radiating from a few impact points.
    private static Texture2D DrawCrack()
    {
        // 16:9 at half of 1080p, stretched to the screen.
        const int w = 960, h = 540;
        var px = new UnityEngine.Color32[w * h];
        // A fixed seed draws the same crack every time.
        var rnd = new System.Random(1101);

        void Plot(int x, int y, byte g, byte a)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            // Keeps the more opaque pixel, so a dark rim never overwrites a white core and
            // crossing lines don't dim each other.
            if (px[y * w + x].a >= a) return;
            px[y * w + x] = new UnityEngine.Color32(g, g, g, a);
        }
        void Line(float x0, float y0, float x1, float y1, int width)
        {
            // One step per pixel along the longer axis leaves no gaps.
            int steps = (int)Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)) + 1;
            for (int t = 0; t <= steps; t++)
            {
                float f = t / (float)steps;
                int cx = (int)(x0 + (x1 - x0) * f), cy = (int)(y0 + (y1 - y0) * f);
                // Worked for width 1: a 3x3 bright core inside a 5x5 square whose outer ring is
                // the dark rim.
                for (int ox = -width - 1; ox <= width + 1; ox++)
                    for (int oy = -width - 1; oy <= width + 1; oy++)
                    {
                        if (Math.Abs(ox) <= width && Math.Abs(oy) <= width) Plot(cx + ox, cy + oy, 235, 230);
                        else Plot(cx + ox, cy + oy, 20, 140);
                    }
            }
        }
        void Crack(float x, float y, double ang, float len, int width, int depth)
        {
            float remaining = len;
            while (remaining > 0f)
            {
                // Segments are 12..33 px long, and the heading drifts up to ±0.35 rad each step.
                float seg = 12 + rnd.Next(22);
                ang += (rnd.NextDouble() - 0.5) * 0.7;
                float nx = x + (float)Math.Cos(ang) * seg, ny = y + (float)Math.Sin(ang) * seg;
                Line(x, y, nx, ny, width);
                // An 18% chance per segment to branch at an angle, with half the remaining length
                // and one less width. Depth limits nesting.
                if (depth > 0 && rnd.Next(100) < 18)
                    Crack(nx, ny, ang + (rnd.Next(2) == 0 ? 1 : -1) * (0.5 + rnd.NextDouble() * 0.6), remaining * 0.5f, Math.Max(0, width - 1), depth - 1);
                x = nx; y = ny; remaining -= seg;
            }
        }

        // Mostly clear glass with faint grain and scanlines.
        for (int y = 0; y < h; y++)
        {
            // A faint line on every 4th row, alpha 18.
            byte scan = (byte)(y % 4 == 0 ? 18 : 0);
            for (int x = 0; x < w; x++)
            {
                // 6% of pixels get grain alpha 40..89; the rest take the scanline alpha.
                byte grain = (byte)(rnd.Next(100) < 6 ? 40 + rnd.Next(50) : scan);
                byte v = (byte)(170 + rnd.Next(80));
                px[y * w + x] = new UnityEngine.Color32(v, v, v, grain);
            }
        }
        // A few impact points with cracks fanning out.
        var impacts = new[] { (w * 0.18f, h * 0.28f), (w * 0.82f, h * 0.70f), (w * 0.62f, h * 0.12f) };
        foreach (var imp in impacts)
        {
            // 6..9 rays, evenly spaced, each turned by up to 0.4 rad.
            int rays = 6 + rnd.Next(4);
            for (int i = 0; i < rays; i++)
            {
                double a = i * Math.PI * 2 / rays + rnd.NextDouble() * 0.4;
                // Lengths 140..399 px, width 1, at most two levels of branches.
                Crack(imp.Item1, imp.Item2, a, 140 + rnd.Next(260), 1, 2);
            }
            // Small ring of micro-cracks around the impact.
            for (int r = 1; r <= 2; r++)
            {
                // Two rings at roughly 18..27 px and 36..45 px.
                float rad = 18 * r + rnd.Next(10);
                // Starts at angle 0, and i=12 returns to 2π, closing the ring.
                float pxp = imp.Item1 + rad, pyp = imp.Item2;
                for (int i = 1; i <= 12; i++)
                {
                    double a = i * Math.PI * 2 / 12;
                    float rr = rad + rnd.Next(8) - 4;
                    float np = imp.Item1 + (float)Math.Cos(a) * rr, npy = imp.Item2 + (float)Math.Sin(a) * rr;
                    Line(pxp, pyp, np, npy, 0);
                    pxp = np; pyp = npy;
                }
            }
        }
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        // SetPixels32 gets an Il2Cpp array here, filled element by element.
        var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Color32>(px.Length);
        for (int i = 0; i < px.Length; i++) arr[i] = px[i];
        tex.SetPixels32(arr);
        tex.Apply(false, false);
        return tex;
    }
}
