using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using Random = UnityEngine.Random;
using UnityEngine;


namespace WorldEventAnimControl
{
    internal static class HudAmmoGlitch
    {
        public class Def
        {
            public bool Enabled { get; set; } = true;
            public float GapMin { get; set; } = 1.2f;
            public float GapMax { get; set; } = 3.5f;
            public float BurstMin { get; set; } = 0.25f;
            public float BurstMax { get; set; } = 0.6f;
            public float Shift { get; set; } = 1.0f;       // 찢어짐 정도 (방향 많이)
            public float AlphaMin { get; set; } = 0.3f;    // 끊김
            public bool AllTexts { get; set; } = true;     // 패널 전체 숫자·글자 (끄면 탄 숫자만)
            public int Bands { get; set; } = 3;            // 글자 높이 방향으로 몇 조각
            public float Shimmer { get; set; } = 0.06f;    // 평소 이글거림 강도
            public float ShimmerSpeed { get; set; } = 7.0f; // 이글거림 빠르기
            public float PanelJitter { get; set; } = 0.6f; // 패널 몸통 흔들림
            public int Ghosts { get; set; } = 2;           // 밀린 반투명 잔상 개수
            public float GhostAlpha { get; set; } = 0.5f;  // 잔상 진하기
            public float GhostShift { get; set; } = 0.7f;  // 잔상이 밀리는 거리
            public bool MiniTear { get; set; } = true;     // 무기 영역 전체를 잘게 찢는 효과
            public float MiniTearShift { get; set; } = 0.22f; // 밀리는 거리 (영역 폭 비율 최대)
            public float MiniTearStretch { get; set; } = 0.4f; // 살짝 늘어남
            public float MiniTearPad { get;  set; } = 0.012f;  // 영역을 사방으로 더 넓힘
            public int MiniTearBands { get; set; } = 16;       // 띠 최대 개수
            public float MiniTearVertical { get; set; } = 0.25f; // 찢긴 한 줄이 기울어짐 정도
            public float MiniTearSmear { get; set; } = 0.2f;   // 늘어난 비율로 번짐
            public float MiniTearClean { get; set; } = 0.06f;  // 멀쩡한 화면이 나올 확률
            public bool MiniTearPerText { get;  set; } = true; // 무기 전체 대신 글자 줄마다 따로 찢기 (다른 건 그대로)
            public int MiniTearTextBands { get; set; } = 3;    // 글자 1줄 = 최대 몇 조각
            public float MiniTearTextChance { get; set; } = 0.75f; // 이만큼만 찢고 나머지는 멀쩡
            public float MiniTearTextShift { get; set; } = 1.2f;  // 찢긴 글자가 밀리는 거리
            public float MiniTearTextStretch { get; set; } = 0.35f; // 그 조각이 살짝 늘어나며 겹침
            public float MiniTearTextPadX { get; set; } = 0.6f; // 글자 상자 옆으로 넓힘 (글자 키의 몇 배)
            public float MiniTearTextPadY { get; set; } = 0.12f; // 위아래 (글자 키의 12%)

        }

        /// <summary>
        /// The texts are rebuilt on every scan. s_dirty holds native pointers of texts whose mesh
        /// or alpha was changed.
        /// </summary>
        private static readonly List<TMPro.TMP_Text> s_texts = new List<TMPro.TMP_Text>();
        private static readonly HashSet<IntPtr> s_dirty = new HashSet<IntPtr>();
        private static Def s_def;
        private static bool s_on;
        private static float s_nextBurst;
        private static float s_burstEnd;
        private static float s_nextScan;
        private static float s_nextStep;
        private static float s_dxAll;
        private static float s_jx, s_jy;               // 패널 몸통 흔들림 (글자 키의 비율)
        private static float s_gx, s_gy;               // 잔상이 밀리는 방향·거리
        private static readonly Dictionary<IntPtr, Ghost[]> s_ghosts = new Dictionary<IntPtr, Ghost[]>();
        private static Transform s_panel;              // 몸통을 흔들 무기 패널
        private static Vector3 s_panelPos0;
        private static bool s_panelMoved;
        private class Ghost { public TMPro.TMP_Text T; public GameObject Go; }
        private const string GhostName = "BridetiaHudGhost";
        /// <summary>
        /// Eight slots match the 1..8 clamp on Bands.
        /// </summary>
        private static float[] s_band = new float[8];   // 이번 순간 글자 높이 방향 조각별 밀린 양
        private static float s_alpha = 1f;
        private static float s_refH = 10f;              // 글자 키 (글자 조각)

        // ===== 미니 찢어짐: 무기 영역 전체를 잘게 =====
        // 영역(weapon_box 줄)을 y로 잘게 잘라 각각 가로로 밀고, 옆이 살짝 늘어나게
        // 한다 — 화면을 옆으로 찢어 나눠 붙인 느낌. 밀린 줄 사이로 배경이 비친다.
        // 끊겼다 이어질 때의 세로 흔들림과 칼칼한 경계로 읽힌다.
        // 그림의 비율로 다루므로 해상도와 무관하다.
        private static UnityEngine.Rect s_rect;          // 무기 영역 (위아래로 긴 화면 비율)
        private static bool s_rectOk;
        private static bool s_tearLogged;
        private static bool s_tearFailLogged, s_rectLogged;
        private static bool s_tearRegistered;
        private static Material s_tearMat;

        // 찢어질 띠의 경계(y 비율, 아래→위)와 그 띠들의 옮김.
        // 경계는 띠마다 높이를 달리 — 찢어진 줄이 기울어지게(수직 흐트러짐).
        private const int TEAR_BANDS = 24;
        /// <summary>
        /// There is one more boundary than bands, so band i spans s_ty[i]..s_ty[i+1].
        /// </summary>
        private static readonly float[] s_ty = new float[TEAR_BANDS + 1];
        private static readonly float[] s_tshift = new float[TEAR_BANDS];
        private static readonly float[] s_tstretch = new float[TEAR_BANDS];
        private static readonly float[] s_tvy = new float[TEAR_BANDS];      // 줄의 기울기 / 높낮이
        private static readonly bool[] s_tsmear = new bool[TEAR_BANDS];
        private static int s_tbands;
        private static float s_tearNext;
        private static bool s_tclean;

        // ---- 글자 줄마다 따로 찢기: 무기 전체 대신 ----
        // 글자 상자 하나마다 그 상자 안에서 따로 조각낸다 — 다른 건 모두 그대로.
        // 이번 순간에 찢지 않는 글자 상자도 있고, 글자 상자는 2~3줄씩 따로 갈라진다.
        // 상자는 글자 모양만(textBounds) + 글자 키의 몇 배로 잡는다 — 무기 영역 전체가
        // 아니어서 다른 글자에 가지 않는다.
        private const int TT_MAX = 24;
        private const int TT_BANDS = 6;                 // 상자 하나에 조각 최대
        private static UnityEngine.Rect[] s_ttRect = new UnityEngine.Rect[TT_MAX];
        private static bool[] s_ttOn = new bool[TT_MAX];
        private static int[] s_ttNb = new int[TT_MAX];
        private static float[,] s_ttY = new float[TT_MAX, TT_BANDS + 1];
        private static float[,] s_ttShift = new float[TT_MAX, TT_BANDS];
        private static float[,] s_ttStretch = new float[TT_MAX, TT_BANDS];
        private static float[,] s_ttVy = new float[TT_MAX, TT_BANDS];
        private static bool[,] s_ttSmear = new bool[TT_MAX, TT_BANDS];
        private static int s_ttCount;

        private static Camera s_hudCam;                   // 글자 상자를 화면 비율로 옮길 때 쓰는 HUD 카메라
        private static HudTearEffect s_tearComp;          // 카메라에 붙인 찢어짐 효과
        private static IntPtr s_tearCam;                  // 붙인 카메라 (바뀌면 다시 붙임)

        /// <summary>
        /// This counter caps all Apply and ghost warnings at three in total.
        /// </summary>
        private static int s_logged;

        // ---- 사라지면 마무리 (완전히) ----
        // 레벨 전환·탈출·죽음으로 이벤트가 끝나면 잔상 찾기 대상을 모두 돌려놓고
        // (Restore가 글자 상자·패널 이동까지 되돌림), 잔상 복제본을 지우고,
        // 카메라에 붙인 찢어짐 효과를 끄고, 영역·참조를 비워 다음 레벨에서 새로 잡는다.
        public static void Clear()
        {
            // Restore must run before s_texts is cleared, because it resets only texts still
            // listed there. Otherwise shifted meshes and lowered alpha would remain.
            Restore(true);
            foreach (var g in s_ghosts.Values)
                foreach (var d in g)
                {
                    try { if (d?.Go != null) UnityEngine.Object.Destroy(d.Go); } catch { }
                }
            s_ghosts.Clear();
            s_on = false; s_def = null;
            s_texts.Clear();
            s_panel = null; s_panelMoved = false;
            s_rectOk = false; s_rectLogged = false; s_tearLogged = false; s_tearFailLogged = false;
            // DetachTear only disables the component. Since s_tearComp is nulled, AttachTear later
            // finds the existing one with GetComponent.
            DetachTear();
            s_tearComp = null; s_tearCam = IntPtr.Zero; s_hudCam = null; s_ttCount = 0;
        }

        // ---- 외부가 부르는 조종 창구 ----
        // 이 기능이 만질 대상은 무기 패널의 글자 그림(TMP)과 패널 위치뿐이다.

        internal static void Start(Def d)
        {
            // A second Start while running is ignored, including a different Def.
            if (d == null || !d.Enabled || s_on) return;
            s_def = d;
            s_on = true;
            // A zero scan time makes the first Tick scan right away.
            s_nextScan = 0f;
            s_nextBurst = Time.time + Random.Range(0.4f, 1f);
            EntryPoint.L.LogInfo($"AMMOGLITCH 시작 (오른쪽 위 무기 패널 전체: 이글거림 {d.Shimmer}, 찢어짐 {d.Shift}, 패널 흔들림 {d.PanelJitter}, 잔상 {d.Ghosts}개, 레벨 끝까지)");
        }

        internal static void Stop(string why)
        {
            if (!s_on) return;
            // Stop hides ghosts but keeps them pooled for reuse. Only Clear destroys them.
            Restore(true);
            s_on = false; s_def = null; s_burstEnd = 0f;
            DetachTear();
            // With the area unusable, TearImage only copies until a scan runs again.
            s_rectOk = false;       // 다음 시작 때 영역·찢어짐을 다시 잡는다
            EntryPoint.L.LogInfo($"AMMOGLITCH 멈춤 - 패널 정상 ({why})");
        }

        private static void Scan()
        {
            s_texts.Clear();
            try
            {
                var inv = GuiManager.PlayerLayer?.Inventory;
                if (inv == null) return;
                // 패널 트랜스폼을 기억해 둔다 — 몸통 흔들림으로 옮겼다가 되돌리려고.
                // 패널이 바뀌었으면(레벨 전환·위치 변경) 그때 다시 기억한다.
                if (s_panel == null || s_panel.Pointer != inv.transform.Pointer)
                {
                    s_panel = inv.transform;
                    s_panelPos0 = s_panel.localPosition;
                    s_panelMoved = false;
                }
                else if (!s_panelMoved) s_panelPos0 = s_panel.localPosition;

                if (s_def.AllTexts)
                {
                    foreach (var t in inv.gameObject.GetComponentsInChildren<TMPro.TMP_Text>(true))
                        if (t != null && t.gameObject.name != GhostName) s_texts.Add(t);
                }
                else
                {
                    foreach (var r in inv.gameObject.GetComponentsInChildren<PUI_InventoryItem>(true))
                    {
                        if (r == null) continue;
                        UnityEngine.Object[] objs = { r.m_selected_ammoTotal, r.m_slim_ammoTotal };
                        foreach (var o in objs)
                        {
                            var t = o != null ? o.TryCast<TMPro.TMP_Text>() : null;
                            if (t != null) s_texts.Add(t);
                        }
                    }
                }

                // 글자 키 (글자 조각) = 글자 그림의 중간값(실제 키)
                var hs = new List<float>();
                foreach (var t in s_texts)
                {
                    try
                    {
                        if (!t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text)) continue;
                        hs.Add(t.bounds.size.y * Mathf.Abs(t.transform.localScale.y));
                    }
                    catch { }
                }
                if (hs.Count > 0)
                {
                    hs.Sort();
                    // The median height is used so one oversized text doesn't set the scale.
                    // Example: heights 8, 10 and 30 give 10. If no text qualifies, the previous
                    // value is kept.
                    s_refH = Mathf.Max(0.001f, hs[hs.Count / 2]);
                }
                // This runs on every scan, so the area follows layout changes every 5 seconds.
                ScanRect(inv.gameObject);   // 무기 영역 — 미니 찢어짐용
            }
            catch (Exception e)
            {
                EntryPoint.L.LogWarning($"AMMOGLITCH 글자 찾기 실패: {e.Message}");
            }
        }

        // ---- 무기 영역 잡기 (미니 찢어짐) ----
        // 무기 패널(PUI_Inventory) 안 활성 렌더러들의 월드 경계 8점을 화면으로 옮겨
        // 그림의 비율 영역을 만든다. 카메라·해상도와 무관한 그림의 비율로 다루고,
        // 여유(Pad)만큼 조금 넓힌다.
        private static void ScanRect(GameObject panel)
        {
            s_rectOk = false;
            if (s_def == null || !s_def.MiniTear) return;
            try
            {
                // HUD 카메라(UI_Core.UIPassHUD)를 쓴다 — 찢어짐 효과는 이 카메라가 그린 그림에만 붙인다.
                var ui = UI_Core.UIPassHUD;
                var cam = ui != null ? ui.Camera : null;
                if (cam == null) { if (!s_rectLogged) { s_rectLogged = true; EntryPoint.L.LogInfo("AMMOGLITCH 미니 찢어짐: HUD 카메라 없음 - 건너뜀"); } return; }

                float minX = 1f, minY = 1f, maxX = 0f, maxY = 0f;
                int used = 0;
                foreach (var r in panel.GetComponentsInChildren<Renderer>(false))
                {
                    if (r == null || !r.enabled || r.gameObject.name == GhostName) continue;
                    Bounds b = r.bounds;
                    var c = b.center; var e = b.extents;
                    if (e.x <= 0f && e.y <= 0f) continue;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i pick the corner signs. Example: i = 5 gives +x,
                        // -y, +z.
                        Vector3 wp = c + new Vector3((i & 1) == 0 ? -e.x : e.x,
                                                     (i & 2) == 0 ? -e.y : e.y,
                                                     (i & 4) == 0 ? -e.z : e.z);
                        var vp = cam.WorldToViewportPoint(wp);
                        if (vp.x < minX) minX = vp.x;
                        if (vp.x > maxX) maxX = vp.x;
                        if (vp.y < minY) minY = vp.y;
                        if (vp.y > maxY) maxY = vp.y;
                    }
                    used++;
                }
                if (used == 0) { if (!s_rectLogged) { s_rectLogged = true; EntryPoint.L.LogInfo("AMMOGLITCH 미니 찢어짐: 무기 패널 렌더러 없음 - 건너뜀"); } return; }

                float pad = Mathf.Clamp(s_def.MiniTearPad, 0f, 0.1f);
                minX = Mathf.Clamp01(minX - pad); minY = Mathf.Clamp01(minY - pad);
                maxX = Mathf.Clamp01(maxX + pad); maxY = Mathf.Clamp01(maxY + pad);

                s_rect = UnityEngine.Rect.MinMaxRect(minX, minY, maxX, maxY);
                // 너무 작거나 화면을 거의 다 덮으면(레이아웃이 비정상) 쓰지 않는다
                s_rectOk = s_rect.width > 0.02f && s_rect.height > 0.02f && s_rect.width < 0.6f && s_rect.height < 0.95f;
                // The camera is stored even when the area is rejected, because per-text boxes are
                // projected with it.
                s_hudCam = cam;
                if (!s_rectLogged)
                {
                    s_rectLogged = true;
                    EntryPoint.L.LogInfo($"AMMOGLITCH 미니 찢어짐 영역: x {minX:F3}~{maxX:F3}, y {minY:F3}~{maxY:F3} (렌더러 {used}개, 사용 {s_rectOk})");
                }

                // 영역을 정했으니 그 카메라에 찢어짐 효과를 붙인다(없으면 만들고, 카메라가 바뀌면 옮김)
                if (s_rectOk) AttachTear(cam);
            }
            catch (Exception e)
            {
                if (!s_rectLogged) { s_rectLogged = true; EntryPoint.L.LogWarning($"AMMOGLITCH 미니 찢어짐 영역 실패: {e.Message}"); }
            }
        }

        // ---- 찢어짐 효과를 특정 카메라에 붙인다 (HUD 카메라 전용) ----
        private static void AttachTear(Camera cam)
        {
            try
            {
                // An injected type must be registered with Il2Cpp before AddComponent can use it.
                // This happens only once per process.
                if (!s_tearRegistered)
                {
                    ClassInjector.RegisterTypeInIl2Cpp<HudTearEffect>();
                    s_tearRegistered = true;
                }
                // 영역이 바뀌었어도 카메라가 같으면 계속 쓴다
                if (s_tearComp != null && s_tearCam == cam.Pointer)
                {
                    if (!s_tearComp.enabled) s_tearComp.enabled = true;
                    return;
                }
                var go = cam.gameObject;
                // GetComponent first keeps a camera from getting a second HudTearEffect after
                // Clear has dropped the reference.
                var comp = go.GetComponent<HudTearEffect>();
                if (comp == null) comp = go.AddComponent<HudTearEffect>();
                comp.enabled = true;
                s_tearComp = comp;
                s_tearCam = cam.Pointer;
                EntryPoint.L.LogInfo($"AMMOGLITCH 미니 찢어짐: HUD 카메라 '{cam.name}' 에 붙임 (타깃 {(cam.targetTexture != null ? cam.targetTexture.width + "x" + cam.targetTexture.height : "화면")})");
            }
            catch (Exception e)
            {
                // If attaching fails, the area is marked unusable so TearImage only copies.
                s_rectOk = false;
                EntryPoint.L.LogWarning($"AMMOGLITCH 미니 찢어짐 붙이기 실패: {e.Message}");
            }
        }

        private static void DetachTear()
        {
            try { if (s_tearComp != null) s_tearComp.enabled = false; } catch { }
            // 컴포넌트는 남겨 두고 끄기만 — 다시 붙일 때 켜기만 하면 된다
        }

        // ---- 글자 상자 하나의 자리를 화면 비율로 잡는다 (글자 줄마다 따로 찢기용) ----
        // 글자 모양만의 상자(textBounds를 글자 월드 모습 → HUD 화면 비율로 변환)
        // + 글자 키의 MiniTearTextPadX배(가로) / MiniTearTextPadY배(세로) 여유. 카메라 앞에 있을 때만 쓴다.
        private static bool TextBox(TMPro.TMP_Text t, Camera cam, out UnityEngine.Rect r, out float hvp)
        {
            r = default; hvp = 0f;
            if (t == null || !t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text) || t.alpha <= 0.01f) return false;
            UnityEngine.Bounds tb = t.textBounds;
            if (tb.size.x <= 0f || tb.size.y <= 0f) return false;
            Transform xf = t.transform;
            float minx = 1f, miny = 1f, maxx = 0f, maxy = 0f;
            for (int i = 0; i < 4; i++)
            {
                var wp = xf.TransformPoint(new Vector3((i & 1) == 0 ? tb.min.x : tb.max.x,
                                                       (i & 2) == 0 ? tb.min.y : tb.max.y,
                                                       tb.center.z));
                var vp = cam.WorldToViewportPoint(wp);
                // A corner behind the camera projects with z at or below zero. The whole box is
                // rejected then.
                if (vp.z <= 0f) return false;
                if (vp.x < minx) minx = vp.x;
                if (vp.x > maxx) maxx = vp.x;
                if (vp.y < miny) miny = vp.y;
                if (vp.y > maxy) maxy = vp.y;
            }
            float hvp0 = maxy - miny, wvp = maxx - minx;
            if (hvp0 <= 0.0005f || wvp <= 0.0005f) return false;
            // Pads scale with the box's own viewport height. Example: height 0.02 and PadX 0.6
            // widen each side by 0.012.
            float px = Mathf.Clamp(s_def.MiniTearTextPadX, 0f, 3f) * hvp0;
            float py = Mathf.Clamp(s_def.MiniTearTextPadY, 0f, 1f) * hvp0;
            r = UnityEngine.Rect.MinMaxRect(Mathf.Clamp01(minx - px), Mathf.Clamp01(miny - py),
                                            Mathf.Clamp01(maxx + px), Mathf.Clamp01(maxy + py));
            hvp = hvp0;
            // 너무 작거나 화면을 크게 덮는 상자(레이아웃 비정상)는 쓰지 않는다
            return r.width > 0.002f && r.height > 0.002f && r.width < 0.5f && r.height < 0.2f;
        }

        // ---- 글자 줄마다 따로 찢기 준비 (이번 순간) ----
        // 글자 상자마다: 찢을지를 정하고(글자마다 따로), 그 상자를 여러 줄로 따로 갈라 옮김을 정한다.
        private static void ShuffleTextTear(float now)
        {
            // The count is rebuilt every shuffle. Texts that fail TextBox are skipped, and at most
            // TT_MAX boxes are kept.
            s_ttCount = 0;
            var cam = s_hudCam;
            if (cam != null)
            {
                int nb = Mathf.Clamp(s_def.MiniTearTextBands, 2, TT_BANDS);
                float shift = Mathf.Clamp(s_def.MiniTearTextShift, 0f, 6f);
                float stretch = Mathf.Clamp(s_def.MiniTearTextStretch, 0f, 0.95f);
                float vert = Mathf.Clamp(s_def.MiniTearVertical, 0f, 1f);
                float onChance = Mathf.Clamp01(s_def.MiniTearTextChance);
                float smearChance = Mathf.Clamp01(s_def.MiniTearSmear);
                foreach (var t in s_texts)
                {
                    if (s_ttCount >= TT_MAX) break;
                    if (!TextBox(t, cam, out var tr, out float h)) continue;
                    int i = s_ttCount++;
                    s_ttRect[i] = tr;
                    s_ttOn[i] = Random.value < onChance;   // 이번엔 멀쩡한 글자도 있다

                    // The integer Random.Range excludes its upper bound, so this gives 2..nb
                    // lines.
                    int n = Random.Range(2, nb + 1);  // 이 상자의 줄 수 (2~nb)
                    s_ttNb[i] = n;
                    float acc = 0f; s_ttY[i, 0] = 0f;
                    // Each step averages 1/n, so the running sum can reach 1 early. It is clamped
                    // there, and the zero-height lines are skipped when drawing.
                    for (int k = 1; k < n; k++) { acc += Random.Range(0.35f, 1.65f) / n; s_ttY[i, k] = Mathf.Min(acc, 1f); }
                    s_ttY[i, n] = 1f;
                    for (int k = 0; k < n; k++)
                    {
                        // The shift is in units of the box height. Example: Shift 1.2 and h 0.02
                        // move a line up to ±0.024 of the screen.
                        s_ttShift[i, k] = Random.value < 0.8f ? Random.Range(-shift, shift) * h : 0f; // 비율→이 상자 키(높이) 단위
                        s_ttStretch[i, k] = Random.value < 0.4f ? 1f - Random.Range(0f, stretch) : 1f;
                        s_ttVy[i, k] = Random.value < 0.35f ? Random.Range(-vert, vert) : 0f;          // 비율(키의 배수)
                        s_ttSmear[i, k] = Random.value < smearChance;
                    }
                }
            }
            s_tclean = Random.value < Mathf.Clamp01(s_def.MiniTearClean);
            // A new layout comes every 30–70 ms. About 15% of layouts are held for 140 ms instead.
            s_tearNext = now + (Random.value < 0.15f ? 0.14f : Random.Range(0.03f, 0.07f));
        }

        // ---- 새로 찢기 정하기 (이번 순간) ----
        // 모드에 따라: 무기 영역 하나(MiniTear) 또는 글자 상자마다 따로(MiniTearPerText).
        private static void ShuffleTear(float now)
        {
            if (s_def.MiniTearPerText)
            {
                ShuffleTextTear(now);
                return;
            }
            // Band count is clamped to 4..TEAR_BANDS, then drawn from half of that up to the full
            // count. Example: 16 gives 8..16 bands.
            int nb = Mathf.Clamp(s_def.MiniTearBands, 4, TEAR_BANDS);
            s_tbands = Random.Range(Mathf.Max(4, nb / 2), nb + 1);
            // 경계: 맨 아래(0)와 맨 위(1) 고정, 그 사이는 살짝 어긋나게
            float acc = 0f; s_ty[0] = 0f;
            for (int i = 1; i < s_tbands; i++)
            {
                // Steps average about 1.075/s_tbands, so the top boundaries often clamp to 1. The
                // collapsed bands are skipped when drawn.
                acc += Random.Range(0.25f, 1.9f) / s_tbands;
                s_ty[i] = Mathf.Min(acc, 1f);
            }
            s_ty[s_tbands] = 1f;

            float shift = Mathf.Clamp(s_def.MiniTearShift, 0f, 2f);
            float stretch = Mathf.Clamp(s_def.MiniTearStretch, 0f, 0.95f);
            float vert = Mathf.Clamp(s_def.MiniTearVertical, 0f, 1f);
            s_tclean = Random.value < Mathf.Clamp01(s_def.MiniTearClean);
            for (int i = 0; i < s_tbands; i++)
            {
                s_tshift[i] = Random.value < 0.8f ? Random.Range(-shift, shift) : 0f;
                s_tstretch[i] = Random.value < 0.45f ? 1f - Random.Range(0f, stretch) : 1f;
                s_tvy[i] = Random.value < 0.5f ? Random.Range(-vert, vert) : 0f;
                s_tsmear[i] = Random.value < Mathf.Clamp01(s_def.MiniTearSmear);
            }
            s_tearNext = now + (Random.value < 0.15f ? 0.14f : Random.Range(0.03f, 0.07f));
        }

        // 찢을 화면을 그린다 — 화면을 조각 내 옆으로 어긋나게 옮김.
        // 찢지 않을 때는 그림을 그대로 복사하고,
        // 기능이 꺼져 있으면(on=false) 찢어짐 효과를 끈다.
        internal static void TearImage(UnityEngine.RenderTexture src, UnityEngine.RenderTexture dst, HudTearEffect comp)
        {
            // Tearing is drawn only inside a burst. Per-text mode also needs s_rectOk, although
            // its boxes come from s_hudCam.
            if (!(s_on && s_def != null && s_def.MiniTear && s_rectOk && Time.time < s_burstEnd))
            {
                // On every early path the frame is still copied to dst unchanged.
                Graphics.Blit(src, dst);
                // The component switches itself off only once the glitch has stopped. Between
                // bursts it stays enabled and just copies.
                if (!s_on && comp != null) comp.enabled = false;
                return;
            }
            // The active render texture is replaced below and put back in the finally block, even
            // when drawing throws.
            var prev = UnityEngine.RenderTexture.active;
            try
            {
                // The whole frame is copied first and bands are then drawn over it, so everything
                // outside the rect or text boxes stays untouched.
                Graphics.Blit(src, dst);
                if (s_tearMat == null)
                {
                    var sh = Shader.Find("Hidden/BlitCopy");
                    if (sh == null) sh = Shader.Find("Unlit/Texture");
                    if (sh == null) { s_rectOk = false; return; }
                    // DontUnloadUnusedAsset keeps the shared material alive across asset unloads.
                    // It is created once and reused.
                    s_tearMat = new Material(sh) { hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset };
                }
                float now = Time.time;
                // Tear layouts are reshuffled on their own clock, separate from the Tick steps.
                if (now >= s_tearNext) ShuffleTear(now);
                // On a clean frame dst already holds the plain copy.
                if (s_tclean) return;

                // 가장자리 밖을 읽을 때 검은 띠가 생기지 않도록 — Clamp
                src.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                UnityEngine.RenderTexture.active = dst;
                s_tearMat.mainTexture = src;
                s_tearMat.SetPass(0);

                float rx0 = s_rect.xMin, rx1 = s_rect.xMax, ry0 = s_rect.yMin, rw = s_rect.width, rh = s_rect.height;
                GL.PushMatrix();
                // LoadOrtho maps 0..1 to the target, so vertices and texture coordinates both use
                // the same viewport fractions as s_rect and s_ttRect.
                GL.LoadOrtho();
                GL.Begin(GL.QUADS);
                if (s_def.MiniTearPerText)
                {
                    // 글자 줄마다 따로 찢기: 글자 상자마다 따로 조각내 옮긴다 — 다른 건 그대로.
                    for (int b = 0; b < s_ttCount; b++)
                    {
                        if (!s_ttOn[b]) continue;     // 이번엔 멀쩡한 글자
                        var tr = s_ttRect[b];
                        float tx0 = tr.xMin, tx1 = tr.xMax, ty0 = tr.yMin, tw = tr.width, th = tr.height;
                        int nb = s_ttNb[b];
                        for (int i = 0; i < nb; i++)
                        {
                            float vt = s_ttY[b, i], vb = s_ttY[b, i + 1];
                            if (vb <= vt) continue;
                            float st = s_ttStretch[b, i];
                            float sy0 = ty0 + vt * th, sy1 = ty0 + vb * th;
                            float dy0 = sy0 + s_ttVy[b, i] * th, dy1 = sy1 + s_ttVy[b, i] * th;
                            float us0 = tx0 + (1f - st) * 0.5f * tw - s_ttShift[b, i];
                            // A smeared band samples a 0.002-wide sliver and spreads it across the
                            // whole box, so one column of pixels becomes horizontal streaks.
                            float us1 = s_ttSmear[b, i] ? us0 + 0.002f : us0 + st * tw;

                            GL.TexCoord2(us0, dy0); GL.Vertex3(tx0, sy0, 0);
                            GL.TexCoord2(us0, dy1); GL.Vertex3(tx0, sy1, 0);
                            GL.TexCoord2(us1, dy1); GL.Vertex3(tx1, sy1, 0);
                            // The quad always covers the full box width while sampling only st of
                            // it, so stretch below 1 magnifies. Example: st 0.8 and tw 0.1 sample
                            // 0.08 of width across 0.1, which is 1.25 times wider. Because the
                            // shift is subtracted from the source, the content moves the other
                            // way.
                            GL.TexCoord2(us1, dy0); GL.Vertex3(tx1, sy0, 0);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < s_tbands; i++)
                    {
                        float vt = s_ty[i], vb = s_ty[i + 1];
                        if (vb <= vt) continue;
                        float st = s_tstretch[i], sh2 = s_tshift[i];
                        // 화면에 그린(목표) 세로 위치 + 옮긴 줄의 높낮이
                        float sy0 = ry0 + vt * rh, sy1 = ry0 + vb * rh;
                        float dy0 = sy0 + s_tvy[i] * rh, dy1 = sy1 + s_tvy[i] * rh;
                        // 가로는 살짝 늘림 + 옮김
                        float us0 = rx0 + ((1f - st) * 0.5f - sh2) * rw;
                        float us1 = s_tsmear[i] ? us0 + 0.002f : us0 + st * rw;

                        GL.TexCoord2(us0, dy0); GL.Vertex3(rx0, sy0, 0);
                        GL.TexCoord2(us0, dy1); GL.Vertex3(rx0, sy1, 0);
                        GL.TexCoord2(us1, dy1); GL.Vertex3(rx1, sy1, 0);
                        GL.TexCoord2(us1, dy0); GL.Vertex3(rx1, sy0, 0);
                    }
                }
                GL.End();
                GL.PopMatrix();
                if (!s_tearLogged)
                {
                    s_tearLogged = true;
                    EntryPoint.L.LogInfo(s_def.MiniTearPerText
                        ? $"AMMOGLITCH 미니 찢어짐 동작 확인 - 글자 줄마다 따로 (HUD 그림 {src.width}x{src.height}, 글자 상자 {s_ttCount}개)"
                        : $"AMMOGLITCH 미니 찢어짐 동작 확인 (HUD 그림 {src.width}x{src.height}, 띠 {s_tbands}개)");
                }
            }
            catch (Exception e)
            {
                // A failure turns tearing off until the next Scan rebuilds the area, and it is
                // logged only once.
                s_rectOk = false;
                if (!s_tearFailLogged) { s_tearFailLogged = true; EntryPoint.L.LogWarning($"AMMOGLITCH 미니 찢어짐 실패 - 끔: {e.Message}"); }
            }
            finally
            {
                try { UnityEngine.RenderTexture.active = prev; } catch { }
            }
        }

        internal static void Tick()
        {
            if (!s_on || s_def == null) return;
            float now = Time.time;

            if (now >= s_nextScan) { s_nextScan = now + 5f; Scan(); }

            // burst is read before a new burst is scheduled below, so a new burst takes effect on
            // the next Tick.
            bool burst = now < s_burstEnd;

            if (burst && now >= s_nextStep)
            {
                // Band offsets, alpha, jitter and ghost direction change every 30–60 ms during a
                // burst.
                s_nextStep = now + Random.Range(0.03f, 0.06f);
                float sh = s_def.Shift;
                int nb = Mathf.Clamp(s_def.Bands, 1, 8);
                bool clean = Random.value < 0.2f;             // 멀쩡할 때도
                for (int i = 0; i < nb; i++)
                    s_band[i] = clean ? 0f : Random.Range(-sh, sh) * (i == 0 || i == nb - 1 ? 1f : 0.6f);
                s_dxAll = clean ? 0f : Random.Range(-sh, sh) * 0.25f;
                s_alpha = Random.value < 0.45f ? Random.Range(Mathf.Clamp01(s_def.AlphaMin), 1f) : 1f;

                // 패널 몸통 — 잔상·글자만 찢어지면 그저 밀린 것처럼 보이므로 무기 패널 전체를 흔든다
                float j = s_def.PanelJitter;
                s_jx = Random.value < 0.6f ? Random.Range(-j, j) : 0f;
                s_jy = Random.value < 0.3f ? Random.Range(-j, j) * 0.4f : 0f;
                // 잔상이 밀리는 방향·거리
                float g = s_def.GhostShift;
                s_gx = Random.Range(0.4f, 1f) * g * (Random.value < 0.5f ? -1f : 1f);
                s_gy = Random.Range(-0.25f, 0.25f) * g;
            }

            // 패널을 흔든다 (글자 키의 비율만큼 옮김) · 폭주가 끝나면 제자리로
            try
            {
                if (s_panel != null)
                {
                    if (burst && (s_jx != 0f || s_jy != 0f))
                    {
                        // Jitter is in units of s_refH. Example: PanelJitter 0.6 and s_refH 10
                        // move up to ±6 in x and ±2.4 in y.
                        s_panel.localPosition = s_panelPos0 + new Vector3(s_jx * s_refH, s_jy * s_refH, 0f);
                        s_panelMoved = true;
                    }
                    else if (s_panelMoved)
                    {
                        s_panel.localPosition = s_panelPos0;
                        s_panelMoved = false;
                    }
                }
            }
            catch { }

            bool shimmer = s_def.Shimmer > 0f;
            // With Shimmer at zero, texts are restored once when a burst ends. With shimmer on,
            // Apply runs every Tick even between bursts.
            if (!burst && !shimmer)
            {
                if (s_dirty.Count > 0) Restore(false);
            }
            else
            {
                foreach (var t in s_texts) Apply(t, burst, now);
            }
            UpdateGhosts(burst);         // 밀린 반투명 잔상 (새 글자는 이 때 만든다)
            if (!burst && now >= s_nextBurst)
            {
                // The Max calls keep the range valid when BurstMax or GapMax is below its minimum.
                // The gap is counted from the end of the burst.
                s_burstEnd = now + Random.Range(s_def.BurstMin, Mathf.Max(s_def.BurstMin, s_def.BurstMax));
                s_nextBurst = s_burstEnd + Random.Range(s_def.GapMin, Mathf.Max(s_def.GapMin, s_def.GapMax));
                // Resetting the step time makes the first Tick of the burst roll fresh values.
                s_nextStep = 0f;
            }
        }

        // 글자 정점을 가로로 밀어 이글거림·찢어짐을 만들고, 폭주 중엔 알파도 흔든다.
        private static void Apply(TMPro.TMP_Text t, bool burst, float now)
        {
            try
            {
                if (t == null || !t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text)) return;
                // The mesh is rebuilt from the text before textInfo vertices are read and offset.
                t.ForceMeshUpdate();                       // 이 순간 그려진 글자 배치로
                var ti = t.textInfo;
                if (ti == null || ti.characterCount == 0) return;

                Bounds tb = t.bounds;
                float refSz = Mathf.Max(0.0001f, tb.size.y);
                float baseY = tb.min.y;
                int nb = Mathf.Clamp(s_def.Bands, 1, 8);
                float sh = s_def.Shimmer * refSz;
                float spd = s_def.ShimmerSpeed;
                // 매 순간 ForceMeshUpdate로 새 배치에서 시작하므로 밀린 양이 누적되지 않는다.
                float shift = burst ? s_dxAll * refSz : 0f;

                var chars = ti.characterInfo;
                for (int ci = 0; ci < ti.characterCount; ci++)
                {
                    var ch = chars[ci];
                    if (!ch.isVisible) continue;
                    var verts = ti.meshInfo[ch.materialReferenceIndex].vertices;
                    int vi = ch.vertexIndex;
                    for (int v = 0; v < 4; v++)
                    {
                        Vector3 p = verts[vi + v];
                        // Example: with Bands 3, fy 0.5 selects band 1. fy 1 would give index 3,
                        // so it is capped at nb - 1.
                        float fy = Mathf.Clamp01((p.y - baseY) / refSz);   // 글자 조각 0(아래)~1(위)
                        float dx = shift;
                        if (sh > 0f)
                            dx += sh * Mathf.Sin(now * spd + fy * 5.5f + ci * 0.9f)
                                 + sh * 0.5f * Mathf.Sin(now * spd * 2.3f + fy * 11f);
                        if (burst)
                            dx += s_band[Mathf.Min(nb - 1, (int)(fy * nb))] * refSz;
                        p.x += dx;
                        verts[vi + v] = p;
                    }
                }
                t.UpdateVertexData(TMPro.TMP_VertexDataUpdateFlags.Vertices);   // 배치는 유지, 위치만
                t.alpha = burst ? s_alpha : 1f;    // 폭주가 끝나면 기본값으로
                // 되돌릴 대상으로 표시 (Restore)
                s_dirty.Add(t.Pointer);
            }
            catch (Exception e)
            {
                if (s_logged++ < 3) EntryPoint.L.LogWarning($"AMMOGLITCH 적용 실패: {e.Message}");
            }
        }

        // ---- 밀린 반투명 잔상 글씨 ----
        // 글자의 복제본에 붉은/시안 색을 반투명으로 올린다. 글자별로 한 번 만들어 저장해 두고
        // 다시 쓴다 — 만들기 비용이 쌓이지 않게.
        // 폭주 중 + 글자가 있는 글자만. 폭주가 없으면 전부 숨겨 둔다.
        private static void UpdateGhosts(bool burst)
        {
            // Only two ghost colours exist, so at most two ghosts are made.
            int n = Mathf.Clamp(s_def.Ghosts, 0, 2);
            if (n == 0) return;
            foreach (var t in s_texts)
            {
                try
                {
                    if (t == null) continue;
                    s_ghosts.TryGetValue(t.Pointer, out var pool);
                    // GhostShift of zero makes s_gx zero, so ghosts never show.
                    bool want = burst && t.gameObject.activeInHierarchy && !string.IsNullOrEmpty(t.text) && s_gx != 0f;
                    if (!want) { if (pool != null) foreach (var d in pool) if (d?.Go != null && d.Go.activeSelf) d.Go.SetActive(false); continue; }
                    if (pool == null)
                    {
                        // The pool size is fixed when first built, and later Ghosts changes don't
                        // resize it. Entries can be null if MakeGhost failed, and these are
                        // skipped below.
                        pool = new Ghost[n];
                        for (int i = 0; i < n; i++) pool[i] = MakeGhost(t);
                        s_ghosts[t.Pointer] = pool;
                    }
                    float refSz = Mathf.Max(0.0001f, t.bounds.size.y);
                    for (int i = 0; i < pool.Length; i++)
                    {
                        var d = pool[i];
                        if (d?.Go == null || d.T == null) continue;
                        if (!d.Go.activeSelf) d.Go.SetActive(true);
                        if (d.T.text != t.text) d.T.text = t.text;   // 글자가 바뀌면 따라간다
                        // The first ghost uses the full offset. The second goes 0.6 as far the
                        // opposite way.
                        float m = (i == 0) ? 1f : -0.6f;             // 잔상마다 방향·멀리
                        var off = new Vector3(s_gx * m * refSz, s_gy * m * refSz, 0f);
                        Transform xf = t.transform;
                        // The offset is scaled and rotated like the source, so it is measured in
                        // text heights within the shared parent.
                        d.Go.transform.localPosition = xf.localPosition + xf.localRotation * Vector3.Scale(xf.localScale, off);
                        d.Go.transform.localRotation = xf.localRotation;
                        d.Go.transform.localScale = xf.localScale;   // 원본과 같은 모습이 되도록
                        Color col = (i == 0) ? new Color(1f, 0.18f, 0.12f) : new Color(0.2f, 0.95f, 1f);
                        // About a quarter of ghost updates drop to 0.4 of GhostAlpha to flicker.
                        col.a = Mathf.Clamp01(s_def.GhostAlpha) * (Random.value < 0.25f ? 0.4f : 1f);
                        d.T.color = col;
                    }
                }
                catch (Exception e)
                {
                    if (s_logged++ < 3) EntryPoint.L.LogWarning($"AMMOGLITCH 잔상 실패: {e.Message}");
                }
            }
        }

        // 글자의 복제본을 만든다(글자만 남김) — 원본의 부모에 둔다
        private static Ghost MakeGhost(TMPro.TMP_Text src)
        {
            try
            {
                // Sharing the source's parent lets its local transform be copied directly.
                var go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
                go.name = GhostName;
                // Only the transform, text and rendering components survive on the copy. Any other
                // copied behaviour is destroyed.
                foreach (var c in go.GetComponents<Component>())
                {
                    if (c == null) continue;
                    if (c.TryCast<Transform>() != null) continue;
                    if (c.TryCast<TMPro.TMP_Text>() != null) continue;
                    if (c.TryCast<MeshRenderer>() != null) continue;
                    if (c.TryCast<MeshFilter>() != null) continue;
                    if (c.TryCast<CanvasRenderer>() != null) continue;
                    UnityEngine.Object.Destroy(c);
                }
                // 자식 중 글자 보조 메시(TMP_SubMesh / TMP_SubMeshUI)만 남기고 지운다
                for (int ci = go.transform.childCount - 1; ci >= 0; ci--)
                {
                    var child = go.transform.GetChild(ci).gameObject;
                    if (child.GetComponent<TMPro.TMP_SubMesh>() == null && child.GetComponent<TMPro.TMP_SubMeshUI>() == null)
                        UnityEngine.Object.Destroy(child);
                }
                var t = go.GetComponent<TMPro.TMP_Text>();
                if (t == null) { UnityEngine.Object.Destroy(go); return null; }
                // Ghosts start hidden, and UpdateGhosts shows them only during a burst.
                go.SetActive(false);
                return new Ghost { Go = go, T = t };
            }
            catch (Exception e)
            {
                if (s_logged++ < 3) EntryPoint.L.LogWarning($"AMMOGLITCH 잔상 만들기 실패: {e.Message}");
            }
            return null;
        }

        // all=true 는 잔상 글자도 모두 숨긴다(멈출 때)
        private static void Restore(bool all)
        {
            foreach (var t in s_texts)
            {
                if (t == null || !s_dirty.Contains(t.Pointer)) continue;
                try
                {
                    t.alpha = 1f;
                    // The mesh is rebuilt from the text, dropping all vertex offsets.
                    t.ForceMeshUpdate();
                }
                catch { }
            }
            s_dirty.Clear();
            // 무기 패널 위치도 제자리로
            try
            {
                if (s_panel != null && s_panelMoved)
                {
                    s_panel.localPosition = s_panelPos0;
                    s_panelMoved = false;
                }
            }
            catch { }
            // Without all, ghosts stay as they are; UpdateGhosts hides them itself outside bursts.
            if (all)
                foreach (var g in s_ghosts.Values)
                    foreach (var d in g)
                    {
                        try { if (d?.Go != null) d.Go.SetActive(false); } catch { }
                    }
        }
    }
}
